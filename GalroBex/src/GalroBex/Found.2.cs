using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GalroBex
{
    /// <summary>
    /// A stock of every loaded MonoBehaviour (FindObjectsOfTypeAll), taken at most once a
    /// frame and served as a by-type index; destroyed objects are filtered out when read.
    /// </summary>
    internal static class Found
    {
        // The first ask of a frame pays the sweep; later asks in the same frame use the index.
        private static MonoBehaviour[] _all;
        private static Dictionary<Type, List<MonoBehaviour>> _byType;
        private static int _frame = -1;
        private static bool _forgetQueued;

        internal static MonoBehaviour[] All()
        {
            // The first ask of a frame, or the first after the stock was released, does the sweep.
            // Later asks in that frame get the same array.
            int frame = Time.frameCount;
            if (_all == null || frame != _frame)
            {
                _all = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
                _byType = null;
                _frame = frame;
                // The stock is dropped again shortly after, so it is not held between asks.
                if (!_forgetQueued)
                {
                    // The flag is set before queuing, so at most one release routine is pending
                    // however many frames sweep.
                    _forgetQueued = true;
                    // If the routine cannot be started, the flag is cleared so a later sweep tries
                    // to queue it again.
                    try { Host.Run(ForgetLater()); }
                    catch { _forgetQueued = false; }
                }
            }
            return _all;
        }

        private static System.Collections.IEnumerator ForgetLater()
        {
            // Two frames on, the stock is released unless a find ran in the current frame;
            // the next ask then sweeps again.
            yield return null;
            yield return null;
            _forgetQueued = false;
            // If a sweep ran this very frame, the stock is kept. That sweep's own queue was
            // skipped, so the next release waits for a sweep in a later frame.
            if (Time.frameCount != _frame) { _all = null; _byType = null; }
        }

        private static Dictionary<Type, List<MonoBehaviour>> ByType()
        {
            MonoBehaviour[] all = All();
            // All() must run first, because a new sweep clears the index and it has to be rebuilt
            // from the fresh array.
            if (_byType != null) return _byType;
            var index = new Dictionary<Type, List<MonoBehaviour>>();
            foreach (MonoBehaviour obj in all)
            {
                // Only raw null references are skipped here; destroyed objects are filtered
                // when the index is read.
                if (ReferenceEquals(obj, null)) continue;
                // Buckets are keyed by exact runtime type. Of() matches subclasses by testing each
                // key with IsAssignableFrom.
                Type type = obj.GetType();
                List<MonoBehaviour> bucket;
                if (!index.TryGetValue(type, out bucket)) index[type] = bucket = new List<MonoBehaviour>();
                bucket.Add(obj);
            }
            return _byType = index;
        }

        internal static List<T> Of<T>() where T : MonoBehaviour
        {
            // A new list is returned on every call, so callers can change it without touching the
            // index. It is empty when nothing matches.
            var result = new List<T>();
            foreach (KeyValuePair<Type, List<MonoBehaviour>> pair in ByType())
            {
                if (!typeof(T).IsAssignableFrom(pair.Key)) continue;
                foreach (MonoBehaviour obj in pair.Value)
                    if (obj != null) result.Add((T)(object)obj);
            }
            return result;
        }

        /// <summary>
        /// By runtime type, for types that are only known at run time.
        /// </summary>
        internal static List<MonoBehaviour> Of(Type kind)
        {
            var result = new List<MonoBehaviour>();
            foreach (KeyValuePair<Type, List<MonoBehaviour>> pair in ByType())
            {
                if (!kind.IsAssignableFrom(pair.Key)) continue;
                foreach (MonoBehaviour obj in pair.Value)
                    if (obj != null) result.Add(obj);
            }
            return result;
        }
    }

    /// <summary>
    /// A hidden object that survives scene loads, running the mod's coroutines and
    /// carrying the components its features add.
    /// </summary>
    internal static class Host
    {
        private static GameObject _go;
        private static Runner _run;
        private static readonly List<Type> Added = new List<Type>();

        private sealed class Runner : MonoBehaviour { }

        // Raised when the host had to be rebuilt after being destroyed; the components added
        // before are already back on it by then.
        internal static event Action Recreated;

        private static GameObject Go()
        {
            // Unity's null test is also true for a destroyed host, which makes it be rebuilt here.
            if (_go == null)
            {
                _go = new GameObject("GalroBex");
                _go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_go);
                _run = _go.AddComponent<Runner>();
                if (Added.Count > 0)
                {
                    // The recorded types are put back before Recreated is raised, so handlers find
                    // them already present.
                    foreach (Type type in Added) _go.AddComponent(type);
                    var recreated = Recreated;
                    // Handler errors are logged and do not stop Go() from returning the new host.
                    if (recreated != null) try { recreated(); }
                        catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "Go"); }
                }
            }
            return _go;
        }

        internal static Coroutine Run(System.Collections.IEnumerator routine)
        {
            Go();
            // The coroutine belongs to the Runner, so it stops if the host is destroyed.
            return _run.StartCoroutine(routine);
        }

        internal static T Add<T>() where T : Component
        {
            GameObject go = Go();
            T existing = go.GetComponent<T>();
            // Each type is recorded once, whether or not it was already on the object, so a
            // rebuilt host gets it again.
            if (!Added.Contains(typeof(T))) Added.Add(typeof(T));
            // An existing component is returned rather than adding a second one.
            return existing != null ? existing : go.AddComponent<T>();
        }
    }

    /// <summary>
    /// Scene readings shared by the features: whether a scene counts as the menu, whether
    /// the game reports being in the main menu, and a scene-load event that isolates its
    /// subscribers from each other's errors.
    /// </summary>
    internal static class Scenes
    {
        internal const string MainMenu = "MainMenu";

        // A scene's handle is unique for the session, so each verdict is kept by handle.
        private static readonly Dictionary<int, bool> MenuScenes = new Dictionary<int, bool>();

        /// <summary>
        /// The static constructor subscribes once, on the first use of Scenes. Loads before that
        /// are not dispatched.
        /// </summary>
        static Scenes()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Dispatch;
        }

        internal static event Action<Scene, LoadSceneMode> Loaded;

        // Every subscriber is called even if an earlier one throws; each error is logged.
        private static void Dispatch(Scene scene, LoadSceneMode mode)
        {
            var handlers = Loaded;
            if (handlers == null) return;
            foreach (Delegate one in handlers.GetInvocationList())
            {
                try { ((Action<Scene, LoadSceneMode>)one)(scene, mode); }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "Dispatch"); }
            }
        }

        internal static bool IsMenu(Scene scene)
        {
            int key = scene.handle;
            bool verdict;
            if (MenuScenes.TryGetValue(key, out verdict)) return verdict;
            // The DontDestroyOnLoad scene is counted with the main menu.
            string name = scene.name;
            verdict = name == MainMenu || name == "DontDestroyOnLoad";
            // Past 64 verdicts the whole map is cleared. Verdicts are cheap to recompute.
            if (MenuScenes.Count > 64) MenuScenes.Clear();
            MenuScenes[key] = verdict;
            return verdict;
        }

        internal static bool InMainMenu()
        {
            PauseManager pm = PauseManager.Instance;
            // A destroyed or absent PauseManager counts as not in the main menu.
            return pm != null && pm.inMainMenu;
        }

        internal static UnityEngine.Object[] FindAll(Type type)
        {
            // Passing true includes inactive objects.
            return UnityEngine.Object.FindObjectsOfType(type, true);
        }

        // Removes the entries whose keys have been destroyed.
        internal static void PruneGone<TKey, TValue>(Dictionary<TKey, TValue> saved) where TKey : UnityEngine.Object
        {
            // Keys are collected first, since removing during enumeration of Keys would throw.
            var gone = new List<TKey>();
            foreach (TKey key in saved.Keys)
                if (key == null) gone.Add(key);
            foreach (TKey key in gone)
                saved.Remove(key);
        }
    }
}
