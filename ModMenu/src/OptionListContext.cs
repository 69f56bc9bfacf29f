using System;
using ModMenu.Behaviours.OptionList;
using ModMenu.Behaviours.OptionList.Dummies;
using ModMenu.Behaviours.OptionList.ValueControllers;
using UnityEngine;
using UnityEngine.UI;

// Handed to a mod's content builder. Each Append* adds one row under the parent, in call order, as a
// gameobject carrying the row component (and the real Button or Slider where the row has one).

namespace ModMenu.Api
{
    public class OptionListContext
    {
        private readonly Transform parent;

        // The info box: set by a row while it is hovered.
        public string InfoTitle { get; set; }
        public string InfoDescription { get; set; }
        internal OptionListItem Shown;

        public OptionListContext(Transform parent)
        {
            this.parent = parent;
        }

        public TextDummy AppendHeader(string text)
        {
            var row = Append<TextDummy>(text);
            row.Header = true;
            return row;
        }

        public TextDummy AppendText(string text)
            => Append<TextDummy>(text);

        public ButtonDummy AppendButton(string buttonText, Action onClick)
            => AppendButton("", buttonText, onClick);

        public ButtonDummy AppendButton(string name, string buttonText, Action onClick)
        {
            var row = Append<ButtonDummy>(name);
            row.ButtonText = buttonText;
            row.button = row.gameObject.AddComponent<Button>();
            if (onClick != null) row.button.onClick.AddListener(() => onClick());
            return row;
        }

        public NumericSliderValueController AppendNumericSlider(string name, Func<float> getter, Action<float> setter, float min, float max)
        {
            var row = Append<NumericSliderValueController>(name);
            row.getter = () => getter();
            row.setter = v => setter(Convert.ToSingle(v));
            row.ValueType = typeof(float);
            // No default is given, so the value at build time is the one a reset goes back to.
            row.DefaultValue = getter();
            row.slider = row.gameObject.AddComponent<Slider>();
            row.slider.minValue = min;
            row.slider.maxValue = max;
            return row;
        }

        private T Append<T>(string name) where T : OptionListItem
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var row = go.AddComponent<T>();
            row.NameText = name;
            row.Context = this;
            return row;
        }
    }
}
