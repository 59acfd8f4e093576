// Stand-in for NGUI's NGUITools and NGUIMath helpers.
using UnityEngine;

public static class NGUITools
{
    public static GameObject AddChild(GameObject parent)
    {
        return Attach(new GameObject("GameObject"), parent);
    }

    public static GameObject AddChild(GameObject parent, GameObject prefab)
    {
        return Attach((GameObject)Object.Instantiate(prefab), parent);
    }

    public static T AddChild<T>(GameObject parent) where T : Component
    {
        GameObject go = AddChild(parent);
        // The object is named after the full type name, such as "UISprite", while NGUI drops a
        // leading "UI" and would give "Sprite".
        go.name = typeof(T).Name;
        return go.AddComponent<T>();
    }

    static GameObject Attach(GameObject go, GameObject parent)
    {
        if (go == null || parent == null) return go;
        Transform t = go.transform;
        t.SetParent(parent.transform, false);
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
        go.layer = parent.layer;
        return go;
    }

    public static void SetLayer(GameObject go, int layer)
    {
        go.layer = layer;
        Transform t = go.transform;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i).gameObject, layer);
    }

    public static T FindInParents<T>(GameObject go) where T : Component
    {
        for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
        {
            T comp = t.GetComponent<T>();
            if (comp != null) return comp;
        }
        return null;
    }
}

public static class NGUIMath
{
    public static Bounds CalculateRelativeWidgetBounds(Transform trans, bool considerInactive = false)
    {
        return CalculateRelativeWidgetBounds(trans, trans, considerInactive);
    }

    public static Bounds CalculateRelativeWidgetBounds(Transform relativeTo, Transform content, bool considerInactive = false)
    {
        bool any = false;
        Bounds b = new Bounds(Vector3.zero, Vector3.zero);
        foreach (UIWidget w in content.GetComponentsInChildren<UIWidget>(considerInactive))
        {
            if (!considerInactive && !w.enabled) continue;
            Vector2 po = w.pivotOffset;
            float x0 = -po.x * w.width, y0 = -po.y * w.height;
            for (int i = 0; i < 4; i++)
            {
                Vector3 c = new Vector3(x0 + (i % 2) * w.width, y0 + (i / 2) * w.height, 0f);
                c = relativeTo.InverseTransformPoint(w.transform.TransformPoint(c));
                if (!any) b = new Bounds(c, Vector3.zero);
                else b.Encapsulate(c);
                any = true;
            }
        }
        return b;
    }
}
