using System.Collections.Generic;

// A server reply's value as text: empty when the reply lacks it.
public static class ReplyData
{
    public static string Text(Dictionary<string, object> d, string key)
    {
        return d.ContainsKey(key) && d[key] != null ? d[key].ToString() : string.Empty;
    }
}
