// Stand-in for DOTween's shortcut, settings and control extension methods, and its UI module (DOTween is not available here).
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        private static Vector3 Snap(Vector3 v, bool snapping)
        {
            return snapping ? new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z)) : v;
        }

        /// <summary>A swing that starts and ends at 0; backward swings are scaled by elasticity.</summary>
        private static float Wave(float p, int vibrato, float elasticity)
        {
            float w = Mathf.Sin(p * Mathf.PI * Mathf.Max(1, vibrato)) * (1f - p);
            return w < 0f ? w * Mathf.Clamp01(elasticity) : w;
        }

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            Vector3 from = default;
            return Tweens.Make<Tweener>(target, duration, () => from = target.position, p => target.position = Snap(from + (endValue - from) * p, snapping));
        }

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            Vector3 from = default;
            return Tweens.Make<Tweener>(target, duration, () => from = target.localPosition, p => target.localPosition = Snap(from + (endValue - from) * p, snapping));
        }

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 from = default;
            return Tweens.Make<Tweener>(target, duration, () => from = target.localScale, p => target.localScale = from + (endValue - from) * p);
        }

        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return target.DOScale(new Vector3(endValue, endValue, endValue), duration);
        }

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            Vector3 from = default;
            return Tweens.Make<Tweener>(target, duration, () => from = target.localScale, p => target.localScale = from + punch * Wave(p, vibrato, elasticity), Ease.Linear);
        }

        public static Tweener DOPunchRotation(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            Quaternion from = default;
            return Tweens.Make<Tweener>(target, duration, () => from = target.localRotation, p => target.localRotation = from * Quaternion.Euler(punch * Wave(p, vibrato, elasticity)), Ease.Linear);
        }

        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            // The RotateMode argument is ignored and the rotation always takes the shortest Slerp
            // path, so DOTween's FastBeyond360 and relative modes, which can turn past 180
            // degrees, behave like Fast here.
            Quaternion from = default, to = Quaternion.Euler(endValue);
            return Tweens.Make<TweenerCore<Quaternion, Vector3, QuaternionOptions>>(target, duration, () => from = target.localRotation, p => target.localRotation = Quaternion.Slerp(from, to, p));
        }

        public static Tweener DOLookAt(this Transform target, Vector3 towards, float duration)
        {
            Quaternion from = default, to = default;
            return Tweens.Make<Tweener>(target, duration, () => { from = target.rotation; to = Quaternion.LookRotation(towards - target.position); },
                p => target.rotation = Quaternion.Slerp(from, to, p));
        }

        public static Tweener DOFieldOfView(this Camera target, float endValue, float duration)
        {
            float from = 0f;
            return Tweens.Make<Tweener>(target, duration, () => from = target.fieldOfView, p => target.fieldOfView = from + (endValue - from) * p);
        }

        public static int DOKill(this Component target, bool complete = false)
        {
            return Tweens.ForTarget(target, t => Tweens.Kill(t, complete));
        }

        public static int DORewind(this Component target, bool includeDelay = true)
        {
            return Tweens.ForTarget(target, t => Tweens.Rewind(t, includeDelay));
        }

        public static int DOComplete(this Component target, bool withCallbacks = false)
        {
            return Tweens.ForTarget(target, t => Tweens.Finish(t, withCallbacks));
        }
    }

    /// <summary>DOTween's UI module (in the real product compiled beside the game).</summary>
    public static class DOTweenModuleUI
    {
        public static Tweener DOColor(this Image target, Color endValue, float duration)
        {
            Color from = default;
            return Tweens.Make<Tweener>(target, duration, () => from = target.color, p => target.color = from + (endValue - from) * p);
        }
    }

    public static class TweenSettingsExtensions
    {
        /// <summary>
        /// This setter and the others below use t directly, so a null tween throws
        /// NullReferenceException here, whereas DOTween returns it unchanged when it is null or
        /// inactive.
        /// </summary>
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            // DOTween also turns any loops value below -1 into -1, meaning infinite; this stub
            // stores the value as given, so SetLoops(-5) keeps -5.
            if (!t.started) { t.loops = loops == 0 ? 1 : loops; t.loopType = loopType; }
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween { if (!t.started) t.delay = delay; return t; }

        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.unscaled = isIndependentUpdate; return t; }

        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion) where T : Tween { t.autoKill = autoKillOnCompletion; return t; }

        public static T SetRecyclable<T>(this T t, bool recyclable) where T : Tween { t.recyclable = recyclable; return t; }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }

        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.onKill = action; return t; }

        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false) { if (t != null) Tweens.Kill(t, complete); }

        public static void Complete(this Tween t, bool withCallbacks = false) { if (t != null) Tweens.Finish(t, withCallbacks); }

        public static void Rewind(this Tween t, bool includeDelay = true) { if (t != null) Tweens.Rewind(t, includeDelay); }

        public static void Restart(this Tween t, bool includeDelay = true)
        {
            if (t == null || !t.active) return;
            Tweens.Rewind(t, includeDelay);
            t.Play();
        }

        public static T Play<T>(this T t) where T : Tween
        {
            if (t != null && t.active && !t.playing) { t.playing = true; t.onPlay?.Invoke(); }
            return t;
        }

        public static T Pause<T>(this T t) where T : Tween
        {
            if (t != null && t.active && t.playing) { t.playing = false; t.onPause?.Invoke(); }
            return t;
        }

        public static bool IsActive(this Tween t) { return t != null && t.active; }

        public static bool IsPlaying(this Tween t) { return t != null && t.active && t.playing; }

        /// <summary>
        /// A null tween throws here, while DOTween returns 0 for a null or inactive tween.
        /// </summary>
        public static int Loops(this Tween t) { return t.loops; }
    }
}
