using System;
using BepInEx.Configuration;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Monolith;

// MenuRow holds the fields a row of a menu page needs.

internal sealed class MenuRow
{
    /// <summary>
    /// Unset reference fields stay null and bools stay false. NeedsAt alone starts at -1, which
    /// means no Needs name appears in the row's text.
    /// </summary>
    public RowKind Kind;
    public string Label;                 // the row's name only. Any further line goes in Info.
    public string Info;                  // the fragment under the name: what the setting does, what it needs, or what it
                                         // means when it cannot apply right now.
    public string Tip;                   // a line under the info box when the cursor is on the row
    public Func<string> Dyn;
    public Func<bool> If;                // nothing to choose from right now: shown, but not shown as to be picked
    public Func<string> Needs;           // what has to be on for this, while it is not: its name, or who changes it
    public string NeedsNow;              // that name, read only while the row is off and cursored
    public bool Covered;                 // a screen of the game is open over the menu: shown, but not chosen
    public Action Show;                  // after moving onto the row: tells whether it still applies
    /// <summary>
    /// Entry and Parts use the base ConfigEntryBase type, so one row type can hold config entries
    /// of any value type.
    /// </summary>
    public ConfigEntryBase Entry;
    public ConfigEntryBase[] Parts;      // entries a Tweak row moves, in display order. Entry is the flag that turns it on
    public MenuPage To;
    public Func<string, string> Take;    // for a text row: the value, or an error line for the screen
    public string Ask;                   // the header of the value screen
    public bool Confirm;                 // a save is on its way: the next take of it writes the value, anything else cancels
    public Func<string[]> Options;       // for a select row: the values to choose from
    public string Empty;                 // the text shown for an empty value
    public bool Bind;                    // the next key or button presses choose the entry
    public bool Fixed;                   // nothing cycles it: the row points to the game's own settings menu
    public Action<Rect, object> Icon;     // drawn at the row's right
    public Func<bool> IconReady;          // no visual at all until this is true
    public Action OpenFolder;            // E on the row opens its folder
    public Action Hover;                 // the cursor rests on the row for a moment
    public Action Unhover;       // and leaves it
    public Func<string> Says;            // the last request's answer stays in the row's own place, until the next request
    public Action Remove;                // removes the row's current value
    public Func<bool> CanRemove;         // whether Remove applies right now

    // Where the Needs name starts in the row's text, or -1.
    public int NeedsAt = -1;
}
