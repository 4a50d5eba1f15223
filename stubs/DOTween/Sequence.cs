// Stand-in for DOTween (DG.Tweening): Sequence, a tween that plays other tweens and callbacks on its own timeline.
using System;
using System.Collections.Generic;

namespace DG.Tweening
{
    public sealed class Sequence : Tween
    {
        readonly List<Tween> children = new List<Tween>();
        readonly List<float> starts = new List<float>();

        internal Sequence() { DOTween.Add(this); }

        // A tween put in a sequence leaves the manager: the sequence drives it from then on.
        internal void Add(float at, Tween t)
        {
            if (t == null || t.parent != null) return;
            DOTween.Remove(t);
            t.parent = this;
            t.playing = true;
            children.Add(t);
            starts.Add(at);
            duration = Math.Max(duration, at + t.delay + t.FullDuration);
        }

        internal override void Apply(int loop, float fraction, bool jump)
        {
            float local = fraction * duration;
            for (int i = 0; i < children.Count && active; i++)
            {
                Tween c = children[i];
                if (local < starts[i] || !c.active) continue;
                if (jump && c is CallbackTween) continue;
                c.GoTo(local - starts[i], jump);
            }
        }

        internal override void DoKill()
        {
            base.DoKill();
            foreach (Tween c in children) c.DoKill();
        }
    }

    // A callback placed in a sequence (InsertCallback): fires when the sequence passes its time.
    internal sealed class CallbackTween : Tween
    {
        internal CallbackTween(TweenCallback callback) { onComplete = callback; }
        internal override void Apply(int loop, float fraction, bool jump) { }
    }
}
