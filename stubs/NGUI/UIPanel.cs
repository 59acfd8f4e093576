// Stand-in for NGUI's panels and scrolling (UIPanel, UIDrawCall, UIViewport, UIScrollView, UIDragScrollView, UIDragCamera, UIDraggableCamera).
using System.Collections.Generic;
using UnityEngine;

public class UIDrawCall : MonoBehaviour
{
    public enum Clipping { None, TextureMask, SoftClip, ConstrainButDontClip }
}

public class UIPanel : MonoBehaviour
{
    public UIDrawCall.Clipping clipping = UIDrawCall.Clipping.None;
    public Vector4 baseClipRegion = new Vector4(0f, 0f, 300f, 400f);
    public Vector2 clipOffset;

    public Vector4 finalClipRegion
    {
        get
        {
            if (clipping == UIDrawCall.Clipping.None) return new Vector4(0f, 0f, Screen.width, Screen.height);
            return new Vector4(baseClipRegion.x + clipOffset.x, baseClipRegion.y + clipOffset.y, baseClipRegion.z, baseClipRegion.w);
        }
    }

    public float width { get { return finalClipRegion.z; } }

    /// <summary>
    /// This does nothing in this stub, whereas NGUI's UIPanel.Refresh makes the panel rebuild its
    /// draw calls at once.
    /// </summary>
    public void Refresh()
    {
    }
}

public class UIViewport : MonoBehaviour
{
    public Camera sourceCamera;
    public Transform topLeft;
    public Transform bottomRight;
    Camera mCam;

    void LateUpdate()
    {
        if (mCam == null) mCam = GetComponent<Camera>();
        if (mCam == null || sourceCamera == null || topLeft == null || bottomRight == null) return;
        Vector3 tl = sourceCamera.WorldToScreenPoint(topLeft.position);
        Vector3 br = sourceCamera.WorldToScreenPoint(bottomRight.position);
        if (!(br.x > tl.x && tl.y > br.y)) return;
        mCam.rect = new Rect(tl.x / Screen.width, br.y / Screen.height, (br.x - tl.x) / Screen.width, (tl.y - br.y) / Screen.height);
    }
}

public class UIScrollView : MonoBehaviour
{
    public enum Movement { Horizontal, Vertical, Unrestricted }

    public Movement movement = Movement.Vertical;
    public float scrollWheelFactor = 0.25f;
    public bool restrictWithinPanel = true;
    public UIProgressBar horizontalScrollBar;
    public UIProgressBar verticalScrollBar;
    public Vector3 currentMomentum;
    public List<EventDelegate> onDragFinished = new List<EventDelegate>();
    UIPanel mPanel;
    Bounds mBounds;
    bool mCalculated;
    bool mMoving;

    public UIPanel panel
    {
        get
        {
            if (mPanel == null) mPanel = GetComponent<UIPanel>();
            return mPanel;
        }
    }

    public Bounds bounds
    {
        get
        {
            if (!mCalculated)
            {
                mBounds = NGUIMath.CalculateRelativeWidgetBounds(transform, transform);
                mCalculated = true;
            }
            return mBounds;
        }
    }

    bool canMoveHorizontally { get { return movement != Movement.Vertical; } }

    bool canMoveVertically { get { return movement != Movement.Horizontal; } }

    public bool shouldMoveHorizontally { get { return canMoveHorizontally && bounds.size.x > panel.finalClipRegion.z; } }

    public bool shouldMoveVertically { get { return canMoveVertically && bounds.size.y > panel.finalClipRegion.w; } }

    void Start()
    {
        if (horizontalScrollBar != null) EventDelegate.Add(horizontalScrollBar.onChange, OnScrollBar);
        if (verticalScrollBar != null) EventDelegate.Add(verticalScrollBar.onChange, OnScrollBar);
    }

    void OnScrollBar()
    {
        if (!mMoving) SetDragAmount(horizontalScrollBar != null ? horizontalScrollBar.value : 0f, verticalScrollBar != null ? verticalScrollBar.value : 0f, false);
    }

    public void InvalidateBounds()
    {
        mCalculated = false;
    }

    public void MoveRelative(Vector3 relative)
    {
        transform.localPosition += relative;
        if (panel != null) panel.clipOffset -= new Vector2(relative.x, relative.y);
        UpdateScrollbars();
    }

