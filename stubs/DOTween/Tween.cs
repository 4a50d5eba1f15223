// Stand-in for DOTween (DG.Tweening): Tween, the timeline that every tween and sequence plays on, and Tweener.
using System;

namespace DG.Tweening
{
    public abstract class Tween
    {
        public object target;
        public object id;

        internal float delay, duration;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal bool isRelative, ignoreTimeScale;
        internal bool active = true, playing = true;
        internal bool startupDone, started, complete;
        internal Sequence parent;
        internal float time; // position on its own timeline, delay included
        internal TweenCallback onStart, onUpdate, onComplete;

        internal float FullDuration { get { return loops < 0 ? float.PositiveInfinity : duration * loops; } }

        // A tween whose Unity target was destroyed is killed silently (Unity objects compare == null then).
        internal bool TargetDestroyed { get { return target is UnityEngine.Object o && o == null; } }

        internal virtual void Startup() { }

        // Applies the state at `fraction` (0..1) of loop number `loop`.
        internal abstract void Apply(int loop, float fraction, bool jump);

        // Sends the tween to `to` on its own timeline (delay included), applies its value there and fires the
        // callbacks met. `jump` is true for Complete and Goto, which skip the inner callbacks of a sequence.
        internal void GoTo(float to, bool jump)
        {
            if (!active) return;
            time = Math.Max(0f, to);
            if (time < delay) return;
            if (!startupDone) { startupDone = true; Startup(); }
            if (!started) { started = true; Fire(onStart); if (!active) return; }
            float t = time - delay;
            bool done = loops >= 0 && t >= FullDuration;
            int loop; float fraction;
            if (done) { loop = Math.Max(loops, 1) - 1; fraction = 1f; }
            else if (duration <= 0f) { loop = 0; fraction = 1f; }
            else { loop = (int)(t / duration); fraction = (t - loop * duration) / duration; }
            if (!done) complete = false;
            Apply(loop, fraction, jump);
            if (!active) return;
            Fire(onUpdate);
            if (done && !complete && active)
            {
                complete = true;
                Fire(onComplete);
                if (parent == null) DoKill();
            }
        }

        internal void DoComplete()
        {
            if (!active || loops < 0) return;
            GoTo(delay + FullDuration, true);
        }

        internal virtual void DoKill() { active = false; }

        // Callback errors are logged and do not stop the other tweens (DOTween's safe mode).
        internal static void Fire(TweenCallback callback)
        {
            if (callback == null) return;
            try { callback(); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }
    }

    public abstract class Tweener : Tween
    {
        public abstract Tweener ChangeEndValue(object newEndValue, bool snapStartValue);
        internal abstract void SetFrom(bool relative);
    }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    // Moves a value read by `getter` to its end value, writing it through `setter`. Only T1 == T2 is made here.
    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        internal DOGetter<T1> getter;
        internal DOSetter<T1> setter;
        internal Func<T1, T1, float, T1> lerp; // (start, end, eased fraction) -> value
        internal Func<T1, T1, T1> add;          // for relative end values
        internal T1 startValue, endValue;

        internal TweenerCore(DOGetter<T1> getter, DOSetter<T1> setter, T1 endValue, float duration,
            Func<T1, T1, float, T1> lerp, Func<T1, T1, T1> add)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = Math.Max(0f, duration);
            this.lerp = lerp;
            this.add = add;
            DOTween.Add(this);
        }

        internal override void Startup()
        {
            startValue = getter();
            if (isRelative) endValue = add(startValue, endValue);
        }

        internal override void Apply(int loop, float fraction, bool jump)
        {
            if (TargetDestroyed) { if (parent == null) DoKill(); return; }
            if (loopType == LoopType.Yoyo && loop % 2 == 1) fraction = 1f - fraction;
            setter(lerp(startValue, endValue, EaseCurve.Evaluate(ease, fraction)));
        }

        internal override void SetFrom(bool relative)
        {
            T1 current = getter();
            startValue = relative ? add(current, endValue) : endValue;
            endValue = current;
            startupDone = true;
            setter(startValue);
        }

        // Sets a new end value and rewinds the tween (it keeps playing).
        public override Tweener ChangeEndValue(object newEndValue, bool snapStartValue)
        {
            if (!active) return this;
            endValue = (T1)newEndValue;
            if (snapStartValue) { startValue = getter(); startupDone = true; }
            time = delay;
            complete = false;
            return this;
        }
    }
}

namespace DG.Tweening.Plugins.Options
{
    public struct NoOptions { }
    public struct FloatOptions { }
    public struct VectorOptions { }
    public struct ColorOptions { }
}
