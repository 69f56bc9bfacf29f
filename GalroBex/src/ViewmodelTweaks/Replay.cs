using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ViewmodelTweaks {
    // STREPLAY's replays are given this mod's values by reflection rather than by referencing its assembly. A part
    // whose fields are missing falls back to the game's own.
    internal static class Replay {
        /// <summary>
        /// False until Start has bound the getter, so also false when STREPLAY is absent.
        /// </summary>
        internal static bool Playing => _playing != null && _playing();

        private static Func<bool> _playing;
        private static FieldInfo _player, _cam, _weaponCam;

        internal static void Start() {
            Type player = AccessTools.TypeByName("Streplay.ReplayPlayer");
            MethodInfo getter = AccessTools.PropertyGetter(player, "Active");
            // A missing type or getter gives null here; the getter must be static because the
            // delegate is bound without a target.
            if (!(getter?.IsStatic ?? false)) {
                ViewmodelTweaksPlugin.Log.LogWarning("STREPLAY's replay player was not found: its replays show the game's own viewmodel and bullet trails.");
                return;
            }
            _playing = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter);

            Part("viewmodel", () => {
                Type kv = AccessTools.TypeByName("Streplay.KestrelViewmodels");
                string[] names = { "_hideWeapon", "_hideArms", "_mirror", "_fov", "_x", "_y", "_z", "_looked" };
                object[] values = { View.NoWeapon, View.NoArms, View.Mirror, View.Fov, View.X, View.Y, View.Z, true };
                FieldInfo[] fields = new FieldInfo[names.Length];
                // Every field is found before any is set, so one missing name leaves STREPLAY's
                // values untouched rather than half-set.
                for (int i = 0; i < names.Length; i++) {
                    fields[i] = Field(kv, names[i]);
                }
                for (int i = 0; i < names.Length; i++) {
                    fields[i].SetValue(null, values[i]);
                }
            });
            Part("bullet trails", () => {
                _player = Field(player, "Instance");
                _cam = Field(player, "_cam");
                // Set last: Trail checks only _weaponCam, which is non-null only when all three
                // fields were found.
                _weaponCam = Field(player, "_weaponCam");
            });
        }

        private static void Part(string name, Action install) {
            try {
                install();
                ViewmodelTweaksPlugin.Log.LogInfo($"STREPLAY replays use this mod's {name}.");
            } catch (Exception e) {
                ViewmodelTweaksPlugin.Log.LogWarning($"STREPLAY replays use the game's {name}: {e.Message}");
            }
        }

        // a missing field throws, so only that part falls back to the game's own
        private static FieldInfo Field(Type t, string name)
            => AccessTools.Field(t, name) ?? throw new Exception($"{name} not found");

        // A replay traces bullets from the head camera; the trail's end is moved by the offset between that camera and
        // the weapon camera it is seen through.
        internal static void Trail(global::Weapon w, ref Vector3 hitPoint) {
            if (_weaponCam == null || w.gameObject.layer != View.HeldLayer) {
                return;
            }
            object player = _player.GetValue(null);
            if (player == null) {
                return;
            }
            var head = _cam.GetValue(player) as Camera;
            var weapon = _weaponCam.GetValue(player) as Camera;
            LineRenderer trail = w.bulletTrailLocal;
            if (head == null || weapon == null || trail == null) {
                return;
            }
            // Keeps the hit's offset from the head camera, measured from the weapon camera: head
            // (0,2,0), weapon (0,0,0), hit (0,2,10) gives (0,0,10).
            hitPoint = weapon.transform.position + (hitPoint - head.transform.position);
            View.Lift(trail.gameObject);
        }
    }
}
