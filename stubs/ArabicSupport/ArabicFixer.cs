// Stand-in for the ArabicSupport library: joins Arabic and Persian letters into their presentation forms and orders them for left-to-right display.
using System.Collections.Generic;
using System.Text;

namespace ArabicSupport
{
    /// <summary>
    /// The static constructor builds two lookups, each letter's first presentation form and its
    /// form count, and Shape adds 0 to 3 to that first form (isolated, final, initial, medial) from
    /// whether the neighbours join, skipping vowel marks; a two-form letter never joins the next
    /// letter, so it only gets 0 or 1. A lam followed by an alef variant becomes a single ligature.
    /// Fix shapes and then orders each line on its own, and returns null, empty or non-Arabic input
    /// unchanged.
    /// </summary>
    public static class ArabicFixer
    {
        // Letters from U+0622 to U+064A: how many forms each has from U+FE81 on (2 = joins only the letter before it, 4 = joins both sides, 0 = none there).
        static readonly int[] formCounts = { 2, 2, 2, 2, 4, 2, 4, 2, 4, 4, 4, 4, 4, 2, 2, 2, 2, 4, 4, 4, 4, 4, 4, 4, 4, 0, 0, 0, 0, 0, 0, 4, 4, 4, 4, 4, 4, 4, 2, 2, 4 };
        static readonly Dictionary<char, int> firstForm = new Dictionary<char, int>();
        static readonly Dictionary<char, int> formCount = new Dictionary<char, int>();

        static ArabicFixer()
        {
            int form = 0xFE81;
            for (int i = 0; i < formCounts.Length; i++)
            {
                if (formCounts[i] > 0)
                {
                    firstForm[(char)(0x0622 + i)] = form;
                    formCount[(char)(0x0622 + i)] = formCounts[i];
                    form += formCounts[i];
                }
            }
            char[] persian = { '\u067E', '\u0686', '\u0698', '\u06A9', '\u06AF', '\u06CC' };
            int[] persianForm = { 0xFB56, 0xFB7A, 0xFB8A, 0xFB8E, 0xFB92, 0xFBFC };
            for (int i = 0; i < persian.Length; i++)
            {
                firstForm[persian[i]] = persianForm[i];
                formCount[persian[i]] = persian[i] == '\u0698' ? 2 : 4;
            }
        }

        public static string Fix(string str)
        {
            return Fix(str, false, true);
        }

        public static string Fix(string str, bool showTashkeel, bool useHinduNumbers)
        {
            if (string.IsNullOrEmpty(str) || !HasArabic(str))
            {
                return str;
            }
            string[] lines = str.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = Order(Shape(lines[i], showTashkeel, useHinduNumbers));
            }
            return string.Join("\n", lines);
        }

        static bool HasArabic(string str)
        {
            foreach (char c in str)
            {
                if (IsArabic(c))
                {
                    return true;
                }
            }
            return false;
        }

        static bool IsArabic(char c)
        {
            return (c >= '\u0600' && c <= '\u06FF') || (c >= '\uFB50' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF');
        }

        static bool IsTashkeel(char c)
        {
            return (c >= '\u064B' && c <= '\u0652') || c == '\u0670';
        }

        static bool JoinsBefore(char c)
        {
            return formCount.ContainsKey(c) || c == '\u0640';
        }

        static bool JoinsAfter(char c)
        {
            return (formCount.TryGetValue(c, out int n) && n == 4) || c == '\u0640';
        }

        static string Shape(string line, bool showTashkeel, bool useHinduNumbers)
        {
            List<char> letters = new List<char>();
            foreach (char c in line)
            {
                if (showTashkeel || !IsTashkeel(c))
                {
                    letters.Add(useHinduNumbers && c >= '0' && c <= '9' ? (char)(c - '0' + 0x0660) : c);
                }
            }
            StringBuilder shaped = new StringBuilder();
            for (int i = 0; i < letters.Count; i++)
            {
                char c = letters[i];
                if (!formCount.ContainsKey(c))
                {
                    if (c != '\u200C') shaped.Append(c);
                    continue;
                }
                int p = i - 1, n = i + 1;
                while (p >= 0 && IsTashkeel(letters[p])) p--;
                while (n < letters.Count && IsTashkeel(letters[n])) n++;
                bool before = p >= 0 && JoinsAfter(letters[p]);
                char next = n < letters.Count ? letters[n] : '\0';
                int ligature = next == '\u0622' ? 0xFEF5 : next == '\u0623' ? 0xFEF7 : next == '\u0625' ? 0xFEF9 : next == '\u0627' ? 0xFEFB : 0;
                if (c == '\u0644' && ligature != 0)
                {
                    for (int t = i + 1; t < n; t++) shaped.Append(letters[t]);
                    shaped.Append((char)(ligature + (before ? 1 : 0)));
                    i = n;
                    continue;
                }
                bool after = JoinsAfter(c) && JoinsBefore(next);
                int form = before && after ? 3 : before ? 1 : after ? 2 : 0;
                shaped.Append((char)(firstForm[c] + form));
            }
            return shaped.ToString();
        }

        static bool IsLeftToRight(char c)
        {
            return char.IsLetterOrDigit(c) && !IsArabic(c) || (c >= '\u0660' && c <= '\u0669') || (c >= '\u06F0' && c <= '\u06F9');
        }

        // Reverses the line for right-to-left reading, keeping runs of Latin words and numbers in their own order and mirroring brackets.
        static string Order(string line)
        {
            char[] chars = line.ToCharArray();
            System.Array.Reverse(chars);
            for (int i = 0; i < chars.Length; i++)
            {
                if (!IsLeftToRight(chars[i]))
                {
                    int m = "()[]{}<>".IndexOf(chars[i]);
                    if (m >= 0) chars[i] = ")(][}{><"[m];
                    continue;
                }
                int end = i;
                for (int j = i + 1; j < chars.Length && (!IsArabic(chars[j]) || IsLeftToRight(chars[j])); j++)
                {
                    if (IsLeftToRight(chars[j])) end = j;
                }
                System.Array.Reverse(chars, i, end - i + 1);
                i = end;
            }
            return new string(chars);
        }
    }
}
