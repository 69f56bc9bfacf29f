using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using VLB;

namespace GalroBex
{
    // "Reduce color flashes and VFX": take away the effects, keep the gameplay.
    //
    //  1. POST-PROCESSING (the screen flashing): the listed effect kinds are switched off in
    //     every volume, the cameras' anti-aliasing too; the originals are remembered and put
    //     back when the toggle goes off.
    //  2. LIGHT BEAMS, dust and lens flares in the scene: off while the toggle is on.
    //  3. EFFECT PREFABS: in effects the lights are switched off and the smoke, sparks and
    //     debris parts deactivated; in prefabs with a damage zone only the smoke goes.
    internal static class Effects
    {
        private static readonly Func<bool> On = () => GalroBexPlugin.ReduceEffects.Value;

        internal static readonly Type[] Filters =
        {
            typeof(Bloom),
            typeof(Vignette),
            typeof(AmbientOcclusion),
            typeof(ScreenSpaceReflections),
            typeof(LensDistortion),
            typeof(AutoExposure),
            typeof(MotionBlur),
            typeof(DepthOfField),
            typeof(ChromaticAberration),
            typeof(Grain),
        };

        /// <summary>
        /// Each post-processing effect this class switched off, with the enabled value it had.
        /// </summary>
        internal static readonly Dictionary<PostProcessEffectSettings, bool> Switched =
            new Dictionary<PostProcessEffectSettings, bool>();

        /// <summary>
        /// Each camera layer's anti-aliasing mode from before it was set to None.
        /// </summary>
        internal static readonly Dictionary<PostProcessLayer, PostProcessLayer.Antialiasing> AaModes =
            new Dictionary<PostProcessLayer, PostProcessLayer.Antialiasing>();

        /// <summary>
        /// Players met when their script wakes; used to reset colour grading after a kill.
        /// </summary>
        private static readonly List<FirstPersonController> Players = new List<FirstPersonController>();
        private static readonly List<Behaviour> Off = new List<Behaviour>();
        /// <summary>
        /// Lights switched off by this class, from the effect prefabs and from fading lights alike;
        /// ReleasePrefabLights turns them back on.
        /// </summary>
        private static readonly List<Light> Darkened = new List<Light>();

        // The effect prefabs' parts deactivated while the toggle is on.
        private static readonly List<GameObject> Parked = new List<GameObject>();
        private static readonly List<ParticleSystem> _parts = new List<ParticleSystem>();
        private static int _parkedSaid = -1;
        private static readonly List<Renderer> Hidden = new List<Renderer>();

        // Scratch lists for a detached chunk: its renderers and colliders are switched off.
        private static readonly List<Renderer> _chunkDrawn = new List<Renderer>();
        private static readonly List<Collider> _chunkSolid = new List<Collider>();

        // A blade's trail is kept at zero width and only shown for a short while after a
        // swing (SwingShown seconds, timed by SwingClock).  The trails are cached per blade
        // by instance id.
        private static readonly Dictionary<int, ParticleSystem[]> BladeTrails =
            new Dictionary<int, ParticleSystem[]>();

        // The width each trail had, put back when the toggle goes off.
        private static readonly Dictionary<ParticleSystem, float> OwnWidth =
            new Dictionary<ParticleSystem, float>();

        // The width by blade and trail name, for a trail first met already at zero width.
        private static readonly Dictionary<string, float> WidthByName =
            new Dictionary<string, float>();

        private sealed class SwingClock : MonoBehaviour
        {
            private static readonly List<ParticleSystem> Done = new List<ParticleSystem>();

            private void Update()
            {
                if (Swinging.Count == 0) return;
                float now = Time.time;
                foreach (var kv in Swinging)
                {
                    // Keys are gathered in Done first and removed afterwards, because removing
                    // from Swinging while enumerating it would throw; destroyed trails are dropped
                    // the same way.
                    if (kv.Key == null || now >= kv.Value) Done.Add(kv.Key);
                }
                foreach (ParticleSystem trail in Done)
                {
                    Swinging.Remove(trail);
                    // The width goes back to zero only while the toggle is on; with it off,
                    // RestoreBlades has already put the own width back and cleared Swinging.
                    if (trail != null && On()) { ParticleSystem.TrailModule m = trail.trails; m.widthOverTrailMultiplier = 0f; }
                }
                Done.Clear();
            }
        }

