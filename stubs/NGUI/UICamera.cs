// Stand-in for NGUI's UICamera: reads the engine's mouse each frame, raycasts the widgets' colliders and sends the UI events by SendMessage.
using System.Collections.Generic;
using UnityEngine;

public class UICamera : MonoBehaviour
{
    public class MouseOrTouch
    {
        public Vector2 pos;
        public Vector2 delta;
        public Vector2 totalDelta;
        public GameObject current;
        public GameObject pressed;
        public bool dragStarted;
    }

    public static List<UICamera> list = new List<UICamera>();
    public static UICamera current;
    public static Camera currentCamera;
    public static MouseOrTouch currentTouch;
    public static Vector2 lastTouchPosition;
    public static GameObject hoveredObject;
    public static Vector3 lastWorldPosition;
    static GameObject mSelected;
    static MouseOrTouch mMouse = new MouseOrTouch();

    public LayerMask eventReceiverMask = -1;
    public float mouseDragThreshold = 4f;
    public float mouseClickThreshold = 10f;
    Camera mCam;

    public Camera cachedCamera
    {
        get
        {
            if (mCam == null) mCam = GetComponent<Camera>();
            return mCam;
        }
    }

    public static bool inputHasFocus { get { return UIInput.selection != null; } }

    public static GameObject selectedObject
    {
        get { return mSelected; }
        set
        {
            if (mSelected == value) return;
            GameObject old = mSelected;
            mSelected = value;
            Notify(old, "OnSelect", false);
            Notify(value, "OnSelect", true);
        }
    }

    void OnEnable()
    {
        if (!list.Contains(this)) list.Add(this);
        list.Sort((a, b) => (b.cachedCamera != null ? b.cachedCamera.depth : 0f).CompareTo(a.cachedCamera != null ? a.cachedCamera.depth : 0f));
    }

    void OnDisable()
    {
        list.Remove(this);
    }

    public static void Notify(GameObject go, string funcName, object obj)
    {
        if (go == null || !go.activeInHierarchy) return;
        if (obj == null) go.SendMessage(funcName, SendMessageOptions.DontRequireReceiver);
        else go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
    }

    public static GameObject Raycast(Vector2 pos)
    {
        foreach (UICamera uc in list)
        {
            Camera cam = uc.cachedCamera;
            if (!uc.enabled || cam == null) continue;
            Rect r = cam.rect;
            float x = pos.x / Screen.width, y = pos.y / Screen.height;
            if (x < r.x || y < r.y || x > r.x + r.width || y > r.y + r.height) continue;
            RaycastHit hit;
            // This stub takes the nearest collider along the ray, while NGUI sorts the hits and
            // picks the widget drawn on top by its depth.
            if (Physics.Raycast(cam.ScreenPointToRay(pos), out hit, float.PositiveInfinity, uc.eventReceiverMask.value))
            {
                current = uc;
                currentCamera = cam;
                lastWorldPosition = hit.point;
                return hit.collider.gameObject;
            }
        }
        return null;
    }

    void Update()
    {
        UICamera first = list.Find(uc => uc.enabled && uc.gameObject.activeInHierarchy);
        if (first != this) return;
        Vector2 pos = Input.mousePosition;
        // Only the mouse position and left button are read in this stub, so touches and the right
        // and middle buttons send no UI events, unlike NGUI.
        Process(pos, Input.GetMouseButtonDown(0), Input.GetMouseButtonUp(0));
        float scroll = Input.mouseScrollDelta.y;
        if (scroll != 0f) Notify(hoveredObject, "OnScroll", scroll);
        if (mSelected != null && !inputHasFocus && Input.GetKeyDown(KeyCode.Return)) Notify(mSelected, "OnSubmit", null);
    }

    public void SimulateTouchOnScreen(Vector2 pos, bool pressed, bool unpressed)
    {
        Process(pos, pressed, unpressed);
    }

    void Process(Vector2 pos, bool down, bool up)
    {
        MouseOrTouch touch = mMouse;
        touch.delta = pos - touch.pos;
        touch.pos = pos;
        lastTouchPosition = pos;
        currentTouch = touch;
        if (current == null) current = this;
        if (currentCamera == null) currentCamera = cachedCamera;
        touch.current = Raycast(pos);
        if (touch.pressed == null && touch.current != hoveredObject)
        {
            Notify(hoveredObject, "OnHover", false);
            hoveredObject = touch.current;
            Notify(hoveredObject, "OnHover", true);
        }
        if (down)
        {
            touch.pressed = touch.current;
            touch.totalDelta = Vector2.zero;
            touch.dragStarted = false;
            Notify(touch.pressed, "OnPress", true);
            selectedObject = touch.pressed;
        }
        else if (touch.pressed != null && touch.delta != Vector2.zero)
        {
            touch.totalDelta += touch.delta;
            if (!touch.dragStarted && touch.totalDelta.magnitude > mouseDragThreshold) touch.dragStarted = true;
            if (touch.dragStarted) Notify(touch.pressed, "OnDrag", touch.delta);
        }
        if (up && touch.pressed != null)
        {
            GameObject go = touch.pressed;
            Notify(go, "OnPress", false);
            if (touch.current == go && touch.totalDelta.magnitude < mouseClickThreshold) Notify(go, "OnClick", null);
            touch.pressed = null;
            touch.dragStarted = false;
        }
        currentTouch = null;
    }
}
