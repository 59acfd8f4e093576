// Stand-in for NGUI's EventDelegate: a callback, or a target and method name called by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class EventDelegate
{
    public class Parameter
    {
        public object value;

        public Parameter(object val)
        {
            value = val;
        }
    }

    public delegate void Callback();

    public bool oneShot;
    public MonoBehaviour target;
    public string methodName;
    Callback mCallback;
    Parameter[] mParameters;

    public EventDelegate(Callback call)
    {
        mCallback = call;
        target = call != null ? call.Target as MonoBehaviour : null;
        methodName = call != null ? call.Method.Name : null;
    }

    public EventDelegate(MonoBehaviour target, string methodName)
    {
        this.target = target;
        this.methodName = methodName;
    }

    MethodInfo method
    {
        get
        {
            for (Type t = target != null ? target.GetType() : null; t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == methodName) return m;
            }
            return null;
        }
    }

    public Parameter[] parameters
    {
        get
        {
            if (mParameters == null)
            {
                MethodInfo m = mCallback == null ? method : null;
                mParameters = new Parameter[m != null ? m.GetParameters().Length : 0];
            }
            return mParameters;
        }
    }

    public bool Execute()
    {
        if (mCallback != null)
        {
            mCallback();
            return true;
        }
        if (target == null) return false;
        MethodInfo m = method;
        if (m == null) return false;
        ParameterInfo[] pis = m.GetParameters();
        Parameter[] ps = parameters;
        object[] args = new object[pis.Length];
        for (int i = 0; i < pis.Length; i++)
        {
            Parameter p = i < ps.Length ? ps[i] : null;
            if (p != null) args[i] = p.value;
            else if (pis[i].HasDefaultValue) args[i] = pis[i].DefaultValue;
            else if (pis[i].ParameterType.IsValueType) args[i] = Activator.CreateInstance(pis[i].ParameterType);
        }
        m.Invoke(target, args);
        return true;
    }

    public override bool Equals(object obj)
    {
        EventDelegate del = obj as EventDelegate;
        if (del == null) return false;
        if (mCallback != null && mCallback == del.mCallback) return true;
        return target == del.target && methodName == del.methodName;
    }

    public override int GetHashCode()
    {
        return methodName != null ? methodName.GetHashCode() : 0;
    }

    public static void Execute(List<EventDelegate> list)
    {
        if (list == null) return;
        foreach (EventDelegate del in list.ToArray())
        {
            if (del == null) continue;
            del.Execute();
            if (del.oneShot) list.Remove(del);
        }
    }

    public static EventDelegate Add(List<EventDelegate> list, Callback callback, bool oneShot = false)
    {
        EventDelegate del = new EventDelegate(callback);
        del.oneShot = oneShot;
        // If the list already holds an equal delegate, this returns the new one, which is not in
        // the list, so its oneShot has no effect; NGUI returns the delegate already listed.
        Add(list, del);
        return del;
    }

    public static void Add(List<EventDelegate> list, EventDelegate del)
    {
        // A null list throws here, while NGUI only logs a warning.
        if (!list.Contains(del)) list.Add(del);
    }
}
