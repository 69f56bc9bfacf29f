using System;
using UnityEngine;
using TMPro;

namespace TrueSens
{
    /// <summary>
    /// A figure that's typed in instead of dragged: click it, type, and it's taken
    /// when you click off or press Return; Escape drops it. While it's open the
    /// figure is highlighted, and what's typed shows underlined in its place.
    /// </summary>
    internal sealed class TypeIn : MonoBehaviour
    {
        TextMeshProUGUI text;
        string typed = "";
        string allowed;
        Func<string> show;
        Func<string, bool> commit;
        bool editing;
        /// <summary>
        /// Editing has just begun and nothing is typed yet. The old figure stays highlighted, and
        /// the first key other than Return replaces it.
        /// </summary>
        bool fresh;
        bool autoSized;

        public void Setup(TextMeshProUGUI t, string chars, Func<string> shown, Func<string, bool> typedIn)
        {
            text = t;
            allowed = chars;
            show = shown;
            commit = typedIn;
        }

        public bool Editing => editing;

        bool Over()
        {
            return Over(Input.mousePosition);
        }

        public bool Over(Vector2 screen)
        {
            if (text == null || !text.isActiveAndEnabled) return false;
            var canvas = text.canvas;
            // A screen-space overlay canvas needs a null camera for the point conversion.
            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            var r = text.rectTransform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(r, screen, cam, out var local)) return false;
            var rect = r.rect;
            // The figure can be wider than its cell, so the hit area reaches left
            // over all of it, with a small margin around.
            float w = Mathf.Max(rect.width, text.preferredWidth);
            // Worked example: a 40-wide cell showing a 60-wide figure takes clicks from xMax-70 to
            // xMax+10, within 6 above and below.
            return local.y >= rect.yMin - 6 && local.y <= rect.yMax + 6 &&
                   local.x >= rect.xMax - w - 10 && local.x <= rect.xMax + 10
                || rect.Contains(local);
        }

        void Update()
        {
            // Hiding, disabling or switching the plugin off mid-edit drops the entry.
            if (text == null || !text.isActiveAndEnabled || !Plugin.On.Value)
            {
                if (editing) Finish(false);
                return;
            }

            bool click = Input.GetMouseButtonDown(0);
            if (!editing)
            {
                if (click && Over())
                {
                    editing = true;
                    fresh = true;
                    typed = "";
                    HoldSize();
                    Draw();
                }
                return;
            }

            // The click-off is tested before Escape, so both in one frame commit.
            if (click && !Over()) { Finish(keep: true); return; }
            if (Input.GetKeyDown(KeyCode.Escape)) { Finish(keep: false); return; }

            string input = Input.inputString;
            if (input.Length == 0) return;
            foreach (char c in input)
            {
                // Backspace also ends fresh, which leaves an empty entry.
                if (fresh && c != '\n' && c != '\r') { fresh = false; typed = ""; }
                if (c == '\b') { if (typed.Length > 0) typed = typed.Substring(0, typed.Length - 1); continue; }
                // Return ends input for the frame, so characters after it are dropped.
                if (c == '\n' || c == '\r') { Finish(keep: true); return; }
                // a comma is taken as the decimal point, as many keyboards type one
                if (c == ',' && allowed.IndexOf('.') >= 0 && typed.IndexOf('.') < 0) { typed += "."; continue; }
                // Characters not in allowed are dropped, and an entry holds at most 7 characters.
                if (allowed.IndexOf(c) < 0 || typed.Length >= 7) continue;
                // Only one decimal point is accepted.
                if (c == '.' && typed.IndexOf('.') >= 0) continue;
                typed += c;
            }
            Draw();
        }

        void Draw()
        {
            // the figure's own colour, washed back with an alpha (the tag's fourth byte)
            string mark = "<mark=#" + ColorUtility.ToHtmlStringRGB(text.color) + "40>";
            text.text = fresh
                ? mark + show() + "</mark>"
                : mark + "<u>" + (typed.Length > 0 ? typed : "\u00a0") + "</u></mark>";
        }

        // Holds the font size while editing, so a growing figure doesn't shrink
        // to fit as it's typed.
        void HoldSize()
        {
            // Only auto-sized text is held. autoSized remembers to switch auto-sizing back on.
            if (!text.enableAutoSizing) return;
            float size = text.fontSize;
            text.enableAutoSizing = false;
            text.fontSize = size;
            autoSized = true;
        }

        void Finish(bool keep)
        {
            editing = false;
            // Only a kept, non-empty entry is committed, and commit's result is ignored. The
            // redraw below shows whatever show() now returns.
            if (keep && !fresh && typed.Length > 0) commit(typed);
            fresh = false;
            if (autoSized) { autoSized = false; text.enableAutoSizing = true; }
            text.text = show();
        }

        void OnDisable()
        {
            // A disabled component can't finish its edit later, so the entry is dropped.
            if (editing) Finish(keep: false);
        }
    }
}
