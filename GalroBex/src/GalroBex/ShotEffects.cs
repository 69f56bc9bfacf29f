/*
 * Recycles the muzzle flash and tracer objects made for each shot by hooking the two positioned
 * Instantiate overloads of UnityEngine.Object through GameHook, with a prefix and a postfix for
 * each. Once a scene has settled, GatherClock runs Gather once. Gather sorts the prefabs found in
 * the game's GameObject fields into reuse candidates, decals and bare explosion marks. The postfix
 * keeps new copies of reusable candidates, up to a cap per prefab, and makes them deactivate
 * instead of destroying themselves. The prefix then hands back an idle kept copy and skips the
 * real Instantiate. Scene loads clear the cached sets, and Release hands the kept copies back to
 * their own self-destruction.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Object;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GalroBex
{
    internal static class ShotEffects
    {
        // REDUCE VFX  The muzzle flash and bullet tracer every shot makes are reused  one effect is
        // kept once it has played  its self-destruction is turned into a deactivation  and the next
        // shot takes it up again instead of making a new one.

        private static readonly Func<bool> On = () => GalroBexPlugin.ReduceEffects.Value;


        /// <summary>
        /// Cap on kept copies per prefab; once a prefab's list holds 48, further copies are left to
        /// destroy themselves as usual.
        /// </summary>
        private const int MaxKept = 48;

        // Only prefabs made of nothing but these components are reused.

        private static readonly HashSet<Type> Safe = new HashSet<Type>
        {
            typeof(Transform), typeof(ParticleSystem), typeof(ParticleSystemRenderer),
            typeof(AudioSource), typeof(Light),
            typeof(CFX_AutoDestructShuriken), typeof(CFX_LightIntensityFade),
            typeof(CFX_AutoStopLoopedEffect),
        };

        /// <summary>
        /// Prefabs referenced by a Weapon or FirstPersonController subclass; Wanted requires
        /// membership here.
        /// </summary>
        private static readonly HashSet<GameObject> Candidates = new HashSet<GameObject>();
        /// <summary>
        /// CanReuse verdicts by prefab instance id; Forget does not clear this, so a verdict
        /// outlives scene loads.
        /// </summary>
        private static readonly Dictionary<int, bool> Reusable = new Dictionary<int, bool>();

        // Lists are pruned as they are used.

        private static readonly HashSet<int> KeptIds = new HashSet<int>();
        private static readonly Dictionary<GameObject, List<GameObject>> Kept = new Dictionary<GameObject, List<GameObject>>();
        /// <summary>
        /// Scratch buffers for GetComponentsInChildren, emptied after each use so a shot allocates
        /// no new lists.
        /// </summary>
        private static readonly List<Component> Parts = new List<Component>();
        private static readonly List<ParticleSystem> Systems = new List<ParticleSystem>();
        private static readonly List<Transform> To = new List<Transform>();
        private static readonly List<Transform> From = new List<Transform>();

        /// <summary>
        /// Hooks the overload without a parent and the overload with one, reacts to setting changes
        /// and scene loads, and adds the per-frame GatherClock.
        /// </summary>
        internal static void Install()
        {
            GameHook.Add(typeof(UnityEngine.Object), "Instantiate",
                new[] { typeof(UnityEngine.Object), typeof(Vector3), typeof(Quaternion) },
                typeof(ShotEffects), nameof(MakePrefix), nameof(MakePostfix), On);
            GameHook.Add(typeof(UnityEngine.Object), "Instantiate",
                new[] { typeof(UnityEngine.Object), typeof(Vector3), typeof(Quaternion), typeof(Transform) },
                typeof(ShotEffects), nameof(MakeUnderPrefix), nameof(MakePostfix), On);
            GalroBexPlugin.ReduceEffects.SettingChanged += (_, _) => GameHook.RefreshAll();
            // A new scene drops all prefab sets and kept lists; Gather runs again once that scene
            // settles.
            Scenes.Loaded += (_, _) => Forget();
            Host.Add<GatherClock>();
        }

        /// <summary>
        /// Kept copies are forgotten here, not destroyed, and clearing _gathered lets GatherClock
        /// gather again.
        /// </summary>
        private static void Forget()
        {
            Kept.Clear();
            KeptIds.Clear();
            Candidates.Clear();
            Decals.Clear();
            Marks.Clear();
            _gathered = false;
        }

        private static bool _gathered;

        /// <summary>
        /// Field names arrive lowercased, so a field declared as BulletHitImpact matches
        /// "hitimpact" and goes to Decals. An "explosiondecal" prefab that fails OnlyAMark also
        /// lands in Decals because its name contains "decal". A prefab can be both a candidate and
        /// a decal.
        /// </summary>
        private static void Gather()
        {
            _gathered = true;
            foreach (var r in EffectPrefabs.All())
            {
                if (EffectPrefabs.Is<Weapon>(r.Owner) || EffectPrefabs.Is<FirstPersonController>(r.Owner))
                    Candidates.Add(r.Prefab);

                if (r.Field == "explosiondecal" && OnlyAMark(r.Prefab)) Marks.Add(r.Prefab);
                else if (r.Field.Contains("hitimpact") || r.Field == "genericimpact" || r.Field.Contains("decal"))
                    Decals.Add(r.Prefab);
            }
            if (Marks.Count > 0)
                GalroBexPlugin.Note("Reduce VFX: the burn marks of explosions aren't made (" + Marks.Count + " kinds).");
        }

        // An explosion decal that holds nothing but a mark is not made at all  any other decal keeps
        // its effect and only loses what draws the hole.

        private static readonly HashSet<GameObject> Decals = new HashSet<GameObject>();
        private static readonly HashSet<GameObject> Marks = new HashSet<GameObject>();
        private static readonly List<Component> MarkParts = new List<Component>();

        /// <summary>
        /// True only when every component in the hierarchy, inactive ones included, is a Transform,
        /// Renderer, MeshFilter or a MonoBehaviour whose type name contains "Decal", and at least
        /// one such script exists. A null component counts as something else. Transform,
        /// MeshRenderer and MeshFilter alone give false because found stays false.
        /// </summary>
        private static bool OnlyAMark(GameObject prefab)
        {
            bool found = false, only = true;
            prefab.GetComponentsInChildren(true, MarkParts);
            foreach (var part in MarkParts)
            {
                if (part == null) { only = false; break; }
                if (part is Transform || part is Renderer || part is MeshFilter) continue;
                if (part is MonoBehaviour b && b.GetType().Name.IndexOf("Decal", StringComparison.OrdinalIgnoreCase) >= 0)
                    found = true;
                else { only = false; break; }
            }
            MarkParts.Clear();
            return found && only;
        }

        /// <summary>
        /// A prefab qualifies only with a CFX_AutoDestructShuriken on its root, only Safe component
        /// types across its whole hierarchy, and no enabled sub-emitter whose stop action is
        /// anything but None. The verdict is cached by instance id.
        /// </summary>
        private static bool CanReuse(GameObject prefab)
        {
            int key = prefab.GetInstanceID();
            if (Reusable.TryGetValue(key, out bool known)) return known;

            bool ok = prefab.GetComponent<CFX_AutoDestructShuriken>() != null;  // without this the effect
            if (ok)                          // never ends by itself  so it could not be handed out again.

            {
                prefab.GetComponentsInChildren(true, Parts);
                foreach (var part in Parts)
                {
                    // Exact type match, so a subclass of a listed type is refused, and so is a
                    // null component.
                    if (part == null || !Safe.Contains(part.GetType())) { ok = false; break; }
                }
                Parts.Clear();
            }
            if (ok)
            {
                // An effect whose sub-emitters end themselves is not reused.
                prefab.GetComponentsInChildren(true, Systems);
                foreach (var ps in Systems)
                {
                    var sub = ps.subEmitters;
                    if (!sub.enabled) continue;
                    for (int i = 0; i < sub.subEmittersCount; i++)
                    {
                        var emitter = sub.GetSubEmitterSystem(i);
                        if (emitter != null && emitter.main.stopAction != ParticleSystemStopAction.None)
                        {
                            ok = false;
                            break;
                        }
                    }
                    if (!ok) break;
                }
                Systems.Clear();
            }
            Reusable[key] = ok;
            return ok;
        }

        /// <summary>
        /// Walks from the end, dropping destroyed entries, and returns the first inactive copy.
        /// Copies still playing are active and skipped. A null result lets Reuse fall through to a
        /// real Instantiate.
        /// </summary>
        private static GameObject Take(GameObject prefab)
        {
            if (!Kept.TryGetValue(prefab, out var list)) return null;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var g = list[i];
                if (g == null) list.RemoveAt(i);
                else if (!g.activeSelf) return g;
            }
            return null;
        }

        private static readonly List<CFX_AutoDestructShuriken> Ends = new List<CFX_AutoDestructShuriken>();
        private static readonly List<CFX_LightIntensityFade> Fades = new List<CFX_LightIntensityFade>();
        private static readonly List<Renderer> Drawn = new List<Renderer>();
        private static readonly List<MonoBehaviour> Scripts = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, bool> DecalTypes = new Dictionary<Type, bool>();

        private static bool Wanted(UnityEngine.Object original, out GameObject prefab)
        {
            prefab = original as GameObject;
            // Nothing is wanted before Gather finishes. CanReuse runs only for candidates, so its
            // cache holds only their verdicts.
            return prefab != null && _gathered && Candidates.Contains(prefab) && CanReuse(prefab);
        }

        /// <summary>
        /// Runs every frame, but does real work only until Gather has run for the current scene.
        /// </summary>
        private sealed class GatherClock : MonoBehaviour
        {
            private void Update()
            {
                // settled and not in the menu

                if (_gathered || !On() || !WarmUp.Settled || Scenes.InMainMenu()) return;
                // A failure still marks the scene gathered so it is not retried every frame; the
                // next scene load resets it.
                try { Gather(); } catch (Exception e) { _gathered = true; GalroBexPlugin.LogErrorOnce(e, "Update"); }
            }
        }

        /// <summary>
        /// Returns true to let the game instantiate when no idle copy exists. Otherwise it prepares
        /// a kept copy as if it were new, stores it in result and returns false.
        /// </summary>
        private static bool Reuse(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent,
                                  ref UnityEngine.Object result)
        {
            var g = Take(prefab);
            if (g == null) return true;

            g.GetComponentsInChildren(true, Systems);
            // Each system in the hierarchy is cleared on its own, since the list already holds the
            // children's systems.
            foreach (var ps in Systems) ps.Clear(false);
            Systems.Clear();

            // The layers are set back to the prefab's  object by object.

            prefab.GetComponentsInChildren(true, From);
            g.GetComponentsInChildren(true, To);
            // Pairs objects by their order in GetComponentsInChildren, which lines up while the
            // copy's hierarchy matches the prefab's. A count mismatch leaves every layer as it is.
            if (From.Count == To.Count)
                for (int i = 0; i < To.Count; i++) To[i].gameObject.layer = From[i].gameObject.layer;
            To.Clear(); From.Clear();

            var t = g.transform;
            // Parenting without keeping world space, then setting the world pose, puts the copy
            // where Instantiate would. A null parent moves it to the scene root.
            t.SetParent(parent, false);
            t.SetPositionAndRotation(position, rotation);
            t.localScale = prefab.transform.localScale;
            // Activation comes after placement and scale reset, so the effect starts at its new
            // pose.
            g.SetActive(true);
            result = g;
            return false;                   // stops the game making one at all   result is what it wanted.
        }

        /// <summary>
        /// Disables every non-particle renderer and every MonoBehaviour whose type name contains
        /// "Decal". The name test is cached per type in DecalTypes.
        /// </summary>
        private static void NoHole(GameObject made)
        {
            // Every renderer but the particles' is switched off  and every script with "Decal" in its name.
            made.GetComponentsInChildren(true, Drawn);
            foreach (var r in Drawn) if (r is not ParticleSystemRenderer) r.enabled = false;
            Drawn.Clear();

            made.GetComponentsInChildren(true, Scripts);
            foreach (var b in Scripts)
            {
                if (b == null) continue;
                var t = b.GetType();
                if (!DecalTypes.TryGetValue(t, out bool decal))
                    DecalTypes[t] = decal = t.Name.IndexOf("Decal", StringComparison.OrdinalIgnoreCase) >= 0;
                if (decal) b.enabled = false;
            }
            Scripts.Clear();
        }

        /// <summary>
        /// Bare marks are refused first: returning false with a null result hands the caller null.
        /// Any exception returns true, so the game then makes the object normally.
        /// </summary>
        private static bool MakePrefix(UnityEngine.Object original, Vector3 position, Quaternion rotation, ref UnityEngine.Object __result)
        {
            try
            {
                if (Marks.Count > 0 && original is GameObject m && Marks.Contains(m)) { __result = null; return false; }
                return !Wanted(original, out var prefab) || Reuse(prefab, position, rotation, null, ref __result);
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "MakePrefix"); return true; }
        }

        private static bool MakeUnderPrefix(UnityEngine.Object original, Vector3 position, Quaternion rotation, Transform parent, ref UnityEngine.Object __result)
        {
            // The parented overload does not drop marks; it only reuses.
            try { return !Wanted(original, out var prefab) || Reuse(prefab, position, rotation, parent, ref __result); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "MakeUnderPrefix"); return true; }
        }

        /// <summary>
        /// When __runOriginal is false, the prefix supplied a kept copy that needs no further work.
        /// </summary>
        private static void MakePostfix(UnityEngine.Object original, UnityEngine.Object __result, bool __runOriginal)
        {
            if (!__runOriginal) return;
            try
            {
                if (__result is not GameObject made || KeptIds.Contains(made.GetInstanceID())) return;

                // Decal stripping applies to every decal prefab, whether or not it is a reuse
                // candidate.
                if (_gathered && original is GameObject src && Decals.Contains(src)) NoHole(made);

                if (!Wanted(original, out var prefab)) return;
                if (!Kept.TryGetValue(prefab, out var list)) Kept[prefab] = list = new List<GameObject>();
                // Example: with 48 copies of one flash already kept, a 49th is returned untouched
                // and destroys itself as usual.
                if (list.Count >= MaxKept) return;

                made.GetComponentsInChildren(true, Ends);
                // From here on, ending the effect deactivates the copy, which makes it visible to
                // Take as idle.
                foreach (var end in Ends) end.OnlyDeactivate = true;
                Ends.Clear();
                made.GetComponentsInChildren(true, Fades);
                foreach (var fade in Fades) fade.autodestruct = false;
                Fades.Clear();

                list.Add(made);
                KeptIds.Add(made.GetInstanceID());
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "MakePostfix"); }
        }

        /// <summary>
        /// A destroyed object compares equal to null and gives false.
        /// </summary>
        internal static bool IsKept(GameObject g)
        {
            return g != null && KeptIds.Contains(g.GetInstanceID());
        }

        /// <summary>
        /// Inactive copies are destroyed. Active copies get their self-destruction back, so they
        /// end on their own. Both dictionaries are then emptied, while Reusable, Candidates and the
        /// decal sets stay as they are.
        /// </summary>
        internal static void Release()
        {
            // What is idle is destroyed  what is still playing gets back its own end.
            foreach (var list in Kept.Values)
            foreach (var g in list)
            {
                if (g == null) continue;
                if (!g.activeSelf) { UnityEngine.Object.Destroy(g); continue; }

                g.GetComponentsInChildren(true, Ends);
                foreach (var end in Ends) end.OnlyDeactivate = false;
                Ends.Clear();
                g.GetComponentsInChildren(true, Fades);
                foreach (var fade in Fades) fade.autodestruct = true;
                Fades.Clear();
            }
            Kept.Clear();
            KeptIds.Clear();
        }
    }

    // Finds the effect prefabs the game's scripts hold in their GameObject fields.

    internal static class EffectPrefabs
    {
        /// <summary>
        /// One prefab found in one field; Field is lowercased for Gather's name tests.
        /// </summary>
        internal struct Ref
        {
            public Type Owner;
            public string Field;
            public GameObject Prefab;
        }

        /// <summary>
        /// Cached until Forget; the second All call onward returns the list without scanning.
        /// </summary>
        private static readonly List<Ref> Refs = new List<Ref>();
        private static bool _gathered;

        /// <summary>
        /// Scene loads reset this cache on its own subscription, separate from ShotEffects.Forget.
        /// </summary>
        internal static void Install()
        {
            Scenes.Loaded += (_, _) => Forget();
        }

        internal static void Forget()
        {
            _gathered = false;
            Refs.Clear();
        }

        /// <summary>
        /// Scans the objects from Found.All whose type comes from the game's assembly and reads
        /// their GameObject and GameObject[] fields. It returns the shared Refs list itself, so
        /// callers must not change it. A field that fails to read is logged and skipped.
        /// </summary>
        internal static List<Ref> All()
        {
            if (_gathered) return Refs;
            _gathered = true;
            Refs.Clear();

            // Only the game's own scripts are looked at.

            var asm = typeof(Weapon).Assembly;
            // Duplicates are removed per field. Ten weapons holding the same flash prefab in one
            // field give a single Ref, while the same prefab in two different fields gives two.
            var seen = new Dictionary<FieldInfo, HashSet<int>>();

            foreach (var m in Found.All())
            {
                if (m == null) continue;
                var type = m.GetType();
                if (type.Assembly != asm) continue;

                foreach (var f in Fields(FieldsOf, type, t => t == typeof(GameObject) || t == typeof(GameObject[])))
                {
                    object value = null;
                    try { value = f.GetValue(m); }
                    catch (Exception e)
                    {
                        GalroBexPlugin.LogErrorOnce(e, "All");
                    }

                    if (value is GameObject one) Add(type, f, one, seen);
                    if (value is GameObject[] many)
                        foreach (var item in many) Add(type, f, item, seen);
                }
            }
            return Refs;
        }

        private static void Add(Type owner, FieldInfo f, GameObject g, Dictionary<FieldInfo, HashSet<int>> seen)
        {
            // Objects inside a loaded scene are skipped, so only assets are recorded.
            if (g == null || g.scene.IsValid()) return;        // a prefab lives outside any scene
            if (!seen.TryGetValue(f, out var set)) seen[f] = set = new HashSet<int>();
            if (!set.Add(g.GetInstanceID())) return;

            Refs.Add(new Ref { Owner = owner, Field = f.Name.ToLowerInvariant(), Prefab = g });
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldsOf = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Walks the type and its bases, stopping before MonoBehaviour or object. DeclaredOnly at
        /// each level picks up private fields of base classes, which a single GetFields on the
        /// derived type would miss. The cache is keyed by type alone, so every call sharing one
        /// cache must pass the same filter.
        /// </summary>
        internal static FieldInfo[] Fields(Dictionary<Type, FieldInfo[]> known, Type type,
                                           Func<Type, bool> wanted)
        {
            if (known.TryGetValue(type, out var fields)) return fields;

            var list = new List<FieldInfo>();
            for (var t = type;
                 t != null && t != typeof(MonoBehaviour) && t != typeof(object);
                 t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (wanted(f.FieldType)) list.Add(f);
                }
            }
            known[type] = fields = list.ToArray();
            return fields;
        }

        /// <summary>
        /// True for T itself and for any type derived from it or implementing it.
        /// </summary>
        internal static bool Is<T>(Type owner) => typeof(T).IsAssignableFrom(owner);
    }
}