        private static readonly Dictionary<ParticleSystem, float> Swinging =
            new Dictionary<ParticleSystem, float>();

        /// <summary>
        /// How long, in seconds, a trail stays visible after a swing.
        /// </summary>
        private const float SwingShown = 0.6f;

        internal static void ReleasePrefabLights()
        {
            foreach (Light light in Darkened)
            {
                if (light != null) light.enabled = true;
            }
            Darkened.Clear();
            foreach (GameObject part in Parked)
            {
                if (part != null) part.SetActive(true);
            }
            Parked.Clear();
        }

        /// <summary>
        /// A case-insensitive test of a part's name for smoke or gas.
        /// </summary>
        private static bool Cloud(string name)
        {
            return name.IndexOf("Smoke", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("Vape", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Shards, sparks and debris flying out of an effect.
        private static bool Shards(string name)
        {
            return name.IndexOf("Eclat", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("Spark", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("Debris", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static void Install()
        {
            Type mine = typeof(Effects);

            // ---- effects: skip the spawn ---------------------------------------
            int spawnVfx = 0;
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(FirstPersonController)))
            {
                // Matched by name prefix, so every such method is hooked; the count tells whether
                // any was found.
                if (!m.Name.StartsWith("RpcLogic___SpawnVFXObservers_", StringComparison.Ordinal)) continue;
                GameHook.Add(typeof(FirstPersonController), m.Name, null, mine, "Skip", null, On, 800);
                spawnVfx++;
            }

            // None found: the hook is reported as missing.
            if (spawnVfx == 0) GameHook.Missing.Add("FirstPersonController.SpawnVFXObservers");

            GameHook.Add(typeof(Weapon), "SpawnEffect", null, mine, "Skip", null, On, 800);

            // ---- fading lights: off as they come on ----------------------------
            GameHook.Add(typeof(CFX_LightIntensityFade), "OnEnable", null, mine, null, "DarkPostfix", On);

            // ---- glass, chunks, pots -------------------------------------------
            _glassSound = AccessTools.FieldRefAccess<ShatterableGlass, AudioSource>("SoundEmitter");
            GameHook.Add(typeof(ShatterableGlass), "Shatter", new[] { typeof(Vector2), typeof(Vector3) },
                mine, "GlassPrefix", null, On);
            GameHook.Add(typeof(DetachableObject), "Detach", null, mine, "ChunkPrefix", null, On);
            GameHook.Add(typeof(Pot), "Die", null, mine, "PotPrefix", null, On);
            // Also after Update, so a fading light that is switched back on is switched off again.
            GameHook.Add(typeof(CFX_LightIntensityFade), "Update", null, mine, null, "DarkPostfix", On);

            // ---- the flicker: take the light away, keep the flame ----------------
            GameHook.Add(typeof(WFX_LightFlicker), "Start", null, mine, "FlickerPrefix", null, On);

            // ---- FireLight: held still at full intensity while burning ----------
            _fireLight = AccessTools.FieldRefAccess<global::UnityStandardAssets.Effects.FireLight, Light>("m_Light");
            _burning = AccessTools.FieldRefAccess<global::UnityStandardAssets.Effects.FireLight, bool>("m_Burning");
            GameHook.Add(typeof(global::UnityStandardAssets.Effects.FireLight), "Update", null, mine, "FirePrefix", null, On);

            // ---- the blade's trail: shown only right after a swing --------------
            _fireTimer = AccessTools.FieldRefAccess<MeleeWeapon, float>("fireTimer");
            GameHook.Add(typeof(MeleeWeapon), nameof(MeleeWeapon.Fire), null, mine,
                "SwingPrefix", "SwingPostfix", On);
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(MeleeWeapon)))
            {
                if (!m.Name.StartsWith("RpcLogic___ShootObserversEffect_", StringComparison.Ordinal))
                    continue;
                // The effect rpc: swings of other players show their trail too.
                GameHook.Add(typeof(MeleeWeapon), m.Name, null, mine, null, "SwungPostfix", On);
            }
            Host.Add<SwingClock>();

            // ---- the shock wave of a kill: colour grading back to neutral -------
            const BindingFlags every = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                                       | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Weapon).Assembly))
            {
                // Every type in the game's assembly that declares a parameterless KillShockWave
                // gets the postfix.
                if (type.GetMethod("KillShockWave", every, null, Type.EmptyTypes, null) == null) continue;
                GameHook.Add(type, "KillShockWave", Type.EmptyTypes, mine, null, "KillPostfix", On);
            }

            // This is patched directly rather than through GameHook, so it runs whatever the
            // toggle says; PlayerPostfix tests On itself so players met while the toggle is off
            // are still remembered.
            GalroBexPlugin.Harmony.Patch(
                GalroBexPlugin.Target(typeof(FirstPersonController), "Awake___UserLogic"),
                postfix: GalroBexPlugin.Patch(mine, "PlayerPostfix"));

            GalroBexPlugin.OnChange(GalroBexPlugin.ReduceEffects,
                () => { Quality.Apply(); Apply(); });
            Scenes.Loaded += (Scene scene, LoadSceneMode mode) =>
            {
                // Menu scenes and the MovedObjectsHolder scene are left alone; warm-up scenes get
                // the pass without the effect prefabs.
                if (!On() || Scenes.IsMenu(scene) || scene.name == "MovedObjectsHolder") return;
                if (WarmUp.RunsFor(scene.name)) { GalroBexPlugin.Safe(ApplyScene); return; }
                GalroBexPlugin.Safe(Apply);
            };
        }

