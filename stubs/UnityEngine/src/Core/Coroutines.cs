// Stand-in for UnityEngine's coroutines and yield instructions, stepped by the driver's frames (the engine is not available here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each coroutine keeps a stack of enumerators. Advance runs the top one until it yields: any
    /// yielded IEnumerator, CustomYieldInstruction subclasses included, is pushed and run at once,
    /// and any other yielded value becomes the coroutine's wait. The driver calls Step in the
    /// Fixed, Update and EndOfFrame phases, and Step resumes each coroutine that is not done, whose
    /// owner converts to true and whose wait Ready finds over. A thrown exception is logged and
    /// stops the coroutine, and finishing the outermost enumerator removes it from Running.
    /// </summary>
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, Fixed, EndOfFrame }
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitFor;
        float resumeAt;
        int yieldFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            Running.Remove(this);
        }

        bool Ready(Phase phase)
        {
            bool later = Time.frameCount > yieldFrame;
            switch (waitFor)
            {
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForFixedUpdate _: return phase == Phase.Fixed;
                case WaitForSeconds _: return phase == Phase.Update && later && Time.time >= resumeAt;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                default: return phase == Phase.Update && later;
            }
        }

        // Runs the routine up to its next yield; nested enumerators run at once, the rest are waited for.
        internal void Advance()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, owner);
                    Stop();
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) Stop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waitFor = y;
                yieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                return;
            }
        }

        // Resumes every coroutine whose wait is over in this phase of the frame.
        internal static void Step(Phase phase)
        {
            foreach (Coroutine c in Running.ToArray())
                if (!c.done && c.owner && c.Ready(phase)) c.Advance();
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> done;
        public bool isDone { get; private set; }
        public float progress { get; private set; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }

        internal AsyncOperation() { }

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else done += value; }
            remove => done -= value;
        }

        internal void Finish()
        {
            if (isDone) return;
            isDone = true;
            progress = 1;
            Action<AsyncOperation> handlers = done;
            done = null;
            handlers?.Invoke(this);
        }
    }
}
