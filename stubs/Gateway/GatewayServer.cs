// Stand-in for the app's PHP gateway (gateway.php, the connection test and the asset files), served on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gateway
{
    public partial class GatewayServer
    {
        static GatewayServer instance;
        HttpListener listener;
        string root;
        string baseUrl;
        readonly object gate = new object();
        readonly Dictionary<string, JArray> tables = new Dictionary<string, JArray>();
        readonly HashSet<string> dirty = new HashSet<string>();
        Dictionary<string, Action<Req, JObject>> handlers;

        class Req
        {
            public Dictionary<string, string> f = new Dictionary<string, string>();
            public Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            public Dictionary<string, string> names = new Dictionary<string, string>();
            public JObject user;
            public string this[string key] { get { string v; return f.TryGetValue(key, out v) ? v : string.Empty; } }
            public int Int(string key, int def = 0) { int v; return int.TryParse(this[key], out v) ? v : def; }
            public bool Bool(string key) { string v = this[key].ToLowerInvariant(); return v == "true" || v == "1" || v == "t"; }
        }

        public static string BaseUrl { get { return instance != null ? instance.baseUrl : null; } }

        public static string Start(int port, string dataFolder)
        {
            Stop();
            GatewayServer s = new GatewayServer();
            s.root = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(Path.Combine(s.root, "assets"));
            s.baseUrl = "http://127.0.0.1:" + port + "/";
            s.handlers = s.Handlers();
            s.listener = new HttpListener();
            s.listener.Prefixes.Add(s.baseUrl);
            s.listener.Start();
            instance = s;
            Thread t = new Thread(s.Loop);
            t.IsBackground = true;
            t.Start();
            return s.baseUrl;
        }

        public static void Stop()
        {
            if (instance == null)
            {
                return;
            }
            try
            {
                instance.listener.Close();
            }
            catch (Exception)
            {
            }
            instance = null;
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        void Serve(HttpListenerContext ctx)
        {
            byte[] body;
            string type = "application/json";
            int status = 200;
            try
            {
                string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
                Req q = Parse(ctx.Request);
                if (path.StartsWith("assets/"))
                {
                    string file = FindAsset(path.Substring(7));
                    body = file != null ? File.ReadAllBytes(file) : new byte[0];
                    status = file != null ? 200 : 404;
                    type = "application/octet-stream";
                }
                else if (ctx.Request.HttpMethod == "GET" && !q.f.ContainsKey("method"))
                {
                    body = Encoding.UTF8.GetBytes("OK");
                    type = "text/plain";
                }
                else
                {
                    string reply;
                    lock (gate)
                    {
                        reply = Call(q);
                        Save();
                    }
                    body = Encoding.UTF8.GetBytes(reply);
                }
            }
            catch (Exception e)
            {
                status = 500;
                body = Encoding.UTF8.GetBytes(e.Message);
            }
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        string Call(Req q)
        {
            string method = q["method"];
            if (method == string.Empty)
            {
                return "{\"result\":0,\"msg\":\"you have to let us know which method you want to call\"}";
            }
            JObject r = new JObject { ["result"] = 1 };
            q.user = FindUser(q);
            if (q.user != null && !LoginMethods.Contains(method) && !Authorised(q))
            {
                if (q.f.ContainsKey("password"))
                {
                    return Fail(r, "Your session has expired, please log in again", -1).ToString(Formatting.None);
                }
                q.user = null;
            }
            Action<Req, JObject> h;
            try
            {
                if (handlers.TryGetValue(method, out h))
                {
                    h(q, r);
                }
            }
            catch (Exception e)
            {
                r = Fail(new JObject(), method + " failed: " + e.Message);
            }
            return r.ToString(Formatting.None);
        }

        static readonly HashSet<string> LoginMethods = new HashSet<string> { "LoginUser", "CreateAccount", "CreateAccountWithUsername", "LoginOrCreateUser", "TestOfflineCredentials", "GetRandomUsername", "GetInitialHeroMeshUids" };

        JObject FindUser(Req q)
        {
            if (q.f.ContainsKey("user_id"))
            {
                return ById("users", q.Int("user_id", -1));
            }
            string name = q.f.ContainsKey("username") ? q["username"] : q["email"];
            return name == string.Empty ? null : UserByName(name);
        }

        bool Authorised(Req q)
        {
            string session = (string)q.user["session"];
            return !string.IsNullOrEmpty(session) && (q["password"] == session || q["password"] == Md5(q["token"] + session));
        }

        static JObject Fail(JObject r, string msg, int result = 0)
        {
            r["result"] = result;
            r["msg"] = msg;
            return r;
        }

        public static string Md5(string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
            }
        }

        static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        JArray T(string name)
        {
            JArray t;
            if (!tables.TryGetValue(name, out t))
            {
                string file = Path.Combine(root, name + ".json");
                t = File.Exists(file) ? JArray.Load(new JsonTextReader(new StringReader(File.ReadAllText(file))) { DateParseHandling = DateParseHandling.None }) : new JArray();
                tables[name] = t;
            }
            return t;
        }

        IEnumerable<JObject> Rows(string name)
        {
            return T(name).Cast<JObject>();
        }

        JObject Add(string name, JObject row, bool numbered = true)
        {
            if (numbered)
            {
                row["id"] = Rows(name).Select(x => (int)x["id"]).DefaultIfEmpty(0).Max() + 1;
            }
            T(name).Add(row);
            dirty.Add(name);
            return row;
        }

        void Remove(string name, Func<JObject, bool> match)
        {
            foreach (JObject x in Rows(name).Where(match).ToList())
            {
                x.Remove();
            }
            dirty.Add(name);
        }

        JObject ById(string name, int id)
        {
            return Rows(name).FirstOrDefault(x => (int)x["id"] == id);
        }

        JObject By(string name, string key, string value)
        {
            return Rows(name).FirstOrDefault(x => (string)x[key] == value);
        }

        JObject UserByName(string name)
        {
            return Rows("users").FirstOrDefault(u => string.Equals((string)u["username"], name, StringComparison.OrdinalIgnoreCase) || string.Equals((string)u["email"], name, StringComparison.OrdinalIgnoreCase));
        }

        void Save()
        {
            foreach (string name in dirty)
            {
                // Written whole, then put in place, so a reader never sees half a table.
                File.WriteAllText(Path.Combine(root, name + ".json.tmp"), T(name).ToString(Formatting.None));
                File.Move(Path.Combine(root, name + ".json.tmp"), Path.Combine(root, name + ".json"), true);
            }
            dirty.Clear();
        }

        string PutAsset(string relPath, byte[] data)
        {
            string file = Path.Combine(root, "assets", relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            return baseUrl + "assets/" + relPath;
        }

        string FindAsset(string relPath)
        {
            string file = Path.GetFullPath(Path.Combine(root, "assets", relPath));
            if (!file.StartsWith(Path.Combine(root, "assets")))
            {
                return null;
            }
            foreach (string f in new[] { file, Path.ChangeExtension(file, ".png"), Path.ChangeExtension(file, ".jpg") })
            {
                if (File.Exists(f))
                {
                    return f;
                }
            }
            return null;
        }

        static Req Parse(HttpListenerRequest request)
        {
            Req q = new Req();
            AddUrlEncoded(q, request.Url.Query.TrimStart('?'));
            if (!request.HasEntityBody)
            {
                return q;
            }
            byte[] data;
            using (MemoryStream ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                data = ms.ToArray();
            }
            string ct = request.ContentType ?? string.Empty;
            int b = ct.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (ct.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && b >= 0)
            {
                ParseMultipart(q, data, "--" + ct.Substring(b + 9).Split(';')[0].Trim('"'));
            }
            else
            {
                AddUrlEncoded(q, Encoding.UTF8.GetString(data));
            }
            return q;
        }

        static void AddUrlEncoded(Req q, string s)
        {
            foreach (string pair in s.Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int eq = pair.IndexOf('=');
                string k = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                q.f[k] = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
        }

        static void ParseMultipart(Req q, byte[] data, string boundary)
        {
            byte[] mark = Encoding.ASCII.GetBytes(boundary);
            int pos = IndexOf(data, mark, 0);
            while (pos >= 0)
            {
                int start = pos + mark.Length + 2;
                int next = IndexOf(data, mark, start);
                if (next < 0 || start >= data.Length)
                {
                    break;
                }
                int headEnd = IndexOf(data, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headEnd > 0 && headEnd < next)
                {
                    string head = Encoding.UTF8.GetString(data, start, headEnd - start);
                    byte[] value = data.Skip(headEnd + 4).Take(next - 2 - headEnd - 4).ToArray();
                    string name = Header(head, "name");
                    if (name != null)
                    {
                        if (Header(head, "filename") != null || (head.IndexOf("Content-Type:", StringComparison.OrdinalIgnoreCase) >= 0 && head.IndexOf("text/", StringComparison.OrdinalIgnoreCase) < 0))
                        {
                            q.files[name] = value;
                            q.names[name] = Header(head, "filename") ?? name;
                        }
                        else
                        {
                            q.f[name] = Encoding.UTF8.GetString(value);
                        }
                    }
                }
                pos = next;
            }
        }

        static string Header(string head, string key)
        {
            int i = head.IndexOf(" " + key + "=\"", StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                i = head.IndexOf(";" + key + "=\"", StringComparison.OrdinalIgnoreCase);
            }
            if (i < 0)
            {
                return null;
            }
            i += key.Length + 3;
            return head.Substring(i, head.IndexOf('"', i) - i);
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
