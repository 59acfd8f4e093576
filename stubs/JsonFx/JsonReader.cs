// Stand-in for the JsonFx reader copied into the A* Pathfinding Project (Pathfinding.Serialization.JsonFx), on Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pathfinding.Serialization.JsonFx
{
    public class JsonReader
    {
        // Objects come back as Dictionary<string, object>, arrays as an array of their items' common type (else object[]), whole numbers as int (long when too big).
        public static object Deserialize(string value)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(value)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
            {
                return Convert(JToken.ReadFrom(reader));
            }
        }

        static object Convert(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    foreach (JProperty p in ((JObject)token).Properties())
                    {
                        dict[p.Name] = Convert(p.Value);
                    }
                    return dict;
                case JTokenType.Array:
                    object[] items = token.Select(Convert).ToArray();
                    Type type = items.Length == 0 ? typeof(Dictionary<string, object>) : items[0]?.GetType();
                    if (type == null || items.Any(i => i == null || i.GetType() != type))
                    {
                        return items;
                    }
                    Array typed = Array.CreateInstance(type, items.Length);
                    Array.Copy(items, typed, items.Length);
                    return typed;
                case JTokenType.Integer:
                    object v = ((JValue)token).Value;
                    if (v is long l && l >= int.MinValue && l <= int.MaxValue)
                    {
                        return (int)l;
                    }
                    return v;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
