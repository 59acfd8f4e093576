// Stand-in for NGUI's controls (UIButtonColor, UIButton, UIToggle, UIProgressBar, UISlider, UIPopupList, UIEventListener).
using System.Collections.Generic;
using UnityEngine;

public class UIButtonColor : MonoBehaviour
{
    public enum State { Normal, Hover, Pressed, Disabled }

    public GameObject tweenTarget;
    public Color hover = new Color(225f / 255f, 200f / 255f, 150f / 255f, 1f);
    public Color pressed = new Color(183f / 255f, 163f / 255f, 123f / 255f, 1f);
    public Color disabledColor = Color.grey;
    public float duration = 0.2f;
    protected State mState = State.Normal;
    Color mDefaultColor;
    bool mInitDone;

    public Color defaultColor
    {
        get
        {
            Init();
            return mDefaultColor;
        }
        set
        {
            Init();
            mDefaultColor = value;
            if (mState == State.Normal) SetState(State.Normal, true);
        }
    }

    public virtual bool isEnabled
    {
        get { return enabled; }
        set { enabled = value; }
    }

    void Init()
    {
        if (mInitDone) return;
        mInitDone = true;
        if (tweenTarget == null) tweenTarget = gameObject;
        UIWidget w = tweenTarget.GetComponent<UIWidget>();
        mDefaultColor = w != null ? w.color : Color.white;
    }

    public virtual void SetState(State state, bool instant)
    {
        Init();
        mState = state;
        Color c = state == State.Hover ? hover : state == State.Pressed ? pressed : state == State.Disabled ? disabledColor : mDefaultColor;
        TweenColor.Begin(tweenTarget, instant ? 0f : duration, c);
    }

    protected virtual void OnHover(bool isOver)
    {
        if (isEnabled) SetState(isOver ? State.Hover : State.Normal, false);
    }

    protected virtual void OnPress(bool isPressed)
    {
        if (isEnabled) SetState(isPressed ? State.Pressed : UICamera.hoveredObject == gameObject ? State.Hover : State.Normal, false);
    }
}

public class UIButton : UIButtonColor
{
    public static UIButton current;

    public List<EventDelegate> onClick = new List<EventDelegate>();

    public override bool isEnabled
    {
        get
        {
            if (!enabled) return false;
            Collider c = GetComponent<Collider>();
            return c == null || c.enabled;
        }
        set
        {
            Collider c = GetComponent<Collider>();
            if (c != null) c.enabled = value;
            else enabled = value;
            SetState(value ? State.Normal : State.Disabled, false);
        }
    }

    protected virtual void OnClick()
    {
        if (current != null || !isEnabled) return;
        current = this;
        EventDelegate.Execute(onClick);
        current = null;
    }
}

public class UIToggle : MonoBehaviour
{
    public static List<UIToggle> list = new List<UIToggle>();
    public static UIToggle current;

    public int group;
    public UIWidget activeSprite;
    public bool startsActive;
    public bool optionCanBeNone;
    public List<EventDelegate> onChange = new List<EventDelegate>();
    bool mValue;
    bool mStarted;

    public bool value
    {
        get { return mStarted ? mValue : startsActive; }
        set
        {
            if (!mStarted) startsActive = value;
            else Set(value);
        }
    }

    void Start()
    {
        mStarted = true;
        mValue = !startsActive;
        Set(startsActive);
    }

    void OnEnable()
    {
        list.Add(this);
    }

    void OnDisable()
    {
        list.Remove(this);
    }

    void OnClick()
    {
        if (enabled && (group == 0 || optionCanBeNone || !value)) value = !value;
    }

    void Set(bool state)
    {
        if (state == mValue) return;
        if (state && group != 0)
        {
            foreach (UIToggle t in list.ToArray())
                if (t != this && t.group == group) t.Set(false);
        }
        mValue = state;
        // The check mark's alpha changes at once in this stub, while NGUI fades it with a short
        // tween unless the change is instant.
        if (activeSprite != null) activeSprite.color = new Color(activeSprite.color.r, activeSprite.color.g, activeSprite.color.b, state ? 1f : 0f);
        UIToggle before = current;
        current = this;
        EventDelegate.Execute(onChange);
        current = before;
    }
}

