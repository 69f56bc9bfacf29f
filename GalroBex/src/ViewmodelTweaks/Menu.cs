/*
 * Builds this mod's page in Mod Menu. The per-weapon config entries are hidden from the stock
 * list, and a content builder adds an "Add weapon..." button in their place. Menu.Rows pairs each
 * slot with the GameObjects of its controls, and AddRow holds the button. Refresh sets their
 * visibility from the slots, and Keep re-hides the unused rows while the page is open. Every edit
 * writes straight to a config entry and then calls ViewmodelTweaksPlugin.Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ModMenu.Api;
using ModMenu.Behaviours.OptionList.Dummies;
using UnityEngine;

namespace ViewmodelTweaks;

internal static class Menu
{
    internal static readonly List<KeyValuePair<Slot, List<GameObject>>> Rows = new();
    internal static GameObject? AddRow;

    internal static void Register()
    {
        Page.Register();
    }

    internal static void HideOld(ConfigEntryBase[] entries)
    {
        Page.HideOld(entries);
    }

    /// <summary>
    /// Acts only while the first row's first object has a parent that is active in the hierarchy,
    /// so nothing happens while the page is closed. It only hides rows and never shows them, so
    /// repeated calls are harmless. The button toggles when its active state equals "all slots
    /// used". For example, with all slots used and the button active, true == true, so it is
    /// switched off.
    /// </summary>
    internal static void Keep()
    {
        if (Rows.Count == 0) return;
        var head = Rows[0].Value;
        var panel = head.Count > 0 ? head[0] : null;
        if (panel == null || panel!.transform.parent == null || !panel.transform.parent.gameObject.activeInHierarchy) return;

        foreach (var pair in Rows)
            if (!pair.Key.Used)
                foreach (var go in pair.Value)
                    if (go != null && go!.activeSelf)
                        go.SetActive(false);

        if (AddRow != null && AddRow!.activeSelf == ViewmodelTweaksPlugin.Slots.All(s => s.Used))
            AddRow!.SetActive(!AddRow!.activeSelf);
    }

    /// <summary>
    /// Makes each row object active exactly when its slot is used, and touches only the objects
    /// that differ. The button stays shown while any slot is free.
    /// </summary>
    internal static void Refresh()
    {
        foreach (var pair in Rows)
            foreach (var go in pair.Value)
                if (go != null && go!.activeSelf != pair.Key.Used)
                    go.SetActive(pair.Key.Used);

        if (AddRow != null) AddRow!.SetActive(!ViewmodelTweaksPlugin.Slots.All(s => s.Used));
    }
}

internal static class Page
{
    private static System.Reflection.FieldInfo? info, guid;

    internal static void Register()
    {
        // Every slot's entries are hidden because the page draws its own controls for them.
        ModMenuCustomisation.HideEntries(ViewmodelTweaksPlugin.Slots.SelectMany(s => s.Entries));
        ModMenuCustomisation.SetPluginDescription(
            "Viewmodel FOV, position, sway, bob and arms. " +
            "Below: weapons with their own values; every other weapon uses the general ones.");
        ModMenuCustomisation.RegisterContentBuilder(Build);

        // Reflection path used to read a mod's guid: the info field on Mod, then the guid field on
        // that field's type. Both are stored for HasOptions.
        var modType = AccessTools.TypeByName("ModMenu.Mods.Mod");
        info = AccessTools.Field(modType, "info");
        guid = AccessTools.Field(info.FieldType, "guid");
        new HarmonyLib.Harmony("brarafen.straftat.viewmodeltweaks.menu")
            .Patch(AccessTools.PropertyGetter(modType, "HasAnyConfigs"),
                   postfix: new HarmonyMethod(typeof(Page), nameof(HasOptions)));
    }

    // Mod Menu hides the top entry without configs. Ours has no entry but a panel.
    private static void HasOptions(object __instance, ref bool __result)
    {
        // Only turns false into true, and only for this plugin's guid; every other mod keeps the
        // original result.
        if (!__result && (string)guid!.GetValue(info!.GetValue(__instance))! == "brarafen.straftat.viewmodeltweaks") __result = true;
    }

    internal static void HideOld(ConfigEntryBase[] entries)
    {
        ModMenuCustomisation.HideEntries(entries);
    }

    /// <summary>
    /// Maps each slot to the action that fills its row when the add button picks that slot.
    /// </summary>
    private static readonly Dictionary<Slot, Action> Adders = new();

    private static void Build(OptionListContext c)
    {
        var add = c.AppendButton("Add weapon...", () =>
        {
            // Takes the first free slot in list order; when all slots are used, the click does
            // nothing.
            var slot = ViewmodelTweaksPlugin.Slots.FirstOrDefault(s => !s.Used);
            if (slot == null) return;
            // The slot's adder fills it first, so Changed and Refresh see it as used and make its
            // rows visible.
            Adders[slot].Invoke();
            ViewmodelTweaksPlugin.Changed();
            Menu.Refresh();
        });
        add.SetHover("The viewmodel the game shows is the weapon's world model: it decides the tweaks.\n" +
                     "Ground sways don't carry over, they are on other models.\n\nThe sliders are config entries too: open them as files on your PC.");
        // Kept so Menu can hide the button once every slot is used.
        Menu.AddRow = add.gameObject;
    }

    private static ModMenu.Behaviours.OptionList.ValueControllers.BoxedValueController Slider(
        OptionListContext c, List<GameObject> rows, string name, ConfigEntry<float> entry, float min, float max)
    {
        // The getter reads the entry itself rather than a copy of its value.
        var s = c.AppendNumericSlider(name, () => entry.Value, v =>
        {
            entry.Value = v;
            ViewmodelTweaksPlugin.Changed();
        }, min, max);
        // Recorded in the caller's row list so Menu shows and hides the slider together with its
        // slot.
        rows.Add(s.gameObject);
        return s;
    }

    private sealed class Row
    {
        /// <summary>
        /// head is the row's title text object; refresh holds callbacks that reload the row's
        /// controls.
        /// </summary>
        public Slot slot = null!; public object head = null!; public List<Action> refresh = null!;

        internal Weapon GetWeapon() { return slot.Weapon.Value; }

        internal void SetWeapon(Weapon v)
        {
            slot.Weapon.Value = v;
            // The label is left unchanged for None, since Refresh then hides the row.
            if (v != Weapon.None) { ((TextDummy)head).Text = Weapons.Label(v); }
            ViewmodelTweaksPlugin.Changed();
            Menu.Refresh();
        }
        internal bool GetNoArms() { return slot.NoArms.Value; }
        internal void SetNoArms(bool v) { slot.NoArms.Value = v; ViewmodelTweaksPlugin.Changed(); }

        internal void Remove()
        {
            // Clearing the weapon marks the slot unused; its other values stay until Fill resets
            // them.
            slot.Weapon.Value = Weapon.None;
            ViewmodelTweaksPlugin.Changed();
            Menu.Refresh();
        }

        // New row: first weapon not already used, with its values back at their defaults.
        internal void Fill()
        {
            // Enum order decides which weapon a new row gets, and a weapon held by any slot, this
            // one included, is skipped.
            var w = Enum.GetValues(typeof(Weapon)).Cast<Weapon>()
                .FirstOrDefault(w => w != Weapon.None && ViewmodelTweaksPlugin.Slots.All(o => o.Weapon.Value != w));
            if (w == Weapon.None) return;
            // Default all values.
            foreach (var e in new ConfigEntryBase[] { slot.Fov, slot.X, slot.Y, slot.Z, slot.NoArms }) e.BoxedValue = e.DefaultValue;
            // The weapon is set after the reset, so the slot becomes used already holding default
            // values; the refresh callbacks then let each control reread its entry.
            slot.Weapon.Value = w;
            ((TextDummy)head).Text = Weapons.Label(w);
            foreach (var r in refresh) { r(); }
        }
    }
}
