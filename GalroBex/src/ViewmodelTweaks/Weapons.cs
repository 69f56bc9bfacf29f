using System;
using System.Collections.Generic;

namespace ViewmodelTweaks {
    // Held weapons are recognized by name: a handful of aliases, or the Weapon enum's own names.
    internal static class Weapons {
        private static readonly Dictionary<string, Weapon> Aliases = new(StringComparer.OrdinalIgnoreCase) {
            { "sword", Weapon.Flamberge }, { "pistol", Weapon.Gun }, { "ak", Weapon.AK_K }, { "ak-k", Weapon.AK_K },
            { "ar", Weapon.AR15 }, { "torrent", Weapon.DF_Torrent }, { "golden impetus", Weapon.Impetus },
            { "smith carbine", Weapon.SmithCarbine }, { "sawed off", Weapon.SawedOff }, { "beam load", Weapon.BeamLoad },
            { "hand canon", Weapon.HandCanon }, { "blank state", Weapon.BlankState }, { "dual launcher", Weapon.DualLauncher },
            { "glaive gun", Weapon.GlaiveGun }, { "rocket launcher", Weapon.RocketLauncher }, { "gamma gen 2", Weapon.GammaGen2 },
            { "hk caws", Weapon.HK_Caws }, { "hill h15", Weapon.Hill_H15 },
        };

        // the enum's own names, every value but None
        private static readonly Dictionary<string, Weapon> ByName = Names();

        /// <summary>
        /// Reading the tables forces both to be built now, not at the first real lookup.
        /// </summary>
        internal static void Touch() => FromName("pistol"); // builds the tables

        private static Dictionary<string, Weapon> Names() {
            var names = new Dictionary<string, Weapon>(StringComparer.OrdinalIgnoreCase);
            foreach (Weapon w in Enum.GetValues(typeof(Weapon))) {
                if (w != Weapon.None) {
                    names[w.ToString()] = w;
                }
            }
            return names;
        }

        internal static string Label(Weapon w) => w switch {
            Weapon.Gun => "pistol",
            Weapon.AK_K => "AK-K",
            _ => w.ToString().Replace('_', ' '),
        };

        // an alias, or the enum's name with dashes as underscores and no spaces
        internal static Weapon FromName(string n) {
            if (string.IsNullOrEmpty(n)) {
                return Weapon.None;
            }
            // Unity names instantiated copies with a "(Clone)" suffix; "AK-K(Clone)" becomes
            // "AK-K", which the aliases match.
            n = n.Replace("(Clone)", "").Trim();
            // Aliases are tried first; otherwise "hk-caws" becomes "hk_caws" and "Smith Carbine"
            // becomes "SmithCarbine", matched ignoring case.
            return Aliases.TryGetValue(n, out Weapon a) ? a
                : ByName.TryGetValue(n.Replace("-", "_").Replace(" ", ""), out Weapon w) ? w : Weapon.None;
        }

        // the held object's name, or else its item's weapon name
        internal static Weapon Of(UnityEngine.GameObject held) {
            Weapon w = FromName(held.name);
            if (w != Weapon.None) {
                return w;
            }
            // Only reached when the object's name matches nothing; a held object without an
            // ItemBehaviour gives None.
            ItemBehaviour item = held.GetComponent<ItemBehaviour>();
            return item != null ? FromName(item.weaponName) : Weapon.None;
        }
    }
}
