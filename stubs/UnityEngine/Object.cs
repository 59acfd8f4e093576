// Stand-in for the Unity engine's Object (identity, destroy, instantiate, find).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        int m_InstanceID = ++s_NextId;
        string m_Name = "";
        internal bool m_Destroyed;

        public virtual string name { get { return m_Name; } set { m_Name = value; } }

        public static implicit operator bool(Object exists) { return !ReferenceEquals(exists, null) && !exists.m_Destroyed; }
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !x, yNull = !y;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public override bool Equals(object other)
        {
            if (ReferenceEquals(this, other)) return true;
            Object o = other as Object;
            if (o == null && other != null) return false;
            return this == o;
        }
        public override int GetHashCode() { return m_InstanceID; }
        public override string ToString() { return m_Destroyed ? "null" : name + " (" + GetType().FullName + ")"; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            EngineLoop.pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) { EngineLoop.DestroyNow(obj); }
        // The one scene is never unloaded, so every object already outlives it.
        public static void DontDestroyOnLoad(Object target) { }

        public static Object FindObjectOfType(Type type)
        {
            Object[] all = FindObjectsOfType(type);
            return all.Length > 0 ? all[0] : null;
        }
        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in EngineLoop.objects.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) found.Add(go);
                foreach (Component c in go.m_Components)
                    if (type.IsInstanceOfType(c)) found.Add(c);
            }
            return found.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static T[] FindObjectsOfType<T>() where T : Object { return Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o); }

        public static Object Instantiate(Object original) { return Clone(original, null, true, null, null); }
        public static Object Instantiate(Object original, Transform parent) { return Clone(original, parent, false, null, null); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Clone(original, null, true, position, rotation); }
        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }

        internal Object CloneIdentity()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_NextId;
            copy.m_Destroyed = false;
            return copy;
        }

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // Objects that are neither GameObjects nor components get a shallow copy here, so
                // array and reference fields stay shared with the original; Unity's Instantiate
                // copies the serialized data, which gives the clone its own arrays.
                Object copy = original.CloneIdentity();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<Component> cloned = new List<Component>();
            GameObject root = CopyTree(src, map, cloned);
            root.name = src.name + "(Clone)";
            foreach (Component c in cloned) RemapFields(c, map);
            Transform t = root.transform, st = src.transform;
            if (parent != null) t.SetParentRaw(parent);
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent == null || worldStays)
            {
                t.position = st.position;
                t.rotation = st.rotation;
            }
            if (root.activeInHierarchy) root.ApplyActive(true);
            return map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<Component> cloned)
        {
            GameObject copy = new GameObject(src.name);
            copy.tag = src.tag;
            copy.layer = src.layer;
            copy.m_ActiveSelf = src.m_ActiveSelf;
            Transform t = copy.transform, st = src.transform;
            t.CopyLocal(st);
            map[src] = copy;
            map[st] = t;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform) continue;
                // The memberwise copy carries over every field, private and non-serialized ones
                // included; Unity clones only serialized fields, so there non-serialized fields of
                // the copy start from their initializers.
                Component cc = (Component)c.CloneIdentity();
                cc.m_GameObject = copy;
                if (cc is MonoBehaviour mb) mb.ResetLifecycle();
                copy.m_Components.Add(cc);
                if (cc is MonoBehaviour b) EngineLoop.behaviours.Add(b);
                map[c] = cc;
                cloned.Add(cc);
            }
            foreach (Transform child in st.m_Children)
                CopyTree(child.gameObject, map, cloned).transform.SetParentRaw(t);
            return copy;
        }

        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type type = c.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                    object v = f.GetValue(c);
                    // Object references inside struct fields are not remapped here, because Remap
                    // returns a boxed struct unchanged; Unity points references inside
                    // serializable structs at the cloned hierarchy.
                    object nv = Remap(v, map);
                    if (!ReferenceEquals(v, nv)) f.SetValue(c, nv);
                }
            }
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a)
            {
                Array na = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map), i);
                return na;
            }
            if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in list) nl.Add(Remap(e, map));
                return nl;
            }
            return v;
        }
    }
}
