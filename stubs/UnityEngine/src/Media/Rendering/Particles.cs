// Stand-in for UnityEngine's ParticleSystem: its modules' values and its playing state are kept, no particles are made.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemSubEmitterType { Birth, Collision, Death, Trigger, Manual }
    public enum ParticleSystemSubEmitterProperties { InheritNothing = 0, InheritEverything = 31 }

    public class ParticleSystem : Component
    {
        private bool? _playing;
        private bool _loop = true, _playOnAwake = true, _emission = true, _trails, _subEnabled = true;
        private float _trailWidth = 1f, _time;
        private ParticleSystemStopAction _stopAction;
        private readonly List<ParticleSystem> _subs = new List<ParticleSystem>();

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public TrailModule trails { get { return new TrailModule(this); } }
        public SubEmittersModule subEmitters { get { return new SubEmittersModule(this); } }

        // A system set to play on awake plays from the start.
        public bool isPlaying { get { return _playing ?? _playOnAwake; } }

        private IEnumerable<ParticleSystem> With(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play(bool withChildren = true) { foreach (var p in With(withChildren)) p._playing = true; }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in With(withChildren))
            {
                p._playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p._time = 0f;
            }
        }

        public void Clear(bool withChildren = true) { foreach (var p in With(withChildren)) p._time = 0f; }

        public void Simulate(float t, bool withChildren = true, bool restart = true)
        {
            foreach (var p in With(withChildren)) { p._time = (restart ? 0f : p._time) + t; p._playing = false; }
        }

        /// <summary>
        /// Only the playing flag is read: after Stop with StopEmitting this is false at once, while
        /// Unity's IsAlive stays true until the emitted particles die.
        /// </summary>
        public bool IsAlive(bool withChildren = true)
        {
            foreach (var p in With(withChildren)) if (p.isPlaying) return true;
            return false;
        }

        public struct MainModule
        {
            private readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public bool loop { get { return _s._loop; } set { _s._loop = value; } }
            public bool playOnAwake { get { return _s._playOnAwake; } set { _s._playOnAwake = value; } }
            /// <summary>
            /// The stop action is only stored and never carried out here; Unity disables, destroys
            /// or calls back once a stopped system has no particles left.
            /// </summary>
            public ParticleSystemStopAction stopAction { get { return _s._stopAction; } set { _s._stopAction = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get { return _s._emission; } set { _s._emission = value; } }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem _s;
            internal TrailModule(ParticleSystem s) { _s = s; }
            public bool enabled { get { return _s._trails; } set { _s._trails = value; } }
            public float widthOverTrailMultiplier { get { return _s._trailWidth; } set { _s._trailWidth = value; } }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem _s;
            internal SubEmittersModule(ParticleSystem s) { _s = s; }
            public bool enabled { get { return _s._subEnabled; } set { _s._subEnabled = value; } }
            public int subEmittersCount { get { return _s._subs.Count; } }
            public ParticleSystem GetSubEmitterSystem(int index) { return _s._subs[index]; }
            /// <summary>
            /// Type and properties are dropped here; Unity keeps them per sub-emitter.
            /// </summary>
            public void AddSubEmitter(ParticleSystem subEmitter, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties) { _s._subs.Add(subEmitter); }
        }
    }
}
