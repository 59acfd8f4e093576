// Stand-in for the Unity engine's MonoBehaviour (Invoke, coroutines).
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_OnEnableCalled;

        internal void ResetLifecycle()
        {
            m_Awoken = false;
            m_Started = false;
            m_OnEnableCalled = false;
        }

        public void Invoke(string methodName, float time) { EngineLoop.invokes.Add(new EngineLoop.InvokeCall(this, methodName, Time.time + time, -1f)); }
        /// <summary>
        /// Any repeat rate is accepted here. Unity throws a UnityException for a nonzero rate of
        /// 0.00001 or less.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            EngineLoop.invokes.Add(new EngineLoop.InvokeCall(this, methodName, Time.time + time, repeatRate));
        }
        public void CancelInvoke(string methodName) { EngineLoop.invokes.RemoveAll(i => i.owner == (object)this && i.method == methodName); }
        public bool IsInvoking(string methodName) { return EngineLoop.invokes.Exists(i => i.owner == (object)this && i.method == methodName); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!this || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(co);
            co.Advance();
            return co;
        }
        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = EngineLoop.FindMessage(GetType(), methodName, value);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            object[] args = m.GetParameters().Length == 1 ? new[] { value } : null;
            IEnumerator routine = (IEnumerator)m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args, null);
            Coroutine co = StartCoroutine(routine);
            if (co != null) co.m_MethodName = methodName;
            return co;
        }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in EngineLoop.coroutines.ToArray())
                if (co.m_Owner == (object)this && co.m_Routine == routine) co.Stop();
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == (object)this) routine.Stop();
        }
        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine co in EngineLoop.coroutines.ToArray())
                if (co.m_Owner == (object)this && co.m_MethodName == methodName) co.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine co in EngineLoop.coroutines.ToArray())
                if (co.m_Owner == (object)this) co.Stop();
        }
    }
}
