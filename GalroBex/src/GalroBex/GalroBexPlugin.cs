/*
 * Sets up a BepInEx plugin. Awake binds every setting and copies over values left under older key
 * names. It saves the file once, then runs each feature's Install inside a guard, so a feature
 * that throws only logs a warning. GameHook.Add records Harmony patch targets, each with a
 * predicate. GameHook.RefreshAll patches or unpatches each target when its predicate's answer
 * changes, and OnChange reruns it whenever a bool setting changes. ColorSetting caches a color
 * entry and whether it equals its default, then raises Changed. The Reduce VFX+ toggle drives four
 * unlisted settings after a short delay. Callback errors are reported through LogErrorOnce.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

using HarmonyLib;

namespace GalroBex
{
    /// <summary>
    /// The soft dependency makes BepInEx load the named plugin first when it is installed, but this
    /// plugin still loads without it.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("kestrel.straftat.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class GalroBexPlugin : BaseUnityPlugin
    {
        public const string Guid = "brarafen.straftat.galrobex";
        public const string Name = "GalroBex";
        public const string Version = "1.3.9";

        /// <summary>
        /// Set first thing in Awake, and the static helpers below write through it, so they are not
        /// meant to run before Awake.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Detail;
        internal static Harmony Harmony;

        /// <summary>
        /// Keys are "member:line" of the call site. Once more than 64 are stored, LogErrorOnce
        /// drops everything, so at most 65 distinct sites are ever reported.
        /// </summary>
        private static readonly HashSet<string> ErrorsLogged = new HashSet<string>();

        internal static ConfigEntry<bool> StaticHitmarkers;
        internal static ConfigEntry<bool> HideHitmarkers;

        internal static ConfigEntry<bool> HeadPopLikeBody;

        internal static ConfigEntry<float> HitmarkerGap;
        internal static ConfigEntry<float> HitmarkerLength;
        internal static ConfigEntry<float> HitmarkerWidth;
        internal static ConfigEntry<float> HitmarkerPop;
        internal static ConfigEntry<LineEnds> HitmarkerEnds;
        /// <summary>
        /// Values read from the file are checked with Enum.IsDefined in BindSettings, so an unknown
        /// number falls back to Default.
        /// </summary>
        internal enum LineEnds { Default, Squared, Rounded, Spiked }

        internal static ColorSetting BodyshotColor;
        internal static ColorSetting HeadshotColor;
        internal static ColorSetting ShotgunHitmarkerColor;

        internal static ColorSetting BulletTrailColor;

        internal static ConfigEntry<bool> NoViewmodelClimb;
        internal static ConfigEntry<bool> NoBulletCasings;

        internal static ConfigEntry<bool> HideMyTrails;
        internal static ConfigEntry<bool> HideOthersTrails;
        internal static ConfigEntry<float> TrailWidth;
        internal static ConfigEntry<float> TrailOpacity;

        internal static ConfigEntry<bool> HideFps;
        internal static ConfigEntry<bool> HidePing;
        internal static ConfigEntry<bool> HideNearMissVignette;

        internal static ColorSetting MinimalHudColor;
        internal static ColorSetting WeaponHighlightColor;
        internal static ColorSetting PromptColor;

        internal static ConfigEntry<bool> HidePickupPrompts;
        internal static ConfigEntry<bool> HideInteractionPrompts;
        internal static ConfigEntry<bool> HideKeyPrompt;
        internal static ConfigEntry<float> PromptX;
        internal static ConfigEntry<float> PromptY;
        internal static ConfigEntry<float> PromptScale;

        internal static ConfigEntry<SlideTimerStyle> SlideTimer;
        internal enum SlideTimerStyle { Off, Text, Bar }

        internal static ConfigEntry<bool> ReduceUIAnimations;

        internal static ConfigEntry<bool> DisableRain;
        internal static ConfigEntry<bool> StaticTextures;
        internal static ConfigEntry<bool> WarmUpEffects;
        internal static ConfigEntry<bool> ReduceEffects;

        internal static ConfigEntry<bool> FewerEffects;

        // "Reduce VFX+" is applied once it has been left alone for a moment.
        private static float _fewerAt;
        /// <summary>
        /// True while a FewerLater coroutine is pending, so further changes only push _fewerAt
        /// later instead of starting another coroutine.
        /// </summary>
        private static bool _fewerWaiting;

        /// <summary>
        /// Yields one frame at a time until unscaled time reaches _fewerAt, so a paused or slowed
        /// time scale doesn't stretch the wait. For example, toggling at 1.0 s and again at 1.2 s
        /// moves the deadline to 1.5 s, and FromPerformance runs once with the final value.
        /// </summary>
        private static System.Collections.IEnumerator FewerLater()
        {
            while (UnityEngine.Time.unscaledTime < _fewerAt) yield return null;
            // The flag is cleared before applying, so a change made while FromPerformance runs
            // starts a fresh wait rather than being lost.
            _fewerWaiting = false;
            try { FromPerformance(); } catch (Exception e) { LogErrorOnce(e); }
        }

        internal static ConfigEntry<bool> NoPostProcessing;

        internal static ConfigEntry<bool> UltimateTweaksOn;

        internal static ConfigEntry<int> LowerTextures;

        internal static ConfigEntry<bool> HideDefaultPlaylists;

        internal static ConfigEntry<string> JoinMessage;

        /// <summary>
        /// The order matters: logging, then binding with auto-save off, a single save, auto-save
        /// back on, the Harmony instance, every feature install, and finally one patch pass over
        /// all registered hooks.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Log.LogInfo(Name + " " + Version + " loaded. Brarafen was here.");

            // Bound ahead of the other settings so Note works for everything that follows,
            // including the feature installs.
            Detail = Config.Bind("Internal", "Detailed Log", false,
                "Writes what each tweak did to the log (for measuring). " +
                "Off: only problems are written.");

            // HideAndDontSave keeps the plugin's GameObject out of the hierarchy, out of scene
            // saving and out of unused-asset unloading.
            gameObject.hideFlags = UnityEngine.HideFlags.HideAndDontSave;

            // With auto-save off, the many Value assignments during migration don't each rewrite
            // the file; Config.Save below writes it once.
            Config.SaveOnConfigSet = false;

            // If binding throws partway, the file is not saved, so the old keys still on disk stay
            // there for the next start to migrate.
            bool bound = false;
            try { BindSettings(); bound = true; }
            catch (Exception e) { Log.LogError("Settings: " + e); }

            if (bound)
            {
                // The leftovers are cleared before saving so the rewritten file no longer carries
                // the old keys, whose values have already been carried into the new entries.
                try { ForgetOld(); Config.Save(); }
                catch (Exception e) { Log.LogWarning("Couldn't write the settings file (read-only or in use?): " + e.Message); }
            }

            // From here on, every change made to a setting is written to the file straight away.
            Config.SaveOnConfigSet = true;

            // Created before the installs, because they and GameHook patch through this shared
            // instance with the plugin's Guid as its id.
            Harmony = new Harmony(Guid);
            // Each feature goes through Install, so an exception in one, such as a
            // MissingMethodException from Target, turns off only that feature and the rest still
            // install.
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
            Install("mod menu links", MenuLinks.Install);
            // The Ultimate Tweaks plugin receives this plugin's GameObject, its on/off entry and
            // the logger.
            Install("Ultimate Tweaks", () =>
                UltimateTweaks.TweaksPlugin.Create(gameObject, UltimateTweaksOn, base.Logger));

            // One pass after all installs patches every hook whose predicate is already true.
            // Lookups that failed in GameHook.Add were collected in Missing instead.
            GameHook.RefreshAll();

            if (GameHook.Missing.Count > 0)
                Log.LogWarning("Not in this game version, skipped: "
                    + string.Join(", ", GameHook.Missing.ToArray()));
        }

        /// <summary>
        /// Writes only when the Detailed Log entry is bound and on; otherwise it does nothing.
        /// </summary>
        internal static void Note(string s) { if (Detail != null && Detail.Value) Log.LogInfo(s); }

        /// <summary>
        /// Trims and ignores case, so " TRUE " counts as true, while null or any other text counts
        /// as false.
        /// </summary>
        private static bool IsTrue(string v) { return string.Equals(v == null ? null : v.Trim(), "true", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Copies Reduce VFX+ onto the four unlisted World settings, writing only those that differ
        /// from it.
        /// </summary>
        private static void FromPerformance()
        {
            bool on = FewerEffects.Value;
            if (DisableRain.Value != on) DisableRain.Value = on;
            if (StaticTextures.Value != on) StaticTextures.Value = on;
            if (WarmUpEffects.Value != on) WarmUpEffects.Value = on;
            if (ReduceEffects.Value != on) ReduceEffects.Value = on;
        }

        /// <summary>
        /// For several keys the raw old text is read before Bind on the same key, because binding
        /// takes that text out of the leftovers and parses it as the new type. A value like
        /// "SpikedInward" would otherwise be lost.
        /// </summary>
        private void BindSettings()
        {
            HideMyTrails = Config.Bind("Bullet Trails", "Hide My Trails", false,
                "Hides the trails of your own shots.");
            HideOthersTrails = Config.Bind("Bullet Trails", "Hide Other Players Trails", false,
                "Hides the trails of other players' shots.");
            BulletTrailColor = new ColorSetting(Config, "Bullet Trails", "Trail Color",
                new UnityEngine.Color32(255, 255, 255, 255), "White keeps each gun's own.");

            // AcceptableValueRange clamps both values read from the file and values set later into
            // 0.2–3.
            TrailWidth = Config.Bind("Bullet Trails", "Trail Width", 1.0f,
                new ConfigDescription("Thickness. 1 is the game's.",
                    new AcceptableValueRange<float>(0.2f, 3f)));
            TrailOpacity = Config.Bind("Bullet Trails", "Trail Opacity", 1.0f,
                new ConfigDescription("How solid. 1 is the game's, lower is fainter.",
                    new AcceptableValueRange<float>(0.1f, 1f)));

            // The old single switch turned off all trails, so it maps to both of the new ones.
            if (IsTrue(Old("Viewmodel", "No Bullet Trails")))
            {
                HideMyTrails.Value = true;
                HideOthersTrails.Value = true;
            }

            // The color is carried through ColorSetting.Entry; the entry's own SettingChanged then
            // refreshes the cached Color and IsDefault.
            Carry(BulletTrailColor.Entry, "Viewmodel", "Bullet Trail Color");

            HideHitmarkers = Config.Bind("HUD", "Hide Hitmarkers", false, "No hitmarkers.");
            // Captured before Bind because "SpikedInward" is not a LineEnds name and would not
            // survive parsing. It maps to Spiked on the next lines.
            string ends = Old("HUD", "Hitmarker Shape");
            HitmarkerEnds = Config.Bind("HUD", "Hitmarker Shape", LineEnds.Default,
                "Line ends. Default is the game's own.");
            if (ends != null && ends.Trim() == "SpikedInward") HitmarkerEnds.Value = LineEnds.Spiked;
            // A number in the file parses as an enum even when no member has it, so this resets
            // such values to Default.
            if (!Enum.IsDefined(typeof(LineEnds), HitmarkerEnds.Value)) HitmarkerEnds.Value = LineEnds.Default;

            // Hide Hitmarkers used to be done by shrinking the hitmarkers.
            string oldLength = Old("HUD", "Hitmarker Length");
            // The old length was read before this Bind for the same reason as the shape. A value
            // under 0.1, which the new range would clamp away, means the hitmarkers were meant to
            // be hidden.
            HitmarkerLength = Config.Bind("HUD", "Hitmarker Length", 1f,
                new ConfigDescription("Line length. 1 is the game's.",
                    new AcceptableValueRange<float>(0.1f, 3f)));
            float oldMade;
            if (oldLength != null
                && float.TryParse(oldLength, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out oldMade) && oldMade < 0.1f)
            {
                // For example, an old length of 0.05 turns Hide Hitmarkers on and puts the length
                // back to 1.
                HideHitmarkers.Value = true;
                HitmarkerLength.Value = 1f;
            }

            HitmarkerWidth = Config.Bind("HUD", "Hitmarker Width", 1f,
                new ConfigDescription("Line thickness. 1 is the game's.",
                    new AcceptableValueRange<float>(0.2f, 3f)));
            HitmarkerGap = Config.Bind("HUD", "Hitmarker Gap", 1f,
                new ConfigDescription("Gap in the middle. 1 is the game's.",
                    new AcceptableValueRange<float>(0f, 3f)));

            // Hitmarker Scale was one slider for both; read it as length and width.
            string oldScale = Old("HUD", "Hitmarker Scale");
            // The scale is split across both sliders and clamped to each range. An old value of 0
            // hides the hitmarkers, 5 becomes length 3 and width 3, and 0.15 becomes length 0.15
            // and width 0.2.
            float sc;
            if (oldScale != null
                && float.TryParse(oldScale, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out sc)
                && !float.IsNaN(sc) && !float.IsInfinity(sc))
            {
                if (sc <= 0.001f) HideHitmarkers.Value = true;
                else
                {
                    HitmarkerLength.Value = UnityEngine.Mathf.Clamp(sc, 0.1f, 3f);
                    HitmarkerWidth.Value = UnityEngine.Mathf.Clamp(sc, 0.2f, 3f);
                }
            }

            StaticHitmarkers = Config.Bind("HUD", "Static Hitmarkers", false,
                "No animation: hitmarkers stay still and fade out.");
            // The pop is read from its earlier entries.
            string pop = Old("HUD", "Hitmarker Animation") ?? Old("HUD", "Hitmarker Pop");
            HitmarkerPop = Config.Bind("HUD", "Hitmarker Animation", 1f,
                new ConfigDescription("How far hitmarkers pop. 1 is the game's.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            float oldPop;
            if (pop != null
                && float.TryParse(pop, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out oldPop)
                && !float.IsNaN(oldPop))
            {
                // Under 0.05 is treated as "no pop": 0 turns on Static Hitmarkers and resets the
                // pop to 1, while 0.07 is clamped up to 0.1.
                if (oldPop < 0.05f)
                {
                    StaticHitmarkers.Value = true;
                    HitmarkerPop.Value = 1f;
                }
                else HitmarkerPop.Value = UnityEngine.Mathf.Clamp(oldPop, 0.1f, 1f);
            }

            HeadPopLikeBody = Config.Bind("HUD", "Same Headshot Animation", false,
                "Headshots animate like bodyshots (a smaller pop).");
            // This is one of two old keys carried into this entry; the Carry near the end runs
            // later, so its value wins when both exist.
            Carry(HeadPopLikeBody, "HUD", "Small Headshot Pop");

            BodyshotColor = new ColorSetting(Config, "HUD", "Hitmarker Bodyshot Color",
                new UnityEngine.Color32(255, 255, 255, 255), "Bodyshot hitmarkers. The default is the game's.");
            HeadshotColor = new ColorSetting(Config, "HUD", "Hitmarker Headshot Color",
                new UnityEngine.Color32(255, 0, 0, 255), "Headshot hitmarkers. The default is the game's.");
            ShotgunHitmarkerColor = new ColorSetting(Config, "HUD", "Hitmarker Shotgun Color",
                new UnityEngine.Color32(0, 0, 0, 255),
                "The black bodyshot hitmarker of the shotgun and a few other guns. The default is the game's.");

            MinimalHudColor = new ColorSetting(Config, "HUD", "Minimal HUD Color",
                new UnityEngine.Color32(255, 255, 255, 255),
                "Minimal HUD, speedometer and slide cooldown timer.");

            HideFps = Config.Bind("HUD", "Hide FPS", false, "Hides the FPS counter.");
            HidePing = Config.Bind("HUD", "Hide Ping", false, "Hides the ping counter.");
            HideNearMissVignette = Config.Bind("HUD", "Hide Near Miss Vignette", false,
                "Hides the dark edges when shots land near you.");

            SlideTimer = Config.Bind("HUD", "Slide Cooldown Timer", SlideTimerStyle.Off,
                "Time until you can slide again, under the crosshair: as text or a bar.");
            // Resets undefined numeric values from the file, as with the hitmarker shape.
            if (!Enum.IsDefined(typeof(SlideTimerStyle), SlideTimer.Value))
                SlideTimer.Value = SlideTimerStyle.Off;

            HidePickupPrompts = Config.Bind("Interaction", "Hide Pickup Prompts", false,
                "Hides prompts on weapons.");
            HideInteractionPrompts = Config.Bind("Interaction", "Hide Interaction Prompts", false,
                "Hides prompts on doors and buttons.");
            HideKeyPrompt = Config.Bind("Interaction", "Hide Key Prompt", false,
                "Hides the key, like [f], after a prompt.");
            PromptColor = new ColorSetting(Config, "Interaction", "Prompt Color",
                new UnityEngine.Color32(255, 141, 0, 255),
                "Prompts on weapons, doors and buttons. The default is the game's.");
            // Offsets and scale are clamped by their ranges, for example X to −600…600.
            PromptScale = Config.Bind("Interaction", "Prompt Scale", 1.0f,
                new ConfigDescription("Prompt size. 1 is the game's.",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            PromptX = Config.Bind("Interaction", "Prompt X Offset", 0.0f,
                new ConfigDescription("Moves prompts left or right.",
                    new AcceptableValueRange<float>(-600f, 600f)));
            PromptY = Config.Bind("Interaction", "Prompt Y Offset", 0.0f,
                new ConfigDescription("Moves prompts down or up.",
                    new AcceptableValueRange<float>(-400f, 400f)));

            WeaponHighlightColor = new ColorSetting(Config, "Interaction", "Weapon Highlight Color",
                new UnityEngine.Color32(255, 209, 109, 255),
                "Outline of the weapon you look at. The default is the game's.");

            JoinMessage = Config.Bind("Menus", "Join Message", "",
                "Replaces your 'joined the lobby' line, for everyone in the lobby. {name} is your " +
                "name. Color, bold, italic, underline and strikethrough tags work. Up to 120 " +
                "letters, tags not counted. Empty uses the game's.");
            // The message moved from the "Lobby" section to "Menus".
            Carry(JoinMessage, "Lobby", "Join Message");
            HideDefaultPlaylists = Config.Bind("Menus", "Hide Default Playlists", false,
                "Hides the game's playlists.");
            ReduceUIAnimations = Config.Bind("Menus", "Reduce UI Animations", false,
                "No animations in the menus and on the HUD.");

            NoViewmodelClimb = Config.Bind("Viewmodel", "No Viewmodel Climb", false,
                "Your gun stays in place while spraying.");
            NoBulletCasings = Config.Bind("Viewmodel", "No Bullet Casings", false,
                "No casings or their sound.");

            // Changes to this entry reach the four unlisted settings only through the delayed
            // FewerLater run set up below.
            FewerEffects = Config.Bind("World", "Reduce VFX+", false,
                "More FPS. No shadows, rain, light rays, anti-aliasing, screen effects (color grading " +
                "stays) or kill grey-out. Fewer lights and particles, still water, simpler far models, " +
                "no stutter on your first hit.");
            NoPostProcessing = Config.Bind("World", "No Post-Processing", false,
                "More FPS. Every screen effect is off (color grading, bloom, ambient occlusion, " +
                "vignette, anti-aliasing), the menus' blur too, rendering is plainer, and a soft light " +
                "takes the place of the brightness they gave. The game's brightness slider does nothing then.");
            // Passed to the Ultimate Tweaks plugin in Awake, which reads the toggle itself.
            UltimateTweaksOn = Config.Bind("World", "Ultimate Tweaks", true,
                "More FPS and fewer stutters: about 30 fixes to the game's own code (garbage, needless work " +
                "every frame, the voice key freeze, code compiled at start, fewer worker threads). Nothing " +
                "you see, hear or send changes.");

            // "Reduce VFX+" replaced older settings; any of them on turns it on.
            if (IsTrue(Old("World", "Reduce Effects")) || IsTrue(Old("World", "Performance Mode"))
                || IsTrue(Old("World", "Fewer Effects")) || IsTrue(Old("World", "Reuse Effects")))
                FewerEffects.Value = true;

            // These four are kept in a file of their own that is never written.
            ConfigFile hidden = new ConfigFile(System.IO.Path.Combine(Paths.CachePath, Guid + ".inside.cfg"), false)
            { SaveOnConfigSet = false };
            // These are bound in a separate ConfigFile in the BepInEx cache folder with auto-save
            // off. Their values at start come from FromPerformance on the next lines, not from
            // anything the user sets.
            DisableRain = hidden.Bind("World", "Disable Rain", false, "");
            StaticTextures = hidden.Bind("World", "Static Textures", false, "");
            WarmUpEffects = hidden.Bind("World", "Warm Up Effects", false, "");
            ReduceEffects = hidden.Bind("World", "Reduce Effects", false, "");
            // Runs after the migration above, so the four settings follow the final Reduce VFX+
            // value.
            FromPerformance();

            // A new host drops the pending run.
            Host.Recreated += () => { _fewerWaiting = false; };

            // Each change moves the deadline 0.3 s past now and starts a coroutine only if none is
            // pending. Host.Recreated clears the flag, so a run dropped with an old host doesn't
            // stop the next change from starting one.
            FewerEffects.SettingChanged += (sender, args) =>
            {
                _fewerAt = UnityEngine.Time.unscaledTime + 0.3f;
                if (!_fewerWaiting) { _fewerWaiting = true; Host.Run(FewerLater()); }
            };

            // Stored as an integer from 0 (off) to 3 (smallest), clamped by the range.
            LowerTextures = Config.Bind("World", "Lower Textures", 0,
                new ConfigDescription("Smaller textures on maps, guns and players. 0 is off, 3 is the smallest.",
                    new AcceptableValueRange<int>(0, 3)));
            // Settings from before the renames, so nobody's settings get lost.
            Carry(HeadPopLikeBody, "HUD", "Headshots Pop Like Bodyshots");
            // Runs after the "No Bullet Trails" migration, so an old per-owner value overrides
            // what that switch set.
            Carry(HideMyTrails, "Viewmodel", "Hide My Bullet Trails");
            Carry(HideOthersTrails, "Viewmodel", "Hide Other Players Bullet Trails");
            Carry(TrailWidth, "Viewmodel", "Bullet Trail Width");
            Carry(TrailOpacity, "Viewmodel", "Bullet Trail Opacity");
        }

        /// <summary>
        /// Copies the raw text of a leftover key into a new entry. If parsing throws, the error is
        /// swallowed so one bad old value doesn't stop binding of the settings after it.
        /// </summary>
        private void Carry(ConfigEntryBase now, string section, string key)
        {
            string old = Old(section, key);
            if (old == null) return;
            try { now.SetSerializedValue(old); } catch {}
        }

        /// <summary>
        /// A failed install is reported as a warning naming the feature and the exception message.
        /// </summary>
        private static void Install(string feature, Action install)
        {
            try { install(); }
            catch (Exception e)
            {
                Log.LogWarning(feature + " is off: it doesn't fit this game version. (" + e.Message + ")");
            }
        }

        /// <summary>
        /// The call site's member name and line are filled in automatically, so each site reports
        /// only its first error. A different exception at the same site later is not logged.
        /// </summary>
        internal static void LogErrorOnce(Exception e,
            [CallerMemberName] string where = "", [CallerLineNumber] int line = 0)
        {
            if (ErrorsLogged.Count > 64) return;
            if (!ErrorsLogged.Add(where + ":" + line)) return;
            Log.LogError("Error in " + where + " (logged once): " + e);
        }

        /// <summary>
        /// RefreshAll runs before apply, so the patches needed by the new value are added or
        /// removed first. Exceptions from apply are reported once per site and don't escape the
        /// event.
        /// </summary>
        internal static void OnChange(ConfigEntry<bool> setting, Action apply)
        {
            setting.SettingChanged += (sender, args) =>
            {
                GameHook.RefreshAll();
                try { apply(); } catch (Exception e) { LogErrorOnce(e); }
            };
        }

        /// <summary>
        /// Holds the ConfigFile's own OrphanedEntries dictionary, reached through reflection.
        /// Clearing it in ForgetOld therefore clears the file's leftovers.
        /// </summary>
        private static Dictionary<ConfigDefinition, string> _old;

        private Dictionary<ConfigDefinition, string> Leftovers()
        {
            // It is cached only once found. If the property is missing, every Old call returns
            // null and no migration happens.
            if (_old == null)
                try
                {
                    _old = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                        ?.GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
                }
                catch (Exception e) { Log.LogWarning("Couldn't read the old settings: " + e.Message); }
            return _old;
        }

        /// <summary>
        /// Returns the stored raw text of a key that no current entry has bound, or null.
        /// </summary>
        internal string Old(string section, string key)
        {
            var all = Leftovers();
            string v;
            return all != null && all.TryGetValue(new ConfigDefinition(section, key), out v) ? v : null;
        }

        /// <summary>
        /// Empties the leftovers so the following Config.Save in Awake doesn't write the old keys
        /// back.
        /// </summary>
        private void ForgetOld()
        {
            var all = Leftovers();
            if (all == null || all.Count == 0) return;
            all.Clear();
        }

        /// <summary>The method named, or an error that names it.</summary>
        internal static MethodInfo Target(Type type, string name)
        {
            MethodInfo m = AccessTools.Method(type, name);
            // The exception names the type and method, and Install turns it into that feature's
            // warning.
            if (m == null) throw new MissingMethodException(type.Name, name);
            return m;
        }

        /// <summary>
        /// Wraps a patch method found through Target, so a misspelled patch name throws rather than
        /// giving a null HarmonyMethod.
        /// </summary>
        internal static HarmonyMethod Patch(Type type, string name)
        {
            return new HarmonyMethod(Target(type, name));
        }
    }

    /// <summary>
    /// Binds a Color entry from a Color32 default and caches Color and IsDefault. Both are
    /// refreshed on every change before Changed fires.
    /// </summary>
    internal sealed class ColorSetting
    {
        private readonly ConfigEntry<UnityEngine.Color> _entry;
        private readonly UnityEngine.Color32 _default;

        internal ConfigEntryBase Entry { get { return _entry; } }

        internal event Action Changed;

        internal ColorSetting(ConfigFile config, string section, string key,
            UnityEngine.Color32 defaultValue, string description)
        {
            _default = defaultValue;
            // The Color32 default converts to a Color with channels from 0 to 1 before binding.
            _entry = config.Bind(section, key, (UnityEngine.Color)defaultValue, description);
            Read();
            _entry.SettingChanged += (sender, args) =>
            {
                Read();
                // The handler is copied to a local first so an unsubscribe from another thread
                // between the check and the call doesn't leave it null. Exceptions are reported
                // once and don't reach BepInEx.
                Action changed = Changed;
                if (changed == null) return;
                try { changed(); }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e); }
            };
        }

        internal UnityEngine.Color Color { get; private set; }
        internal bool IsDefault { get; private set; }

        private void Read()
        {
            Color = _entry.Value;
            UnityEngine.Color32 c = Color;
            // The comparison is done per byte after conversion to Color32, so IsDefault ignores
            // float differences smaller than one step of 255.
            IsDefault = c.r == _default.r && c.g == _default.g
                && c.b == _default.b && c.a == _default.a;
        }

        /// <summary>
        /// Keeps HDR brightness: m is the original's brightest channel, but never below 1. For an
        /// original of (2, 1, 0.5, 0.8) and a chosen red (1, 0, 0, 1), the result is (2, 0, 0,
        /// 0.8); for originals within 0–1 it is the chosen color with its alpha times the original
        /// alpha.
        /// </summary>
        internal UnityEngine.Color Like(UnityEngine.Color original)
        {
            float m = UnityEngine.Mathf.Max(1f,
                UnityEngine.Mathf.Max(original.r, UnityEngine.Mathf.Max(original.g, original.b)));
            UnityEngine.Color c = Color;
            return new UnityEngine.Color(c.r * m, c.g * m, c.b * m, c.a * original.a);
        }
    }

    /// <summary>
    /// One patch target with its prefix, postfix and finalizer, and a predicate that says whether
    /// they should be applied. _on records the state last applied.
    /// </summary>
    internal sealed class GameHook
    {
        private readonly MethodBase _target;
        private readonly HarmonyMethod _prefix;
        private readonly HarmonyMethod _postfix;
        private readonly HarmonyMethod _finalizer;
        private readonly Func<bool> _needed;
        private bool _on;

        private GameHook(MethodBase target, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod finalizer, Func<bool> needed)
        {
            _target = target;
            _prefix = prefix;
            _postfix = postfix;
            _finalizer = finalizer;
            _needed = needed;
        }

        /// <summary>
        /// Only registers a hook; nothing is patched until RefreshAll. A missing target is added to
        /// Missing and skipped, while a missing patch method throws. A priority of −1 keeps
        /// Harmony's default.
        /// </summary>
        internal static void Add(Type type, string method, Type[] args, Type patches,
            string prefix, string postfix, Func<bool> needed,
            int prefixPriority = -1, int postfixPriority = -1, string finalizer = null)
        {
            MethodInfo m = args == null
                ? AccessTools.Method(type, method)
                : AccessTools.Method(type, method, args);
            if (m == null)
            {
                Missing.Add(type.Name + "." + method);
                return;
            }
            HarmonyMethod pre = prefix == null ? null : GalroBexPlugin.Patch(patches, prefix);
            HarmonyMethod post = postfix == null ? null : GalroBexPlugin.Patch(patches, postfix);
            if (pre != null && prefixPriority >= 0) pre.priority = prefixPriority;
            if (post != null && postfixPriority >= 0) post.priority = postfixPriority;
            HarmonyMethod fin = finalizer == null ? null : GalroBexPlugin.Patch(patches, finalizer);
            All.Add(new GameHook(m, pre, post, fin, needed));
        }

        internal static readonly List<string> Missing = new List<string>();
        private static readonly List<GameHook> All = new List<GameHook>();

        /// <summary>
        /// Asks every registered hook, in registration order, whether its patch should now be on or
        /// off.
        /// </summary>
        internal static void RefreshAll()
        {
            foreach (GameHook hook in All) hook.Refresh();
        }

        /// <summary>
        /// Does nothing when the predicate matches _on. Each patch is removed by its own method, so
        /// other patches on the same target stay. _on changes only after success, so a failed patch
        /// or unpatch is tried again on the next refresh.
        /// </summary>
        private void Refresh()
        {
            bool needed = _needed();
            if (needed == _on) return;
            try
            {
                if (needed)
                    GalroBexPlugin.Harmony.Patch(_target, prefix: _prefix, postfix: _postfix, finalizer: _finalizer);
                else
                {
                    if (_prefix != null) GalroBexPlugin.Harmony.Unpatch(_target, _prefix.method);
                    if (_postfix != null) GalroBexPlugin.Harmony.Unpatch(_target, _postfix.method);
                    if (_finalizer != null) GalroBexPlugin.Harmony.Unpatch(_target, _finalizer.method);
                }
                _on = needed;
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e); }
        }
    }
}
