using System;
using System.Collections.Generic;
using ModMenu.Behaviours.OptionList;
using ModMenu.Behaviours.OptionList.Dummies;
using ModMenu.Behaviours.OptionList.ValueControllers;
using ModMenu.Api;
using UnityEngine;

// A read-only rendering of one mod's settings page. This runs the mod's registered builder into a gameobject
// that nobody ever renders (flagged `HideFlags.HideAndDontSave` and set inactive), then walks what the builder
// put in there and turns each entry into plain data the MONOLITH UI can draw and drive: a text line or heading,
// a button, or a value setting that still lives inside the built page.

namespace ModMenu
{
    public static class Pages
    {
        public static bool Has(string guid)
            => ModMenuCustomisation.Builders.ContainsKey(guid);

        // The page's rows, in order. Each config row is a dict with "kind" = "config" and its "index"; every
        // other row is a text/button/value dict with a "label" plus the kind's extras (see the per-kind
        // comments below).
        public static List<Dictionary<string, object>> Run(string guid, int configRows)
        {
            var result = new List<Dictionary<string, object>>();
            if (!ModMenuCustomisation.Builders.TryGetValue(guid, out var builder)) return result;

            var container = new GameObject("MONOLITH page " + guid);
            container.hideFlags = HideFlags.HideAndDontSave;
            // Deactivated before anything is added, so no row the builder makes is ever active in
            // the hierarchy.
            container.SetActive(false);
            // Kept across scene loads because the returned delegates keep referring to these
            // objects.
            UnityEngine.Object.DontDestroyOnLoad(container);

            // One named placeholder child per config row, so each row's index and position among the built
            // items can be recognised afterwards.
            var configRowIndex = new Dictionary<Transform, int>();
            // With zero or fewer config rows no placeholders are made.
            for (var i = 0; i < configRows; i++)
            {
                var go = new GameObject("config " + i);
                go.transform.SetParent(container.transform, false);
                configRowIndex[go.transform] = i;
            }

            var ctx = new OptionListContext(container.transform);
            // A failing builder is only logged; whatever it added before throwing is still
            // collected below.
            try { builder(ctx); }
            catch (Exception e) { Debug.LogWarning("[Mod Menu] the page of " + guid + " could not be made: " + e); }

            // Read when called, not now, preferring the description and falling back to the title.
            Func<string> info = () =>
                !string.IsNullOrEmpty(ctx.InfoDescription) ? ctx.InfoDescription : ctx.InfoTitle;

            // Rows come out in child order, so the result follows the page's layout.
            foreach (Transform child in container.transform)
            {
                if (configRowIndex.TryGetValue(child, out var idx))
                {
                    // Config rows carry only their kind and index.
                    result.Add(new Dictionary<string, object> { { "kind", "config" }, { "index", idx } });
                    continue;
                }
                var item = child.GetComponent<OptionListItem>();
                if (item == null) continue;
                var go = child.gameObject;
                // "active" reads the row's own activeSelf because the container is always
                // inactive; a destroyed row reads false.
                var data = new Dictionary<string, object>
                {
                    { "label", item.NameText },
                    { "active", (Func<bool>)(() => go != null && go.activeSelf) },
                    { "hover", (Action)item.Hovered },
                    { "unhover", (Action)item.Unhovered },
                    { "info", info }
                };
                if (item is TextDummy text)
                    data["kind"] = text.Header ? "header" : "text";
                else if (item is ButtonDummy button)
                {
                    data["kind"] = "button";
                    data["button"] = (Func<string>)(() => button.ButtonText);
                    // The real Button carries the mod's own callback, so raising its `onClick` runs the mod's
                    // logic rather than reimplementing it here.
                    data["click"] = (Action)(() => button.button.onClick.Invoke());
                }
                else if (item is BoxedValueController value)
                {
                    data["kind"] = "value";
                    data["type"] = value.ValueType;
                    data["get"] = value.getter;
                    data["set"] = value.setter;
                    data["default"] = value.DefaultValue;
                    // Numeric settings carry a Slider whose range the mod itself set; pass that range on so the
                    // editor can draw the slider without having to know which mod built it.
                    if (item is NumericSliderValueController numeric && numeric.slider != null)
                    {
                        data["min"] = numeric.slider.minValue;
                        data["max"] = numeric.slider.maxValue;
                    }
                }
                else continue;
                result.Add(data);
            }
            return result;
        }
    }
}
