using DG.Tweening;
using HarmonyLib;
using UnityEngine;

namespace GalroBex
{
    /// <summary>
    /// Items without a parent are kept where they are during the game's start-up handling.
    ///
    /// While Start runs, such an item is flagged as dispenser-started; afterwards the flag
    /// is cleared and the item gets its floating motion from its own position.
    /// </summary>
    internal static class LooseItems
    {
        /// <summary>
        /// A reference to the private groundMov field. The postfix stores its own tween there.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemBehaviour, Tween> GroundMove =
            AccessTools.FieldRefAccess<ItemBehaviour, Tween>("groundMov");

        internal static void Install()
        {
            GameHook.Add(typeof(ItemBehaviour), "Start", null,
                typeof(LooseItems), nameof(StartPrefix), nameof(StartPostfix), () => true, 0, 0);
            GameHook.RefreshAll();
        }

        private static void StartPrefix(ItemBehaviour __instance, out bool __state)
        {
            // Parented items, items already marked as dispenser-started and the held pig item are
            // left to the game's own handling.
            __state = __instance.transform.parent == null && !__instance.dispenserStart
                      && __instance.gameObject.name != "Pig Held Item";
            // __state records that this prefix set the flag, so the postfix undoes only its own
            // change.
            if (__state)
                __instance.dispenserStart = true;
        }

        private static void StartPostfix(ItemBehaviour __instance, bool __state)
        {
            if (!__state)
                return;

            __instance.dispenserStart = false;

            Transform t = __instance.transform;
            // Loops forever, rising half a unit from the current local position and back, 1.4 s
            // each way.
            GroundMove(__instance) = t.DOLocalMove(t.localPosition + Vector3.up / 2f, 1.4f, false)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo);
        }
    }
}
