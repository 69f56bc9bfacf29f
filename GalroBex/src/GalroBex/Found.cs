using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GalroBex
{
    internal static class Found
    {
        private static int _frame = -1;
        private static MonoBehaviour[] _all;
        private static Dictionary<Type, List<MonoBehaviour>> _byType;

        /// Every loaded script, read once per frame and shared by all callers in that frame.
        internal static MonoBehaviour[] All()
        {
            int frame = Time.frameCount;
            // One read per frame. For example, ten callers in frame 500 share one array, and the
            // first call in frame 501 reads again.
            if (_all == null || frame != _frame)
            {
                _all = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
                // The sorted map belongs to the old array and is rebuilt from the new one when
                // asked for.
                _byType = null;
                _frame = frame;

                // The array is released a couple of frames later so it is not kept alive
                // for good.
                if (!_forgetQueued)
                {
                    // Only one release is pending at a time. If starting it fails, the flag is
                    // reset so a later read can try again.
                    _forgetQueued = true;
                    try { Host.Run(ForgetLater()); }
                    catch { _forgetQueued = false; }
                }
            }
            return _all;
        }

        private static bool _forgetQueued;

        private static IEnumerator ForgetLater()
        {
            // Two yields: an array read in frame 100 is checked around frame 102.
            yield return null;
            yield return null;
            _forgetQueued = false;

            // Only if nobody rebuilt it in the current frame.
            if (Time.frameCount != _frame)
            {
                _all = null;
                _byType = null;
            }
        }

        /// Sorted once per frame, so each kind is then a dictionary hit.
        private static Dictionary<Type, List<MonoBehaviour>> ByType()
        {
            MonoBehaviour[] all = All();
            if (_byType != null)
                return _byType;

            Dictionary<Type, List<MonoBehaviour>> map = new Dictionary<Type, List<MonoBehaviour>>();

            foreach (MonoBehaviour c in all)
            {
                // Skips only real nulls. Destroyed scripts are still sorted here and filtered out
                // in Of.
                if (ReferenceEquals(c, null))
                    continue;
                Type t = c.GetType();
                List<MonoBehaviour> list;
                if (!map.TryGetValue(t, out list))
                    map[t] = list = new List<MonoBehaviour>();
                list.Add(c);
            }

            return _byType = map;
        }

        /// <summary>
        /// Every object whose script is <paramref name="kind"/> or derives from it.
        /// </summary>
        internal static List<MonoBehaviour> Of(Type kind)
        {
            // A fresh list on each call, so callers can change it without touching the cache.
            List<MonoBehaviour> match = new List<MonoBehaviour>();

            // Matching is by concrete type, so asking for a base type collects the list of every
            // subclass.
            foreach (KeyValuePair<Type, List<MonoBehaviour>> pair in ByType())
                if (kind.IsAssignableFrom(pair.Key))
                    foreach (MonoBehaviour c in pair.Value)
                        if (c != null)
                            match.Add(c);

            return match;
        }
    }
}
