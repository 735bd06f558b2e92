// Stand-in for Unity's player loop: the frame loop that the host (Unity's part) drives. Each frame runs posted
// async continuations, timers, Start/Update/coroutines/LateUpdate and the end-of-frame destroys, as Unity orders them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal sealed class Timer
        {
            public float due;
            public Action action;
            public bool cancelled, repeating;
        }

        sealed class MainContext : SynchronizationContext
        {
            // work of an ended world (its awaits and answers landing late) is dropped, as quitting the player drops it
            public override void Post(SendOrPostCallback d, object state) { if (this == Context) posted.Enqueue(() => d(state)); }
            public override void Send(SendOrPostCallback d, object state)
            {
                if (this != Context) return;
                if (Thread.CurrentThread.ManagedThreadId == mainThread) d(state);
                else { var done = new ManualResetEventSlim(); posted.Enqueue(() => { d(state); done.Set(); }); done.Wait(); }
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Timer> timers = new List<Timer>();
        static readonly List<Object> toDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static int mainThread;
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>When set, components added get blank placeholders for the serialized references no scene fills.</summary>
        public static bool fillPlaceholders = true;

        /// <summary>Called by errors logged through Debug.LogException/LogError, for the host to show.</summary>
        public static SynchronizationContext Context { get; private set; }

        /// <summary>Makes the calling thread the main thread: await continues on the frame loop from here on.</summary>
        public static void Install()
        {
            mainThread = Thread.CurrentThread.ManagedThreadId;
            Context = new MainContext();
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        /// <summary>Ends the running world (every object, DontDestroyOnLoad's too, timers and posted work), as quitting
        /// the player does (PlayerPrefs written too); the host's tests start each job in a fresh world.</summary>
        public static void Reset()
        {
            PlayerPrefs.Save();
            Install();
            foreach (var go in GameObject.all.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            timers.Clear();
            toDestroy.Clear();
            behaviours.Clear();
            while (posted.TryDequeue(out _)) { }
            SceneManagement.SceneManager.Reset();
        }

        internal static float Realtime => (float)clock.Elapsed.TotalSeconds;

        internal static void Add(Behaviour b) => behaviours.Add(b);

        internal static Timer Delay(float seconds, Action action, bool repeating = false)
        {
            var t = new Timer { due = Time.time + seconds, action = action, repeating = repeating };
            timers.Add(t);
            return t;
        }

        /// <summary>Runs an action on the main loop at the next frame (safe from any thread).</summary>
        public static void Post(Action action) => posted.Enqueue(action);

        /// <summary>Post for work started now and ending on another thread: dropped if the world has ended by then.</summary>
        public static Action<Action> Poster()
        {
            var context = Context;
            return action => { if (context == null) Post(action); else context.Post(_ => action(), null); };
        }

        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return messages[(type, name)] = m;
            }
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            RunPosted();
            foreach (var t in timers.ToArray())
            {
                if (t.cancelled) { timers.Remove(t); continue; }
                if (Time.time < t.due) continue;
                if (!t.repeating) timers.Remove(t);
                t.action();
            }
            var live = behaviours.Where(b => !b.destroyed && b.isEnabledNow).ToArray();
            foreach (var b in live) if (!b.started && b.isEnabledNow && !b.destroyed) { b.started = true; b.Message("Start"); }
            foreach (var b in live) if (b.started && b.isEnabledNow && !b.destroyed) b.Message("FixedUpdate");
            foreach (var b in live) if (b.started && b.isEnabledNow && !b.destroyed) b.Message("Update");
            foreach (var b in live) if (b is MonoBehaviour mb && mb.isEnabledNow) foreach (var c in mb.coroutines.ToArray()) c.Step();
            RunPosted();
            foreach (var b in live) if (b.started && b.isEnabledNow && !b.destroyed) b.Message("LateUpdate");
            foreach (var b in live) if (b is MonoBehaviour mb && mb.isEnabledNow) foreach (var c in mb.coroutines.ToArray()) c.Step(true);
            FlushDestroy();
            behaviours.RemoveAll(b => b.destroyed);
        }

        static void RunPosted()
        {
            int n = posted.Count;
            while (n-- > 0 && posted.TryDequeue(out var a))
            {
                try { a(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!toDestroy.Contains(obj)) toDestroy.Add(obj);
        }

        internal static void FlushDestroy()
        {
            var list = toDestroy.ToArray();
            toDestroy.Clear();
            foreach (var o in list) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is GameObject go)
            {
                // as Unity: the whole tree is disabled before any part of it is destroyed
                if (go.activeInHierarchy) Disable(go);
                DestroyTree(go);
                go.transform.SetParent(null);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                if (c is Behaviour b) b.SetLive(false);
                DestroyComponent(c);
                c.gameObject?.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        static void Disable(GameObject go)
        {
            foreach (var c in go.components.ToArray()) if (c is Behaviour b && !b.destroyed) b.SetLive(false);
            foreach (var child in go.transform.children.ToArray()) if (child.gameObject.activeSelf) Disable(child.gameObject);
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            foreach (var c in go.components.ToArray()) DestroyComponent(c);
            go.destroyed = true;
            GameObject.all.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && b.awoken) b.Message("OnDestroy");
            if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); mb.CancelInvoke(); }
            c.destroyed = true;
        }
    }
}
