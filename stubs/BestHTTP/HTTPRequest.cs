// Stand-in for the BestHTTP library: requests run on HttpClient, states and callbacks are delivered on the engine's main loop.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using BestHTTP.Authentication;

namespace BestHTTP
{
    /// <summary>
    /// SendRequest creates the update delegator and a shared HttpClient on first use, marks the
    /// request Processing, lists it as active and runs it on a worker task that reads the body in
    /// 16 KB chunks while counting bytes. The worker only queues Finish, so state, response,
    /// exception and Callback are set on the main thread when OnUpdate runs, from the delegator's
    /// Update or from MoveNext while a coroutine waits on the request. OnUpdate also reports
    /// progress for active requests whose byte count changed. Setting Proxy drops the client so the
    /// next send builds one with the new proxy. In this stub every request shares a fixed 60-second
    /// client timeout and ends as TimedOut, never ConnectionTimedOut. BestHTTP instead gives each
    /// request its own connect and request timeouts.
    /// </summary>
    public enum HTTPMethods
    {
        Get, Head, Post, Put, Delete, Patch, Merge, Options
    }

    public enum HTTPRequestStates
    {
        Initial, Queued, Processing, Finished, Error, Aborted, ConnectionTimedOut, TimedOut
    }

    public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);
    public delegate void OnDownloadProgressDelegate(HTTPRequest originalRequest, int downloaded, int downloadLength);

    public class HTTPProxy
    {
        public Uri Address;
        public Credentials Credentials;
        public bool IsTransparent;

        public HTTPProxy(Uri address, Credentials credentials, bool isTransparent)
        {
            Address = address;
            Credentials = credentials;
            IsTransparent = isTransparent;
        }
    }

    public class HTTPResponse
    {
        public int StatusCode;
        public string Message;
        public byte[] Data;

        public string DataAsText
        {
            get { return Data == null ? null : Encoding.UTF8.GetString(Data); }
        }

        public Texture2D DataAsTexture2D
        {
            get
            {
                Texture2D tex = new Texture2D(0, 0);
                tex.LoadImage(Data);
                return tex;
            }
        }
    }

    public class HTTPRequest : IEnumerator
    {
        public static bool IgnoreHTTPS;

        public Uri Uri;
        public HTTPMethods MethodType;
        public bool IsKeepAlive;
        public bool DisableCache;
        public bool UseStreaming;
        public OnRequestFinishedDelegate Callback;
        public event OnDownloadProgressDelegate OnProgress;
        public HTTPRequestStates State { get; internal set; }
        public HTTPResponse Response { get; internal set; }
        public HTTPResponse ProxyResponse { get; internal set; }
        public Exception Exception { get; internal set; }

        byte[] body;
        string contentType;
        internal CancellationTokenSource cancel = new CancellationTokenSource();
        internal int downloaded, downloadLength = -1;
        int reportedDownloaded;

        public HTTPRequest(Uri uri) : this(uri, HTTPMethods.Get, true, false, null) { }
        public HTTPRequest(Uri uri, HTTPMethods methodType) : this(uri, methodType, true, false, null) { }
        public HTTPRequest(Uri uri, HTTPMethods methodType, bool isKeepAlive, bool disableCache, OnRequestFinishedDelegate callback)
        {
            Uri = uri;
            MethodType = methodType;
            IsKeepAlive = isKeepAlive;
            DisableCache = disableCache;
            Callback = callback;
        }

        public void SetFields(WWWForm wwwForm)
        {
            body = wwwForm.data;
            wwwForm.headers.TryGetValue("Content-Type", out contentType);
        }

        public HTTPRequest Send()
        {
            return HTTPManager.SendRequest(this);
        }

        public void Abort()
        {
            cancel.Cancel();
        }

        internal async Task Run(HttpClient client)
        {
            HTTPResponse response = null;
            Exception error = null;
            try
            {
                using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(MethodType.ToString().ToUpperInvariant()), Uri))
                {
                    if (body != null)
                    {
                        message.Content = new ByteArrayContent(body);
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? "application/x-www-form-urlencoded");
                    }
                    message.Headers.ConnectionClose = !IsKeepAlive;
                    if (DisableCache)
                    {
                        message.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                    }
                    using (HttpResponseMessage reply = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                    {
                        downloadLength = (int)(reply.Content.Headers.ContentLength ?? -1);
                        MemoryStream data = new MemoryStream();
                        using (Stream stream = await reply.Content.ReadAsStreamAsync(cancel.Token))
                        {
                            byte[] buffer = new byte[16 * 1024];
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                            {
                                data.Write(buffer, 0, read);
                                downloaded = (int)data.Length;
                            }
                        }
                        response = new HTTPResponse { StatusCode = (int)reply.StatusCode, Message = reply.ReasonPhrase, Data = data.ToArray() };
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            HTTPManager.finished.Enqueue(() => Finish(response, error));
        }

        void Finish(HTTPResponse response, Exception error)
        {
            ReportProgress();
            Response = response;
            Exception = error;
            State = cancel.IsCancellationRequested ? HTTPRequestStates.Aborted : error is TaskCanceledException ? HTTPRequestStates.TimedOut : error != null ? HTTPRequestStates.Error : HTTPRequestStates.Finished;
            HTTPManager.active.Remove(this);
            Callback?.Invoke(this, response);
        }

        internal void ReportProgress()
        {
            int now = downloaded;
            if (now != reportedDownloaded && OnProgress != null)
            {
                reportedDownloaded = now;
                OnProgress(this, now, downloadLength > 0 ? downloadLength : now);
            }
        }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            HTTPManager.OnUpdate();
            return State < HTTPRequestStates.Finished;
        }

        public void Reset()
        {
        }
    }

    public static class HTTPManager
    {
        static HTTPProxy proxy;
        static HttpClient client;
        internal static readonly ConcurrentQueue<Action> finished = new ConcurrentQueue<Action>();
        internal static readonly List<HTTPRequest> active = new List<HTTPRequest>();
        static GameObject delegator;

        public static HTTPProxy Proxy
        {
            get { return proxy; }
            set { proxy = value; client = null; }
        }

        public static HTTPRequest SendRequest(string url)
        {
            return SendRequest(new HTTPRequest(new Uri(url)));
        }

        public static HTTPRequest SendRequest(string url, HTTPMethods methodType, bool isKeepAlive, bool disableCache, OnRequestFinishedDelegate callback)
        {
            return SendRequest(new HTTPRequest(new Uri(url), methodType, isKeepAlive, disableCache, callback));
        }

        public static HTTPRequest SendRequest(HTTPRequest request)
        {
            if (delegator == null)
            {
                delegator = new GameObject("HTTP Update Delegator");
                delegator.AddComponent<HTTPUpdateDelegator>();
                UnityEngine.Object.DontDestroyOnLoad(delegator);
            }
            if (client == null)
            {
                HttpClientHandler handler = new HttpClientHandler { UseProxy = proxy != null };
                if (proxy != null)
                {
                    WebProxy webProxy = new WebProxy(proxy.Address);
                    if (proxy.Credentials != null && !string.IsNullOrEmpty(proxy.Credentials.UserName))
                    {
                        webProxy.Credentials = new NetworkCredential(proxy.Credentials.UserName, proxy.Credentials.Password, proxy.Credentials.Domain);
                    }
                    handler.Proxy = webProxy;
                }
                client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
            }
            request.State = HTTPRequestStates.Processing;
            active.Add(request);
            Task.Run(() => request.Run(client));
            return request;
        }

        public static void AbortAllConnections()
        {
            foreach (HTTPRequest request in active.ToArray())
            {
                request.Abort();
            }
        }

        // Called once a frame on the main thread: progress and finished requests are handed to the app here.
        public static void OnUpdate()
        {
            foreach (HTTPRequest request in active.ToArray())
            {
                request.ReportProgress();
            }
            while (finished.TryDequeue(out Action done))
            {
                done();
            }
        }
    }

    public class HTTPUpdateDelegator : MonoBehaviour
    {
        void Update()
        {
            HTTPManager.OnUpdate();
        }
    }
}

namespace BestHTTP.Authentication
{
    public class Credentials
    {
        public string UserName;
        public string Password;
        public string Domain;

        public Credentials(string userName, string password, string domain)
        {
            UserName = userName;
            Password = password;
            Domain = domain;
        }
    }
}
