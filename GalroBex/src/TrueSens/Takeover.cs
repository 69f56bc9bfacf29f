using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace TrueSens
{
    /// <summary>
    /// While the plugin is on, the sensitivity rows of the game's settings screen show the
    /// plugin's figures instead of their sliders: hip fire becomes cm/360, aiming and scoped
    /// their multipliers, horizontal the mouse DPI, and vertical is hidden. Each figure is
    /// typed in. Turning the plugin off puts the rows back with the game's own values.
    /// </summary>
    internal sealed class Takeover : MonoBehaviour
    {
        enum Kind { Hip, Aim, Scope, Horizontal, Vertical }

        sealed class Row
        {
            public Kind Kind;
            public Slider Slider;
            public TextMeshProUGUI Label;
            public string LabelBefore;
            /// <summary>
            /// The row's own object: the label's parent, which holds the slider too.
            /// </summary>
            public GameObject Line;
            public bool LineWasActive;
            public TextMeshProUGUI Figure;
            public TypeIn TypeIn;
            /// <summary>
            /// The row's other texts, such as the slider's figure, hidden while the row is taken.
            /// </summary>
            public readonly List<GameObject> Others = new List<GameObject>();
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        const string Digits = "0123456789";
        const string Decimals = "0123456789.";

        readonly List<Row> rows = new List<Row>();
        DisplayLoadValues screen;
        bool applied;
        /// <summary>
        /// Init has run. Refresh does nothing until it has.
        /// </summary>
        bool ready;

        public void Init(DisplayLoadValues s)
        {
            if (ready) return;
            screen = s;
            foreach (var slider in GetComponentsInChildren<Slider>(true))
            {
                var label = SettingsMenu.FindLabel(slider.transform, t => t.Contains("sens"));
                // A slider without a sensitivity label, or one not in the label's row, is left alone.
                if (label == null || label.transform.parent == null || !slider.transform.IsChildOf(label.transform.parent)) continue;
                string name = label.text.ToLowerInvariant();
                // scope before aim, so "aim scope" counts as scoped
                var kind = name.Contains("horizontal") ? Kind.Horizontal
                    : name.Contains("vertical") ? Kind.Vertical
                    : name.Contains("scope") ? Kind.Scope
                    : name.Contains("aim") || name.Contains("ads") ? Kind.Aim
                    : Kind.Hip;
                rows.Add(new Row { Kind = kind, Slider = slider, Label = label, LabelBefore = label.text,
                    Line = label.transform.parent.gameObject });
            }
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
            if (!ready) return;

            if (Plugin.On.Value)
            {
                if (!applied)
                {
                    applied = true;
                    foreach (var row in rows) Take(row);
                }
                // The figures follow changes made elsewhere, such as in MONOLITH's menu. One being
                // typed in is left to finish.
                foreach (var row in rows)
                    if (row.Figure != null && !row.TypeIn.Editing) row.Figure.text = Shown(row.Kind);
                Hold();
            }
            else if (applied)
            {
                applied = false;
                foreach (var row in rows) GiveBack(row);
                // The game's loader fills the sliders with its own values again. It's stepped in
                // place at most 16 times, so it also works on a hidden screen.
                if (screen != null)
                {
                    var load = Traverse.Create(screen).Method("LoadValues").GetValue<IEnumerator>();
                    for (int i = 0; load != null && i < 16 && load.MoveNext(); i++) { }
                }
            }
        }

        // The game may show or hide rows itself, say for the two-axis mode, so the taken look is
        // held every frame while the screen is shown.
        void Update()
        {
            if (applied) Hold();
        }

        void Take(Row row)
        {
            if (row.Line == null) return;
            row.LineWasActive = row.Line.activeSelf;
            row.Others.Clear();
            foreach (var text in row.Line.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                var go = text.gameObject;
                if (text == row.Label || text == row.Figure || !go.activeSelf || text.transform.IsChildOf(row.Slider.transform)) continue;
                row.Others.Add(go);
            }
            if (row.Kind == Kind.Vertical) return;
            if (row.Figure == null) MakeFigure(row);
            row.Label.text = Title(row.Kind);
        }

        /// <summary>
        /// Puts the taken look back in place wherever something undid it.
        /// </summary>
        void Hold()
        {
            foreach (var row in rows)
            {
                if (row.Line == null) continue;
                bool shown = row.Kind != Kind.Vertical;
                if (row.Line.activeSelf != shown) row.Line.SetActive(shown);
                if (!shown) continue;
                if (row.Slider != null && row.Slider.gameObject.activeSelf) row.Slider.gameObject.SetActive(false);
                if (row.Figure != null && !row.Figure.gameObject.activeSelf) row.Figure.gameObject.SetActive(true);
                foreach (var go in row.Others)
                    if (go != null && go.activeSelf) go.SetActive(false);
            }
        }

        void GiveBack(Row row)
        {
            if (row.Line == null) return;
            row.Line.SetActive(row.LineWasActive);
            if (row.Slider != null) row.Slider.gameObject.SetActive(true);
            if (row.Figure != null) row.Figure.gameObject.SetActive(false);
            foreach (var go in row.Others)
                if (go != null) go.SetActive(true);
            if (row.Label != null) row.Label.text = row.LabelBefore;
        }

        void MakeFigure(Row row)
        {
            // The figure takes the slider's place in the row, in the label's font, set to the
            // right as the hit area of TypeIn expects.
            var go = new GameObject("TrueSens Figure", typeof(RectTransform));
            go.transform.SetParent(row.Slider.transform.parent, false);
            var figure = go.AddComponent<TextMeshProUGUI>();
            figure.font = row.Label.font;
            figure.fontSharedMaterial = row.Label.fontSharedMaterial;
            figure.fontStyle = row.Label.fontStyle;
            figure.fontSize = row.Label.fontSize;
            figure.color = row.Label.color;
            figure.alignment = TextAlignmentOptions.Right;
            figure.enableWordWrapping = false;
            var r = figure.rectTransform;
            if (row.Slider.transform is RectTransform place)
            {
                r.anchorMin = place.anchorMin;
                r.anchorMax = place.anchorMax;
                r.offsetMin = place.offsetMin;
                r.offsetMax = place.offsetMax;
            }
            var kind = row.Kind;
            figure.text = Shown(kind);
            row.TypeIn = go.AddComponent<TypeIn>();
            row.TypeIn.Setup(figure, kind == Kind.Horizontal ? Digits : Decimals, () => Shown(kind), typed => Typed(kind, typed));
            row.Figure = figure;
        }

        static string Title(Kind kind)
        {
            switch (kind)
            {
                case Kind.Horizontal: return "Mouse DPI";
                case Kind.Aim: return "ADS multiplier";
                case Kind.Scope: return "Scoped multiplier";
                default: return "cm/360";
            }
        }

        static string Shown(Kind kind)
        {
            switch (kind)
            {
                case Kind.Horizontal: return Plugin.Dpi.Value.ToString(Inv);
                case Kind.Aim: return Plugin.Ads.Value.ToString("0.##", Inv);
                case Kind.Scope: return Plugin.Scoped.Value.ToString("0.##", Inv);
                default: return Plugin.Cm360.Value.ToString("0.##", Inv);
            }
        }

        /// <summary>
        /// Takes a typed figure. Zero, or what doesn't read as a number, is refused; the config
        /// entry keeps the rest within its range.
        /// </summary>
        static bool Typed(Kind kind, string typed)
        {
            if (kind == Kind.Horizontal)
            {
                if (!int.TryParse(typed, NumberStyles.Integer, Inv, out int dpi) || dpi <= 0) return false;
                Plugin.Dpi.Value = dpi;
                return true;
            }
            if (!float.TryParse(typed, NumberStyles.Float, Inv, out float v) || v <= 0f) return false;
            var entry = kind == Kind.Aim ? Plugin.Ads : kind == Kind.Scope ? Plugin.Scoped : Plugin.Cm360;
            entry.Value = v;
            return true;
        }
    }
}
