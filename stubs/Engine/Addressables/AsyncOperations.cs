// Stand-in for UnityEngine.ResourceManagement (AsyncOperations, ResourceProviders.SceneInstance) as the game calls it:
// a handle is a struct over a shared operation that completes later on the frame loop. Completed fires at once when
// already done; Task completes (never faults) with the result, or default when the operation failed; a handle yielded
// in a coroutine waits until done; a released handle is no longer IsValid() (Status/Result stay readable).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>
    /// Each handle holds an Operation reference plus the version it saw: Complete stores the
    /// outcome once and runs the queued callbacks, logging any that throw, and Release increments
    /// the version when the owner count drops to zero, so every copy made before then fails IsValid
    /// and Check.
    /// </summary>
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>The shared state behind every copy of a handle.</summary>
    internal sealed class Operation
    {
        internal readonly string name;
        internal int version, refCount = 1;
        internal bool done;
        internal AsyncOperationStatus status;
        internal object result;
        internal Exception exception;
        internal Action onReleased;
        readonly List<(object key, Action run)> callbacks = new List<(object, Action)>();
        object task;

        internal Operation(string name) { this.name = name; }

        internal void Complete(object value, Exception error)
        {
            if (done) return;
            result = error == null ? value : null;
            exception = error;
            status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            if (error != null) Debug.LogError($"[Addressables] {name} failed: {error.Message}");
            done = true;
            var list = callbacks.ToArray();
            callbacks.Clear();
            foreach (var (_, run) in list)
            {
                try { run(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        internal void OnCompleted(object key, Action run)
        {
            if (done) run();
            else callbacks.Add((key, run));
        }

        internal void RemoveCompleted(object key) => callbacks.RemoveAll(c => Equals(c.key, key));

        internal Task<T> TaskOf<T>()
        {
            if (task is Task<T> t) return t;
            var source = new TaskCompletionSource<T>();
            OnCompleted(source, () => source.TrySetResult(result is T r ? r : default));
            task = source.Task;
            return source.Task;
        }

        /// <summary>One owner lets go; at none the operation's handles become invalid.</summary>
        internal bool Release(int handleVersion)
        {
            if (handleVersion != version) return false;
            if (--refCount > 0) return true;
            version++;
            onReleased?.Invoke();
            return true;
        }

        internal Operation Check(int handleVersion)
        {
            if (handleVersion != version) throw new InvalidOperationException($"Attempting to use an invalid operation handle ({name}).");
            return this;
        }
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        internal readonly Operation op;
        internal readonly int version;

        internal AsyncOperationHandle(Operation op, int version) { this.op = op; this.version = version; }
        internal AsyncOperationHandle(Operation op) : this(op, op.version) { }

        public bool IsValid() => op != null && op.version == version;
        public bool IsDone => op != null && op.done;
        public AsyncOperationStatus Status => op?.status ?? AsyncOperationStatus.None;
        public object Result => op?.result;
        /// <summary>
        /// Progress here is only 0 until done and 1 after, unlike Unity, whose handles can report
        /// fractional progress while an operation runs.
        /// </summary>
        public float PercentComplete => IsDone ? 1f : 0f;
        public Exception OperationException => op?.exception;
        public Task<object> Task => (op ?? throw new InvalidOperationException("Attempting to use an invalid operation handle.")).TaskOf<object>();

        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(op?.Check(version), version);

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal readonly Operation op;
        internal readonly int version;

        internal AsyncOperationHandle(Operation op, int version) { this.op = op; this.version = version; }
        internal AsyncOperationHandle(Operation op) : this(op, op.version) { }

        public bool IsValid() => op != null && op.version == version;
        public bool IsDone => op != null && op.done;
        public AsyncOperationStatus Status => op?.status ?? AsyncOperationStatus.None;
        public TObject Result => op != null && op.result is TObject r ? r : default;
        public float PercentComplete => IsDone ? 1f : 0f;
        public Exception OperationException => op?.exception;
        public Task<TObject> Task => Op.TaskOf<TObject>();

        Operation Op => op ?? throw new InvalidOperationException("Attempting to use an invalid operation handle.");

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { var self = this; Op.OnCompleted(value, () => value(self)); }
            remove { op?.RemoveCompleted(value); }
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> h) => new AsyncOperationHandle(h.op, h.version);

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    /// <summary>A scene the Addressables stand-in loaded; one loaded with activateOnLoad:false is made by ActivateAsync.</summary>
    public struct SceneInstance
    {
        internal SceneLoad load;
        internal SceneInstance(SceneLoad load) { this.load = load; }

        public Scene Scene => load?.scene ?? default;

        public AsyncOperation ActivateAsync()
        {
            if (load == null) throw new InvalidOperationException("SceneInstance was not loaded.");
            return load.Activate();
        }
    }

    internal sealed class SceneLoad
    {
        internal string name;
        internal LoadSceneMode mode;
        internal Scene scene;
        AsyncOperation activation;

        /// <summary>Runs the host's scene factory on the next frame (once), as Unity activates a preloaded scene.</summary>
        internal AsyncOperation Activate()
        {
            if (activation != null) return activation;
            var op = activation = new AsyncOperation();
            PlayerLoop.Post(() =>
            {
                try { scene = SceneManager.Load(name, mode); }
                finally { op.isDone = true; }
            });
            return op;
        }

        /// <summary>For a scene loaded with activateOnLoad:true: made now, inside the load's completion.</summary>
        internal void ActivateNow()
        {
            scene = SceneManager.Load(name, mode);
            activation = new AsyncOperation { isDone = true };
        }
    }
}
