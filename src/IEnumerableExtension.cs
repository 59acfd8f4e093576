using System.Collections.Generic;

/// <summary>
/// Copies a sequence into a new list.
/// </summary>
public static class IEnumerableExtension
{
    public static List<T> ToList<T>(IEnumerable<T> source)
    {
        return new List<T>(source);
    }
}
