using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

using HarmonyLib;

using UnityEngine;

using Object = UnityEngine.Object;

namespace NoGore
{
    internal static class Deaths
    {
        // Touching a member the game doesn't have on this version fails at first
        // use, inside a patch. Resolve them once at install, where a failure is
        // logged the same as the rest.
        static AccessTools.FieldRef<PlayerHealth, bool> _spawnedRagdoll;
        static AccessTools.FieldRef<PlayerHealth, GameObject[]> _bodyParts;
        static AccessTools.FieldRef<PlayerHealth, GameObject> _bloodFX;
        static AccessTools.FieldRef<PlayerHealth, KillCam> _killCam;
        /// <summary>
        /// This is false until the transpiler takes the spawn. The prefix and SpawnDeathBlood both
        /// read it.
        /// </summary>
        static bool _ownSpawn;

        internal static void Install(Harmony harmony)
        {
            _spawnedRagdoll = AccessTools.FieldRefAccess<PlayerHealth, bool>("spawnedRagdoll");
            _bodyParts = AccessTools.FieldRefAccess<PlayerHealth, GameObject[]>("bodyParts");
            _bloodFX = AccessTools.FieldRefAccess<PlayerHealth, GameObject>("bloodFX");
            _killCam = AccessTools.FieldRefAccess<PlayerHealth, KillCam>("killCamScript");

            var death = NoGorePlugin.Rpc(typeof(PlayerHealth), "ExplodeForAll");

            // The prefix and postfix are patched apart from the transpiler, so a failed transpiler
            // leaves them in place.
            harmony.Patch(death,
                prefix: NoGorePlugin.Patch(typeof(Deaths), nameof(DeathPrefix)),
                postfix: NoGorePlugin.Patch(typeof(Deaths), nameof(DeathPostfix)));
            try { harmony.Patch(death, transpiler: NoGorePlugin.Patch(typeof(Deaths), nameof(DeathTranspiler))); }
            catch (Exception e)
            {
                // Without the replacement spawn the prefix swaps the blood prefab
                // instead; the log says which way it went.
                _ownSpawn = false;
                NoGorePlugin.Log.LogWarning("Death blood is handled the old way in this game version. (" + e.Message + ")");
            }

            harmony.Patch(NoGorePlugin.Method(typeof(PlayerHealth), "Hat"), postfix: NoGorePlugin.Patch(typeof(Deaths), nameof(HatPostfix)));
            harmony.Patch(NoGorePlugin.Method(typeof(Weapon), "TriggerEnvironment"), postfix: NoGorePlugin.Patch(typeof(Deaths), nameof(ShotHatPostfix)));
        }

        // The spawn line in ExplodeForAll, found by its shape instead of by its
        // index: a call to `Instantiate<GameObject>(GameObject, Vector3, Quaternion,
        // Transform)`, taken only if it's the only such call.
        static IEnumerable<CodeInstruction> DeathTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var spawn = AccessTools.Method(typeof(Deaths), nameof(SpawnDeathBlood));
            int site = -1, found = 0;
            for (int i = 0; i < code.Count; i++)
            {
                var m = code[i].operand as MethodInfo;
                // Instantiate is static, so only plain calls are examined.
                if (m == null || code[i].opcode != OpCodes.Call) continue;
                if (m.Name != "Instantiate" || m.DeclaringType != typeof(Object)) continue;
                var ps = m.GetParameters();
                if (ps.Length != 4) continue;
                if (ps[1].ParameterType != typeof(Vector3)) continue;
                if (ps[2].ParameterType != typeof(Quaternion)) continue;
                if (ps[3].ParameterType != typeof(Transform)) continue;
                // GameObject matches the generic overload closed over GameObject, and Object
                // matches the non-generic one.
                if (ps[0].ParameterType != typeof(GameObject) && ps[0].ParameterType != typeof(Object)) continue;
                site = i; found++;
            }
            // No match, or more than one, leaves the method unchanged.
            _ownSpawn = spawn != null && found == 1;
            if (_ownSpawn)
                code[site].operand = spawn;
            else
                // Without the replacement the prefix swaps the blood prefab instead;
                // the count shows why the site wasn't taken.
                NoGorePlugin.Log.LogWarning("Death blood is handled the old way in this game version (its spawn was found " + found
                    + " times).");
            return code;
        }

        // Stands in for the game's spawn of the death blood. With ragdolls hidden
        // the blood is spawned loose, so it isn't switched off with the body, and
        // it goes once the body it belonged to is gone.
        static GameObject SpawnDeathBlood(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent)
        {
            try
            {
                // Each spawn first sweeps out blood whose body is gone. Walking backwards keeps
                // RemoveAt from skipping entries.
                for (int i = LooseBlood.Count - 1; i >= 0; i--)
                {
                    if (LooseBlood[i].Hips != null) continue;
                    if (LooseBlood[i].Blood != null) Object.Destroy(LooseBlood[i].Blood);
                    LooseBlood.RemoveAt(i);
                }

                // With death blood off nothing is spawned, and the call yields null.
                if (NoGorePlugin.DeathBlood) return null;
                if (!NoGorePlugin.Ragdolls) return Object.Instantiate(prefab, position, rotation, parent);

                var blood = Object.Instantiate(prefab, position, rotation);
                // At most 256 pieces are tracked. Blood beyond that is still spawned, but the
                // sweep never removes it.
                if (LooseBlood.Count < 256) LooseBlood.Add(new Loose { Hips = parent, Blood = blood });
                return blood;
            }
            catch (Exception e)
            {
                NoGorePlugin.LogErrorOnce(e);
                // On any error the game's own parented spawn is used.
                return Object.Instantiate(prefab, position, rotation, parent);
            }
        }

