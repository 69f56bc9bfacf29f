using UnityEngine;

namespace ViewmodelTweaks {
    // Markers on the mod's own particle effects: each registers itself with the plugin when it wakes.
    internal sealed class OwnTrail : MonoBehaviour {
        private void Awake() => ViewmodelTweaksPlugin.TrailBorn(this);
    }

    internal sealed class OwnLoose : MonoBehaviour {
        internal ParticleSystem Root;
        internal bool Own;

        /// <summary>
        /// Awake runs inside AddComponent on an active object, before the caller can set Root or
        /// Own.
        /// </summary>
        private void Awake() => ViewmodelTweaksPlugin.LooseBorn(this);
    }
}
