// Stand-in for the Unity engine's Shader: a named handle, nothing compiled.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static Shader Find(string name)
        {
            lock (found)
            {
                if (!found.TryGetValue(name, out Shader s))
                {
                    found[name] = s = new Shader();
                    s.name = name;
                }
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }
}
