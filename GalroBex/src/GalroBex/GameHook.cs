/*
 * Keeps a registry of Harmony patch sets for game methods and attaches or removes each set to
 * match its condition. Add resolves the target by name and optional argument types, records
 * unresolved ones in Missing, builds the prefix, postfix and finalizer, and stores the hook
 * without patching anything. RefreshAll then checks every condition and patches or unpatches only
 * where the wanted state differs from the recorded one. Callers must therefore run RefreshAll
 * after Add and whenever a condition may have changed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace GalroBex
{
    /// <summary>
    /// A game method with its patches, applied only while its condition holds.
    /// </summary>
    internal sealed class GameHook
    {
        private static readonly List<GameHook> All = new List<GameHook>();

        /// Targets that could not be found in this build of the game.
        internal static readonly List<string> Missing = new List<string>();

        private readonly MethodBase _target;
        private readonly HarmonyMethod _prefix;
        private readonly HarmonyMethod _postfix;
        private readonly HarmonyMethod _finalizer;
        private readonly Func<bool> _needed;
        /// <summary>
        /// True while the patches are applied; it changes only after Patch or Unpatch returns
        /// without throwing.
        /// </summary>
        private bool _on;

        private GameHook(MethodBase target, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod finalizer, Func<bool> needed)
        {
            _target = target;
            _prefix = prefix;
            _postfix = postfix;
            _finalizer = finalizer;
            _needed = needed;
        }

        /// <summary>
        /// A null prefix, postfix or finalizer name adds no patch of that kind, and a priority
        /// below zero (the default -1) leaves Harmony's own priority in place.
        /// </summary>
        internal static void Add(Type type, string method, Type[] args, Type patches, string prefix, string postfix,
            Func<bool> needed, int prefixPriority = -1, int postfixPriority = -1, string finalizer = null)
        {
            MethodInfo target = args == null
                ? AccessTools.Method(type, method)
                : AccessTools.Method(type, method, args);
            // An unresolved target is logged as "Type.method" and gets no hook, so later refreshes
            // never touch it.
            if (target == null)
            {
                Missing.Add(type.Name + "." + method);
                return;
            }

            HarmonyMethod pre = prefix == null ? null : GalroBexPlugin.Patch(patches, prefix);
            HarmonyMethod post = postfix == null ? null : GalroBexPlugin.Patch(patches, postfix);
            if (pre != null && prefixPriority >= 0)
                pre.priority = prefixPriority;
            if (post != null && postfixPriority >= 0)
                post.priority = postfixPriority;
            HarmonyMethod fin = finalizer == null ? null : GalroBexPlugin.Patch(patches, finalizer);

            All.Add(new GameHook(target, pre, post, fin, needed));
        }

        internal static void RefreshAll()
        {
            foreach (GameHook hook in All)
                hook.Refresh();
        }

        private void Refresh()
        {
            bool want = _needed();
            // Condition unchanged: returning here keeps repeated refreshes from patching twice.
            if (want == _on)
                return;

            try
            {
                if (want)
                {
                    GalroBexPlugin.Harmony.Patch(_target, _prefix, _postfix, null, _finalizer);
                }
                else
                {
                    // Each patch is removed by its own method, so other patches on the same target
                    // stay.
                    if (_prefix != null)
                        GalroBexPlugin.Harmony.Unpatch(_target, _prefix.method);
                    if (_postfix != null)
                        GalroBexPlugin.Harmony.Unpatch(_target, _postfix.method);
                    if (_finalizer != null)
                        GalroBexPlugin.Harmony.Unpatch(_target, _finalizer.method);
                }
                // Reached only on success; after an exception _on keeps its old value and the next
                // refresh retries.
                _on = want;
            }
            catch (Exception e)
            {
                GalroBexPlugin.LogErrorOnce(e, "Refresh");
            }
        }
    }
}
