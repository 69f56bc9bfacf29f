/*
 * Hides blood by pointing blood-effect fields at one shared empty placeholder object. Weapon
 * methods get a prefix that saves the four weapon fields into a Saved state and swaps them, plus a
 * finalizer that puts them back. Spawn methods of projectiles and props instead get a shared
 * prefix that overwrites the fields for good on that instance. This prefix finds which fields to
 * change in two dictionaries keyed by the patched method. HitBlood controls the impact fields and
 * Stains controls the splatter fields.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NoGore
{
    /// <summary>
    /// Blood effect references stashed out of a weapon while it fires or hits.
    /// They are replaced with an empty object and put back after the shot.
    /// </summary>
    internal static class Blood
    {
        /// <summary>
        /// Harmony hands this from prefix to finalizer as __state, so each call restores its own
        /// weapon's values.
        /// </summary>
        internal struct Saved
        {
            public Weapon Weapon;
            public GameObject Head, Body, Generic, Splatter;
        }

        static GameObject _placeholder;

        /// <summary>
        /// Filled by SwapOnSpawn before each patch is applied; SpawnPrefix reads it through
        /// __originalMethod.
        /// </summary>
        static readonly Dictionary<System.Reflection.MethodBase, AccessTools.FieldRef<object, GameObject>[]> SpawnFields = new Dictionary<System.Reflection.MethodBase, AccessTools.FieldRef<object, GameObject>[]>();
        /// <summary>
        /// Parallel to SpawnFields: true where a field is a splatter, so it follows Stains rather
        /// than HitBlood.
        /// </summary>
        static readonly Dictionary<System.Reflection.MethodBase, bool[]> SpawnStains = new Dictionary<System.Reflection.MethodBase, bool[]>();

        /// <summary>
        /// Melee collisions reach their weapon through the private field weaponScript; Install must
        /// run before MeleePrefix uses this.
        /// </summary>
        static AccessTools.FieldRef<MeleeChildCollision, MeleeWeapon> _meleeWeapon;

        internal static void Install(Harmony harmony)
        {
            _meleeWeapon = AccessTools.FieldRefAccess<MeleeChildCollision, MeleeWeapon>("weaponScript");

            var weapon = NoGorePlugin.Patch(typeof(Blood), nameof(WeaponPrefix));
            var restore = NoGorePlugin.Patch(typeof(Blood), nameof(WeaponFinalizer));

            var missing = new List<string>();
            // Each lookup and patch runs inside a try, so a method missing from one type only adds
            // its message and the remaining patches still go on; every patch shares the restoring
            // finalizer.
            System.Action<System.Func<System.Reflection.MethodInfo>, HarmonyMethod> on = (find, pre) =>
            {
                try { harmony.Patch(find(), prefix: pre, finalizer: restore); }
                catch (System.Exception e) { missing.Add(e.Message); }
            };

            // All gun flavours at once.
            System.Type[] guns = { typeof(Gun), typeof(BeamGun), typeof(ChargeGun), typeof(Minigun), typeof(Shotgun), typeof(LargeRaycastGun) };
            for (int i = 0; i < guns.Length; i++)
            {
                System.Type gun = guns[i];
                on(() => NoGorePlugin.Method(gun, "ShootServer"), weapon);
                patchWeapon(() => NoGorePlugin.Rpc(gun, "ObserversFX"));
                patchWeapon(() => NoGorePlugin.Rpc(gun, "SpawnVFX"));
            }

            on(() => NoGorePlugin.Method(typeof(LargeRaycastGun), "ShootServerBox"), weapon);
            on(() => NoGorePlugin.Method(typeof(MeleeWeapon), "HitServer"), weapon);
            on(() => NoGorePlugin.Rpc(typeof(MeleeWeapon), "SpawnVFX"), weapon);
            on(() => NoGorePlugin.Rpc(typeof(Taser), "SpawnVFX"), weapon);
            on(() => NoGorePlugin.Rpc(typeof(RepulsiveGun), "SpawnVFX"), weapon);
            on(() => NoGorePlugin.Method(typeof(Weapon), "TriggerEnvironment"), weapon);
            on(() => NoGorePlugin.Method(typeof(MeleeChildCollision), "OnCollisionEnter"), NoGorePlugin.Patch(typeof(Blood), nameof(MeleePrefix)));

            // Projectiles and other fired effects carry their own blood object, spawned locally.
            System.Action<System.Func<System.Reflection.MethodInfo>, System.Type, string[]> custom = (find, type, fields) =>
            {
                try { SwapOnSpawn(harmony, find(), type, fields); }
                catch (System.Exception e) { missing.Add(e.Message); }
            };
            custom(() => NoGorePlugin.Method(typeof(PredictedProjectile), "Awake"), typeof(PredictedProjectile), new[] { "bloodVfx", "headBloodVfx", "bloodSplatter" });
            custom(() => NoGorePlugin.Method(typeof(ShrapnelBallistic), "Awake"), typeof(ShrapnelBallistic), new[] { "bloodSplatter" });
            custom(() => NoGorePlugin.Rpc(typeof(PhysicsGrenade), "HandleExplosion"), typeof(PhysicsGrenade), new[] { "bloodSplatter" });
            custom(() => NoGorePlugin.Method(typeof(PhysicsProp), "Start"), typeof(PhysicsProp), new[] { "bloodImpact" });

            // One warning lists every skipped patch together.
            if (missing.Count > 0) NoGorePlugin.Log.LogWarning("NoBlood skipped what's not in this game version: " + string.Join("; ", missing));

            // Shorthand for weapon-prefix patches; a local function may be declared after its use.
            void patchWeapon(System.Func<System.Reflection.MethodInfo> f) => on(f, weapon);
        }

        /// <summary>
        /// Projectiles keep their blood object in a private field and spawn from it once,
        /// on every client's copy. Replacing that one field with an empty object is all it takes.
        /// A renamed field skips one patch instead of all of them at start-up.
        /// </summary>
        static void SwapOnSpawn(Harmony harmony, System.Reflection.MethodInfo method, System.Type type, string[] fields)
        {
            var refs = new AccessTools.FieldRef<object, GameObject>[fields.Length];
            var isSplatter = new bool[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                var field = AccessTools.Field(type, fields[i]);
                // Throwing here, before the dictionaries are written, makes the caller record and
                // skip only this method.
                if (field == null) throw new System.MissingFieldException(type.Name, fields[i]);
                refs[i] = AccessTools.FieldRefAccess<object, GameObject>(field);
                // Example: for PredictedProjectile the flags are false, false, true. With HitBlood
                // on and Stains off, bloodVfx and headBloodVfx get the placeholder and
                // bloodSplatter is kept.
                isSplatter[i] = fields[i] == "bloodSplatter";
            }

            // The indexer overwrites any entry from an earlier install of the same method.
            SpawnFields[method] = refs;
            SpawnStains[method] = isSplatter;
            harmony.Patch(method, prefix: NoGorePlugin.Patch(typeof(Blood), nameof(SpawnPrefix)));
        }

        static void WeaponPrefix(Weapon __instance, out Saved __state)
        {
            // The out value must be set; a default state has a null Weapon, which the finalizer
            // reads as nothing to restore.
            __state = default;
            if (!NoGorePlugin.HitBlood && !NoGorePlugin.Stains) return;
            Swap(__instance, ref __state);
        }

        static void MeleePrefix(MeleeChildCollision __instance, out Saved __state)
        {
            __state = default;
            if (!NoGorePlugin.HitBlood && !NoGorePlugin.Stains) return;
            Swap(_meleeWeapon(__instance), ref __state);
        }

        static void Swap(Weapon w, ref Saved s)
        {
            // Unity's == also treats a destroyed weapon as null, so it is skipped and the state
            // stays default.
            if (w == null) return;

            // All four fields are saved even if only one group is swapped; restoring an unchanged
            // field leaves its value as it was.
            var empty = Placeholder();
            s.Weapon = w;
            s.Head = w.headImpact;
            s.Body = w.bodyImpact;
            s.Generic = w.genericBodyImpact;
            s.Splatter = w.bloodSplatter;

            if (NoGorePlugin.HitBlood)
            {
                w.headImpact = w.bodyImpact = w.genericBodyImpact = empty;
            }
            if (NoGorePlugin.Stains)
            {
                w.bloodSplatter = empty;
            }
        }

        static void WeaponFinalizer(Saved __state)
        {
            // ReferenceEquals tests for a real null, meaning no swap happened, without Unity's
            // overloaded equality.
            if (ReferenceEquals(__state.Weapon, null)) return;
            __state.Weapon.headImpact = __state.Head;
            __state.Weapon.bodyImpact = __state.Body;
            __state.Weapon.genericBodyImpact = __state.Generic;
            __state.Weapon.bloodSplatter = __state.Splatter;
        }

        static void SpawnPrefix(object __instance, System.Reflection.MethodBase __originalMethod)
        {
            // Errors are logged once and swallowed, so the original method still runs.
            try
            {
                bool hit = NoGorePlugin.HitBlood, stains = NoGorePlugin.Stains;
                if (!hit && !stains) return;
                var empty = Placeholder();
                var refs = SpawnFields[__originalMethod];
                var isSplatter = SpawnStains[__originalMethod];
                // A method missing from the dictionaries throws KeyNotFoundException, which the
                // catch handles.
                for (int i = 0; i < refs.Length; i++)
                    if (isSplatter[i] ? stains : hit) refs[i](__instance) = empty;
            }
            catch (System.Exception e) { NoGorePlugin.LogErrorOnce(e); }
        }

        internal static GameObject Placeholder()
        {
            // Unity's null check also makes a new placeholder if the old one was destroyed.
            if (_placeholder == null)
            {
                _placeholder = new GameObject("NoGore_EmptyBlood");
                // HideAndDontSave keeps it out of the hierarchy and stops scene unloads from
                // destroying it.
                _placeholder.hideFlags = HideFlags.HideAndDontSave;
                _placeholder.AddComponent<EmptyEffect>();
            }
            return _placeholder;
        }

        /// <summary>Destroys every copy spawned from the placeholder, keeping only the placeholder itself.</summary>
        sealed class EmptyEffect : MonoBehaviour
        {
            void Awake()
            {
                // The placeholder's own Awake runs during AddComponent, after _placeholder is
                // already set, so it survives. Copies made from it fail this check and destroy
                // themselves, so no blood effect stays visible.
                if (gameObject != _placeholder) Destroy(gameObject);
            }
        }
    }
}
