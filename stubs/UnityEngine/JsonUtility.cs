// Stand-in for the Unity engine's JsonUtility on Newtonsoft.Json: public fields and [SerializeField] private fields, no properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Newtonsoft.Json is limited by a resolver to public and SerializeField fields up the base
    /// types. Unlike Unity, nested types need no [Serializable] and dictionaries are written.
    /// </summary>
    public static class JsonUtility
    {
        class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var r = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object) && !(t.Namespace == "UnityEngine" && typeof(Object).IsAssignableFrom(t)); t = t.BaseType)
                    r.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.GetCustomAttributes(true).Any(a => a.GetType().Name.StartsWith("SerializeField")))));
                return r;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            return obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite) { JsonConvert.PopulateObject(json, objectToOverwrite, settings); }
    }
}
