using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace GalroBex
{
    // Cheaper rendering.  Post-processing is switched off by one hook on every layer, except on
    // the main menu's own cameras.  Animators are left to cull, particles and light rays are turned
    // off - our own and the weapons' are left alone.
    internal static class Perf
    {
        internal static void Install()
        {
            GameHook.Add(typeof(PostProcessLayer), "OnPreCull", null, typeof(Perf),
                "PreCull", null, NoPost);
            GalroBexPlugin.OnChange(GalroBexPlugin.NoPostProcessing, Small);
            GalroBexPlugin.OnChange(GalroBexPlugin.ReduceEffects,
                delegate { if (On()) Scan(); else Restore(); });
            Scenes.Loaded += delegate(Scene scene, LoadSceneMode mode)
            {
                // These caches are keyed by instance id, which belongs to the old scene's objects,
                // so they are emptied.
                RayMaterial.Clear();
                Checked.Clear();
                Owned.Clear();
                // Destroyed objects are dropped, but living ones stay listed so Restore can still
                // reach them.
                LayersOff.RemoveWhere(delegate(PostProcessLayer x) { return x == null; });
                Culled.RemoveWhere(delegate(Animator x) { return x == null; });
                ParticlesOff.RemoveWhere(delegate(ParticleSystemRenderer x) { return x == null; });
                RaysOff.RemoveWhere(delegate(Renderer x) { return x == null; });
                Scenes.PruneGone(GunCams);
                if (On() && !Scenes.IsMenu(scene) && scene.name != "MovedObjectsHolder")
                    Host.Run(Scans());
            };
            Host.Run(Keep());
            // The once-a-second loop is started again on each recreated host.
            Host.Recreated += delegate { Host.Run(Keep()); };
        }

        // asked every pass, over every animator and every particle in the scene - the cache saves
        // the GetComponentInParent walk after the first time
        private static bool Mine(Component c)
        {
            // The answer is fixed at first ask. An object reparented later keeps its cached result
            // until the next scene load.
            int id = c.GetInstanceID();
            bool mine;
            if (Owned.TryGetValue(id, out mine)) return mine;
            mine = c.GetComponentInParent<FirstPersonController>() != null
                || c.GetComponentInParent<ItemBehaviour>() != null
                || c.GetComponentInParent<FPArms>() != null
                || c.GetComponentInParent<Weapon>() != null
                || c.GetComponentInParent<PlayerHealth>() != null;
            Owned[id] = mine;
            return mine;
        }

        /// <summary>
        /// Harmony prefix. Returning false skips the layer's own OnPreCull. On the main menu only
        /// cameras that Keeper counts as world cameras lose post-processing. Every layer turned off
        /// is recorded so that Small can enable it again.
        /// </summary>
        private static bool PreCull(PostProcessLayer __instance)
        {
            if (Scenes.InMainMenu())
            {
                Camera cam = __instance.GetComponent<Camera>();
                if (cam == null || !UltimateTweaks.Keeper.WorldCamera(cam)) return true;
            }
            __instance.enabled = false;
            LayersOff.Add(__instance);
            return false;
        }

        private static readonly HashSet<PostProcessLayer> LayersOff = new HashSet<PostProcessLayer>();

        internal static void QualityChanged()
        {
            // A _lod of zero or more means the lowered bias is in force. The bias just set by the
            // quality change becomes the value to restore, and 0.3 is applied again. For example,
            // a quality change to 2 stores 2, the bias goes back to 0.3, and switching off later
            // restores 2.
            if (_lod >= 0)
            {
                _lod = QualitySettings.lodBias;
                GalroBexPlugin.Safe(SmallNow);
            }
        }

        // One pass once the world has settled, and a second a few seconds later catches objects
        // spawned since.
        private static IEnumerator Scans()
        {
            yield return null;
            // The scan waits for WarmUp to settle, for at most 5 seconds of real time.
            float until = Time.realtimeSinceStartup + 5f;
            while (!WarmUp.Settled && Time.realtimeSinceStartup < until) yield return null;
            GalroBexPlugin.Safe(Scan);
            yield return new WaitForSecondsRealtime(3f);
            GalroBexPlugin.Safe(Scan);
        }

        private static void Scan()
        {
            if (!On() || Scenes.InMainMenu()) return;
            foreach (Animator a in UnityEngine.Object.FindObjectsOfType<Animator>())
                if (a.cullingMode == AnimatorCullingMode.AlwaysAnimate && !Mine(a))
                {
                    // Only animators that were AlwaysAnimate are changed, so Restore can safely
                    // put back AlwaysAnimate.
                    a.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                    Culled.Add(a);
                }
            // effects kept by ShotEffects stay on
            foreach (ParticleSystemRenderer p in UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>())
                if (p.enabled && !Mine(p) && !ShotEffects.IsKept(p.transform.root.gameObject))
                {
                    p.enabled = false;
                    ParticlesOff.Add(p);
                }
            // Transparent renderers whose material, shader or own name reads like a light ray; the
            // answer for a material is cached.  Our own are skipped.
            foreach (MeshRenderer m in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
                if (m.enabled)
                {
                    Material mat = m.sharedMaterial;
                    // Renderers below queue 2900, without a material, or belonging to the player
                    // are passed over.
                    if (mat == null || mat.renderQueue < 2900 || Mine(m)) continue;
                    int id = mat.GetInstanceID();
                    bool ray;
                    if (!RayMaterial.TryGetValue(id, out ray))
                        RayMaterial[id] = ray = RayWords.IsMatch(mat.name)
                            || (mat.shader != null && RayWords.IsMatch(mat.shader.name));
                    // The material's answer is cached, but the renderer's own name is tested on
                    // every pass.
                    if (ray || RayWords.IsMatch(m.name))
                    {
                        m.enabled = false;
                        RaysOff.Add(m);
                    }
                }
        }

        private static readonly HashSet<Animator> Culled = new HashSet<Animator>();
        private static readonly HashSet<ParticleSystemRenderer> ParticlesOff = new HashSet<ParticleSystemRenderer>();
        private static readonly HashSet<Renderer> RaysOff = new HashSet<Renderer>();

        // names that mark god rays, light shafts, beams and volumetric cones
        private static readonly Regex RayWords = new Regex(
            @"god ?rays?|light ?rays?|light ?shafts?|sun ?shafts?|sun ?beams?|light ?beams?|volumetric|shaft|lightcone|light ?cone",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Dictionary<int, bool> RayMaterial = new Dictionary<int, bool>();

        private static IEnumerator Keep()
        {
            // the settings are applied again once a second
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(1f);
            while (true) { GalroBexPlugin.Safe(SmallNow); yield return wait; }
        }

        // Declared once - handing GalroBexPlugin.Safe a fresh delegate every second would be an
        // allocation per second for nothing
        private static readonly Action SmallNow = Small;

        /// <summary>
        /// -1 means no original bias is held.
        /// </summary>
        private static float _lod = -1f;

        private static void Small()
        {
            if (On() && !Scenes.InMainMenu())
            {
                if (QualitySettings.lodBias != 0.3f)
                {
                    // Only the first lowering saves the bias. Later passes find 0.3 already set
                    // and leave the saved value alone.
                    if (_lod < 0f) _lod = QualitySettings.lodBias;
                    QualitySettings.lodBias = 0.3f;
                }
                // GetAllCameras fills the array it is given.  Only cameras not seen before are
                // checked.
                if (_cams.Length < Camera.allCamerasCount) _cams = new Camera[Camera.allCamerasCount * 2];
                for (int n = Camera.GetAllCameras(_cams), i = 0; i < n; i++)
                {
                    Camera c = _cams[i];
                    // The slot is cleared so the buffer holds no camera reference between passes.
                    _cams[i] = null;
                    // Each camera is looked at once until Checked is cleared on scene load or when
                    // the setting goes off.
                    if (c == null || !Checked.Add(c.GetInstanceID())) continue;
                    if (c.name != "WeaponCam" || c.renderingPath == RenderingPath.Forward
                        || GunCams.ContainsKey(c)) continue;
                    GunCams[c] = c.renderingPath;
                    c.renderingPath = RenderingPath.Forward;
                }
            }
            else
            {
                if (_lod >= 0)
                {
                    QualitySettings.lodBias = _lod;
                    _lod = -1f;
                }
                foreach (KeyValuePair<Camera, RenderingPath> kv in GunCams)
                    if (kv.Key != null) kv.Key.renderingPath = kv.Value;
                GunCams.Clear();
                // Cleared so cameras are examined again the next time the setting is switched on.
                Checked.Clear();
            }
            // This runs in both branches, so post-processing returns even while ReduceEffects
            // stays on.
            if (!NoPost() && LayersOff.Count > 0)
            {
                // post-processing is wanted again, so the layers turned off are enabled again
                foreach (PostProcessLayer l in LayersOff)
                    if (l != null) l.enabled = true;
                LayersOff.Clear();
            }
        }

        private static void Restore()
        {
            foreach (Animator a in Culled) if (a != null) a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            Culled.Clear();
            foreach (ParticleSystemRenderer p in ParticlesOff) if (p != null) p.enabled = true;
            ParticlesOff.Clear();
            foreach (Renderer r in RaysOff) if (r != null) r.enabled = true;
            RaysOff.Clear();
            // Here On() is false, so Small puts back the LOD bias and the weapon cameras'
            // rendering paths.
            Small();
        }

        // weapon cameras switched to forward rendering, with the path each is given back when the
        // setting is switched off
        private static readonly Dictionary<Camera, RenderingPath> GunCams = new Dictionary<Camera, RenderingPath>();
        private static readonly HashSet<int> Checked = new HashSet<int>();
        private static readonly Dictionary<int, bool> Owned = new Dictionary<int, bool>();
        private static bool On() { return GalroBexPlugin.ReduceEffects.Value; }
        private static bool NoPost() { return GalroBexPlugin.NoPostProcessing.Value; }
        // the buffer for GetAllCameras grows with the camera count
        private static Camera[] _cams = new Camera[8];
    }
}
