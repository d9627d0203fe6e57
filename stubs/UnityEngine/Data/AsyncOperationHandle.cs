// Stand-in for Unity's ResourceManager operation handles (UnityEngine.ResourceManagement,
// com.unity.addressables): AsyncOperationHandle and AsyncOperationHandle<T> with Status, Result
// and reference counting; a handle is an IEnumerator, so a
// coroutine may yield it. Operations finish in the frame loop (see Addressables.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>The operation behind the handles: one per request, shared by copies of its handle.</summary>
    internal abstract class Operation
    {
        internal int version = 1;
        internal int refCount = 1;
        internal bool done;
        internal AsyncOperationStatus status;
        internal Exception exception;
        internal string debugName;
        internal abstract object ResultObject { get; }
        internal abstract void Finish();

        /// <summary>
        /// Reaching zero only bumps the version so the handles fail; Addressables also unloads the
        /// assets at that point, while here nothing is unloaded and the result object is kept.
        /// </summary>
        internal void Release()
        {
            if (--refCount > 0) return;
            version++; // every handle to it is now invalid
        }
    }

    internal sealed class Operation<T> : Operation
    {
        internal T result;
        Func<Operation<T>, T> work;
        readonly List<Delegate> completed = new List<Delegate>();
        TaskCompletionSource<T> tcs;
        TaskCompletionSource<object> tcsObject;

        internal override object ResultObject => result;

        /// <summary>An operation that runs its work when the loop finishes it.</summary>
        internal Operation(string debugName, Func<Operation<T>, T> work)
        {
            this.debugName = debugName;
            this.work = work;
        }

        /// <summary>An operation already failed (a key that names nothing).</summary>
        internal Operation(string debugName, Exception exception)
        {
            this.debugName = debugName;
            this.exception = exception;
            status = AsyncOperationStatus.Failed;
            done = true;
        }

        internal AsyncOperationHandle<T> Handle => new AsyncOperationHandle<T>(this);

        internal override void Finish()
        {
            if (done) return;
            try
            {
                result = work(this);
                if (status == AsyncOperationStatus.None) status = AsyncOperationStatus.Succeeded;
            }
            catch (Exception e)
            {
                exception = e;
                status = AsyncOperationStatus.Failed;
                Debug.LogError(e.ToString());
            }
            work = null;
            done = true;
            var callbacks = completed.ToArray();
            completed.Clear();
            foreach (var c in callbacks) Invoke(c);
            tcs?.TrySetResult(result);
            tcsObject?.TrySetResult(result);
        }

        void Invoke(Delegate callback)
        {
            try
            {
                if (callback is Action<AsyncOperationHandle<T>> typed) typed(Handle);
                else ((Action<AsyncOperationHandle>)callback)(Handle);
            }
            catch (Exception e) { EngineLoop.ReportException(e); }
        }

        internal Task<T> Task
        {
            get
            {
                if (tcs == null) { tcs = new TaskCompletionSource<T>(); if (done) tcs.SetResult(result); }
                return tcs.Task;
            }
        }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        readonly Operation<TObject> op;
        readonly int version;

        internal AsyncOperationHandle(Operation<TObject> op) { this.op = op; version = op.version; }

        Operation<TObject> Op
        {
            get
            {
                if (op == null || op.version != version) throw new Exception("Attempting to use an invalid operation handle");
                return op;
            }
        }
        internal Operation Operation => op;
        internal int Version => version;

        public bool IsValid() => op != null && op.version == version;
        public bool IsDone => !IsValid() || op.done;
        public AsyncOperationStatus Status => Op.status;
        public TObject Result => Op.result;
        public Task<TObject> Task => Op.Task;

        /// <summary>Finishes the operation at once and gives its result.</summary>
        public TObject WaitForCompletion()
        {
            Op.Finish();
            return op.result;
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.op, handle.version);

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        readonly Operation op;
        readonly int version;

        internal AsyncOperationHandle(Operation op, int version) { this.op = op; this.version = version; }

        Operation Op
        {
            get
            {
                if (op == null || op.version != version) throw new Exception("Attempting to use an invalid operation handle");
                return op;
            }
        }
        internal Operation Operation => op;
        internal int Version => version;

        public bool IsValid() => op != null && op.version == version;
        public bool IsDone => !IsValid() || op.done;
        public AsyncOperationStatus Status => Op.status;
        public object Result => Op.ResultObject;
        /// <summary>
        /// Jumps from 0 to 1 when the operation finishes; Addressables can report fractions while a
        /// load runs.
        /// </summary>
        public float PercentComplete => Op.done ? 1f : 0f;
        public Exception OperationException => Op.exception;

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    /// <summary>A place of an asset of the registry; the game only counts them.</summary>
    public interface IResourceLocation
    {
    }

    /// <summary>
    /// Holds no data: IResourceLocation here has no members, whereas the Addressables interface
    /// exposes PrimaryKey, InternalId and ResourceType.
    /// </summary>
    internal sealed class ResourceLocation : IResourceLocation
    {
    }
}