public class UIProgressBar : MonoBehaviour
{
    public static UIProgressBar current;

    public UIWidget foregroundWidget;
    public int numberOfSteps;
    public List<EventDelegate> onChange = new List<EventDelegate>();
    protected float mValue = 1f;

    public float value
    {
        get { return numberOfSteps > 1 ? Mathf.Round(mValue * (numberOfSteps - 1)) / (numberOfSteps - 1) : mValue; }
        set { Set(value, true); }
    }

    public void Set(float val, bool notify)
    {
        val = Mathf.Clamp01(val);
        if (mValue == val) return;
        float before = value;
        // Only the stored value changes here; in this stub no widget is resized or filled, unlike
        // NGUI, which redraws the foreground to show the new value.
        mValue = val;
        if (!notify || before == value) return;
        UIProgressBar prev = current;
        current = this;
        EventDelegate.Execute(onChange);
        current = prev;
    }
}

public class UISlider : UIProgressBar
{
    void OnPress(bool pressed)
    {
        if (pressed) OnDrag(Vector2.zero);
    }

    void OnDrag(Vector2 delta)
    {
        UIWidget w = foregroundWidget != null ? foregroundWidget : GetComponent<UIWidget>();
        Camera cam = UICamera.currentCamera;
        if (w == null || cam == null || UICamera.currentTouch == null) return;
        float x0 = -w.pivotOffset.x * w.width;
        float left = cam.WorldToScreenPoint(w.transform.TransformPoint(new Vector3(x0, 0f, 0f))).x;
        float right = cam.WorldToScreenPoint(w.transform.TransformPoint(new Vector3(x0 + w.width, 0f, 0f))).x;
        if (right != left) value = (UICamera.currentTouch.pos.x - left) / (right - left);
    }
}

/// <summary>
/// In this stub the selection changes only when value is set from code; clicking opens no menu and
/// there is no item list, unlike NGUI's popup list.
/// </summary>
public class UIPopupList : MonoBehaviour
{
    public static UIPopupList current;
    public List<EventDelegate> onChange = new List<EventDelegate>();
    string mSelected;

    public string value
    {
        get { return mSelected; }
        set
        {
            if (mSelected == value) return;
            mSelected = value;
            UIPopupList before = current;
            current = this;
            EventDelegate.Execute(onChange);
            current = before;
        }
    }
}

public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);
    public delegate void BoolDelegate(GameObject go, bool state);
    public delegate void FloatDelegate(GameObject go, float delta);
    public delegate void VectorDelegate(GameObject go, Vector2 delta);

    public VoidDelegate onClick;
    public VoidDelegate onSubmit;
    public BoolDelegate onPress;
    public BoolDelegate onHover;
    public BoolDelegate onSelect;
    public FloatDelegate onScroll;
    public VectorDelegate onDrag;

    void OnClick()
    {
        if (onClick != null) onClick(gameObject);
    }

    void OnSubmit()
    {
        if (onSubmit != null) onSubmit(gameObject);
    }

    void OnPress(bool isPressed)
    {
        if (onPress != null) onPress(gameObject, isPressed);
    }

    void OnHover(bool isOver)
    {
        if (onHover != null) onHover(gameObject, isOver);
    }

    void OnSelect(bool selected)
    {
        if (onSelect != null) onSelect(gameObject, selected);
    }

    void OnScroll(float delta)
    {
        if (onScroll != null) onScroll(gameObject, delta);
    }

    void OnDrag(Vector2 delta)
    {
        if (onDrag != null) onDrag(gameObject, delta);
    }

    public static UIEventListener Get(GameObject go)
    {
        UIEventListener listener = go.GetComponent<UIEventListener>();
        if (listener == null) listener = go.AddComponent<UIEventListener>();
        return listener;
    }
}
