// Stand-in for BepInEx 5's Chainloader: loads the plug-in assemblies below a game folder and starts their plug-ins (BepInEx is not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Every plug-in assembly is loaded by reflection before its types are read. BepInEx 5 instead
    /// reads plug-in types with Mono.Cecil and loads only the assemblies it starts.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        // Sets Paths from the game folder, loads every *.dll of BepInEx/plugins and adds each [BepInPlugin]
        // class, in dependency order, to one manager object that survives scene loads.
        public static void Start(string gameFolder)
        {
            if (ManagerObject != null) { Log.LogWarning("Chainloader already started"); return; }
            Paths.SetPaths(gameFolder);
            foreach (string dir in new[] { Paths.ConfigPath, Paths.PluginPath, Paths.CachePath }) Directory.CreateDirectory(dir);
            Logger.LogFile = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            File.WriteAllText(Logger.LogFile, "");
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            Log.LogMessage("Chainloader started");

            var found = new List<PluginInfo>();
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    foreach (var type in Types(Load(file)))
                        if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                            found.Add(new PluginInfo { Metadata = meta, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(), Location = file, Type = type });
                }
                catch (Exception e) { Log.LogError($"Could not load {file}: {e.Message}"); }
            }
            Log.LogInfo($"{found.Count} plugins to load");

            var byGuid = new Dictionary<string, PluginInfo>();
            // When two plug-ins share a GUID, the first one in ordinal path order is kept here.
            // BepInEx 5 keeps the one with the highest version.
            foreach (var info in found)
                if (!byGuid.TryAdd(info.Metadata.GUID, info)) Log.LogWarning($"Skipping [{info}] because a plugin with GUID {info.Metadata.GUID} is already there");
            var order = new List<PluginInfo>();
            var visited = new HashSet<PluginInfo>();
            void Visit(PluginInfo info)
            {
                if (!visited.Add(info)) return;
                foreach (var dep in info.Dependencies)
                    if (byGuid.TryGetValue(dep.DependencyGUID, out var other)) Visit(other);
                order.Add(info);
            }
            foreach (var info in byGuid.Values) Visit(info);

            ManagerObject = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(ManagerObject);
            foreach (var info in order)
            {
                // Only a missing hard dependency stops a plug-in here. BepInEx 5 also refuses a
                // plug-in whose dependency is older than its MinimumVersion, and it applies
                // BepInIncompatibility and BepInProcess.
                var missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID)).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing.Select(d => d.DependencyGUID))}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}]: {e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        // An assembly already in the process, or one the process itself references (e.g. a test project's), is
        // used as it is, so its types are not doubled; any other is loaded from the plug-in file.
        private static Assembly Load(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            bool referenced = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? "").Split(Path.PathSeparator)
                .Any(p => Path.GetFileNameWithoutExtension(p) == name);
            return referenced ? Assembly.Load(new AssemblyName(name)) : Assembly.LoadFrom(file);
        }

        private static IEnumerable<Type> Types(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            string file = Directory.GetFiles(Paths.PluginPath, name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            return file == null ? null : Load(file);
        }
    }
}