        private static AccessTools.FieldRef<ShatterableGlass, AudioSource> _glassSound;

        // Breaking glass plays its sound, then the pane is removed without its shards.
        private static bool GlassPrefix(ShatterableGlass __instance)
        {
            try
            {
                // A shatter that doesn't break runs as usual.
                if (__instance.ShatterButNotBreak) return true;
                AudioSource sound = _glassSound(__instance);
                GameObject root = __instance.gameObject;
                if (sound != null) sound.Play();
                Renderer own = root.GetComponent<Renderer>();
                MeshFilter mesh = root.GetComponent<MeshFilter>();
                if (own != null) UnityEngine.Object.Destroy(own);
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
                UnityEngine.Object.Destroy(__instance);
                MeshCollider meshCollider = root.GetComponent<MeshCollider>();
                if (meshCollider != null) UnityEngine.Object.Destroy(meshCollider);
                BoxCollider boxCollider = root.GetComponent<BoxCollider>();
                if (boxCollider != null) UnityEngine.Object.Destroy(boxCollider);
                if (sound == null) UnityEngine.Object.Destroy(root);
                // The object goes once its sound is done.
                else if (sound.clip != null) UnityEngine.Object.Destroy(root, sound.clip.length);
                return false;
            }
            catch (Exception e)
            {
                GalroBexPlugin.LogErrorOnce(e, "GlassPrefix");
                // On any error the original Shatter runs, so the glass still breaks.
                return true;
            }
        }

        // A detached chunk stays where it is, on layer 18, unseen and without collision.
        private static bool ChunkPrefix(DetachableObject __instance)
        {
            try
            {
                GameObject root = __instance.gameObject;
                root.layer = 18;
                root.GetComponentsInChildren(true, _chunkDrawn);
                foreach (Renderer r in _chunkDrawn) r.enabled = false;
                _chunkDrawn.Clear();
                root.GetComponentsInChildren(true, _chunkSolid);
                foreach (Collider c in _chunkSolid) c.enabled = false;
                _chunkSolid.Clear();
                // Returning false skips Detach itself.
                return false;
            }
            catch (Exception e)
            {
                _chunkDrawn.Clear();
                _chunkSolid.Clear();
                GalroBexPlugin.LogErrorOnce(e, "ChunkPrefix");
                return true;
            }
        }

        // Broken clay is gone: no gib, no sound.
        private static bool PotPrefix(Pot __instance)
        {
            try
            {
                UnityEngine.Object.Destroy(__instance.gameObject);
                return false;
            }
            catch (Exception e)
            {
                GalroBexPlugin.LogErrorOnce(e, "PotPrefix");
                return true;
            }
        }

        // ---- scenes -------------------------------------------------------------

        internal static void AfterLoad()
        {
            // Caches keyed by instance id are emptied; lists and maps keyed by objects only lose
            // their destroyed entries.
            FadeLights.Clear();
            NotFlickering.RemoveAll(f => f == null);
            BladeTrails.Clear();
            Scenes.PruneGone<ParticleSystem, float>(OwnWidth);
            Scenes.PruneGone<ParticleSystem, float>(Swinging);
            if (On()) GalroBexPlugin.Safe(Apply);
        }

