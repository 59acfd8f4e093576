// Stand-in for the Unity engine's coroutine and yield instruction types.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
        /// <summary>
        /// A handler added after Complete never runs in this stub; Unity calls a handler at once if
        /// it is added when the operation is already done.
        /// </summary>
        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            progress = 1f;
            isDone = true;
            completed?.Invoke(this);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal string m_MethodName;
        internal bool m_Done;
        readonly List<IEnumerator> stack = new List<IEnumerator>();
        object wait;
        int yieldFrame;
        float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            stack.Add(routine);
        }

        internal void Stop() { m_Done = true; }

        internal bool Ready(int phase)
        {
            if (wait is WaitForEndOfFrame) return phase == 2;
            if (wait is WaitForFixedUpdate) return phase == 1;
            if (phase != 0) return false;
            if (wait is Coroutine c) return c.m_Done;
            if (wait is AsyncOperation op) return op.isDone;
            if (wait is WaitForSeconds) return Time.time >= resumeAt && Time.frameCount > yieldFrame;
            return Time.frameCount > yieldFrame;
        }

        internal void Advance()
        {
            while (!m_Done)
            {
                IEnumerator top = stack[stack.Count - 1];
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    m_Done = true;
                    return;
                }
                if (m_Done) return;
                if (!moved)
                {
                    stack.RemoveAt(stack.Count - 1);
                    if (stack.Count > 0) continue;
                    m_Done = true;
                    foreach (Coroutine co in EngineLoop.coroutines.ToArray())
                        if (co.wait == this && !co.m_Done) co.Advance();
                    return;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    stack.Add(nested);
                    continue;
                }
                wait = y;
                yieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) resumeAt = Time.time + w.m_Seconds;
                return;
            }
        }
    }
}
