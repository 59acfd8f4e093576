// Stand-in for the Unity engine's Resources: assets are the files of the Resources/ folder beside the build (images become Texture2D, .prefab files an empty GameObject kept out of the scene, other files TextAsset).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        static readonly string[] images = { ".png", ".jpg", ".jpeg" };
        static GameObject holder;

        static string Root { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        static Object LoadFile(string file)
        {
            lock (loaded)
            {
                if (loaded.TryGetValue(file, out Object o) && o != null) return o;
                string ext = Path.GetExtension(file).ToLowerInvariant();
                byte[] data = File.ReadAllBytes(file);
                if (images.Contains(ext))
                {
                    var t = new Texture2D(4, 4);
                    if (!t.LoadImage(data)) return null;
                    o = t;
                }
                else if (ext == ".prefab")
                {
                    if (!holder) holder = new GameObject("Resources");
                    holder.SetActive(false);
                    o = new GameObject();
                    ((GameObject)o).transform.SetParent(holder.transform, false);
                }
                else
                {
                    o = new TextAsset(data);
                }
                o.name = Path.GetFileNameWithoutExtension(file);
                loaded[file] = o;
                return o;
            }
        }

        // The files of a folder (and its sub-folders for LoadAll) whose name without extension matches, ignoring case as the engine does.
        static IEnumerable<string> Files(string dir, string name, SearchOption option)
        {
            if (!Directory.Exists(dir)) return new string[0];
            return Directory.GetFiles(dir, "*", option).Where(f => !f.EndsWith(".meta") && (name == null || string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(f => f, StringComparer.Ordinal);
        }

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static Object Load(string path, Type systemTypeInstance)
        {
            string full = Path.Combine(Root, path);
            foreach (string f in Files(Path.GetDirectoryName(full), Path.GetFileName(full), SearchOption.TopDirectoryOnly))
            {
                Object o = LoadFile(f);
                if (o != null && systemTypeInstance.IsInstanceOfType(o)) return o;
            }
            return null;
        }

        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            // A path naming a file rather than a folder gives an empty array here, unlike the
            // engine, which returns the assets inside that file.
            return Files(Path.Combine(Root, path), null, SearchOption.AllDirectories).Select(LoadFile).Where(o => o != null && systemTypeInstance.IsInstanceOfType(o)).ToArray();
        }

        public static T[] LoadAll<T>(string path) where T : Object { return LoadAll(path, typeof(T)).Cast<T>().ToArray(); }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // Unlike the engine, which keeps assets still in use, this empties the whole cache, so
            // a later Load builds a new object even for one still referenced.
            lock (loaded) loaded.Clear();
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
