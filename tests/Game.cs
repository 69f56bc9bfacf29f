using System;
using System.IO;
using BepInEx.Bootstrap;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The program as host/ starts it, once per test run: a game folder with the built plug-ins in BepInEx/plugins,
    // the scene MainMenu, the Chainloader, a few frames. The tests then act as the game does.
    public static class Game
    {
        public static string Folder { get; private set; }
        private static readonly object Gate = new object();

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
                GameScenes.Install();
                Driver.LoadScene("MainMenu");
                Chainloader.Start(folder);
                Driver.Frames(3);
                Folder = folder;
            }
        }

        // Presses each key in its own frame, as a player types them.
        public static void Keys(params UnityEngine.KeyCode[] keys)
        {
            foreach (var key in keys) { Driver.Press(key); Driver.Frame(); }
        }

        public static string Log => File.ReadAllText(Path.Combine(Folder, "BepInEx", "LogOutput.log"));
        public static string Config(string guid) => File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", guid + ".cfg"));
    }
}
