// Stand-in for the Unity engine's TextAsset and ScriptableObject.
using System;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        internal TextAsset(byte[] bytes) { data = bytes; }

        public byte[] bytes { get { return (byte[])data.Clone(); } }
        public string text { get { return Encoding.UTF8.GetString(data).TrimStart('\uFEFF'); } }
        public override string ToString() { return text; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unlike the engine, no Awake or OnEnable is called on the new instance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) { return (ScriptableObject)Activator.CreateInstance(type, true); }
    }
}
