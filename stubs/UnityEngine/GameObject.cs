// Stand-in for the Unity engine's GameObject (components, activation, lookups, messages).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Components, the active flag, the transform and the tag are plain managed fields here, and
    /// each new GameObject adds itself to EngineLoop.objects, which Find scans. Activation changes
    /// and BroadcastMessage reach the children by walking the child transforms recursively.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal Transform m_Transform;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Transform = (Transform)AddComponent(typeof(Transform));
            EngineLoop.objects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform
        {
            get
            {
                if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
                return m_Transform;
            }
        }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the tag manager.
        /// </summary>
        public string tag { get { return m_Tag; } set { m_Tag = value; } }
        public int layer { get; set; }
        public bool activeSelf { get { return m_ActiveSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                Transform p = m_Transform.m_Parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (activeInHierarchy != was) ApplyActive(!was);
        }

        internal void ApplyActive(bool now)
        {
            foreach (Component c in m_Components.ToArray())
            {
                if (!(c is MonoBehaviour b) || !b) continue;
                if (now) EngineLoop.Activate(b);
                else EngineLoop.Deactivate(b, true);
            }
            foreach (Transform child in m_Transform.m_Children.ToArray())
                if (child.gameObject.m_ActiveSelf) child.gameObject.ApplyActive(now);
        }

        internal static GameObject s_Adding;

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            GameObject prev = s_Adding;
            s_Adding = this;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(componentType, true);
            }
            finally
            {
                s_Adding = prev;
            }
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour b)
            {
                EngineLoop.behaviours.Add(b);
                if (activeInHierarchy) EngineLoop.Activate(b);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T t) return t;
            return default(T);
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() { return Collect<T>(false, false, true); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = Collect<T>(true, false, includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>() { return Collect<T>(true, false, false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Collect<T>(true, false, includeInactive); }
        public T GetComponentInParent<T>()
        {
            T[] all = Collect<T>(false, true, false);
            return all.Length > 0 ? all[0] : default(T);
        }

        T[] Collect<T>(bool children, bool parents, bool includeInactive)
        {
            List<T> found = new List<T>();
            if (parents)
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (includeInactive || t.gameObject.activeInHierarchy) AddOwn(t.gameObject, found);
            }
            else Walk(this, found, children, includeInactive);
            return found.ToArray();
        }

        static void Walk<T>(GameObject go, List<T> found, bool children, bool includeInactive)
        {
            if (!children || includeInactive || go.activeInHierarchy) AddOwn(go, found);
            if (!children) return;
            foreach (Transform child in go.m_Transform.m_Children) Walk(child.gameObject, found, true, includeInactive);
        }

        static void AddOwn<T>(GameObject go, List<T> found)
        {
            foreach (Component c in go.m_Components)
                if (c is T t && c) found.Add(t);
        }

        public static GameObject Find(string name)
        {
            string[] path = name.Split('/');
            bool fromRoot = name.StartsWith("/");
            foreach (GameObject go in EngineLoop.objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (fromRoot ? go.transform.parent == null && go.name == path[1] && path.Length > 1 : go.name == path[0])
                {
                    if (path.Length == (fromRoot ? 2 : 1)) return go;
                    Transform t = go.transform.Find(string.Join("/", path, fromRoot ? 2 : 1, path.Length - (fromRoot ? 2 : 1)));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return null;
        }

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            Deliver(new[] { this }, methodName, value, options);
        }
        public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            List<GameObject> targets = new List<GameObject>();
            Walk(this, targets);
            Deliver(targets.ToArray(), methodName, parameter, options);
        }

        static void Walk(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) Walk(child.gameObject, list);
        }

        static void Deliver(GameObject[] targets, string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (GameObject go in targets)
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || !b) continue;
                    MethodInfo m = EngineLoop.FindMessage(b.GetType(), methodName, value);
                    if (m == null) continue;
                    received = true;
                    object[] args = null;
                    if (m.GetParameters().Length == 1)
                    {
                        Type pt = m.GetParameters()[0].ParameterType;
                        args = new[] { value ?? (pt.IsValueType ? Activator.CreateInstance(pt) : null) };
                    }
                    EngineLoop.Invoke(b, m, args);
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
    }

    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
