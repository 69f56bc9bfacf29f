using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GalroBex
{
    internal static class Scenes
    {
        internal const string MainMenu = "MainMenu";

        /// <summary>
        /// Maps a scene handle to whether that scene counts as a menu.
        /// </summary>
        private static readonly Dictionary<int, bool> MenuScenes = new Dictionary<int, bool>();

        internal static event Action<Scene, LoadSceneMode> Loaded;

        static Scenes()
        {
            // Subscribed once, on first use of the class, so Loaded only sees scene loads after
            // that point.
            SceneManager.sceneLoaded += Dispatch;
        }

        /// <summary>
        /// Runs each subscriber alone, so one that throws neither stops the others nor
        /// unwinds into the scene load.
        /// </summary>
        private static void Dispatch(Scene scene, LoadSceneMode mode)
        {
            Action<Scene, LoadSceneMode> called = Loaded;
            if (called == null)
                return;

            foreach (Delegate step in called.GetInvocationList())
            {
                try { ((Action<Scene, LoadSceneMode>)step)(scene, mode); }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "Dispatch"); }
            }
        }

        /// <summary>
        /// Cached per scene, keyed on the scene handle rather than its name.
        /// </summary>
        internal static bool IsMenu(Scene scene)
        {
            // A scene reloaded under the same name gets a new handle and so its own entry.
            int h = scene.handle;

            bool menu;
            if (MenuScenes.TryGetValue(h, out menu))
                return menu;

            string n = scene.name;
            // The DontDestroyOnLoad scene holds the persistent objects, and it counts as a menu
            // here.
            menu = n == MainMenu || n == "DontDestroyOnLoad";

            // Keeps the cache from growing for as long as the game runs.
            if (MenuScenes.Count > 64)
                MenuScenes.Clear();

            // The size check runs before this insert, so the cache holds at most 65 entries. The
            // next new scene clears it back to one.
            MenuScenes[h] = menu;
            return menu;
        }

        /// Every object of the type in the loaded scenes, including inactive ones.
        internal static List<UnityEngine.Object> FindAll(Type type)
        {
            return new List<UnityEngine.Object>(UnityEngine.Object.FindObjectsOfType(type, true));
        }

        internal static bool InMainMenu()
        {
            PauseManager pause = PauseManager.Instance;
            // False until a PauseManager exists.
            return pause != null && pause.inMainMenu;
        }

        /// <summary>
        /// Drops entries whose object has been destroyed.
        /// </summary>
        internal static void PruneGone<TKey, TValue>(Dictionary<TKey, TValue> saved) where TKey : UnityEngine.Object
        {
            // Keys are collected first because the dictionary cannot change while its keys are
            // being enumerated.
            List<TKey> gone = new List<TKey>();
            // Unity's == treats a destroyed object as null, so destroyed keys are caught here too.
            foreach (TKey key in saved.Keys)
                if (key == null)
                    gone.Add(key);
            foreach (TKey key in gone)
                saved.Remove(key);
        }

        /// <summary>
        /// Drops entries, keyed by material instance id, whose material no longer exists.
        /// </summary>
        internal static void PruneGoneMaterials<TValue>(Dictionary<int, TValue> saved)
        {
            HashSet<int> live = new HashSet<int>();
            // FindObjectsOfTypeAll also returns materials outside any scene, so only materials
            // that no longer exist are dropped.
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null)
                    live.Add(m.GetInstanceID());

            List<int> gone = new List<int>();
            foreach (int id in saved.Keys)
                if (!live.Contains(id))
                    gone.Add(id);
            foreach (int id in gone)
                saved.Remove(id);
        }
    }
}
