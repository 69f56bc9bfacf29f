using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

// Finds the loaded plugin that a given assembly belongs to, so a registration can be tied to the mod that made it.
// The plugin is the one whose instance's type comes from that assembly; answers (including "none") are cached.

namespace ModMenu
{
    /// <summary>
    /// Answers are cached per assembly, and so is "none", so an assembly looked up before its
    /// plugin instance exists keeps getting null.
    /// </summary>
    internal static class Owner
    {
        private static readonly Dictionary<Assembly, PluginInfo> Cache = new Dictionary<Assembly, PluginInfo>();

        internal static PluginInfo Of(Assembly asm)
        {
            if (Cache.TryGetValue(asm, out var hit)) return hit;
            PluginInfo found = null;
            // If several plugins share one assembly, the first one enumerated is returned.
            foreach (var pi in Chainloader.PluginInfos.Values)
                if (pi.Instance != null && pi.Instance.GetType().Assembly == asm) { found = pi; break; }
            Cache[asm] = found;
            return found;
        }
    }
}
