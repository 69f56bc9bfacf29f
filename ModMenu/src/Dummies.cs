using UnityEngine.UI;

// Rows that hold no setting: a line of text or heading, and a button that runs the mod's action.

namespace ModMenu.Behaviours.OptionList.Dummies
{
    public class TextDummy : OptionListItem
    {
        // The text is the row's name, so a change shows wherever the name is read.
        public string Text
        {
            get => NameText;
            set => NameText = value;
        }

        public bool Header { get; set; }
    }

    public class ButtonDummy : OptionListItem
    {
        public string ButtonText { get; set; }
        public Button button;
    }
}
