/*
 * Sets up the plugin. It binds every setting, carrying values over from orphaned entries that
 * BepInEx left in the config file. It then installs each feature one at a time, so a feature that
 * throws turns only itself off. Awake holds back file writes while binding, drops the orphaned
 * entries and saves once, then creates the shared Harmony instance before any Install call. Start
 * may patch another plugin's HUD binder so hitmarkers are prepared there too. ColorSetting wraps a
 * colour entry and tracks whether it still equals its default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UltimateTweaks;

namespace GalroBex
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("kestrel.straftat.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class GalroBexPlugin : BaseUnityPlugin
    {
        public const string Guid = "brarafen.straftat.galrobex";
        public const string Name = "GalroBex";
        public const string Version = "1.5.7";

        /// <summary>
        /// Set in Awake before anything else runs, so the helpers below can log from then on.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Detail;
        internal static Harmony Harmony;

        internal static void Note(string s)
        {
            // Before Awake binds Detail it is null, so nothing is written; afterwards, only when
            // Detailed Log is on.
            if (Detail != null && Detail.Value) Log.LogInfo(s);
        }

        // ---- config ----------------------------------------------------
        internal static ConfigEntry<bool> HideHitmarkers, HeadPopLikeBody;
        internal static ConfigEntry<float> HitmarkerGap, HitmarkerLength, HitmarkerWidth, HitmarkerPop;
        internal enum LineEnds { Default, Squared, Rounded, Spiked }
        internal static ConfigEntry<LineEnds> HitmarkerEnds;
        internal static ColorSetting BodyshotColor, HeadshotColor, BulletTrailColor;
        internal static ConfigEntry<bool> NoViewmodelClimb, NoBulletCasings;
        internal static ConfigEntry<bool> HideMyTrails, HideOthersTrails;
        internal static ConfigEntry<float> TrailWidth, TrailOpacity;
        internal static ConfigEntry<bool> HideFps, HidePing, HideNearMissVignette;
        internal static ColorSetting MinimalHudColor, WeaponHighlightColor, PromptColor;
        internal static ConfigEntry<bool> HidePickupPrompts, HideInteractionPrompts, HideKeyPrompt;
        internal static ConfigEntry<float> PromptX, PromptY, PromptScale;
        internal enum SlideTimerStyle { Off, Text, Bar }
        internal static ConfigEntry<SlideTimerStyle> SlideTimer;
        internal static ConfigEntry<bool> ReduceUIAnimations;
        internal static ConfigEntry<bool> MuteVoice, MuteText, MuteTaunts, AutoGg;
        internal static ConfigEntry<string> GgMessage;
        internal static ConfigEntry<bool> DisableRain, StaticTextures, WarmUpEffects, ReduceEffects, FewerEffects,
            NoPostProcessing, UltimateTweaksOn;
        /// <summary>
        /// Unscaled time at which the pending Reduce VFX+ change may be applied; each new change
        /// pushes it later.
        /// </summary>
        private static float _fewerAt;
        /// <summary>
        /// True while a FewerLater coroutine is waiting, so repeated changes start at most one.
        /// </summary>
        private static bool _fewerWaiting;
        internal static ConfigEntry<int> LowerTextures;
        internal static ConfigEntry<bool> Anisotropic;
        internal static ConfigEntry<bool> HideDefaultPlaylists;
        internal static ConfigEntry<string> JoinMessage;

        // The separate effects settings follow the main one.
        private static void FromPerformance()
        {
            // Copies the main flag into the four separate entries, assigning only where they
            // differ, so entries already matching are not set again.
            bool f = FewerEffects.Value;
            if (DisableRain.Value != f) DisableRain.Value = f;
            if (StaticTextures.Value != f) StaticTextures.Value = f;
            if (WarmUpEffects.Value != f) WarmUpEffects.Value = f;
            if (ReduceEffects.Value != f) ReduceEffects.Value = f;
        }

        // Applies the main setting once it has stopped changing for a moment.
        private static System.Collections.IEnumerator FewerLater()
        {
            while (Time.unscaledTime < _fewerAt) yield return null;
            // Cleared before applying, so a change made while FromPerformance runs starts a new
            // wait instead of being dropped.
            _fewerWaiting = false;
            try { FromPerformance(); } catch (System.Exception e) { LogErrorOnce(e); }
        }

        // ---- lifecycle -------------------------------------------------
        void Awake()
        {
            Log = Logger;
            Detail = Config.Bind("Internal", "Detailed Log", false, "Writes what each tweak did to the log (for measuring). Off: only problems are written.");
            // Hides the plugin's object and keeps it out of scene saving.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            // Held off while binding, because BindSettings assigns many values and each would
            // otherwise rewrite the file; one Save follows instead.
            Config.SaveOnConfigSet = false;
            bool bound = false;
            try { BindSettings(); bound = true; }
            catch (System.Exception e) { Log.LogError("Settings: " + e); }
            if (bound)                          // never write the file over something that isn't there yet
            {
                // ForgetOld runs before Save, so the saved file no longer holds the orphaned
                // entries whose values were just carried over.
                try { ForgetOld(); Config.Save(); }
                catch (System.Exception e) { Log.LogWarning("Couldn't write the settings file (read-only or in use?): " + e.Message); }
            }
            // From here each change a player makes is written straight away.
            Config.SaveOnConfigSet = true;

            // Created before the Install calls below, using the plugin's id.
            Harmony = new Harmony(Guid);
            // Each feature goes through Install, so one whose game method is absent logs a warning
            // and the rest still install.
            Install("effect prefabs", EffectPrefabs.Install);
            Install("hitmarkers", Hitmarkers.Install);
            Install("neck hitmarkers", NeckHits.Install);
            Install("log spam", QuietLog.Install);
            Install("bullet trails", BulletTrails.Install);
            Install("viewmodel climb", ViewmodelClimb.Install);
            Install("bullet casings", BulletCasings.Install);
            Install("FPS/ping", Stats.Install);
            Install("HUD and prompt colors", TextColors.Install);
            Install("key prompt", KeyPrompt.Install);
            Install("slide cooldown timer", SlideClock.Install);
            Install("weapon highlight", WeaponHighlight.Install);
            Install("loose items", LooseItems.Install);
            Install("mute", Mute.Install);
            Install("auto gg", GgLine.Install);
            Install("near miss vignette", NearMiss.Install);
            Install("idle camera effect", IdleCameraEffect.Install);
            Install("reduce UI animations", StaticUI.Install);
            Install("rain and static textures", World.Install);
            Install("playlists", Playlists.Install);
            Install("join message", JoinLine.Install);
            Install("warm up effects", WarmUp.Install);
            Install("reuse effects", ShotEffects.Install);
            Install("reduce effects", Effects.Install);
            Install("quality settings", Quality.Install);
            Install("performance", Perf.Install);
            Install("Ultimate Tweaks", () => UltimateTweaks.TweaksPlugin.Create(gameObject, UltimateTweaksOn, Logger));
            // Runs after every feature has installed; any hooks it reports as missing are listed
            // in one warning.
            GameHook.RefreshAll();
            if (GameHook.Missing.Count > 0) Log.LogWarning("Not in this game version, skipped: " + string.Join(", ", GameHook.Missing.ToArray()));
        }

        /// <summary>
        /// The check for the other plugin is made here rather than in Awake, so the plugin list is
        /// filled by the time it runs.
        /// </summary>
        void Start()
        {
            // With STREPLAY installed, our hitmarkers are prepared whenever its replay HUD binds.
            if (!Chainloader.PluginInfos.ContainsKey("1nf.streplay")) return;
            try
            {
                // If the type or its Bind method isn't found, the throw sends control to the
                // catch, which logs that the game's own hitmarkers stay in replays.
                MethodInfo bind = AccessTools.Method(AccessTools.TypeByName("Streplay.HudReplay"), "Bind")
                                  ?? throw new Exception("its replay HUD is not built as expected");
                // A prefix, so Hitmarkers.Prepare runs before every call of Bind.
                Harmony.Patch(bind, prefix: new HarmonyMethod(typeof(GalroBexPlugin), nameof(ReplayBound)));
                Log.LogInfo("STREPLAY replays show these hitmarkers.");
            }
            catch (Exception e) { Log.LogWarning("STREPLAY replays show the game's hitmarkers: " + e.Message); }
        }

        /// <summary>
        /// Errors are caught here so a failure in Prepare can't stop the patched Bind from running.
        /// </summary>
        static void ReplayBound() { try { Hitmarkers.Prepare(); } catch (System.Exception e) { LogErrorOnce(e); } }

        private void BindSettings()
        {
            // Trail entries are bound before the orphaned keys are read, so Carry and the old flag
            // below can overwrite the defaults.
            HideMyTrails = Config.Bind("Bullet Trails", "Hide My Trails", false, "Hides the trails of your own shots.");
            HideOthersTrails = Config.Bind("Bullet Trails", "Hide Other Players Trails", false, "Hides the trails of other players' shots.");
            BulletTrailColor = new ColorSetting(Config, "Bullet Trails", "Trail Color", new Color32(255, 255, 255, 255),
                "White keeps each gun's own.");
            TrailWidth = Config.Bind("Bullet Trails", "Trail Width", 1f, new ConfigDescription("Thickness. 1 is the game's.", new AcceptableValueRange<float>(0.2f, 3f)));
            TrailOpacity = Config.Bind("Bullet Trails", "Trail Opacity", 1f, new ConfigDescription("How solid. 1 is the game's, lower is fainter.", new AcceptableValueRange<float>(0.1f, 1f)));
            // An orphaned true for the single hide-all key turns both new hide settings on.
            if (IsTrue(Old("Viewmodel", "No Bullet Trails")))
            {
                HideMyTrails.Value = true;
                HideOthersTrails.Value = true;
            }
            Carry(BulletTrailColor.Entry, "Viewmodel", "Bullet Trail Color");

            HideHitmarkers = Config.Bind("HUD", "Hide Hitmarkers", false, "No hitmarkers.");
            // Read before the Bind with the same section and key, because Bind takes the orphaned
            // value over and removes it from OrphanedEntries.
            string shape = Old("HUD", "Hitmarker Shape");
            HitmarkerEnds = Config.Bind("HUD", "Hitmarker Shape", LineEnds.Default, "Line ends. Default is the game's own.");
            // "SpikedInward" is not a LineEnds name, so Bind would keep Default; the text is
            // mapped to Spiked by hand.
            if (shape != null && shape.Trim() == "SpikedInward") HitmarkerEnds.Value = LineEnds.Spiked; // from v1.4.0
            // A stored number outside the enum still parses, so values with no named member fall
            // back to Default.
            if (!Enum.IsDefined(typeof(LineEnds), HitmarkerEnds.Value)) HitmarkerEnds.Value = LineEnds.Default;
            // Read before Bind for the same reason as the shape.
            string length = Old("HUD", "Hitmarker Length");
            HitmarkerLength = Config.Bind("HUD", "Hitmarker Length", 1f, new ConfigDescription("Line length. 1 is the game's.", new AcceptableValueRange<float>(0.1f, 3f)));
            // An old length below 0.1 hid them.
            if (length != null && float.TryParse(length, NumberStyles.Float, CultureInfo.InvariantCulture, out float l) && l < 0.1f)
            { HideHitmarkers.Value = true; HitmarkerLength.Value = 1f; }
            HitmarkerWidth = Config.Bind("HUD", "Hitmarker Width", 1f, new ConfigDescription("Line thickness. 1 is the game's.", new AcceptableValueRange<float>(0.2f, 3f)));
            HitmarkerGap = Config.Bind("HUD", "Hitmarker Gap", 1f, new ConfigDescription("Gap in the middle. 1 is the game's.", new AcceptableValueRange<float>(0f, 3f)));
            string size = Old("HUD", "Hitmarker Scale"); // from v1.5.6
            // A single size becomes both length and width, each clamped to its own range: 5 gives
            // 3 and 3, 0.15 gives length 0.15 and width 0.2, and 0 hides them.
            if (size != null && float.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out float s) && !float.IsNaN(s) && !float.IsInfinity(s))
            {
                if (s <= 0.001f) HideHitmarkers.Value = true;
                else { HitmarkerLength.Value = Mathf.Clamp(s, 0.1f, 3f); HitmarkerWidth.Value = Mathf.Clamp(s, 0.2f, 3f); }
            }
            string pop = Old("HUD", "Hitmarker Pop"); // from v1.4.0
            HitmarkerPop = Config.Bind("HUD", "Hitmarker Animation", 1f, new ConfigDescription("How far hitmarkers pop. 1 is the game's. At 0 they stay still and fade out.", new AcceptableValueRange<float>(0f, 1f)));
            // A true Static Hitmarkers takes precedence over any pop value. Otherwise pop 0.03
            // becomes 0, pop 0.07 becomes 0.1, and pop 2 becomes 1.
            if (string.Equals(Old("HUD", "Static Hitmarkers"), "true", StringComparison.OrdinalIgnoreCase)) HitmarkerPop.Value = 0f; // from an older version
            else if (pop != null && float.TryParse(pop, NumberStyles.Float, CultureInfo.InvariantCulture, out float p) && !float.IsNaN(p))
                HitmarkerPop.Value = p < 0.05f ? 0f : Mathf.Clamp(p, 0.1f, 1f);
            HeadPopLikeBody = Config.Bind("HUD", "Same Headshot Animation", false, "Headshots animate like bodyshots (a smaller pop).");
            // A second key can also set this entry later in BindSettings; when both are present
            // that later one wins.
            Carry(HeadPopLikeBody, "HUD", "Small Headshot Pop");
            BodyshotColor = new ColorSetting(Config, "HUD", "Hitmarker Bodyshot Color", new Color32(255, 255, 255, 255), "Bodyshot hitmarkers, on every gun.");
            HeadshotColor = new ColorSetting(Config, "HUD", "Hitmarker Headshot Color", new Color32(255, 0, 0, 255), "Headshot hitmarkers, on every gun.");
            MinimalHudColor = new ColorSetting(Config, "HUD", "Minimal HUD Color", new Color32(255, 255, 255, 255), "Minimal HUD, speedometer and slide cooldown timer.");
            HideFps = Config.Bind("HUD", "Hide FPS", false, "Hides the FPS counter.");
            HidePing = Config.Bind("HUD", "Hide Ping", false, "Hides the ping counter.");
            HideNearMissVignette = Config.Bind("HUD", "Hide Near Miss Vignette", false, "Hides the dark edges when shots land near you.");
            SlideTimer = Config.Bind("HUD", "Slide Cooldown Timer", SlideTimerStyle.Off, "Time until you can slide again, under the crosshair: as text or a bar.");
            // Like the shape, an undefined stored number falls back to Off.
            if (!Enum.IsDefined(typeof(SlideTimerStyle), SlideTimer.Value)) SlideTimer.Value = SlideTimerStyle.Off;

            // Interaction prompts
            HidePickupPrompts = Config.Bind("Interaction", "Hide Pickup Prompts", false, "Hides prompts on weapons.");
            HideInteractionPrompts = Config.Bind("Interaction", "Hide Interaction Prompts", false, "Hides prompts on doors and buttons.");
            HideKeyPrompt = Config.Bind("Interaction", "Hide Key Prompt", false, "Hides the key, like [f], after a prompt.");
            PromptColor = new ColorSetting(Config, "Interaction", "Prompt Color", new Color32(255, 141, 0, 255),
                "Prompts on weapons, doors and buttons. The default is the game's.");
            PromptScale = Config.Bind("Interaction", "Prompt Scale", 1f, new ConfigDescription("Prompt size. 1 is the game's.", new AcceptableValueRange<float>(0.5f, 2f)));
            PromptX = Config.Bind("Interaction", "Prompt X Offset", 0f, new ConfigDescription("Moves prompts left or right.", new AcceptableValueRange<float>(-600f, 600f)));
            PromptY = Config.Bind("Interaction", "Prompt Y Offset", 0f, new ConfigDescription("Moves prompts down or up.", new AcceptableValueRange<float>(-400f, 400f)));
            WeaponHighlightColor = new ColorSetting(Config, "Interaction", "Weapon Highlight Color", new Color32(255, 209, 109, 255),
                "Outline of the weapon you look at. The default is the game's.");

            JoinMessage = Config.Bind("Menus", "Join Message", "",
                "Replaces your 'joined the lobby' line, for everyone in the lobby. {name} is your name. Color, bold, italic, underline and strikethrough tags work. Up to 120 letters, tags not counted. Empty uses the game's.");
            // Copies any orphaned Lobby section value into the Menus entry.
            Carry(JoinMessage, "Lobby", "Join Message"); // from v1.5.0
            HideDefaultPlaylists = Config.Bind("Menus", "Hide Default Playlists", false, "Hides the game's playlists.");
            ReduceUIAnimations = Config.Bind("Menus", "Reduce UI Animations", false, "No animations in the menus and on the HUD.");

            // Mute
            MuteVoice = Config.Bind("Mute", "Voice Chat", false, "You don't hear other players talk.");
            MuteText = Config.Bind("Mute", "Text Chat", false, "Chat messages of other players are not shown. Yours still are.");
            MuteTaunts = Config.Bind("Mute", "Taunts", false, "You don't hear other players taunt. Yours you still hear.");
            AutoGg = Config.Bind("Menus", "Auto GG", false, "Says your GG message in the chat when a match ends.");
            GgMessage = Config.Bind("Menus", "GG Message", "gg", "What Auto GG says.");

            NoViewmodelClimb = Config.Bind("Viewmodel", "No Viewmodel Climb", false, "Your gun stays in place while spraying.");
            NoBulletCasings = Config.Bind("Viewmodel", "No Bullet Casings", false, "No casings or their sound.");
            FewerEffects = Config.Bind("World", "Reduce VFX+", false, "More FPS. No shadows, rain, light rays, anti-aliasing, screen effects (color grading stays) or kill grey-out. Fewer lights and particles, still water, simpler far models, no stutter on your first hit.");
            NoPostProcessing = Config.Bind("World", "No Post-Processing", false, "More FPS. Every screen effect is off (color grading, bloom, ambient occlusion, vignette, anti-aliasing), the menus' blur too, rendering is plainer, and a soft light takes the place of the brightness they gave. The game's brightness slider does nothing then.");
            UltimateTweaksOn = Config.Bind("World", "Ultimate Tweaks", true, "More FPS and fewer stutters: about 30 fixes to the game's own code (garbage, needless work every frame, the voice key freeze, code compiled at start, fewer worker threads). Nothing you see, hear or send changes.");

            // From 1.5.5 on, effects tweaks are one thing on this:
            if (IsTrue(Old("World", "Reduce Effects")) || IsTrue(Old("World", "Performance Mode"))
                || IsTrue(Old("World", "Fewer Effects")) || IsTrue(Old("World", "Reuse Effects")))
                FewerEffects.Value = true;
            // The separate effects settings are kept in a file of their own in the cache.
            var inside = new ConfigFile(System.IO.Path.Combine(Paths.CachePath, Guid + ".inside.cfg"), false) { SaveOnConfigSet = false };
            DisableRain = inside.Bind("World", "Disable Rain", false, "");
            StaticTextures = inside.Bind("World", "Static Textures", false, "");
            WarmUpEffects = inside.Bind("World", "Warm Up Effects", false, "");
            ReduceEffects = inside.Bind("World", "Reduce Effects", false, "");
            // Syncs the four entries with the combined setting at once, before any feature
            // installs and reads them.
            FromPerformance();
            // Clearing the flag lets the next change start a fresh wait rather than relying on a
            // coroutine that was already started.
            Host.Recreated += () => _fewerWaiting = false;
            // Waits until the setting stops changing, then applies it once.
            FewerEffects.SettingChanged += (_, _) =>
            {
                // Debounce: changes at 1.0 s and 1.2 s leave _fewerAt at 1.5 s, and one coroutine
                // applies them once then. Unscaled time keeps the wait running when the time scale
                // is zero.
                _fewerAt = Time.unscaledTime + 0.3f;
                if (!_fewerWaiting) { _fewerWaiting = true; Host.Run(FewerLater()); }
            };
            // An integer level from 0 to 3, clamped by the acceptable range.
            LowerTextures = Config.Bind("World", "Lower Textures", 0, new ConfigDescription("Smaller textures on maps, guns and players. 0 is off, 3 is the smallest.", new AcceptableValueRange<int>(0, 3)));
            Anisotropic = Config.Bind("World", "Anisotropic Filtering", true, "Keeps textures sharp when seen at an angle, such as a floor further away. The game leaves it off.");
            // Comes after the Carry above for the same entry, so this key's value is the one kept
            // if both exist.
            Carry(HeadPopLikeBody, "HUD", "Headshots Pop Like Bodyshots"); // from an older version
            Carry(HideMyTrails, "Viewmodel", "Hide My Bullet Trails");
            Carry(HideOthersTrails, "Viewmodel", "Hide Other Players Bullet Trails");
            Carry(TrailWidth, "Viewmodel", "Bullet Trail Width");
            Carry(TrailOpacity, "Viewmodel", "Bullet Trail Opacity");
        }

        /// <summary>
        /// Trims and ignores case; null, as from a missing key, gives false.
        /// </summary>
        private static bool IsTrue(string v) => string.Equals(v?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

        // Settings were renamed from 1.3.1 to 1.4.0. A file with the old names parses cleanly,
        // so BepInEx would keep them as OrphanedEntries and rewrite them untouched. Read the
        // value out and push it through the new property's own setter.
        private void Carry(ConfigEntryBase now, string section, string key)
        {
            // Nothing happens when no orphaned entry exists under this section and key.
            string old = Old(section, key);
            if (old == null) return;
            // Parses the text as the entry's own type, so the new entry's validation and change
            // event apply as for any other assignment.
            try { now.SetSerializedValue(old); }
            catch (System.Exception e) { LogErrorOnce(e); }
        }

        /// <summary>
        /// The warning carries the exception message, and the feature stays unpatched for the
        /// session.
        /// </summary>
        private static void Install(string feature, Action install)
        {
            try { install(); }
            catch (Exception e) { Log.LogWarning(feature + " is off: it doesn't fit this game version. (" + e.Message + ")"); }
        }

        // Logs an error once for each place it comes from, for a limited number of places.
        internal static void LogErrorOnce(System.Exception e, [System.Runtime.CompilerServices.CallerMemberName] string where = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            // Once more than 64 places are recorded, nothing more is logged, new places included.
            if (ErrorsLogged.Count > 64) return;
            // The key is caller member and line, so a repeating error logs only its first
            // occurrence.
            if (ErrorsLogged.Add(where + ":" + line)) Log.LogError("Error in " + where + " (logged once): " + e);
        }
        /// <summary>
        /// Shared by every caller and never cleared in this class.
        /// </summary>
        static readonly HashSet<string> ErrorsLogged = new HashSet<string>();

        // Run, and log and carry on if that throws. For calls inside a patch,
        // where the throw would stop the game part way through what it does.
        internal static void Safe(System.Action a)
        {
            try { a(); } catch (System.Exception e) { LogErrorOnce(e, a.Method.DeclaringType?.Name + "." + a.Method.Name, 0); }
        }

        // When the setting changes, the game hooks are refreshed and the tweak applied.
        internal static void OnChange(ConfigEntry<bool> setting, Action apply)
        {
            // Hooks are refreshed before apply runs, so the tweak sees the hooks for the new
            // value; an error in apply is logged once and doesn't reach BepInEx.
            setting.SettingChanged += (_, _) =>
            {
                GameHook.RefreshAll();
                try { apply(); } catch (System.Exception e) { LogErrorOnce(e); }
            };
        }

        // The settings from older versions of this mod, which BepInEx moves into OrphanedEntries.
        private static Dictionary<ConfigDefinition, string> _old;
        /// <summary>
        /// OrphanedEntries is read by reflection. If that fails, _old stays null and the next call
        /// tries again; Old then returns null for every key.
        /// </summary>
        private Dictionary<ConfigDefinition, string> Leftovers()
        {
            if (_old == null)
                try
                {
                    // The cached reference is the ConfigFile's own dictionary, so clearing it in
                    // ForgetOld clears the file's orphaned entries.
                    _old = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config, null)
                        as Dictionary<ConfigDefinition, string>;
                }
                catch (Exception e) { Log.LogWarning("Couldn't read the old settings: " + e.Message); }
            return _old;
        }
        internal string Old(string section, string key)
        {
            var dict = Leftovers();
            // Section and key must match the stored definition; an absent key gives null.
            return dict != null && dict.TryGetValue(new ConfigDefinition(section, key), out var v) ? v : null;
        }
        // Once moved to the new entries, the old ones are dropped, so a setting bound once stays.
        private void ForgetOld()
        {
            var dict = Leftovers();
            // With no orphaned entries, nothing is cleared.
            if (dict == null || dict.Count == 0) return;
            dict.Clear(); // BepInEx keeps only those it knows, so the next save rewrites the file without them
        }

        // ---- patch helpers ---------------------------------------------
        internal static MethodInfo Target(Type type, string name)
        {
            // A MissingMethodException here reaches Install's catch, which turns that one feature
            // off.
            var m = AccessTools.Method(type, name);
            if (m == null) throw new MissingMethodException(type.Name, name);
            return m;
        }
        /// <summary>
        /// Wraps the looked-up method for Harmony, so a patch method that is absent throws in the
        /// same way.
        /// </summary>
        internal static HarmonyMethod Patch(Type type, string name) => new HarmonyMethod(Target(type, name));
    }

    // One colour setting, which also tells whether it is still at its default.
    internal sealed class ColorSetting
    {
        /// <summary>
        /// Updated on each change before Changed fires, so handlers always read the new colour.
        /// </summary>
        internal Color Color { get; private set; }
        internal bool IsDefault { get; private set; }
        private readonly ConfigEntry<Color> _entry;
        private readonly Color32 _default;

        internal ColorSetting(ConfigFile config, string section, string key, Color32 defaultValue, string description)
        {
            _default = defaultValue;
            // The default is stored as Color32 for comparison and bound as Color for the entry.
            _entry = config.Bind(section, key, (Color)defaultValue, description);
            Read();
            // Errors from Changed handlers are logged once instead of propagating out of the
            // settings event.
            _entry.SettingChanged += (_, _) => { Read(); try { Changed?.Invoke(); } catch (System.Exception e) { GalroBexPlugin.LogErrorOnce(e); } };
        }

        internal event Action Changed;
        internal ConfigEntryBase Entry => _entry;

        private void Read()
        {
            Color = _entry.Value;
            Color32 c = Color;
            // Compared as 8-bit channels, so float differences smaller than one step still count
            // as the default.
            IsDefault = c.r == _default.r && c.g == _default.g && c.b == _default.b && c.a == _default.a;
        }

        // The same hue, brightness from the game's own value.
        internal Color Like(Color original)
        {
            // f is the brightest channel of the game's colour, but never below 1. With an original
            // of (2, 0.5, 0.5, 0.8) and a red setting of (1, 0, 0, 1), the result is (2, 0, 0,
            // 0.8).
            float f = Mathf.Max(1f, Mathf.Max(original.r, Mathf.Max(original.g, original.b)));
            Color c = Color;
            // Alpha is the setting's alpha times the original's, so the game's fades still apply.
            return new Color(c.r * f, c.g * f, c.b * f, c.a * original.a);
        }
    }
}
