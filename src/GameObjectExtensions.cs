/*
 * Searches a GameObject's hierarchy. FirstAncestorOfType checks the object itself and then each
 * parent, returning null for a null object. GetChildByName searches descendants depth first,
 * testing each child before its subtree, and never matches the object itself.
 */
using UnityEngine;

/// <summary>
/// Look-ups in a GameObject's hierarchy.
/// </summary>
public static class GameObjectExtensions
{
    public static T FirstAncestorOfType<T>(this GameObject go) where T : Component
    {
        for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
        {
            T found = t.GetComponent<T>();
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public static GameObject GetChildByName(this GameObject go, string childName)
    {
        foreach (Transform child in go.transform)
        {
            if (child.name == childName)
            {
                return child.gameObject;
            }
            // A match deeper in an earlier child wins over a later sibling with the same name.
            GameObject found = child.gameObject.GetChildByName(childName);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
