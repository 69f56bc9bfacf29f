using System;
using UnityEngine.UI;

// Rows that hold a setting, read and written through the mod's own getter and setter as boxed values.

namespace ModMenu.Behaviours.OptionList.ValueControllers
{
    public class BoxedValueController : OptionListItem
    {
        public Func<object> getter;
        public Action<object> setter;
        public Type ValueType { get; internal set; }
        public object DefaultValue { get; internal set; }
    }

    public class NumericSliderValueController : BoxedValueController
    {
        // Carries the range the mod gave.
        public Slider slider;
    }
}
