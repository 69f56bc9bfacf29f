/*
 * Recolours the outline of the materials an item is drawn with while it is focused. After each
 * focus, FocusPostfix reads the item's material list. The first time it recolours a material, it
 * records that material's outline colour by instance id, then sets the colour the setting derives
 * from that record. When the setting returns to default, Restore puts the recorded colours back,
 * and scene loads trim the record; the hook only runs while the setting is non-default.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using static GalroBex.GalroBexPlugin;
using Object = UnityEngine.Object;

namespace GalroBex;

/// <summary>
/// Recolours the outline an item is drawn with while the player focuses it.
/// </summary>
internal static class WeaponHighlight
{
    /// <summary>
    /// Both fields are filled in Install, which must run before FocusPostfix can read a material
    /// list or outline property.
    /// </summary>
    private static AccessTools.FieldRef<ItemBehaviour, List<Material>> _materials;
    private static int _outlineColor;

    /// <summary>Each material's own outline colour, keyed by instance id, restored when the setting returns to default.</summary>
    private static readonly Dictionary<int, Color> Originals = new();

    internal static void Install()
    {
        _materials = AccessTools.FieldRefAccess<ItemBehaviour, List<Material>>("hoveredObjectMat");
        _outlineColor = Shader.PropertyToID("_Color_Outline");

        GameHook.Add(typeof(ItemBehaviour), "OnFocus", null, typeof(WeaponHighlight), null, nameof(FocusPostfix),
            () => !WeaponHighlightColor.IsDefault, -1, 0, null);

        WeaponHighlightColor.Changed += () =>
        {
            if (WeaponHighlightColor.IsDefault) Restore();
            GameHook.RefreshAll();
        };

        // Materials a scene has let go of are dropped from the bookkeeping.
        Scenes.Loaded += (scene, _) =>
        {
            // With nothing recorded or the setting at default, there is nothing to keep, so the
            // record is simply emptied.
            if (WeaponHighlightColor.IsDefault || Originals.Count == 0) { Originals.Clear(); return; }
            Scenes.PruneGoneMaterials(Originals);
        };
    }

    /// <summary>
    /// Puts every recoloured material back to its own outline colour.
    /// </summary>
    private static void Restore()
    {
        if (Originals.Count == 0) return;

        // Only instance ids are stored, so the loaded materials are scanned to find the ones to
        // reset.
        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (material != null && Originals.TryGetValue(material.GetInstanceID(), out Color original))
                material.SetColor(_outlineColor, original);
        }

        Originals.Clear();
    }

    private static void FocusPostfix(ItemBehaviour __instance)
    {
        try
        {
            ColorSetting setting = WeaponHighlightColor;
            if (setting.IsDefault && Originals.Count == 0) return;

            List<Material> materials = _materials(__instance);
            if (materials == null) return;

            foreach (Material material in materials)
            {
                if (material == null) continue;
                int key = material.GetInstanceID();

                if (!Originals.TryGetValue(key, out Color original))
                {
                    // A material without the outline property is never recorded, so it is skipped
                    // on every later focus too.
                    if (setting.IsDefault || !material.HasProperty(_outlineColor)) continue;
                    Originals[key] = original = material.GetColor(_outlineColor);
                }
                else if (setting.IsDefault)
                {
                    material.SetColor(_outlineColor, original);
                    Originals.Remove(key);
                    continue;
                }

                // The colour is always derived from the recorded original, never from a colour an
                // earlier focus wrote.
                material.SetColor(_outlineColor, setting.Like(original));
            }
        }
        catch (Exception e) { LogErrorOnce(e, "FocusPostfix"); }
    }
}
