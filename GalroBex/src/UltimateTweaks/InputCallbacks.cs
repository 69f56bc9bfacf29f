/*
 * Finds input callbacks whose target Unity object is destroyed and can unhook them. Ready looks
 * up, once, the private started, performed and canceled lists of InputAction, plus that list
 * type's length and indexer. Scan walks each action in the player's control asset and reads every
 * list through those members. It counts the delegates and the dead ones, then unsubscribes the
 * dead through the public events.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UltimateTweaks
{
    /* Callbacks on the player's input actions whose target object has been destroyed
       stay in the actions' callback lists; they are found here by reflection. */
    internal static class InputCallbacks
    {
        /// <summary>
        /// Dead callbacks of the current action, each paired with 0, 1 or 2 for the list it came
        /// from. The list is reused for each action.
        /// </summary>
        private static readonly List<KeyValuePair<int, Delegate>> dead = new List<KeyValuePair<int, Delegate>>();
        private static FieldInfo[] lists;
        private static PropertyInfo length, item;
        private static bool looked, ok;

        private static bool Ready()
        {
            // The lookup runs once. A failure is remembered, and every later Scan returns zero
            // counts.
            if (looked) return ok;
            looked = true;
            try
            {
                Type t = typeof(InputAction);
                lists = new FieldInfo[3];
                lists[0] = t.GetField("m_OnStarted", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                lists[1] = t.GetField("m_OnPerformed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                lists[2] = t.GetField("m_OnCanceled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // All three fields must exist because Scan indexes each of them. The length and
                // indexer come from the first field's type and are used on all three.
                if (lists[0] == null || lists[1] == null || lists[2] == null) return false;
                length = lists[0].FieldType.GetProperty("length", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                item = lists[0].FieldType.GetProperty("Item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                ok = length != null && item != null;
            }
            catch { ok = false; }
            return ok;
        }

        /* total asked about and of those the target is gone, and removes the dead from the lists */
        public static void Scan(bool remove, out int total, out int gone)
        {
            total = 0; gone = 0;
            PlayerControls controls = InputManager.inputActions;
            if (controls == null || !Ready()) return;
            object[] idx = new object[1];
            foreach (InputAction a in controls.asset)
            {
                dead.Clear();
                for (int m = 0; m < 3; m++)
                {
                    object list = lists[m].GetValue(a);
                    int n = (int)length.GetValue(list, null);
                    for (int i = 0; i < n; i++)
                    {
                        idx[0] = i;
                        Delegate del = item.GetValue(list, idx) as Delegate;
                        if (del == null) continue;
                        total++;
                        UnityEngine.Object o = del.Target as UnityEngine.Object;
                        // Unity's == reports a destroyed object as null while the reference is
                        // still set, so only destroyed objects match here. Static callbacks and
                        // non-Unity targets never count as gone.
                        if ((object)o != null && o == null) /* destroyed native object */
                        {
                            gone++;
                            if (remove) dead.Add(new KeyValuePair<int, Delegate>(m, del));
                        }
                    }
                }
                // Removal waits until all three lists are read, so no list changes while it is
                // being indexed. Delegates of any other type are counted but left in place.
                foreach (KeyValuePair<int, Delegate> kv in dead)
                {
                    Action<InputAction.CallbackContext> cb = kv.Value as Action<InputAction.CallbackContext>;
                    if (cb == null) continue;
                    if (kv.Key == 0) a.started -= cb;
                    else if (kv.Key == 1) a.performed -= cb;
                    else a.canceled -= cb;
                }
            }
            dead.Clear();
        }
    }
}
