// Stand-in for the iTween animation library: the value moves over frames and callbacks are sent by SendMessage.
using System;
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour
{
    enum Kind { Move, Scale, Rotate, Fade, PunchRotation, PunchScale, Shake, Value }

    Kind kind;
    Hashtable args;
    float time, delay, elapsed;
    bool started, stopped, reverse, isLocal;
    string loopType, easeType;
    Vector3 from, to, done;
    object valueFrom, valueTo;
    Renderer[] renderers;
    float[] alphas;

    public static Hashtable Hash(params object[] args)
    {
        Hashtable table = new Hashtable();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            table[args[i].ToString().ToLowerInvariant()] = args[i + 1];
        }
        return table;
    }

    public static void MoveTo(GameObject target, Hashtable args) { Launch(target, args, Kind.Move); }
    public static void ScaleTo(GameObject target, Hashtable args) { Launch(target, args, Kind.Scale); }
    public static void RotateBy(GameObject target, Hashtable args) { Launch(target, args, Kind.Rotate); }
    public static void FadeTo(GameObject target, Hashtable args) { Launch(target, args, Kind.Fade); }
    public static void PunchRotation(GameObject target, Hashtable args) { Launch(target, args, Kind.PunchRotation); }
    public static void PunchScale(GameObject target, Hashtable args) { Launch(target, args, Kind.PunchScale); }
    public static void ShakePosition(GameObject target, Hashtable args) { Launch(target, args, Kind.Shake); }
    public static void ValueTo(GameObject target, Hashtable args) { Launch(target, args, Kind.Value); }

    public static void Stop(GameObject target)
    {
        if (target == null)
        {
            return;
        }
        foreach (iTween tween in target.GetComponents<iTween>())
        {
            tween.stopped = true;
            Destroy(tween);
        }
    }

    static void Launch(GameObject target, Hashtable args, Kind kind)
    {
        if (target == null)
        {
            return;
        }
        foreach (iTween other in target.GetComponents<iTween>())
        {
            if (other.kind == kind && !other.stopped)
            {
                other.stopped = true;
                Destroy(other);
            }
        }
        iTween tween = target.AddComponent<iTween>();
        tween.kind = kind;
        tween.args = args;
        // Only "time" sets the duration; "speed" is never read, unlike iTween, which can derive
        // the time from it.
        tween.time = args.ContainsKey("time") ? Convert.ToSingle(args["time"]) : 1f;
        tween.delay = args.ContainsKey("delay") ? Convert.ToSingle(args["delay"]) : 0f;
        tween.isLocal = args.ContainsKey("islocal") && (bool)args["islocal"];
        tween.loopType = args.ContainsKey("looptype") ? args["looptype"].ToString().ToLowerInvariant() : "none";
        tween.easeType = args.ContainsKey("easetype") ? args["easetype"].ToString().ToLowerInvariant() : "easeoutexpo";
    }

    Vector3 Axes(Vector3 start, string whole)
    {
        if (whole != null && args.ContainsKey(whole))
        {
            object value = args[whole];
            return value is Transform t ? (whole == "scale" ? t.localScale : isLocal ? t.localPosition : t.position) : (Vector3)value;
        }
        return new Vector3(Read("x", start.x), Read("y", start.y), Read("z", start.z));
    }

    float Read(string key, float fallback)
    {
        return args.ContainsKey(key) ? Convert.ToSingle(args[key]) : fallback;
    }

    void Begin()
    {
        started = true;
        switch (kind)
        {
            case Kind.Move:
                from = isLocal ? transform.localPosition : transform.position;
                to = Axes(from, "position");
                break;
            case Kind.Scale:
                from = transform.localScale;
                to = Axes(from, "scale");
                break;
            case Kind.Rotate:
                to = Axes(Vector3.zero, "amount") * 360f;
                break;
            case Kind.PunchRotation:
                to = Axes(Vector3.zero, "amount");
                break;
            case Kind.PunchScale:
            case Kind.Shake:
                from = kind == Kind.Shake ? (isLocal ? transform.localPosition : transform.position) : transform.localScale;
                to = Axes(Vector3.zero, "amount");
                break;
            case Kind.Fade:
                // Child renderers are always included; iTween's FadeTo can leave them out with
                // "includechildren".
                renderers = GetComponentsInChildren<Renderer>();
                alphas = new float[renderers.Length];
                for (int i = 0; i < renderers.Length; i++)
                {
                    alphas[i] = renderers[i].material.color.a;
                }
                break;
            case Kind.Value:
                valueFrom = args["from"];
                valueTo = args["to"];
                break;
        }
        Send("onstart", args["onstartparams"]);
    }

    void Update()
    {
        if (stopped)
        {
            return;
        }
        if (!started)
        {
            delay -= Time.deltaTime;
            if (delay > 0f)
            {
                return;
            }
            Begin();
        }
        elapsed += Time.deltaTime;
        float t = time > 0f ? Mathf.Clamp01(elapsed / time) : 1f;
        Apply(reverse ? 1f - t : t);
        if (t < 1f)
        {
            return;
        }
        Send("oncomplete", args["oncompleteparams"]);
        if (loopType == "loop" || loopType == "pingpong")
        {
            elapsed = 0f;
            if (loopType == "pingpong")
            {
                reverse = !reverse;
            }
            else
            {
                done = Vector3.zero;
            }
        }
        else if (!stopped)
        {
            stopped = true;
            Destroy(this);
        }
    }

    void Apply(float t)
    {
        float p = Ease(t);
        Vector3 value = from + (to - from) * p;
        switch (kind)
        {
            case Kind.Move:
                if (isLocal) transform.localPosition = value; else transform.position = value;
                break;
            case Kind.Scale:
                transform.localScale = value;
                break;
            case Kind.Rotate:
            case Kind.PunchRotation:
                Vector3 turned = kind == Kind.Rotate ? to * p : to * Punch(t);
                transform.Rotate(turned - done);
                done = turned;
                break;
            case Kind.PunchScale:
                transform.localScale = from + to * Punch(t);
                break;
            case Kind.Shake:
                Vector3 shake = t >= 1f ? Vector3.zero : new Vector3(UnityEngine.Random.Range(-to.x, to.x), UnityEngine.Random.Range(-to.y, to.y), UnityEngine.Random.Range(-to.z, to.z)) * (1f - t);
                if (isLocal) transform.localPosition = from + shake; else transform.position = from + shake;
                break;
            case Kind.Fade:
                // Only "alpha" is read, with 0 as its default; iTween's FadeTo also accepts the
                // target as "amount".
                float alpha = Read("alpha", 0f);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] == null) continue;
                    Color c = renderers[i].material.color;
                    c.a = alphas[i] + (alpha - alphas[i]) * p;
                    renderers[i].material.color = c;
                }
                break;
            case Kind.Value:
                Send("onupdate", Lerp(p));
                return;
        }
        Send("onupdate", args["onupdateparams"]);
    }

    object Lerp(float p)
    {
        if (valueFrom is Color c1 && valueTo is Color c2) return c1 + (c2 - c1) * p;
        if (valueFrom is Vector3 v1 && valueTo is Vector3 v2) return v1 + (v2 - v1) * p;
        if (valueFrom is Vector2 w1 && valueTo is Vector2 w2) return w1 + (w2 - w1) * p;
        float f1 = Convert.ToSingle(valueFrom);
        return f1 + (Convert.ToSingle(valueTo) - f1) * p;
    }

    void Send(string callback, object parameter)
    {
        if (!args.ContainsKey(callback))
        {
            return;
        }
        GameObject target = args[callback + "target"] as GameObject ?? gameObject;
        if (target != null)
        {
            target.SendMessage(args[callback].ToString(), parameter, SendMessageOptions.DontRequireReceiver);
        }
    }

    // A damped wobble that starts and ends at zero.
    static float Punch(float t)
    {
        return t <= 0f || t >= 1f ? 0f : Mathf.Pow(2f, -10f * t) * Mathf.Sin(t * 2f * Mathf.PI / 0.3f);
    }

    float Ease(float t)
    {
        float u = 1f - t;
        switch (easeType)
        {
            case "linear": return t;
            case "easeoutquad": return 1f - u * u;
            case "easeoutcubic": return 1f - u * u * u;
            case "easeinoutcubic": return t < 0.5f ? 4f * t * t * t : 1f - 4f * u * u * u;
            case "easeoutback": return 1f - u * u * (2.70158f * u - 1.70158f);
            case "easeoutbounce":
                if (t < 1f / 2.75f) return 7.5625f * t * t;
                if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
                if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
                t -= 2.625f / 2.75f;
                return 7.5625f * t * t + 0.984375f;
            // Any ease name not listed above, such as "easeinquad", gets the easeOutExpo curve
            // here, whereas iTween has its own curve for each of its ease types.
            default: return t >= 1f ? 1f : 1f - Mathf.Pow(2f, -10f * t);
        }
    }
}
