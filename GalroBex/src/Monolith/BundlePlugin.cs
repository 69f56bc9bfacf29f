/*
 * Starts the whole bundle as one BepInEx plugin. Awake binds each part's settings to the one
 * config file and installs that part's Harmony hooks, each in its own try, so a failure only
 * switches that part off with a log line. Start then hides the entries MenuLayout marks as inert
 * and starts the menu warm-up, updates and replays. When the real Mod Menu is present, ModMenuRow
 * adds a button row to it and patches its Init, so the bundle appears there as one entry instead
 * of one per bundled mod.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ModMenu.Api;
using UnityEngine;
using BepInEx.Bootstrap;

namespace Monolith {
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("kestrel.straftat.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class BundlePlugin : BaseUnityPlugin {
        public const string Guid = "brarafen.straftat.monolith";
        public const string Name = "MONOLITH";
        public const string Version = "2.9.5";
        internal const string Contents = "CameraTweaks 1.2.6, CombatSounds 1.2.1, GalroBex 1.5.7, ezCrosshair 1.3.9, MatchStats 1.0.9, NoGore 1.3.8, TrueSens 1.2.9, ViewmodelTweaks 2.1.0";
        internal const string ModMenuGuid = "kestrel.straftat.modmenu";
        internal static ManualLogSource Log;
        static FieldInfo _mmMods, _mmInfo, _mmGuid;

        void Awake() {
            // Log is static so the bundle's static parts can write through this plugin's logger;
            // it stays null until this line runs.
            Log = Logger;
            Logger.LogInfo(Name + " " + Version + " loaded. Brarafen was here.");
            Logger.LogInfo("It holds: " + Contents);
            // HideAndDontSave keeps this object, and the components added to it below, out of the
            // hierarchy and out of saved scenes.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            BundleMenu.Key = Config.Bind("Keys", "Menu", KeyCode.F2,
                "Opens the menu with the settings of every mod in the bundle.");
            Lang.Bind(Config);
            GameConfig.Bind(Config);
            try {
                gameObject.AddComponent<BundleMenu>();
                gameObject.AddComponent<MenuKeyWatch>();
                MenuHooks.Install(new Harmony(Guid));
            } catch (Exception e) {
                Logger.LogError("The menu could not be set up (settings can still be changed in the .cfg files): " + e);
            }
            try {
                Keys.Bind(Config);
                Keys.Install(new Harmony("brarafen.straftat.monolith.keys"));
            } catch (Exception e) {
                Logger.LogWarning("Extra keys are off: " + e.Message);
            }
            try {
                Players.Bind(Config);
                Players.Install(new Harmony("brarafen.straftat.monolith.players"));
            } catch (Exception e) {
                Logger.LogWarning("Forced outfits and hats are off: " + e.Message);
            }
            try {
                FrameCap.Bind(Config);
            } catch (Exception e) {
                Logger.LogWarning("Frame cap is off: " + e.Message);
            }
            if (MenuLayout.RealModMenu()) {
                try {
                    ModMenuRow();
                } catch (Exception e) {
                    Logger.LogInfo("Mod Menu: " + e.Message);
                }
            }
        }

        void Start() {
            foreach (ConfigEntryBase z in MenuLayout.Inert())
                if (z != null) BundleMenu.Hidden.Add(z);
            // Warm runs as a coroutine on this plugin, and only when a menu instance exists.
            if (BundleMenu.I != null) StartCoroutine(BundleMenu.I.Warm());
            try {
                Updates.Start(this);
            } catch (Exception e) {
                Logger.LogInfo("Updates: " + e.Message);
            }
            try {
                Replays.Start();
            } catch (Exception e) {
                Logger.LogWarning("MONOLITH-STREPLAY could not be switched off: " + e.Message);
            }
        }

        static void ModMenuRow() {
            // Everything here goes through reflection into Mod Menu's assembly, found from a
            // public API type. The three FieldInfos are kept in statics because AfterModList reads
            // them on every Init, so they must be set before the patch below is applied.
            Type mm = typeof(ModMenu.Api.ModMenuCustomisation).Assembly.GetType("ModMenu.ModMenuManager");
            _mmMods = AccessTools.Field(mm, "mods");
            // mods is an array, so its element type is the per-mod type whose info field holds the
            // guid.
            _mmInfo = AccessTools.Field(_mmMods.FieldType.GetElementType(), "info");
            _mmGuid = AccessTools.Field(_mmInfo.FieldType, "guid");
            // a one-click row in Mod Menu's own list that opens the bundle's menu
            var builders = AccessTools.Property(typeof(ModMenu.Api.ModMenuCustomisation), "Builders")
                .GetValue(null, null) as System.Collections.IDictionary;
            // The builder is keyed by this plugin's guid and draws one button with an empty label;
            // the button opens the menu only if an instance exists.
            builders[Guid] = new Action<OptionListContext>(c =>
                c.AppendButton("", Lang.T("Open MONOLITH"), () => { if (BundleMenu.I != null) BundleMenu.I.Open(); }));
            new Harmony("brarafen.straftat.monolith.modmenu").Patch(
                AccessTools.Method(mm, "Init"),
                prefix: new HarmonyMethod(typeof(BundlePlugin), nameof(BeforeModList)),
                postfix: new HarmonyMethod(typeof(BundlePlugin), nameof(AfterModList)));
        }

        static void BeforeModList() {
            // The prefix runs before every Init, so entries bound after startup are hidden as
            // well. The key is compared by reference so that only the menu key stays visible.
            var self = BepInEx.Bootstrap.Chainloader.PluginInfos[Guid].Instance;
            // every entry but the menu key is hidden from Mod Menu
            foreach (var e in self.Config)
                if ((object)e.Value != BundleMenu.Key) ModMenuCustomisation.HideEntry(e.Value);
        }

        static void AfterModList() {
            // the bundled mods are taken out of Mod Menu's list by their guids
            var all = _mmMods.GetValue(null) as Array;
            // Example: with mods whose guids are A, B and C, and MenuLayout.Mods holding B, kept
            // ends as A and C in their old order.
            var kept = new System.Collections.ArrayList(all.Length);
            foreach (var m in all)
                if (Array.IndexOf(MenuLayout.Mods, (string)_mmGuid.GetValue(_mmInfo.GetValue(m))) < 0)
                    kept.Add(m);
            // A new array with the same element type replaces the old one, because
            // FieldInfo.SetValue throws when handed an ArrayList or an object[].
            _mmMods.SetValue(null, kept.ToArray(all.GetType().GetElementType()));
        }
    }
}
