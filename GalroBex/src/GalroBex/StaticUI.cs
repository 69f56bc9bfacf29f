/*
 * Strips UI animation from the game and puts it back when the option is turned off, and separately
 * holds references to long decoded audio clips across maps within a size budget. Install binds
 * private game fields and registers Harmony-style hooks, each tied to the On gate, that skip or
 * replace the game's animated Update and tween methods. Still walks loaded objects and zeroes
 * fades, caret blinks, particles, loops and scales, first recording each original value. Restore
 * writes those values back and clears the records. The OnChange callback switches between the two,
 * and main menu loads re-run Still. New UI tweens are queued and forced to their end state just
 * before canvases render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using DG.Tweening;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace GalroBex
{
    internal static class StaticUI
    {
        /// <summary>
        /// Reads the config entry on every call, so hooks and Apply always see the current setting.
        /// </summary>
        private static readonly Func<bool> On = () => GalroBexPlugin.ReduceUIAnimations.Value;

        /// <summary>
        /// Accessors into private game fields, bound once in Install by field name; Install must
        /// run before any hook fires, or these are still null.
        /// </summary>
        private static AccessTools.FieldRef<HUD, TMP_Text> _hudText;
        private static AccessTools.FieldRef<HUD, PauseManager> _hudPause;
        private static AccessTools.FieldRef<HUD, bool> _ammoRight;
        private static AccessTools.FieldRef<HUD, bool> _ammoLeft;

        private static AccessTools.FieldRef<HealthTween, TMP_Text> _healthText;
        private static AccessTools.FieldRef<HealthTween, Color> _firstColor;
        private static AccessTools.FieldRef<HealthTween, Color> _lastColor;
        /// <summary>
        /// Last health percent written to the text; int.MinValue never matches a real percent, so
        /// it forces the next write.
        /// </summary>
        private static int _healthShown = int.MinValue;
        /// <summary>
        /// Instance ID of the HealthTween that wrote _healthShown, so one instance's cache cannot
        /// suppress another's text.
        /// </summary>
        private static int _healthShownBy;

        private static AccessTools.FieldRef<HUDTween, Transform> _hudUp;
        private static AccessTools.FieldRef<HUDTween, Transform> _hudDown;
        private static AccessTools.FieldRef<HUDTween, bool> _slidIn;
        private static AccessTools.FieldRef<HUDTween, ClientInstance> _client;

        private static AccessTools.FieldRef<ButtonSizeTween, Vector3> _restScale;
        private static AccessTools.FieldRef<ButtonSizeTween, bool> _scaleTextOnly;
        private static AccessTools.FieldRef<ButtonSizeTween, bool> _scaleParent;
        private static AccessTools.FieldRef<ButtonSizeTween, TextMeshProUGUI> _scaledText;
        private static AccessTools.FieldRef<ModelButtonTween, Vector3> _modelRest;

        private static AccessTools.FieldRef<ScaleTweenLoop, bool> _loopOnStart;
        private static AccessTools.FieldRef<AlphaYoyo, TextMeshProUGUI> _yoyoText;
        private static AccessTools.FieldRef<AlphaYoyo, Color> _yoyoColor;
        private static MethodInfo _loopStart;

        private static AccessTools.FieldRef<AboubiPreviewLobby, bool> _runningIn;

        /// <summary>
        /// Original values saved before zeroing, keyed by the object changed, so Restore can write
        /// them back.
        /// </summary>
        private static readonly Dictionary<Selectable, float> Fades = new Dictionary<Selectable, float>();
        private static readonly Dictionary<Toggle, Toggle.ToggleTransition> ToggleFades = new Dictionary<Toggle, Toggle.ToggleTransition>();
        private static readonly Dictionary<Selectable, float> ListFades = new Dictionary<Selectable, float>();
        private static readonly Dictionary<TMP_InputField, float> Carets = new Dictionary<TMP_InputField, float>();
        /// <summary>
        /// For each stopped particle system, whether emission was enabled and whether it was
        /// playing.
        /// </summary>
        private static readonly Dictionary<ParticleSystem, ParticleState> Particles = new Dictionary<ParticleSystem, ParticleState>();

        private struct ParticleState
        {
            public bool Emission;
            public bool Playing;
        }

        /// <summary>
        /// Loops whose Start was skipped or whose tween was killed while they had loopOnStart set;
        /// Restore calls Start on these again.
        /// </summary>
        private static readonly HashSet<ScaleTweenLoop> StoppedLoops = new HashSet<ScaleTweenLoop>();

        private struct NewTween
        {
            public Tween Tween;
            public object Target;
        }

        /// <summary>
        /// Tweens created since the last canvas pass, each with the target it was created for.
        /// </summary>
        private static readonly List<NewTween> NewTweens = new List<NewTween>();
        /// <summary>
        /// True while FinishTweens is subscribed to Canvas.preWillRenderCanvases, so a batch
        /// subscribes only once.
        /// </summary>
        private static bool _finishing;

        internal static void Install()
        {
            // The quoted strings must match the game's private field names exactly.
            _hudText = AccessTools.FieldRefAccess<HUD, TMP_Text>("text");
            _hudPause = AccessTools.FieldRefAccess<HUD, PauseManager>("pauseManager");
            _ammoRight = AccessTools.FieldRefAccess<HUD, bool>("ammoRight");
            _ammoLeft = AccessTools.FieldRefAccess<HUD, bool>("ammoLeft");

            _healthText = AccessTools.FieldRefAccess<HealthTween, TMP_Text>("text");
            _firstColor = AccessTools.FieldRefAccess<HealthTween, Color>("firstColor");
            _lastColor = AccessTools.FieldRefAccess<HealthTween, Color>("lastColor");

            _hudUp = AccessTools.FieldRefAccess<HUDTween, Transform>("hudUp");
            _hudDown = AccessTools.FieldRefAccess<HUDTween, Transform>("hudDown");
            _slidIn = AccessTools.FieldRefAccess<HUDTween, bool>("trigger");
            _client = AccessTools.FieldRefAccess<HUDTween, ClientInstance>("clientScript");

            _restScale = AccessTools.FieldRefAccess<ButtonSizeTween, Vector3>("initScale");
            _scaleTextOnly = AccessTools.FieldRefAccess<ButtonSizeTween, bool>("scaleTextOnly");
            _scaleParent = AccessTools.FieldRefAccess<ButtonSizeTween, bool>("parentScale");
            _scaledText = AccessTools.FieldRefAccess<ButtonSizeTween, TextMeshProUGUI>("textChild");
            _modelRest = AccessTools.FieldRefAccess<ModelButtonTween, Vector3>("initialPosition");

            _loopOnStart = AccessTools.FieldRefAccess<ScaleTweenLoop, bool>("loopOnStart");
            _yoyoText = AccessTools.FieldRefAccess<AlphaYoyo, TextMeshProUGUI>("text");
            _yoyoColor = AccessTools.FieldRefAccess<AlphaYoyo, Color>("initialColor");

            _runningIn = AccessTools.FieldRefAccess<AboubiPreviewLobby, bool>("isRunning");
            // Kept as MethodInfo because Start is private, and Restore invokes it directly to
            // restart a loop.
            _loopStart = GalroBexPlugin.Target(typeof(ScaleTweenLoop), "Start");

            Type self = typeof(StaticUI);
            // Prefix hooks replace the game method when they return false; postfix hooks run after
            // it. Each is passed On as its gate.
            GameHook.Add(typeof(HUD), "Update", null, self, "AmmoPrefix", null, On);
            GameHook.Add(typeof(HealthTween), "Update", null, self, "HeartbeatPrefix", null, On);
            GameHook.Add(typeof(HealthTween), "ChangeState", null, self, "HealthChangePrefix", null, On);
            GameHook.Add(typeof(HUDTween), "Update", null, self, "SlideInPrefix", null, On);
            GameHook.Add(typeof(HUDTween), "MoveUp", null, self, "MoveUpPrefix", null, On);

            // Whatever hover or selection state triggers, the postfix snaps the scale straight
            // back to rest.
            string[] downs = { "OnPointerEnter", "OnPointerExit", "OnSelect", "OnDeselect" };
            for (int i = 0; i < downs.Length; i++)
                GameHook.Add(typeof(ButtonSizeTween), downs[i], null, self, null, "StayPostfix", On);

            string[] models = { "Hover", "Leave", "Press", "Release" };
            for (int i = 0; i < models.Length; i++)
                GameHook.Add(typeof(ModelButtonTween), models[i], null, self, "Skip", null, On);

            GameHook.Add(typeof(ScaleTweenLoop), "Start", null, self, "LoopStartPrefix", null, On);
            GameHook.Add(typeof(ScaleTweenLoop), "TempTween", null, self, "Skip", null, On);
            GameHook.Add(typeof(AlphaYoyo), "Update", null, self, "Skip", null, On);

            GameHook.Add(typeof(AboubiPreview), "Update", null, self, "Skip", null, On);
            GameHook.Add(typeof(AboubiPreviewLobby), "Update", null, self, null, "LobbyPostfix", On);

            GameHook.Add(typeof(MenuAnimation), "Update", null, self, "Skip", null, On);
            GameHook.Add(typeof(Rotate), "Update", null, self, "SkipInMenu", null, On);

            // After these state changes, any tweens they started on the transform are jumped to
            // their end.
            string[] finishes = { "ChangeState", "SetEnabled", "SetDisabled" };
            for (int i = 0; i < finishes.Length; i++)
                GameHook.Add(typeof(MenuHUDTween), finishes[i], null, self, null, "FinishPostfix", On);
            string[] pickups = { "ChangeState", "ChooseState" };
            for (int i = 0; i < pickups.Length; i++)
                GameHook.Add(typeof(MoveUIObject), pickups[i], null, self, null, "FinishPostfix", On);

            // Catches selectables enabled after Still has run, so late-opened menus are also
            // stilled.
            GameHook.Add(typeof(Selectable), "OnEnable", null, self, null, "SelectableEnablePostfix", On);

            Type tween = typeof(ShortcutExtensions);
            // Each overload is named by its parameter types, since the extension methods share
            // names across overloads.
            GameHook.Add(tween, "DOMove", new Type[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(bool) }, self, null, "TweenPostfix", On);
            GameHook.Add(tween, "DOLocalMove", new Type[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(bool) }, self, null, "TweenPostfix", On);
            GameHook.Add(tween, "DOScale", new Type[] { typeof(Transform), typeof(Vector3), typeof(float) }, self, null, "TweenPostfix", On);
            GameHook.Add(tween, "DOScale", new Type[] { typeof(Transform), typeof(float), typeof(float) }, self, null, "TweenPostfix", On);
            GameHook.Add(tween, "DOPunchScale", new Type[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(int), typeof(float) }, self, null, "TweenPostfix", On);
            GameHook.Add(typeof(DOTweenModuleUI), "DOColor", new Type[] { typeof(Image), typeof(Color), typeof(float) }, self, null, "ImageTweenPostfix", On);

            // Apply runs whenever the setting changes.
            GalroBexPlugin.OnChange(GalroBexPlugin.ReduceUIAnimations, Apply);
            Scenes.Loaded += OnSceneLoaded;
        }

        private static void Apply()
        {
            // Turning on stills what is loaded now; turning off writes back every saved value.
            if (On()) { Still(); return; }
            Restore();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Drops entries for destroyed objects on every load, even when the option is off, so
            // the dictionaries don't fill with dead keys.
            PruneGone();
            // Only the main menu scene gets a full Still; selectables in other scenes are still
            // handled as they are enabled.
            if (!On() || scene.name != "MainMenu") return;
            try { Still(); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "OnSceneLoaded", 2800); }
        }

        /// <summary>
        /// Uses the Scenes menu check, which can cover more than the scene named MainMenu that
        /// InMainMenuScene tests for.
        /// </summary>
        private static bool InMenu(Component c)
        {
            return c != null && Scenes.IsMenu(c.gameObject.scene);
        }

        private static bool InMainMenuScene(Component c)
        {
            return c != null && c.gameObject.scene.name == "MainMenu";
        }

        private static void PruneGone()
        {
            Scenes.PruneGone(Fades);
            Scenes.PruneGone(ToggleFades);
            Scenes.PruneGone(ListFades);
            Scenes.PruneGone(Carets);
            Scenes.PruneGone(Particles);
        }

        private static void Still()
        {
            // Prunes first so saved values for destroyed objects are not looked at again. Unity's
            // overloaded null check makes destroyed loops compare equal to null.
            PruneGone();
            StoppedLoops.RemoveWhere(delegate(ScaleTweenLoop loop) { return loop == null; });

            List<UnityEngine.Object> selectables = Scenes.FindAll(typeof(Selectable));
            for (int i = 0; i < selectables.Count; i++)
            {
                Selectable s = (Selectable)selectables[i];
                if (!InMenu(s)) continue;
                StillSelectable(s);
            }
            // Particles and renderer materials are limited to the MainMenu scene itself, while
            // selectables and graphics use the broader menu check.
            List<UnityEngine.Object> systems = Scenes.FindAll(typeof(ParticleSystem));
            for (int i = 0; i < systems.Count; i++)
            {
                ParticleSystem ps = (ParticleSystem)systems[i];
                if (!InMainMenuScene(ps)) continue;
                StillParticles(ps);
            }
            List<UnityEngine.Object> renderers = Scenes.FindAll(typeof(Renderer));
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer r = (Renderer)renderers[i];
                if (r is ParticleSystemRenderer || !InMainMenuScene(r)) continue;
                Material[] mats = r.sharedMaterials;
                for (int j = 0; j < mats.Length; j++) Stills.Freeze(mats[j], Stills.Menu);
            }
            List<UnityEngine.Object> graphics = Scenes.FindAll(typeof(Graphic));
            for (int i = 0; i < graphics.Count; i++)
            {
                Graphic g = (Graphic)graphics[i];
                // Text meshes are left out here, so only non-text UI graphics get their materials
                // frozen.
                if (g is TMP_Text || g is TMP_SubMeshUI || !InMenu(g)) continue;
                Stills.Freeze(g.material, Stills.Menu);
            }
            // The sky is stilled through World; buttons and loops follow below.
            World.StillSky();
            List<UnityEngine.Object> cards = Scenes.FindAll(typeof(ButtonSizeTween));
            for (int i = 0; i < cards.Count; i++)
            {
                ButtonSizeTween b = (ButtonSizeTween)cards[i];
                // Inactive buttons are skipped; their hover postfix snaps them when it runs.
                if (b.isActiveAndEnabled) Stay(b);
            }
            List<UnityEngine.Object> buttons = Scenes.FindAll(typeof(ModelButtonTween));
            for (int i = 0; i < buttons.Count; i++)
            {
                ModelButtonTween b = (ModelButtonTween)buttons[i];
                Vector3 rest = _modelRest(b);
                // A zero rest position is taken as not yet recorded, and the button is left where
                // it is.
                if (rest == Vector3.zero) continue;
                b.transform.DOKill();
                b.transform.localPosition = rest;
            }
            List<UnityEngine.Object> loops = Scenes.FindAll(typeof(ScaleTweenLoop));
            for (int i = 0; i < loops.Count; i++)
            {
                ScaleTweenLoop loop = (ScaleTweenLoop)loops[i];
                Transform t = loop.transform;
                if (!DOTween.IsTweening(t)) continue;
                // Rewinding before the kill puts the scale back to where the loop started; a
                // killed tween could no longer be rewound.
                t.DORewind();
                t.DOKill();
                // Only loops that start themselves need a restart later; the others start when the
                // game asks.
                if (_loopOnStart(loop)) StoppedLoops.Add(loop);
            }
            List<UnityEngine.Object> yoyos = Scenes.FindAll(typeof(AlphaYoyo));
            for (int i = 0; i < yoyos.Count; i++)
            {
                AlphaYoyo y = (AlphaYoyo)yoyos[i];
                // AlphaYoyo.Update is skipped, so the text is set once to its stored starting
                // color rather than left mid-fade.
                TextMeshProUGUI t = _yoyoText(y);
                if (t != null) t.color = _yoyoColor(y);
            }
        }

        private static void SelectableEnablePostfix(Selectable __instance)
        {
            try
            {
                if (!InMenu(__instance)) return;
                StillSelectable(__instance);
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "SelectableEnablePostfix", 2874); }
        }

        /// <summary>
        /// Each property is saved only if it is nonzero and not already saved. A second call on an
        /// object already zeroed therefore keeps the first original instead of recording 0.
        /// </summary>
        private static void StillSelectable(Selectable s)
        {
            ColorBlock block = s.colors;
            if (block.fadeDuration > 0f && !Fades.ContainsKey(s))
            {
                Fades[s] = block.fadeDuration;
                block.fadeDuration = 0f;
                s.colors = block;
            }
            Toggle t = s as Toggle;
            if (t != null && t.toggleTransition != Toggle.ToggleTransition.None && !ToggleFades.ContainsKey(t))
            {
                ToggleFades[t] = t.toggleTransition;
                t.toggleTransition = Toggle.ToggleTransition.None;
            }
            Dropdown d = s as Dropdown;
            // Dropdown and TMP_Dropdown share ListFades under their Selectable key, and Restore
            // tells them apart by casting.
            if (d != null && d.alphaFadeSpeed > 0f && !ListFades.ContainsKey(s))
            {
                ListFades[s] = d.alphaFadeSpeed;
                d.alphaFadeSpeed = 0f;
            }
            TMP_Dropdown dd = s as TMP_Dropdown;
            if (dd != null && dd.alphaFadeSpeed > 0f && !ListFades.ContainsKey(s))
            {
                ListFades[s] = dd.alphaFadeSpeed;
                dd.alphaFadeSpeed = 0f;
            }
            TMP_InputField i = s as TMP_InputField;
            if (i != null && i.caretBlinkRate > 0f && !Carets.ContainsKey(i))
            {
                Carets[i] = i.caretBlinkRate;
                i.caretBlinkRate = 0f;
            }
        }

        private static void StillParticles(ParticleSystem ps)
        {
            // A system already stilled keeps its first saved state; storing again would record the
            // stopped state.
            if (Particles.ContainsKey(ps)) return;
            ParticleSystem.EmissionModule emission = ps.emission;
            Particles[ps] = new ParticleState { Emission = emission.enabled, Playing = ps.isPlaying };
            emission.enabled = false;
            // StopEmittingAndClear also removes particles already alive; false leaves child
            // systems to be found and stilled on their own.
            ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private static void Restore()
        {
            foreach (KeyValuePair<Selectable, float> pair in Fades)
            {
                // Unity's null check skips objects destroyed since they were saved.
                if (pair.Key == null) continue;
                ColorBlock block = pair.Key.colors;
                block.fadeDuration = pair.Value;
                pair.Key.colors = block;
            }
            Fades.Clear();
            foreach (KeyValuePair<Toggle, Toggle.ToggleTransition> pair in ToggleFades)
                if (pair.Key != null) pair.Key.toggleTransition = pair.Value;
            ToggleFades.Clear();
            foreach (KeyValuePair<Selectable, float> pair in ListFades)
            {
                Dropdown d = pair.Key as Dropdown;
                if (d != null) d.alphaFadeSpeed = pair.Value;
                TMP_Dropdown dd = pair.Key as TMP_Dropdown;
                if (dd != null) dd.alphaFadeSpeed = pair.Value;
            }
            ListFades.Clear();
            foreach (KeyValuePair<TMP_InputField, float> pair in Carets)
                if (pair.Key != null) pair.Key.caretBlinkRate = pair.Value;
            Carets.Clear();
            foreach (KeyValuePair<ParticleSystem, ParticleState> pair in Particles)
            {
                ParticleSystem ps = pair.Key;
                if (ps == null) continue;
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = pair.Value.Emission;
                // A system is only restarted if it was playing when stilled; emission alone is
                // restored for the rest.
                if (pair.Value.Playing) ps.Play(false);
            }
            Particles.Clear();
            // This pairs with the Stills.Freeze calls in Still, which pass the same owner.
            Stills.Release(Stills.Menu);
            // Only active loops with no running tween are restarted, so a loop the game has
            // already restarted is not doubled.
            foreach (ScaleTweenLoop loop in StoppedLoops)
            {
                if (loop == null || !loop.isActiveAndEnabled) continue;
                if (DOTween.IsTweening(loop.transform)) continue;
                // Calls the private Start, which rebuilds the loop tween now that LoopStartPrefix
                // lets it through.
                _loopStart.Invoke(loop, null);
            }
            StoppedLoops.Clear();
        }

        /// <summary>
        /// As a prefix, always returning false skips the original method every time.
        /// </summary>
        private static bool Skip() { return false; }
        /// <summary>
        /// Rotate still runs outside the main menu; in it the rotation is skipped.
        /// </summary>
        private static bool SkipInMenu() { return !Scenes.InMainMenu(); }

        private static void StayPostfix(ButtonSizeTween __instance)
        {
            try { Stay(__instance); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "StayPostfix", 2967); }
        }

        /// <summary>
        /// Chooses the transform this ButtonSizeTween scales: the text child when scaleTextOnly is
        /// set, otherwise the parent or itself depending on parentScale.
        /// </summary>
        private static void Stay(ButtonSizeTween b)
        {
            Transform t;
            if (_scaleTextOnly(b))
            {
                TextMeshProUGUI text = _scaledText(b);
                t = text != null ? text.transform : null;
            }
            else
            {
                t = _scaleParent(b) ? b.transform.parent : b.transform;
            }
            Vector3 rest = _restScale(b);
            // A zero rest scale is taken as not yet recorded. A transform already at zero scale is
            // left alone, so a hidden element is not made visible.
            if (t == null || rest == Vector3.zero || t.localScale == Vector3.zero) return;
            t.DOKill();
            t.localScale = rest;
        }

        /// <summary>
        /// Runs after the lobby preview's Update. While it is not running, it points the model
        /// along the negative world z axis every frame.
        /// </summary>
        private static void LobbyPostfix(AboubiPreviewLobby __instance)
        {
            if (_runningIn(__instance)) return;
            __instance.transform.forward = -Vector3.forward;
        }

        private static bool LoopStartPrefix(ScaleTweenLoop __instance)
        {
            // Records the loop before skipping Start so Restore can start it later.
            if (_loopOnStart(__instance)) StoppedLoops.Add(__instance);
            return false;
        }

        private static void FinishPostfix(MonoBehaviour __instance)
        {
            // Applies to both MenuHUDTween and MoveUIObject, through their shared MonoBehaviour
            // base.
            try { __instance.transform.DOComplete(); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "FinishPostfix", 3003); }
        }

        /// <summary>
        /// The target parameter binds to the extension method's first argument by name; __result is
        /// the tween it returned.
        /// </summary>
        private static void TweenPostfix(Transform target, object __result)
        {
            try
            {
                // Only UI transforms are finished early; world objects and hitmarkers keep their
                // tweens.
                if (target is RectTransform && !Hitmarkers.IsHitmarker(target)) Queue(__result as Tween, target);
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "TweenPostfix", 3013); }
        }

        private static void ImageTweenPostfix(Image target, object __result)
        {
            try { Queue(__result as Tween, target); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "ImageTweenPostfix", 3019); }
        }

        /// <summary>
        /// Completing a tween inside the postfix would act before the caller's chained calls, such
        /// as SetLoops or OnComplete, run. Queuing defers it to the next canvas pass, after those
        /// calls.
        /// </summary>
        private static void Queue(Tween tween, object target)
        {
            if (tween == null) return;
            NewTweens.Add(new NewTween { Tween = tween, Target = target });
            // One subscription covers the whole batch; later tweens in the same frame just join
            // the list.
            if (_finishing) return;
            Canvas.preWillRenderCanvases += FinishTweens;
            _finishing = true;
        }

        private static void FinishTweens()
        {
            try
            {
                // At most 1000 tweens are handled in one pass, and the finally block clears the
                // list regardless, so any beyond that are dropped from the queue.
                for (int i = 0; i < NewTweens.Count && i < 1000; i++)
                {
                    Tween t = NewTweens[i].Tween;
                    // Skips tweens already killed or completed, and any whose target changed since
                    // queuing.
                    if (!t.IsActive() || t.target != NewTweens[i].Target) continue;
                    // A loop count of -1 means infinite, so there is no end to jump to. The tween
                    // is rewound to its start and killed, while finite tweens complete with their
                    // callbacks.
                    if (t.Loops() == -1) { t.Rewind(); t.Kill(); }
                    else t.Complete(true);
                }
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "FinishTweens", 3060); }
            finally
            {
                NewTweens.Clear();
                // Unsubscribes after each batch, so the handler runs only when something was
                // queued.
                Canvas.preWillRenderCanvases -= FinishTweens;
                _finishing = false;
            }
        }

        private static bool AmmoPrefix(HUD __instance)
        {
            try
            {
                bool right = _ammoRight(__instance);
                bool left = _ammoLeft(__instance);
                // Returning true lets the game's own Update run when neither gun's ammo is shown.
                if (!right && !left) return true;
                PauseManager pause = _hudPause(__instance);
                TMP_Text text = _hudText(__instance);
                if (pause == null || text == null) return true;
                // The right gun wins when both flags are set; the text is only assigned when it
                // differs, so it is not marked dirty each frame.
                string shown = right ? pause.rightGunAmmo.text : pause.leftGunAmmo.text;
                if (text.text != shown) text.text = shown;
                return false;
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "AmmoPrefix", 3086); return true; }
        }

        private static bool HeartbeatPrefix(HealthTween __instance)
        {
            try
            {
                TMP_Text text = _healthText(__instance);
                if (text == null) return true;
                // Health is taken out of 4 and rounded up: health 3 gives ceil(75) = 75, and
                // health 1 gives 25.
                int percent = (int)Mathf.Ceil(__instance.health / 4f * 100f);
                int id = __instance.GetInstanceID();
                if (percent != _healthShown || id != _healthShownBy)
                {
                    text.text = percent.ToString(CultureInfo.InvariantCulture);
                    _healthShown = percent;
                    _healthShownBy = id;
                }
                // Skipping Update drops the heartbeat animation; only the number is kept current.
                return false;
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "HeartbeatPrefix", 3110); return true; }
        }

        private static bool HealthChangePrefix(HealthTween __instance)
        {
            try
            {
                TMP_Text text = _healthText(__instance);
                if (text == null) return true;
                // Kills any running scale tween and sets the scale to 1, so the icon does not
                // pulse on damage.
                __instance.transform.DOKill();
                __instance.transform.localScale = Vector3.one;
                // Interpolates from firstColor toward lastColor by 1 - health/4: full health 4
                // gives t = 0 (firstColor), and health 1 gives t = 0.75.
                Color color = Color.Lerp(_firstColor(__instance), _lastColor(__instance), 1f - __instance.health / 4f);
                text.color = color;
                // The glow is set on the shared font material, so every text using that material
                // takes this color.
                text.fontSharedMaterial.SetColor(ShaderUtilities.ID_GlowColor, color);
                text.outlineColor = color;
                // Clears the cache so the next HeartbeatPrefix rewrites the number even if the
                // percent is unchanged.
                _healthShown = int.MinValue;
                return false;
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "HealthChangePrefix", 3133); return true; }
        }

        private static bool SlideInPrefix(HUDTween __instance)
        {
            try
            {
                ClientInstance client = _client(__instance);
                if (client != null && client.nonSteamworksTransport) Snap(__instance);
                // The first time the round start screen shows, the trigger is set so this slide-in
                // runs once, and both HUD parts snap in place.
                if (!_slidIn(__instance) && PauseManager.Instance != null && PauseManager.Instance.onStartRoundScreen)
                {
                    _slidIn(__instance) = true;
                    Snap(__instance);
                }
                // The game's Update is always skipped here, so the HUD never slides.
                return false;
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "SlideInPrefix", 3154); return true; }
        }

        private static bool MoveUpPrefix(HUDTween __instance)
        {
            try { Snap(__instance); return false; }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "MoveUpPrefix", 3168); return true; }
        }

        /// <summary>
        /// A local position of zero is the resting place for both HUD parts.
        /// </summary>
        private static void Snap(HUDTween tween)
        {
            SnapPart(_hudUp(tween));
            SnapPart(_hudDown(tween));
        }

        private static void SnapPart(Transform t)
        {
            // A part already at zero is left alone, so tweens on it are not killed needlessly.
            if (t == null || t.localPosition == Vector3.zero) return;
            t.DOKill();
            t.localPosition = Vector3.zero;
        }
    }

    /// <summary>
    /// Holds references to long decoded audio clips across map loads, keeping at most about Budget
    /// megabytes and dropping those unused for the most maps first.
    /// </summary>
    internal static class KeptSounds
    {
        /// <summary>
        /// Size cap in megabytes, measured as computed for One.Mb.
        /// </summary>
        private const float Budget = 256f;
        /// <summary>
        /// Clips shorter than this many seconds are never kept.
        /// </summary>
        private const float MinSeconds = 30f;

        private sealed class One
        {
            public AudioClip Clip;
            public float Mb;
            /// <summary>
            /// Value of _map the last time a live AudioSource held this clip.
            /// </summary>
            public int LastMap;
        }

        private static readonly Dictionary<int, One> Kept = new Dictionary<int, One>();
        private static readonly List<int> Gone = new List<int>();
        /// <summary>
        /// Counts calls to Keep; each call is taken as one map.
        /// </summary>
        private static int _map;

        internal static void Keep()
        {
            // Advances the map count, then drops entries whose clips have been destroyed.
            _map++;
            Gone.Clear();
            foreach (KeyValuePair<int, One> pair in Kept)
                if (pair.Value.Clip == null) Gone.Add(pair.Key);
            for (int i = 0; i < Gone.Count; i++) Kept.Remove(Gone[i]);
            AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                // Only clips loaded fully decoded into memory, actually loaded, and at least
                // MinSeconds long are tracked.
                if (clip == null || clip.loadType != AudioClipLoadType.DecompressOnLoad ||
                    clip.loadState != AudioDataLoadState.Loaded || clip.length < MinSeconds) continue;
                int id = clip.GetInstanceID();
                // Size assumes 2 bytes per sample per channel: 60 s of stereo at 44100 Hz is
                // 2,646,000 × 2 × 2 bytes, about 10.1 MB. New entries start at _map - 1, so they
                // count as unused unless a source plays them this map.
                if (!Kept.ContainsKey(id)) Kept[id] = new One { Clip = clip,
                    Mb = (float)clip.samples * clip.channels * 2f / 1048576f, LastMap = _map - 1 };
            }
            // Any clip currently assigned to a live AudioSource is marked as used in this map.
            AudioSource[] sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            for (int i = 0; i < sources.Length; i++)
            {
                AudioClip clip = sources[i] != null ? sources[i].clip : null;
                One one;
                if (clip != null && Kept.TryGetValue(clip.GetInstanceID(), out one)) one.LastMap = _map;
            }
            float total = 0f;
            foreach (KeyValuePair<int, One> pair in Kept) total += pair.Value.Mb;
            // Removes the entry with the smallest LastMap, the first one seen on ties, until the
            // total fits the budget.
            while (total > Budget && Kept.Count > 0)
            {
                int oldest = 0;
                int oldestMap = int.MaxValue;
                foreach (KeyValuePair<int, One> pair in Kept)
                    if (pair.Value.LastMap < oldestMap) { oldestMap = pair.Value.LastMap; oldest = pair.Key; }
                // Stops when the oldest entry was used this map, so clips in current use are never
                // dropped even if the total stays over budget.
                if (oldestMap >= _map) break;
                total -= Kept[oldest].Mb;
                Kept.Remove(oldest);
            }
        }
    }
}
