// Stand-in for the InputTouches gesture library: reads the engine's Input each frame and raises the gesture events.
using System.Collections.Generic;
using UnityEngine;

public class DragInfo
{
    public Vector2 pos;
    public Vector2 delta;
    public int fingerCount;
    public int index;

    public DragInfo(Vector2 p, Vector2 d, int fCount)
    {
        pos = p;
        delta = d;
        fingerCount = fCount;
    }
}

public class PinchInfo
{
    public float magnitude;
}

public class RotateInfo
{
    public float magnitude;
}

public class IT_Gesture : MonoBehaviour
{
    public delegate void TouchHandler(Touch touch);
    public delegate void PositionHandler(Vector2 pos);
    public delegate void DragHandler(DragInfo dragInfo);
    public delegate void PinchHandler(PinchInfo pinchInfo);
    public delegate void RotateHandler(RotateInfo rotateInfo);

    public static event TouchHandler onTouchDownE;
    public static event TouchHandler onTouchUpE;
    public static event PositionHandler onMouse1DownE;
    public static event PositionHandler onMouse1UpE;
    public static event PositionHandler onMouse3DownE;
    public static event PositionHandler onMouse3UpE;
    public static event DragHandler onDraggingE;
    public static event DragHandler onDraggingEndE;
    public static event DragHandler onMFDraggingE;
    public static event DragHandler onMFDraggingEndE;
    public static event PinchHandler onPinchE;
    public static event RotateHandler onRotateE;

    readonly Vector2[] mouseDown = new Vector2[3];
    readonly bool[] mouseDragging = new bool[3];
    Vector2 lastMouse;
    readonly HashSet<int> touchDragging = new HashSet<int>();
    DragInfo multiDrag;

    // The gesture reader is made on first use, so the events fire without anything in the scene.
    static IT_Gesture()
    {
        GameObject go = new GameObject("IT_Gesture");
        DontDestroyOnLoad(go);
        go.AddComponent<IT_Gesture>();
    }

    void Update()
    {
        if (multiDrag != null && Input.touchCount != 2)
        {
            onMFDraggingEndE?.Invoke(multiDrag);
            multiDrag = null;
        }
        if (Input.touchCount > 0)
        {
            Touches();
        }
        else
        {
            Mouse();
        }
    }

    void Mouse()
    {
        Vector2 pos = Input.mousePosition;
        for (int button = 0; button < 3; button++)
        {
            if (Input.GetMouseButtonDown(button))
            {
                mouseDown[button] = pos;
                mouseDragging[button] = false;
                if (button == 0) onMouse1DownE?.Invoke(pos);
                if (button == 2) onMouse3DownE?.Invoke(pos);
            }
            else if (Input.GetMouseButton(button) && pos != lastMouse)
            {
                mouseDragging[button] = true;
                onDraggingE?.Invoke(new DragInfo(pos, pos - lastMouse, 1) { index = button });
            }
            if (Input.GetMouseButtonUp(button))
            {
                if (button == 0) onMouse1UpE?.Invoke(pos);
                if (button == 2) onMouse3UpE?.Invoke(pos);
                if (mouseDragging[button])
                {
                    mouseDragging[button] = false;
                    onDraggingEndE?.Invoke(new DragInfo(pos, pos - mouseDown[button], 1) { index = button });
                }
            }
        }
        lastMouse = pos;
    }

    void Touches()
    {
        Touch[] touches = Input.touches;
        foreach (Touch touch in touches)
        {
            if (touch.phase == TouchPhase.Began)
            {
                onTouchDownE?.Invoke(touch);
            }
            else if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
            {
                onTouchUpE?.Invoke(touch);
                if (touchDragging.Remove(touch.fingerId))
                {
                    onDraggingEndE?.Invoke(new DragInfo(touch.position, touch.deltaPosition, 1) { index = touch.fingerId });
                }
            }
            else if (touch.phase == TouchPhase.Moved && touches.Length == 1)
            {
                touchDragging.Add(touch.fingerId);
                onDraggingE?.Invoke(new DragInfo(touch.position, touch.deltaPosition, 1) { index = touch.fingerId });
            }
        }
        bool twoMoving = touches.Length == 2 && (touches[0].phase == TouchPhase.Moved || touches[1].phase == TouchPhase.Moved);
        if (twoMoving)
        {
            Touch a = touches[0], b = touches[1];
            Vector2 prevA = a.position - a.deltaPosition, prevB = b.position - b.deltaPosition;
            Vector2 pos = (a.position + b.position) / 2f;
            Vector2 delta = (a.deltaPosition + b.deltaPosition) / 2f;
            float pinch = (a.position - b.position).magnitude - (prevA - prevB).magnitude;
            float turn = Mathf.DeltaAngle(Angle(prevB - prevA), Angle(b.position - a.position));
            if (Vector2.Dot(a.deltaPosition, b.deltaPosition) > 0f)
            {
                multiDrag = new DragInfo(pos, delta, 2);
                onMFDraggingE?.Invoke(multiDrag);
            }
            if (pinch != 0f)
            {
                onPinchE?.Invoke(new PinchInfo { magnitude = pinch });
            }
            if (turn != 0f)
            {
                onRotateE?.Invoke(new RotateInfo { magnitude = turn });
            }
        }
    }

    static float Angle(Vector2 v)
    {
        return Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
    }
}
