// The stand-in's frame loop: what the Unity player does each frame (Start, FixedUpdate with the
// physics step, input, Update, timers, coroutines, animation, LateUpdate, OnGUI, end of frame, destroys).
// The start (play/) and the tests drive it with Frame, Seconds and RunUntil.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        /// <summary>The behaviours having each per-frame message, with the message bound to them.</summary>
        sealed class Entry { public MonoBehaviour mb; public Action call; public long seq; }
        static readonly string[] frameMessages = { "FixedUpdate", "Update", "LateUpdate", "OnGUI" };
        static readonly List<Entry>[] frameLists = { new List<Entry>(), new List<Entry>(), new List<Entry>(), new List<Entry>() };
        static long registered;
        static readonly List<MonoBehaviour> startQueue = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<(float time, Action action)> scheduled = new List<(float, Action)>();
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        static bool orderDirty;

        class InvokeEntry { public MonoBehaviour target; public string method; public float time; public float repeat; public bool cancelled; }

        /// <summary>Exceptions thrown by game code inside the loop (Unity logs them and goes on).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static float DefaultFrameTime = 1f / 60f;

        internal static void Register(MonoBehaviour mb)
        {
            var attr = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            mb.executionOrder = attr?.order ?? 0;
            long seq = registered++;
            for (int i = 0; i < frameMessages.Length; i++)
            {
                var m = Messages.Find(mb.GetType(), frameMessages[i], 0);
                if (m == null) continue;
                Action call = m.ReturnType == typeof(void) ? (Action)m.CreateDelegate(typeof(Action), mb) : () => m.Invoke(mb, null);
                frameLists[i].Add(new Entry { mb = mb, call = call, seq = seq });
            }
            orderDirty = true;
        }
        internal static void Unregister(MonoBehaviour mb) { startQueue.Remove(mb); orderDirty = true; }
        internal static void QueueStart(MonoBehaviour mb) => startQueue.Add(mb);
        internal static void AddCoroutine(Coroutine c) => coroutines.Add(c);
        internal static void QueueDestroy(Object o) { if (!destroyQueue.Contains(o)) destroyQueue.Add(o); }
        internal static void Schedule(float time, Action action) => scheduled.Add((time, action));

        internal static void AddInvoke(MonoBehaviour mb, string method, float delay, float repeat)
            => invokes.Add(new InvokeEntry { target = mb, method = method, time = Time.time + delay, repeat = repeat });
        internal static void CancelInvokes(MonoBehaviour mb, string method = null)
        {
            foreach (var e in invokes) if (e.target == (object)mb && (method == null || e.method == method)) e.cancelled = true;
        }

        public static void ReportException(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogException(e);
        }

        static void Safe(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { ReportException(e.InnerException ?? e); }
            catch (Exception e) { ReportException(e); }
        }

        // partial hooks filled by the other parts of the stand-in
        static partial void PhysicsStep(float dt);
        static partial void InputUpdate();
        static partial void AnimationUpdate(float dt);
        static partial void GUIUpdate();
        /// <summary>Parts of the stand-in clear their state here on Reset.</summary>
        internal static event Action Resetting;

        static void SortFrameLists()
        {
            if (!orderDirty) return;
            for (int i = 0; i < frameLists.Length; i++)
            {
                // Behaviours that share an execution order run here in the order they were
                // registered, through seq. Unity guarantees no order between scripts that share an
                // execution order.
                var sorted = frameLists[i].Where(e => !e.mb.destroyed).OrderBy(e => e.mb.executionOrder).ThenBy(e => e.seq).ToList();
                frameLists[i].Clear();
                frameLists[i].AddRange(sorted);
            }
            orderDirty = false;
        }

        static void RunStarts()
        {
            while (startQueue.Count > 0)
            {
                var batch = startQueue.OrderBy(b => b.executionOrder).ToArray();
                startQueue.Clear();
                foreach (var mb in batch)
                {
                    mb.startQueued = false;
                    if (mb.destroyed || mb.started) continue;
                    if (!mb.isActiveAndEnabled) continue; // queued again by its next OnEnable
                    mb.started = true;
                    Messages.Call(mb, "Start");
                }
            }
        }

        /// <summary>Calls one per-frame message on every started, active and enabled behaviour having it.</summary>
        static void CallAll(int message)
        {
            SortFrameLists();
            var list = frameLists[message];
            int count = list.Count; // behaviours added during the pass start next frame
            for (int k = 0; k < count && k < list.Count; k++)
            {
                var e = list[k];
                var mb = e.mb;
                if (!mb.started || mb.destroyed || !mb.isActiveAndEnabled) continue;
                try { e.call(); }
                catch (TargetInvocationException x) { ReportException(x.InnerException ?? x); }
                catch (Exception x) { ReportException(x); }
            }
        }

        static void ResumeCoroutines(Coroutine.Wait phase)
        {
            foreach (var c in coroutines.ToArray())
                if (c.Ready(phase)) c.Step();
            coroutines.RemoveAll(c => c.done);
        }

        static void RunTimers()
        {
            var due = scheduled.Where(s => s.time <= Time.time).ToList();
            scheduled.RemoveAll(s => s.time <= Time.time);
            foreach (var s in due) Safe(s.action);
            foreach (var e in invokes.ToArray())
            {
                if (e.cancelled || e.time > Time.time) continue;
                if (e.target.destroyed) { e.cancelled = true; continue; }
                if (e.repeat > 0f) e.time += e.repeat; else e.cancelled = true;
                var m = Messages.Find(e.target.GetType(), e.method, 0);
                if (m == null) { Debug.LogError($"Trying to Invoke method: {e.target.GetType().Name}.{e.method} couldn't be called."); continue; }
                Safe(() => m.Invoke(e.target, null));
            }
            invokes.RemoveAll(e => e.cancelled);
        }

        static void ProcessDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) Safe(o.DestroyNow);
            }
        }

        /// <summary>Continuations of awaits in game code run in the frame loop, as on Unity's main thread.</summary>
        sealed class EngineContext : System.Threading.SynchronizationContext
        {
            internal readonly List<(System.Threading.SendOrPostCallback, object)> posted = new List<(System.Threading.SendOrPostCallback, object)>();
            public override void Post(System.Threading.SendOrPostCallback d, object state) { lock (posted) posted.Add((d, state)); }
            /// <summary>
            /// Send runs the callback at once on whatever thread calls it. Unity's own context does
            /// so only on the main thread; from any other thread it queues the callback for the
            /// main thread and waits.
            /// </summary>
            public override void Send(System.Threading.SendOrPostCallback d, object state) => d(state);
            internal void RunPosted()
            {
                (System.Threading.SendOrPostCallback, object)[] batch;
                lock (posted) { batch = posted.ToArray(); posted.Clear(); }
                foreach (var (d, state) in batch) Safe(() => d(state));
            }
        }
        static readonly EngineContext context = new EngineContext();
        internal static void UseEngineContext()
        {
            if (System.Threading.SynchronizationContext.Current != context) System.Threading.SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>Runs one frame of dt real seconds.</summary>
        public static void Frame(float dt = -1f)
        {
            UseEngineContext();
            if (dt < 0f) dt = DefaultFrameTime;
            Time.BeginFrame(dt);
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.BeginFixedStep();
                RunStarts();
                CallAll(0);
                Safe(() => PhysicsStep(Time.fixedDeltaTime));
                ResumeCoroutines(Coroutine.Wait.FixedUpdate);
                Time.EndFixedStep();
            }
            Safe(() => InputUpdate());
            RunStarts();
            CallAll(1);
            RunTimers();
            ResumeCoroutines(Coroutine.Wait.NextFrame);
            context.RunPosted();
            Safe(() => AnimationUpdate(Time.deltaTime));
            RunStarts();
            CallAll(2);
            Safe(() => GUIUpdate());
            ResumeCoroutines(Coroutine.Wait.EndOfFrame);
            ProcessDestroys();
        }

        /// <summary>Runs frames until the given real (unscaled) seconds have passed.</summary>
        public static void Seconds(float seconds, float dt = -1f)
        {
            if (dt < 0f) dt = DefaultFrameTime;
            float end = Time.realtimeSinceStartup + seconds - dt * 0.5f;
            while (Time.realtimeSinceStartup < end) Frame(dt);
        }

        /// <summary>Runs frames until the condition holds or the real seconds run out; tells which.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds, float dt = -1f)
        {
            if (dt < 0f) dt = DefaultFrameTime;
            float end = Time.realtimeSinceStartup + maxSeconds;
            while (!condition())
            {
                if (Time.realtimeSinceStartup >= end) return false;
                Frame(dt);
            }
            return true;
        }

        /// <summary>Destroys every object and clears the loop and the clocks (a fresh player).</summary>
        public static void Reset()
        {
            foreach (var g in GameObject.All.Where(g => g.transform.parent == null).ToArray()) Safe(g.DestroyNow);
            GameObject.All.Clear();
            foreach (var l in frameLists) l.Clear();
            startQueue.Clear(); coroutines.Clear(); destroyQueue.Clear(); scheduled.Clear(); invokes.Clear();
            Exceptions.Clear();
            lock (context.posted) context.posted.Clear();
            Time.ResetClock();
            Resetting?.Invoke();
        }
    }
}
