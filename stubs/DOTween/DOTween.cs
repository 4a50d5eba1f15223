// Stand-in for DOTween (DG.Tweening): the DOTween static API and the tween manager on the Unity stand-in's player loop; DOVirtual.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        static readonly List<Tween> tweens = new List<Tween>();

        static int lastFrame;

        // Every playing tween moves once a frame, when the player loop raises Engine.Updated. Engine.Reset (tests)
        // clears that event and restarts the frame count: each new tween hooks again, and drops the older run's tweens.
        internal static void Add(Tween t)
        {
            if (Time.frameCount < lastFrame)
            {
                foreach (Tween old in tweens) old.DoKill();
                tweens.Clear();
            }
            lastFrame = Time.frameCount;
            Engine.Updated -= Update;
            Engine.Updated += Update;
            tweens.Add(t);
        }
        internal static void Remove(Tween t) { tweens.Remove(t); }

        static void Update(float deltaTime)
        {
            foreach (Tween t in tweens.ToArray())
            {
                if (!t.active || !t.playing || t.parent != null) continue;
                if (t.TargetDestroyed) { t.DoKill(); continue; }
                try { t.GoTo(t.time + (t.ignoreTimeScale ? Time.unscaledDeltaTime : deltaTime), false); }
                catch (Exception e)
                {
                    // A setter that fails (its object gone) kills its tween, as DOTween's safe mode does.
                    Debug.LogWarning("DOTween: a tween failed and was killed: " + e);
                    t.DoKill();
                }
            }
            tweens.RemoveAll(t => !t.active || t.parent != null);
        }

        // Tweens whose id or target is targetOrId; a tween passed itself is matched too.
        static List<Tween> Matching(object targetOrId)
        {
            List<Tween> found = new List<Tween>();
            if (targetOrId == null) return found;
            foreach (Tween t in tweens)
                if (t.active && t.parent == null && (ReferenceEquals(t, targetOrId) || targetOrId.Equals(t.id) || targetOrId.Equals(t.target)))
                    found.Add(t);
            return found;
        }

        static TweenerCore<T, T, O> Make<T, O>(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration,
            Func<T, T, float, T> lerp, Func<T, T, T> add) where O : struct
        {
            return new TweenerCore<T, T, O>(getter, setter, endValue, duration, lerp, add);
        }

        public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return Make<float, FloatOptions>(getter, setter, endValue, duration, (a, b, f) => a + (b - a) * f, (a, b) => a + b);
        }

        public static TweenerCore<int, int, NoOptions> To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration)
        {
            return Make<int, NoOptions>(getter, setter, endValue, duration, (a, b, f) => (int)Math.Round(a + (b - a) * (double)f), (a, b) => a + b);
        }

        public static TweenerCore<long, long, NoOptions> To(DOGetter<long> getter, DOSetter<long> setter, long endValue, float duration)
        {
            return Make<long, NoOptions>(getter, setter, endValue, duration, (a, b, f) => (long)Math.Round(a + (b - a) * (double)f), (a, b) => a + b);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
        {
            return Make<Vector2, VectorOptions>(getter, setter, endValue, duration, (a, b, f) => a + (b - a) * f, (a, b) => a + b);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
        {
            return Make<Vector3, VectorOptions>(getter, setter, endValue, duration, (a, b, f) => a + (b - a) * f, (a, b) => a + b);
        }

        public static TweenerCore<Color, Color, ColorOptions> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            return Make<Color, ColorOptions>(getter, setter, endValue, duration, (a, b, f) => a + (b - a) * f, (a, b) => a + b);
        }

        public static Sequence Sequence() { return new Sequence(); }

        public static int Kill(object targetOrId, bool complete = false)
        {
            List<Tween> found = Matching(targetOrId);
            foreach (Tween t in found) t.Kill(complete);
            return found.Count;
        }

        /// <summary>
        /// withCallbacks is ignored here, whereas in DOTween it decides whether a sequence's
        /// internal callbacks fire when it is completed.
        /// </summary>
        public static int Complete(object targetOrId, bool withCallbacks = false)
        {
            List<Tween> found = Matching(targetOrId);
            foreach (Tween t in found) t.DoComplete();
            return found.Count;
        }

        public static int Play(object targetOrId)
        {
            List<Tween> found = Matching(targetOrId);
            foreach (Tween t in found) t.playing = true;
            return found.Count;
        }

        public static List<Tween> TweensByTarget(object target, bool playingOnly = false)
        {
            List<Tween> found = new List<Tween>();
            foreach (Tween t in tweens)
                if (t.active && t.parent == null && target != null && target.Equals(t.target) && (!playingOnly || t.playing))
                    found.Add(t);
            return found.Count > 0 ? found : null;
        }

        // The stand-in has no pool to size.
        public static void SetTweensCapacity(int tweenersCapacity, int sequencesCapacity) { }
    }

    public static class DOVirtual
    {
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            Sequence s = new Sequence();
            s.duration = Math.Max(0f, delay);
            s.onComplete = callback;
            s.ignoreTimeScale = ignoreTimeScale;
            return s;
        }
    }
}
