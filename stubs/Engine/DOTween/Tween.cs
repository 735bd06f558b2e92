// Stand-in for DOTween (DG.Tweening): tweens and sequences that advance with the frame loop (a hidden driver
// component updated by PlayerLoop), ease their value, loop (Yoyo), wait their delay, set their end value and call
// OnStart/OnComplete; Kill (optionally completing), DOTween.Kill(target), SetLink, SetTarget. No rendering: values only.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public enum Ease { Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, OutCubic, InBack, OutBack, Flash }
    public enum LoopType { Restart, Yoyo }
    public enum RotateMode { Fast }

    public abstract class Tween
    {
        internal object target;
        internal float delay, duration;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal GameObject link;
        internal TweenCallback onStart, onComplete;
        internal bool inSequence, started, finished, killed;
        float elapsed;

        /// <summary>Called when the tween starts (after its delay): reads its start value.</summary>
        internal virtual void Startup() { }

        /// <summary>Shows the tween at <paramref name="time"/> seconds after its delay.</summary>
        internal abstract void Render(float time);

        /// <summary>Seconds from the end of the delay to the end; infinite loops count once (as inside a sequence).</summary>
        internal float Span => duration * Math.Max(loops, 1);

        internal bool Infinite => loops < 0 && !inSequence;

        /// <summary>Moves the tween to <paramref name="time"/> seconds after it was started (its delay included).</summary>
        internal void Goto(float time)
        {
            if (killed || finished) return;
            elapsed = time;
            if (!started)
            {
                if (elapsed < delay) return;
                started = true;
                Startup();
                onStart?.Invoke();
                if (killed) return;
            }
            float t = elapsed - delay;
            if (!Infinite && t >= Span)
            {
                Render(Span);
                finished = true;
                onComplete?.Invoke();
                return;
            }
            Render(t);
        }

        internal void Step(float dt) => Goto(elapsed + dt);

        /// <summary>The eased 0..1 position within the loop, for the time since the delay, as Yoyo and Restart loop.</summary>
        internal float Position(float t)
        {
            if (duration <= 0f) return Eased(loopType == LoopType.Yoyo && Math.Max(loops, 1) % 2 == 0 ? 0f : 1f);
            int loop = (int)(t / duration);
            float f = t / duration - loop;
            if (!Infinite && t >= Span) { loop = Math.Max(loops, 1) - 1; f = 1f; }
            if (loopType == LoopType.Yoyo && loop % 2 == 1) f = 1f - f;
            return Eased(f);
        }

        float Eased(float t)
        {
            const float c1 = 1.70158f, c3 = c1 + 1f;
            switch (ease)
            {
                case Ease.InSine: return 1f - (float)Math.Cos(t * Math.PI / 2);
                case Ease.OutSine: return (float)Math.Sin(t * Math.PI / 2);
                case Ease.InOutSine: return -((float)Math.Cos(Math.PI * t) - 1f) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - (-2f * t + 2f) * (-2f * t + 2f) / 2f;
                case Ease.OutCubic: return 1f - (1f - t) * (1f - t) * (1f - t);
                case Ease.InBack: return c3 * t * t * t - c1 * t * t;
                case Ease.OutBack: return 1f + c3 * (t - 1f) * (t - 1f) * (t - 1f) + c1 * (t - 1f) * (t - 1f);
                default: return t; // Linear; Flash without its overshoot/period arguments runs straight
            }
        }

        /// <summary>Stops the tween; with <paramref name="complete"/> it first jumps to its end and calls OnComplete.</summary>
        public void Kill(bool complete = false)
        {
            if (killed) return;
            if (complete && !finished)
            {
                if (!started) { started = true; Startup(); onStart?.Invoke(); }
                Render(Span);
                finished = true;
                onComplete?.Invoke();
            }
            killed = true;
        }

        internal bool Unlinked => (link is object && link == null) || (target is UnityEngine.Object o && o == null);
    }

    public abstract class Tweener : Tween { }

    /// <summary>A tweener of one value between its start (read when it starts) and its end.</summary>
    sealed class ValueTweener<T> : Tweener
    {
        readonly DOGetter<T> getter;
        readonly DOSetter<T> setter;
        readonly Func<T, T, float, T> lerp;
        readonly T end;
        T start;

        internal ValueTweener(DOGetter<T> getter, DOSetter<T> setter, T end, float duration, Func<T, T, float, T> lerp)
        {
            this.getter = getter;
            this.setter = setter;
            this.end = end;
            this.duration = duration;
            this.lerp = lerp;
        }

        internal override void Startup() => start = getter();

        internal override void Render(float time)
        {
            if (Unlinked) return;
            setter(lerp(start, end, Position(time)));
        }
    }

    /// <summary>A delay that ends in a callback (DOVirtual.DelayedCall).</summary>
    sealed class DelayTween : Tween
    {
        internal DelayTween(float delay, TweenCallback callback) { duration = delay; onComplete = callback; }
        internal override void Render(float time) { }
    }

    public sealed class Sequence : Tween
    {
        readonly List<(float at, Tween tween)> items = new List<(float, Tween)>();
        float lastStart;

        internal Sequence() { ease = Ease.Linear; }

        float End(Tween t) => t.delay + t.Span;

        void Add(float at, Tween t)
        {
            if (t == null) return;
            DOTween.running.Remove(t);
            t.inSequence = true;
            items.Add((at, t));
            duration = Math.Max(duration, at + End(t));
        }

        public Sequence Append(Tween t)
        {
            lastStart = duration;
            Add(duration, t);
            return this;
        }

        public Sequence Join(Tween t)
        {
            Add(lastStart, t);
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            lastStart = duration;
            duration += interval;
            return this;
        }

        internal override void Render(float time)
        {
            foreach (var (at, t) in items.ToArray())
                if (time >= at) t.Goto(Math.Min(time, duration) - at);
        }
    }

    public static class DOTween
    {
        internal static readonly List<Tween> running = new List<Tween>();

        internal static T Run<T>(T t, object target) where T : Tween
        {
            t.target = target;
            Driver.Ensure();
            running.Add(t);
            return t;
        }

        public static Sequence Sequence() => Run(new Sequence(), null);

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            Run(new ValueTweener<float>(getter, setter, endValue, duration, (a, b, f) => a + (b - a) * f), null);

        /// <summary>Kills every running tween on <paramref name="target"/>; returns how many.</summary>
        public static int Kill(object target, bool complete = false)
        {
            int n = 0;
            foreach (var t in running.ToArray())
                if (!t.killed && Equals(t.target, target)) { t.Kill(complete); n++; }
            running.RemoveAll(t => t.killed);
            return n;
        }

        internal static void Update(float dt)
        {
            foreach (var t in running.ToArray())
            {
                if (!t.killed && !t.inSequence && t.Unlinked) t.Kill();
                if (t.killed || t.inSequence) continue;
                try { t.Step(dt); }
                catch (Exception ex) { Debug.LogException(ex); t.Kill(); }
                if (t.finished) t.killed = true;
            }
            running.RemoveAll(t => t.killed || t.inSequence);
        }

        /// <summary>The hidden object whose Update moves the tweens, as DOTween's own component does.</summary>
        sealed class Driver : MonoBehaviour
        {
            static Driver instance;

            internal static void Ensure()
            {
                if (instance != null) return;
                var go = new GameObject("[DOTween]");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Driver>();
            }

            void Update() => DOTween.Update(Time.deltaTime);
        }
    }

    public static class DOVirtual
    {
        public static Tween DelayedCall(float delay, TweenCallback callback) => DOTween.Run(new DelayTween(delay, callback), null);
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween { t.link = gameObject; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t.onStart = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            t.loops = loops == 0 ? 1 : loops;
            t.loopType = loopType;
            return t;
        }
    }
}
