// Stand-in for the Unity engine's WWW on HttpClient: the request runs on a background task; file:// URLs read the local file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// A file: URL is read at once inside the constructor, so the request is already done when it
    /// returns. Any other URL is sent by Send on a thread-pool task, which shares the volatile
    /// fields with readers. The getters hold back error and bytes until done is set, and Dispose
    /// cancels a request still running.
    /// </summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        byte[] data = new byte[0];
        volatile bool done;
        volatile string err;
        volatile int received;
        long total = -1;
        float up;

        public string url { get; private set; }
        public Dictionary<string, string> responseHeaders { get; private set; } = new Dictionary<string, string>();

        public WWW(string url) : this(url, (byte[])null, null) { }
        public WWW(string url, WWWForm form) : this(url, form?.data, form?.headers) { }

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                ReadFile();
                return;
            }
            Task.Run(() => Send(postData, headers));
        }

        void ReadFile()
        {
            try
            {
                string path = Uri.UnescapeDataString(url.Substring(5));
                while (path.StartsWith("//")) path = path.Substring(1);
                if (path.Length > 2 && path[2] == ':') path = path.Substring(1);
                data = File.ReadAllBytes(path);
                received = data.Length;
            }
            catch (Exception e)
            {
                err = e.Message;
            }
            up = 1f;
            done = true;
        }

        async Task Send(byte[] postData, Dictionary<string, string> headers)
        {
            try
            {
                var req = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, url);
                if (postData != null)
                {
                    req.Content = new ByteArrayContent(postData);
                    req.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
                }
                if (headers != null)
                    foreach (var h in headers)
                    {
                        if (req.Content != null && h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                        {
                            req.Content.Headers.Remove(h.Key);
                            req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                        else req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                using (HttpResponseMessage res = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    up = 1f;
                    var rh = new Dictionary<string, string> { { "STATUS", "HTTP/" + res.Version + " " + (int)res.StatusCode + " " + res.ReasonPhrase } };
                    foreach (var h in res.Headers.Concat(res.Content.Headers)) rh[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
                    responseHeaders = rh;
                    total = res.Content.Headers.ContentLength ?? -1;
                    var ms = new MemoryStream();
                    using (Stream s = await res.Content.ReadAsStreamAsync(cancel.Token))
                    {
                        var buf = new byte[81920];
                        int n;
                        while ((n = await s.ReadAsync(buf, 0, buf.Length, cancel.Token)) > 0)
                        {
                            ms.Write(buf, 0, n);
                            received += n;
                        }
                    }
                    data = ms.ToArray();
                    if ((int)res.StatusCode >= 400) err = (int)res.StatusCode + " " + res.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                err = cancel.IsCancellationRequested ? "aborted" : e.GetBaseException().Message;
            }
            done = true;
        }

        public bool isDone { get { return done; } }
        public override bool keepWaiting { get { return !done; } }
        public string error { get { return done ? err : null; } }
        public float progress { get { return done ? 1f : total > 0 ? Math.Min(received / (float)total, 0.99f) : 0f; } }
        public float uploadProgress { get { return up; } }
        public int bytesDownloaded { get { return received; } }
        public byte[] bytes { get { return done ? data : new byte[0]; } }
        public string text { get { return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'); } }

        // An image that does not decode gives the engine's small 8x8 placeholder.
        public Texture2D texture
        {
            get
            {
                var t = new Texture2D(8, 8);
                LoadImageIntoTexture(t);
                return t;
            }
        }

        public void LoadImageIntoTexture(Texture2D texture)
        {
            if (!texture.LoadImage(bytes)) texture.Resize(8, 8);
        }

        public void Dispose()
        {
            if (!done) cancel.Cancel();
        }

        const string forbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";

        public static string EscapeURL(string s)
        {
            if (s == null) return null;
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                if (b == ' ') sb.Append('+');
                else if (b < 32 || b > 126 || forbidden.IndexOf((char)b) >= 0) sb.Append('%').Append(b.ToString("x2"));
                else sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}
