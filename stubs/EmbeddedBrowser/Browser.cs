// Stand-in for ZenFulcrum's embedded browser: keeps the address, size and cookies; a page "loads" on the next frame (nothing is fetched or drawn).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZenFulcrum.EmbeddedBrowser
{
    public class CookieManager
    {
        public Dictionary<string, string> cookies = new Dictionary<string, string>();

        public void ClearAll()
        {
            cookies.Clear();
        }
    }

    public class Browser : MonoBehaviour
    {
        public Vector2 Size = new Vector2(512, 512);
        public CookieManager CookieManager = new CookieManager();
        readonly List<Action> onLoad = new List<Action>();
        string url = string.Empty;
        bool loadPending;

        public bool IsReady
        {
            // This stub always reports ready, whereas the library's browser reports false until
            // its native browser instance has been created.
            get { return true; }
        }

        public string Url
        {
            get { return url; }
            set { LoadURL(value, true); }
        }

        public void LoadURL(string address, bool force)
        {
            if (force || address != url)
            {
                url = address ?? string.Empty;
                loadPending = true;
            }
        }

        public void WhenLoaded(Action callback)
        {
            onLoad.Add(callback);
        }

        public void Resize(int width, int height)
        {
            Size = new Vector2(width, height);
        }

        void Update()
        {
            if (loadPending)
            {
                loadPending = false;
                foreach (Action a in onLoad.ToArray())
                {
                    a();
                }
            }
        }
    }
}