    public void SetDragAmount(float x, float y, bool updateScrollbars)
    {
        InvalidateBounds();
        Bounds b = bounds;
        Vector4 clip = panel.finalClipRegion;
        Vector3 move = Vector3.zero;
        if (canMoveHorizontally) move.x = clip.x - clip.z * 0.5f - b.min.x - x * Mathf.Max(0f, b.size.x - clip.z);
        if (canMoveVertically) move.y = clip.y + clip.w * 0.5f - b.max.y + y * Mathf.Max(0f, b.size.y - clip.w);
        mMoving = !updateScrollbars;
        MoveRelative(move);
        mMoving = false;
    }

    public void ResetPosition()
    {
        SetDragAmount(0f, 0f, false);
    }

    public void UpdateScrollbars()
    {
        if (mMoving || panel == null) return;
        mMoving = true;
        Bounds b = bounds;
        Vector4 clip = panel.finalClipRegion;
        if (horizontalScrollBar != null && b.size.x > clip.z) horizontalScrollBar.value = (clip.x - clip.z * 0.5f - b.min.x) / (b.size.x - clip.z);
        if (verticalScrollBar != null && b.size.y > clip.w) verticalScrollBar.value = (b.max.y - clip.y - clip.w * 0.5f) / (b.size.y - clip.w);
        mMoving = false;
    }

    public void RestrictWithinBounds()
    {
        if (!restrictWithinPanel || panel == null) return;
        Bounds b = bounds;
        Vector4 clip = panel.finalClipRegion;
        Vector3 move = Vector3.zero;
        if (canMoveHorizontally) move.x = Constrain(b.min.x, b.max.x, clip.x - clip.z * 0.5f, clip.x + clip.z * 0.5f, false);
        if (canMoveVertically) move.y = Constrain(b.min.y, b.max.y, clip.y - clip.w * 0.5f, clip.y + clip.w * 0.5f, true);
        if (move != Vector3.zero) MoveRelative(move);
    }

    static float Constrain(float min, float max, float viewMin, float viewMax, bool alignMax)
    {
        if (max - min <= viewMax - viewMin) return alignMax ? viewMax - max : viewMin - min;
        if (min > viewMin) return viewMin - min;
        if (max < viewMax) return viewMax - max;
        return 0f;
    }

    public void Press(bool pressed)
    {
        if (pressed) InvalidateBounds();
        else
        {
            RestrictWithinBounds();
            EventDelegate.Execute(onDragFinished);
        }
    }

    public void Drag()
    {
        if (UICamera.currentTouch == null) return;
        Vector2 d = UICamera.currentTouch.delta;
        MoveRelative(new Vector3(canMoveHorizontally ? d.x : 0f, canMoveVertically ? d.y : 0f, 0f));
    }

    /// <summary>
    /// This moves the content at once by −delta × scrollWheelFactor × 100 and then restricts it, so
    /// delta 1 with factor 0.25 gives a step of −25. NGUI's UIScrollView instead adds delta ×
    /// scrollWheelFactor to a pending scroll amount, which its LateUpdate turns into momentum.
    /// </summary>
    public void Scroll(float delta)
    {
        InvalidateBounds();
        float step = -delta * scrollWheelFactor * 100f;
        MoveRelative(canMoveVertically ? new Vector3(0f, step, 0f) : new Vector3(step, 0f, 0f));
        RestrictWithinBounds();
    }
}

public class UIDragScrollView : MonoBehaviour
{
    public UIScrollView scrollView;

    UIScrollView target
    {
        get
        {
            if (scrollView == null) scrollView = NGUITools.FindInParents<UIScrollView>(gameObject);
            return scrollView;
        }
    }

    void OnPress(bool pressed)
    {
        if (enabled && target != null) target.Press(pressed);
    }

    void OnDrag(Vector2 delta)
    {
        if (enabled && target != null) target.Drag();
    }

    void OnScroll(float delta)
    {
        if (enabled && target != null) target.Scroll(delta);
    }
}

public class UIDraggableCamera : MonoBehaviour
{
    public Vector2 scale = Vector2.one;

    public void Drag(Vector2 delta)
    {
        transform.localPosition -= new Vector3(delta.x * scale.x, delta.y * scale.y, 0f);
    }
}

public class UIDragCamera : MonoBehaviour
{
    public UIDraggableCamera draggableCamera;

    void OnDrag(Vector2 delta)
    {
        if (enabled && draggableCamera != null) draggableCamera.Drag(delta);
    }
}
