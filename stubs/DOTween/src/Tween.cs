// Stand-in for DOTween's tween types and its update loop (DOTween is not available here).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease { Unset, Linear, InOutSine, OutQuad }

    public enum LoopType { Restart, Yoyo }

    public enum RotateMode { Fast }

    /// <summary>A running value change; advanced each frame by the hidden DOTween object.</summary>
    public abstract class Tween
    {
        public object target;
        public int intId = -999;
        public TweenCallback onPlay, onPause, onRewind, onUpdate, onStepComplete, onComplete, onKill;
        public bool active { get; internal set; }

        internal float duration, delay, waited, position;
        internal int loops, completedLoops;
        internal LoopType loopType;
        internal Ease ease;
        internal bool playing, started, autoKill, unscaled, recyclable;
        internal Action begin;          // reads the start value when the tween starts
        internal Action<float> apply;   // sets the value for an eased progress 0..1

        internal void Step(float dt)
        {
            if (target is UnityEngine.Object o && o == null) { Tweens.Kill(this, false); return; }
            if (waited < delay)
            {
                waited += dt;
                if (waited < delay) return;
                dt = waited - delay;
            }
            if (!started) { started = true; begin?.Invoke(); }
            position += dt;
            while (position >= duration)
            {
                if (loops >= 0 && completedLoops + 1 >= loops) { Tweens.Finish(this, true); return; }
                completedLoops++;
                position = duration > 0f ? position - duration : 0f;
                onStepComplete?.Invoke();
                if (!active || duration <= 0f) return;
            }
            Apply();
            onUpdate?.Invoke();
        }

        internal void Apply()
        {
            float p = duration > 0f ? Mathf.Clamp01(position / duration) : 1f;
            if (loopType == LoopType.Yoyo && completedLoops % 2 == 1) p = 1f - p;
            switch (ease)
            {
                case Ease.Linear: break;
                case Ease.InOutSine: p = -(Mathf.Cos(Mathf.PI * p) - 1f) / 2f; break;
                // Any ease other than Linear and InOutSine, Unset included, is computed here as
                // the OutQuad curve 1 - (1 - p)², so p = 0.5 gives 0.75. DOTween has a separate
                // curve for each of its many ease types.
                default: p = 1f - (1f - p) * (1f - p); break;
            }
            apply(p);
        }
    }

    public class Tweener : Tween
    {
        internal Tweener() { }
    }

    public static class DOTween
    {
        /// <summary>True when a live tween has this target or id (and, if asked, is playing).</summary>
        public static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying = false)
        {
            foreach (Tween t in Tweens.Active)
                if ((Equals(t.target, targetOrId) || Equals(t.intId, targetOrId)) && (!alsoCheckIfIsPlaying || t.playing)) return true;
            return false;
        }
    }

    /// <summary>The hidden object whose Update advances every tween.</summary>
    internal class DOTweenComponent : MonoBehaviour
    {
        private void Update() { Tweens.Update(); }
    }

    /// <summary>The live tweens, the pool of recyclable ones and the frame update.</summary>
    internal static class Tweens
    {
        internal static readonly List<Tween> Active = new List<Tween>();
        private static readonly List<Tween> Pass = new List<Tween>();
        private static readonly Dictionary<Type, Stack<Tween>> Pool = new Dictionary<Type, Stack<Tween>>();
        private static DOTweenComponent runner;

        internal static T Make<T>(object target, float duration, Action begin, Action<float> apply, Ease ease = Ease.OutQuad) where T : Tween
        {
            if (runner == null)
            {
                GameObject go = new GameObject("[DOTween]");
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<DOTweenComponent>();
            }
            T t = Pool.TryGetValue(typeof(T), out Stack<Tween> s) && s.Count > 0 ? (T)s.Pop() : (T)Activator.CreateInstance(typeof(T), true);
            t.target = target; t.intId = -999;
            t.onPlay = t.onPause = t.onRewind = t.onUpdate = t.onStepComplete = t.onComplete = t.onKill = null;
            t.duration = Mathf.Max(0f, duration); t.delay = t.waited = t.position = 0f;
            t.loops = 1; t.completedLoops = 0; t.loopType = LoopType.Restart; t.ease = ease;
            t.playing = t.active = t.autoKill = true; t.started = t.unscaled = t.recyclable = false;
            t.begin = begin; t.apply = apply;
            Active.Add(t);
            return t;
        }

        internal static void Update()
        {
            Pass.Clear();
            Pass.AddRange(Active);
            // Every live tween advances here in Update, by Time.deltaTime or
            // Time.unscaledDeltaTime. DOTween can also run tweens in LateUpdate, in FixedUpdate or
            // by hand, and it multiplies their time by DOTween.timeScale, which this stub does not
            // do.
            foreach (Tween t in Pass)
                if (t.active && t.playing) t.Step(t.unscaled ? Time.unscaledDeltaTime : Time.deltaTime);
        }

        /// <summary>Jumps to the end of the last loop; infinite loops have no end and stay.</summary>
        internal static void Finish(Tween t, bool callbacks)
        {
            if (!t.active || t.loops < 0) return;
            if (!t.started) { t.started = true; t.begin?.Invoke(); }
            t.waited = t.delay;
            t.completedLoops = t.loops - 1;
            t.position = t.duration;
            t.Apply();
            t.completedLoops = t.loops;
            t.playing = false;
            if (callbacks) { t.onStepComplete?.Invoke(); t.onComplete?.Invoke(); }
            if (t.autoKill) Kill(t, false);
        }

        internal static void Rewind(Tween t, bool includeDelay)
        {
            if (!t.active) return;
            if (t.started) { t.position = 0f; t.completedLoops = 0; t.Apply(); }
            if (includeDelay) t.waited = 0f;
            t.playing = false;
            t.onRewind?.Invoke();
        }

        internal static void Kill(Tween t, bool complete)
        {
            if (!t.active) return;
            if (complete) { Finish(t, true); if (!t.active) return; }
            t.active = t.playing = false;
            Active.Remove(t);
            t.onKill?.Invoke();
            if (!t.recyclable) return;
            if (!Pool.TryGetValue(t.GetType(), out Stack<Tween> s)) Pool[t.GetType()] = s = new Stack<Tween>();
            s.Push(t);
        }

        /// <summary>Runs act on each live tween of this target; returns how many there were.</summary>
        internal static int ForTarget(object target, Action<Tween> act)
        {
            int n = 0;
            foreach (Tween t in Active.ToArray())
                if (t.active && Equals(t.target, target)) { act(t); n++; }
            return n;
        }
    }
}

namespace DG.Tweening.Core
{
    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        internal TweenerCore() { }
    }
}

namespace DG.Tweening.Plugins.Options
{
    public struct QuaternionOptions { }
}
