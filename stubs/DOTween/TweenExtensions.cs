// Stand-in for DOTween (DG.Tweening): TweenExtensions (control of a tween) and TweenSettingsExtensions (its settings, chainable).
using System;

namespace DG.Tweening
{
    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.active || t.parent != null) return;
            if (complete) t.DoComplete();
            if (t.active) t.DoKill();
        }

        public static void Complete(this Tween t)
        {
            if (t == null || t.parent != null) return;
            t.DoComplete();
        }

        public static T Play<T>(this T t) where T : Tween
        {
            if (t != null && t.active) t.playing = true;
            return t;
        }

        public static T Pause<T>(this T t) where T : Tween
        {
            if (t != null && t.active) t.playing = false;
            return t;
        }

        // Sends the tween to `to` seconds after its delay, then pauses it unless andPlay.
        public static void Goto(this Tween t, float to, bool andPlay = false)
        {
            if (t == null || !t.active || t.parent != null) return;
            t.playing = andPlay;
            t.GoTo(t.delay + Math.Max(0f, to), true);
        }

        public static bool IsActive(this Tween t) { return t != null && t.active; }

        public static float Elapsed(this Tween t, bool includeLoops = true)
        {
            if (t == null || !t.active) return 0f;
            float elapsed = Math.Max(0f, t.time - t.delay);
            if (!includeLoops && t.duration > 0f) elapsed %= t.duration;
            return elapsed;
        }

        public static float Delay(this Tween t) { return t != null && t.active ? t.delay : 0f; }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            if (t != null && t.active) t.ease = ease;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            if (t != null && t.active && !t.startupDone) t.delay = Math.Max(0f, delay);
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            if (t == null || !t.active) return t;
            t.loops = loops < 0 ? -1 : Math.Max(1, loops);
            t.loopType = loopType;
            return t;
        }

        public static T SetId<T>(this T t, object id) where T : Tween
        {
            if (t != null && t.active) t.id = id;
            return t;
        }

        public static T SetTarget<T>(this T t, object target) where T : Tween
        {
            if (t != null && t.active) t.target = target;
            return t;
        }

        public static T SetRelative<T>(this T t, bool isRelative = true) where T : Tween
        {
            if (t != null && t.active && !t.startupDone) t.isRelative = isRelative;
            return t;
        }

        // Starts the tween at the given end value and moves it to the current value, which is applied at once.
        public static T From<T>(this T t, bool isRelative = false) where T : Tweener
        {
            if (t != null && t.active && !t.startupDone) t.SetFrom(isRelative);
            return t;
        }

        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null && t.active) t.onStart = action;
            return t;
        }

        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null && t.active) t.onUpdate = action;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null && t.active) t.onComplete = action;
            return t;
        }

        public static Sequence Insert(this Sequence s, float atPosition, Tween t)
        {
            if (s != null && s.active && !s.startupDone) s.Add(atPosition, t);
            return s;
        }

        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback)
        {
            if (s != null && s.active && !s.startupDone) s.Add(atPosition, new CallbackTween(callback));
            return s;
        }
    }
}
