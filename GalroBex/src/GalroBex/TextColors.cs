using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using static GalroBex.GalroBexPlugin;
using Object = UnityEngine.Object;

namespace GalroBex;

/// <summary>
/// Recolours the game's HUD text.
/// </summary>
///
/// The minimal HUD colour applies to every text under the minimal HUD, the ammo readouts and
/// the speedometer. The pickup and interaction prompts take their own colour, which tints the
/// text outline where the font material has one.
internal static class TextColors
{
    internal static void Install()
    {
        // Only the PauseManager that is PauseManager.Instance after its Awake gets styled; any
        // other one is skipped in the postfix.
        GalroBexPlugin.Harmony.Patch(Target(typeof(PauseManager), "Awake"), postfix: Patch(typeof(TextColors), nameof(PauseManagerPostfix)));
        GalroBexPlugin.Harmony.Patch(Target(typeof(FirstPersonController), "Awake___UserLogic"), postfix: Patch(typeof(TextColors), nameof(PlayerPostfix)));

        MinimalHudColor.Changed += ApplyHud;
        PromptColor.Changed += ApplyPrompts;
        HidePickupPrompts.SettingChanged += (_, _) => ApplyPrompts();
        HideInteractionPrompts.SettingChanged += (_, _) => ApplyPrompts();
        PromptX.SettingChanged += (_, _) => ApplyPrompts();
        PromptY.SettingChanged += (_, _) => ApplyPrompts();
        // ApplyGlow reads PromptScale for its blend, so a scale change has to recolour the prompts
        // as well as move them.
        PromptScale.SettingChanged += (_, _) => ApplyPrompts();
    }

    /// <summary>Each text's own colour, restored when its setting returns to default.</summary>
    private static readonly Dictionary<TMP_Text, Color> Originals = new();

    /// <summary>The font material the game gave a prompt, while it wears our copy.</summary>
    private static readonly Dictionary<TMP_Text, Material> GameMaterials = new();

    /// <summary>Our recoloured copy of a prompt's font material.</summary>
    private static readonly Dictionary<TMP_Text, Material> Copies = new();

    // --- speedometer, the one text outside PauseManager ------------------------------------

    private static TMP_Text _speedometer;

    /// <summary>
    /// Bound once to the private "speedometer" field; a player without one gives null and is
    /// skipped.
    /// </summary>
    private static readonly AccessTools.FieldRef<FirstPersonController, TextMeshProUGUI> SpeedometerOf =
        AccessTools.FieldRefAccess<FirstPersonController, TextMeshProUGUI>("speedometer");

    private static void PlayerPostfix(FirstPersonController __instance)
    {
        try
        {
            TMP_Text found = SpeedometerOf(__instance);
            // Unity's null check also treats a destroyed speedometer as null. A player waking
            // again with the same one does not re-record its colour.
            if (found == null || found == _speedometer) return;

            // "is not null" skips Unity's null overload, so a destroyed speedometer's entry is
            // still removed and the new one records its own colour.
            if (_speedometer is not null) Originals.Remove(_speedometer);
            _speedometer = found;
            Apply(found, MinimalHudColor);
        }
        catch (Exception e) { LogErrorOnce(e, "PlayerPostfix"); }
    }

    // --- minimal HUD ------------------------------------------------------------------------

    private static void PauseManagerPostfix(PauseManager __instance)
    {
        if (PauseManager.Instance != __instance) return;
        ApplyHud();
        ApplyPrompts();
        Stats.ApplyAll();
    }

    private static void ApplyHud()
    {
        try
        {
            PauseManager ui = PauseManager.Instance;
            if (ui == null) return;

            // A set, so a text that is both under minimalistUi and in the list below is tinted
            // once.
            var texts = new HashSet<TMP_Text>();
            // true also gathers inactive texts, so a HUD element hidden right now is coloured
            // before it shows.
            if (ui.minimalistUi != null) texts.UnionWith(ui.minimalistUi.GetComponentsInChildren<TMP_Text>(true));
            foreach (TMP_Text extra in new[] { ui.minimalistHealthText, ui.minimalFpsText, ui.minimalPingText, ui.rightGunAmmo, ui.leftGunAmmo, ui.rightGunAmmoReload, ui.leftGunAmmoReload }) if (extra != null) texts.Add(extra);
            if (_speedometer != null) texts.Add(_speedometer);

            foreach (TMP_Text text in texts) Apply(text, MinimalHudColor);
        }
        catch (Exception e) { LogErrorOnce(e, "ApplyHud"); }
    }

    // --- pickup prompts ---------------------------------------------------------------------

    /// <summary>
    /// Restyles both pickup prompts.
    /// </summary>
    /// Hiding a prompt sets its CanvasGroup alpha to zero instead of removing the component.
    private static void ApplyPrompts()
    {
        try
        {
            PauseManager ui = PauseManager.Instance;
            if (ui == null) return;

            ApplyGlow(ui.grabPopup, PromptColor);
            ApplyGlow(ui.interactPopup, PromptColor);

            Show(ui.grabPopup, !HidePickupPrompts.Value);
            Show(ui.interactPopup, !HideInteractionPrompts.Value);

            Place(ui.grabPopup);
            Place(ui.interactPopup);
        }
        catch (Exception e) { LogErrorOnce(e, "ApplyPrompts"); }
    }

