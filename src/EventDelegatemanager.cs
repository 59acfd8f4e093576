using System;
using UnityEngine;

/// <summary>
/// App-wide events: a shape was selected or deselected, a panel slid in or out.
/// </summary>
public static class EventDelegatemanager
{
    public static event Action onShapeSelectAndDeselect;
    public static event Action<GameObject, bool> onPanelScroller;

    public static void ShapeSelectAndDeselect()
    {
        if (onShapeSelectAndDeselect != null) onShapeSelectAndDeselect();
    }

    public static void PanelScroller(GameObject panel, bool slideIn)
    {
        if (onPanelScroller != null) onPanelScroller(panel, slideIn);
    }
}
