// Stand-in for NGUI's layout of children (UIGrid, UIWrapContent with this app's columns).
using System.Collections.Generic;
using UnityEngine;

public class UIGrid : MonoBehaviour
{
    public delegate void OnReposition();

    public enum Arrangement { Horizontal, Vertical }
    public enum Sorting { None, Alphabetic, Horizontal, Vertical }

    public Arrangement arrangement = Arrangement.Horizontal;
    public Sorting sorting = Sorting.None;
    public int maxPerLine;
    public float cellWidth = 200f;
    public float cellHeight = 200f;
    public bool hideInactive;
    public bool repositionNow;
    public OnReposition onReposition;

    public List<Transform> GetChildList()
    {
        List<Transform> list = new List<Transform>();
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform t = transform.GetChild(i);
            if (!hideInactive || t.gameObject.activeSelf) list.Add(t);
        }
        if (sorting == Sorting.Alphabetic) list.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
        else if (sorting == Sorting.Horizontal) list.Sort((a, b) => a.localPosition.x.CompareTo(b.localPosition.x));
        else if (sorting == Sorting.Vertical) list.Sort((a, b) => b.localPosition.y.CompareTo(a.localPosition.y));
        return list;
    }

    public Transform GetChild(int index)
    {
        List<Transform> list = GetChildList();
        return index >= 0 && index < list.Count ? list[index] : null;
    }

    public void Reposition()
    {
        repositionNow = false;
        List<Transform> list = GetChildList();
        for (int i = 0; i < list.Count; i++)
        {
            int line = maxPerLine > 0 ? i / maxPerLine : 0;
            int cell = maxPerLine > 0 ? i % maxPerLine : i;
            Vector3 pos = list[i].localPosition;
            if (arrangement == Arrangement.Horizontal) pos = new Vector3(cell * cellWidth, -line * cellHeight, pos.z);
            else pos = new Vector3(line * cellWidth, -cell * cellHeight, pos.z);
            list[i].localPosition = pos;
        }
        if (onReposition != null) onReposition();
    }

    protected virtual void Start()
    {
        Reposition();
    }

    protected virtual void Update()
    {
        if (repositionNow) Reposition();
    }
}

public class UIWrapContent : MonoBehaviour
{
    public delegate void OnInitializeItem(GameObject go, int wrapIndex, int realIndex, bool changingGallery);

    public int itemSize = 100;
    public int columnCount = 1;
    public int minIndex;
    public int maxIndex;
    public Vector2 minContent;
    public OnInitializeItem onInitializeItem;
    UIPanel mPanel;

    void Start()
    {
        mPanel = NGUITools.FindInParents<UIPanel>(gameObject);
        UIScrollView sv = NGUITools.FindInParents<UIScrollView>(gameObject);
        if (sv != null) sv.restrictWithinPanel = false;
        ResetChildPositions();
    }

    public int GetActiveChildCount()
    {
        int n = 0;
        for (int i = 0; i < transform.childCount; i++) if (transform.GetChild(i).gameObject.activeSelf) n++;
        return n;
    }

    public void ResetChildPositions(bool changingGallery = false)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform t = transform.GetChild(i);
            Vector3 pos = t.localPosition;
            t.localPosition = new Vector3(pos.x, -(i / Mathf.Max(1, columnCount)) * itemSize, pos.z);
            UpdateItem(t, i, changingGallery);
        }
    }

    void UpdateItem(Transform t, int index, bool changingGallery)
    {
        if (onInitializeItem != null) onInitializeItem(t.gameObject, index, Mathf.RoundToInt(t.localPosition.y / itemSize), changingGallery);
    }

    /// <summary>
    /// This stub checks for wrapping in every LateUpdate, whereas NGUI's UIWrapContent runs its
    /// wrap step from the panel's onClipMove callback, which fires when the panel's clipping moves.
    /// </summary>
    void LateUpdate()
    {
        if (mPanel == null || itemSize <= 0) return;
        Vector4 clip = mPanel.finalClipRegion;
        float center = transform.InverseTransformPoint(mPanel.transform.TransformPoint(new Vector3(clip.x, clip.y, 0f))).y;
        int rows = (transform.childCount + Mathf.Max(1, columnCount) - 1) / Mathf.Max(1, columnCount);
        float span = rows * itemSize;
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform t = transform.GetChild(i);
            Vector3 pos = t.localPosition;
            float distance = pos.y - center;
            if (distance < -span * 0.5f) pos.y += span;
            else if (distance > span * 0.5f) pos.y -= span;
            else continue;
            int row = -Mathf.RoundToInt(pos.y / itemSize);
            if (minIndex != maxIndex && (row < minIndex || row > maxIndex)) continue;
            t.localPosition = pos;
            UpdateItem(t, i, false);
        }
    }
}
