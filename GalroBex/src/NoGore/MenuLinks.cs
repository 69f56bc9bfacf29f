/*
 * Hides this mod's dependent option rows in ModMenu's option list. Install finds ModMenu's panel
 * type and its private members by reflection. It then hooks SettingChanged for the two master
 * entries and adds ShownPostfix after the panel's ShowListFor and FilterOptionList. ShownPostfix
 * walks the cached rows of this mod's page and switches off each row that Hidden reports, filling
 * RowEntry as it goes. Refresh runs FilterOptionList again on open panels that show this mod, so
 * the patched call brings ShownPostfix round with the new master values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace NoGore
{
    // The ragdoll and hat switches only matter while HideBodies is off, and the
    // three kinds of blood only while NoBlood is off. While the master switch is
    // on, their rows are taken out of this mod's page in the mod menu.
    //
    // ModMenu pools its option rows, so each row is looked up once through the
    // option it shows (BoxedValueController.sourceOption) and remembered by its
    // instance id. Flipping a master switch filters the open page again.
    internal static class MenuLinks
    {
        /// <summary>
        /// Compared with the panel's current guid and used as the key into its row cache, so only
        /// this mod's own page is touched.
        /// </summary>
        private const string OwnGuid = "brarafen.straftat.nogore";

        private static Type _panel;
        private static Type _boxed;
        private static FieldInfo _cache;
        private static FieldInfo _current;
        private static FieldInfo _source;
        private static FieldInfo _search;
        private static PropertyInfo _entry;

        /// <summary>
        /// Rows with no controller or no config entry are stored as null, so they are not looked up
        /// again; entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, ConfigEntryBase> RowEntry = new Dictionary<int, ConfigEntryBase>();

        internal static void Install(Harmony harmony)
        {
            // ModMenu is optional: when no loaded assembly has the panel type, nothing is patched
            // or hooked.
            _panel = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                _panel = assembly.GetType("ModMenu.Behaviours.OptionList.OptionListPanel", false);
                if (_panel != null)
                {
                    break;
                }
            }
            if (_panel == null)
            {
                return;
            }

            _boxed = AccessTools.TypeByName("ModMenu.Behaviours.OptionList.ValueControllers.BoxedValueController");
            Type option = AccessTools.TypeByName("ModMenu.Options.Option");
            _cache = AccessTools.Field(_panel, "m_optionCache");
            _current = AccessTools.Field(_panel, "m_currentEnabledGuid");
            _search = AccessTools.Field(_panel, "searchBar");
            _source = _boxed != null ? AccessTools.Field(_boxed, "sourceOption") : null;
            _entry = option != null ? AccessTools.Property(option, "BaseEntry") : null;
            // ShownPostfix and Refresh use these members without null checks, so a missing one
            // stops setup before the hooks below; the search bar field is left out because Refresh
            // can do without it.
            if (_boxed == null || _cache == null || _current == null || _source == null || _entry == null)
            {
                return;
            }

            foreach (ConfigEntryBase entry in new ConfigEntryBase[] { NoGorePlugin.HideBodies, NoGorePlugin.NoBlood })
            {
                // Each handler keeps its own master entry and reacts only to a change of that
                // entry, even when both entries share one config file and so one SettingChanged
                // event.
                ConfigEntryBase master = entry;
                master.ConfigFile.SettingChanged += (sender, args) =>
                {
                    if (args.ChangedSetting == master)
                    {
                        Refresh();
                    }
                };
            }

            // One postfix serves both methods, so the hiding is applied after a page is opened and
            // after every filter pass.
            HarmonyMethod postfix = NoGorePlugin.Patch(typeof(MenuLinks), "ShownPostfix");
            harmony.Patch(NoGorePlugin.Method(_panel, "ShowListFor"), null, postfix);
            harmony.Patch(NoGorePlugin.Method(_panel, "FilterOptionList"), null, postfix);
        }

        /// <summary>
        /// Example: with NoBlood on, the NoHitBlood row gives true; with HideBodies off,
        /// HideRagdolls gives false; any other entry gives false.
        /// </summary>
        private static bool Hidden(ConfigEntryBase entry)
        {
            if (entry == NoGorePlugin.HideRagdolls || entry == NoGorePlugin.HideHats)
            {
                return NoGorePlugin.HideBodies.Value;
            }
            return (entry == NoGorePlugin.NoHitBlood || entry == NoGorePlugin.NoDeathBlood || entry == NoGorePlugin.NoBloodStains) && NoGorePlugin.NoBlood.Value;
        }

        private static void ShownPostfix(object __instance)
        {
            try
            {
                // Typed as object because the panel type is only known at run time; the guid check
                // leaves other mods' pages unchanged.
                if (_current.GetValue(__instance) as string != OwnGuid)
                {
                    return;
                }
                Dictionary<string, GameObject[]> cache = _cache.GetValue(__instance) as Dictionary<string, GameObject[]>;
                GameObject[] rows;
                if (cache == null || !cache.TryGetValue(OwnGuid, out rows))
                {
                    return;
                }
                foreach (GameObject row in rows)
                {
                    // Rows already inactive need no change and are not looked up.
                    if (row == null || !row.activeSelf)
                    {
                        continue;
                    }
                    int id = row.GetInstanceID();
                    ConfigEntryBase entry;
                    // On first sight of a row, the entry comes from its controller's option; a
                    // missing link at any step yields null.
                    if (!RowEntry.TryGetValue(id, out entry))
                    {
                        Component controller = row.GetComponent(_boxed);
                        object source = controller != null ? _source.GetValue(controller) : null;
                        entry = source != null ? _entry.GetValue(source, null) as ConfigEntryBase : null;
                        RowEntry[id] = entry;
                    }
                    // Rows are only switched off here; nothing in this class switches them back
                    // on.
                    if (entry != null && Hidden(entry))
                    {
                        row.SetActive(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reflection or cast failures are logged instead of escaping from the patched
                // ModMenu method.
                NoGorePlugin.LogErrorOnce(ex);
            }
        }

        private static void Refresh()
        {
            try
            {
                // Only panels that show this mod's page are filtered again.
                foreach (UnityEngine.Object panel in UnityEngine.Object.FindObjectsOfType(_panel))
                {
                    if (_current.GetValue(panel) as string != OwnGuid)
                    {
                        continue;
                    }
                    // The current search text is passed back in, so filtering again keeps what the
                    // player typed; it is empty when the bar or its text is missing.
                    string filter = "";
                    TMP_InputField search = _search != null ? _search.GetValue(panel) as TMP_InputField : null;
                    if (search != null)
                    {
                        filter = search.text ?? "";
                    }
                    // The call goes through the patched method, so ShownPostfix runs after it and
                    // hides rows by the new master values.
                    NoGorePlugin.Method(_panel, "FilterOptionList").Invoke(panel, new object[] { filter });
                }
            }
            catch (Exception ex)
            {
                NoGorePlugin.LogErrorOnce(ex);
            }
        }
    }
}
