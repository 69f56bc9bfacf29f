using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

// What other mods tell Mod Menu: their own page builders, settings to leave out of the plain listing, and a
// description. Builders and descriptions are kept per plugin GUID, found from the assembly that calls in.

namespace ModMenu.Api
{
    public static class ModMenuCustomisation
    {
        public static Dictionary<string, Action<OptionListContext>> Builders { get; } = new Dictionary<string, Action<OptionListContext>>();
        public static HashSet<ConfigEntryBase> HiddenConfigEntries { get; } = new HashSet<ConfigEntryBase>();
        public static Dictionary<string, string> Descriptions { get; } = new Dictionary<string, string>();

        // Not inlined, so the calling assembly is the mod's and not this one. A later builder from the same
        // plugin replaces the earlier one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterContentBuilder(Action<OptionListContext> builder)
        {
            var guid = Caller(Assembly.GetCallingAssembly(), "RegisterContentBuilder");
            if (guid != null && builder != null) Builders[guid] = builder;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetPluginDescription(string description)
        {
            var guid = Caller(Assembly.GetCallingAssembly(), "SetPluginDescription");
            if (guid != null) Descriptions[guid] = description;
        }

        public static void HideEntry(ConfigEntryBase entry)
        {
            if (entry != null) HiddenConfigEntries.Add(entry);
        }

        public static void HideEntries(IEnumerable<ConfigEntryBase> entries)
        {
            foreach (var e in entries) HideEntry(e);
        }

        // The GUID of the plugin the assembly belongs to. Owner caches a miss, so a mod that calls in before its
        // plugin instance exists (from its Awake) stays unknown: it should call from Start or later.
        private static string Caller(Assembly asm, string what)
        {
            var pi = Owner.Of(asm);
            if (pi != null) return pi.Metadata.GUID;
            Debug.LogWarning("[Mod Menu] " + what + " from " + asm.GetName().Name + " ignored: no loaded plugin comes from that assembly.");
            return null;
        }
    }
}
