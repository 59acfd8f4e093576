// Stand-in for the Unity engine's WWWForm: builds url-encoded or multipart form bodies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Fields are kept in four parallel lists. A single AddBinaryData switches both headers and
    /// data to multipart with a random boundary; otherwise data joins escaped name=value pairs with
    /// &amp;.
    /// </summary>
    public class WWWForm
    {
        readonly List<string> names = new List<string>(), fileNames = new List<string>(), types = new List<string>();
        readonly List<byte[]> values = new List<byte[]>();
        readonly string boundary = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N").Substring(0, 8);
        bool containsFiles;

        public void AddField(string fieldName, string value) { Add(fieldName, Encoding.UTF8.GetBytes(value ?? ""), null, "text/plain; charset=\"utf-8\""); }
        public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString()); }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
        {
            containsFiles = true;
            Add(fieldName, contents ?? new byte[0], fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream");
        }

        void Add(string name, byte[] value, string fileName, string type)
        {
            names.Add(name);
            values.Add(value);
            fileNames.Add(fileName);
            types.Add(type);
        }

        public Dictionary<string, string> headers
        {
            get
            {
                return new Dictionary<string, string> { { "Content-Type", containsFiles ? "multipart/form-data; boundary=\"" + boundary + "\"" : "application/x-www-form-urlencoded" } };
            }
        }

        public byte[] data
        {
            get
            {
                var ms = new MemoryStream();
                void W(string s) { byte[] b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
                for (int i = 0; i < names.Count; i++)
                {
                    if (containsFiles)
                    {
                        W("--" + boundary + "\r\nContent-Type: " + types[i] + "\r\nContent-Disposition: form-data; name=\"" + names[i] + "\""
                            + (fileNames[i] != null ? "; filename=\"" + fileNames[i] + "\"" : "") + "\r\n\r\n");
                        ms.Write(values[i], 0, values[i].Length);
                        W("\r\n");
                    }
                    else
                    {
                        W((i > 0 ? "&" : "") + WWW.EscapeURL(names[i]) + "=" + WWW.EscapeURL(Encoding.UTF8.GetString(values[i])));
                    }
                }
                if (containsFiles) W("--" + boundary + "--\r\n");
                return ms.ToArray();
            }
        }
    }
}