        private static void Apply() { Apply(true); }

        // The warm-up scene's pass: the scene only, the effect prefabs stay as they are.
        private static void ApplyScene() { Apply(false); }

        /// <summary>
        /// With prefabLights false, only the scene is handled and the effect prefabs are not
        /// touched.
        /// </summary>
        private static void Apply(bool prefabLights)
        {
            // First everything put back as it was, then switched off again if the toggle is on.
            foreach (var kv in Switched)
            {
                // Only effects that were enabled are recorded, so every stored value is true and
                // effects that were already off stay off.
                if (kv.Key != null) kv.Key.enabled.value = kv.Value;
            }
            Switched.Clear();
            foreach (KeyValuePair<PostProcessLayer, PostProcessLayer.Antialiasing> kv in AaModes)
            {
                if (kv.Key != null) kv.Key.antialiasingMode = kv.Value;
            }
            AaModes.Clear();
            foreach (Behaviour behaviour in Off)
            {
                if (behaviour != null) behaviour.enabled = true;
            }
            Off.Clear();
            // The warm-up pass leaves the prefab lights and parked parts as they are, to match its
            // skipping of them further down.
            if (prefabLights) ReleasePrefabLights();
            // The flickers get their own start again, so their lights come back.
            FadeLights.Clear();
            if (!On())
            {
                foreach (WFX_LightFlicker flicker in NotFlickering)
                {
                    if (flicker != null && flicker.isActiveAndEnabled)
                    {
                        // This runs only with the toggle off, and only for flickers whose object
                        // is active and enabled; the others are dropped when the list is cleared.
                        try { AccessTools.Method(typeof(WFX_LightFlicker), "Start")?.Invoke(flicker, null); }
                        catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "Apply"); }
                    }
                }
            }
            NotFlickering.Clear();
            foreach (Renderer renderer in Hidden)
            {
                if (renderer != null) renderer.enabled = true;
            }
            Hidden.Clear();
            RestoreBlades();
            if (!On()) ShotEffects.Release();

            // Everything is restored by now; the rest runs only with the toggle on.
            if (!On()) return;
            GalroBexPlugin.Safe(NoCigSmoke);
            GalroBexPlugin.Safe(NoGunSmoke);
            GalroBexPlugin.Safe(NoBladeTrail);

            foreach (UnityEngine.Object o in Scenes.FindAll(typeof(PostProcessVolume)))
            {
                Volume((PostProcessVolume)o);
            }
            foreach (UnityEngine.Object o in Scenes.FindAll(typeof(PostProcessLayer)))
            {
                Layer((PostProcessLayer)o);
            }
            foreach (Type type in new[] { typeof(VolumetricLightBeam), typeof(VolumetricDustParticles), typeof(LensFlare) })
            {
                foreach (UnityEngine.Object o in Scenes.FindAll(type))
                {
                    Behaviour behaviour = o as Behaviour;
                    // Only enabled behaviours are switched off and recorded; those in menu scenes
                    // are left alone.
                    if (behaviour == null || !behaviour.enabled
                        || Scenes.IsMenu(behaviour.gameObject.scene)) continue;
                    behaviour.enabled = false;
                    Off.Add(behaviour);
                }
            }

            if (!prefabLights) return;

            // The effect prefabs, and the prefabs that carry a damage zone.
            foreach (EffectPrefabs.Ref entry in EffectPrefabs.All())
            {
                bool effect = IsEffect(entry.Field);
                // A prefab that is neither an effect nor carries a damage zone is left as it is.
                if (!effect && entry.Prefab.GetComponentInChildren<DamageZone>(true) == null) continue;

                // An effect's lights and its shards go; with a damage zone only the smoke.
                if (effect)
                {
                    foreach (Light light in entry.Prefab.GetComponentsInChildren<Light>(true))
                    {
                        // Only lights that were on are recorded, so releasing never turns on a
                        // light that was off.
                        if (light.enabled) { light.enabled = false; Darkened.Add(light); }
                    }
                }
                entry.Prefab.GetComponentsInChildren(true, _parts);
                for (int i = 0; i < _parts.Count; i++)
                {
                    GameObject part = _parts[i].gameObject;
                    // The cast to object compares references, so only the prefab root itself is
                    // skipped. Parts already inactive are skipped too, so ReleasePrefabLights
                    // never activates something that was off to begin with.
                    if ((object)part == (object)entry.Prefab || !part.activeSelf) continue;
                    if (Cloud(part.name) || (effect && Shards(part.name)))
                    {
                        part.SetActive(false);
                        Parked.Add(part);
                    }
                }
                _parts.Clear();
            }

