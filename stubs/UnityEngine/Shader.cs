// Stand-in for the Unity engine's Shader: a named handle, nothing compiled.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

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
    }
}