    /// <summary>
    /// Moves a prompt's canvas rect and rescales it. Offsets are relative to the spot the
    /// game authored, captured once per rect — a repeat call re-applies the change rather
    /// than drifting.
    /// </summary>
    private static readonly Dictionary<RectTransform, KeyValuePair<Vector2, Vector3>> Placed = new();

    private static void Place(TMP_Text text)
    {
        if (text == null) return;
        RectTransform rect = text.rectTransform;
        // The authored spot is captured on the first call only. With authored (0, -40) and offsets
        // (10, 5), every call gives (10, -35).
        if (!Placed.TryGetValue(rect, out KeyValuePair<Vector2, Vector3> original))
        {
            original = new KeyValuePair<Vector2, Vector3>(rect.anchoredPosition, rect.localScale);
            Placed[rect] = original;
        }

        rect.anchoredPosition = original.Key + new Vector2(PromptX.Value, PromptY.Value);
        // Scale never drops below 0.51 of the authored size. For example, a setting of 0.3 gives
        // 0.51.
        rect.localScale = original.Value * Mathf.Max(0.51f, PromptScale.Value);
    }

    private static void Show(TMP_Text text, bool show)
    {
        if (text == null) return;
        CanvasGroup group = text.GetComponent<CanvasGroup>();
        if (group == null)
        {
            // A missing group already means visible, so none is added just to set alpha to 1.
            if (show) return;
            group = text.gameObject.AddComponent<CanvasGroup>();
            // The added group only fades the prompt; it takes no input and lets clicks through.
            group.interactable = false;
            group.blocksRaycasts = false;
        }

        group.alpha = show ? 1f : 0f;
    }

    /// <summary>
    /// Recolours a prompt's outline through a copy of its font material, and blends the text
    /// towards that colour as the prompt is scaled down. A font without an outline just gets
    /// its text recoloured.
    /// </summary>
    private static void ApplyGlow(TMP_Text text, ColorSetting setting)
    {
        if (text == null) return;

        // While our copy is on the text, fontSharedMaterial is the copy. Outline colour and width
        // are always read from the game's material.
        bool copied = GameMaterials.TryGetValue(text, out Material game);
        if (!copied) game = text.fontSharedMaterial;

        if (game == null || !game.HasProperty(ShaderUtilities.ID_OutlineColor) || game.GetFloat(ShaderUtilities.ID_OutlineWidth) <= 0f)
        {
            Apply(text, setting);
            return;
        }

        float scale = PromptScale.Value;
        // Scale 1 or more gives 0, scale 0.8 gives 0.25, and scale 0.6 or less gives 0.5.
        float blend = 0.5f * Mathf.InverseLerp(1f, 0.6f, scale);
        // Shared with Apply: the first colour seen for a text is its baseline from then on.
        if (!Originals.TryGetValue(text, out Color original))
            Originals[text] = original = text.color;

        // At default the outline stays the game's own, but the text still blends towards it when
        // scaled down.
        Color outline = setting.IsDefault
            ? game.GetColor(ShaderUtilities.ID_OutlineColor)
            : setting.Like(game.GetColor(ShaderUtilities.ID_OutlineColor));
        text.color = Color.Lerp(original, new Color(outline.r, outline.g, outline.b, original.a), blend);

        if (setting.IsDefault)
        {
            // No copy was ever made, so the game's material is still on and nothing needs undoing.
            if (!copied) return;

            Material stale = Copies[text];
            // The game's material goes back on before the copy is destroyed, so the text never
            // points at a destroyed material.
            text.fontSharedMaterial = game;
            GameMaterials.Remove(text);
            Copies.Remove(text);
            if (stale != null) Object.Destroy(stale);
            return;
        }

        // A copy destroyed elsewhere reads as null here and is rebuilt from the game's material.
        if (!Copies.TryGetValue(text, out Material copy) || copy == null)
        {
            copy = new Material(game) { name = game.name + " (GalroBex)" };
            GameMaterials[text] = game;
            Copies[text] = copy;
        }

        copy.SetColor(ShaderUtilities.ID_OutlineColor, outline);
        copy.SetFloat(ShaderUtilities.ID_OutlineWidth, game.GetFloat(ShaderUtilities.ID_OutlineWidth));
        if (text.fontSharedMaterial != copy) text.fontSharedMaterial = copy;
        // Outline width affects TextMeshPro's mesh padding, so it is recomputed after a material
        // change.
        text.UpdateMeshPadding();
    }

    /// <summary>
    /// Tints a text with the setting's colour, keeping the text's own alpha, or puts its own
    /// colour back when the setting is at its default.
    /// </summary>
    private static void Apply(TMP_Text text, ColorSetting setting)
    {
        if (text == null) return;

        bool known = Originals.TryGetValue(text, out Color original);
        if (setting.IsDefault)
        {
            // A text never tinted is left alone, so the game keeps control of its colour.
            if (known) text.color = original;
            return;
        }

        if (!known) Originals[text] = original = text.color;
        Color color = setting.Color;
        // Setting alpha 0.5 on a text with alpha 0.8 gives 0.4.
        text.color = new Color(color.r, color.g, color.b, color.a * original.a);
    }
}
