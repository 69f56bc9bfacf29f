/*
 * Draws an in-game settings menu with Unity's immediate-mode GUI. A left column lists the
 * top-level pages from MenuLayout.Build, a right panel shows the rows of the current page, and
 * below them sit an info box and a strip of key hints. Each OnGUI event goes through Gui, which
 * calls Lay to build the visible row list, sends the event to the popup, keyboard, wheel or mouse
 * handlers, and draws everything only on Repaint. Input modes are checked in a fixed order: popup,
 * key bind, key capture, text edit, search. A static _stamp counter, raised by config
 * SettingChanged events and by every non-repaint event, invalidates the cached row texts, titles
 * and Needs results. Open pauses the game, raises a click shield and turns off UI navigation, and
 * Close undoes all three.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;
using Overlay = EzCrosshair.Overlay;
using Pics = EzCrosshair.Pictures;
namespace Monolith {
    internal sealed partial class BundleMenu : MonoBehaviour {
        /// <summary>
        /// Set in Awake to the one live component, so static code and other classes can reach the
        /// instance methods.
        /// </summary>
        internal static BundleMenu I;
        /// <summary>
        /// The key configured for the menu. While the menu is open, Keys swallows it, and a key
        /// capture on this entry cannot clear it to None.
        /// </summary>
        internal static ConfigEntry<KeyCode> Key;
        /// <summary>
        /// Changes only in Open and Close, together with enabled, so OnGUI runs only while the menu
        /// is shown or warming.
        /// </summary>
        internal static bool Opened;
        /// <summary>
        /// The top-level pages, one per navigation line. MakePages fills this on first use and
        /// leaves an empty list when building throws, which makes Open refuse to show.
        /// </summary>
        private List<MenuPage> _cats;
        /// <summary>
        /// Index into _cats of the highlighted category. SetCat clamps it, so it stays a valid
        /// index whenever _cats is not empty.
        /// </summary>
        private int _cat;
        /// <summary>
        /// The page shown in the panel when not searching. It may be a sub-page reached through
        /// Link rows, with Parent leading back to _cats[_cat].
        /// </summary>
        private MenuPage _page;
        /// <summary>
        /// Entries listed here get no row from Shows and are left out of the search's list of
        /// unplaced settings.
        /// </summary>
        internal static readonly HashSet<ConfigEntryBase> Hidden = new HashSet<ConfigEntryBase>();
        // One of each message at most, so a broken method does not write to the log every OnGUI.
        private static readonly HashSet<string> Warned = new HashSet<string>();
        /// <summary>
        /// True while a key capture, text edit, search, key bind or popup is in progress, meaning
        /// the menu is reading keys for itself.
        /// </summary>
        internal bool Busy => _capture || _editRow != null || _searching || _bindRow != null
            || _pop != null;
        /// <summary>
        /// The row being typed into, or waiting for a key press when _capture is set. Null outside
        /// those modes.
        /// </summary>
        private MenuRow _editRow;
        /// <summary>
        /// The text typed so far. Keys caps it at EditMax characters.
        /// </summary>
        private string _edit;
        /// <summary>
        /// True while the text is still the prefilled value. The first printable key replaces it
        /// instead of appending, and Typing draws it in the Unchanged colour.
        /// </summary>
        private bool _editFresh;
        /// <summary>
        /// With _editRow set, true means the next key press becomes the value (KeyCode,
        /// KeyboardShortcut or key-name string) instead of being typed as text.
        /// </summary>
        private bool _capture;
        /// <summary>
        /// Row waiting for a key through PollBind, which reads Input System path names instead of
        /// IMGUI events.
        /// </summary>
        private MenuRow _bindRow;
        // The key that will not do on its own till it is pressed again.
        private MenuRow _armed;
        /// <summary>
        /// Chooses whether the armed row asks to "click again" or to press "E again", depending on
        /// how the first activation arrived.
        /// </summary>
        private bool _armedByClick;
        /// <summary>
        /// True only while Activate runs for a mouse click. Activate uses it to record how a
        /// confirm row was armed, and Open(Pop) uses it to place a floating popup at the pointer.
        /// </summary>
        private bool _clicking;
        /// <summary>
        /// A message from Say. While it lasts it replaces the row description in the info box and
        /// is drawn in the Mint colour.
        /// </summary>
        private string _say;
        private float _sayUntil;
        private bool _searching;
        /// <summary>
        /// Search result page, built lazily by SearchPage and set back to null whenever the query
        /// changes so the next frame rebuilds it.
        /// </summary>
        private MenuPage _searchPage;
        /// <summary>
        /// The game's pause flag as it was before Open, restored by Close so the menu does not
        /// leave the game paused or unpaused.
        /// </summary>
        private bool _pauseBefore;
        /// <summary>
        /// Search index, filled once by Index on the first non-empty query: one row per config
        /// entry, the first found in page order.
        /// </summary>
        private List<MenuRow> _rows;
        /// <summary>
        /// Entries already indexed. It keeps duplicates out of _rows and also keeps indexed entries
        /// out of the "Not in the menu" pass.
        /// </summary>
        private HashSet<ConfigEntryBase> _hasRow;
        /// <summary>
        /// For each indexed row, the page it was found on. Used for the result headers and for
        /// checking that the page can be reached.
        /// </summary>
        private Dictionary<MenuRow, MenuPage> _pageOf;
        /// <summary>
        /// For each indexed row, the label of the nearest header above it on its page, so that
        /// searching a header name finds its rows.
        /// </summary>
        private Dictionary<MenuRow, string> _headOf;
        /// <summary>
        /// For each sub-page, the Link row on its parent that opens it. Reached walks this map
        /// upward.
        /// </summary>
        private Dictionary<MenuPage, MenuRow> _linkTo;
        private string _query = "";
        /// <summary>
        /// Set when Escape closes the menu. EscTick clears it once Escape is up, so a caller can
        /// tell that the same press should not also act in the game.
        /// </summary>
        internal static bool EscHeld;
        /// <summary>
        /// Frame on which Escape closed the menu. EscTick ignores that frame and the next one.
        /// </summary>
        private static int _escFrame = -10;
        /// <summary>
        /// The EventSystem whose navigation was turned off by Keyboard, and _keysWere holds its
        /// previous setting so Close can restore it.
        /// </summary>
        private EventSystem _keysOf;
        private bool _keysWere;
        /// <summary>
        /// False from the start of a bind until Enter is seen released. Until then an Enter or
        /// Backspace read by PollBind is ignored, so the Enter that started the bind does not clear
        /// it at once.
        /// </summary>
        private bool _bindEnterUp;
        /// <summary>
        /// Frame on which a bind ended. Gui treats that frame and the next as asleep, so the bound
        /// key is not also handled as a menu key.
        /// </summary>
        private int _bindEnd = -10;
        // Nothing else under the menu.
        private GameObject _block;
        /// <summary>
        /// Slider row being dragged since a mouse-down on its bar. Cleared on mouse-up and on
        /// Close.
        /// </summary>
        private MenuRow _dragRow;
        /// <summary>
        /// Pointer position at the last repaint. Moving it is what hands the highlight over to the
        /// mouse.
        /// </summary>
        private Vector2 _lastMouse;
        /// <summary>
        /// True after a mouse click or wheel, false after a key press. It decides whether the
        /// cursor bar is drawn and whether the page scrolls to follow the cursor.
        /// </summary>
        private bool _byMouse;
        /// <summary>
        /// Font and styles are static and built lazily by Style. _fontFor is the size they were
        /// built for, so a change in screen height rebuilds them.
        /// </summary>
        private static Font _font;
        private static GUIStyle _st;
        private static GUIStyle _small;
        private static Texture2D _white;
        private static Texture2D _dots;
        private static int _fontFor;
        private static bool _fontSaid;
        /// <summary>
        /// Whether strong text gets a bold tag. MakeFont sets it only when the first font of its
        /// list is installed.
        /// </summary>
        private static bool _bold;
        /// <summary>
        /// Width of one character cell and height of one line, in pixels. All layout is measured in
        /// these cells.
        /// </summary>
        private float _cw;
        private float _ch;
        private float _cwSmall;
        private Rect _win;
        private Rect _navR;
        private Rect _pageR;
        /// <summary>
        /// Top y of the first navigation line and of the first page row. _rowStep is the pixel
        /// height RowUnder divides by.
        /// </summary>
        private float _navY0;
        private float _rowY0;
        private float _rowStep;
        /// <summary>
        /// Number of page rows drawn at once. The scroll logic, PopLay and the _kept cache all rely
        /// on it.
        /// </summary>
        private const int VisRows = 26;
        /// <summary>
        /// Window size and panel sizes, in cells or lines. The window is Cols cells wide and
        /// WindowRows lines tall.
        /// </summary>
        private const int Cols = 80;
        private const int RowsHigh = 32;
        private const int NavCols = 19;
        private const int PanelRows = 28;
        private const int KeyBarRows = 1;
        private const float TopMargin = 0.75f;
        private const float SideMargin = 0.5f;
        private const float BoxGap = 0.5f;
        private const int InfoRows = 3;
        private const float InfoPad = 0.3f;
        private const float WindowRows = 34.35f;
        private const float ScreenLeft = 0.03f;
        private static readonly Color Back = new Color32(9, 10, 5, 255);
        private static readonly Color Frame = new Color32(0x8F, 0xA5, 0x9B, 255);
        private static readonly Color Bar = new Color32(52, 69, 50, 255);
        private static readonly Color FrameDim = new Color32(111, 133, 123, 255);
        private static readonly Color BarDim = new Color32(19, 24, 16, 255);
        private static readonly Color Hover = new Color32(26, 34, 23, 255);
        private static readonly Color KeyBar = new Color32(0x17, 0x1C, 0x13, 255);
        private static readonly Color Drop = new Color32(19, 24, 15, 255);
        private static readonly Color Badge = new Color32(180, 246, 183, 255);
        private static readonly Color Shadow = new Color(0f, 0f, 0f, 0.72f);
        /// <summary>
        /// Rich-text colour strings, used inside color tags.
        /// </summary>
        private const string Txt = "#ADB3AC";
        private const string Dim = "#909790";
        private const string Hot = "#F0FC9D";
        private const string Mint = "#B4F6B7";
        private const string Val = "#FCFEF9";
        private const string Head = "#8FA59B";
        private const string Ink = "#070803";
        private const string Unchanged = "#8F8F8E";
        private const string Grey = "#646A64";
        /// <summary>
        /// Indent, in cells, from a frame's left edge to its text.
        /// </summary>
        private const float FrameRoom = 1.5f;
        private const float BarW = 0.8f;
        /// <summary>
        /// Cells set aside at the right of a row for its value. ValueText, ControlX and RowRich all
        /// measure from this width.
        /// </summary>
        private const int ControlCells = 20;
        private const int NumberCells = 6;
        /// <summary>
        /// Slider line length in cells. BarGap (14 blanks) plus NumberCells (6) adds up to the 20
        /// ControlCells, so the number lines up with other values and the knob is drawn into the
        /// gap.
        /// </summary>
        private const int BarCells = 13;
        private static readonly string BarGap = new string(' ', 14);
        private static readonly Color GreyFill = new Color32(0x64, 0x6A, 0x64, 255);
        private static readonly Color LineRest = new Color32(111, 133, 123, 255);
        private static readonly Color KnobCur = new Color32(240, 252, 157, 255);
        private static readonly Color KnobRest = new Color32(173, 179, 172, 255);
        private static readonly Color Tick = new Color32(143, 165, 155, 255);
        /// <summary>
        /// Caches, per AcceptableValues type, whether that type has an AcceptableValues property,
        /// so IsPick looks it up by reflection once per type.
        /// </summary>
        private static readonly Dictionary<Type, bool> ListTypes = new Dictionary<Type, bool>();
        /// <summary>
        /// Per-entry min/max read from its acceptable-value range by reflection. NaN is stored when
        /// there is none, so Range does not look it up again.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, Vector2> Ranges = new Dictionary<ConfigEntryBase, Vector2>();
        /// <summary>
        /// Pitch of the menu's own AudioSource and the relative volume of hover sounds against
        /// click sounds.
        /// </summary>
        private const float SoundPitch = 0.7f;
        private const float HoverVolume = 0.5f;
        private static AudioClip _hoverClip;
        private static AudioClip _clickClip;
        private AudioSource _sound;
        /// <summary>
        /// Hover-sound state for Lit: the last highlighted row or category, the last popup and its
        /// index, whether the next change should be silent, and whether the pointer owns the
        /// highlight.
        /// </summary>
        private object _litRow;
        private object _litPop;
        private int _litAt;
        private bool _litQuiet;
        private bool _litMouse;
        private Pop _pop;
        /// <summary>
        /// The palette shows 8 × 3 = 24 swatches, so the default colour appended after them sits at
        /// index 24 (DefaultSlot).
        /// </summary>
        private const int PaletteCols = 8;
        private const int PaletteRows = 3;
        private const int SwatchCols = 3;
        /// <summary>
        /// Most items a list popup shows before it scrolls.
        /// </summary>
        private const int ListRows = 8;
        private const int DefaultSlot = 24;
        /// <summary>
        /// An icon cell is IconRows lines square, and an icon grid shows at most GridCols ×
        /// GridRows cells.
        /// </summary>
        private const int IconRows = 3;
        private const int GridCols = 7;
        private const int GridRows = 3;
        /// <summary>
        /// One shared ".." row that Lay puts first on every sub-page. Activate takes it back one
        /// page.
        /// </summary>
        private static readonly MenuRow UpRow = new MenuRow { Kind = RowKind.Up, Label = ".." };
        /// <summary>
        /// Blank header that Lay puts before every header except the first row, giving a spacer
        /// line. Because it is a header, the cursor skips it.
        /// </summary>
        private static readonly MenuRow GapRow = new MenuRow { Kind = RowKind.Header, Label = "" };
        /// <summary>
        /// Rich-text caches per colour and then per text, one for plain and one for strong. Rich
        /// clears a colour's table when it reaches 128 entries.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Plain = new Dictionary<string, Dictionary<string, string>>();
        private static readonly Dictionary<string, Dictionary<string, string>> Bold = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Config files whose SettingChanged already calls Touched. This keeps Watch from
        /// subscribing twice.
        /// </summary>
        private static readonly HashSet<ConfigFile> Watched = new HashSet<ConfigFile>();
        /// <summary>
        /// Colours that left and right cycle through for a Color entry. Choices puts the current
        /// colour first when it is not among them.
        /// </summary>
        private static readonly Color32[] MainColors = {
            new Color32(255, 255, 255, 255), new Color32(255, 0, 0, 255), new Color32(255, 255, 0, 255),
            new Color32(0, 255, 0, 255), new Color32(0, 255, 255, 255), new Color32(0, 0, 255, 255),
            new Color32(255, 0, 255, 255),
        };
        /// <summary>
        /// Marker value for the extra "Open folder" item in list popups. It is compared by
        /// reference, so it never equals a real choice.
        /// </summary>
        private static readonly object FolderItem = new object();
        /// <summary>
        /// The palette's 24 swatches in row order. OpenPalette copies them with the entry's current
        /// alpha.
        /// </summary>
        private static readonly Color32[] Swatches = {
            new Color32(0, 0, 0, 255), new Color32(0, 0, 128, 255), new Color32(0, 128, 0, 255), new Color32(0, 128, 128, 255),
            new Color32(128, 0, 0, 255), new Color32(128, 0, 128, 255), new Color32(128, 128, 0, 255), new Color32(192, 192, 192, 255),
            new Color32(128, 128, 128, 255), new Color32(0, 0, 255, 255), new Color32(0, 255, 0, 255), new Color32(0, 255, 255, 255),
            new Color32(255, 0, 0, 255), new Color32(255, 0, 255, 255), new Color32(255, 255, 0, 255), new Color32(255, 255, 255, 255),
            new Color32(64, 64, 64, 255), new Color32(0, 128, 255, 255), new Color32(128, 255, 0, 255), new Color32(0, 255, 128, 255),
            new Color32(255, 128, 0, 255), new Color32(255, 0, 128, 255), new Color32(255, 192, 0, 255), new Color32(128, 0, 255, 255),
        };
        /// <summary>
        /// Cached hit-marker object. Marker searches again at most every five seconds while none is
        /// found.
        /// </summary>
        private static GameObject _marker;
        private static float _markerAt = -99f;
        /// <summary>
        /// Reads a key through BepInEx's input wrapper. If that call throws, it falls back to the
        /// legacy Input class. KeyCode.None is never down.
        /// </summary>
        internal static bool KeyDown(KeyCode k) {
            if (k == KeyCode.None) return false;
            try { return BepInEx.UnityInput.Current.GetKeyDown(k); }
            catch { return Input.GetKeyDown(k); }
        }
        /// <summary>
        /// Logs each distinct message at most once for the life of the process, since drawing code
        /// calls this every frame.
        /// </summary>
        internal static void Warn(string what, Exception e) {
            if (Warned.Add(what + ": " + e.Message)) BundlePlugin.Log.LogWarning(
                "Menu, " + what + ": " + e.Message);
        }
        /// <summary>
        /// Colour entries take the typed text without a leading '#'. Any exception thrown by the
        /// conversion is swallowed.
        /// </summary>
        private static void SetTyped(ConfigEntryBase entry, string typed) {
            try {
                entry.SetSerializedValue(entry.SettingType == typeof(Color)
                    ? typed.TrimStart('#') : typed);
            } catch (Exception) { }
        }
        /// <summary>
        /// Frame of the last Open. Keys ignores an Escape on that frame and the next one, so the
        /// press that opened the menu cannot close it.
        /// </summary>
        private int _openFrame = -10;
        /// <summary>
        /// Frame on which an input mode started or ended. The character event that follows the key
        /// on that frame is swallowed.
        /// </summary>
        private int _modeFrame = -10;
        /// <summary>
        /// Row text per visible slot, reused while the row, cursor state, width and _stamp are
        /// unchanged. It has two spare slots beyond VisRows.
        /// </summary>
        private readonly Kept[] _kept = new Kept[VisRows + 2];
        private struct Kept { public MenuRow Row; public bool Cur; public int Cols, Stamp; public string Text; }
        /// <summary>
        /// Caches for the navigation texts, the title, the clock, the info lines, the default text,
        /// the description and the key bar. Each holds the key it was built for (stamp, page,
        /// language, row or mode).
        /// </summary>
        private int _navStamp = -1;
        private string[] _navText;
        private string _title;
        private MenuPage _titleFor;
        private int _titleStamp = -1;
        private string _clock = "";
        private int _clockLen;
        private int _clockAt = -1;
        private const int InfoCols = 75;
        private string _infoOf;
        private bool _infoSaid;
        private string[] _infoLines = new string[0];
        private MenuRow _defFor;
        private bool _defRu;
        private string _defText = "";
        private MenuRow _descFor;
        private int _descStamp = -1;
        private string _desc;
        private string _bar;
        private int _barFor = -1;
        /// <summary>
        /// Row whose Hover hook ran last. Unhover calls its Unhover hook before another row takes
        /// over.
        /// </summary>
        private static MenuRow _hovered;
        /// <summary>
        /// After a two-second realtime wait, builds the pages and enables the component for two
        /// frames with _warm set. OnGUI then draws into a zero-sized clip, which creates fonts,
        /// textures and caches before the first real Open. It stops early if the menu was opened
        /// meanwhile or there are no pages.
        /// </summary>
        internal IEnumerator Warm() {
            yield return new WaitForSecondsRealtime(2f);
            if (_cats == null) MakePages();
            yield return null;
            if (Opened || _cats.Count == 0) { yield break; }
            if (_page == null) _page = _cats[_cat];
            _warm = true;
            enabled = true;
            yield return null;
            yield return null;
            _warm = false;
            // The menu may have been opened during the warm frames, and then it has to stay
            // enabled.
            if (!Opened) enabled = false;
        }
        /// <summary>
        /// True while the keyboard moves through the category column, false while it moves through
        /// page rows.
        /// </summary>
        private bool _inNav = true;
        /// <summary>
        /// Global change counter. Needs, Text, NavText, Title and other caches compare against it,
        /// so raising it makes them rebuild.
        /// </summary>
        private static int _stamp;
        /// <summary>
        /// Returns the row's "needs" text (why it is not available now), or null when it is usable.
        /// The delegate runs at most once per _stamp value, and a throwing delegate counts as null.
        /// </summary>
        private static string Needs(MenuRow r) {
            if (r.Needs == null) return null;
            if (r.NeedsAt != _stamp) {
                r.NeedsAt = _stamp;
                try { r.NeedsNow = r.Needs(); }
                catch { r.NeedsNow = null; }
            }
            return r.NeedsNow;
        }
        /// <summary>
        /// Rows the cursor can land on: not headers, and with nothing they need.
        /// </summary>
        private static bool Picks(MenuRow r) => r.Kind != RowKind.Header && Needs(r) == null;
        private bool _warm;
        /// <summary>
        /// Wrapped caption per text for NoteIn, rebuilt when the column count or Lang.Ru changes.
        /// </summary>
        private readonly Dictionary<string, Note> _notes = new Dictionary<string, Note>();
        private readonly List<MenuRow> _vis = new List<MenuRow>();
        /// <summary>
        /// Longest text that can be typed into a row.
        /// </summary>
        private const int EditMax = 200;
        /// <summary>
        /// Any setting change in a watched file raises _stamp, so the row texts cached from it get
        /// rebuilt.
        /// </summary>
        private static void Touched(object sender, SettingChangedEventArgs e) {
            _stamp++;
        }
        private static void Watch(ConfigEntryBase e) {
            if (e != null && e.ConfigFile != null && Watched.Add(e.ConfigFile))
                e.ConfigFile.SettingChanged += Touched;
        }
        /// <summary>
        /// Watches the row's entry and every part of a group row.
        /// </summary>
        private static void Watch(MenuRow row) { Watch(row.Entry); if (row.Parts != null) foreach (var e in row.Parts) Watch(e); }
        /// <summary>
        /// Shows the message in the info box for eight seconds of unscaled time.
        /// </summary>
        private void Say(string s) {
            _say = s;
            _sayUntil = Time.unscaledTime + 8f;
        }
        /// <summary>
        /// True while the page scrollbar is held. Mouse drags then scroll the page instead of a
        /// slider.
        /// </summary>
        private bool _barHeld;

        /// <summary>
        /// Clears EscHeld once Escape is no longer down. The closing frame and the one after are
        /// skipped, so the Escape that closed the menu still counts as held there.
        /// </summary>
        internal static void EscTick() {
            if (Time.frameCount - _escFrame <= 1) return;
            bool down;
            try { down = BepInEx.UnityInput.Current.GetKey(KeyCode.Escape); }
            catch { down = Input.GetKey(KeyCode.Escape); }
            if (!down) EscHeld = false;
        }

        /// <summary>
        /// The component starts disabled, and Open enables it. useGUILayout is false, so OnGUI gets
        /// no Layout events. A scene change closes an open menu, which restores the pause flag.
        /// </summary>
        private void Awake() {
            I = this;
            enabled = false;
            useGUILayout = false;
            SceneManager.activeSceneChanged += (from, to) => {
                if (Opened) Close();
            };
            MakeFont(FontSize);
        }

        /// <summary>
        /// Info text when no row is described. A pointed category shows its info, and keyboard
        /// focus in the column shows the current category's. Otherwise the text is empty, except
        /// during a non-empty search, where it reports that nothing was found.
        /// </summary>
        private string InfoText(int overCat, bool pageOn) {
            if (overCat >= 0) return Lang.T(_cats[overCat].Info);
            if (!pageOn) return Lang.T(_cats[_cat].Info);
            if (!_searching || _query.Length <= 0) return "";
            return Lang.T("Nothing found.");
        }

        /// <summary>
        /// Shows the menu. It builds pages on first use and refuses when there are none, pauses the
        /// game while remembering the old pause flag, clears any edit or search mode, and raises
        /// the click shield. _litQuiet keeps the first highlight from making a sound.
        /// </summary>
        internal void Open() {
            if (Opened) return;
            if (_cats == null) MakePages();
            if (_cats.Count == 0) return;
            // _cat may be out of range if pages were rebuilt with fewer categories.
            _cat = Mathf.Clamp(_cat, 0, _cats.Count - 1);
            if (_page == null) _page = _cats[_cat];
            PauseManager pause = PauseManager.Instance;
            _pauseBefore = pause != null && pause.pause;
            if (pause != null) pause.pause = true;
            _editRow = null;
            _capture = false;
            _searching = false;
            _litQuiet = true;
            _litMouse = false;
            _openFrame = Time.frameCount;
            Block(true);
            Opened = true;
            enabled = true;
            MenuHooks.HoldOtherChatPrefixes();
            Updates.Covers(true);
        }

        /// <summary>
        /// Hides the menu. An open popup is closed first: a palette keeps its value and a list
        /// reverts. Then every mode is cleared, any hovered row's Unhover hook runs, and the
        /// shield, UI navigation and pause flag go back to how Open found them.
        /// </summary>
        internal void Close() {
            if (!Opened) return;
            if (_pop != null) PopClose(_pop.Palette);
            _dragRow = null;
            Opened = false;
            enabled = false;
            Updates.Covers(false);
            _editRow = null;
            _capture = false;
            _searching = false;
            _searchPage = null;
            _bindRow = null;
            Unhover();
            Block(false);
            PauseManager pause = PauseManager.Instance;
            if (pause != null) pause.pause = _pauseBefore;
        }

        /// <summary>
        /// Keeps a transparent full-screen UGUI image at sorting order 32000, so clicks inside the
        /// menu's area do not reach the game's UI underneath. It is created on the first show, kept
        /// across scenes and only toggled after that. Failures are logged once, and keyboard
        /// navigation is switched either way.
        /// </summary>
        private void Block(bool on) {
            try {
                if (_block == null) {
                    if (!on) return;
                    _block = new GameObject("MonolithMenuBlock", typeof(Canvas), typeof(GraphicRaycaster));
                    _block.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(_block);
                    Canvas canvas = _block.GetComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    canvas.sortingOrder = 32000;
                    GameObject sheet = new GameObject("Sheet", typeof(Image));
                    sheet.transform.SetParent(_block.transform, false);
                    Image image = sheet.GetComponent<Image>();
                    image.color = new Color(0f, 0f, 0f, 0f);
                    image.raycastTarget = true;
                    RectTransform rt = image.rectTransform;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.offsetMin = Vector2.zero;
                    rt.offsetMax = Vector2.zero;
                }
                if (_block.activeSelf != on) _block.SetActive(on);
            } catch (Exception e) {
                Warn("the click shield", e);
            }
            Keyboard(on);
        }

        /// <summary>
        /// On open, turns off the current EventSystem's navigation events and clears its selection,
        /// so menu keys do not move UGUI focus. On close, restores the saved setting. If the system
        /// is already held or missing, nothing is changed. An exception drops the held reference.
        /// </summary>
        private void Keyboard(bool menuOpen) {
            try {
                if (menuOpen) {
                    EventSystem system = EventSystem.current;
                    if (system == null || _keysOf != null) return;
                    _keysOf = system;
                    _keysWere = system.sendNavigationEvents;
                    system.sendNavigationEvents = false;
                    system.SetSelectedGameObject(null);
                } else if (_keysOf != null) {
                    _keysOf.sendNavigationEvents = _keysWere;
                    _keysOf = null;
                }
            } catch {
                _keysOf = null;
            }
        }

        /// <summary>
        /// Unlocks and shows the cursor if the game changed either, for callers that need a free
        /// pointer while the menu is up.
        /// </summary>
        internal void Hold() {
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        /// <summary>
        /// True when a text field in the game's UI has focus, or when the game reports chatting
        /// outside the scene named "MainMenu".
        /// </summary>
        internal static bool GameTyping() {
            EventSystem system = EventSystem.current;
            GameObject selected = system != null ? system.currentSelectedGameObject : null;
            if (selected != null) {
                TMP_InputField tmp = selected.GetComponent<TMP_InputField>();
                if (tmp != null && tmp.isFocused) return true;
                InputField field = selected.GetComponent<InputField>();
                if (field != null && field.isFocused) return true;
            }
            PauseManager pause = PauseManager.Instance;
            if (pause != null && pause.chatting)
                return SceneManager.GetActiveScene().name != "MainMenu";
            return false;
        }

        /// <summary>
        /// A row is hidden when its entry is in Hidden or its If returns false. A throwing If
        /// counts as shown.
        /// </summary>
        private static bool Shows(MenuRow r) {
            if (r.Entry != null && Hidden.Contains(r.Entry)) return false;
            if (r.If == null) return true;
            try { return r.If(); }
            catch { return true; }
        }

        /// <summary>
        /// Builds _vis for the page and returns the cursor index, or -1. Headers with nothing after
        /// them are dropped, and a GapRow goes before each remaining header not at the top. For
        /// example, Up, H1, H2, A, H3 becomes Up, Gap, H2, A. If the stored cursor row is gone or
        /// cannot be picked, a new one is looked for near p.Last.
        /// </summary>
        private int Lay(MenuPage p) {
            _vis.Clear();
            if (p.Parent != null) _vis.Add(UpRow);
            foreach (MenuRow row in p.Rows)
                if (Shows(row)) _vis.Add(row);
            // Walking backward drops a header that is last or followed by another header, so runs
            // of empty sections collapse into the final one.
            for (int i = _vis.Count - 1; i >= 0; i--) {
                if (_vis[i].Kind == RowKind.Header
                    && (i == _vis.Count - 1 || _vis[i + 1].Kind == RowKind.Header))
                    _vis.RemoveAt(i);
            }
            for (int i = _vis.Count - 1; i > 0; i--) {
                if (_vis[i].Kind == RowKind.Header) _vis.Insert(i, GapRow);
            }
            int cur = p.Cur != null ? _vis.IndexOf(p.Cur) : -1;
            if (cur >= 0 && !Picks(_vis[cur])) {
                p.Last = cur;
                cur = -1;
            }
            if (cur < 0 && _vis.Count > 0) {
                // A fresh page (no cursor, Last 0) searches only downward, starting below the ".."
                // row. Otherwise the search widens step by step and takes the upward candidate
                // when both sides are equally near.
                bool fresh = p.Cur == null && p.Last == 0;
                int from = Mathf.Clamp(fresh && p.Parent != null ? 1 : p.Last, 0, _vis.Count - 1);
                for (int step = 0; step < _vis.Count && cur < 0; step++) {
                    int up = from - step;
                    int down = from + step;
                    bool upOk = up >= 0 && Picks(_vis[up]);
                    bool downOk = down < _vis.Count && Picks(_vis[down]);
                    if (fresh ? downOk : !upOk && downOk) cur = down;
                    else if (upOk && !fresh) cur = up;
                }
                // If nothing was found, row 0 is used only when it can be picked. Otherwise the
                // page has no cursor and p.Cur becomes null.
                if (cur < 0 && Picks(_vis[0])) cur = 0;
                p.Cur = cur >= 0 ? _vis[cur] : null;
            }
            if (cur >= 0) p.Last = cur;
            return cur;
        }

        /// <summary>
        /// Searching shows the result page in place of _page. Both go through the same drawing and
        /// key code.
        /// </summary>
        private MenuPage Current() => _searching ? SearchPage() : _page;

        /// <summary>
        /// Text columns in a page row: the panel width in cells minus the frame, and two fewer when
        /// the scrollbar takes room.
        /// </summary>
        private int ColsFor() {
            return Mathf.RoundToInt((_pageR.width - 2f * _cw) / _cw) - 1 - (Scrolls ? 2 : 0);
        }

        /// <summary>
        /// Returns the color-tagged, escaped text, and bold only when strong and a bold-capable
        /// font is present. Results are cached per colour and text.
        /// </summary>
        private static string Rich(string color, string text, bool strong = false) {
            Dictionary<string, Dictionary<string, string>> byColor = strong ? Bold : Plain;
            if (!byColor.TryGetValue(color, out Dictionary<string, string> byText))
                byColor[color] = byText = new Dictionary<string, string>();
            if (byText.TryGetValue(text, out string done)) return done;
            if (byText.Count >= 128) byText.Clear();
            done = "<color=" + color + ">" + Esc(text) + "</color>";
            return byText[text] = strong && _bold ? "<b>" + done + "</b>" : done;
        }

        private float NavY(int i) => _navY0 + i * _ch;

        /// <summary>
        /// Category index under the pointer, or -1 outside the column or below the last category.
        /// </summary>
        private int NavAt(Vector2 m) {
            if (!_navR.Contains(m)) return -1;
            int i = Mathf.FloorToInt((m.y - _navY0) / _ch);
            if (i < 0 || i >= _cats.Count) return -1;
            return i;
        }

        /// <summary>
        /// About one sixtieth of the screen height, held between 11 and 30. For example, 1080
        /// pixels gives 18.
        /// </summary>
        private static int FontSize => Mathf.Clamp(Mathf.RoundToInt(Screen.height / 60f), 11, 30);

        /// <summary>
        /// The font is made once from a list of OS monospace fonts, taking the first one installed.
        /// The size passed on later calls is not used, since the styles set the drawn size.
        /// </summary>
        private static void MakeFont(int size) {
            if (_font != null) return;
            _font = Font.CreateDynamicFontFromOSFont(new[] {
                "Consolas", "Cascadia Mono", "Lucida Console", "Menlo", "Monaco", "Courier New",
                "DejaVu Sans Mono", "Liberation Mono",
            }, size);
            _bold = Array.IndexOf(Font.GetOSInstalledFontNames(), "Consolas") >= 0;
        }

        /// <summary>
        /// Builds the styles again only when FontSize changes. _cw is the width of 20 'M' divided
        /// by 20. _ch is the font size times 1.32, rounded up, so size 18 gives 24. If 'i' and 'M'
        /// widths differ by more than half a pixel, it warns once that the font is not fixed-width.
        /// </summary>
        private void Style() {
            int size = FontSize;
            if (_st != null && _fontFor == size && _font != null) return;
            _fontFor = size;
            MakeFont(size);
            if (_white == null) {
                _white = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            _st = new GUIStyle {
                font = _font, fontSize = size, richText = true, wordWrap = false,
                alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
            };
            _st.normal.textColor = Color.white;
            // Text is raised by about a line's eighteenth, at least one pixel.
            _st.contentOffset = new Vector2(0f, -Mathf.Max(1f, Px(size / 18f)));
            _cw = _st.CalcSize(new GUIContent("MMMMMMMMMMMMMMMMMMMM")).x / 20f;
            _small = new GUIStyle(_st) { fontSize = Mathf.RoundToInt(size * 0.75f) };
            _cwSmall = _small.CalcSize(new GUIContent("MMMMMMMMMMMMMMMMMMMM")).x / 20f;
            _ch = Mathf.Ceil(size * 1.32f);
            float narrow = _st.CalcSize(new GUIContent("iiiiiiiiiiiiiiiiiiii")).x / 20f;
            if (!_fontSaid) {
                _fontSaid = true;
                if (Mathf.Abs(narrow - _cw) > 0.5f)
                    BundlePlugin.Log.LogWarning("Menu font " + string.Join(", ", _font.fontNames)
                        + " is not fixed-width (no such font was found on this PC): the columns will not line up.");
            }
        }

        /// <summary>
        /// Draws a solid rectangle by tinting the 1×1 white texture, then restores GUI.color for
        /// later draws.
        /// </summary>
        private void Fill(Rect r, Color c) {
            Color was = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = was;
        }

        /// <summary>
        /// Frame line thickness: a fourteenth of a line, rounded, and at least one pixel. At _ch 24
        /// it is 2.
        /// </summary>
        private float Thin => Mathf.Max(1f, Px(_ch / 14f));

        /// <summary>
        /// Draws one frame, or two frames inset by twice the line thickness (the dimmer style). An
        /// optional title is centred on the top edge. An active double frame gets a filled badge
        /// with dark text. Otherwise the title sits in a gap cut out of the top lines.
        /// </summary>
        private void Box(Rect r, string title, bool active, int lines = 2) {
            bool doubled = lines == 2;
            Color color = doubled ? FrameDim : Frame;
            float thin = Thin;
            float inset = doubled ? thin * 2f : 0f;
            for (int i = 0; i < lines; i++) {
                float o = i * inset;
                Rect k = new Rect(r.x + o, r.y + o, r.width - 2f * o, r.height - 2f * o);
                Fill(new Rect(k.x, k.y, k.width, thin), color);
                Fill(new Rect(k.x, k.yMax - thin, k.width, thin), color);
                Fill(new Rect(k.x, k.y, thin, k.height), color);
                Fill(new Rect(k.xMax - thin, k.y, thin, k.height), color);
            }
            if (string.IsNullOrEmpty(title)) return;
            float width = (title.Length + 3f) * _cw;
            float x = Px(r.x + (r.width - width) * 0.5f);
            bool lit = active && doubled;
            if (lit) Fill(new Rect(x, r.y - _ch * 0.5f + inset, width, _ch), Badge);
            else Fill(new Rect(x, r.y, width, _ch * 0.5f + inset), Back);
            Label(new Rect(x + FrameRoom * _cw, r.y - _ch * 0.5f + inset * 0.5f, width, _ch),
                Rich(lit ? Ink : doubled ? Head : Txt, title, true), _st);
        }

        /// <summary>
        /// Appends a caret that blinks every half second of unscaled time. Unchanged text is drawn
        /// in the Unchanged colour.
        /// </summary>
        private static string Typing(string text, bool fresh) {
            string caret = Time.unscaledTime % 1f < 0.5f ? "<color=#B4F6B7>▁</color>" : " ";
            return "<color=" + (fresh ? Unchanged : Val) + ">" + Esc(text) + "</color>" + caret;
        }

        /// <summary>
        /// Rounds to the nearest whole pixel, halves upward, so lines and text land on whole
        /// pixels.
        /// </summary>
        private static float Px(float v) => Mathf.Floor(v + 0.5f);

        private static void Label(Rect r, string rich, GUIStyle st) {
            GUI.Label(new Rect(Px(r.x), Px(r.y), r.width, r.height), rich, st);
        }

        private void Line(float x, float y, string rich) {
            Label(new Rect(x, y, _win.xMax - x, _ch), rich, _st);
        }

        /// <summary>
        /// Draws a label centred over the bottom edge of r, on a band of the given colour that
        /// hides the frame under it. cells is the text length in cells.
        /// </summary>
        private void Footer(Rect r, string rich, int cells, Color ground) {
            float thick = Thin * 2f;
            float width = (cells + 3f) * _cw;
            float x = Px(r.x + (r.width - width) * 0.5f);
            Fill(new Rect(x, r.yMax - 2f * thick, width, 2f * thick), ground);
            Label(new Rect(x + FrameRoom * _cw, r.yMax - _ch * 0.5f - thick * 0.5f - Thin, width, _ch), rich, _st);
        }

        private void ScrollBar(int top, int shown, int count) {
            ScrollBar(BarX(_pageR.xMax), _rowY0, top, shown, count, Back);
        }

        /// <summary>
        /// Space between the inner frame and a scrollbar, in whole pixels.
        /// </summary>
        private float Gap => Px(_ch * 0.5f - Thin * 3f);

        /// <summary>
        /// Scrollbar x for a frame whose right edge is right, leaving room for the doubled frame
        /// and the gap.
        /// </summary>
        private float BarX(float right) => Px(right - Thin * 3f - Gap - _cw * BarW);

        private bool Scrolls => _vis.Count > VisRows;

        /// <summary>
        /// The page scrollbar's rectangle, or an empty one when the page does not scroll. An empty
        /// rect contains no point, so Gui's bar check fails.
        /// </summary>
        private Rect PageBar() {
            if (!Scrolls) return default(Rect);
            return new Rect(BarX(_pageR.xMax), _rowY0, _cw * BarW, VisRows * _ch);
        }

        /// <summary>
        /// Maps pointer y on the track (the arrow cells excluded) to a top row. For example, 40
        /// visible rows and a pointer halfway down gives top 7 of 14 possible.
        /// </summary>
        private void BarTo(MenuPage page, int ci, float y) {
            Rect bar = PageBar();
            float at = Mathf.Clamp01((y - bar.y - _ch) / Mathf.Max(1f, bar.height - 2f * _ch));
            ScrollTo(page, ci, Mathf.RoundToInt(at * (_vis.Count - VisRows)));
        }

        /// <summary>
        /// Sets the page's top row, clamped, and moves the cursor onto a pickable row inside the
        /// new window. It searches down from the old cursor first, then up. It also disarms and
        /// clears any message.
        /// </summary>
        private void ScrollTo(MenuPage page, int ci, int top) {
            int count = _vis.Count;
            if (count == 0) return;
            page.Top = Mathf.Clamp(top, 0, Mathf.Max(0, count - VisRows));
            int from = Mathf.Clamp(Mathf.Max(ci, 0), page.Top, Mathf.Min(count - 1, page.Top + VisRows - 1));
            int found = -1;
            for (int i = from; found < 0 && i < count && i < page.Top + VisRows; i++)
                if (Picks(_vis[i])) found = i;
            for (int i = from - 1; found < 0 && i >= page.Top; i--)
                if (Picks(_vis[i])) found = i;
            if (found >= 0) {
                page.Cur = _vis[found];
                page.Last = found;
            }
            _armed = null;
            _say = null;
        }

        /// <summary>
        /// Draws a scrollbar: a filled column with arrow labels in the top and bottom cells, a
        /// dotted track from a repeated 3×3 texture with one lit pixel, and a thumb. The thumb's
        /// height is shown/count of the track, but at least half a line.
        /// </summary>
        private void ScrollBar(float x, float y0, int top, int shown, int count, Color under) {
            float height = shown * _ch;
            float width = Px(_cw * BarW);
            float arrowX = Px(x + (width - _cw) * 0.5f);
            Fill(new Rect(x, y0, width, height), under);
            Label(new Rect(arrowX, y0, _cw * 2f, _ch), "<color=#8FA59B>▲</color>", _st);
            Label(new Rect(arrowX, y0 + height - _ch, _cw * 2f, _ch), "<color=#8FA59B>▼</color>", _st);
            float trackY = y0 + _ch;
            float track = height - 2f * _ch;
            if (track <= 0f) return;
            if (_dots == null) {
                _dots = new Texture2D(3, 3, TextureFormat.RGBA32, false) {
                    hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat,
                };
                for (int i = 0; i < 9; i++)
                    _dots.SetPixel(i % 3, i / 3, i == 4 ? Color.white : Color.clear);
                _dots.Apply();
            }
            // Horizontal texture offset that centres the dot pattern in a bar whose width is not a
            // multiple of three pixels.
            float shift = Mathf.Floor((width - (Mathf.Floor((width - 1f) / 3f) * 3f + 1f)) / 2f);
            Color was = GUI.color;
            GUI.color = FrameDim;
            GUI.DrawTextureWithTexCoords(new Rect(x, trackY, width, track), _dots,
                new Rect((1f - shift) / 3f, 0f, width / 3f, track / 3f));
            GUI.color = was;
            float thumb = Mathf.Max(_ch * 0.5f, track * shown / count);
            // The thumb's position is proportional to top out of count − shown. Max(1, …) keeps
            // the division valid when everything fits.
            float thumbY = trackY + (track - thumb) * top / Mathf.Max(1, count - shown);
            Fill(new Rect(x, Px(thumbY), width, Px(thumb)), Frame);
        }

        /// <summary>
        /// Section header text, cut to the row width and drawn strong in the Hot colour.
        /// </summary>
        private void Heading(Rect row, string title, int cols) {
            title = Fit(title, cols);
            Label(new Rect(row.x + _cw * 0.5f, row.y, title.Length * _cw + 2f, _ch), Rich(Hot, title, true), _st);
        }

        /// <summary>
        /// Replaces angle brackets with look-alike quote marks, so label text cannot open or close
        /// rich-text tags. Null becomes empty.
        /// </summary>
        private static string Esc(string s) {
            if (s != null) return s.Replace('<', '‹').Replace('>', '›');
            return "";
        }

        /// <summary>
        /// Cuts to n characters, with an ellipsis as the last one. For example, Fit("settings", 5)
        /// gives "sett…". n of 0 or less gives an empty string.
        /// </summary>
        private static string Fit(string s, int n) {
            if (n <= 0) return "";
            if (s.Length > n) return n != 1 ? s.Substring(0, n - 1) + "…" : "…";
            return s;
        }

        /// <summary>
        /// Fits to n, then pads with spaces on the right to exactly n. Right pads on the left
        /// instead.
        /// </summary>
        private static string Pad(string s, int n) {
            s = Fit(s, n);
            return s.Length < n ? s + new string(' ', n - s.Length) : s;
        }

        private static string Right(string s, int n) => Fit(s, n).PadLeft(n);

        /// <summary>
        /// A throwing layout builder is logged, and the menu then has no pages.
        /// </summary>
        private void MakePages() {
            try {
                _cats = MenuLayout.Build();
            } catch (Exception e) {
                BundlePlugin.Log.LogError("Menu: " + e);
                _cats = new List<MenuPage>();
            }
        }

        /// <summary>
        /// While warming and not open, only Repaint is handled, drawn into a zero-sized clip so
        /// nothing shows. Errors there are logged once instead of being thrown.
        /// </summary>
        private void OnGUI() {
            if (!_warm || Opened) {
                Gui();
                return;
            }
            if (Event.current.type != EventType.Repaint) return;
            GUI.BeginClip(new Rect(0f, 0f, 0f, 0f));
            try {
                Gui();
            } catch (Exception e) {
                Warn("drawing ahead", e);
            }
            GUI.EndClip();
        }

        /// <summary>
        /// Runs for every event. It lays out the page, computes the window rectangles from the cell
        /// size, sends input to the handler for the current mode, and draws only on Repaint.
        /// Handlers change state that the Repaint pass of the same or a later event then draws.
        /// </summary>
        private void Gui() {
            Style();
            Event ev = Event.current;
            // Any input event may change settings or state, so raising _stamp here makes every
            // cache rebuild on the next repaint.
            if (ev.type != EventType.Repaint) _stamp++;
            MenuPage page = Current();
            int ci = Lay(page);
            float width = Cols * _cw;
            float height = Px(WindowRows * _ch);
            // The window sits 3% of the screen width from the left edge, moved left if it would
            // spill off the right side.
            float left = Mathf.Min(Screen.width * ScreenLeft, Mathf.Max(0f, Screen.width - width));
            _win = new Rect(Px(left), Px((Screen.height - height) * 0.5f), width, height);
            _navR = new Rect(_win.x + _cw * SideMargin, _win.y + _ch * TopMargin, NavCols * _cw, PanelRows * _ch);
            float pageX = _navR.xMax + _cw;
            _pageR = new Rect(pageX, _navR.y, _win.xMax - _cw * 0.5f - pageX, _navR.height);
            _navY0 = _navR.y + _ch;
            _rowY0 = _pageR.y + _ch;
            _rowStep = _ch;
            // Kept so that a key press right after mouse use can act on the row under the pointer.
            bool wasMouse = _byMouse;
            if (ev.type == EventType.MouseDown || ev.type == EventType.ScrollWheel) {
                _byMouse = true;
            } else if (ev.type == EventType.KeyDown && ev.keyCode != KeyCode.None) {
                _byMouse = false;
                if (_litMouse) {
                    _litMouse = false;
                    _litRow = BarOn(ci);
                }
            }
            bool binding = _bindRow != null;
            if (binding) PollBind();
            // During a bind, and for one frame after it, key and mouse input is swallowed so the
            // key just bound does not also act in the menu.
            bool asleep = _bindRow != null || Time.frameCount - _bindEnd <= 1;
            if (_pop != null) {
                if (ev.type == EventType.KeyDown) {
                    PopKeys(ev);
                } else if (ev.type == EventType.ScrollWheel || ev.type == EventType.MouseDown
                    || ev.type == EventType.MouseDrag || ev.type == EventType.MouseUp) {
                    if (ev.type == EventType.MouseUp) {
                        _dragRow = null;
                        _barHeld = false;
                    }
                    PopMouse(ev);
                    ev.Use();
                }
            } else if (ev.type == EventType.KeyDown) {
                if (asleep) {
                    ev.Use();
                } else {
                    // If the mouse was last used, a key acts on the pickable row under the
                    // pointer, and that row becomes the cursor first.
                    int pointed = wasMouse && !_inNav && ev.keyCode != KeyCode.None ? RowAt(_lastMouse, page) : -1;
                    if (pointed >= 0) {
                        if (page.Cur != _vis[pointed]) {
                            _armed = null;
                            _say = null;
                        }
                        page.Cur = _vis[pointed];
                        page.Last = pointed;
                        ci = pointed;
                        _litRow = _vis[pointed];
                    }
                    Keys(ev, page, ci);
                }
                // A key may have closed the menu. Drawing then stops for this event.
                if (!Opened) return;
            } else if (ev.type == EventType.ScrollWheel) {
                if (!asleep) Wheel(page, ci, ev.delta.y > 0f ? 3 : -3, ev.mousePosition);
                ev.Use();
            } else if (ev.type == EventType.MouseDown && ev.button == 0 && !asleep
                && PageBar().Contains(ev.mousePosition)) {
                _barHeld = true;
                BarTo(page, ci, ev.mousePosition.y);
                ev.Use();
            } else if (ev.type == EventType.MouseDown) {
                if (!asleep) Click(ev.mousePosition, page, ev.button);
                ev.Use();
                if (!Opened) return;
            } else if (ev.type == EventType.MouseDrag) {
                if (_barHeld) BarTo(page, ci, ev.mousePosition.y);
                else if (_dragRow != null) Slide(_dragRow, ev.mousePosition.x);
                ev.Use();
            } else if (ev.type == EventType.MouseUp) {
                _dragRow = null;
                _barHeld = false;
            }
            if (ev.type != EventType.Repaint) return;
            // Binding may have changed a value or ended the mode during this event, so the rows
            // are laid out again before drawing.
            if (binding) {
                page = Current();
                ci = Lay(page);
            }
            Vector2 mouse = ev.mousePosition;
            bool moved = mouse != _lastMouse;
            _lastMouse = mouse;
            // Hover is not tracked while a popup, text edit or slider drag owns the pointer.
            bool free = _pop == null && _editRow == null && _dragRow == null;
            int under = free ? RowUnder(mouse, page) : -1;
            int overRow = under >= 0 && Picks(_vis[under]) ? under : -1;
            int overCat = free ? NavAt(mouse) : -1;
            bool pageOn = !_inNav || _searching;
            object lit = overRow >= 0 ? _vis[overRow] : overCat >= 0 ? (object)_cats[overCat] : null;
            // The first pointer movement after keyboard use hands the highlight to the mouse.
            if ((moved || _byMouse) && !_litMouse) {
                _litMouse = true;
                if (lit != null) _litRow = lit;
            }
            Lit(_litMouse ? lit : BarOn(ci));
            // With the keyboard in control, the page scrolls just enough to keep the cursor in
            // view. For example, cursor 30 with top 0 gives top 5. Top is then clamped to the
            // list.
            if (!_byMouse && ci >= 0 && ci < page.Top) page.Top = ci;
            if (!_byMouse && ci >= page.Top + VisRows) page.Top = ci - VisRows + 1;
            page.Top = Mathf.Clamp(page.Top, 0, Mathf.Max(0, _vis.Count - VisRows));
            // A top of 1 would hide only a header at index 0, so the page is shown from the start.
            if (page.Top == 1 && _vis.Count > 0 && _vis[0].Kind == RowKind.Header) page.Top = 0;
            Fill(_win, Back);
            Rect infoBox = new Rect(_navR.x, Px(_navR.yMax + _ch * 0.5f), _pageR.xMax - _navR.x, Px(_ch * 3.6f));
            Box(infoBox, null, false);
            Rect info = new Rect(infoBox.x + _cw * FrameRoom, infoBox.y + _ch * InfoPad, infoBox.width - 3f * _cw, _ch * InfoRows);
            Foot(info, under, overCat, pageOn, ci);
            Box(_navR, "MONOLITH", !pageOn);
            for (int i = 0; i < _cats.Count; i++) {
                Rect r = new Rect(_navR.x + _cw, NavY(i), _navR.width - 2f * _cw, _ch);
                if (i == _cat && !_searching) Fill(r, pageOn ? BarDim : Bar);
                else if (i == overCat) Fill(r, Hover);
                Line(r.x + _cw * 0.5f, r.y, NavText(i));
            }
            Footer(_navR, Rich(Dim, "2.9.5"), "2.9.5".Length, Back);
            Box(_pageR, Title(page), pageOn);
            Clock();
            int cols = ColsFor();
            // The cursor bar shows when the page has focus and the keyboard is in use, a popup is
            // open, or the pointer rests on the info box.
            bool showCur = pageOn && (!_byMouse || _pop != null || infoBox.Contains(mouse));
            for (int slot = 0; slot < VisRows && page.Top + slot < _vis.Count; slot++) {
                int index = page.Top + slot;
                MenuRow row = _vis[index];
                Rect r = new Rect(_pageR.x + _cw, _rowY0 + slot * _ch,
                    Scrolls ? BarX(_pageR.xMax) - Gap - _pageR.x - _cw : _pageR.width - 2f * _cw, _ch);
                if (row.Kind == RowKind.Header) {
                    if (row != GapRow) Heading(r, Lang.T(row.Label), cols);
                } else {
                    bool cur = index == ci && showCur;
                    if (cur) Fill(r, Bar);
                    else if (index == overRow) Fill(r, Hover);
                    Line(r.x + _cw * 0.5f, r.y, Text(slot, row, cols, cur));
                    Knob(row, r.y, cols, cur);
                }
            }
            if (Scrolls) ScrollBar(page.Top, VisRows, _vis.Count);
            // The row under the pointer, or else the cursor row, gets its Show hook called each
            // repaint, unless it needs something first.
            MenuRow shown = under >= 0 ? _vis[under]
                : overCat < 0 && pageOn && ci >= 0 && ci < _vis.Count ? _vis[ci] : null;
            if (shown != null && shown.Show != null && Needs(shown) == null) shown.Show();
            if (_pop != null) PopDraw(mouse, moved);
        }

        /// <summary>
        /// Row text, cached per visible slot. Rows with a Dyn value and rows being edited or bound
        /// change without a stamp change, so they are built every time.
        /// </summary>
        private string Text(int slot, MenuRow row, int cols, bool cur) {
            if (row.Dyn != null || row == _editRow || row == _bindRow) return RowText(row, cols, cur);
            Kept kept = _kept[slot];
            if (kept.Row == row && kept.Cur == cur && kept.Cols == cols && kept.Stamp == _stamp) return kept.Text;
            Watch(row);
            // The stamp is read before building, so a change made during building leaves the
            // cached copy stale for the next frame.
            int stamp = _stamp;
            string text = RowText(row, cols, cur);
            _kept[slot] = new Kept { Row = row, Cur = cur, Cols = cols, Stamp = stamp, Text = text };
            return text;
        }

        /// <summary>
        /// Builds all category lines again when the stamp changes or the number of categories
        /// changes. Each name is padded to 16 cells, and the current category uses the value
        /// colour.
        /// </summary>
        private string NavText(int i) {
            if (_navText == null || _navText.Length != _cats.Count) {
                _navText = new string[_cats.Count];
                _navStamp = -1;
            }
            if (_navStamp != _stamp) {
                _navStamp = _stamp;
                for (int k = 0; k < _cats.Count; k++)
                    _navText[k] = "<color=" + (k == _cat && !_searching ? Val : Txt) + ">"
                        + Pad(Lang.T(_cats[k].Path[0]), 16) + "</color>";
            }
            return _navText[i];
        }

        /// <summary>
        /// Title for the page frame: the breadcrumb path, or "search: " with the query and a
        /// trailing underscore. It is cut to the panel width less 22 cells and cached per page and
        /// stamp.
        /// </summary>
        private string Title(MenuPage page) {
            if (page == _titleFor && _titleStamp == _stamp) return _title;
            _titleFor = page;
            _titleStamp = _stamp;
            return _title = Fit(_searching ? Lang.T("search: ") + _query + "_" : PathText(page),
                (int)(_pageR.width / _cw) - 22);
        }

        /// <summary>
        /// The clock text is rebuilt once per second of unscaled time and drawn over the top-right
        /// of the page frame on a background patch.
        /// </summary>
        private void Clock() {
            int now = (int)Time.unscaledTime;
            if (now != _clockAt) {
                _clockAt = now;
                string time = DateTime.Now.ToShortTimeString();
                _clockLen = time.Length;
                _clock = Rich(Hot, time, true);
            }
            float width = (_clockLen + 1) * _cw;
            float x = _pageR.xMax - width;
            Fill(new Rect(x, _pageR.y, width, _ch * 0.5f + Thin * 2f), Back);
            Label(new Rect(x + _cw, _pageR.y - _ch * 0.5f + Thin, width, _ch), _clock, _st);
        }

        /// <summary>
        /// Wraps the info text to three lines of 75 columns, in the Mint colour for messages and
        /// Txt otherwise. The result is cached per text and kind.
        /// </summary>
        private string[] InfoLines(string text, bool said) {
            if (text == _infoOf && said == _infoSaid) return _infoLines;
            _infoOf = text;
            _infoSaid = said;
            string[] lines = Wrap(text, InfoCols, InfoRows);
            for (int i = 0; i < lines.Length; i++)
                lines[i] = "<color=" + (said ? Mint : Txt) + ">" + Esc(lines[i]) + "</color>";
            return _infoLines = lines;
        }

        /// <summary>
        /// "Default: …" for a row, cached per row and Lang.Ru. Key-bind rows show the default's key
        /// name, and the text is cut to 30 cells.
        /// </summary>
        private string DefaultText(MenuRow row) {
            if (row == _defFor && Lang.Ru == _defRu) return _defText;
            _defFor = row;
            _defRu = Lang.Ru;
            ConfigEntryBase entry = row.Entry;
            return _defText = Fit(Lang.T("Default: ") + (row.Bind && entry.SettingType == typeof(string)
                ? Lang.T(Monolith.Keys.Name((string)entry.DefaultValue, row.Empty))
                : ShowDefault(entry)), 30);
        }

        /// <summary>
        /// Picks the info box text. A live message wins. Next comes the row under the pointer. When
        /// a category is pointed at or the column has focus, the info text is used instead. Last
        /// comes the cursor row. A row's description gets its "needs" text in front, or its default
        /// value after it. Rows without a Says hook are cached per stamp.
        /// </summary>
        private void Foot(Rect info, int under, int overCat, bool pageOn, int ci) {
            bool saying = _say != null && Time.unscaledTime < _sayUntil;
            MenuRow row = saying ? null
                : under >= 0 && under < _vis.Count ? _vis[under]
                : overCat >= 0 || !pageOn ? null
                : ci >= 0 && ci < _vis.Count ? _vis[ci] : null;
            string needs = row != null ? Needs(row) : null;
            string text;
            if (saying) {
                text = _say;
            } else if (row == null) {
                Unhover();
                text = InfoText(overCat, pageOn);
            } else if (row.Says == null && row == _descFor && _descStamp == _stamp) {
                text = _desc;
            } else {
                text = Describe(row);
                if (needs != null) {
                    text = Lang.T(needs) + (string.IsNullOrEmpty(text) ? "" : " " + text);
                } else if (row.Kind == RowKind.Entry && row.Entry != null) {
                    text = (string.IsNullOrEmpty(text) ? "" : text + " ") + DefaultText(row) + ".";
                }
                _descFor = row;
                _descStamp = _stamp;
                _desc = text;
            }
            string[] lines = InfoLines(text ?? "", saying);
            for (int i = 0; i < lines.Length; i++)
                Line(info.x, info.y + i * _ch, lines[i]);
            Rect strip = new Rect(_win.x, _win.yMax - _ch, _win.width, _ch);
            Fill(strip, KeyBar);
            // The key strip offers "remove" for R when the pointed or cursor row can be removed,
            // and "reset" otherwise.
            MenuRow target = under >= 0 && under < _vis.Count ? _vis[under]
                : pageOn && ci >= 0 && ci < _vis.Count ? _vis[ci] : null;
            Line(strip.x + _cw * 2f, strip.y, KeyBarText(target != null && Removable(target)));
        }

        /// <summary>
        /// The mode number covers each state the strip can show, plus 16 when Lang.Ru is set. The
        /// hint text is rebuilt only when that number changes.
        /// </summary>
        private string KeyBarText(bool remove) {
            int mode = (_pop != null ? _pop.Palette ? 1 : _pop.Grid ? 9 : 2
                : _bindRow != null ? 3 : _capture ? 4 : _editRow != null ? 5 : _searching ? 6 : remove ? 7 : 8)
                + (Lang.Ru ? 16 : 0);
            if (mode == _barFor) return _bar;
            _barFor = mode;
            string bar;
            if (_pop != null) {
                bar = (_pop.Palette || _pop.Grid ? K("WASD", "move") : K("WS", "move")) + K("E", "select") + K("Q", "cancel")
                    + (_pop.Palette ? K("R", "reset") + K("0-9", "hex value") : "");
            } else if (_bindRow != null) {
                bar = K("Key", "press one") + K("Enter", "none") + K("Esc", "cancel");
            } else if (_capture) {
                bar = K("Key", "press one") + K("Esc", "cancel");
            } else if (_editRow != null) {
                bar = K("Enter", "ok") + K("Backspace", "delete") + K("Esc", "cancel");
            } else if (_searching) {
                bar = K("type", "to search") + K("Enter", "open") + K("Esc", "leave search");
            } else {
                bar = K("WS", "move") + K("AD", "set") + K("E", "open") + K("Q", "back")
                    + K("R", remove ? "remove" : "reset") + K("/", "search") + K("Esc", "close");
            }
            _bar = bar;
            return bar;
        }

        /// <summary>
        /// Polls for a key while binding. Nothing happens on the frame the mode started or before a
        /// key is pressed. Escape cancels. Backspace or either Enter clears the bind, but only
        /// after the Enter that started the bind has been released. Any other key is stored through
        /// the Keys helpers.
        /// </summary>
        private void PollBind() {
            if (Time.frameCount == _modeFrame) return;
            string pressed = Monolith.Keys.Pressed();
            bool clears = pressed == "<Keyboard>/backspace" || pressed == "<Keyboard>/enter"
                || pressed == "<Keyboard>/numpadEnter";
            if (!_bindEnterUp) {
                if (Monolith.Keys.EnterHeld()) {
                    if (clears) return;
                } else {
                    _bindEnterUp = true;
                }
            }
            if (pressed == null) return;
            MenuRow row = _bindRow;
            _bindRow = null;
            _bindEnd = Time.frameCount;
            // The row's text changes now, so caches built with the old value must not be used.
            _stamp++;
            if (pressed == "<Keyboard>/escape") return;
            try {
                row.Entry.BoxedValue = clears ? Monolith.Keys.NoKey(row.Entry) : Monolith.Keys.Taken(row.Entry, pressed);
            } catch (Exception e) {
                Warn("setting a keybind", e);
            }
        }

        /// <summary>
        /// One hint: the key in the Hot colour, then what it does, then two spaces before the next
        /// hint.
        /// </summary>
        private static string K(string key, string what) {
            return "<color=#F0FC9D>" + Lang.T(key) + "</color><color=#ADB3AC> " + Lang.T(what) + "</color>  ";
        }

        /// <summary>
        /// Breadcrumb of the page's path joined with backslashes. The last part is replaced by the
        /// page's own Name when that returns text.
        /// </summary>
        private static string PathText(MenuPage page) {
            string[] parts = new string[page.Path.Length];
            for (int i = 0; i < parts.Length; i++) parts[i] = Lang.T(page.Path[i]);
            string own = Own(page);
            if (own != null) parts[parts.Length - 1] = own;
            return string.Join(" \\ ", parts);
        }

        /// <summary>
        /// The page's Name delegate result. Null when it is missing, empty or throwing.
        /// </summary>
        private static string Own(MenuPage page) {
            if (page.Name == null) return null;
            try {
                string name = page.Name();
                return string.IsNullOrEmpty(name) ? null : name;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Rows that need something are drawn flat grey, with their own colours removed.
        /// </summary>
        private string RowText(MenuRow row, int cols, bool cur) {
            string rich = RowRich(row, cols, cur);
            return Needs(row) != null ? Flat(rich) : rich;
        }

        /// <summary>
        /// Drops every tag from rich text and wraps the rest in the Grey colour. A '&lt;' with no
        /// later '&gt;' is kept as text.
        /// </summary>
        private static string Flat(string rich) {
            StringBuilder sb = new StringBuilder(rich.Length + 24).Append("<color=").Append(Grey).Append('>');
            for (int i = 0; i < rich.Length; i++) {
                if (rich[i] == '<') {
                    int end = rich.IndexOf('>', i);
                    if (end > 0) {
                        i = end;
                        continue;
                    }
                }
                sb.Append(rich[i]);
            }
            return sb.Append("</color>").ToString();
        }

        /// <summary>
        /// Builds a row's rich text, cols cells wide. The shape depends on the kind: Up, Link,
        /// Action and Group rows are laid out here, and setting rows get a label, an optional side
        /// note and a value from ValueText.
        /// </summary>
        private string RowRich(MenuRow row, int cols, bool cur) {
            string color = cur ? Val : Txt;
            switch (row.Kind) {
            case RowKind.Up: {
                string parent = _page != null && _page.Parent != null
                    ? Lang.T(_page.Parent.Path[_page.Parent.Path.Length - 1]) : "";
                // The ".." sits on the left and "back to" plus the parent page's name is
                // right-aligned in the space left over.
                string back = Fit(Lang.T("back to ") + parent, cols - 3);
                return "<color=" + color + ">" + Pad("..", cols - back.Length) + "</color><color=#909790>" + Esc(back) + "</color>";
            }
            case RowKind.Link: {
                // A link shows its side text, up to 24 cells, and a ► before the right edge.
                string side = Fit(Side(row), 24);
                return "<color=" + color + ">" + Esc(Pad(Lang.T(row.Label), cols - side.Length - 2))
                    + "</color><color=#909790>" + Esc(side) + "</color><color=#F0FC9D> ►</color>";
            }
            case RowKind.Action: {
                string label = Lang.T(row.Label);
                if (row == _editRow)
                    return "<color=#B4F6B7>" + Esc(label) + ": </color>" + Typing(Fit(_edit, cols - label.Length - 4), false);
                // An armed confirm row asks for a second press in the Hot colour until the cursor
                // moves.
                if (row == _armed)
                    return "<color=#F0FC9D>" + Esc(Pad(label + Lang.T(_armedByClick ? ": click again" : ": E again"), cols)) + "</color>";
                if (row.Dyn != null) {
                    string value = "";
                    try {
                        value = row.Dyn() ?? "";
                    } catch (Exception e) {
                        Warn("a row's value", e);
                    }
                    return "<color=#B4F6B7>" + Esc(Pad(label, cols - value.Length)) + "</color><color=#909790>" + Esc(value) + "</color>";
                }
                // An Action with no Take does nothing, so it is drawn dimmed and cut to the row.
                if (row.Take == null) return "<color=#909790>" + Esc(Fit(label, cols)) + "</color>";
                return "<color=#B4F6B7>" + Esc(label) + "</color>";
            }
            case RowKind.Group: {
                int on = 0;
                foreach (ConfigEntryBase part in row.Parts)
                    if ((bool)part.BoxedValue) on++;
                // [x] when all parts are on, [ ] when none are, and [-] when they differ.
                string mark = on == row.Parts.Length ? "[x]" : on == 0 ? "[ ]" : "[-]";
                return "<color=" + color + ">" + Esc(Pad(Lang.T(row.Label), cols - ControlCells - 1))
                    + "</color> <color=#FCFEF9>" + Right(mark, ControlCells) + "</color>";
            }
            default: {
                string value = ValueText(row, cols, out int used);
                string side = row == _editRow || row == _bindRow ? "" : Fit(Side(row), 16);
                string label = Lang.T(row.Label);
                // The side note is dropped when the label would otherwise be cut.
                if (side.Length > 0 && label.Length > cols - used - side.Length - 2) side = "";
                if (side.Length > 0) used += side.Length + 1;
                return "<color=" + color + ">" + Esc(Pad(label, cols - used - 1)) + "</color> "
                    + (side.Length > 0 ? "<color=#909790>" + Esc(side) + "</color> " : "") + value;
            }
            }
        }

        /// <summary>
        /// Builds the value column and reports its width in cells through used. A prompt shows
        /// while binding or capturing. The typing text shows while editing. Otherwise the text
        /// depends on the type: key name, colour swatch with hex, check box, choice label, slider
        /// number or plain value.
        /// </summary>
        private string ValueText(MenuRow row, int cols, out int used) {
            ConfigEntryBase entry = row.Entry;
            Type type = entry.SettingType;
            used = ControlCells;
            if (row == _bindRow || row == _editRow && _capture)
                return "<color=#F0FC9D>" + Esc(Right(Lang.T("press a key…"), ControlCells)) + "</color>";
            string text;
            if (row == _editRow) {
                // The edit field's width is the room left by the label, held between 19 cells and
                // half the row.
                text = Fit(_edit, Mathf.Clamp(cols - Lang.T(row.Label).Length - 2, 19, cols / 2));
                used = Mathf.Max(ControlCells, text.Length + 1);
                return new string(' ', used - text.Length - 1) + Typing(text, _editFresh);
            }
            if (row.Bind)
                return "<color=#FCFEF9>" + Esc(Right(Lang.T(Monolith.Keys.Name(entry.GetSerializedValue(), row.Empty)), ControlCells)) + "</color>";
            if (type == typeof(Color)) {
                text = Fit(Hex(entry.GetSerializedValue()), 18);
                // A coloured square drawn in the setting's own colour, then its hex text
                // right-aligned in 18 cells.
                return new string(' ', 18 - text.Length) + "<color=#" + ColorUtility.ToHtmlStringRGB((Color)entry.BoxedValue)
                    + ">■</color> <color=#FCFEF9>" + text + "</color>";
            }
            if (type == typeof(bool))
                return "<color=#FCFEF9>" + Right(row.Covered && Needs(row) != null ? "[x]" : Show(entry), ControlCells) + "</color>";
            if (IsPick(row)) {
                // Choices that have pictures open a grid, so they get no ▼ mark.
                return "<color=#FCFEF9>" + (Pictures(row)
                    ? Esc(Right(LabelOf(row, entry.BoxedValue), ControlCells))
                    : Esc(Right(LabelOf(row, entry.BoxedValue), 18)) + " ▼") + "</color>";
            }
            if (Range(entry, out float min, out float max)) {
                text = Show(entry);
                if (text.Length > NumberCells) text = text.Substring(0, NumberCells);
                // Only the number is written here. Knob draws the slider line in the 14 blank
                // cells before it.
                return BarGap + "<color=#FCFEF9>" + text.PadLeft(NumberCells) + "</color>";
            }
            return "<color=#FCFEF9>" + Esc(Right(row.Empty != null && entry.GetSerializedValue().Length == 0
                ? Lang.T(row.Empty) : Show(entry), ControlCells)) + "</color>";
        }

        /// <summary>
        /// A string setting is taken as a key name when its key ends in "Key", "Keybind" or
        /// "Hotkey" and its value is empty or a KeyCode or Input System key name. Activate then
        /// captures a key press instead of opening text editing.
        /// </summary>
        private static bool TextKey(ConfigEntryBase e) {
            if (e == null || e.SettingType != typeof(string) || e.Definition == null) return false;
            string key = e.Definition.Key ?? "";
            if (!key.EndsWith("Key", StringComparison.OrdinalIgnoreCase)
                && !key.EndsWith("Keybind", StringComparison.OrdinalIgnoreCase)
                && !key.EndsWith("Hotkey", StringComparison.OrdinalIgnoreCase)) return false;
            string value = (e.BoxedValue as string ?? "").Trim();
            return value.Length == 0 || IsName<KeyCode>(value) || IsName<UnityEngine.InputSystem.Key>(value);
        }

        /// <summary>
        /// Numeric strings are rejected because Enum.TryParse also accepts numbers.
        /// </summary>
        private static bool IsName<T>(string v) where T : struct {
            return Enum.TryParse(v, true, out T _) && !int.TryParse(v, out int _);
        }

        /// <summary>
        /// Name to store for a captured key. If the entry now holds an Input System key name, the
        /// Input System key pressed this frame is used, so the stored name stays in the same
        /// naming. Otherwise the KeyCode name is used. None gives an empty string.
        /// </summary>
        private static string KeyName(ConfigEntryBase e, KeyCode k) {
            if (k == KeyCode.None) return "";
            string value = (e.BoxedValue as string ?? "").Trim();
            if (value.Length > 0 && !IsName<KeyCode>(value) && IsName<UnityEngine.InputSystem.Key>(value)) {
                UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
                if (keyboard != null) {
                    foreach (KeyControl control in keyboard.allKeys) {
                        if (control != null && control.wasPressedThisFrame) return control.keyCode.ToString();
                    }
                }
            }
            return k.ToString();
        }

        /// <summary>
        /// A row opens a choice list when it has Options, is a non-KeyCode enum, or has an
        /// acceptable-value object with an AcceptableValues property.
        /// </summary>
        private static bool IsPick(MenuRow row) {
            if (row.Options != null) return true;
            ConfigEntryBase entry = row.Entry;
            Type type = entry.SettingType;
            if (type.IsEnum && type != typeof(KeyCode)) return true;
            AcceptableValueBase acceptable = entry.Description != null ? entry.Description.AcceptableValues : null;
            if (acceptable == null) return false;
            Type kind = acceptable.GetType();
            if (!ListTypes.TryGetValue(kind, out bool isList))
                ListTypes[kind] = isList = kind.GetProperty("AcceptableValues") != null;
            return isList;
        }

        /// <summary>
        /// Reads a float or int entry as float. Callers pass only entries that Range accepted.
        /// </summary>
        private static float Number(ConfigEntryBase e) {
            if (e is ConfigEntry<float> f) return f.Value;
            return ((ConfigEntry<int>)e).Value;
        }

        /// <summary>
        /// True when a float or int entry has an acceptable range, read by reflection as MinValue
        /// and MaxValue, with max greater than min. The result is cached per entry, including
        /// failures.
        /// </summary>
        private static bool Range(ConfigEntryBase e, out float min, out float max) {
            min = max = 0f;
            if (e.SettingType != typeof(float) && e.SettingType != typeof(int)) return false;
            if (!Ranges.TryGetValue(e, out Vector2 range)) {
                range = new Vector2(float.NaN, float.NaN);
                try {
                    AcceptableValueBase acceptable = e.Description != null ? e.Description.AcceptableValues : null;
                    PropertyInfo minProp = acceptable != null ? acceptable.GetType().GetProperty("MinValue") : null;
                    PropertyInfo maxProp = acceptable != null ? acceptable.GetType().GetProperty("MaxValue") : null;
                    if (minProp != null && maxProp != null)
                        range = new Vector2(Convert.ToSingle(minProp.GetValue(acceptable, null)),
                            Convert.ToSingle(maxProp.GetValue(acceptable, null)));
                } catch (Exception ex) {
                    Warn("a setting's range", ex);
                }
                Ranges[e] = range;
            }
            if (float.IsNaN(range.x) || range.y <= range.x) return false;
            min = range.x;
            max = range.y;
            return true;
        }

        /// <summary>
        /// A row gets a slider when it is a plain ranged number: not a bind, colour or choice, and
        /// not being edited or bound.
        /// </summary>
        private bool IsSlider(MenuRow row, out float min, out float max) {
            min = max = 0f;
            if (row == null || row.Kind != RowKind.Entry || row.Bind || row == _editRow || row == _bindRow) return false;
            return row.Entry.SettingType != typeof(Color) && !IsPick(row) && Range(row.Entry, out min, out max);
        }

        /// <summary>
        /// X where the value column starts in a row cols cells wide.
        /// </summary>
        private float ControlX(int cols) => _pageR.x + _cw * FrameRoom + (cols - ControlCells) * _cw;

        /// <summary>
        /// Draws a slider across 13 cells: a line, a white fill up to the knob, a small tick at the
        /// default value and a one-cell knob that moves over 12 cells. A row that needs something
        /// is drawn grey, with no fill and no tick.
        /// </summary>
        private void Knob(MenuRow row, float y, int cols, bool cur) {
            if (!IsSlider(row, out float min, out float max)) return;
            float x = ControlX(cols);
            float travel = 12f * _cw;
            float thick = Mathf.Max(2f, Px(_ch / 12f));
            float mid = Px(y + _ch * 0.5f);
            float at = Mathf.Clamp01((Number(row.Entry) - min) / (max - min));
            float def = Mathf.Clamp01((Convert.ToSingle(row.Entry.DefaultValue) - min) / (max - min));
            float knobX = Px(x + at * travel);
            if (Needs(row) != null) {
                Fill(new Rect(x, mid - thick * 0.5f, BarCells * _cw, thick), GreyFill);
                Fill(new Rect(knobX, Px(y + _ch * 0.17f), _cw, Px(_ch * 0.66f)), GreyFill);
                return;
            }
            Fill(new Rect(x, mid - thick * 0.5f, BarCells * _cw, thick), LineRest);
            Fill(new Rect(x, mid - thick * 0.5f, knobX - x + _cw * 0.5f, thick), Color.white);
            Fill(new Rect(Px(x + _cw * 0.5f + def * travel - thick * 0.5f), mid + _ch * 0.2f, thick, Px(_ch * 0.2f)), Tick);
            Fill(new Rect(knobX, Px(y + _ch * 0.17f), _cw, Px(_ch * 0.66f)), cur ? KnobCur : KnobRest);
        }

        /// <summary>
        /// Sets the value from the pointer's x. Within 0.4 cells of the default tick it snaps to
        /// the exact default. Otherwise it rounds to a step of Nice(range/100). For example, range
        /// 0–10 gives step 0.1, so a position of 0.537 becomes 5.4. Ints are rounded and clamped,
        /// and floats are kept to three decimals.
        /// </summary>
        private void Slide(MenuRow row, float mouseX) {
            if (!IsSlider(row, out float min, out float max)) return;
            float travel = 12f * _cw;
            float at = Mathf.Clamp01((mouseX - ControlX(ColsFor()) - _cw * 0.5f) / travel);
            float def = Mathf.Clamp01((Convert.ToSingle(row.Entry.DefaultValue) - min) / (max - min));
            try {
                if (Mathf.Abs(at - def) * travel <= _cw * 0.4f) {
                    row.Entry.BoxedValue = row.Entry.DefaultValue;
                    return;
                }
                float step = Nice((max - min) / 100f);
                float value = min + Px(at * (max - min) / step) * step;
                if (row.Entry.SettingType == typeof(int))
                    row.Entry.BoxedValue = Mathf.Clamp(Mathf.RoundToInt(value), (int)min, (int)max);
                else
                    row.Entry.BoxedValue = Px(Mathf.Clamp(value, min, max) * 1000f) / 1000f;
            } catch (Exception e) {
                Warn("dragging a slider", e);
            }
        }

        /// <summary>
        /// True when x falls on the slider's span, half a cell beyond the line at both ends.
        /// </summary>
        private bool OnBar(MenuRow row, float mouseX) {
            if (!IsSlider(row, out float min, out float max)) return false;
            float x = ControlX(ColsFor());
            return mouseX >= x - _cw * 0.5f && mouseX <= x + 13.5f * _cw;
        }

        /// <summary>
        /// Index in _vis of the non-header row under the pointer inside the page panel's visible
        /// window, or -1.
        /// </summary>
        private int RowUnder(Vector2 m, MenuPage page) {
            if (!_pageR.Contains(m) || m.y < _rowY0) return -1;
            int i = page.Top + Mathf.FloorToInt((m.y - _rowY0) / _rowStep);
            if (i < 0 || i >= _vis.Count || i >= page.Top + VisRows || _vis[i].Kind == RowKind.Header) return -1;
            return i;
        }

        private int RowAt(Vector2 m, MenuPage page) {
            int i = RowUnder(m, page);
            if (i < 0 || !Picks(_vis[i])) return -1;
            return i;
        }

        /// <summary>
        /// Side note text: the Dyn value when set, otherwise Info for setting rows. A throwing Dyn
        /// gives an empty note.
        /// </summary>
        private static string Side(MenuRow row) {
            if (row.Dyn == null) {
                if (row.Kind != RowKind.Entry || row.Info == null) return "";
                return Lang.T(row.Info);
            }
            try {
                return Lang.T(row.Dyn()) ?? "";
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Plain value text per type: check boxes, floats with up to three decimals in invariant
        /// culture, and colours as hex without a full alpha. An empty string shows as "(empty)".
        /// </summary>
        private static string Show(ConfigEntryBase e) {
            object value = e.BoxedValue;
            Type type = e.SettingType;
            if (type == typeof(bool)) return (bool)value ? "[x]" : "[ ]";
            if (type == typeof(float)) return ((float)value).ToString("0.###", CultureInfo.InvariantCulture);
            if (type == typeof(KeyCode)) return value.ToString();
            if (type == typeof(KeyboardShortcut)) return e.GetSerializedValue();
            if (type == typeof(Color)) return Hex(e.GetSerializedValue());
            string text = e.GetSerializedValue();
            if (type != typeof(string) || text.Length != 0) return text;
            return Lang.T("(empty)");
        }

        /// <summary>
        /// Drops the alpha from an 8-digit hex colour when it is fully opaque. For example,
        /// "FF8800FF" becomes "FF8800", and anything else is returned unchanged.
        /// </summary>
        private static string Hex(string rgba) {
            if (rgba.Length != 8 || !rgba.EndsWith("FF", StringComparison.OrdinalIgnoreCase)) return rgba;
            return rgba.Substring(0, 6);
        }

        /// <summary>
        /// Runs the hovered row's Unhover hook at most once and forgets the row. An exception from
        /// the hook is logged once.
        /// </summary>
        private static void Unhover() {
            if (_hovered == null) return;
            try {
                if (_hovered.Unhover != null) _hovered.Unhover();
            } catch (Exception e) {
                Warn("a mod's hover", e);
            }
            _hovered = null;
        }

        /// <summary>
        /// Moves the hover hooks to this row when it changes, then returns its text. A non-empty
        /// Says result wins. After that it depends on the kind: Link rows use the target page's
        /// Info, Group and Action rows their Info, and setting rows their Tip or a shortened config
        /// description.
        /// </summary>
        private static string Describe(MenuRow row) {
            if (row != _hovered) {
                Unhover();
                try {
                    if (row.Hover != null) row.Hover();
                } catch (Exception e) {
                    Warn("a mod's hover", e);
                }
                _hovered = row;
            }
            if (row.Says != null) {
                string said = null;
                try {
                    said = row.Says();
                } catch (Exception e) {
                    Warn("a mod's info text", e);
                }
                if (!string.IsNullOrEmpty(said)) return said;
            }
            switch (row.Kind) {
            case RowKind.Up:
                return Lang.T("Back one page.");
            case RowKind.Link:
                if (row.To == null) return "";
                return Lang.T(row.To.Info) ?? "";
            case RowKind.Group:
            case RowKind.Action:
                return Lang.T(row.Info) ?? "";
            case RowKind.Entry:
                ConfigEntryBase entry = row.Entry;
                if (row.Tip == null)
                    return Short(entry.Description == null ? "" : entry.Description.Description ?? "");
                return Lang.T(row.Tip);
            default:
                return "";
            }
        }

        /// <summary>
        /// Descriptions longer than 150 characters are cut after the last ". " that starts before
        /// 150. With none, they are cut to 147 characters plus an ellipsis. Line breaks become
        /// spaces first.
        /// </summary>
        private static string Short(string d) {
            d = d.Replace('\n', ' ').Trim();
            if (d.Length <= 150) return d;
            int cut = -1;
            for (int i = d.IndexOf(". ", StringComparison.Ordinal); i >= 0 && i < 150;
                i = d.IndexOf(". ", i + 1, StringComparison.Ordinal))
                cut = i;
            if (cut <= 0) return d.Substring(0, 147) + "…";
            return d.Substring(0, cut + 1);
        }

        /// <summary>
        /// Default value as text: on/off for bools, floats with three decimals, colours as hex, the
        /// language's own name, and otherwise the value text or "empty".
        /// </summary>
        private static string ShowDefault(ConfigEntryBase e) {
            object value = e.DefaultValue;
            if (value is bool b) return Lang.T(b ? "on" : "off");
            if (value is float f) return f.ToString("0.###", CultureInfo.InvariantCulture);
            if (value is Color c) return Hex(ColorUtility.ToHtmlStringRGBA(c));
            if (value is Lang.Language) return LabelOf(null, value);
            string text = value != null ? value.ToString() : "";
            if (text.Length != 0) return Lang.T(text);
            return Lang.T("empty");
        }

        /// <summary>
        /// Word-wraps to width, with words longer than that cut. On reaching max lines, the next
        /// word is joined to the last line and it ends with an ellipsis. For example, width 10 and
        /// max 1 on "aaaa bbbb cccc" gives "aaaa bbbb…".
        /// </summary>
        private static string[] Wrap(string s, int width, int max) {
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(s)) return lines.ToArray();
            StringBuilder line = new StringBuilder();
            foreach (string word in s.Split(' ')) {
                string w = word.Length > width ? Fit(word, width) : word;
                if (line.Length > 0 && line.Length + w.Length + 1 > width) {
                    lines.Add(line.ToString());
                    line.Length = 0;
                    if (lines.Count == max) {
                        lines[max - 1] = Fit(lines[max - 1] + " " + w, width - 1) + "…";
                        return lines.ToArray();
                    }
                }
                if (line.Length > 0) line.Append(' ');
                line.Append(w);
            }
            if (line.Length > 0) lines.Add(line.ToString());
            return lines.ToArray();
        }

        /// <summary>
        /// Records every setting row of the page with its page and header, keeping only the first
        /// row per entry. It then goes into sub-pages whose Parent is this page, so a page linked
        /// from elsewhere is indexed once, under its own parent.
        /// </summary>
        private void Index(MenuPage page) {
            string head = null;
            foreach (MenuRow row in page.Rows) {
                if (row.Kind == RowKind.Header) {
                    head = row.Label;
                } else if (row.Kind == RowKind.Entry && row.Entry != null && _hasRow.Add(row.Entry)) {
                    _rows.Add(row);
                    _pageOf[row] = page;
                    if (!string.IsNullOrEmpty(head)) _headOf[row] = head;
                }
            }
            foreach (MenuRow row in page.Rows) {
                if (row.Kind == RowKind.Link && row.To != null && row.To.Parent == page) {
                    _linkTo[row.To] = row;
                    Index(row.To);
                }
            }
        }

        /// <summary>
        /// A page counts as reachable when every Link leading to it is shown and, if it is
        /// removable, can be removed now. Results on unreachable pages are left out.
        /// </summary>
        private bool Reached(MenuPage page) {
            for (MenuPage p = page; p.Parent != null; p = p.Parent) {
                if (_linkTo.TryGetValue(p, out MenuRow link)) {
                    if (!Shows(link) || link.Remove != null && !Removable(link)) return false;
                }
            }
            return true;
        }

        private static bool Has(string text, string q) {
            return text != null && text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds the results for the trimmed query once per query. Indexed menu rows match on
        /// label, page name, page Name or header, untranslated or through Lang.T. Each new page
        /// gets a header with its path, and each match gets a copy of the row. After them come
        /// config entries without a row whose section and key match, under "Not in the menu".
        /// </summary>
        private MenuPage SearchPage() {
            if (_searchPage != null) return _searchPage;
            MenuPage found = new MenuPage(null, "search", null);
            _litQuiet = true;
            string q = _query.Trim();
            if (q.Length == 0) return _searchPage = found;
            if (_rows == null) {
                _rows = new List<MenuRow>();
                _hasRow = new HashSet<ConfigEntryBase>();
                _pageOf = new Dictionary<MenuRow, MenuPage>();
                _headOf = new Dictionary<MenuRow, string>();
                _linkTo = new Dictionary<MenuPage, MenuRow>();
                foreach (MenuPage cat in _cats) Index(cat);
            }
            MenuPage lastPage = null;
            foreach (MenuRow row in _rows) {
                MenuPage page = _pageOf[row];
                string label = row.Label.Trim();
                string pageName = page.Path[page.Path.Length - 1];
                _headOf.TryGetValue(row, out string head);
                if (!(Has(label, q) || Has(Lang.T(label), q) || Has(pageName, q) || Has(Lang.T(pageName), q)
                    || Has(Own(page), q) || Has(head, q) || Has(Lang.T(head), q))) continue;
                if (!Reached(page)) continue;
                if (page != lastPage) {
                    found.Head(PathText(page), null);
                    lastPage = page;
                }
                // A copy keeps the hooks the value column uses but has no Parent. Its own Cur and
                // Last live on the result page.
                found.Rows.Add(new MenuRow {
                    Kind = RowKind.Entry, Label = label, Entry = row.Entry, If = row.If, Needs = row.Needs,
                    Covered = row.Covered, Show = row.Show, Tip = row.Tip, Options = row.Options, Empty = row.Empty,
                    Bind = row.Bind, Fixed = row.Fixed, Icon = row.Icon, IconReady = row.IconReady,
                    OpenFolder = row.OpenFolder,
                });
                // At most 200 rows, headers included, so a short query cannot build a huge page.
                if (found.Rows.Count >= 200) return _searchPage = found;
            }
            bool headed = false;
            foreach (string mod in MenuLayout.Mods) {
                ConfigFile file = MenuLayout.File(mod);
                if (file == null) continue;
                foreach (ConfigDefinition def in file.Keys) {
                    ConfigEntryBase entry = file[def];
                    // The "Internal" section, hidden entries, entries with a menu row and entries
                    // whose description says "Not used since" are skipped.
                    if (entry == null || def.Section == "Internal" || Hidden.Contains(entry) || _hasRow.Contains(entry)) continue;
                    string description = entry.Description != null ? entry.Description.Description : null;
                    if (description != null && description.IndexOf("Not used since", StringComparison.Ordinal) >= 0) continue;
                    if (!Has(def.Section + " " + def.Key, q)) continue;
                    if (!headed) {
                        found.Head("Not in the menu", null);
                        headed = true;
                    }
                    found.Rows.Add(new MenuRow { Kind = RowKind.Entry, Label = def.Key, Info = def.Section, Entry = entry });
                    if (found.Rows.Count >= 200) return _searchPage = found;
                }
            }
            return _searchPage = found;
        }

        /// <summary>
        /// Takes the game's menu clips from PauseManager when present, then plays on a private
        /// AudioSource made on first use. It follows the effects source's mixer group and volume,
        /// so game volume settings apply. Hover sounds play at half volume.
        /// </summary>
        private void Play(bool click) {
            try {
                PauseManager pause = PauseManager.Instance;
                if (pause != null) {
                    if (pause.genericMenuClip != null) _hoverClip = pause.genericMenuClip;
                    if (pause.pressMenuClip != null) _clickClip = pause.pressMenuClip;
                }
                SoundManager sounds = SoundManager.Instance;
                AudioClip clip = click ? _clickClip : _hoverClip;
                if (clip == null || sounds == null || sounds._effectsSource == null) return;
                if (_sound == null) {
                    _sound = gameObject.AddComponent<AudioSource>();
                    _sound.playOnAwake = false;
                    _sound.pitch = SoundPitch;
                }
                _sound.outputAudioMixerGroup = sounds._effectsSource.outputAudioMixerGroup;
                _sound.volume = sounds._effectsSource.volume;
                _sound.PlayOneShot(clip, click ? 1f : HoverVolume);
            } catch (Exception e) {
                Warn("a menu sound", e);
            }
        }

        private float _clickedAt = -1f;

        /// <summary>
        /// At most one click sound per unscaledTime value, so several clicks handled in one frame
        /// play once.
        /// </summary>
        private void Click() {
            if (_clickedAt == Time.unscaledTime) return;
            _clickedAt = Time.unscaledTime;
            Play(true);
        }

        /// <summary>
        /// The item the keyboard highlight is on: the cursor row when the page has focus or a
        /// search is open, else the current category.
        /// </summary>
        private object BarOn(int ci) {
            if (!_inNav || _searching) {
                if (ci < 0 || ci >= _vis.Count) return null;
                return _vis[ci];
            }
            return _cats[_cat];
        }

        /// <summary>
        /// Plays the hover sound when the highlight moves to a different row or category, or to
        /// another item in an open popup. Opening a popup, or a quiet highlight right after Open or
        /// a search change, makes no sound. None plays within 50 ms after a click sound.
        /// </summary>
        private void Lit(object row) {
            bool changed = false;
            if (_pop != null) {
                if (_pop != _litPop) {
                    _litPop = _pop;
                    _litAt = _pop.Cur;
                } else if (_pop.Cur != _litAt) {
                    _litAt = _pop.Cur;
                    changed = true;
                }
            } else {
                _litPop = null;
                if (row == null) {
                    _litQuiet = false;
                } else {
                    changed = row != _litRow && !_litQuiet;
                    _litRow = row;
                    _litQuiet = false;
                }
            }
            if (changed && Time.unscaledTime - _clickedAt > 0.05f) Play(false);
        }

        /// <summary>
        /// Moves the cursor d pickable rows, skipping headers and rows that need something, and
        /// stopping at either end. For example, PageDown moves 25 pickable rows, or to the last
        /// one. Disarms and clears the message.
        /// </summary>
        private void Move(MenuPage p, int ci, int d) {
            int count = _vis.Count;
            if (count == 0) return;
            int i = Mathf.Max(ci, 0);
            int to = ci;
            int step = d > 0 ? 1 : -1;
            int left = Mathf.Abs(d);
            while (left > 0) {
                i += step;
                if (i < 0 || i >= count) break;
                if (Picks(_vis[i])) {
                    to = i;
                    left--;
                }
            }
            if (to >= 0) {
                p.Cur = _vis[to];
                p.Last = to;
            }
            _armed = null;
            _say = null;
        }

        /// <summary>
        /// The wheel over the category column changes category. Anywhere else it scrolls the page
        /// three rows per notch.
        /// </summary>
        private void Wheel(MenuPage page, int ci, int d, Vector2 m) {
            if (_navR.Contains(m) && !_searching) {
                SetCat(_cat + (d > 0 ? 1 : -1));
                return;
            }
            ScrollTo(page, ci, page.Top + d);
        }

        /// <summary>
        /// Clamps to the categories and shows the category's top page. Any sub-page position in the
        /// old category is dropped.
        /// </summary>
        private void SetCat(int i) {
            i = Mathf.Clamp(i, 0, _cats.Count - 1);
            _cat = i;
            _page = _cats[i];
        }

        /// <summary>
        /// Goes to the parent page. From a top-level page, focus goes back to the category column.
        /// </summary>
        private void GoBack() {
            if (_page != null && _page.Parent != null) {
                _page = _page.Parent;
                return;
            }
            _inNav = true;
        }

        /// <summary>
        /// The reset key acts on the row under the pointer: it does nothing when that row cannot be
        /// picked, and uses the cursor row when the pointer is not on a row.
        /// </summary>
        private MenuRow ResetTarget(Vector2 mouse, MenuPage page, MenuRow cursor) {
            int i = RowUnder(mouse, page);
            if (i >= 0) return Picks(_vis[i]) ? _vis[i] : null;
            return cursor;
        }

        /// <summary>
        /// True when reset would change something: a removable row, a setting not at its default,
        /// or a group with any part not at default.
        /// </summary>
        private static bool Changed(MenuRow row) {
            try {
                if (Removable(row)) return true;
                if (row.Kind == RowKind.Entry && row.Entry != null) return !AtDefault(row.Entry);
                if (row.Kind == RowKind.Group) {
                    foreach (ConfigEntryBase part in row.Parts)
                        if (!AtDefault(part)) return true;
                }
            } catch (Exception e) {
                Warn("reading a default", e);
            }
            return false;
        }

        /// <summary>
        /// Compares serialized text with the serialized default, so equal values of the same type
        /// compare equal.
        /// </summary>
        private static bool AtDefault(ConfigEntryBase e) {
            return e.GetSerializedValue() == TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType);
        }

        /// <summary>
        /// A row can be removed when it has a Remove hook and its CanRemove check, if any, allows
        /// it.
        /// </summary>
        private static bool Removable(MenuRow row) => row.Remove != null && (row.CanRemove == null || row.CanRemove());
        /// <summary>
        /// Resets or removes the row, and plays a click only if something changed.
        /// </summary>
        private void ResetRow(MenuRow r) { if (r == null) return; bool changed = Changed(r); Default(r); if (changed) Click(); }

        /// <summary>
        /// Removable rows run Remove instead of resetting. Setting rows take their default, and
        /// groups set every part to its default.
        /// </summary>
        private static void Default(MenuRow row) {
            try {
                if (Removable(row)) {
                    row.Remove();
                    return;
                }
                if (row.Kind == RowKind.Entry) {
                    row.Entry.BoxedValue = row.Entry.DefaultValue;
                } else if (row.Kind == RowKind.Group) {
                    foreach (ConfigEntryBase part in row.Parts) part.BoxedValue = part.DefaultValue;
                }
            } catch (Exception e) {
                Warn("resetting a setting", e);
            }
        }

        /// <summary>
        /// Keyboard handling outside popups. A key capture, text edit or search each handles every
        /// key itself and returns. Otherwise Escape closes, Tab moves focus between column and
        /// page, and WASD, R, / and E act on the column or the page.
        /// </summary>
        private void Keys(Event ev, MenuPage page, int ci) {
            KeyCode key = ev.keyCode;
            char ch = ev.character;
            MenuRow row = ci >= 0 ? _vis[ci] : null;
            // Unity sends a follow-up KeyDown with keyCode None for a key's character. On the
            // frame a mode started it is swallowed, so the key that opened the mode is not typed.
            if (key == KeyCode.None && Time.frameCount == _modeFrame) {
                ev.Use();
                return;
            }
            if (key == KeyCode.Escape && Time.frameCount - _openFrame <= 1) {
                ev.Use();
                return;
            }
            // Capture mode takes the next key. Escape cancels and Backspace means None, then the
            // mode ends. _modeFrame stops the key's character event from going further.
            if (_capture) {
                if (key == KeyCode.None) {
                    ev.Use();
                    return;
                }
                if (key == KeyCode.Escape) {
                    _editRow = null;
                    _capture = false;
                } else {
                    KeyCode taken = key == KeyCode.Backspace ? KeyCode.None : key;
                    try {
                        // Backspace cannot clear the menu key's own entry, since the menu would
                        // then have no key.
                        if (_editRow.Entry != Key || taken != KeyCode.None) {
                            if (_editRow.Entry.SettingType == typeof(KeyCode))
                                _editRow.Entry.BoxedValue = taken;
                            else if (_editRow.Entry.SettingType == typeof(string))
                                _editRow.Entry.BoxedValue = KeyName(_editRow.Entry, taken);
                            else
                                _editRow.Entry.BoxedValue = new KeyboardShortcut(taken);
                        }
                    } catch (Exception e) {
                        Warn("setting a key", e);
                    }
                    _editRow = null;
                    _capture = false;
                }
                _modeFrame = Time.frameCount;
                ev.Use();
                return;
            }
            if (_editRow != null) {
                if (key == KeyCode.Escape) {
                    _editRow = null;
                    _modeFrame = Time.frameCount;
                } else if (key == KeyCode.Return || key == KeyCode.KeypadEnter) {
                    MenuRow edited = _editRow;
                    _editRow = null;
                    _modeFrame = Time.frameCount;
                    Click();
                    if (edited.Take != null) Took(edited, _edit);
                    else SetTyped(edited.Entry, _edit);
                } else if (key == KeyCode.Backspace) {
                    _editFresh = false;
                    if (_edit.Length > 0) _edit = _edit.Substring(0, _edit.Length - 1);
                } else if (ch >= ' ' && ch != 127) {
                    if (_editFresh) {
                        _edit = "";
                        _editFresh = false;
                    }
                    if (_edit.Length < EditMax) _edit += ch.ToString();
                }
                ev.Use();
                return;
            }
            if (_searching) {
                if (key == KeyCode.Escape) {
                    _searching = false;
                    _searchPage = null;
                    _litQuiet = true;
                } else if (key == KeyCode.UpArrow) {
                    Move(page, ci, -1);
                } else if (key == KeyCode.DownArrow) {
                    Move(page, ci, 1);
                } else if (key == KeyCode.LeftArrow || key == KeyCode.RightArrow) {
                    // In search results, left and right change the value, Enter activates and
                    // Delete resets, and every other key edits the query.
                    Nudge(row, key == KeyCode.RightArrow ? 1 : -1, ev.shift);
                } else if (key == KeyCode.Return || key == KeyCode.KeypadEnter) {
                    if (row != null) Activate(row);
                } else if (key == KeyCode.Delete) {
                    ResetRow(ResetTarget(_lastMouse, page, row));
                } else if (key == KeyCode.Backspace) {
                    if (_query.Length > 0) {
                        _query = _query.Substring(0, _query.Length - 1);
                        _searchPage = null;
                    }
                } else if (_query.Length != 0 || (ch != '/' && ch != '.' || Time.frameCount - _modeFrame > 1)) {
                    if (ch >= ' ' && ch != 127 && _query.Length < 40) {
                        _query += ch.ToString();
                        _searchPage = null;
                    }
                }
                ev.Use();
                return;
            }
            if (key == KeyCode.Escape) {
                EscHeld = true;
                _escFrame = Time.frameCount;
                Close();
                ev.Use();
                return;
            }
            // The menu key does nothing while the menu is open, so it is swallowed here.
            if (key == Key.Value && key != KeyCode.None) {
                ev.Use();
                return;
            }
            if (key == KeyCode.Tab) {
                _inNav = !_inNav;
                ev.Use();
                return;
            }
            // WASD act as arrows and R as Delete. Backspace and Enter are swallowed here, so
            // outside a mode only E or Space activates.
            if (key == KeyCode.W) {
                key = KeyCode.UpArrow;
            } else if (key == KeyCode.S) {
                key = KeyCode.DownArrow;
            } else if (key == KeyCode.A) {
                key = KeyCode.LeftArrow;
            } else if (key == KeyCode.D) {
                key = KeyCode.RightArrow;
            } else if (key == KeyCode.R) {
                key = KeyCode.Delete;
            } else if (key == KeyCode.Backspace || key == KeyCode.Return || key == KeyCode.KeypadEnter) {
                ev.Use();
                return;
            }
            if (ch == '/' || key == KeyCode.Slash) {
                _searching = true;
                _query = "";
                _searchPage = null;
                _modeFrame = Time.frameCount;
                ev.Use();
                return;
            }
            // With focus in the column there is no cursor row, so only a row under the pointer
            // gets reset.
            if (key == KeyCode.Delete) {
                ResetRow(ResetTarget(_lastMouse, page, _inNav ? null : row));
                ev.Use();
                return;
            }
            if (_inNav) {
                if (key == KeyCode.UpArrow) {
                    SetCat(_cat - 1);
                } else if (key == KeyCode.DownArrow) {
                    SetCat(_cat + 1);
                } else if (key == KeyCode.E || key == KeyCode.Space) {
                    _inNav = false;
                    Click();
                } else {
                    // Unhandled keys are not used, so other IMGUI code can still see them.
                    return;
                }
                ev.Use();
                return;
            }
            if (key == KeyCode.UpArrow) {
                Move(page, ci, -1);
            } else if (key == KeyCode.DownArrow) {
                Move(page, ci, 1);
            } else if (key == KeyCode.PageUp) {
                // A page step moves one less than the visible rows, so one row from the old view
                // stays in sight.
                Move(page, ci, -Mathf.Max(1, VisRows - 1));
            } else if (key == KeyCode.PageDown) {
                Move(page, ci, Mathf.Max(1, VisRows - 1));
            } else if (key == KeyCode.Q) {
                GoBack();
                Click();
            } else if (key == KeyCode.LeftArrow) {
                Nudge(row, -1, ev.shift);
            } else if (key == KeyCode.RightArrow) {
                Nudge(row, 1, ev.shift);
            } else if (key == KeyCode.E || key == KeyCode.Space) {
                if (row != null) Activate(row);
            } else {
                return;
            }
            ev.Use();
        }

        /// <summary>
        /// Handles a mouse-down. Clicking anywhere ends an edit, and typed setting text is kept
        /// when not empty. A left click on a category opens it and gives the column focus. A click
        /// on a row makes it the cursor. A left click on a slider bar starts a drag, and one
        /// elsewhere on a row activates it.
        /// </summary>
        private void Click(Vector2 m, MenuPage page, int button) {
            if (_editRow != null) {
                if (!_capture && _editRow.Take == null && _edit.Length > 0) SetTyped(_editRow.Entry, _edit);
                _editRow = null;
                _capture = false;
            }
            if (_navR.Contains(m)) {
                int cat = NavAt(m);
                if (button == 0 && cat >= 0 && cat < _cats.Count) {
                    // The click sound plays only when the click changes something.
                    bool changes = _searching || !_inNav || _page != _cats[cat];
                    _searching = false;
                    _searchPage = null;
                    SetCat(cat);
                    _inNav = true;
                    if (changes) Click();
                }
                return;
            }
            int i = RowAt(m, page);
            if (i < 0) return;
            MenuRow row = _vis[i];
            _inNav = false;
            if (page.Cur != row) {
                _armed = null;
                _say = null;
            }
            page.Cur = row;
            page.Last = i;
            // Other buttons only move the cursor.
            if (button != 0) return;
            if (OnBar(row, m.x)) {
                _dragRow = row;
                Slide(row, m.x);
                Click();
                return;
            }
            _clicking = true;
            try {
                Activate(row);
            } finally {
                _clicking = false;
            }
        }

        /// <summary>
        /// Left and right act only on setting rows that are not bools, and on no other kind. Shift
        /// makes a numeric step ten times larger.
        /// </summary>
        private void Nudge(MenuRow row, int dir, bool shift) {
            if (row == null || row.Kind != RowKind.Entry || row.Entry == null || row.Entry.SettingType == typeof(bool)) return;
            Change(row, dir, shift);
        }

        /// <summary>
        /// Does what a row does on E, Space, Enter in search, or a left click. Links open their
        /// page, and Up goes back. Action rows ask for text, arm a confirm or run. Groups switch
        /// all parts at once. Setting rows toggle, start a bind or key capture, open a palette or
        /// list, or start text editing with the current value.
        /// </summary>
        private void Activate(MenuRow row) {
            // Inert Action rows make no click sound.
            if (row.Kind != RowKind.Action || row.Take != null) Click();
            switch (row.Kind) {
            case RowKind.Up:
                GoBack();
                return;
            case RowKind.Link:
                _searching = false;
                _searchPage = null;
                _page = row.To;
                // A page left with its cursor on ".." starts fresh on its first real row.
                if (_page.Cur == UpRow) {
                    _page.Cur = null;
                    _page.Last = 0;
                }
                return;
            case RowKind.Action:
                if (row.Take == null) return;
                if (row.Ask != null) {
                    _editRow = row;
                    _capture = false;
                    _edit = "";
                    _editFresh = false;
                    _modeFrame = Time.frameCount;
                    return;
                }
                // A confirm row runs only on the second activation while it is still armed. Moving
                // the cursor disarms it.
                if (row.Confirm && _armed != row) {
                    _armed = row;
                    _armedByClick = _clicking;
                    return;
                }
                Took(row, null);
                return;
            case RowKind.Group: {
                bool allOn = true;
                foreach (ConfigEntryBase part in row.Parts)
                    if (!(bool)part.BoxedValue) allOn = false;
                // All on turns every part off, and any off turns every part on.
                Change(row, allOn ? -1 : 1, false);
                return;
            }
            case RowKind.Entry: {
                ConfigEntryBase entry = row.Entry;
                Type type = entry.SettingType;
                if (row.Bind && type == typeof(string)) {
                    _bindRow = row;
                    _bindEnterUp = false;
                    _modeFrame = Time.frameCount;
                    return;
                }
                if (type == typeof(bool)) {
                    entry.BoxedValue = !(bool)entry.BoxedValue;
                    return;
                }
                if (type == typeof(KeyCode) || type == typeof(KeyboardShortcut) || TextKey(entry)) {
                    _editRow = row;
                    _capture = true;
                    _modeFrame = Time.frameCount;
                    return;
                }
                if (type == typeof(Color) || IsPick(row)) {
                    if (type == typeof(Color)) OpenPalette(row);
                    else OpenList(row);
                    _modeFrame = Time.frameCount;
                    return;
                }
                _editRow = row;
                _capture = false;
                _modeFrame = Time.frameCount;
                // Floats are prefilled in invariant culture with up to three decimals. Other types
                // use their serialized text.
                _edit = type == typeof(float)
                    ? ((float)entry.BoxedValue).ToString("0.###", CultureInfo.InvariantCulture)
                    : entry.GetSerializedValue();
                _editFresh = true;
                return;
            }
            default:
                return;
            }
        }

        /// <summary>
        /// Runs the action and shows what it returns, or the exception message. Afterwards, while
        /// the page's parent no longer links to it (an action may remove it), the view climbs to
        /// the parent.
        /// </summary>
        private void Took(MenuRow row, string typed) {
            _armed = null;
            try {
                Say(row.Take(typed));
            } catch (Exception e) {
                Say(Lang.T("Did not work: ") + e.Message);
            }
            while (_page != null && _page.Parent != null) {
                bool linked = false;
                foreach (MenuRow r in _page.Parent.Rows)
                    if (r.To == _page) linked = true;
                if (linked) break;
                _page = _page.Parent;
            }
        }

        /// <summary>
        /// The ordered values cycled or listed for a setting row: the row's Options (plus an empty
        /// choice unless Fixed), the main colours for colours, enum values, or an acceptable-value
        /// list. The current value is always among them. Null when the row has none.
        /// </summary>
        private static object[] Choices(MenuRow row) {
            ConfigEntryBase entry = row.Entry;
            if (row.Options != null) {
                List<object> list = new List<object>();
                if (!row.Fixed) list.Add("");
                string[] options = null;
                try {
                    options = row.Options();
                } catch (Exception e) {
                    Warn("a row's choices", e);
                }
                if (options != null) {
                    foreach (string option in options)
                        if (!string.IsNullOrEmpty(option) && !list.Contains(option)) list.Add(option);
                }
                object now = entry.BoxedValue;
                // A current value not among the options is added last, so it can be shown and
                // kept.
                if (!list.Contains(now)) list.Add(now);
                return list.ToArray();
            }
            Type type = entry.SettingType;
            if (type == typeof(Color)) {
                List<object> colors = new List<object>();
                foreach (Color32 c in MainColors) colors.Add((Color)c);
                if (!colors.Contains(entry.BoxedValue)) colors.Insert(0, entry.BoxedValue);
                return colors.ToArray();
            }
            if (type.IsEnum && type != typeof(KeyCode)) {
                Array values = Enum.GetValues(type);
                object[] result = new object[values.Length];
                values.CopyTo(result, 0);
                return result;
            }
            AcceptableValueBase acceptable = entry.Description != null ? entry.Description.AcceptableValues : null;
            if (acceptable == null) return null;
            PropertyInfo prop = acceptable.GetType().GetProperty("AcceptableValues");
            if (prop == null) return null;
            Array array = prop.GetValue(acceptable, null) as Array;
            if (array == null) return null;
            object[] items = new object[array.Length];
            array.CopyTo(items, 0);
            return items;
        }

        /// <summary>
        /// Rounds a step to 1, 2, 5 or 10 times a power of ten. For example, 0.37 has magnitude 0.1
        /// and lead 3.7, which gives 0.5. Zero or negative input gives 0.01.
        /// </summary>
        private static float Nice(float raw) {
            if (raw <= 0f) return 0.01f;
            float magnitude = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(raw)));
            float lead = raw / magnitude;
            return (lead < 1.5f ? 1f : lead < 3.5f ? 2f : lead < 7.5f ? 5f : 10f) * magnitude;
        }

        /// <summary>
        /// Moves a value one step in dir. Groups are set all on or all off. Choices cycle with
        /// wrap-around, so with three choices, index 2 and dir +1 gives (2+1+3)%3 = 0. Numbers move
        /// by a Nice step, ten times with big, and are clamped. Returns false for other types or on
        /// any exception.
        /// </summary>
        private static bool Change(MenuRow row, int dir, bool big) {
            try {
                if (row.Kind == RowKind.Group) {
                    foreach (ConfigEntryBase part in row.Parts) part.BoxedValue = dir > 0;
                    return true;
                }
                if (row.Kind != RowKind.Entry) return false;
                ConfigEntryBase entry = row.Entry;
                Type type = entry.SettingType;
                object[] choices = Choices(row);
                if (choices != null && choices.Length != 0) {
                    int at = Array.IndexOf(choices, entry.BoxedValue);
                    entry.BoxedValue = choices[((at < 0 ? 0 : at) + dir + choices.Length) % choices.Length];
                    return true;
                }
                if (type != typeof(float) && type != typeof(int)) return false;
                AcceptableValueBase acceptable = entry.Description != null ? entry.Description.AcceptableValues : null;
                PropertyInfo minProp = acceptable != null ? acceptable.GetType().GetProperty("MinValue") : null;
                PropertyInfo maxProp = acceptable != null ? acceptable.GetType().GetProperty("MaxValue") : null;
                bool ranged = minProp != null && maxProp != null;
                if (type == typeof(int)) {
                    int value = (int)entry.BoxedValue;
                    int min = ranged ? (int)minProp.GetValue(acceptable, null) : int.MinValue;
                    int max = ranged ? (int)maxProp.GetValue(acceptable, null) : int.MaxValue;
                    // Ints step by 1, unless the range is over 1000. For example, 0–5000 gives
                    // Nice(16.67) = 20.
                    int step = ranged && max - min > 1000 ? Mathf.Max(1, Mathf.RoundToInt(Nice((max - min) / 300f))) : 1;
                    entry.BoxedValue = Mathf.Clamp(value + dir * step * (big ? 10 : 1), min, max);
                } else {
                    float value = (float)entry.BoxedValue;
                    float min = ranged ? (float)minProp.GetValue(acceptable, null) : float.MinValue;
                    float max = ranged ? (float)maxProp.GetValue(acceptable, null) : float.MaxValue;
                    // Ranged floats step by a hundredth of the range, rounded nicely. Without a
                    // range the step is a twentieth of the value's size, but at least Nice(0.01).
                    float step = ranged ? Nice((max - min) / 100f) : Nice(Mathf.Max(Mathf.Abs(value), 0.2f) / 20f);
                    value = Mathf.Clamp(value + dir * step * (big ? 10f : 1f), min, max);
                    entry.BoxedValue = Px(value * 1000f) / 1000f;
                }
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Display label for a choice. Languages show their own name, strings are passed through
        /// Lang.T, an empty string shows the row's Empty text or "(empty)", floats have three
        /// decimals, and null gives an empty label.
        /// </summary>
        private static string LabelOf(MenuRow row, object v) {
            if (v is Lang.Language language)
                return language != Lang.Language.Russian ? "English" : "Русский";
            if (v is string s) {
                if (s.Length != 0) return Lang.T(s);
                return Lang.T(row != null && row.Empty != null ? row.Empty : "(empty)");
            }
            if (v is float f) return f.ToString("0.###", CultureInfo.InvariantCulture);
            if (v == null) return "";
            return Lang.T(v.ToString());
        }

        /// <summary>
        /// A row shows a picture grid when it has an Icon hook and the icons are ready, or it has
        /// no readiness check.
        /// </summary>
        private static bool Pictures(MenuRow row) => row.Icon != null && (row.IconReady == null || row.IconReady());

        /// <summary>
        /// Opens a choice popup on the current value, with an "Open folder" item at the end when
        /// the row has a folder hook. Rows with no choices open nothing.
        /// </summary>
        private void OpenList(MenuRow row) {
            object[] values = Choices(row);
            if (values == null || values.Length == 0) return;
            if (row.OpenFolder != null) {
                Array.Resize(ref values, values.Length + 1);
                values[values.Length - 1] = FolderItem;
            }
            Pop pop = new Pop {
                Row = row, Was = row.Entry.BoxedValue, Values = values, Labels = new string[values.Length],
                Grid = Pictures(row),
            };
            for (int i = 0; i < values.Length; i++)
                pop.Labels[i] = values[i] == FolderItem ? Lang.T("Open folder") : LabelOf(row, values[i]);
            pop.Cur = Mathf.Max(0, Array.IndexOf(values, pop.Was));
            Open(pop);
        }

        /// <summary>
        /// A floating popup opened by a click is placed at the pointer. Otherwise PopLay places it
        /// next to the row.
        /// </summary>
        private void Open(Pop p) {
            if (p.Out && _clicking) {
                p.At = Event.current.mousePosition;
                p.Placed = true;
            }
            _pop = p;
        }

        /// <summary>
        /// Opens the 24 swatches with the setting's alpha, plus the default colour at index 24. The
        /// cursor starts on the last swatch matching the current colour, or -1 when none matches.
        /// </summary>
        private void OpenPalette(MenuRow row) {
            Color now = (Color)row.Entry.BoxedValue;
            List<object> values = new List<object>();
            foreach (Color32 swatch in Swatches) {
                Color c = swatch;
                c.a = now.a;
                values.Add(c);
            }
            values.Add((Color)row.Entry.DefaultValue);
            Pop pop = new Pop { Row = row, Was = now, Values = values.ToArray(), Palette = true, Cur = -1 };
            for (int i = DefaultSlot - 1; i >= 0; i--) {
                if (Same((Color)values[i], now)) {
                    pop.Cur = i;
                    break;
                }
            }
            Open(pop);
        }

        /// <summary>
        /// Close enough to count as the same swatch: RGB differences summed under 0.004, alpha
        /// ignored.
        /// </summary>
        private static bool Same(Color a, Color b) {
            return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.004f;
        }

        /// <summary>
        /// Writes the selected value to the setting as a preview. Closing without keeping restores
        /// Was.
        /// </summary>
        private void PopApply() {
            if (_pop.Cur >= 0 && _pop.Values[_pop.Cur] != FolderItem) {
                try {
                    _pop.Row.Entry.BoxedValue = _pop.Values[_pop.Cur];
                } catch (Exception e) {
                    Warn("picking from a list", e);
                }
            }
        }

        /// <summary>
        /// When the folder item is selected, closes the popup reverting the value, runs the row's
        /// folder hook and returns true.
        /// </summary>
        private bool PopFolder() {
            Pop pop = _pop;
            if (pop.Cur < 0 || pop.Values[pop.Cur] != FolderItem) return false;
            PopClose(false);
            try {
                pop.Row.OpenFolder();
            } catch (Exception e) {
                Warn("opening a folder", e);
            }
            return true;
        }

        /// <summary>
        /// Closes the popup. Unless keep is set, it puts back the value the setting had when it
        /// opened. Sets _modeFrame so the closing key's character is not used again.
        /// </summary>
        private void PopClose(bool keep) {
            Pop pop = _pop;
            _pop = null;
            if (pop == null) return;
            if (!keep) {
                try {
                    if (!Equals(pop.Row.Entry.BoxedValue, pop.Was)) pop.Row.Entry.BoxedValue = pop.Was;
                } catch (Exception e) {
                    Warn("closing a list", e);
                }
            }
            _modeFrame = Time.frameCount;
        }

        /// <summary>
        /// The typed RRGGBB (keeping the setting's alpha, as the swatches do) or RRGGBBAA goes into the
        /// colour row's entry. False when it does not parse.
        /// </summary>
        private bool TryHex(Pop pop) {
            // The length check comes first because the parser also accepts other forms, such as
            // three or four digits.
            if ((pop.Typed.Length != 6 && pop.Typed.Length != 8)
                || !ColorUtility.TryParseHtmlString("#" + pop.Typed, out Color c)) return false;
            try {
                if (pop.Typed.Length == 6) c.a = ((Color)pop.Row.Entry.BoxedValue).a;
                pop.Row.Entry.BoxedValue = c;
            } catch (Exception e) {
                Warn("typing a colour", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves the popup selection, clamped to the values, and applies it at once. Keyboard moves
        /// also end any free scroll, so the view follows the selection again.
        /// </summary>
        private void PopMove(int to) {
            Pop pop = _pop;
            to = Mathf.Clamp(to, 0, pop.Values.Length - 1);
            pop.Free = false;
            if (to == pop.Cur) return;
            pop.Cur = to;
            pop.Editing = false;
            PopApply();
        }

        /// <summary>
        /// Keyboard inside a popup. WASD act as arrows, E as Enter and Q as Escape, and R resets a
        /// palette to the default slot. Escape cancels and Enter keeps. Palettes move on an
        /// 8-column grid and take digits as hex. Lists and grids move by rows of Across items.
        /// </summary>
        private void PopKeys(Event ev) {
            Pop pop = _pop;
            KeyCode key = ev.keyCode;
            char ch = ev.character;
            if (key == KeyCode.None && Time.frameCount == _modeFrame) {
                ev.Use();
                return;
            }
            bool hexTyping = pop.Palette && pop.Editing;
            // While hex is being typed, A, D and E are hex digits, not moves.
            if (!(hexTyping && (key == KeyCode.A || key == KeyCode.D || key == KeyCode.E))) {
                if (key == KeyCode.W) key = KeyCode.UpArrow;
                else if (key == KeyCode.S) key = KeyCode.DownArrow;
                else if (key == KeyCode.A) key = KeyCode.LeftArrow;
                else if (key == KeyCode.D) key = KeyCode.RightArrow;
                else if (key == KeyCode.E) key = KeyCode.Return;
                else if (key == KeyCode.Q) key = KeyCode.Escape;
                else if (key == KeyCode.R && pop.Palette) key = KeyCode.Delete;
            }
            if (key == KeyCode.Escape) {
                PopClose(false);
                ev.Use();
                return;
            }
            if (key == KeyCode.Return || key == KeyCode.KeypadEnter) {
                // Enter with unparsable hex clears the typed text and stays open.
                if (pop.Palette && pop.Typed.Length > 0 && !TryHex(pop)) {
                    pop.Typed = "";
                    ev.Use();
                    return;
                }
                if (!PopFolder()) PopClose(true);
                Click();
                ev.Use();
                return;
            }
            if (pop.Palette && key == KeyCode.Delete) {
                pop.Typed = "";
                PopMove(DefaultSlot);
                ev.Use();
                return;
            }
            int cur = pop.Cur;
            // Moves within the 8 × 3 swatch grid without wrapping, from no selection (-1) to the
            // first swatch, and not onto the default slot.
            if (pop.Palette && (key == KeyCode.UpArrow || key == KeyCode.DownArrow
                || key == KeyCode.LeftArrow || key == KeyCode.RightArrow)) {
                pop.Typed = "";
                if (key == KeyCode.UpArrow)
                    PopMove(cur >= PaletteCols ? cur - PaletteCols : Mathf.Max(cur, 0));
                else if (key == KeyCode.DownArrow)
                    PopMove(cur < 0 ? 0 : cur < 2 * PaletteCols ? cur + PaletteCols : cur);
                else if (key == KeyCode.LeftArrow)
                    PopMove(cur < 0 ? 0 : cur < DefaultSlot && cur % PaletteCols > 0 ? cur - 1 : cur);
                else
                    PopMove(cur < 0 ? 0 : cur < DefaultSlot && cur % PaletteCols < PaletteCols - 1 ? cur + 1 : cur);
                ev.Use();
                return;
            }
            if (key == KeyCode.UpArrow) {
                PopMove(pop.Cur >= pop.Across ? pop.Cur - pop.Across : pop.Cur);
            } else if (key == KeyCode.DownArrow) {
                // Down works only when a later row exists. In a seven-column grid of 10 items,
                // position 2 goes to 9 and position 5 stays.
                PopMove(pop.Cur / pop.Across < (pop.Values.Length - 1) / pop.Across ? pop.Cur + pop.Across : pop.Cur);
            } else if (key == KeyCode.LeftArrow) {
                PopMove(pop.Cur - 1);
            } else if (key == KeyCode.RightArrow) {
                PopMove(pop.Cur + 1);
            } else if (key == KeyCode.PageUp && !pop.Palette) {
                PopMove(pop.Cur - Mathf.Max(1, pop.Shown - 1) * pop.Across);
            } else if (key == KeyCode.PageDown && !pop.Palette) {
                PopMove(pop.Cur + Mathf.Max(1, pop.Shown - 1) * pop.Across);
            } else if (key == KeyCode.Home && !pop.Palette) {
                PopMove(0);
            } else if (key == KeyCode.End && !pop.Palette) {
                PopMove(pop.Values.Length - 1);
            } else if (key == KeyCode.Backspace) {
                if (pop.Typed.Length > 0) pop.Typed = pop.Typed.Substring(0, pop.Typed.Length - 1);
            } else if (pop.Palette) {
                // Before hex typing starts, only decimal digits begin it, since letters are
                // navigation keys. After that, any hex digit is added, up to eight.
                if ((hexTyping ? Uri.IsHexDigit(ch) : char.IsDigit(ch)) && pop.Typed.Length < 8) {
                    pop.Editing = true;
                    pop.Typed += char.ToUpperInvariant(ch).ToString();
                    // A complete six- or eight-digit value is applied at once as a preview.
                    if (pop.Typed.Length == 6 || pop.Typed.Length == 8) TryHex(pop);
                }
            }
            ev.Use();
        }

        /// <summary>
        /// Sets the popup's rectangle. Returns false when its row is scrolled out of view, and
        /// PopDraw then closes it. Floating popups are placed once beside the window (or at the
        /// click) and kept on screen. Lists drop under the row at least as wide as the value column
        /// and the longest label.
        /// </summary>
        private bool PopLay(Pop p) {
            MenuPage page = Current();
            int slot = _vis.IndexOf(p.Row) - page.Top;
            if (slot < 0 || slot >= VisRows) return false;
            float width, height;
            float rowY = _rowY0 + slot * _ch;
            if (p.Out) {
                if (p.Palette) {
                    // Four lines: three swatch rows and the hex field.
                    p.Shown = 4;
                    width = PaletteCols * SwatchW + 2f * GridPad + _cw;
                    height = (p.Shown + 1) * _ch + 2f * GridPad + Px(0.5f * _ch);
                } else {
                    p.Across = Mathf.Min(GridCols, p.Values.Length);
                    int rows = PopRows(p);
                    p.Shown = Mathf.Min(rows, GridRows);
                    width = p.Across * IconRows * _ch + 2f * GridPad + (rows > p.Shown ? 2.5f : 1f) * _cw;
                    height = p.Shown * IconRows * _ch + 2f * GridPad + _ch;
                    width = Mathf.Max(width, 20f * _cw);
                }
                // Floating popups start just right of the window, level with their row but above
                // the panel's bottom edge.
                if (!p.Placed) {
                    p.At = new Vector2(_win.xMax, Mathf.Min(rowY - _ch, _pageR.yMax - height));
                    p.Placed = true;
                }
                p.R = new Rect(Px(Mathf.Max(0f, Mathf.Min(p.At.x, Screen.width - width - 2f * _cw))),
                    Px(Mathf.Max(0f, Mathf.Min(p.At.y, Screen.height - height - _ch))), width, height);
                return true;
            }
            int longest = 0;
            foreach (string label in p.Labels)
                if (label.Length > longest) longest = label.Length;
            p.Shown = Mathf.Min(p.Values.Length, ListRows);
            width = Mathf.Min(_pageR.width - 2f * _cw,
                Mathf.Max(_pageR.xMax - _cw - ControlX(ColsFor()) + NameIn, (Mathf.Min(longest, 40) + 9) * _cw));
            // Rows free below and above the row. For example, slot 22 leaves 1 below and 20 above,
            // so the list opens upward with as many items as fit.
            int below = VisRows - slot - 3;
            int above = slot - 2;
            bool up = below < p.Shown && below < 4 && above > below;
            p.Shown = Mathf.Clamp(up ? above : below, 1, p.Shown);
            height = (p.Shown + 2) * _ch;
            p.R = new Rect(Px(_pageR.xMax - _cw - width), up ? rowY - height : rowY + _ch, width, height);
            return true;
        }

        private float NameIn => _cw * 3f + Thin * 3f + Gap;

        /// <summary>
        /// Rows in a list, or rows of Across icons in a grid, rounded up.
        /// </summary>
        private static int PopRows(Pop p) {
            if (!p.Grid) return p.Values.Length;
            return (p.Values.Length + p.Across - 1) / p.Across;
        }

        private float PopRowH(Pop p) => p.Grid ? IconRows * _ch : _ch;

        private Rect PopFrame(Pop p) {
            return new Rect(p.R.x + _cw * 0.5f, p.R.y + _ch * 0.5f, p.R.width - _cw, p.R.height - _ch);
        }

        private float GridPad => Px(_ch);

        private float PopLeft(Pop p) => Px(p.R.x + 0.5f * _cw) + GridPad;

        private float PopTop(Pop p) {
            if (!p.Out) return p.R.y + _ch;
            return Px(p.R.y + 0.5f * _ch) + GridPad;
        }

        private float SwatchW => Px(SwatchCols * _cw);

        /// <summary>
        /// Index of the popup item under the pointer, or -1. Palettes map to swatches only, grids
        /// to icon cells in the shown rows, and lists to their lines under the top margin.
        /// </summary>
        private int PopAt(Vector2 m) {
            Pop pop = _pop;
            if (!pop.R.Contains(m)) return -1;
            int row = Mathf.FloorToInt((m.y - pop.R.y - _ch) / _ch);
            if (pop.Palette) {
                int col = Mathf.FloorToInt((m.x - PopLeft(pop)) / SwatchW);
                row = Mathf.FloorToInt((m.y - PopTop(pop)) / _ch);
                if (col >= 0 && col < PaletteCols && row >= 0 && row < PaletteRows) return row * PaletteCols + col;
                return -1;
            }
            if (pop.Grid) {
                float cell = IconRows * _ch;
                int col = Mathf.FloorToInt((m.x - PopLeft(pop)) / cell);
                int gridRow = Mathf.FloorToInt((m.y - PopTop(pop)) / cell);
                int i = (pop.Top + gridRow) * pop.Across + col;
                if (col >= 0 && col < pop.Across && gridRow >= 0 && gridRow < pop.Shown && i < pop.Values.Length) return i;
                return -1;
            }
            if (row >= 0 && row < pop.Shown) return pop.Top + row;
            return -1;
        }

        private Rect PopBar(Pop p) {
            return new Rect(BarX(p.R.xMax - _cw * 0.5f), PopTop(p), _cw * BarW, p.Shown * PopRowH(p));
        }

        /// <summary>
        /// Maps pointer y on a popup scrollbar to its top row, like BarTo. It sets Free so the view
        /// no longer follows the selection.
        /// </summary>
        private void PopScrollTo(Pop p, float y) {
            Rect bar = PopBar(p);
            float at = Mathf.Clamp01((y - bar.y - _ch) / Mathf.Max(1f, bar.height - 2f * _ch));
            p.Top = Mathf.RoundToInt(at * Mathf.Max(0, PopRows(p) - p.Shown));
            p.Free = true;
        }

        /// <summary>
        /// Mouse handling inside a popup: wheel scrolling (three lines in lists, one row in grids),
        /// scrollbar drags, and clicks on the hex field. A right click or a click outside closes
        /// it. A drag on empty space moves a floating popup, and a click on an item picks it.
        /// </summary>
        private void PopMouse(Event ev) {
            Pop pop = _pop;
            bool scrolls = !pop.Palette && PopRows(pop) > pop.Shown;
            if (ev.type == EventType.ScrollWheel) {
                if (scrolls) {
                    int step = pop.Grid ? 1 : 3;
                    pop.Top = Mathf.Clamp(pop.Top + (ev.delta.y > 0f ? step : -step), 0, PopRows(pop) - pop.Shown);
                    pop.Free = true;
                }
                return;
            }
            if (ev.type == EventType.MouseUp) {
                pop.Dragging = pop.Moving = false;
                return;
            }
            if (ev.type == EventType.MouseDrag) {
                if (pop.Dragging) {
                    PopScrollTo(pop, ev.mousePosition.y);
                    return;
                }
                if (pop.Moving) pop.At = ev.mousePosition - pop.Grab;
                return;
            }
            if (ev.type != EventType.MouseDown) return;
            pop.Dragging = pop.Moving = false;
            if (scrolls && ev.button == 0 && PopBar(pop).Contains(ev.mousePosition)) {
                pop.Dragging = true;
                PopScrollTo(pop, ev.mousePosition.y);
                return;
            }
            Vector2 m = ev.mousePosition;
            if (pop.Palette && ev.button == 0 && HexField(pop).Contains(m)) {
                pop.Editing = true;
                pop.Typed = "";
                return;
            }
            if (pop.Palette) {
                pop.Editing = false;
                pop.Typed = "";
            }
            int i = PopAt(m);
            if (ev.button != 0 || i < 0) {
                if (ev.button != 0 || !pop.R.Contains(m)) {
                    // Clicking away keeps a palette's previewed colour but reverts a list.
                    PopClose(pop.Palette);
                    return;
                }
                if (pop.Out) {
                    pop.Moving = true;
                    pop.Grab = m - pop.R.position;
                }
                return;
            }
            // The pick is applied, then the popup closes keeping it, or opens the folder for the
            // folder item.
            PopMove(i);
            PopApply();
            Click();
            if (!PopFolder()) PopClose(true);
        }

        /// <summary>
        /// The hex input line, just below the swatch rows.
        /// </summary>
        private Rect HexField(Pop p) {
            return new Rect(PopLeft(p), PopTop(p) + PaletteRows * _ch + Px(0.5f * _ch), PaletteCols * SwatchW, _ch);
        }

        private int _hexStamp = -1;
        private string _hexName, _hexNow, _hexText;

        /// <summary>
        /// Draws the swatches opaque with the selected one outlined, then the hex line. It shows
        /// the current hex at rest, a blinking caret on it when editing starts, and the typed
        /// digits once typing begins.
        /// </summary>
        private void PaletteDraw(Pop p, Vector2 mouse) {
            Rect field = HexField(p);
            float w = SwatchW;
            float top = PopTop(p);
            for (int i = 0; i < DefaultSlot; i++) {
                Rect cell = new Rect(field.x + i % PaletteCols * w, top + i / PaletteCols * _ch, w, _ch);
                Color c = (Color)p.Values[i];
                Fill(cell, new Color(c.r, c.g, c.b, 1f));
                if (i == p.Cur) Outline(cell, KnobCur);
            }
            bool typing = p.Editing || p.Typed.Length > 0;
            if (typing) Fill(field, Bar);
            else if (field.Contains(mouse)) Fill(field, Hover);
            if (_hexStamp != _stamp) {
                _hexStamp = _stamp;
                _hexName = "<color=#ADB3AC>" + Esc(Lang.T("Hex")) + "</color>";
                _hexNow = Hex(p.Row.Entry.GetSerializedValue());
                _hexText = "<color=#FCFEF9>" + _hexNow + "</color>";
            }
            // The label sits one cell in. A negative cell counts back from the right edge, so
            // values end a cell or two before it.
            HexText(field, 1, _hexName);
            if (!typing) {
                HexText(field, -_hexNow.Length - 1, _hexText);
                return;
            }
            if (p.Typed.Length == 0) {
                HexText(field, -_hexNow.Length - 2, Typing(_hexNow, true));
                return;
            }
            HexText(field, -p.Typed.Length - 2, Typing(p.Typed, false));
        }

        private void HexText(Rect f, int cell, string rich) {
            float x = cell < 0 ? f.xMax + cell * _cw : f.x + cell * _cw;
            Label(new Rect(x, f.y, f.xMax + _cw - x, _ch), rich, _st);
        }

        private void Outline(Rect s, Color c) {
            float thin = Thin;
            Fill(new Rect(s.x, s.y, s.width, thin), c);
            Fill(new Rect(s.x, s.yMax - thin, s.width, thin), c);
            Fill(new Rect(s.x, s.y, thin, s.height), c);
            Fill(new Rect(s.xMax - thin, s.y, thin, s.height), c);
        }

        private Pop _gridFor;
        private int _gridCur;
        private int _gridLen;
        private string _gridName;

        /// <summary>
        /// Draws the visible icon rows, the selected cell filled and outlined, using the folder
        /// icon or the row's Icon hook. The footer shows the selected label, with a √ when it is
        /// the value the popup opened with. That text is rebuilt only when the selection or popup
        /// changes.
        /// </summary>
        private void GridDraw(Pop p) {
            float cell = IconRows * _ch;
            float left = PopLeft(p);
            float top = PopTop(p);
            for (int i = p.Top * p.Across, end = Mathf.Min(p.Values.Length, (p.Top + p.Shown) * p.Across); i < end; i++) {
                Rect r = new Rect(Px(left + i % p.Across * cell), top + (i / p.Across - p.Top) * cell, Px(cell), cell);
                if (i == p.Cur) {
                    Fill(r, Bar);
                    Outline(r, KnobCur);
                }
                if (p.Values[i] == FolderItem) FolderIcon(r);
                else p.Row.Icon(r, p.Values[i]);
            }
            if (_gridFor != p || _gridCur != p.Cur) {
                _gridFor = p;
                _gridCur = p.Cur;
                bool was = Equals(p.Values[p.Cur], p.Was);
                string name = Fit(p.Labels[p.Cur], (int)(p.R.width / _cw) - 9);
                _gridLen = name.Length + (was ? 2 : 0);
                _gridName = (was ? "<color=#F0FC9D>√ </color>" : "") + "<color="
                    + (p.Values[p.Cur] == FolderItem ? Mint : Val) + ">" + Esc(name) + "</color>";
            }
            Footer(PopFrame(p), _gridName, _gridLen, Drop);
        }

        private Texture2D _folder;
        private float _folderCh;
        private float _folderMid;

        /// <summary>
        /// Draws the folder picture centred on its own weight, so its slanted shape looks centred
        /// in the cell. The picture is remade whenever the line height changes.
        /// </summary>
        private void FolderIcon(Rect c) {
            if (_folderCh != _ch) MakeFolder();
            Rect r = new Rect(Px(c.x + c.width * 0.5f - (_folder.width * 0.5f + _folderMid) * 0.5f),
                Px(c.y + (c.height - _folder.height) * 0.5f), _folder.width, _folder.height);
            Color was = GUI.color;
            GUI.color = Badge;
            GUI.DrawTexture(r, _folder);
            GUI.color = was;
        }

        /// <summary>
        /// Paints a folder shape into a texture: a back with a tab and a slanted front, with a thin
        /// gap between them. Each pixel's alpha is its coverage over a 4 × 4 grid of samples. Rows
        /// are written bottom-up, since texture rows start at the bottom. The coverage-weighted
        /// mean x is stored in _folderMid for centring.
        /// </summary>
        private void MakeFolder() {
            float width = Px(_ch * 1.7f);
            float height = Px(_ch * 1.25f);
            float tabH = Px(height * 0.2f);
            float tabW = Px(width * 0.42f);
            float thin = Thin;
            float slant = Px(_ch * 0.4f);
            float back = Px(_ch * 0.3f);
            float frontTop = tabH + back;
            int w = (int)width + 1;
            int h = (int)height;
            if (_folder != null) Destroy(_folder);
            _folder = new Texture2D(w, h, TextureFormat.RGBA32, false) {
                hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
            };
            Color32[] pixels = new Color32[w * h];
            float weighted = 0f;
            float total = 0f;
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++) {
                    int hits = 0;
                    for (int s = 0; s < 16; s++) {
                        float sx = x + (s % 4 + 0.5f) / 4f;
                        float sy = y + (s / 4 + 0.5f) / 4f;
                        float shift = slant * (height - sy) / (height - frontTop);
                        bool front = sy >= frontTop && sx >= shift && sx < shift + width + 1f - slant;
                        bool edge = !front && sy >= frontTop - thin && sx >= shift - thin;
                        if (front || sx < width - back && (sy >= tabH || sx < tabW + sy) && !edge) hits++;
                    }
                    pixels[(h - 1 - y) * w + x] = new Color32(255, 255, 255, (byte)(hits * 255 / 16));
                    weighted += hits * (x + 0.5f);
                    total += hits;
                }
            }
            _folder.SetPixels32(pixels);
            _folder.Apply();
            _folderCh = _ch;
            _folderMid = weighted / total;
        }

        private Pop _listFor;
        private int _listTop, _listCur, _listCols, _listShown;
        private readonly string[] _listText = new string[ListRows];

        /// <summary>
        /// Draws the open popup, closing it when its row has scrolled away. In lists and grids,
        /// pointer movement moves the selection. It draws a drop shadow for floating popups, a
        /// background and frame, then the palette, grid or list. Lists and grids keep the selection
        /// in view unless Free.
        /// </summary>
        private void PopDraw(Vector2 mouse, bool mouseMoved) {
            Pop pop = _pop;
            if (!PopLay(pop)) {
                PopClose(false);
                return;
            }
            int rows = PopRows(pop);
            bool scrolls = !pop.Palette && rows > pop.Shown;
            if (mouseMoved && !pop.Palette && !pop.Dragging && !pop.Moving
                && !(scrolls && PopBar(pop).Contains(mouse))) {
                int i = PopAt(mouse);
                if (i >= 0) PopMove(i);
            }
            if (pop.Out) Fill(new Rect(pop.R.x + 2f * _cw, pop.R.y + _ch, pop.R.width, pop.R.height), Shadow);
            Fill(pop.R, Drop);
            Box(PopFrame(pop), null, false, pop.Out ? 2 : 1);
            if (pop.Palette) {
                PaletteDraw(pop, mouse);
                return;
            }
            int curRow = pop.Cur / pop.Across;
            if (!pop.Free && curRow < pop.Top) pop.Top = curRow;
            if (!pop.Free && curRow >= pop.Top + pop.Shown) pop.Top = curRow - pop.Shown + 1;
            pop.Top = Mathf.Clamp(pop.Top, 0, Mathf.Max(0, rows - pop.Shown));
            if (pop.Grid) {
                GridDraw(pop);
                if (scrolls) {
                    Rect bar = PopBar(pop);
                    ScrollBar(bar.x, bar.y, pop.Top * IconRows, pop.Shown * IconRows, rows * IconRows, Drop);
                }
                return;
            }
            float left = pop.R.x + _cw * 0.5f + Thin * 3f + Gap;
            float right = scrolls ? PopBar(pop).x - Gap : pop.R.xMax - _cw * 0.5f - Thin * 3f - Gap;
            int cols = (int)((right - left) / _cw) - 3;
            // Item texts are rebuilt only when the popup, scroll, selection, width or count
            // changes. A √ marks the value the popup opened with.
            if (_listFor != pop || _listTop != pop.Top || _listCur != pop.Cur || _listCols != cols || _listShown != pop.Shown) {
                _listFor = pop;
                _listTop = pop.Top;
                _listCur = pop.Cur;
                _listCols = cols;
                _listShown = pop.Shown;
                for (int k = 0; k < pop.Shown; k++) {
                    int i = pop.Top + k;
                    _listText[k] = "<color=#F0FC9D>" + (Equals(pop.Values[i], pop.Was) ? "√ " : "  ") + "</color><color="
                        + (pop.Values[i] == FolderItem ? Mint : i == pop.Cur ? Val : Txt) + ">"
                        + Esc(Fit(pop.Labels[i], cols)) + "</color>";
                }
            }
            for (int k = 0; k < pop.Shown; k++) {
                Rect r = new Rect(left, pop.R.y + _ch + k * _ch, right - left, _ch);
                if (pop.Top + k == pop.Cur) Fill(r, Bar);
                Label(new Rect(r.x + _cw * 0.5f, r.y, r.width, _ch), _listText[k], _st);
            }
            if (scrolls) {
                Rect bar = PopBar(pop);
                ScrollBar(bar.x, bar.y, pop.Top, pop.Shown, rows, Drop);
            }
        }

        /// <summary>
        /// Draws text centred on x, with the small font's width when small is set.
        /// </summary>
        private void Put(float x, float y, string text, string color, bool small = false) {
            float cw = small ? _cwSmall : _cw;
            Label(new Rect(Px(x - text.Length * cw * 0.5f), y, text.Length * cw + 2f, _ch), Rich(color, text), small ? _small : _st);
        }

        /// <summary>
        /// Writes a name centred in a picture cell. It takes one line if it fits or fits in the
        /// small font. Otherwise it splits at the space that best balances the halves, and with no
        /// space splits at the middle with a hyphen. For example, "their own" in six columns
        /// becomes "their" over "own".
        /// </summary>
        private void NoteIn(Rect cell, string name, string color) {
            int cols = (int)(cell.width / _cw);
            if (!_notes.TryGetValue(name, out Note note)) _notes[name] = note = new Note();
            if (note.Cols != cols || note.Ru != Lang.Ru) {
                note.Cols = cols;
                note.Ru = Lang.Ru;
                string text = Lang.T(name);
                int split = -1;
                int half = text.Length / 2;
                note.Small = text.Length >= cols && (text.Length + 1) * _cwSmall <= cell.width;
                if (text.Length < cols || note.Small) {
                    note.A = text;
                    note.B = null;
                } else {
                    for (int i = text.IndexOf(' '); i >= 0; i = text.IndexOf(' ', i + 1)) {
                        if (split < 0 || Mathf.Max(i, text.Length - i - 1) < Mathf.Max(split, text.Length - split - 1))
                            split = i;
                    }
                    note.A = Fit(split < 0 ? text.Substring(0, half) + "-" : text.Substring(0, split), cols);
                    note.B = Fit(text.Substring(split < 0 ? half : split + 1), cols);
                }
            }
            float cx = cell.x + cell.width / 2f;
            float cy = cell.y + cell.height / 2f;
            if (note.B == null) {
                Put(cx, cy - _ch / 2f, note.A, color, note.Small);
                return;
            }
            Put(cx, cy - _ch, note.A, color);
            Put(cx, cy, note.B, color);
        }

        /// <summary>
        /// Shrinks a cell by a sixth of a line on every side.
        /// </summary>
        private Rect Inner(Rect cell) {
            float pad = Px(_ch / 6f);
            return new Rect(cell.x + pad, cell.y + pad, cell.width - 2f * pad, cell.height - 2f * pad);
        }

        /// <summary>
        /// Draws a sprite's area of its texture, tinted, at size w × h centred in box. Without a
        /// size it is scaled to fit box, keeping its shape.
        /// </summary>
        private static void Pic(Rect box, Sprite s, Color tint, float w = 0f, float h = 0f) {
            Texture2D tex = s.texture;
            Rect src = s.textureRect;
            if (tex == null || src.width <= 0f || src.height <= 0f) return;
            if (w <= 0f) {
                float scale = Mathf.Min(box.width / src.width, box.height / src.height);
                w = src.width * scale;
                h = src.height * scale;
            }
            Rect r = new Rect(Px(box.x + (box.width - w) * 0.5f), Px(box.y + (box.height - h) * 0.5f), Px(w), Px(h));
            Color was = GUI.color;
            GUI.color = tint;
            GUI.DrawTextureWithTexCoords(r, tex,
                new Rect(src.x / tex.width, src.y / tex.height, src.width / tex.width, src.height / tex.height), true);
            GUI.color = was;
        }

        /// <summary>
        /// Icon hook for crosshair choices. An empty name and "Default" show their name as text. A
        /// named crosshair whose picture cannot be loaded shows "not a picture". Otherwise the
        /// picture is drawn at its on-screen size, shrunk only when it does not fit the cell, in
        /// the crosshair plugin's tint.
        /// </summary>
        internal void CrosshairIcon(Rect cell, object value) {
            try {
                string name = value as string;
                bool picture = !string.IsNullOrEmpty(name) && name != "Default";
                Texture2D tex = picture ? Pics.Get(name) : null;
                if (tex == null) {
                    NoteIn(cell, picture ? "not a picture" : name ?? "", Dim);
                    return;
                }
                cell = Inner(cell);
                Vector2Int size = Overlay.ScreenSize(tex, 1f);
                if (size.x < 1 || size.y < 1) return;
                float scale = Mathf.Min(1f, Mathf.Min(cell.width / size.x, cell.height / size.y));
                float w = Mathf.Round(size.x * scale);
                float h = Mathf.Round(size.y * scale);
                Color was = GUI.color;
                GUI.color = EzCrosshair.EzCrosshairPlugin.Tint.Value;
                GUI.DrawTexture(new Rect(Mathf.Floor(cell.x + (cell.width - w) / 2f), Mathf.Floor(cell.y + (cell.height - h) / 2f), w, h), tex);
                GUI.color = was;
            } catch (Exception e) {
                Warn("drawing a crosshair", e);
            }
        }

        /// <summary>
        /// Finds a hit-marker object. It asks Hitmarkers.Common first, and otherwise takes the
        /// hitMarker shared by the most Weapon objects, counting loaded assets too. While none is
        /// found it searches again at most every five seconds.
        /// </summary>
        private static GameObject Marker() {
            GameObject common = GalroBex.Hitmarkers.Common();
            if (common != null) return common;
            if (_marker != null || Time.unscaledTime - _markerAt < 5f) return _marker;
            _markerAt = Time.unscaledTime;
            Dictionary<GameObject, int> counts = new Dictionary<GameObject, int>();
            int best = 0;
            foreach (Weapon weapon in Resources.FindObjectsOfTypeAll<Weapon>()) {
                if (weapon == null || weapon.hitMarker == null) continue;
                counts.TryGetValue(weapon.hitMarker, out int n);
                counts[weapon.hitMarker] = n = n + 1;
                if (n > best) {
                    best = n;
                    _marker = weapon.hitMarker;
                }
            }
            return _marker;
        }

        /// <summary>
        /// Reads the marker's sprite and its width on screen in pixels (py keeps the sprite's
        /// shape). Fails when there is no marker image, or when it would be under one pixel wide.
        /// </summary>
        private static bool MarkerPic(out Sprite sp, out float px, out float py) {
            sp = null;
            px = py = 0f;
            GameObject marker = Marker();
            Image image = marker != null ? marker.GetComponent<Image>() : null;
            RectTransform rt = marker != null ? marker.transform as RectTransform : null;
            if (image == null || image.sprite == null || rt == null || rt.sizeDelta.x <= 0f) return false;
            PauseManager pause = PauseManager.Instance;
            px = GalroBex.Hitmarkers.ScreenPx(pause != null ? pause.transform : null, rt.sizeDelta.x * marker.transform.localScale.x);
            if (px < 1f) return false;
            sp = image.sprite;
            py = px * rt.sizeDelta.y / rt.sizeDelta.x;
            return true;
        }

        /// <summary>
        /// True when the marker can be drawn and GapKept.CanSample accepts its sprite. False on any
        /// exception.
        /// </summary>
        internal bool EndsReady() {
            try {
                return MarkerPic(out Sprite sp, out float px, out float py) && GalroBex.GapKept.CanSample(sp);
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// The marker sprite as drawn with the given ends. When ends are not default or the width,
        /// gap or length scale differs from 1, it is resampled through GapKept and its size is
        /// scaled by the grow factors.
        /// </summary>
        private static bool MarkerWith(GalroBex.GalroBexPlugin.LineEnds ends, out Sprite sp, out float px, out float py) {
            if (!MarkerPic(out sp, out px, out py)) return false;
            float width = GalroBex.Hitmarkers.Width;
            float gap = GalroBex.Hitmarkers.Gap;
            float length = GalroBex.Hitmarkers.Length;
            if (!ends.Equals(default(GalroBex.GalroBexPlugin.LineEnds)) || Mathf.Abs(length - 1f) > 0.001f
                || Mathf.Abs(width - 1f) > 0.001f || Mathf.Abs(gap - 1f) > 0.001f) {
                GalroBex.GapKept.Made made = GalroBex.GapKept.Sample(sp, ends, width, gap, length, px);
                if (made == null || made.Sprite == null) return false;
                sp = made.Sprite;
                px = px * made.GrowX;
                py = py * made.GrowY;
            }
            return true;
        }

        /// <summary>
        /// Icon hook for line-end choices: the marker with those ends, shrunk to fit the cell, in
        /// the bodyshot colour.
        /// </summary>
        internal void EndsIcon(Rect cell, object value) {
            try {
                if (!MarkerWith((GalroBex.GalroBexPlugin.LineEnds)value, out Sprite sp, out float w, out float h)) return;
                cell = Inner(cell);
                float scale = Mathf.Min(1f, Mathf.Min(cell.width / w, cell.height / h));
                Pic(cell, sp, GalroBex.GalroBexPlugin.BodyshotColor.Color, w * scale, h * scale);
            } catch (Exception) { }
        }

        /// <summary>
        /// Draws a preview of the current hit marker at the screen centre, in the headshot or
        /// bodyshot colour. It is pushed right of the menu window, and is not drawn when that would
        /// leave the screen.
        /// </summary>
        internal void MarkerShow(bool head) {
            try {
                if (!MarkerWith(GalroBex.GalroBexPlugin.HitmarkerEnds.Value, out Sprite sp, out float w, out float h)) return;
                float x = Screen.width * 0.5f;
                float y = Screen.height * 0.5f;
                float half = w * 0.5f + _cw;
                if (x - half < _win.xMax) x = _win.xMax + half;
                if (x + half > Screen.width) return;
                Pic(new Rect(x - w * 0.5f, y - h * 0.5f, w, h), sp,
                    (head ? GalroBex.GalroBexPlugin.HeadshotColor : GalroBex.GalroBexPlugin.BodyshotColor).Color, w, h);
            } catch (Exception) { }
        }

        /// <summary>
        /// Icon hook for outfit choices: the picture from Players.Picture, or the name as text,
        /// with "their own" when empty.
        /// </summary>
        internal void OutfitIcon(Rect cell, bool hat, object value) {
            try {
                string name = value as string;
                Sprite sprite = Players.Picture(hat, name);
                if (sprite != null) Pic(Inner(cell), sprite, Color.white);
                else NoteIn(cell, string.IsNullOrEmpty(name) ? "their own" : name, Dim);
            } catch (Exception) { }
        }

        /// <summary>
        /// State of an open choice popup: the row and the value it opened with, parallel Values and
        /// Labels, and the selected index (-1 for no swatch). It also holds the scroll row, layout
        /// (Shown rows of Across items in R) and the placement of floating popups (At, Grab,
        /// Moving). For palettes it holds the typed hex, and Free marks a view scrolled by the
        /// user.
        /// </summary>
        private sealed class Pop {
            public MenuRow Row;
            public object Was;
            public object[] Values;
            public string[] Labels;
            public bool Palette;
            public int Cur;
            public int Top;
            public bool Grid;
            public bool Placed;
            public bool Moving;
            public Vector2 At;
            public Vector2 Grab;
            public bool Editing;
            public bool Free;
            public bool Dragging;
            public Rect R;
            public int Shown;
            public bool Out => Grid || Palette;
            public int Across = 1;
            public string Typed = "";
        }

        /// <summary>
        /// Cached caption for NoteIn: one or two lines A and B, whether the small font is used, and
        /// the column count and language they were made for.
        /// </summary>
        private sealed class Note {
            public bool Ru;
            public bool Small;
            public string A;
            public string B;
            public int Cols = -1;
        }
    }
}
