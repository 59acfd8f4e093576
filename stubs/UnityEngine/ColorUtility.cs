// Stand-in for the Unity engine's ColorUtility: HTML colour strings both ways.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        static readonly Dictionary<string, string> named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", "FF0000" }, { "cyan", "00FFFF" }, { "blue", "0000FF" }, { "darkblue", "0000A0" }, { "lightblue", "ADD8E6" },
            { "purple", "800080" }, { "yellow", "FFFF00" }, { "lime", "00FF00" }, { "fuchsia", "FF00FF" }, { "white", "FFFFFF" },
            { "silver", "C0C0C0" }, { "grey", "808080" }, { "gray", "808080" }, { "black", "000000" }, { "orange", "FFA500" },
            { "brown", "A52A2A" }, { "maroon", "800000" }, { "green", "008000" }, { "olive", "808000" }, { "navy", "000080" },
            { "teal", "008080" }, { "aqua", "00FFFF" }, { "magenta", "FF00FF" }
        };

        static int B(float f) { return (int)Math.Round(Math.Clamp(f, 0f, 1f) * 255f); }

        public static string ToHtmlStringRGB(Color color) { return string.Format("{0:X2}{1:X2}{2:X2}", B(color.r), B(color.g), B(color.b)); }

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0, 0, 0, 1);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string h;
            if (htmlString[0] == '#') h = htmlString.Substring(1);
            else if (!named.TryGetValue(htmlString, out h)) return false;
            if (h.Length == 3 || h.Length == 4)
            {
                string e = "";
                foreach (char c in h) e += new string(c, 2);
                h = e;
            }
            if (h.Length == 6) h += "FF";
            if (h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            color = new Color((v >> 24) / 255f, ((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }
}
