using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace Monolith
{
    // extra keys for jump, keys of their own for the taunts, and the game's swap weapons key
    // kept in a file of its own. nothing the game asks for is taken away from it
    internal static class Keys
    {
        internal static readonly ConfigEntry<string>[] Taunt = new ConfigEntry<string>[10];

        internal const string Off = "none";
        internal static ConfigEntry<string> Jump1, Jump2, Swap;

        // a key in a file of its own
        private static ConfigFile _swapFile;
        private static string _oldSwap;  // the key it had, until the file is ready to hold it
        private static bool _swapSync;   // the game's own key is being written back, not a new one

        private static readonly Dictionary<ConfigEntry<string>, InputAction> Actions = new Dictionary<ConfigEntry<string>, InputAction>();
        private static int _tauntHits;

        internal const string Wheel = "<Mouse>/scroll";

        private const BindingFlags BF = BindingFlags.Static | BindingFlags.NonPublic;

        // the frame each taunt key was last pressed on
        private static readonly int[] TauntFrame = new int[] { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };

        // which way of the scroll wheel the jump keys use
        private static bool _jumpUp, _jumpDown;
        internal static void Bind(ConfigFile c)
        {
            Jump1 = c.Bind("Keys", "Extra Jump", "", "A second jump key, next to your own. A key, a mouse button, scroll up or scroll down.");
            Jump2 = c.Bind("Keys", "Extra Jump 2", "", "A third jump key. Scroll up on one and scroll down on the other puts jump on the whole wheel.");
            // the key an older version kept in this file: read once, taken out, and moved over later
            var old = c.Bind("Keys", "Swap Weapons", "", "");
            // removing the entry and saving takes the old line out of this file, so it is never
            // read a second time.
            _oldSwap = old.Value; c.Remove(old.Definition); c.Save();
            _swapFile = new ConfigFile(Path.Combine(Paths.CachePath, "MONOLITH.swap.cfg"), false) { SaveOnConfigSet = false };
            Swap = _swapFile.Bind("Keys", "Swap Weapons", Keys.Wheel, "The game's own swap weapons key.");
            for (int i = 0; i < 10; i++)
                Taunt[i] = c.Bind("Keys", "Taunt " + (i + 1),
                    "", "The taunt the game has on number key " + ((i + 1) % 10) + ". Empty: that key.");
        }
        internal static void Install(Harmony h)
        {
            // SyncSwap sets Swap.Value from the game, and the flag stops that value being written
            // back as a new override.
            Swap.SettingChanged += (s, a) => { if (!_swapSync) WriteSwap(Swap.Value); };
            // the old key is moved over to the game once a scene has loaded
            if (!string.IsNullOrEmpty(_oldSwap))
                SceneManager.sceneLoaded += MoveOldSwap;
            // a scroll that is on a jump key does not also drop
            var drop = AccessTools.Method(typeof(PlayerPickup), "HandleDrop");
            if (drop != null)
                h.Patch(drop, prefix: new HarmonyMethod(typeof(Keys).GetMethod(nameof(WheelPrefix), BF)));
            // and the taunts: every Input.GetKeyDown in the game's taunt method asks TauntDown instead
            var taunt = AccessTools.Method(typeof(FirstPersonController), "HandleTaunt");
            if (taunt != null)
            {
                h.Patch(taunt, transpiler: new HarmonyMethod(typeof(Keys).GetMethod(nameof(TauntTr), BF)));
                // only logged; the patch stays in place whatever the count is.
                if (_tauntHits != 20)
                    BundlePlugin.Log.LogInfo("Keys: the game asks for a taunt key in " + _tauntHits + " places (20 expected).");
            }
            // an older form of no key
            if (Jump1.Value == Off) Jump1.Value = "";
            if (Jump2.Value == Off) Jump2.Value = "";
            foreach (var each in All())
            {
                each.SettingChanged += (s, a) => Listen(each);
                Listen(each);
            }
        }

        private static IEnumerable<ConfigEntry<string>> All()
        {
            yield return Jump1; yield return Jump2; foreach (var c in Taunt) yield return c;
        }
        private static void Listen(ConfigEntry<string> e)
        {
            try
            {
                // the previous action is disabled and disposed before a new one is made, otherwise
                // the old key would keep firing too.
                if (Actions.TryGetValue(e, out var old)) { old.Disable(); old.Dispose(); Actions.Remove(e); }
                var b = e.Value;
                if (!string.IsNullOrEmpty(b) && b != Off)
                {
                    var a = new InputAction("MONOLITH " + e.Definition.Key, InputActionType.Button, b);
                    // the taunt ones are not jump: each one remembers the frame it was pressed on, and
                    // the game asks once for every key - so a matching ask gets the same answer every
                    // time it is asked in that frame
                    int t = Array.IndexOf(Taunt, e);
                    if (t >= 0)
                        a.performed += ctx => TauntFrame[t] = Time.frameCount;
                    else
                        a.performed += Jump;
                    a.Enable();
                    Actions[e] = a;
                }
                // recomputed over every jump entry, because one changed entry can free or claim a
                // wheel direction that another still uses.
                _jumpUp = _jumpDown = false;
                foreach (var c in All())
                    if (c.Value != null && c.Value.IndexOf("/scroll", StringComparison.Ordinal) >= 0)
                    {
                        bool up = c.Value.EndsWith("/up", StringComparison.Ordinal);
                        bool down = c.Value.EndsWith("/down", StringComparison.Ordinal);
                        // a scroll path with neither /up nor /down is the whole wheel and claims
                        // both ways, so "<Mouse>/scroll" sets both flags while "<Mouse>/scroll/up"
                        // sets only the up one.
                        if (up || !down) _jumpUp = true;
                        if (down || !up) _jumpDown = true;
                    }
            }
            catch (Exception ex)
            {
                BundlePlugin.Log.LogWarning("Keys: " + e.Definition.Key + " could not be set to " + e.Value + ": " + ex.Message);
            }
        }

        // out of every menu and the chat, the same as the game's own keys
        private static void Jump(InputAction.CallbackContext ctx)
        {
            try
            {
                // this one sits outside the game's own action list, so it asks on its own
                if (BundleMenu.Opened) return;
                // the game's pause menu and chat both block the extra jump keys.
                if (PauseManager.Instance != null && (PauseManager.Instance.pause || PauseManager.Instance.chatting)) return;
                var ctrl = Settings.Instance != null ? Settings.Instance.localPlayer : null;
                if (ctrl == null || !ctrl.isActiveAndEnabled) return;
                ctrl.Jump(ctx);
            }
            catch (Exception) { }
        }

        // a scroll the jump keys use does not drop as well; any other scroll is left to the game
        private static bool WheelPrefix(InputAction.CallbackContext __0)
        {
            if (!_jumpUp && !_jumpDown) return true;
            var c = __0.control;
            if (c == null || !(c.device is Mouse) || c.path.IndexOf("/scroll", StringComparison.Ordinal) < 0) return true;
            bool up;
            if (c.path.EndsWith("/up", StringComparison.Ordinal)) up = true;
            else if (c.path.EndsWith("/down", StringComparison.Ordinal)) up = false;
            else // the whole wheel
            {
                // for a whole-wheel control the direction comes from the mouse's current scroll; a
                // zero reading gives no direction, so the drop goes ahead.
                float y = 0; try { y = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0; } catch { }
                if (y == 0) return true; up = y > 0;
            }
            // false makes Harmony skip HandleDrop, so a scroll only stops the drop in a direction
            // a jump key has claimed.
            return up ? !_jumpUp : !_jumpDown;
        }

        // the game's swap weapons action and its first binding that is neither part of a composite
        // nor a gamepad's
        private static InputAction SwapAction(out int index)
        {
            index = -1;
            if (InputManager.inputActions == null) return null;
            var a = InputManager.inputActions.Player.ChangeWeapon;
            for (int i = 0; i < a.bindings.Count; i++)
            {
                var b = a.bindings[i];
                // composite parts and gamepad bindings are skipped, so only a plain key or mouse
                // binding is edited.
                if (!b.isComposite && !b.isPartOfComposite && (b.path ?? "").IndexOf("Gamepad", StringComparison.Ordinal) < 0)
                { index = i; return a; }
            }
            return null;
        }
        internal static bool SyncSwap()
        {
            try
            {
                var a = SwapAction(out int b);
                // the game's actions are not ready yet, and the old key stays pending so the next
                // scene load tries again.
                if (a == null) return true;
                // cleared before it is written so it moves only once; an empty old key is dropped
                // without touching the game's binding.
                if (_oldSwap != null) { var k = _oldSwap; _oldSwap = null; if (k.Length > 0) WriteSwap(k); }
                var e = a.bindings[b].effectivePath;
                if (e != Swap.Value) { _swapSync = true; try { Swap.Value = e; } finally { _swapSync = false; } }
            }
            catch (Exception) { }
            return true;
        }
        private static void MoveOldSwap(Scene scene, LoadSceneMode mode)
        {
            SyncSwap();
            // it unsubscribes only once the old key has been taken; until then every scene load
            // retries it.
            if (_oldSwap == null) SceneManager.sceneLoaded -= MoveOldSwap; // done the one time it mattered
        }
        // the game's own key: no key or the game's default takes the override away, and the game's
        // settings keep what is left
        private static void WriteSwap(string path)
        {
            try
            {
                var a = SwapAction(out int b);
                if (a == null) return;
                // a path equal to the default binding removes the override, so overridePath
                // becomes null and an empty string is stored.
                if (string.IsNullOrEmpty(path) || path == a.bindings[b].path) a.RemoveBindingOverride(b); else a.ApplyBindingOverride(b, path);
                PlayerPrefs.SetString(GameConfig.BindKey(a, b), a.bindings[b].overridePath ?? "");
                PlayerPrefs.Save();
            }
            catch (Exception ex) { BundlePlugin.Log.LogWarning("Keys: Swap weapons could not be set to " + path + ": " + ex.Message); }
        }

        // what the menu writes for no key: blank for the jumps, off for the rest, whose blank means the game's own key
        internal static string NoKey(ConfigEntryBase row) { return row == Jump1 || row == Jump2 ? "" : Off; }

        private static IEnumerable<CodeInstruction> TauntTr(IEnumerable<CodeInstruction> ins)
        {
            var ask = AccessTools.Method(typeof(Input), "GetKeyDown", new[] { typeof(KeyCode) });
            var mine = AccessTools.Method(typeof(Keys), nameof(TauntDown));
            foreach (var i in ins)
            {
                // both methods take a KeyCode and return a bool, so only the call target changes
                // and the stack stays the same.
                if (ask != null && i.Calls(ask)) { i.operand = mine; _tauntHits++; }
                yield return i;
            }
        }
        internal static bool TauntDown(KeyCode asked)
        {
            // no taunts while the menu is open
            if (BundleMenu.Opened) return false;
            // number keys 1 to 9 and 0: an empty one keeps the game's own key, a set one replaces it
            int i = asked == KeyCode.Alpha0 ? 9 : (int)asked - (int)KeyCode.Alpha1;
            // any key other than a number key is answered by the game's own input as before.
            if (i < 0 || i > 9) return Input.GetKeyDown(asked);
            var b = Taunt[i].Value;
            if (string.IsNullOrEmpty(b)) return Input.GetKeyDown(asked);
            // true for every ask in the frame the action fired, so the game's repeated asks for
            // one key all agree; "none" never fires.
            return b != Off && TauntFrame[i] == Time.frameCount;
        }

        internal static string Taken(ConfigEntryBase row, string got)
        {
            // any scroll picked for swap weapons means the whole wheel
            return row == Swap && got != null && got.StartsWith(Wheel, StringComparison.Ordinal) ? Wheel : got;
        }

        // a key path the way the menu shows it
        internal static string Name(string path, string empty)
        {
            if (string.IsNullOrEmpty(path)) return empty;
            if (path == Off) return "off";
            if (path == Wheel) return "scroll wheel";
            if (path == "<Mouse>/scroll/up") return "scroll up";
            if (path == "<Mouse>/scroll/down") return "scroll down";
            int slash = path.LastIndexOf('/');
            var what = slash >= 0 ? path.Substring(slash + 1) : path;
            if (path.StartsWith("<Mouse>", StringComparison.Ordinal))
                return what == "middleButton" ? "mouse 3" : what == "backButton" ? "mouse 4" : what == "forwardButton" ? "mouse 5" : what;
            return what;
        }

        // either enter key held down
        internal static bool EnterHeld()
        {
            var k = Keyboard.current;
            return k != null && (k.enterKey.isPressed || k.numpadEnterKey.isPressed);
        }

        internal static string Pressed()
        {
            try
            {
                var m = Mouse.current;
                if (m != null)
                {
                    if (m.middleButton.wasPressedThisFrame) return "<Mouse>/middleButton";
                    if (m.backButton.wasPressedThisFrame) return "<Mouse>/backButton";
                    if (m.forwardButton.wasPressedThisFrame) return "<Mouse>/forwardButton";
                    // the buttons are checked first, then the scroll, then the keyboard; the first
                    // match wins.
                    float sy = m.scroll.ReadValue().y;
                    if (sy > 0) return "<Mouse>/scroll/up";
                    if (sy < 0) return "<Mouse>/scroll/down";
                }
                var k = Keyboard.current;
                if (k != null && k.anyKey.wasPressedThisFrame)
                    foreach (var ctl in k.allKeys)
                        if (ctl != null && ctl.wasPressedThisFrame)
                            return "<Keyboard>/" + ctl.name;
            }
            catch (Exception) { }
            return null;
        }
    }
}
