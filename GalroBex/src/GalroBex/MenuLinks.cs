/*
 * Looks up the mod menu's option list panel by reflection and, only when that panel and every
 * member it needs are found, registers rules that pair a live condition with the config entries it
 * hides. A Harmony postfix on the panel's ShowListFor and FilterOptionList walks the cached rows
 * for one fixed id and deactivates each active row whose entry a true rule lists. A row's entry is
 * found through its BoxedValueController's sourceOption and that option's BaseEntry. Refresh
 * reruns FilterOptionList with the current search text, so the postfix runs again after a watched
 * switch changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GalroBex
{
    /// <summary>
    /// Hides this mod's rows in the mod menu's option list while they have no effect:
    /// the hitmarker rows while hitmarkers are hidden, the pop rows while hitmarkers are
    /// static, and the trail look rows while both trail switches hide trails. A change of
    /// one of those switches refilters an open list.
    /// </summary>
    internal static class MenuLinks
    {
        /// <summary>
        /// Types from the mod menu assembly; when the panel type is absent, Install returns before
        /// adding any rule or patch.
        /// </summary>
        private static Type _panel, _boxed;
        private static FieldInfo _cache, _current, _source, _search;
        private static PropertyInfo _entry;

        private struct Rule { public Func<bool> When; public ConfigEntryBase[] Hides; }
        private static readonly List<Rule> Rules = new List<Rule>();
        /// <summary>
        /// Keyed by the row GameObject's instance id; a null result is stored as well, so a row
        /// without a usable controller is not inspected again.
        /// </summary>
        private static readonly Dictionary<int, ConfigEntryBase> RowEntry =
            new Dictionary<int, ConfigEntryBase>();

        internal static void Install()
        {
            _panel = null;
            // Checks each loaded assembly by full type name and keeps the first match.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                _panel = asm.GetType("ModMenu.Behaviours.OptionList.OptionListPanel", false);
                if (_panel != null) break;
            }
            if (_panel == null) return;
            _boxed = AccessTools.TypeByName("ModMenu.Behaviours.OptionList.ValueControllers.BoxedValueController");
            Type option = AccessTools.TypeByName("ModMenu.Options.Option");
            _cache = AccessTools.Field(_panel, "m_optionCache");
            _current = AccessTools.Field(_panel, "m_currentEnabledGuid");
            _search = AccessTools.Field(_panel, "searchBar");
            _source = _boxed != null ? AccessTools.Field(_boxed, "sourceOption") : null;
            _entry = option != null ? AccessTools.Property(option, "BaseEntry") : null;
            // The search bar field is optional; without it Refresh filters with empty text.
            if (_boxed == null || _cache == null || _current == null
                || _source == null || _entry == null) return;

            ConfigEntryBase[] hitmarkerRows = {
                GalroBexPlugin.HitmarkerEnds, GalroBexPlugin.HitmarkerLength,
                GalroBexPlugin.HitmarkerWidth, GalroBexPlugin.HitmarkerGap,
                GalroBexPlugin.StaticHitmarkers, GalroBexPlugin.HitmarkerPop,
                GalroBexPlugin.HeadPopLikeBody,
                GalroBexPlugin.BodyshotColor.Entry, GalroBexPlugin.HeadshotColor.Entry,
                GalroBexPlugin.ShotgunHitmarkerColor.Entry };
            // Rules overlap, and a row is hidden when any rule whose condition holds lists it.
            // Example: HideHitmarkers false and StaticHitmarkers true hides only HitmarkerPop and
            // HeadPopLikeBody.
            Add(() => GalroBexPlugin.HideHitmarkers.Value, hitmarkerRows);
            Add(() => GalroBexPlugin.StaticHitmarkers.Value,
                GalroBexPlugin.HitmarkerPop, GalroBexPlugin.HeadPopLikeBody);
            Add(() => GalroBexPlugin.HideMyTrails.Value && GalroBexPlugin.HideOthersTrails.Value,
                GalroBexPlugin.BulletTrailColor.Entry, GalroBexPlugin.TrailWidth,
                GalroBexPlugin.TrailOpacity);

            // A change of one of the switches the rules read refilters an open list.
            foreach (ConfigEntryBase trigger in new ConfigEntryBase[] {
                GalroBexPlugin.HideHitmarkers, GalroBexPlugin.StaticHitmarkers,
                GalroBexPlugin.HideMyTrails, GalroBexPlugin.HideOthersTrails })
            {
                ConfigEntryBase switchEntry = trigger;
                switchEntry.ConfigFile.SettingChanged += (sender, args) =>
                {
                    // SettingChanged is raised for every entry of the config file, so each handler
                    // reacts only to its own switch.
                    if (ReferenceEquals(args.ChangedSetting, switchEntry)) Refresh();
                };
            }

            HarmonyMethod post = GalroBexPlugin.Patch(typeof(MenuLinks), "ShownPostfix");
            GalroBexPlugin.Harmony.Patch(AccessTools.Method(_panel, "ShowListFor"), postfix: post);
            GalroBexPlugin.Harmony.Patch(AccessTools.Method(_panel, "FilterOptionList"), postfix: post);
        }

        private static void Add(Func<bool> when, params ConfigEntryBase[] hides)
        {
            Rules.Add(new Rule { When = when, Hides = hides });
        }

        private static bool Hidden(ConfigEntryBase e)
        {
            foreach (Rule rule in Rules)
                if (rule.When() && Array.IndexOf(rule.Hides, e) >= 0) return true;
            return false;
        }

        private static void ShownPostfix(object __instance)
        {
            try
            {
                // Other lists shown in the same panel are left untouched.
                if (_current.GetValue(__instance) as string != "brarafen.straftat.galrobex") return;
                GameObject[] rows;
                Dictionary<string, GameObject[]> cache =
                    _cache.GetValue(__instance) as Dictionary<string, GameObject[]>;
                if (cache == null || !cache.TryGetValue("brarafen.straftat.galrobex", out rows)) return;
                foreach (GameObject row in rows)
                {
                    // Rows already inactive are skipped; this method only deactivates rows and
                    // never turns one back on.
                    if (row == null || !row.activeSelf) continue;
                    int key = row.GetInstanceID();
                    ConfigEntryBase e;
                    if (!RowEntry.TryGetValue(key, out e))
                    {
                        // The row's config entry is resolved once per row and kept.
                        var boxed = row.GetComponent(_boxed);
                        object source = boxed != null ? _source.GetValue(boxed) : null;
                        RowEntry[key] = e = source != null
                            ? _entry.GetValue(source, null) as ConfigEntryBase : null;
                    }
                    if (e != null && Hidden(e)) row.SetActive(false);
                }
            }
            catch (Exception e)
            {
                GalroBexPlugin.LogErrorOnce(e, "ShownPostfix");
            }
        }

        private static void Refresh()
        {
            try
            {
                // Without the include-inactive flag, panels on inactive objects are not found and
                // are not refreshed.
                foreach (UnityEngine.Object panel in UnityEngine.Object.FindObjectsOfType(_panel))
                {
                    if (_current.GetValue(panel) as string != "brarafen.straftat.galrobex") continue;
                    string search = "";
                    if (_search != null)
                    {
                        var field = _search.GetValue(panel) as TMPro.TMP_InputField;
                        if (field != null && field != null) search = field.text ?? "";
                    }
                    MethodInfo filter = AccessTools.Method(_panel, "FilterOptionList");
                    // The call passes through the Harmony patch, so ShownPostfix runs afterwards
                    // and reapplies the rules to the refiltered rows.
                    filter.Invoke(panel, new object[] { search });
                }
            }
            catch (Exception e)
            {
                GalroBexPlugin.LogErrorOnce(e, "Refresh");
            }
        }
    }
}
