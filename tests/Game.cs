using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The program as host/ starts it, once per test run: a game folder with the built plug-ins in BepInEx/plugins,
    // the Chainloader, the scene MainMenu, a few frames. The tests then act as the game does.
    public static class Game
    {
        public static string Folder { get; private set; }
        private static readonly object Gate = new object();

        // Settings files from older versions, in the config folder before the start (for the tests that check old keys
        // are carried over), and colours saved before the start.
        private static readonly (string Guid, string Text)[] OldSettings =
        {
            ("brarafen.straftat.galrobex", "[Viewmodel]\nBullet Trail Opacity = 0.05\n\n[HUD]\nHitmarker Scale = big\nMinimal HUD Color = 00FFFFFF\n\n[Interaction]\nPrompt Color = 00FF00FF\n"),
            ("brarafen.straftat.cameratweaks", "[Camera]\nSprintFovIncrease = 20\n"),
            ("brarafen.straftat.swordstance", "[Sword Stance]\nWeapons = Sword, Nonsense, AK-K\nViewmodel FOV = 90\n\n[Experimental]\nOne Camera Hides Weapon Effects = false\n"),
            ("modauthor.straftat.minimalviewmodels", "[Viewmodel]\nViewmodel FOV = 150\nViewmodel X Offset = left\nInvisible Viewmodels = false\n"),
            ("brarafen.straftat.nogore", "[NoRagdoll]\nEnabled = true\n\n[NoBloodTextures]\nEnabled = false\n\n[Bodies]\nHide Hats = true\n"),
        };

        public static void Start()
        {
            lock (Gate)
            {
                if (Folder != null) return;
                string folder = Path.Combine(Path.GetTempPath(), "monolith-tests-" + Environment.ProcessId);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                string plugins = Path.Combine(folder, "BepInEx", "plugins");
                Directory.CreateDirectory(plugins);
                foreach (string dll in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "plugins"), "*.dll"))
                    File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)));
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                HudSoundStatsTests.OwnFiles(plugins);
                foreach (var (guid, text) in OldSettings)
                    File.WriteAllText(Path.Combine(folder, "BepInEx", "config", guid + ".cfg"), text);
                Driver.GameFolder = folder;
                GameScenes.Install();
                Chainloader.Start(folder);
                Driver.LoadScene("MainMenu");
                Driver.Frames(3);
                Folder = folder;
                StartLog = Log;
            }
        }

        public static ConfigEntryBase Entry(string guid, string section, string key) =>
            Chainloader.PluginInfos[guid].Instance.Config[new ConfigDefinition(section, key)];

        // Runs act with the settings set, then puts them back and returns to the main menu.
        public static void With(Action act, params (ConfigEntryBase entry, object value)[] settings)
        {
            Start();
            object[] old = Array.ConvertAll(settings, s => s.entry.BoxedValue);
            try
            {
                foreach (var s in settings) s.entry.BoxedValue = s.value;
                act();
            }
            finally
            {
                for (int i = settings.Length - 1; i >= 0; i--) settings[i].entry.BoxedValue = old[i];
                Driver.LoadScene("MainMenu");
                Driver.Frames(2);
            }
        }

        // Presses each key in its own frame, as a player types them.
        public static void Keys(params UnityEngine.KeyCode[] keys)
        {
            foreach (var key in keys) { Driver.Press(key); Driver.Frame(); }
        }

        // The log as it stood once the program had started.
        public static string StartLog { get; private set; }

        public static string Log => File.ReadAllText(Path.Combine(Folder, "BepInEx", "LogOutput.log"));
        public static string Config(string guid) => File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", guid + ".cfg"));
    }
}
