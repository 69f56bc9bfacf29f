/*
 * Locks a settings toggle while Plugin.On is set and gives it back when that is off. Init binds
 * the toggle and its label, registers with SettingsMenu, and runs a first Refresh. Refresh saves
 * the toggle's transition, tick and box colour only on the first call that locks it, and restores
 * them on the first call after Plugin.On turns off. OnDestroy unregisters from SettingsMenu.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace TrueSens
{
    /// <summary>
    /// While the plugin is on, the two-axis toggle is locked: its tick is hidden,
    /// its box turns black with a smiley in it, and its label asks for the DPI.
    /// Turning the plugin off puts the toggle back as it was.
    /// </summary>
    internal sealed class SwitchTakeover : MonoBehaviour
    {
        static readonly Color Box = Color.black;
        static readonly Color Face = new Color32(181, 247, 183, 255);
        const string Note = "You must set your DPI below";

        Toggle toggle;
        TextMeshProUGUI label;
        TextMeshProUGUI smiley;
        string labelBefore;
        Selectable.Transition transitionBefore;
        Color boxBefore;
        bool tickWasOn;
        /// <summary>
        /// Set on the first locking Refresh and cleared on the restoring one, so the saved values
        /// are never overwritten with the locked look.
        /// </summary>
        bool applied;
        /// <summary>
        /// Set only by Init; Refresh does nothing before it, and a second Init is ignored, so the
        /// first toggle and label stay bound.
        /// </summary>
        bool ready;

        public void Init(Toggle t)
        {
            if (ready) return;
            toggle = t;
            label = SettingsMenu.FindLabel(t.transform, s => s.Contains("axis"));
            // Saved once, before any Refresh can replace the text with the note.
            if (label != null) labelBefore = label.text;
            ready = true;
            SettingsMenu.Add(this);
            Refresh();
        }

        void OnDestroy()
        {
            SettingsMenu.Remove(this);
        }

        public void Refresh()
        {
            if (!ready || toggle == null) return;

            if (Plugin.On.Value)
            {
                if (!applied)
                {
                    applied = true;
                    transitionBefore = toggle.transition;
                    toggle.transition = Selectable.Transition.None;
                    toggle.interactable = false;
                    if (toggle.graphic != null)
                    {
                        tickWasOn = toggle.graphic.enabled;
                        toggle.graphic.enabled = false;
                    }
                    if (toggle.targetGraphic != null)
                    {
                        boxBefore = toggle.targetGraphic.color;
                        toggle.targetGraphic.color = Box;
                    }
                    MakeSmiley();
                }
                // These two run on every Refresh while on, not only the first, so the note and
                // smiley are put back if something else changed them.
                if (smiley != null) smiley.gameObject.SetActive(true);
                if (label != null) label.text = Note;
            }
            else if (applied)
            {
                applied = false;
                toggle.interactable = true;
                toggle.transition = transitionBefore;
                // The tick comes back if it showed before the lock or was enabled meanwhile; this
                // line never hides it.
                if (toggle.graphic != null) toggle.graphic.enabled = tickWasOn || toggle.graphic.enabled;
                if (toggle.targetGraphic != null) toggle.targetGraphic.color = boxBefore;
                if (smiley != null) smiley.gameObject.SetActive(false);
                if (label != null && labelBefore != null) label.text = labelBefore;
                // the toggle shows the game's own setting again
                if (Settings.Instance != null) toggle.SetIsOnWithoutNotify(Settings.Instance.toggleTwoAxis);
            }
        }

        void MakeSmiley()
        {
            if (smiley != null) return;
            // Without a box graphic the smiley is placed on the toggle itself, cast to a
            // RectTransform.
            var box = toggle.targetGraphic != null ? toggle.targetGraphic.rectTransform : (RectTransform)toggle.transform;
            var go = new GameObject("TrueSens Smiley", typeof(RectTransform));
            go.transform.SetParent(box, false);
            smiley = go.AddComponent<TextMeshProUGUI>();
            if (label != null)
            {
                smiley.font = label.font;
                smiley.fontSharedMaterial = label.fontSharedMaterial;
                smiley.fontStyle = label.fontStyle;
            }
            smiley.color = Face;
            // the font's own smiling face, where it has one
            bool realFace = smiley.font != null
                && smiley.font.HasCharacter('☻', searchFallbacks: true, tryAddCharacter: true);
            smiley.text = realFace ? "☻" : ":)";
            smiley.alignment = TextAlignmentOptions.Center;
            smiley.enableWordWrapping = false;
            smiley.enableAutoSizing = false;
            smiley.fontSize = 22;
            smiley.raycastTarget = false;
            var r = smiley.rectTransform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            // With anchors at both corners, these offsets make the text 16 wider and 8 taller than
            // the box, its centre raised by 3 ((−1 + 7) / 2).
            r.offsetMin = new Vector2(-8, -1);
            r.offsetMax = new Vector2(8, 7);
            // `:)` is built from two glyphs, so it's turned over to stand
            if (!realFace) r.localEulerAngles = new Vector3(0, 0, -90);
        }
    }
}
