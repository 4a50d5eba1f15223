// Stand-in for DOTween (DG.Tweening): the shortcut extension methods on Unity objects (ShortcutExtensions, 43 and 46).
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    internal static class Shortcut
    {
        /// <summary>
        /// Shake offsets come from this System.Random, so seeding UnityEngine.Random does not
        /// repeat them, unlike DOTween, whose shakes draw from UnityEngine.Random.
        /// </summary>
        static readonly System.Random random = new System.Random();

        internal static T On<T>(this T t, object target) where T : Tween
        {
            t.target = target;
            return t;
        }

        internal static Vector3 Snap(Vector3 v, bool snapping)
        {
            return snapping ? new Vector3((float)Math.Round(v.x), (float)Math.Round(v.y), (float)Math.Round(v.z)) : v;
        }

        internal static TweenerCore<Vector3, Vector3, VectorOptions> Vector(object target, DOGetter<Vector3> getter, DOSetter<Vector3> setter,
            Vector3 endValue, float duration, bool snapping)
        {
            return DOTween.To(getter, v => setter(Snap(v, snapping)), endValue, duration).On(target);
        }

        // Random offsets visited in turn (vibrato a second), going back to zero; the shake ends where it began.
        internal static Func<Vector3, Vector3, float, Vector3> Shake(float duration, Vector3 strength, int vibrato, float randomness,
            bool snapping, bool fadeOut)
        {
            int n = Math.Max(2, (int)(vibrato * duration));
            Vector3[] offsets = new Vector3[n + 1];
            double spread = Math.Max(0f, Math.Min(180f, randomness)) * Math.PI / 180.0;
            double angle = random.NextDouble() * 2 * Math.PI;
            for (int i = 0; i < n; i++)
            {
                angle += Math.PI + (random.NextDouble() * 2 - 1) * spread;
                float z = strength.z == 0f ? 0f : (float)(random.NextDouble() * 2 - 1) * strength.z;
                offsets[i] = new Vector3((float)Math.Cos(angle) * strength.x, (float)Math.Sin(angle) * strength.y, z);
            }
            offsets[n] = Vector3.zero;
            return (start, end, f) =>
            {
                if (f >= 1f) return start;
                float pos = Math.Max(0f, f) * n;
                int i = Math.Min(n - 1, (int)pos);
                Vector3 o = offsets[i] + (offsets[i + 1] - offsets[i]) * (pos - i);
                return Snap(start + o * (fadeOut ? 1f - f : 1f), snapping);
            };
        }

        static float DeltaAngle(float from, float to)
        {
            float d = (to - from) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        // Euler angles take the shortest way to the end rotation.
        internal static Vector3 LerpAngles(Vector3 a, Vector3 b, float f)
        {
            return new Vector3(a.x + DeltaAngle(a.x, b.x) * f, a.y + DeltaAngle(a.y, b.y) * f, a.z + DeltaAngle(a.z, b.z) * f);
        }
    }

    public static class ShortcutExtensions
    {
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return Shortcut.Vector(target, () => target.position, v => target.position = v, endValue, duration, snapping);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return Shortcut.Vector(target, () => target.localPosition, v => target.localPosition = v, endValue, duration, snapping);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return Shortcut.Vector(target, () => target.localPosition, v => target.localPosition = new Vector3(v.x, target.localPosition.y, target.localPosition.z),
                new Vector3(endValue, 0f, 0f), duration, snapping).XOnly();
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return Shortcut.Vector(target, () => target.localPosition, v => target.localPosition = new Vector3(target.localPosition.x, v.y, target.localPosition.z),
                new Vector3(0f, endValue, 0f), duration, snapping).YOnly();
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return DOTween.To(() => target.localScale, v => target.localScale = v, endValue, duration).On(target);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, float endValue, float duration)
        {
            return target.DOScale(new Vector3(endValue, endValue, endValue), duration);
        }

        /// <summary>
        /// DOTween's DOLocalRotate returns a TweenerCore&lt;Quaternion, Vector3,
        /// QuaternionOptions&gt; and takes a RotateMode, while this stub tweens localEulerAngles as
        /// a Vector3 and always takes the shortest way.
        /// </summary>
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalRotate(this Transform target, Vector3 endValue, float duration)
        {
            TweenerCore<Vector3, Vector3, VectorOptions> t = DOTween.To(() => target.localEulerAngles, v => target.localEulerAngles = v, endValue, duration).On(target);
            t.lerp = Shortcut.LerpAngles;
            return t;
        }

        public static Tweener DOShakePosition(this Transform target, float duration, float strength, int vibrato, float randomness, bool snapping, bool fadeOut)
        {
            TweenerCore<Vector3, Vector3, VectorOptions> t = DOTween.To(() => target.localPosition, v => target.localPosition = v, Vector3.zero, duration).On(target);
            t.lerp = Shortcut.Shake(duration, new Vector3(strength, strength, strength), vibrato, randomness, snapping, fadeOut);
            return t;
        }

        /// <summary>
        /// The stub sets Rigidbody.position directly on each step, while DOTween's Rigidbody DOMove
        /// goes through MovePosition.
        /// </summary>
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMove(this Rigidbody target, Vector3 endValue, float duration, bool snapping = false)
        {
            return Shortcut.Vector(target, () => target.position, v => target.position = v, endValue, duration, snapping);
        }

        public static TweenerCore<float, float, FloatOptions> DOIntensity(this Light target, float endValue, float duration)
        {
            return DOTween.To(() => target.intensity, v => target.intensity = v, endValue, duration).On(target);
        }

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Material target, Color endValue, float duration)
        {
            return DOTween.To(() => target.color, v => target.color = v, endValue, duration).On(target);
        }

        /// <summary>
        /// endValue is not clamped here, whereas DOTween clamps an AudioSource fade to the range 0
        /// to 1.
        /// </summary>
        public static TweenerCore<float, float, FloatOptions> DOFade(this AudioSource target, float endValue, float duration)
        {
            return DOTween.To(() => target.volume, v => target.volume = v, endValue, duration).On(target);
        }

        // Completes the tweens whose target is this component; returns how many.
        public static int DOComplete(this Component target, bool withCallbacks = false)
        {
            return DOTween.Complete(target, withCallbacks);
        }

        // A single-axis move keeps the other axes of its start value, so a relative move adds on that axis only.
        static TweenerCore<Vector3, Vector3, VectorOptions> XOnly(this TweenerCore<Vector3, Vector3, VectorOptions> t)
        {
            t.add = (a, b) => new Vector3(a.x + b.x, a.y, a.z);
            t.lerp = (a, b, f) => new Vector3(a.x + (b.x - a.x) * f, a.y, a.z);
            return t;
        }

        static TweenerCore<Vector3, Vector3, VectorOptions> YOnly(this TweenerCore<Vector3, Vector3, VectorOptions> t)
        {
            t.add = (a, b) => new Vector3(a.x, a.y + b.y, a.z);
            t.lerp = (a, b, f) => new Vector3(a.x, a.y + (b.y - a.y) * f, a.z);
            return t;
        }
    }

    public static class ShortcutExtensions43
    {
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this SpriteRenderer target, Color endValue, float duration)
        {
            return DOTween.To(() => target.color, v => target.color = v, endValue, duration).On(target);
        }
    }

    public static class ShortcutExtensions46
    {
        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return DOTween.To(() => target.anchoredPosition, v => target.anchoredPosition = snapping ? new Vector2((float)Math.Round(v.x), (float)Math.Round(v.y)) : v,
                endValue, duration).On(target);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOAnchorPos3D(this RectTransform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return Shortcut.Vector(target, () => target.anchoredPosition3D, v => target.anchoredPosition3D = v, endValue, duration, snapping);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return DOTween.To(() => target.sizeDelta, v => target.sizeDelta = snapping ? new Vector2((float)Math.Round(v.x), (float)Math.Round(v.y)) : v,
                endValue, duration).On(target);
        }

        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, float strength, int vibrato, float randomness, bool snapping, bool fadeOut)
        {
            TweenerCore<Vector3, Vector3, VectorOptions> t = DOTween.To(() => new Vector3(target.anchoredPosition.x, target.anchoredPosition.y, 0f), v => target.anchoredPosition = new Vector2(v.x, v.y),
                Vector3.zero, duration).On(target);
            t.lerp = Shortcut.Shake(duration, new Vector3(strength, strength, 0f), vibrato, randomness, snapping, fadeOut);
            return t;
        }

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Graphic target, Color endValue, float duration)
        {
            return DOTween.To(() => target.color, v => target.color = v, endValue, duration).On(target);
        }

        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Graphic target, float endValue, float duration)
        {
            TweenerCore<Color, Color, ColorOptions> t = DOTween.To(() => target.color, v => target.color = v, new Color(0f, 0f, 0f, endValue), duration).On(target);
            // Only the alpha moves: the end colour is the start colour with the new alpha.
            t.add = (a, b) => new Color(a.r, a.g, a.b, a.a + b.a);
            t.lerp = (a, b, f) => new Color(a.r, a.g, a.b, a.a + (b.a - a.a) * f);
            return t;
        }

        public static Tweener DOVerticalNormalizedPos(this ScrollRect target, float endValue, float duration, bool snapping = false)
        {
            return DOTween.To(() => target.verticalNormalizedPosition, v => target.verticalNormalizedPosition = snapping ? (float)Math.Round(v) : v,
                endValue, duration).On(target);
        }
    }
}
