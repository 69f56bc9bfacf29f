using ModMenu.Api;
using UnityEngine;

// One row of a mod's page. Hovering a row shows its name and hover text in the page's info box.

namespace ModMenu.Behaviours.OptionList
{
    public class OptionListItem : MonoBehaviour
    {
        public string NameText { get; set; }
        internal OptionListContext Context;
        private string hover;

        public void SetHover(string text)
        {
            hover = text;
        }

        public void Hovered()
        {
            if (Context == null) return;
            Context.InfoTitle = NameText;
            Context.InfoDescription = hover;
            Context.Shown = this;
        }

        // Clears the info box only if it still shows this row.
        public void Unhovered()
        {
            if (Context == null || Context.Shown != this) return;
            Context.Shown = null;
            Context.InfoTitle = null;
            Context.InfoDescription = null;
        }
    }
}
