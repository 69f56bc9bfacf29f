using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GalroBex
{
    /// <summary>
    /// Hides the game's preset playlists.
    ///
    /// A playlist that carries a preset's name and still holds the preset's maps is
    /// removed; one whose maps were changed is kept under a new name. At least one
    /// playlist is always left.
    /// </summary>
    internal static class Playlists
    {
        static MethodInfo    _addPresets;
        static AccessTools.FieldRef<MapsManager, TextMeshProUGUI> _activeLabel;
        /// <summary>
        /// True while GameDefaults calls AddPresetPlaylists, so the prefix lets the game's method
        /// run.
        /// </summary>
        static bool _gettingDefaults;
        /// <summary>
        /// Keeps BackInMenu from being subscribed more than once while a change waits.
        /// </summary>
        static bool _waitingForMenu;

        internal static void Install()
        {
            _addPresets = GalroBexPlugin.Target(typeof(MapsManager), "AddPresetPlaylists");
            _activeLabel = AccessTools.FieldRefAccess<MapsManager, TextMeshProUGUI>("activePlaylistText");

            var patch = GalroBexPlugin.Harmony;
            patch.Patch(_addPresets, prefix: GalroBexPlugin.Patch(typeof(Playlists), "AddPresetsPrefix"));
            patch.Patch(GalroBexPlugin.Target(typeof(MapsManager), "LoadState"),
                postfix: GalroBexPlugin.Patch(typeof(Playlists), "LoadStatePostfix"));

            GalroBexPlugin.HideDefaultPlaylists.SettingChanged += (sender, args) => SettingChanged();
        }

        /// <summary>
        /// While the setting is on, the game's presets are not added; an empty list
        /// still gets one playlist.
        /// </summary>
        static bool AddPresetsPrefix(MapsManager __instance)
        {
            // True lets the game add its presets as usual.
            if (_gettingDefaults || !GalroBexPlugin.HideDefaultPlaylists.Value)
                return true;

            try
            {
                KeepOne(__instance);
            }
            catch (Exception error)
            {
                GalroBexPlugin.LogErrorOnce(error);
            }
            // False keeps the presets out even if KeepOne threw.
            return false;
        }

        /// <summary>Loading brings back the saved list, presets included, so it is cleaned again.</summary>
        static void LoadStatePostfix(MapsManager __instance)
        {
            try
            {
                if (GalroBexPlugin.HideDefaultPlaylists.Value)
                    Clean(__instance, live: false);
            }
            catch (Exception error)
            {
                GalroBexPlugin.LogErrorOnce(error);
            }
        }

        /// <summary>
        /// Applies a change of the setting while the game is open. During a match the
        /// change waits until the main menu is loaded again.
        /// </summary>
        static void SettingChanged()
        {
            try
            {
                if (MapsManager.Instance == null)
                    return;

                if (PauseManager.Instance != null && !PauseManager.Instance.inMainMenu)
                {
                    if (_waitingForMenu)
                        return;

                    _waitingForMenu = true;
                    Scenes.Loaded += BackInMenu;
                    return;
                }

                Apply(MapsManager.Instance);
            }
            catch (Exception error)
            {
                GalroBexPlugin.LogErrorOnce(error);
            }
        }

        static void BackInMenu(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "MainMenu")
                return;

            // Unsubscribed first, so a waiting change is applied only once.
            Scenes.Loaded -= BackInMenu;
            _waitingForMenu = false;

            try
            {
                if (MapsManager.Instance != null)
                    Apply(MapsManager.Instance);
            }
            catch (Exception error)
            {
                GalroBexPlugin.LogErrorOnce(error);
            }
        }

        static void Apply(MapsManager maps)
        {
            if (GalroBexPlugin.HideDefaultPlaylists.Value)
                Clean(maps, live: true);
            else
            {
                _addPresets.Invoke(maps, null);
                maps.UpdatePlaylists(false);
            }
        }

        /// <summary>Makes sure the list is never left empty.</summary>
        static void KeepOne(MapsManager maps)
        {
            if (maps.Playlists.Count == 0)
                maps.Playlists.Add(new Playlist("Playlist n°1", new string[0], false));
        }

        /// <summary>
        /// Adds the game's defaults back for a moment, on a throwaway list, so that whatever
        /// names `AddPresetPlaylists` uses stay in step with the game's build.
        /// </summary>
        static Dictionary<string, string[]> GameDefaults(MapsManager maps)
        {
            var list = maps.Playlists;
            // The presets land on a throwaway list and the player's list is left as it was;
            // finally puts the real list back even if the call throws.
            var scratch = new List<Playlist>();
            maps.Playlists = scratch;

            _gettingDefaults = true;
            try
            {
                _addPresets.Invoke(maps, null);
            }
            finally
            {
                _gettingDefaults = false;
                maps.Playlists = list;
            }

            var defaults = new Dictionary<string, string[]>();
            foreach (var playlist in scratch)
            {
                // When two presets share a name, the first one is used.
                if (playlist != null && playlist.Name != null && !defaults.ContainsKey(playlist.Name))
                    defaults[playlist.Name] = playlist.Maps;
            }
            return defaults;
        }

        static void Clean(MapsManager maps, bool live)
        {
            var list = maps.Playlists;
            var defaults = GameDefaults(maps);

            var selectedAt    = maps.selectedPlaylistIndex;
            var activeAt      = maps.activePlaylistIndex;
            // An out-of-range selection also counts as needing its maps shown again.
            var selectedWasOne = selectedAt < 0 || selectedAt >= list.Count;

            var kept = new List<Playlist>(list.Count);
            // If the active playlist is removed, newActive stays -1 and the banner reads "all
            // maps"; a removed selection falls back to 0.
            int newActive = -1, newSelected = 0;
            bool anyTouched = false;

            // Removing playlists shifts the indexes, so the selected and active ones
            // are worked out again as the list is rebuilt.
            for (var i = 0; i < list.Count; i++)
            {
                var playlist = list[i];

                if (playlist != null && playlist.Name != null && defaults.TryGetValue(playlist.Name, out var original))
                {
                    anyTouched = true;
                    if (i == selectedAt)
                        selectedWasOne = true;

                    // Compared as sets, so order and repeats do not count: {A, B, B} matches {B,
                    // A}.
                    if (SameMaps(playlist.Maps, original))
                        continue; // the game's own list, unchanged: take it away

                    // Edited: same name, different levels. That is the player's playlist.
                    playlist.Name = FreeName(list, playlist.Name + " (edited)");
                }

                if (i == activeAt)
                    newActive = kept.Count;
                if (i == selectedAt)
                    newSelected = kept.Count;

                kept.Add(playlist);
            }

            // No playlist carries a preset name, so the list and both indexes are left alone.
            if (!anyTouched)
                return;

            list.Clear();
            list.AddRange(kept);
            // If every playlist was removed, the one added here is at index 0, where newSelected
            // already points.
            KeepOne(maps);

            maps.selectedPlaylistIndex = newSelected;
            maps.activePlaylistIndex   = newActive;

            // The play banner names the active playlist.
            var label = _activeLabel.Invoke(maps);
            if (label != null)
                label.text = newActive < 0 ? "all maps" : list[newActive].Name;

            if (live)
                maps.UpdatePlaylists(false);

            if (selectedWasOne)
            {
                // The selected playlist was a preset or out of range: show the maps
                // of the one selected now.
                maps.PopulateMapsFromPlayList(newSelected);
                // Index newSelected exists, because KeepOne leaves at least one playlist and
                // newSelected is 0 or below kept.Count.
                maps.currentPlaylistText.text = list[newSelected].Name;
            }
        }

        static bool SameMaps(string[] maps, string[] others)
        {
            var theirs = new HashSet<string>(others ?? new string[0]);
            var all    = new HashSet<string>(maps ?? new string[0]);
            return all.SetEquals(theirs);
        }

        /// <summary>
        /// First name not already in the list, counting up from 2.
        /// </summary>
        static string FreeName(List<Playlist> list, string wanted)
        {
            var name = wanted;
            var ordinal = 2;
            // For example, with "Classic (edited)" taken, this tries "Classic (edited) 2", then
            // "Classic (edited) 3".
            while (list.Exists(p => p != null && p.Name == name))
            {
                name = wanted + " " + ordinal;
                ordinal++;
            }
            return name;
        }
    }
}
