/*
 * Groups one weapon's config entries. A slot counts as used when its weapon isn't None, and
 * Entries lists all six entries for bulk hiding.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ViewmodelTweaks;

internal sealed class Slot
{
    internal ConfigEntry<Weapon> Weapon = null!;
    internal ConfigEntry<float> Fov = null!, X = null!, Y = null!, Z = null!;
    internal ConfigEntry<bool> NoArms = null!;

    internal bool Used => Weapon.Value != global::ViewmodelTweaks.Weapon.None;
    internal IEnumerable<ConfigEntryBase> Entries => [Weapon, Fov, X, Y, Z, NoArms];
}
