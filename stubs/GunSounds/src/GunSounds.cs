// Stand-in for the GunSounds plug-in (another mod, not available here): it looks for the weapons in play once a second.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace GunSounds
{
    [BepInPlugin("gunsounds.straftat.gunsounds", "GunSounds", "2.2.0")]
    public class GunSoundsPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            if (Time.realtimeSinceStartup - Registry.lastScan < 1f) return;
            Registry.lastScan = Time.realtimeSinceStartup;
            Registry.Scan();
        }
    }

    public static class Registry
    {
        public static float lastScan = -10f;
        public static readonly List<Weapon> Weapons = new List<Weapon>();

        // Searches every loaded object for the weapons whose sounds it replaces.
        public static void Scan()
        {
            Weapons.Clear();
            Weapons.AddRange(Object.FindObjectsOfType<Weapon>(true));
        }
    }
}
