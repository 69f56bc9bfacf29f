// The start: does the game's and the plug-in loader's part (loads the plug-ins, runs frames, reads typed commands).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using StandIn;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Program runs as a text console: Main prepares the game folder and plug-ins, then feeds each
    /// typed line to Run until "quit" or the end of input.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed once at start and again for any command Run does not know.
        /// </summary>
        private const string Help = "commands: scene NAME | frames N | key NAME | type TEXT | click X Y | screen | call Type.Method [args] | quit";

        public static void Main(string[] args)
        {
            // The first argument names the game folder, "game" under the current directory if none
            // is given, and it is made absolute.
            string game = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
            string plugins = Path.Combine(game, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            string built = Path.Combine(AppContext.BaseDirectory, "plugins");
            // Built plug-in DLLs overwrite files of the same name in the game's plugins folder;
            // without a built folder nothing is copied.
            if (Directory.Exists(built))
                foreach (string dll in Directory.GetFiles(built, "*.dll"))
                    File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)), true);

            // Scenes are installed and the game folder set before the loader starts, so plug-ins
            // are loaded before MainMenu is loaded and its first three frames run.
            GameScenes.Install();
            Driver.GameFolder = game;
            Chainloader.Start(game);
            Driver.LoadScene("MainMenu");
            Driver.Frames(3);
            Console.WriteLine($"Game folder {game}: {Chainloader.PluginInfos.Count} plug-ins loaded");
            foreach (var info in Chainloader.PluginInfos.Values)
                Console.WriteLine($"  {info.Metadata.Name} {info.Metadata.Version} ({info.Metadata.GUID})");
            Console.WriteLine(Help);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The line splits at its first space only: "call Host.Driver.Frames 5" gives
                // command "call" and rest "Host.Driver.Frames 5"; an empty line reaches Run's
                // empty case.
                string[] parts = line.Trim().Split(' ', 2);
                string rest = parts.Length > 1 ? parts[1].Trim() : "";
                if (parts[0] == "quit") break;
                // Errors from a called method arrive wrapped, so the inner exception is printed in
                // full; any other failure, such as a bad number, prints only its message.
                try { Run(parts[0], rest); }
                catch (TargetInvocationException e) { Console.WriteLine("error: " + e.InnerException); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
        }

        private static void Run(string command, string rest)
        {
            switch (command)
            {
                case "": break;
                // Input commands run one frame so their effect shows; "screen" and "call" run
                // none.
                case "scene": Driver.LoadScene(rest); Driver.Frame(); break;
                case "frames": Driver.Frames(int.Parse(rest)); break;
                case "key": Driver.Press(Enum.Parse<KeyCode>(rest, true)); Driver.Frame(); break;
                case "type": Driver.Type(rest); Driver.Frame(); break;
                case "click":
                    // Coordinates parse with the invariant culture, so "12.5" works in any locale;
                    // fewer than two numbers throws and Main prints the error.
                    float[] xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    Driver.Click(xy[0], xy[1]);
                    Driver.Frame();
                    break;
                case "screen": Console.WriteLine(Driver.ScreenText()); break;
                case "call": Call(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)); break;
                default: Console.WriteLine(Help); break;
            }
        }

        // Type.Method [args]: a public static method, or one on the first object of that type in the scene.
        private static void Call(string[] words)
        {
            // The last dot splits type from method, so "Host.Driver.Frames 5" looks up type
            // "Host.Driver", method "Frames", one argument; with no dot the type is null and the
            // "no method" line is printed.
            int dot = words[0].LastIndexOf('.');
            Type type = dot > 0 ? AccessTools.TypeByName(words[0].Substring(0, dot)) : null;
            string name = words[0].Substring(dot + 1);
            string[] args = words.Skip(1).ToArray();
            // The first public method with that name and that many parameters wins, so overloads
            // that differ only in types cannot be told apart.
            MethodInfo method = type?.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            if (method == null) { Console.WriteLine($"no method {words[0]} taking {args.Length} arguments"); return; }
            object target = method.IsStatic ? null : UnityEngine.Object.FindObjectsOfType(type).FirstOrDefault();
            if (!method.IsStatic && target == null) { Console.WriteLine($"no {type.Name} in the scene"); return; }
            var ps = method.GetParameters();
            // Each word converts to its parameter type: "null" gives null for reference types,
            // enums parse by name ignoring case, and the rest convert with the invariant culture
            // ("2.5" to a float gives 2.5); a failed conversion throws to Main.
            object[] values = args.Select((a, i) => a == "null" && !ps[i].ParameterType.IsValueType ? null : ps[i].ParameterType.IsEnum ? Enum.Parse(ps[i].ParameterType, a, true)
                : Convert.ChangeType(a, ps[i].ParameterType, CultureInfo.InvariantCulture)).ToArray();
            object result = method.Invoke(target, values);
            // Void methods print "done"; others print "= " and the value, or "null".
            Console.WriteLine(method.ReturnType == typeof(void) ? "done" : "= " + (result ?? "null"));
        }
    }
}
