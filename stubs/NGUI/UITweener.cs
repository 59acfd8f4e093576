// Stand-in for NGUI's tweens (UITweener, TweenPosition, TweenColor, TweenTransform) and TypewriterEffect.
using System.Collections.Generic;
using UnityEngine;

public abstract class UITweener : MonoBehaviour
{
    public enum Style { Once, Loop, PingPong }
    /// <summary>
    /// NGUI's UITweener.Method also has BounceIn and BounceOut, which this stub lacks.
    /// </summary>
    public enum Method { Linear, EaseIn, EaseOut, EaseInOut }

    public static UITweener current;

    public Method method = Method.Linear;
    public Style style = Style.Once;
    public AnimationCurve animationCurve;
    public float delay;
    public float duration = 1f;
    public List<EventDelegate> onFinished = new List<EventDelegate>();
    float mFactor;
    float mDirection = 1f;
    float mStartTime = -1f;

    protected virtual void Update()
    {
        if (mStartTime < 0f) mStartTime = Time.time + delay;
        if (Time.time < mStartTime) return;
        mFactor += (duration > 0f ? Time.deltaTime / duration : 1f) * mDirection;
        if (style == Style.Loop)
        {
            if (mFactor > 1f) mFactor -= Mathf.Floor(mFactor);
            else if (mFactor < 0f) mFactor += Mathf.Ceil(-mFactor);
        }
        else if (style == Style.PingPong && (mFactor > 1f || mFactor < 0f))
        {
            mFactor = mFactor > 1f ? 2f - mFactor : -mFactor;
            mDirection = -mDirection;
        }
        if (style == Style.Once && (mFactor >= 1f || mFactor <= 0f))
        {
            mFactor = Mathf.Clamp01(mFactor);
            Sample(mFactor, true);
            enabled = false;
            UITweener before = current;
            current = this;
            EventDelegate.Execute(onFinished);
            current = before;
        }
        else Sample(mFactor, false);
    }

    public void Sample(float factor, bool isFinished)
    {
        float v = Mathf.Clamp01(factor);
        // EaseIn and EaseOut use the same sine curves as NGUI, but EaseInOut here is the
        // smoothstep v·v·(3 − 2v), so 0.25 gives 0.15625, whereas NGUI uses v − sin(2πv)/2π.
        if (method == Method.EaseIn) v = 1f - Mathf.Sin(0.5f * Mathf.PI * (1f - v));
        else if (method == Method.EaseOut) v = Mathf.Sin(0.5f * Mathf.PI * v);
        else if (method == Method.EaseInOut) v = v * v * (3f - 2f * v);
        if (animationCurve != null && animationCurve.length > 1) v = animationCurve.Evaluate(v);
        OnUpdate(v, isFinished);
    }

    protected abstract void OnUpdate(float factor, bool isFinished);

    public void Play(bool forward)
    {
        mDirection = forward ? 1f : -1f;
        enabled = true;
    }

    public void PlayForward()
    {
        Play(true);
    }

    public void PlayReverse()
    {
        Play(false);
    }

    public void ResetToBeginning()
    {
        mStartTime = -1f;
        mFactor = mDirection < 0f ? 1f : 0f;
        Sample(mFactor, false);
    }

    public static T Begin<T>(GameObject go, float duration) where T : UITweener
    {
        T comp = go.GetComponent<T>();
        if (comp == null) comp = go.AddComponent<T>();
        comp.duration = duration;
        comp.mStartTime = -1f;
        comp.mFactor = 0f;
        comp.mDirection = 1f;
        comp.style = Style.Once;
        comp.enabled = true;
        return comp;
    }
}

public class TweenPosition : UITweener
{
    public Vector3 from;
    public Vector3 to;

    public Vector3 value
    {
        get { return transform.localPosition; }
        set { transform.localPosition = value; }
    }

    protected override void OnUpdate(float factor, bool isFinished)
    {
        value = from * (1f - factor) + to * factor;
    }
}

public class TweenColor : UITweener
{
    public Color from = Color.white;
    public Color to = Color.white;

    public Color value
    {
        get
        {
            UIWidget w = GetComponent<UIWidget>();
            return w != null ? w.color : to;
        }
        set
        {
            UIWidget w = GetComponent<UIWidget>();
            if (w != null) w.color = value;
        }
    }

    protected override void OnUpdate(float factor, bool isFinished)
    {
        value = Color.Lerp(from, to, factor);
    }

    public static TweenColor Begin(GameObject go, float duration, Color color)
    {
        TweenColor comp = Begin<TweenColor>(go, duration);
        comp.from = comp.value;
        comp.to = color;
        if (duration <= 0f)
        {
            comp.Sample(1f, true);
            comp.enabled = false;
        }
        return comp;
    }
}

public class TweenTransform : UITweener
{
    public Transform from;
    public Transform to;
    Vector3 mPos;
    Quaternion mRot;
    Vector3 mScale;
    bool mCaptured;

    protected override void OnUpdate(float factor, bool isFinished)
    {
        if (to == null) return;
        if (from != null || !mCaptured)
        {
            Transform f = from != null ? from : transform;
            mPos = f.position;
            mRot = f.rotation;
            mScale = f.localScale;
            mCaptured = true;
        }
        transform.position = mPos * (1f - factor) + to.position * factor;
        transform.rotation = Quaternion.Slerp(mRot, to.rotation, factor);
        transform.localScale = mScale * (1f - factor) + to.localScale * factor;
        if (isFinished) mCaptured = false;
    }
}

public class TypewriterEffect : MonoBehaviour
{
    public int charsPerSecond = 20;
    public List<EventDelegate> onFinished = new List<EventDelegate>();
    UILabel mLabel;
    string mFullText;
    string mLast;
    float mShown;

    public void ResetToBeginning()
    {
        if (mLabel == null) mLabel = GetComponent<UILabel>();
        if (mLabel == null) return;
        if (mFullText == null || mLabel.text != mLast) mFullText = mLabel.text;
        mShown = 0f;
        mLast = mLabel.text = "";
    }

    /// <summary>
    /// This reveals the stored text one raw character at a time at charsPerSecond. It does not
    /// pause after punctuation or line breaks and does not skip encoding tags such as colour codes,
    /// all of which NGUI's TypewriterEffect handles.
    /// </summary>
    void Update()
    {
        if (mLabel == null) ResetToBeginning();
        if (mFullText == null) return;
        if (mLabel.text != mLast) ResetToBeginning();
        mShown += Time.deltaTime * charsPerSecond;
        int n = Mathf.Min(mFullText.Length, (int)mShown);
        mLast = mLabel.text = mFullText.Substring(0, n);
        if (n < mFullText.Length) return;
        mFullText = null;
        EventDelegate.Execute(onFinished);
    }
}
