using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GalroBex
{
    /// <summary>
    /// Owns one hidden, persistent object that runs coroutines and carries the added components.
    /// </summary>
    internal static class Host
    {
        private static GameObject _go;
        private static Runner _run;
        private static readonly List<Type> Added = new List<Type>();

        /// Fires when <see cref="Go"/> creates a fresh object after components had already
        /// been added, so long-lived helpers can set themselves up again.
        internal static event Action Recreated;

        /// The host object, created on first use, hidden and kept across scene loads.
        ///
        /// When something destroys the object, the scripts asked for so far are added again
        /// and <see cref="Recreated"/> fires.
        private static GameObject Go()
        {
            if (_go == null)
            {
                _go = new GameObject("GalroBex") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(_go);
                // A new Runner comes with every new object, so _run always belongs to the current
                // _go.
                _run = _go.AddComponent<Runner>();

                if (Added.Count > 0)
                {
                    foreach (Type t in Added)
                        _go.AddComponent(t);

                    // Copied to a local so the null check and the call see the same handlers.
                    Action back = Recreated;
                    if (back != null)
                    {
                        try { back(); }
                        catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "Go"); }
                    }
                }
            }
            return _go;
        }

        internal static Coroutine Run(IEnumerator routine)
        {
            Go();
            // Go() comes first, so after the host is destroyed the routine starts on the fresh
            // Runner. Routines on the old object ended with it.
            return _run.StartCoroutine(routine);
        }

        internal static T Add<T>() where T : Component
        {
            GameObject go = Go();
            T existing = go.GetComponent<T>();
            // Recorded even when the component is already there, so a recreated host gets it
            // again.
            if (!Added.Contains(typeof(T)))
                Added.Add(typeof(T));
            // Returns the existing component rather than adding a second one of the same type.
            return existing != null ? existing : go.AddComponent<T>();
        }

        private sealed class Runner : MonoBehaviour
        {
        }
    }
}