        // A player that already has a ragdoll is left alone. Otherwise the body
        // parts (explosive death) or the kill cam's body settings (someone else's
        // player) are put aside here and given back in the postfix.
        static void DeathPrefix(PlayerHealth __instance, bool explode, out State __state)
        {
            // Active stays false on an early return, so the postfix does nothing. It is set before
            // any swap, so an exception midway still lets the postfix restore what was taken.
            __state = default(State);

            try
            {
                if (_spawnedRagdoll(__instance)) return;
                __state.Active = true;

                // without the replacement spawn, the blood prefab is swapped for a
                // placeholder while the rpc runs
                if (!_ownSpawn && NoGorePlugin.DeathBlood) { __state.BloodFX = _bloodFX(__instance); _bloodFX(__instance) = Blood.Placeholder(); }

                if (explode)
                {
                    // An explosive death with ragdolls shown keeps its parts. Any blood swap above
                    // still stands.
                    if (!NoGorePlugin.Ragdolls) return;
                    __state.Parts = _bodyParts(__instance);
                    // A zero-length array, never null, stands in for the parts. It is shared and
                    // can't be written into.
                    _bodyParts(__instance) = NoParts;
                }
                else if (NoGorePlugin.Ragdolls && !__instance.IsOwner)
                {
                    var cam = _killCam(__instance);
                    if (cam == null) return;
                    __state.Cam = cam;
                    __state.CamRagdoll = cam.ragdoll;
                    __state.CamFirstPosition = cam.firstPosition;
                    __state.CamTrigger = cam.triggerLookAtBody;
                }
            }
            catch (Exception e) { NoGorePlugin.LogErrorOnce(e); }
        }

        static void DeathPostfix(PlayerHealth __instance, bool explode, State __state)
        {
            if (!__state.Active) return;
            try
            {
                // A null BloodFX means no swap was made.
                if (__state.BloodFX != null) _bloodFX(__instance) = __state.BloodFX;
                if (__state.Parts != null) _bodyParts(__instance) = __state.Parts;

                // A plain death leaves its ragdoll on the kill cam; it's hidden here
                // and the kill cam's own settings are given back.
                if (explode || !NoGorePlugin.Ragdolls) return;
                var cam = _killCam(__instance);
                // The ragdoll is hidden after the RPC has spawned it.
                if (cam != null && cam.ragdoll != null) Hide(cam.ragdoll.gameObject);

                // Kill cam settings were saved only for someone else's player.
                if (__state.Cam == null) return;
                __state.Cam.ragdoll = __state.CamRagdoll;
                __state.Cam.firstPosition = __state.CamFirstPosition;
                __state.Cam.triggerLookAtBody = __state.CamTrigger;
            }
            catch (Exception e) { NoGorePlugin.LogErrorOnce(e); }
        }

        // A hat that comes off a player.
        static void HatPostfix(GameObject obj) { try { if (NoGorePlugin.Hats && obj != null) Hide(obj); } catch (Exception e) { NoGorePlugin.LogErrorOnce(e); } }

        // A hat shot off by a weapon: a loose object tagged "Hat".
        static void ShotHatPostfix(GameObject obj)
        {
            try
            {
                // Only loose hats are hidden, never one still parented to a player.
                if (NoGorePlugin.Hats && obj != null && obj.transform.parent == null && obj.CompareTag("Hat")) Hide(obj);
            }
            catch (Exception e) { NoGorePlugin.LogErrorOnce(e); }
        }

        // Switched off rather than destroyed, with its renderers, colliders and
        // physics stopped as well.
        static void Hide(GameObject go)
        {
            // Inactive children are included, so every renderer, collider and rigidbody in the
            // object is covered.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (var r in go.GetComponentsInChildren<Rigidbody>(true)) r.isKinematic = true;
            go.SetActive(false);
        }

        static readonly GameObject[] NoParts = new GameObject[0];

        // Death blood spawned loose, kept with the body it would have been parented
        // to, so it can be removed once that body is gone.
        readonly static List<Loose> LooseBlood = new List<Loose>(32);
        /// <summary>
        /// Hips is compared with Unity's null, so a destroyed body reads as null.
        /// </summary>
        struct Loose { public Transform Hips; public GameObject Blood; }

        /// <summary>
        /// Harmony hands the prefix's __state to the postfix of the same call.
        /// </summary>
        internal struct State
        {
            public bool Active;
            public GameObject[] Parts;
            public GameObject BloodFX;
            public KillCam Cam;
            public Transform CamRagdoll;
            public Vector3 CamFirstPosition;
            public bool CamTrigger;
        }
    }
}
