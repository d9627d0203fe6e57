// Stand-in for Unity's coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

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
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
        public override void Reset() { until = -1f; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    /// <summary>Waits until an engine operation is done (scene loads, resource requests).</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// In this stub isDone starts true and progress is only ever 0 or 1. Unity's AsyncOperation
        /// reports values in between while it runs and offers a public completed event, which here
        /// is only the private onDone, run once by Finish.
        /// </summary>
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
        Action<AsyncOperation> onDone;
        internal void Finish() { isDone = true; onDone?.Invoke(this); onDone = null; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, FixedUpdate, EndOfFrame, Coroutine, Operation }
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly string methodName;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Wait wait;
        internal float resumeTime;
        internal Coroutine waitingFor;
        internal AsyncOperation operation;
        internal bool done;
        internal int stepFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            methodName = NameOf(routine);
            stack.Push(routine);
        }

        static string NameOf(IEnumerator e)
        {
            // compiler-generated iterator classes are named "<Method>d__N"
            string n = e.GetType().Name;
            int a = n.IndexOf('<'), b = n.IndexOf('>');
            return a >= 0 && b > a ? n.Substring(a + 1, b - a - 1) : n;
        }

        internal void Stop()
        {
            if (done) return;
            done = true;
            owner.coroutines.Remove(this);
        }

        /// <summary>Whether the coroutine may resume now, in the phase given.</summary>
        internal bool Ready(Wait phase)
        {
            if (done) return false;
            switch (wait)
            {
                case Wait.NextFrame: return phase == Wait.NextFrame && stepFrame != Time.frameCount;
                case Wait.Seconds: return phase == Wait.NextFrame && Time.time >= resumeTime;
                case Wait.FixedUpdate: return phase == Wait.FixedUpdate;
                case Wait.EndOfFrame: return phase == Wait.EndOfFrame;
                case Wait.Coroutine: return phase == Wait.NextFrame && (waitingFor == null || waitingFor.done);
                case Wait.Operation: return phase == Wait.NextFrame && operation.isDone;
                default: return phase == Wait.NextFrame;
            }
        }

        /// <summary>Runs the routine until its next yield.</summary>
        internal void Step()
        {
            stepFrame = Time.frameCount;
            while (!done)
            {
                if (owner.destroyed || owner.go == null || !owner.go.activeInHierarchy) { Stop(); return; }
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Stop(); EngineLoop.ReportException(e); return; }
                if (done) return;
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue; // the parent goes on as the nested routine ends
                }
                object y = top.Current;
                switch (y)
                {
                    case null: wait = Wait.NextFrame; return;
                    case WaitForSeconds w: wait = Wait.Seconds; resumeTime = Time.time + w.seconds; return;
                    case WaitForFixedUpdate _: wait = Wait.FixedUpdate; return;
                    case WaitForEndOfFrame _: wait = Wait.EndOfFrame; return;
                    case Coroutine c: wait = Wait.Coroutine; waitingFor = c; if (c.done) continue; return;
                    case AsyncOperation op: wait = Wait.Operation; operation = op; if (op.isDone) { wait = Wait.NextFrame; } return;
                    // as in Unity, a custom yield instruction is first checked on a later frame, never at the yield itself
                    case CustomYieldInstruction custom: stack.Push(custom); wait = Wait.NextFrame; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    default: wait = Wait.NextFrame; return;
                }
            }
        }
    }
}