            // Starting at -1, the first pass always logs, even with zero parts; after that only a
            // change in the count is logged.
            if (Parked.Count != _parkedSaid)
            {
                _parkedSaid = Parked.Count;
                GalroBexPlugin.Note("Reduce VFX+: sparks, debris, smoke and gas cloud switched off in the effects: " + Parked.Count + " parts.");
            }
        }

        // The smoke of the cigarette cosmetics: on the catalogue's prefabs and on every
        // worn clone of them (found by the clone's name).
        private static void NoCigSmoke()
        {
            CosmeticsManager p = CosmeticsManager.Instance;
            if (p == null || p.cigs == null) return;
            HashSet<string> prefabs = new HashSet<string>();
            foreach (GameObject prefab in p.cigs)
            {
                if (prefab == null) continue;
                // A worn clone is matched by the exact name Unity gives an instantiated copy.
                prefabs.Add(prefab.name + "(Clone)");
                HideSmoke(prefab);
            }
            foreach (HatPosition joint in UnityEngine.Object.FindObjectsOfType<HatPosition>(true))
            {
                if (joint != null && prefabs.Contains(joint.gameObject.name)) HideSmoke(joint.gameObject);
            }
        }

        // The smoke trail of every item that has one.
        private static void NoGunSmoke()
        {
            foreach (MonoBehaviour instance in Found.Of(typeof(ItemBehaviour)))
            {
                ItemBehaviour item = (ItemBehaviour)instance;
                if (item != null && item.smokeTrail != null) HideSmoke(item.smokeTrail.gameObject);
            }
        }

        private static string NameOf(ParticleSystem ps)
        {
            Transform t = ps.transform;
            MeleeWeapon weapon = t.GetComponentInParent<MeleeWeapon>(true);
            string owner = weapon == null ? t.root.name : weapon.name;
            // "(Clone)" is stripped so that instantiated copies share the key of the object they
            // came from.
            return owner.Replace("(Clone)", "").Trim() + "/" + ps.name;
        }

        // A blade's looping trail particles: searched from the blade up to two parents
        // higher until some are found, never into the player's own rig; cached per blade.
        private static ParticleSystem[] TrailsOf(MeleeWeapon blade)
        {
            int id = blade.GetInstanceID();
            if (BladeTrails.TryGetValue(id, out ParticleSystem[] ready)) return ready;
            List<ParticleSystem> found = new List<ParticleSystem>();
            Transform cut = blade.transform;
            // Level 0 is the blade itself, then up to two parents. The search stops at the first
            // level that yields trails, and at any parent that is the player's rig, so the
            // player's other particles are never thinned.
            for (int lift = 0; lift < 3 && cut != null && found.Count == 0; lift++, cut = cut.parent)
            {
                if (lift > 0 && (cut.GetComponent<FirstPersonController>() != null
                                 || cut.GetComponent<PlayerHealth>() != null
                                 || cut.name.StartsWith("PlayerIK", StringComparison.Ordinal))) break;
                foreach (ParticleSystem ps in cut.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    if (ps.trails.enabled && main.loop && main.playOnAwake) found.Add(ps);
                }
            }
            // An empty result is cached too, so a blade without trails is not searched again until
            // the cache is cleared.
            return BladeTrails[id] = found.ToArray();
        }

        // The trail's width remembered once, then set to zero.
        private static void Thin(ParticleSystem ps)
        {
            if (ps == null) return;
            ParticleSystem.TrailModule module = ps.trails;
            if (!OwnWidth.ContainsKey(ps))
            {
                string key = NameOf(ps);
                float live = module.widthOverTrailMultiplier;
                if (live > 0f && !WidthByName.ContainsKey(key)) WidthByName[key] = live;
                // The width recorded by name wins over the live one, so a clone first met at zero
                // still gets a real width back. Example: a trail seen at 0.4 records its key; a
                // clone of it later met at 0 is restored to 0.4. With no record and a zero width,
                // 1 is used.
                OwnWidth[ps] = WidthByName.TryGetValue(key, out float named) ? named
                    : (live > 0f ? live : 1f);
            }
            module.widthOverTrailMultiplier = 0f;
        }

        private static void RestoreBlades()
        {
            foreach (var kv in OwnWidth)
            {
                if (kv.Key == null) continue;
                ParticleSystem.TrailModule m = kv.Key.trails;
                m.widthOverTrailMultiplier = kv.Value;
            }
            OwnWidth.Clear();
            // Swinging is emptied too, so SwingClock doesn't thin a trail that was just restored.
            Swinging.Clear();
            // Keyed by instance id: a new trail may reuse an id the cache still points at.
            BladeTrails.Clear();
        }

        // Every blade's trail thinned.
        private static void NoBladeTrail()
        {
            foreach (MonoBehaviour instance in Found.Of(typeof(MeleeWeapon)))
            {
                MeleeWeapon blade = (MeleeWeapon)instance;
                if (blade == null) continue;
                foreach (ParticleSystem ps in TrailsOf(blade)) Thin(ps);
            }
        }

        // One blade's trail back at its own width for SwingShown seconds.
        private static void Show(MeleeWeapon blade)
        {
            if (blade == null) return;
            foreach (ParticleSystem trail in TrailsOf(blade))
            {
                if (trail == null) continue;
                // A trail met for the first time here, such as on a blade spawned after the last
                // Apply, is thinned first so that its own width is recorded.
                if (!OwnWidth.TryGetValue(trail, out float width))
                {
                    Thin(trail);
                    width = OwnWidth[trail];
                }
                ParticleSystem.TrailModule module = trail.trails;
                // A swing that is still running only gets its time extended.
                if (!Swinging.ContainsKey(trail)) module.widthOverTrailMultiplier = width;
                Swinging[trail] = Time.time + SwingShown;
            }
        }

        private static AccessTools.FieldRef<MeleeWeapon, float> _fireTimer;

        // A swing is a Fire call after which the fire timer, empty before, has started.
        private static void SwingPrefix(MeleeWeapon __instance, out float __state)
        {
            // Without the accessor or the instance the state is 1, so the postfix's "was empty"
            // test fails and nothing is shown.
            __state = __instance == null || _fireTimer == null ? 1f : _fireTimer(__instance);
        }

        private static void SwingPostfix(MeleeWeapon __instance, float __state)
        {
            // A swing is counted only when the timer went from zero or below to above zero during
            // this Fire call; a Fire that doesn't start the timer shows nothing.
            try { if (__state <= 0f && _fireTimer(__instance) > 0f) Show(__instance); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "SwingPostfix"); }
        }

        private static void SwungPostfix(MeleeWeapon __instance)
        {
            try { Show(__instance); } catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "SwungPostfix"); }
        }

        // The smoke of an object, wherever it sits in it: the particle and trail renderers
        // are switched off, the object itself stays.
        private static void HideSmoke(GameObject cig)
        {
            foreach (ParticleSystemRenderer r in cig.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // Only renderers that were on are hidden and recorded, so restoring leaves the
                // ones that were off as they were.
                if (r.enabled) { r.enabled = false; Hidden.Add(r); }
            }
            foreach (TrailRenderer r in cig.GetComponentsInChildren<TrailRenderer>(true))
            {
                if (r.enabled) { r.enabled = false; Hidden.Add(r); }
            }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original, so the observers' or the weapon's
        /// spawn of the effect doesn't happen; the weapon itself stays as it is.
        /// </summary>
        private static bool Skip() { return false; }

        // The words in a prefab field's name that make it an effect.
        private static readonly string[] EffectWords =
        {
            "fx", "vfx", "flash", "explosion", "impact", "particle", "spark", "smoke",
        };

        private static bool IsEffect(string field)
        {
            foreach (string word in EffectWords)
            {
                // An ordinal, case-sensitive substring test on the field name.
                if (field.Contains(word)) return true;
            }
            return false;
        }

        // ---- post-processing --------------------------------------------------

        private static void Volume(PostProcessVolume v)
        {
            if (v == null) return;
            // The volume's own copy of the profile if it has one, else the shared one.
            PostProcessProfile profile = v.HasInstantiatedProfile() ? v.profile : v.sharedProfile;
            if (profile == null) return;
            foreach (PostProcessEffectSettings effect in profile.settings)
            {
                // Effects that are already off are never recorded, and one already switched is not
                // recorded again, where it would now read false.
                if (effect == null || !effect.enabled.value || Switched.ContainsKey(effect)) continue;
                // The exact type is looked up, so a subclass of a listed effect is not matched.
                if (Array.IndexOf(Filters, effect.GetType()) < 0) continue;
                Switched[effect] = true;
                effect.enabled.value = false;
            }
        }

        private static void Layer(PostProcessLayer l)
        {
            if (l == null || l.antialiasingMode == PostProcessLayer.Antialiasing.None) return;
            // A layer recorded once keeps its first mode; recording it again would store None.
            if (AaModes.ContainsKey(l)) return;
            AaModes[l] = l.antialiasingMode;
            l.antialiasingMode = PostProcessLayer.Antialiasing.None;
        }

        // Each player is met when its script wakes: remembered, and its volume and
        // camera handled at once if the toggle is on.
        private static void PlayerPostfix(FirstPersonController __instance)
        {
            try
            {
                // Destroyed players are pruned on every wake so the list holds only live ones.
                if (__instance == null) return;
                Players.RemoveAll(p => p == null);
                Players.Add(__instance);
                if (!On()) return;
                Volume(__instance.volume);
                if (__instance.playerCamera != null)
                {
                    Layer(__instance.playerCamera.GetComponent<PostProcessLayer>());
                }
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "PlayerPostfix"); }
        }

        // After a kill's shock wave every player's saturation is back to neutral.
        private static void KillPostfix()
        {
            try
            {
                foreach (FirstPersonController player in Players)
                {
                    if (player == null || player.colorGrading == null) continue;
                    // Zero is the neutral saturation, so the colour left by the shock wave is
                    // undone.
                    player.colorGrading.saturation.value = 0f;
                }
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "KillPostfix"); }
        }

        // ---- light ------------------------------------------------------------

        // The light on the same object is switched off and remembered.
        private static void DarkPostfix(Component __instance)
        {
            try
            {
                if (__instance == null) return;
                int id = __instance.GetInstanceID();
                // The light found per component is cached by instance id; the cache is cleared on
                // each Apply and after each scene load, since ids of destroyed objects may be met
                // again.
                if (!FadeLights.TryGetValue(id, out Light light)) FadeLights[id] = light = __instance.GetComponent<Light>();
                if (light != null && light.enabled)
                {
                    light.enabled = false;
                    Darkened.Add(light);
                }
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "DarkPostfix"); }
        }

        private static readonly Dictionary<int, Light> FadeLights = new Dictionary<int, Light>();

        private static readonly List<WFX_LightFlicker> NotFlickering = new List<WFX_LightFlicker>();

        // The flicker does not start: its light goes off, and the flicker is remembered so
        // that its own Start puts it back when the toggle goes off.
        private static bool FlickerPrefix(Component __instance)
        {
            // The light is handled as for a fading light, and returning false skips the flicker's
            // Start.
            DarkPostfix(__instance);
            if (__instance is WFX_LightFlicker flicker) NotFlickering.Add(flicker);
            return false;
        }

        // ---- FireLight ----------------------------------------------------------
        // A burning FireLight is held at intensity 1 and still in place instead of
        // flickering and moving.
        private static AccessTools.FieldRef<global::UnityStandardAssets.Effects.FireLight, Light> _fireLight;
        private static AccessTools.FieldRef<global::UnityStandardAssets.Effects.FireLight, bool> _burning;

        private static bool FirePrefix(global::UnityStandardAssets.Effects.FireLight __instance)
        {
            try
            {
                Light light = _fireLight(__instance);
                // Update is skipped in every case, so a FireLight that is not burning keeps
                // whatever light it had.
                if (light == null || !_burning(__instance)) return false;
                // Written only when different, to avoid a write every frame.
                if (light.intensity != 1f) light.intensity = 1f;
                if (__instance.transform.localPosition != Vector3.up)
                    __instance.transform.localPosition = Vector3.up;
                return false;
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "FirePrefix"); }
            return false;
        }
    }
}
