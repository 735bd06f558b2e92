// Stand-in for UnityEngine.Behaviour and MonoBehaviour: the lifecycle messages (Awake, OnEnable, Start, Update,
// LateUpdate, FixedUpdate, OnDisable, OnDestroy), coroutines and Invoke, run by PlayerLoop as Unity would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Behaviour : Component
    {
        bool _enabled = true;
        internal bool awoken, started, isEnabledNow;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && awoken) SetLive(value);
            }
        }

        public bool isActiveAndEnabled => !destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;

        internal void Created(bool active)
        {
            if (active) OnHierarchyActive(true);
        }

        internal void OnHierarchyActive(bool active)
        {
            if (active && !awoken)
            {
                awoken = true;
                PlayerLoop.Add(this);
                Message("Awake");
                if (destroyed) return;
            }
            if (_enabled && awoken) SetLive(active);
        }

        /// <summary>
        /// Here both setting enabled to false and deactivating the object stop every coroutine. In
        /// Unity, setting enabled to false leaves running coroutines alone, and only deactivating
        /// or destroying the object stops them.
        /// </summary>
        internal void SetLive(bool live)
        {
            if (isEnabledNow == live) return;
            isEnabledNow = live;
            if (live) Message("OnEnable");
            else
            {
                (this as MonoBehaviour)?.StopAllCoroutines();
                Message("OnDisable");
            }
        }

        internal void Message(string name)
        {
            var m = PlayerLoop.FindMessage(GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(this, null);
                if (r is IEnumerator e && this is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        readonly Dictionary<string, List<PlayerLoop.Timer>> invokes = new Dictionary<string, List<PlayerLoop.Timer>>();

        public bool useGUILayout { get; set; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!isActiveAndEnabled && gameObject != null && !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            // A name with no matching method leaves m null, so the next line throws here. Unity
            // instead logs an error that the coroutine couldn't be started.
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            coroutines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in coroutines.ToArray()) if (c.routine == routine) StopCoroutine(c);
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines.ToArray()) c.Stop();
            coroutines.Clear();
        }

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (!invokes.TryGetValue(methodName, out var list)) invokes[methodName] = list = new List<PlayerLoop.Timer>();
            PlayerLoop.Timer timer = null;
            timer = PlayerLoop.Delay(time, () =>
            {
                if (destroyed) return;
                if (repeatRate > 0f) timer.due = Time.time + repeatRate;
                else list.Remove(timer);
                // A name with no matching method is skipped silently here. Unity logs an error
                // that the method couldn't be called.
                if (isActiveAndEnabled || repeatRate <= 0f) m?.Invoke(this, null);
            }, repeatRate > 0f);
            list.Add(timer);
        }

        public void CancelInvoke(string methodName)
        {
            if (!invokes.TryGetValue(methodName, out var list)) return;
            foreach (var t in list) t.cancelled = true;
            list.Clear();
        }

        public void CancelInvoke()
        {
            foreach (var name in new List<string>(invokes.Keys)) CancelInvoke(name);
        }

        public bool IsInvoking(string methodName) => invokes.TryGetValue(methodName, out var list) && list.Count > 0;

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waiting;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            stack.Push(routine);
        }

        internal void Stop() => done = true;

        bool Blocked(bool endOfFrame)
        {
            switch (waiting)
            {
                case null: return false;
                case WaitForSeconds w: return Time.time < w.until;
                case WaitForSecondsRealtime r: return Time.realtimeSinceStartup < r.until;
                case WaitForEndOfFrame _: return !endOfFrame;
                // This resumes at the coroutine's next step in the frame, after Update. Unity
                // resumes it after the physics step.
                case WaitForFixedUpdate _: return false;
                case Coroutine c: return !c.done;
                case AsyncOperation op: return !op.isDone;
                case System.Threading.Tasks.Task t: return !t.IsCompleted;
                default: return false;
            }
        }

        internal void Step(bool endOfFrame = false)
        {
            if (done) return;
            if (endOfFrame != waiting is WaitForEndOfFrame) return;
            if (Blocked(endOfFrame)) return;
            waiting = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Finish();
                    return;
                }
                if (done) return;
                if (!moved) { stack.Pop(); continue; }
                var y = top.Current;
                switch (y)
                {
                    case WaitForSeconds w: w.until = Time.time + w.seconds; waiting = w; return;
                    case WaitForSecondsRealtime r: r.until = Time.realtimeSinceStartup + r.seconds; waiting = r; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    default: waiting = y; return;
                }
            }
            Finish();
        }

        void Finish()
        {
            done = true;
            owner.coroutines.Remove(this);
        }
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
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
        bool _isDone;
        Action<AsyncOperation> _completed;
        public bool isDone { get => _isDone; internal set { _isDone = value; if (value) { _completed?.Invoke(this); _completed = null; } } }
        /// <summary>
        /// Progress here is only ever 0 or 1, and allowSceneActivation and priority are never read.
        /// Unity reports progress in between and holds a scene load at 0.9 while
        /// allowSceneActivation is false.
        /// </summary>
        public float progress => _isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed
        {
            add { if (_isDone) value(this); else _completed += value; }
            remove { _completed -= value; }
        }
    }
}
