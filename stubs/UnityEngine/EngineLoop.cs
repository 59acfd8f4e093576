// The stand-in's player loop (not an engine name): frames, script messages, coroutines, invokes, destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>
        /// A fixed frame time. Unity measures the real time that elapsed between frames.
        /// </summary>
        public static float deltaTime = 1f / 30f;
        public static bool quitRequested;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<InvokeCall> invokes = new List<InvokeCall>();
        internal static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        internal class InvokeCall
        {
            public MonoBehaviour owner;
            public string method;
            public float time;
            public float repeat;
            public InvokeCall(MonoBehaviour owner, string method, float time, float repeat) { this.owner = owner; this.method = method; this.time = time; this.repeat = repeat; }
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n && !quitRequested; i++) Step();
        }

        public static void Step()
        {
            float dt = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : deltaTime;
            Time.Advance(dt);
            if (Time.frameCount == 1) SendApplicationFocus(true);
            StartPending();
            // Nothing caps the catch-up, unlike Unity's Time.maximumDeltaTime, so a long frame
            // runs every fixed step it covers.
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1E-05f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                Broadcast("FixedUpdate");
                RunCoroutines(1);
                Time.inFixedTimeStep = false;
            }
            StartPending();
            Broadcast("Update");
            RunInvokes();
            RunCoroutines(0);
            Broadcast("LateUpdate");
            RunCoroutines(2);
            foreach (KeyValuePair<Object, float> d in pendingDestroy.ToArray())
            {
                if (d.Value > Time.time) continue;
                pendingDestroy.Remove(d);
                DestroyNow(d.Key);
            }
            Input.EndFrame();
        }

        public static void Quit()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b && b.m_Awoken && b.m_GameObject.activeInHierarchy) Send(b, "OnApplicationQuit");
            PlayerPrefs.Save();
        }

        public static void SendApplicationFocus(bool focus) { SendWithBool("OnApplicationFocus", focus); }
        public static void SendApplicationPause(bool pause) { SendWithBool("OnApplicationPause", pause); }

        static void SendWithBool(string name, bool value)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b || !b.m_GameObject.activeInHierarchy) continue;
                MethodInfo m = FindMessage(b.GetType(), name, value);
                if (m != null) Invoke(b, m, m.GetParameters().Length == 1 ? new object[] { value } : null);
            }
        }

        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray())
                if (go && go.m_Transform.m_Parent == null) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            invokes.Clear();
            pendingDestroy.Clear();
            quitRequested = false;
            Time.ResetTime();
            Input.ResetInput();
            PlayerPrefs.Unload();
        }

        static void StartPending()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.m_Started || !b.isActiveAndEnabled) continue;
                b.m_Started = true;
                Send(b, "Start");
            }
        }

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.m_Started && b.isActiveAndEnabled) Send(b, message);
        }

        static void RunInvokes()
        {
            foreach (InvokeCall call in invokes.ToArray())
            {
                if (!call.owner)
                {
                    invokes.Remove(call);
                    continue;
                }
                if (call.time > Time.time || !call.owner.m_GameObject.activeInHierarchy) continue;
                if (call.repeat > 0f) call.time = Mathf.Max(call.time + call.repeat, Time.time);
                else invokes.Remove(call);
                MethodInfo m = FindMessage(call.owner.GetType(), call.method, null);
                if (m == null) Debug.LogError("Trying to Invoke method: " + call.owner.GetType().Name + "." + call.method + " couldn't be called.");
                else Invoke(call.owner, m, null);
            }
        }

        static void RunCoroutines(int phase)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (!co.m_Done && (!co.m_Owner || !co.m_Owner.m_GameObject.activeInHierarchy)) co.Stop();
                if (!co.m_Done && co.Ready(phase)) co.Advance();
            }
            coroutines.RemoveAll(c => c.m_Done);
        }

        internal static void Activate(MonoBehaviour b)
        {
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Send(b, "Awake");
            }
            if (b.m_Enabled && !b.m_OnEnableCalled && b && b.m_GameObject.activeInHierarchy)
            {
                b.m_OnEnableCalled = true;
                Send(b, "OnEnable");
            }
        }

        internal static void Deactivate(MonoBehaviour b, bool objectInactive)
        {
            if (objectInactive)
                foreach (Coroutine co in coroutines)
                    if (co.m_Owner == (object)b) co.Stop();
            if (!b.m_OnEnableCalled) return;
            b.m_OnEnableCalled = false;
            Send(b, "OnDisable");
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            if (obj is GameObject go)
            {
                List<GameObject> tree = new List<GameObject>();
                Collect(go, tree);
                foreach (GameObject g in tree)
                    foreach (Component c in g.m_Components.ToArray())
                        if (c is MonoBehaviour b) Deactivate(b, true);
                foreach (GameObject g in tree)
                    foreach (Component c in g.m_Components.ToArray())
                        DestroyComponent(c);
                foreach (GameObject g in tree)
                {
                    g.m_Destroyed = true;
                    objects.Remove(g);
                }
                go.m_Transform.SetParentRaw(null);
                return;
            }
            if (obj is Component comp)
            {
                if (comp is MonoBehaviour b) Deactivate(b, true);
                DestroyComponent(comp);
                comp.m_GameObject?.m_Components.Remove(comp);
                return;
            }
            obj.m_Destroyed = true;
        }

        static void Collect(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) Collect(child.m_GameObject, tree);
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (b.m_Awoken) Send(b, "OnDestroy");
                behaviours.Remove(b);
                invokes.RemoveAll(i => i.owner == (object)b);
            }
            c.m_Destroyed = true;
        }

        static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m;
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(b.GetType(), message);
            if (!messages.TryGetValue(key, out m))
            {
                m = FindMessage(b.GetType(), message, null);
                if (m != null && m.GetParameters().Length != 0) m = null;
                messages[key] = m;
            }
            if (m != null) Invoke(b, m, null);
        }

        internal static MethodInfo FindMessage(Type type, string name, object value)
        {
            MethodInfo zero = null, one = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 && zero == null) zero = m;
                    if (ps.Length == 1 && one == null && (value == null ? !ps[0].ParameterType.IsByRef : ps[0].ParameterType.IsInstanceOfType(value))) one = m;
                }
            }
            return value != null ? one ?? zero : zero ?? one;
        }

        internal static void Invoke(MonoBehaviour b, MethodInfo m, object[] args)
        {
            try
            {
                object r = m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, args, null);
                if (r is IEnumerator e && b && b.m_GameObject.activeInHierarchy) b.StartCoroutine(e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
