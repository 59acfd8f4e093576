// Stand-in for the Unity engine's Material: keeps every property and keyword that is set.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();

        internal Component owner;
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            shader = mat.shader;
            renderQueue = mat.renderQueue;
            props = new Dictionary<string, object>(mat.props);
            keywords = new HashSet<string>(mat.keywords);
        }

        T Get<T>(string key, T def) { return props.TryGetValue(key, out object v) && v is T t ? t : def; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
        public void SetColor(string name, Color value) { props[name] = value; }
        public Color GetColor(string name) { return Get(name, Color.white); }
        public void SetFloat(string name, float value) { props[name] = value; }
        public float GetFloat(string name) { return Get(name, 0f); }
        public void SetTexture(string name, Texture value) { props[name] = value; }
        public Texture GetTexture(string name) { return Get<Texture>(name, null); }
        public void SetTextureOffset(string name, Vector2 value) { props[name + "#offset"] = value; }
        public Vector2 GetTextureOffset(string name) { return Get(name + "#offset", new Vector2(0, 0)); }
        public void SetTextureScale(string name, Vector2 value) { props[name + "#scale"] = value; }
        public Vector2 GetTextureScale(string name) { return Get(name + "#scale", new Vector2(1, 1)); }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
    }
}
