/*
 * Runs a keyboard-and-mouse settings menu, drawn with Unity's immediate-mode GUI over the paused
 * game, that edits BepInEx config entries in place. Open builds the page tree once, saves and sets
 * the pause, raises a click-blocking canvas and turns off EventSystem navigation, and Shut undoes
 * all of that. Each OnGUI event first lays out the showing rows with Lay, then hands input to one
 * mode at a time in priority order: open list or palette, key binding, key capture, text edit,
 * search, navigation column, page. Only on Repaint does it lay out again and draw. The modes share
 * _editRow, _capture, _bindRow, _pop, _searching and _inNav, and _modeFrame marks the frame a mode
 * changed so that the character event of the key that caused the change is dropped; every change
 * is written straight into the entry's BoxedValue, and only a cancelled list or palette puts the
 * old value back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Monolith
{
    // Every knob the bundle has, on one screen: a navigation column of
    // pages on the left, the selected page's rows on the right, a line
    // that says what the selected row does, a key bar at the bottom, and
    // the pause behind all of it. A row is a knob, a heading, another page
    // or a verb. The type of a setting says what is possible with it: true
    // or false is ticking it, a number over a range is a bar stepped by the
    // arrow keys, a list is picking one, a colour is a palette plus a hex
    // to type, a key is capturing one, anything else is typing. A /
    // searches everything by setting, by heading and by page at once.
    internal sealed partial class BundleMenu : MonoBehaviour
    {
        /// <summary>
        /// Hit marker found by Marker's scan, kept across opens. The start time of -99 makes the
        /// first call scan at once instead of waiting out the five-second throttle.
        /// </summary>
        static GameObject _marker;
        static float _markerAt = -99f;
        /// <summary>
        /// Non-null while a pick list or colour palette is open. OnGUI then sends it every key,
        /// wheel and click, and Busy reports true.
        /// </summary>
        Pop _pop;
        /// <summary>
        /// Swatches per palette row. PopDraw, PopAt and the Up/Down arrows all step by this many.
        /// </summary>
        const int PaletteCols = 12;
        /// <summary>
        /// Most entries a pick list shows at once before it scrolls.
        /// </summary>
        const int ListRows = 14;

        /// <summary>
        /// Set in Awake to the one component.
        /// </summary>
        internal static BundleMenu I;
        /// <summary>
        /// The config entry holding the key that opens the menu. While the menu is open that key is
        /// swallowed, and key capture refuses to clear it.
        /// </summary>
        internal static ConfigEntry<KeyCode> Key;

        internal static bool Opened;
        /// <summary>
        /// True while the arrow keys move through the navigation column and false while they move
        /// through the page rows. Tab flips it.
        /// </summary>
        bool _inNav = true;

        /// <summary>
        /// Settings whose rows Shows leaves out, and which the search's scan of mod files skips.
        /// </summary>
        internal static readonly HashSet<ConfigEntryBase> Hidden = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// One shared ".." row, put first on every page that has a parent.
        /// </summary>
        static readonly MenuRow UpRow = new MenuRow { Kind = RowKind.Up, Label = ".." };

        /// <summary>
        /// Top-level pages, built on the first Open and kept afterwards.
        /// </summary>
        List<MenuPage> _cats;
        /// <summary>
        /// Index into _cats of the highlighted column entry. _page can be a sub-page under it.
        /// </summary>
        int _cat;
        /// <summary>
        /// The page shown outside search. It survives a close, so the menu reopens where it was
        /// left.
        /// </summary>
        MenuPage _page;
        /// <summary>
        /// The rows the current page draws, refilled by Lay on every event. RowAt, Move, Click and
        /// the drawing all index into it.
        /// </summary>
        readonly List<MenuRow> _vis = new List<MenuRow>();

        /// <summary>
        /// With _capture false, the row being typed into through _edit; with _capture true, the row
        /// waiting for a key press.
        /// </summary>
        MenuRow _editRow;
        string _edit;
        bool _capture;
        MenuRow _bindRow;
        /// <summary>
        /// Frame in which a binding ended. Input in that frame and the next still counts as the
        /// binding's.
        /// </summary>
        int _bindEnd = -10;
        /// <summary>
        /// A confirm-first action after its first Enter. Moving the cursor or running an action
        /// disarms it.
        /// </summary>
        MenuRow _armed;
        /// <summary>
        /// Message shown in the help line in place of the description until _sayUntil.
        /// </summary>
        string _say;
        float _sayUntil;
        /// <summary>
        /// Search text. Setting _searchPage to null makes SearchPage rebuild the results from it.
        /// </summary>
        string _query = "";
        bool _searching;
        MenuPage _searchPage;
        /// <summary>
        /// Frame in which the menu opened. An Esc within one frame of it is ignored.
        /// </summary>
        int _openFrame = -10;
        /// <summary>
        /// Pause value from before Open, written back by Shut when it restores the pause.
        /// </summary>
        bool _pauseBefore;
        /// <summary>
        /// Frame of the last mode change. A KeyDown with KeyCode.None, which is the character half
        /// of a key press, is dropped in that frame.
        /// </summary>
        int _modeFrame = -10;
        /// <summary>
        /// Page rows visible at once. OnGUI resets it to 24 on every event.
        /// </summary>
        int _visRows = 24;
        /// <summary>
        /// Becomes true once Enter has been seen up after a binding started. Until then Enter and
        /// Backspace are not taken as the binding.
        /// </summary>
        bool _bindEnterUp;
        /// <summary>
        /// Blocking canvas made by Block, kept hidden between opens rather than destroyed.
        /// </summary>
        GameObject _block;
        /// <summary>
        /// Slider row being dragged; cleared on MouseUp and on close.
        /// </summary>
        MenuRow _dragRow;
        /// <summary>
        /// Mouse position from the last Repaint. Hover follows the mouse only when this changes,
        /// and Delete/R resets the row under it.
        /// </summary>
        Vector2 _lastMouse;

        // Set when Esc closes the menu and cleared once Esc is no longer
        // held, so whatever reads Esc next does not take the same press.
        internal static bool EscHeld;
        /// <summary>
        /// Frame in which Esc closed the menu. EscTick leaves EscHeld alone in that frame and the
        /// next, so the press is not cleared before anything reads it.
        /// </summary>
        static int _escFrame = -10;

        /// <summary>
        /// Clears EscHeld once Esc is released. It reads BepInEx's input first and falls back to
        /// Unity's legacy Input if that throws.
        /// </summary>
        internal static void EscTick()
        {
            if (Time.frameCount - _escFrame <= 1) return;
            bool down;
            try { down = BepInEx.UnityInput.Current.GetKey(KeyCode.Escape); }
            catch { down = Input.GetKey(KeyCode.Escape); }
            if (!down) EscHeld = false;
        }

        internal static bool IsOpen
        {
            get { return Opened; }
        }

        /// <summary>
        /// True in every mode that takes typed keys or has a popup open: key capture, text edit,
        /// search, binding, list or palette.
        /// </summary>
        internal bool Busy
        {
            get { return _capture || _editRow != null || _searching || _bindRow != null || _pop != null; }
        }

        /// <summary>
        /// KeyCode.None never counts as pressed. BepInEx's input is asked first, and legacy Input
        /// is used if that throws.
        /// </summary>
        internal static bool KeyDown(KeyCode k)
        {
            if (k == KeyCode.None) return false;
            try { return BepInEx.UnityInput.Current.GetKeyDown(k); }
            catch { return Input.GetKeyDown(k); }
        }

        /// <summary>
        /// The message replaces the row description in the help line for eight seconds of unscaled
        /// time, so it counts down even while the game is paused.
        /// </summary>
        void Say(string s)
        {
            _say = s;
            _sayUntil = Time.unscaledTime + 8f;
        }

        /// <summary>
        /// The component starts disabled so OnGUI does not run until Open enables it.
        /// </summary>
        void Awake()
        {
            I = this;
            enabled = false;
            useGUILayout = false;
            // A scene change shuts the menu with restorePause false, so PauseManager's pause is
            // not set back to the value saved at Open.
            SceneManager.activeSceneChanged += delegate (Scene from, Scene to)
            {
                if (Opened) Shut(false);
            };
        }

        internal void Open()
        {
            // A second Open while open does nothing, so the saved pause state is not overwritten
            // with the menu's own pause.
            if (Opened) return;
            if (_cats == null)
            {
                // If building throws, the error is logged and an empty list is kept. Since _cats
                // is then non-null, later opens neither rebuild nor open.
                try { _cats = MenuLayout.Build(); }
                catch (Exception e) { BundlePlugin.Log.LogError("Menu: " + e); _cats = new List<MenuPage>(); }
            }
            if (_cats.Count == 0) return;
            // Keeps the remembered column index inside the list.
            _cat = Mathf.Clamp(_cat, 0, _cats.Count - 1);
            if (_page == null) _page = _cats[_cat];
            var pm = PauseManager.Instance;
            // The pause is recorded before it is forced on, so Close can put back what the game
            // had.
            _pauseBefore = pm != null && pm.pause;
            if (pm != null) pm.pause = true;
            _editRow = null;
            _capture = false;
            _searching = false;
            // Keys compares against this frame to ignore an Esc that arrives right after opening.
            _openFrame = Time.frameCount;
            // The blocker and the navigation switch-off go up before Opened is set.
            Block(true);
            Opened = true;
            enabled = true;
            MenuHooks.HoldOtherChatPrefixes();
        }

        internal void Close()
        {
            Shut(true);
        }

        /// <summary>
        /// Tears down in this order: open popup cancelled so its value reverts, drag and modes
        /// cleared, blocker and EventSystem navigation restored, and the pause restored only when
        /// asked. A call while closed does nothing.
        /// </summary>
        void Shut(bool restorePause)
        {
            if (!Opened) return;
            // PopClose(false) writes the value from when the list opened back into the setting.
            if (_pop != null) PopClose(false);
            _dragRow = null;
            Opened = false;
            enabled = false;
            _editRow = null;
            _capture = false;
            _searching = false;
            _searchPage = null;
            _bindRow = null;
            Block(false);
            if (!restorePause) return;
            var pm = PauseManager.Instance;
            if (pm != null) pm.pause = _pauseBefore;
        }

        // The pause does not stop everything behind the menu, so a
        // transparent canvas in front of the game takes every click over
        // its bounds.
        void Block(bool on)
        {
            try
            {
                // The canvas is made only when it is first turned on; a call to turn it off before
                // then does nothing.
                if (_block == null)
                {
                    if (!on) return;
                    // HideAndDontSave keeps it out of the hierarchy, and DontDestroyOnLoad keeps
                    // it across scene loads, so one canvas serves every open.
                    _block = new GameObject("MonolithMenuBlock", typeof(Canvas), typeof(GraphicRaycaster));
                    _block.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(_block);
                    var canvas = _block.GetComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    // Sort order 32000 puts it above overlay canvases with a lower order.
                    canvas.sortingOrder = 32000;
                    // A fully transparent Image stretched corner to corner, offsets zero, with
                    // raycastTarget on, is what catches the clicks.
                    var sheet = new GameObject("Sheet", typeof(Image));
                    sheet.transform.SetParent(_block.transform, false);
                    var img = sheet.GetComponent<Image>();
                    img.color = new Color(0f, 0f, 0f, 0f);
                    img.raycastTarget = true;
                    var rt = img.rectTransform;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.offsetMin = Vector2.zero;
                    rt.offsetMax = Vector2.zero;
                }
                // SetActive is called only when the state differs.
                if (_block.activeSelf != on) _block.SetActive(on);
            }
            catch { }
            // Called after the try, so navigation is still switched even when building the canvas
            // threw.
            Keyboard(on);
        }

        /// <summary>
        /// The EventSystem whose navigation was turned off, and its sendNavigationEvents value from
        /// before, to be put back on close.
        /// </summary>
        EventSystem _keysOf;
        bool _keysWere;

        // The game's own EventSystem turns keys into navigation of the UI
        // behind the menu, so its navigation is switched off while the
        // menu is open and put back afterwards.
        void Keyboard(bool menuOpen)
        {
            try
            {
                if (menuOpen)
                {
                    var es = EventSystem.current;
                    // If a system was already saved, a second call does not record the
                    // already-disabled false as the value to restore.
                    if (es == null || _keysOf != null) return;
                    _keysOf = es;
                    _keysWere = es.sendNavigationEvents;
                    es.sendNavigationEvents = false;
                    // Clearing the selection keeps the game UI's selected control from taking
                    // Enter or arrow presses.
                    es.SetSelectedGameObject(null);
                }
                else if (_keysOf != null)
                {
                    // The saved value goes back onto the same EventSystem it came from, even if
                    // EventSystem.current has changed since.
                    _keysOf.sendNavigationEvents = _keysWere;
                    _keysOf = null;
                }
            }
            catch { _keysOf = null; }
        }

        /// <summary>
        /// Frees and shows the cursor, touching each setting only when it differs.
        /// </summary>
        internal void Hold()
        {
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        internal static bool SwallowEscape
        {
            // The same flag as EscHeld.
            get { return EscHeld; }
        }

        /// <summary>
        /// True while a TextMeshPro or uGUI input field selected in the current EventSystem has
        /// focus, or while PauseManager reports chatting in any scene not named "MainMenu".
        /// </summary>
        internal static bool GameTyping()
        {
            var es = EventSystem.current;
            var sel = es != null ? es.currentSelectedGameObject : null;
            if (sel != null)
            {
                var tmp = sel.GetComponent<TMPro.TMP_InputField>();
                if (tmp != null && tmp.isFocused) return true;
                var ui = sel.GetComponent<InputField>();
                if (ui != null && ui.isFocused) return true;
            }
            var pm = PauseManager.Instance;
            return pm != null && pm.chatting
                && SceneManager.GetActiveScene().name != "MainMenu";
        }

        static bool Shows(MenuRow r)
        {
            // A hidden setting is dropped first, then the row's If predicate decides. A predicate
            // that throws counts as showing.
            if (r.Entry != null && Hidden.Contains(r.Entry)) return false;
            if (r.If == null) return true;
            try { return r.If(); } catch { return true; }
        }

        // The rows the page draws, in order, with headings only where
        // something under them is showing. When the row the cursor was on
        // is no longer showing, the cursor goes to the nearest row that is,
        // starting where it was left.
        int Lay(MenuPage p)
        {
            _vis.Clear();
            // The ".." row goes first only on pages with a parent, so top-level pages and the
            // search page have none.
            if (p.Parent != null) _vis.Add(UpRow);
            foreach (var row in p.Rows)
                if (Shows(row)) _vis.Add(row);
            // Headings are removed from the end backwards, so a heading that loses everything
            // under it is itself removed next. Example: [H1, H2, a, H3] becomes [H2, a]. H3 is
            // last, H2 keeps a, and H1 sits directly above H2.
            for (int i = _vis.Count - 1; i >= 0; i--)
                if (_vis[i].Kind == RowKind.Header && (i == _vis.Count - 1 || _vis[i + 1].Kind == RowKind.Header))
                    _vis.RemoveAt(i);
            // The cursor row is found by reference, so a row still showing keeps the cursor even
            // if rows above it appeared or vanished.
            int at = p.Cur != null ? _vis.IndexOf(p.Cur) : -1;
            if (at < 0 && _vis.Count > 0)
            {
                // The search starts at the last cursor index. A page never visited (no Cur, Last
                // 0, has a parent) starts at 1, so the cursor lands past "..". At each distance it
                // looks back before forward. Example: Last 5, rows 5 and 4 headings, row 6 a
                // setting, gives 6.
                var från = Mathf.Clamp(p.Cur == null && p.Last == 0 && p.Parent != null ? 1 : p.Last, 0, _vis.Count - 1);
                for (int step = 0; step < _vis.Count && at < 0; step++)
                {
                    if (från - step >= 0 && _vis[från - step].Kind != RowKind.Header) at = från - step;
                    else if (från + step < _vis.Count && _vis[från + step].Kind != RowKind.Header) at = från + step;
                }
                // When every showing row is a heading, Cur becomes null and -1 is returned.
                p.Cur = at >= 0 ? _vis[at] : null;
            }
            // Last is refreshed whenever a row was found, giving the next search its starting
            // point.
            if (at >= 0) p.Last = at;
            return at;
        }

        MenuPage Current()
        {
            return _searching ? SearchPage() : _page;
        }

        int ColsFor(MenuPage page)
        {
            // Text columns for a row: the page width in cells minus two for the frame, minus one,
            // minus the side panel and its gap. Example: 60 cells wide gives 57, or 36 with a
            // 20-column panel.
            return (int)((_pageR.width - 2 * _cw) / _cw) - 1 - (page.Draw != null ? page.SideCols + 1 : 0);
        }

        // The font is sized by the screen height and the character grid is
        // measured from it.
        void Style()
        {
            // Font size is screen height divided by 60, clamped to 11..30. Example: 1080 gives 18,
            // 1440 gives 24, and 2160 would give 36 but is held at 30. The style is rebuilt only
            // when the size changes.
            int want = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 60f), 11, RowsHigh);
            if (_st != null && _fontFor == want && _font != null) return;
            _fontFor = want;
            // The font is made once from the first OS font found in the list; later sizes change
            // only the style's fontSize.
            if (_font == null)
                _font = Font.CreateDynamicFontFromOSFont(new[] {
                    "Consolas", "Cascadia Mono", "Lucida Console", "Menlo", "Monaco",
                    "Courier New", "DejaVu Sans Mono", "Liberation Mono" }, want);
            // A white 1x1 texture that Fill tints through GUI.color.
            if (_white == null)
            {
                _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _white.hideFlags = HideFlags.HideAndDontSave;
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            _st = new GUIStyle { font = _font, fontSize = want, richText = true, wordWrap = false,
                alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            _st.normal.textColor = Color.white;
            // Text is lifted by about a pixel per 18 points of size, at least one, to sit centred
            // in its row.
            _st.contentOffset = new Vector2(0f, -Mathf.Max(1f, Mathf.Round(want / 18f)));
            // The cell width is the average width of twenty M's. The row height is 1.32 times the
            // size, rounded up; 18 gives 24.
            _cw = _st.CalcSize(new GUIContent("MMMMMMMMMMMMMMMMMMMM")).x / 20f;
            _ch = Mathf.Ceil(want * 1.32f);
            // If twenty i's average more than half a pixel off the M width, the font is not
            // monospaced. The warning is logged once, since the flag is static.
            float probe = _st.CalcSize(new GUIContent("iiiiiiiiiiiiiiiiiiii")).x / 20f;
            if (!_fontSaid)
            {
                _fontSaid = true;
                if (Mathf.Abs(probe - _cw) > 0.5f)
                    BundlePlugin.Log.LogWarning("Menu font " + string.Join(", ", _font.fontNames) +
                        " is not fixed-width (no such font was found on this PC): the columns will not line up.");
            }
        }

        /// <summary>
        /// Window, navigation and page rectangles plus the grid measures, recomputed at the start
        /// of every OnGUI event.
        /// </summary>
        Rect _win, _navR, _pageR;
        float _cw, _ch, _navY0, _navStep, _rowY0, _rowStep;

        /// <summary>
        /// Font, style and texture are static, so they are shared and outlive the component.
        /// </summary>
        static Font _font;
        static int _fontFor;
        static bool _fontSaid;
        static GUIStyle _st;
        static Texture2D _white;

        /// <summary>
        /// Window width in character cells. RowsHigh is both the window height in rows and the
        /// largest font size Style allows.
        /// </summary>
        const int Cols = 80;
        const int RowsHigh = 30;

        /// <summary>
        /// Width of the navigation column in cells. Entry names are padded to three fewer.
        /// </summary>
        const int NavCols = 19;

        /// <summary>
        /// Rich-text colour strings for labels. The Color values below are for filled rectangles.
        /// </summary>
        const string Txt = "#D5E3D9";
        const string Dim = "#7F9186";
        const string Hot = "#E8E05A";
        const string Mint = "#B6F0C2";
        const string Val = "#FFFFFF";
        const string Head = "#9FB8A8";

        static readonly Color Light = new Color32(185, 194, 188, 255);
        static readonly Color Back = new Color32(11, 17, 13, 255);
        static readonly Color Frame = new Color32(159, 184, 168, 255);
        static readonly Color Bar = new Color32(38, 56, 45, 255);
        static readonly Color FrameDim = new Color32(92, 109, 98, 255);
        static readonly Color Panel = new Color32(18, 28, 22, 255);
        static readonly Color BarDim = new Color32(24, 34, 27, 255);
        static readonly Color Hover = new Color32(20, 29, 23, 255);
        static readonly Color KeyBar = new Color32(22, 31, 25, 255);
        static readonly Color LineRest = new Color32(127, 145, 134, 255);
        static readonly Color KnobCur = new Color32(232, 224, 90, 255);
        static readonly Color KnobRest = new Color32(213, 227, 217, 255);
        static readonly Color Tick = new Color32(159, 184, 168, 255);

        /// <summary>
        /// Longest text a typed edit accepts. SearchPage also uses it as its cap on result rows.
        /// </summary>
        const int EditMax = 200;

        /// <summary>
        /// Cells the slider bar spans. Change also uses it as the multiplier for a big integer
        /// step.
        /// </summary>
        const int BarCells = 10;

        // Spaces the bar is drawn over, one cell more than the bar.
        static readonly string BarGap = new string(' ', BarCells + 1);

        // A number is six characters, every number alike, so the columns
        // go on lining up.
        const int NumberCells = 6;

        /// <summary>
        /// Each number setting's range, read once by reflection. A NaN pair records that it has
        /// none, so the lookup is not repeated.
        /// </summary>
        static readonly Dictionary<ConfigEntryBase, Vector2> Ranges = new Dictionary<ConfigEntryBase, Vector2>();

        /// <summary>
        /// The colours that arrow keys step through on a colour setting, by way of Choices.
        /// </summary>
        static readonly Color32[] MainColors =
        {
            new Color32(255, 255, 255, 255), new Color32(255, 0, 0, 255), new Color32(255, 255, 0, 255),
            new Color32(0, 255, 0, 255), new Color32(0, 255, 255, 255), new Color32(0, 0, 255, 255),
            new Color32(255, 0, 255, 255)
        };

        /// <summary>
        /// Row last described. When another row is described, this one gets its Unhover call.
        /// </summary>
        static MenuRow _hovered;

        // Built once for the search: which row belongs to each setting and
        // which page each row stands on.
        Dictionary<ConfigEntryBase, MenuRow> _rowOf;
        Dictionary<MenuRow, MenuPage> _pageOf;
        /// <summary>
        /// Row whose Reset word is drawn in the help line on this Repaint; null when no Reset is
        /// shown.
        /// </summary>
        MenuRow _resetRow;
        /// <summary>
        /// Row last described in the help line. It stays described while the mouse is over the help
        /// box.
        /// </summary>
        MenuRow _told;
        /// <summary>
        /// Click area of the Reset word, set when it is drawn and checked at the top of OnGUI.
        /// </summary>
        Rect _resetRect;

        void Note(float x, float y, string text, string color)
        {
            // Measuring after the Lang.T call centres the text that is actually drawn. The width
            // is character count times _cw, which assumes a fixed-width font.
            text = Lang.T(text);
            // Centred on x and started on a whole pixel.
            GUI.Label(new Rect(Mathf.Round(x - text.Length * _cw * 0.5f), y, text.Length * _cw + 2f, _ch), "<color=" + color + ">" + text + "</color>", _st);
        }

        // A sprite centred in a box, either at the given size or scaled to
        // fit the box whole.
        static void Pic(Rect box, Sprite s, Color tint, float w = 0f, float h = 0f)
        {
            // Nothing is drawn for a sprite with no texture or an empty rectangle.
            var tex = s.texture;
            var src = s.textureRect;
            if (tex == null || src.width <= 0 || src.height <= 0) return;
            // With no size given, the sprite is scaled by the smaller of the two box ratios.
            // Example: 64x32 in a 100x100 box grows by 1.5625 to 100x50, then sits 25 pixels down.
            if (w <= 0f)
            {
                float grow = Mathf.Min(box.width / src.width, box.height / src.height);
                w = src.width * grow;
                h = src.height * grow;
            }
            Rect keep = new Rect(Mathf.Round(box.x + (box.width - w) * 0.5f),
                Mathf.Round(box.y + (box.height - h) * 0.5f), Mathf.Round(w), Mathf.Round(h));
            Color was = GUI.color;
            GUI.color = tint;
            // Texture coordinates are the sprite's rectangle divided by the texture size, so a
            // sprite on a shared atlas draws only its own region.
            GUI.DrawTextureWithTexCoords(keep, tex,
                new Rect(src.x / tex.width, src.y / tex.height, src.width / tex.width, src.height / tex.height), true);
            GUI.color = was;
        }

        // The chosen crosshair at its scale and tint, once over the dark
        // half and once over the light half.
        internal void CrosshairPreview(Rect r)
        {
            try
            {
                // No crosshair setting means no preview.
                if (EzCrosshair.EzCrosshairPlugin.Pick == null) return;
                var tex = EzCrosshair.Pictures.Get(EzCrosshair.EzCrosshairPlugin.Pick.Value);
                // The right half is filled light and the left keeps the dark window colour, so the
                // crosshair shows against both.
                float div = Mathf.Floor(r.width / 2f);
                GUI.BeginGroup(r);
                Fill(new Rect(div, 0f, r.width - div, r.height), Light);
                if (tex != null)
                {
                    // Scale is clamped to 0..2 before the overlay's size is worked out.
                    var sz = EzCrosshair.Overlay.ScreenSize(tex, Mathf.Clamp(EzCrosshair.EzCrosshairPlugin.Scale.Value, 0f, 2f));
                    Color wasT = GUI.color;
                    GUI.color = EzCrosshair.EzCrosshairPlugin.Tint.Value;
                    // i = 0 centres a copy in the dark half, i = 1 in the light half, with the
                    // crosshair's tint as GUI.color.
                    for (int i = 0; i < 2; i++)
                        GUI.DrawTexture(new Rect(Mathf.Floor((i == 0 ? div / 2f : div + (r.width - div) / 2f) - sz.x / 2f),
                            Mathf.Floor(r.height / 2f - sz.y / 2f), sz.x, sz.y), tex);
                    GUI.color = wasT;
                }
                GUI.EndGroup();
            }
            catch (Exception) { }
        }

        // The hit marker to preview: the common one if known, otherwise the
        // one most weapons carry, looked up at most every five seconds.
        static GameObject Marker()
        {
            // A marker returned by Hitmarkers.Common is used as is, and none of the scan below
            // runs.
            var fixed_ = GalroBex.Hitmarkers.Common();
            if (fixed_ != null) return fixed_;
            // A marker already found is reused. Otherwise a new scan runs only once five seconds
            // of unscaled time have passed since the last one.
            if (_marker != null || Time.unscaledTime - _markerAt < 5f) return _marker;
            _markerAt = Time.unscaledTime;
            var seen = new Dictionary<GameObject, int>();
            int most = 0;
            // FindObjectsOfTypeAll also finds inactive weapons. The marker carried by the most
            // weapons wins; a tie goes to whichever reached the count first.
            foreach (var w in Resources.FindObjectsOfTypeAll<Weapon>())
            {
                if (w == null || w.hitMarker == null) continue;
                int c;
                seen.TryGetValue(w.hitMarker, out c);
                seen[w.hitMarker] = ++c;
                if (c > most) { most = c; _marker = w.hitMarker; }
            }
            return _marker;
        }

        // The hit marker in its body, head and shotgun colours, over the
        // dark half and over the light half, at its size on screen and
        // resized when the resize is on.
        internal void HitmarkerPreview(Rect r)
        {
            try
            {
                // When Hitmarkers.Hidden is true only the word "hidden" is drawn.
                if (GalroBex.Hitmarkers.Hidden)
                {
                    Note(r.x + r.width / 2f, r.y + r.height / 2f - _ch / 2f, "hidden", Dim);
                    return;
                }
                var marker = Marker();
                var img = marker != null ? marker.GetComponent<Image>() : null;
                var rt = marker != null ? marker.transform as RectTransform : null;
                // Until a marker with a sized image is found, two centred lines are drawn in its
                // place.
                if (img == null || img.sprite == null || rt == null || rt.sizeDelta.x <= 0f)
                {
                    Note(r.x + r.width / 2f, r.y + r.height / 2f - _ch, "shown once a", Dim);
                    Note(r.x + r.width / 2f, r.y + r.height / 2f, "map has loaded", Dim);
                    return;
                }
                var pm = PauseManager.Instance;
                // The on-screen width comes from Hitmarkers.ScreenPx, given the marker's width
                // times its local x scale. The height keeps the marker's aspect ratio.
                float w = GalroBex.Hitmarkers.ScreenPx(pm != null ? pm.transform : null, rt.sizeDelta.x * marker.transform.localScale.x);
                float h = w * rt.sizeDelta.y / rt.sizeDelta.x;
                var sprite = img.sprite;
                // With resizing on, the sprite from GapKept.Get replaces the original, and the
                // width and height are multiplied by its GrowX and GrowY.
                if (GalroBex.Hitmarkers.Resized())
                {
                    var made = GalroBex.GapKept.Get(sprite,
                        GalroBex.Hitmarkers.Width, GalroBex.Hitmarkers.Gap, GalroBex.Hitmarkers.Length, w);
                    if (made != null && made.Sprite != null) { sprite = made.Sprite; w *= made.GrowX; h *= made.GrowY; }
                }
                float colW = Mathf.Floor(r.width / 2f);
                float third = r.height / 3f;
                GUI.BeginGroup(r);
                Fill(new Rect(colW, 0f, r.width - colW, r.height), Light);
                // Row 0 uses the body colour, row 1 the head colour and row 2 the shotgun colour,
                // each drawn once in each half at the same size.
                for (int row = 0; row < 3; row++)
                {
                    Color c = (row == 2 ? GalroBex.GalroBexPlugin.ShotgunHitmarkerColor
                        : row == 1 ? GalroBex.GalroBexPlugin.HeadshotColor
                        : GalroBex.GalroBexPlugin.BodyshotColor).Color;
                    Pic(new Rect(0f, row * third, colW, third), sprite, c, w, h);
                    Pic(new Rect(colW, row * third, r.width - colW, third), sprite, c, w, h);
                }
                GUI.EndGroup();
            }
            catch (Exception) { }
        }

        // The chosen outfit and hat for enemies and for teammates, each
        // under its caption.
        internal void PlayersPreview(Rect r)
        {
            try
            {
                // The caption takes half a row. The rest is split into a top band for enemies and
                // a bottom band for teammates; despite its name, col picks the band.
                float capH = Mathf.Round(_ch * 0.5f);
                float pad = Mathf.Round(_cw * 0.8f);
                float colH = (r.height - capH) / 2f;
                float colW = r.width / 2f;
                for (int col = 0; col < 2; col++)
                {
                    float top = r.y + capH + col * colH;
                    Note(r.x + r.width / 2f, top, col == 0 ? "enemies" : "teammates", Head);
                    // Side 0 is the outfit on the left and side 1 the hat on the right.
                    // Players.Picture is told which one through side == 1.
                    for (int side = 0; side < 2; side++)
                    {
                        string pick = (col == 0 ? (side == 0 ? Players.EnemyOutfit : Players.EnemyHat)
                            : (side == 0 ? Players.TeamOutfit : Players.TeamHat)).Value;
                        var box = new Rect(r.x + side * colW + pad, top + _ch + pad * 0.5f,
                            colW - 2f * pad, colH - _ch - pad * 1.5f);
                        var s = Players.Picture(side == 1, pick);
                        // No picture: an empty pick reads "their own", any other pick "no
                        // picture".
                        if (s != null) Pic(box, s, Color.white);
                        else Note(box.x + box.width / 2f, box.y + box.height / 2f - _ch / 2f,
                            string.IsNullOrEmpty(pick) ? "their own" : "no picture", Dim);
                    }
                }
            }
            catch (Exception) { }
        }

        static string LabelOf(MenuRow row, object v)
        {
            // No row means a default value being shown.
            if (v is Lang.Language) return (Lang.Language)v == Lang.Language.Russian ? "Русский" : "English";
            if (v is string)
            {
                string s = (string)v;
                // An empty string shows the row's Empty text, or "(empty)" when there is no row or
                // no Empty text.
                return s.Length != 0 ? Lang.T(s) : Lang.T(row != null && row.Empty != null ? row.Empty : "(empty)");
            }
            // Floats show at most three decimals with the invariant culture, so 0.5 reads "0.5"
            // and never "0,5".
            if (v is float) return ((float)v).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            return v == null ? "" : Lang.T(v.ToString());
        }

        void Anchor(Pop p, MenuPage page, int ci)
        {
            // The popup's right edge lines up with the row text, left of any side panel. Its top
            // is the bottom edge of the row. Example: ci 5, Top 2, _rowY0 100 and step 24 give y =
            // 196, under the fourth visible row.
            float sideW = page.Draw != null ? (page.SideCols + 1) * _cw : 0f;
            p.AnchorRight = _pageR.xMax - _cw - sideW;
            p.AnchorY = _rowY0 + (ci - page.Top + 1) * _rowStep;
        }

        void OpenList(MenuRow row, MenuPage page, int ci)
        {
            var vals = Choices(row);
            // A setting with no choices opens nothing.
            if (vals == null || vals.Length == 0) return;
            var p = new Pop { Row = row, Was = row.Entry.BoxedValue, Values = vals,
                Labels = new string[vals.Length] };
            for (int j = 0; j < vals.Length; j++) p.Labels[j] = LabelOf(row, vals[j]);
            // The cursor starts on the current value; when that is not in the list, IndexOf's -1
            // becomes 0.
            p.Cur = Mathf.Max(0, Array.IndexOf(vals, p.Was));
            Anchor(p, page, ci);
            _pop = p;
        }

        void OpenPalette(MenuRow row, MenuPage page, int ci)
        {
            Color was = (Color)row.Entry.BoxedValue;
            var vals = new List<object>();
            for (int g = 0; g < PaletteCols; g++)
            {
                // Twelve greys: g = 0 gives 1 (white), g = 11 gives 0 (black).
                float v = 1f - g / 11f; // white down through the greys to black
                vals.Add(new Color(v, v, v, was.a));
            }
            // Every column a hue, every row a shade of it: pale, full,
            // darker and darkest.
            float[] sat = { 0.4f, 1f, 1f, 1f }, val = { 1f, 1f, 0.7f, 0.42f };
            for (int r = 0; r < sat.Length; r++)
                for (int g = 0; g < PaletteCols; g++)
                {
                    // The hue is g/12, so the twelve columns are 30 degrees apart. Four rows after
                    // the greys make 60 swatches, five rows of twelve.
                    Color c = Color.HSVToRGB(g / (float)PaletteCols, sat[r], val[r]);
                    c.a = was.a; // the setting's alpha is kept
                    vals.Add(c);
                }
            var p = new Pop { Row = row, Was = was, Values = vals.ToArray(), Palette = true, Cols = PaletteCols };
            // The cursor starts on the swatch nearest the current colour by squared RGB distance,
            // ignoring alpha; on a tie the earlier swatch wins. Pure red lands on index 24, the
            // full-strength first hue.
            float bestD = float.MaxValue;
            for (int j = 0; j < p.Values.Length; j++)
            {
                Color c = (Color)p.Values[j];
                float dd = (c.r - was.r) * (c.r - was.r) + (c.g - was.g) * (c.g - was.g) + (c.b - was.b) * (c.b - was.b);
                if (dd < bestD) { bestD = dd; p.Cur = j; }
            }
            Anchor(p, page, ci);
            _pop = p;
        }

        // Each move puts the setting where the cursor is, so the change
        // shows at once.
        void PopApply()
        {
            var p = _pop;
            // Exceptions from the write are swallowed.
            try { p.Row.Entry.BoxedValue = p.Values[p.Cur]; } catch { }
        }

        // Keep leaves it where the cursor left it and otherwise it goes
        // back to what it was when the list opened.
        void PopClose(bool keep)
        {
            var p = _pop;
            // _pop is cleared before any restore, so Busy reads false from here on.
            _pop = null;
            if (p == null) return;
            if (!keep)
            {
                // The old value is written back only when it differs from what the cursor left.
                try { if (!Equals(p.Row.Entry.BoxedValue, p.Was)) p.Row.Entry.BoxedValue = p.Was; }
                catch { }
            }
            // Marking the frame lets the character event of the closing key be dropped instead of
            // reaching Keys.
            _modeFrame = Time.frameCount;
        }

        void PopMove(int to)
        {
            var p = _pop;
            // Moves stop at the ends rather than wrapping. Landing on the same index writes
            // nothing.
            to = Mathf.Clamp(to, 0, p.Values.Length - 1);
            if (to == p.Cur) return;
            p.Cur = to;
            PopApply();
        }

        void PopKeys(Event ev)
        {
            var p = _pop;
            KeyCode k = ev.keyCode;
            char ch = ev.character;
            // The character half of the key that opened or closed something this frame is thrown
            // away.
            if (k == KeyCode.None && Time.frameCount == _modeFrame) { ev.Use(); return; }
            if (k == KeyCode.Escape) { PopClose(false); ev.Use(); return; }
            if (k == KeyCode.Return || k == KeyCode.KeypadEnter)
            {
                // A half-typed hex that does not parse is dropped and the
                // picker stays open.
                if (p.Palette && p.Typed.Length > 0 && !TryHex(p)) { p.Typed = ""; ev.Use(); return; }
                PopClose(true);
                ev.Use();
                return;
            }
            // A list has Cols = 1, so Up/Down and Left/Right all move one entry. In the palette
            // Up/Down move a whole row of 12. Any arrow drops a half-typed hex.
            if (k == KeyCode.UpArrow) { p.Typed = ""; PopMove(p.Cur - p.Cols); }
            else if (k == KeyCode.DownArrow) { p.Typed = ""; PopMove(p.Cur + p.Cols); }
            else if (k == KeyCode.LeftArrow) { p.Typed = ""; PopMove(p.Cur - 1); }
            else if (k == KeyCode.RightArrow) { p.Typed = ""; PopMove(p.Cur + 1); }
            else if (k == KeyCode.PageUp) PopMove(p.Cur - (p.Palette ? p.Cols : 13));
            else if (k == KeyCode.PageDown) PopMove(p.Cur + (p.Palette ? p.Cols : 13));
            else if (k == KeyCode.Home) PopMove(0);
            else if (k == KeyCode.End) PopMove(p.Values.Length - 1);
            else if (k == KeyCode.Backspace) { if (p.Typed.Length > 0) p.Typed = p.Typed.Substring(0, p.Typed.Length - 1); }
            else if (ch > ' ' || (ch == ' ' && p.Typed.Length > 0))
            {
                if (p.Palette)
                {
                    // Up to eight hex digits, tried once six or eight are in.
                    if (System.Uri.IsHexDigit(ch) && p.Typed.Length < 8)
                    {
                        p.Typed += char.ToUpperInvariant(ch);
                        if (p.Typed.Length == 6 || p.Typed.Length == 8) TryHex(p);
                    }
                }
                else
                {
                    // Type-ahead: characters typed within a second of each other build a prefix,
                    // and a longer pause starts a new one. The cursor jumps to the first label
                    // starting with it, ignoring case; typing "b" then "l" quickly lands on the
                    // first label beginning "bl".
                    if (Time.unscaledTime - p.TypedAt > 1f) p.Typed = "";
                    p.Typed += char.ToLowerInvariant(ch);
                    p.TypedAt = Time.unscaledTime;
                    for (int i = 0; i < p.Labels.Length; i++)
                        if (p.Labels[i].StartsWith(p.Typed, StringComparison.OrdinalIgnoreCase))
                        { PopMove(i); break; }
                }
            }
            // Every key is consumed while a popup is open, so none reaches the page behind it.
            ev.Use();
        }

        // Which entry is under the mouse, by the same rows the lists are drawn in.
        int PopAt(Vector2 m)
        {
            var p = _pop;
            // Uses the rectangle from the last PopDraw, so it must follow at least one draw.
            if (!p.R.Contains(m)) return -1;
            if (p.Palette)
            {
                // Swatches start two cells in and are four cells wide, and rows start one row
                // down. Example: _cw 10 and _ch 24, with a click 65 right and 60 down from the
                // corner, gives column 1, row 1, index 13.
                int col = Mathf.FloorToInt((m.x - p.R.x - _cw * 2f) / (_cw * 4f));
                int row = Mathf.FloorToInt((m.y - p.R.y - _ch) / _ch);
                if (col < 0 || col >= p.Cols || row < 0) return -1;
                int i = row * p.Cols + col;
                return i < p.Values.Length ? i : -1;
            }
            // In a list the row under the mouse is offset by the scroll position Top.
            int rowN = Mathf.FloorToInt((m.y - p.R.y - _ch) / _ch);
            if (rowN < 0 || rowN >= p.Shown) return -1;
            return p.Top + rowN;
        }

        // Hover moves the cursor, a click takes, and a click off the list
        // leaves it.
        void PopMouse(Event ev)
        {
            if (ev.type == EventType.ScrollWheel)
            {
                // The wheel moves a list three entries per notch and does nothing in the palette.
                if (!_pop.Palette) PopMove(_pop.Cur + (ev.delta.y > 0 ? 3 : -3));
                return;
            }
            if (ev.type != EventType.MouseDown) return;
            int at = PopAt(ev.mousePosition);
            // A right or middle click, or a click off the entries, cancels and restores the old
            // value. A left click on an entry takes it.
            if (ev.button != 0 || at < 0) { PopClose(false); return; }
            PopMove(at);
            PopApply();
            PopClose(true);
        }

        void PopDraw(Vector2 mouse, bool mouseMoved)
        {
            var p = _pop;
            int n = p.Values.Length;
            float w, h;
            if (p.Palette)
            {
                // Four cells per swatch, one row per shade, and a line
                // under them for the hex.
                w = (p.Cols * 4 + 4) * _cw;
                // Palette size: 60/12 = 5 swatch rows plus four for frame, hex line and gaps, and
                // 12*4+4 = 52 cells wide.
                h = (n / p.Cols + 4) * _ch;
            }
            else
            {
                string title = Lang.T(p.Row.Label.Trim());
                // A list is as wide as its longest label or its title, at least 8 and at most 40
                // cells, plus 6 for margins and the check mark.
                int longest = Mathf.Max(8, title.Length);
                foreach (var lb in p.Labels) if (lb.Length > longest) longest = lb.Length;
                p.Shown = Mathf.Min(n, ListRows);
                w = (Mathf.Min(longest, 40) + 6) * _cw;
                h = (p.Shown + 2) * _ch;
            }
            // Right-aligned to the anchor, then kept a cell inside the window on both sides.
            float x = Mathf.Clamp(p.AnchorRight - w, _win.x + _cw, _win.xMax - w - _cw);
            float y = p.AnchorY;
            // When it would run past the bottom less a row and a half, it opens upward instead:
            // its bottom meets the top of the row, but never above the window top.
            if (y + h > _win.yMax - _ch * 1.5f) y = Mathf.Max(_win.y + _ch * 0.5f, p.AnchorY - _rowStep - h);
            p.R = new Rect(Mathf.Round(x), Mathf.Round(y), w, h);
            // Hover moves the cursor only when the mouse has moved, so a still mouse does not undo
            // arrow-key movement.
            if (mouseMoved)
            {
                int at = PopAt(mouse);
                if (at >= 0) PopMove(at);
            }
            Fill(p.R, Panel);
            Box(new Rect(p.R.x + _cw * 0.5f, p.R.y + _ch * 0.5f, p.R.width - _cw, p.R.height - _ch), Lang.T(p.Row.Label.Trim()), true, Panel);

            if (p.Palette)
            {
                for (int i = 0; i < n; i++)
                {
                    int col = i % p.Cols, rw = i / p.Cols;
                    float px = p.R.x + _cw * 2f + col * _cw * 4f;
                    float py = p.R.y + _ch + rw * _ch;
                    Color c = (Color)p.Values[i];
                    Fill(new Rect(px + _cw, py + 3f, _cw * 2f, _ch - 6f), new Color(c.r, c.g, c.b, 1f));
                    if (i == p.Cur)
                    {
                        GUI.Label(new Rect(px, py, _cw, _ch), "<color=" + Hot + ">[</color>", _st);
                        GUI.Label(new Rect(px + _cw * 3f, py, _cw, _ch), "<color=" + Hot + ">]</color>", _st);
                    }
                }
                // While typing, the hex line shows the digits with a caret; otherwise the
                // setting's serialised colour.
                string label = p.Typed.Length > 0 ? "<color=" + Hot + ">#" + p.Typed + "_</color>"
                    : "<color=" + Val + ">#" + p.Row.Entry.GetSerializedValue() + "</color>";
                GUI.Label(new Rect(p.R.x + _cw * 3f, p.R.yMax - _ch * 2f, p.R.width, _ch), label + "<color=" + Dim + ">" + Lang.T("   or type one: RRGGBB") + "</color>", _st);
                return;
            }

            // Scrolls just enough to keep the cursor visible, then clamps so the last page of
            // entries fills the list.
            if (p.Cur < p.Top) p.Top = p.Cur;
            if (p.Cur >= p.Top + p.Shown) p.Top = p.Cur - p.Shown + 1;
            p.Top = Mathf.Clamp(p.Top, 0, Mathf.Max(0, n - p.Shown));
            int wide = (int)(p.R.width / _cw) - 6;
            for (int i = 0; i < p.Shown; i++)
            {
                int idx = p.Top + i;
                Rect rr = new Rect(p.R.x + _cw * 1.5f, p.R.y + _ch + i * _ch, p.R.width - _cw * 3f, _ch);
                bool cur = idx == p.Cur;
                // The check mark sits on the value the setting had when the list opened, not on
                // the cursor.
                bool was = Equals(p.Values[idx], p.Was);
                if (cur) Fill(rr, Bar);
                GUI.Label(new Rect(rr.x + _cw * 0.5f, rr.y, rr.width, _ch), "<color=" + Hot + ">" + (was ? "√ " : "  ") + "</color>" +
                    "<color=" + (cur ? Val : Txt) + ">" + Esc(Fit(p.Labels[idx], wide)) + "</color>", _st);
            }
            // A position counter is drawn over the bottom frame only when not all entries fit.
            if (n > p.Shown)
            {
                string pos = " " + (p.Cur + 1) + "/" + n + " ";
                var pr = new Rect(p.R.xMax - (pos.Length + 3) * _cw, p.R.yMax - _ch, pos.Length * _cw, _ch);
                Fill(pr, Panel);
                GUI.Label(pr, "<color=" + Head + ">" + pos + "</color>", _st);
            }
        }

        void Fill(Rect r, Color c)
        {
            // The tint goes through GUI.color on the white texture, and the previous colour is put
            // back.
            Color was = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = was;
        }

        void Box(Rect r, string title, bool active)
        {
            Box(r, title, active, Back);
        }

        // Two nested frames, with the title set into the top edge over the
        // colour beneath it.
        void Box(Rect r, string title, bool active, Color under)
        {
            Color frame = active ? Frame : FrameDim;
            // Line thickness is row height / 14, at least one pixel. The inner ring sits two line
            // widths inside the outer one.
            float px = Mathf.Max(1f, Mathf.Round(_ch / 14f));
            float gap = px * 2f;
            for (int ring = 0; ring < 2; ring++)
            {
                float inset = ring * gap;
                Rect o = new Rect(r.x + inset, r.y + inset, r.width - 2f * inset, r.height - 2f * inset);
                Fill(new Rect(o.x, o.y, o.width, px), frame);
                Fill(new Rect(o.x, o.yMax - px, o.width, px), frame);
                Fill(new Rect(o.x, o.y, px, o.height), frame);
                Fill(new Rect(o.xMax - px, o.y, px, o.height), frame);
            }
            if (string.IsNullOrEmpty(title)) return;
            float tw = (title.Length + 2) * _cw;
            float tx = r.x + _cw * 2f;
            // The title's background is filled with the colour beneath, so the frame lines do not
            // run through the text.
            Fill(new Rect(tx, r.y - _ch * 0.5f + gap, tw, _ch), under);
            GUI.Label(new Rect(tx + _cw, r.y - _ch * 0.5f + gap * 0.5f, tw, _ch), "<color=" + (active ? Hot : Head) + ">" + Esc(title) + "</color>", _st);
        }

        void Line(float x, float y, string rich)
        {
            GUI.Label(new Rect(x, y, _win.xMax - x, _ch), rich, _st);
        }

        static string Esc(string s)
        {
            // Angle brackets become look-alike quotes, so text shown in a label cannot open or
            // close a rich-text tag. Null gives "".
            return s != null ? s.Replace('<', '‹').Replace('>', '›') : "";
        }

        static string Fit(string s, int n)
        {
            if (n <= 0) return "";
            if (s.Length <= n) return s;
            // The ellipsis takes one of the n characters: "settings" at 5 gives "sett…". One
            // character gives just "…" and zero or less gives "".
            return n == 1 ? "…" : s.Substring(0, n - 1) + "…";
        }

        static string Pad(string s, int n)
        {
            s = Fit(s, n);
            // Always exactly n characters for n > 0, which keeps the column layout fixed.
            return s.Length < n ? s + new string(' ', n - s.Length) : s;
        }

        // The navigation column on the left, the page on the right, the
        // help line under them and the key bar at the bottom.
        void OnGUI()
        {
            // Runs once per IMGUI event, several times a frame. Style comes first because every
            // measure below depends on _cw and _ch.
            Style();
            Event ev = Event.current;
            MenuPage page = Current();
            // Laid out before input handling so RowAt, Move and Click see the rows as they stand.
            int ci = Lay(page);
            float win = Cols * _cw;
            float winH = Mathf.Round((RowsHigh + 2.35f) * _ch);
            // The window is 80 cells wide and sits 3% of the screen width from the left, moved
            // left when it would not fit, and is centred vertically. Example: 1920 wide with _cw
            // 11 gives x = 58.
            _win = new Rect(Mathf.Round(Mathf.Min(Screen.width * 0.03f, Mathf.Max(0f, Screen.width - win))),
                Mathf.Round((Screen.height - winH) * 0.5f), win, winH);
            _navR = new Rect(_win.x + _cw * 0.5f, _win.y + _ch * 0.75f, NavCols * _cw, 26f * _ch);
            _pageR = new Rect(_navR.xMax + _cw * 0.5f, _navR.y, _win.xMax - _navR.xMax - _cw, _navR.height);
            _navY0 = _navR.y + _ch;
            _navStep = _ch;
            _rowY0 = _pageR.y + _ch;
            _rowStep = _ch;
            _visRows = 24;

            // Bindings are polled on every event, so a key is caught whatever event type arrives.
            if (_bindRow != null) PollBind();

            // Input right after a key was bound belongs to the binding.
            bool late = _bindRow != null || Time.frameCount - _bindEnd <= 1;
            // A click on the help line's Reset puts the described row back.
            if (ev.type == EventType.MouseDown && ev.button == 0 && _resetRow != null && _resetRect.Contains(ev.mousePosition))
            {
                MenuRow was = _resetRow;
                if (_pop != null) PopClose(false);
                if (_bindRow != null) { _bindRow = null; _bindEnd = Time.frameCount; }
                _editRow = null;
                _capture = false;
                _dragRow = null;
                Default(was);
                ev.Use();
                return;
            }

            // While a popup is open it alone gets keys, the wheel and clicks. Drags and releases
            // fall through to drawing.
            if (_pop != null)
            {
                if (ev.type == EventType.KeyDown) PopKeys(ev);
                else if (ev.type == EventType.ScrollWheel || ev.type == EventType.MouseDown)
                { PopMouse(ev); ev.Use(); }
            }
            else if (ev.type == EventType.KeyDown)
            {
                // A key arriving during a binding or in the frame right after is consumed unread.
                if (late) ev.Use();
                else Keys(ev, page, ci);
                // Keys may have closed the menu (Esc), and then nothing is drawn.
                if (!Opened) return;
            }
            else if (ev.type == EventType.ScrollWheel)
            {
                if (!late) Wheel(page, ci, ev.delta.y > 0 ? 3 : -3);
                ev.Use();
            }
            else if (ev.type == EventType.MouseDown)
            {
                if (!late) Click(ev.mousePosition, page, ev.button);
                ev.Use();
                if (!Opened) return;
            }
            else if (ev.type == EventType.MouseDrag)
            {
                // Every drag event re-slides the held row, so the value follows the mouse.
                if (_dragRow != null) Slide(_dragRow, ev.mousePosition.x, page);
                ev.Use();
            }
            else if (ev.type == EventType.MouseUp)
            {
                _dragRow = null;
            }
            // Everything past this point draws and runs only on Repaint.
            if (ev.type != EventType.Repaint) return;

            // Laid out again because the input above may have changed the page, the search results
            // or which rows show.
            page = Current();
            ci = Lay(page);

            Vector2 enow = ev.mousePosition;
            bool mouseMoved = enow != _lastMouse;
            _lastMouse = enow;
            // Hover is not tracked while a popup, text edit or drag is in progress.
            int hov = (_pop == null && _editRow == null && _dragRow == null) ? RowAt(enow, page) : -1;
            int hovCat = -1;
            if (_pop == null && _editRow == null && _dragRow == null && _navR.Contains(enow))
            {
                int r = Mathf.FloorToInt((enow.y - _navY0) / _navStep);
                if (r >= 0 && r < _cats.Count) hovCat = r;
            }

            // Despite the name, this is true when the page rows have the keyboard: outside the
            // column, or in search. The column box is drawn active only when it is false.
            bool navFocus = !_inNav || _searching;
            // The page scrolls just enough to keep the cursor among the 24 visible rows, then
            // clamps so the last page fills.
            if (ci >= 0 && ci < page.Top) page.Top = ci;
            if (ci >= page.Top + _visRows) page.Top = ci - _visRows + 1;
            page.Top = Mathf.Clamp(page.Top, 0, Mathf.Max(0, _vis.Count - _visRows));
            // A heading alone above the first shown row is scrolled back
            // into view.
            if (page.Top == 1 && _vis.Count > 0 && _vis[0].Kind == RowKind.Header) page.Top = 0;

            Fill(_win, Back);
            Box(_navR, "MONOLITH", !navFocus);
            for (int i = 0; i < _cats.Count; i++)
            {
                Rect rr = new Rect(_navR.x + _cw, _navR.y + (i + 1) * _ch, _navR.width - 2f * _cw, _ch);
                bool active = i == _cat;
                if (active) Fill(rr, navFocus ? BarDim : Bar);
                else if (i == hovCat) Fill(rr, Hover);
                // Column entries marked Outside are dimmed unless selected.
                Line(rr.x + _cw * 0.5f, rr.y, "<color=" + (active ? Val : _cats[i].Outside ? Dim : Txt) + ">" + Pad(Lang.T(_cats[i].Path[0]), NavCols - 3) + "</color>");
            }

            // In search the title is the query with a caret; otherwise the page path.
            string bcrumb = _searching ? Lang.T("search: ") + _query + "_" : PathText(page);
            Box(_pageR, Fit(bcrumb, (int)(_pageR.width / _cw) - 8), navFocus);
            int sideCols = page.Draw != null ? page.SideCols + 1 : 0;
            int listCols = ColsFor(page);
            int rowsOn = _visRows;
            for (int i = 0; i < rowsOn && page.Top + i < _vis.Count; i++)
            {
                int idx = page.Top + i;
                MenuRow row = _vis[idx];
                Rect rr = new Rect(_pageR.x + _cw, _pageR.y + (i + 1) * _ch, _pageR.width - 2f * _cw - sideCols * _cw, _ch);
                bool cur = idx == ci && navFocus;
                if (cur) Fill(rr, Bar);
                else if (idx == hov && row.Kind != RowKind.Header) Fill(rr, Hover);
                Line(rr.x + _cw * 0.5f, rr.y, RowText(row, listCols, cur));
                Knob(row, rr.y, listCols, cur);
            }
            // A position counter is written over the bottom frame when the rows do not all fit.
            if (_vis.Count > rowsOn)
            {
                string pll = " " + (ci + 1) + "/" + _vis.Count + " ";
                var pr = new Rect(_pageR.xMax - (pll.Length + 2) * _cw, _pageR.yMax - _ch * 0.5f - 2f, pll.Length * _cw, _ch);
                Fill(pr, Back);
                GUI.Label(pr, "<color=" + Head + ">" + pll + "</color>", _st);
            }

            if (page.Draw != null)
            {
                Rect sr = SideRect(page);
                Box(sr, Lang.T(page.SideTitle), false);
                // The panel's own drawing is inset past both frame rings: three line widths plus a
                // pixel.
                float mg = Mathf.Max(1f, Mathf.Round(_ch / 14f)) * 3f + 1f;
                page.Draw(new Rect(sr.x + mg, sr.y + mg, sr.width - 2f * mg, sr.height - 2f * mg));
            }

            Rect helpR = new Rect(_navR.x, _navR.yMax + _ch * 0.5f, _win.width - _cw, _ch * 3.6f);
            Box(helpR, null, false);
            bool fresh = _say != null && Time.unscaledTime < _sayUntil;
            // The row whose Reset may be offered. A fresh message gives none; otherwise it is the
            // hovered row, then none while over a column entry or while the column has focus, then
            // the cursor row.
            MenuRow what = fresh ? null
                : hov >= 0 && hov < _vis.Count ? _vis[hov]
                : hovCat >= 0 || !navFocus ? null
                : ci >= 0 && ci < _vis.Count ? _vis[ci] : null;
            // The help text follows the same order, with a column entry's Info shown in place of a
            // row, and "Nothing found." for a search with text and no results.
            string help = fresh ? _say
                : hov >= 0 && hov < _vis.Count ? Describe(_vis[hov])
                : hovCat >= 0 ? Lang.T(_cats[hovCat].Info)
                : !navFocus ? Lang.T(_cats[_cat].Info)
                : ci >= 0 ? Describe(_vis[ci])
                : _searching && _query.Length > 0 ? Lang.T("Nothing found.") : "";
            // Over the help line the row last described stays described,
            // so its Reset can be reached with the mouse.
            if (!fresh && helpR.Contains(enow) && _told != null && _vis.Contains(_told))
            { what = _told; help = Describe(what); }
            else _told = what;

            // Reset is appended only for a row off its default. It stays only if wrapping left it
            // at the very end of the last line; a line cut with an ellipsis loses it.
            _resetRow = what != null && Changed(what) ? what : null;
            string reset = Lang.T("Reset");
            var lines = Wrap(_resetRow != null ? help + " " + reset : help, (int)(helpR.width / _cw) - 4, 3);
            int last = lines.Length - 1;
            bool inLine = _resetRow != null && last >= 0 && lines[last].EndsWith(reset, StringComparison.Ordinal);
            if (!inLine) _resetRow = null;
            for (int i = 0; i < lines.Length; i++)
            {
                float hy = helpR.y + _ch * 0.3f + i * _ch;
                // The last line is drawn without the word, and the word is drawn after it in the
                // key colour. Its click area starts half a cell early and is one cell wider than
                // the word.
                string show = inLine && i == last ? lines[i].Substring(0, lines[i].Length - reset.Length) : lines[i];
                Line(helpR.x + _cw * 1.5f, hy, "<color=" + (fresh ? Mint : Txt) + ">" + Esc(show) + "</color>");
                if (inLine && i == last)
                {
                    _resetRect = new Rect(helpR.x + (1.5f + show.Length) * _cw - _cw * 0.5f,
                        hy, (reset.Length + 1) * _cw, _ch);
                    if (_resetRect.Contains(enow)) Fill(_resetRect, Hover);
                    Line(helpR.x + (1.5f + show.Length) * _cw, hy, "<color=" + Hot + ">" + reset + "</color>");
                }
            }

            Rect keys = new Rect(_win.x, _win.yMax - _ch, _win.width, _ch);
            Fill(keys, KeyBar);
            // The key bar lists the keys for the current mode, in the same order input is routed.
            // The R hint appears only when the hovered row, or the focused cursor row, is off its
            // default.
            string verbs = _pop != null ? K("↑↓", "move") + K("Enter", "take") + K("Esc", "cancel") + (_pop.Palette ? K("0-9 A-F", "hex value") : K("A-Z", "jump to a name"))
                : _bindRow != null ? K("Key", "press one") + K("Enter", "none") + K("Esc", "cancel")
                : _capture ? K("Key", "press one") + K("Esc", "cancel")
                : _editRow != null ? K("Enter", "ok") + K("←", "delete") + K("Esc", "cancel")
                : _searching ? K("type", "to search") + K("Enter", "open") + K("Esc", "leave search")
                : K("WS", "move") + K("AD", "set") + K("E", "open") + ((hov >= 0 && hov < _vis.Count ? Changed(_vis[hov]) : (navFocus && ci >= 0 && ci < _vis.Count && Changed(_vis[ci]))) ? K("R", "reset") : "") + K("Q", "back") + K("/", "search") + K("Esc", "close");
            Line(keys.x + _cw * 2f, keys.y, verbs);

            // The popup is drawn last so it lies over the rows.
            if (_pop != null) PopDraw(enow, mouseMoved);
        }

        // The next key pressed becomes the binding. While the Enter that
        // started it is still held, Enter and Backspace are not read.
        void PollBind()
        {
            // The frame the binding started is skipped, so the Enter or click that started it is
            // not taken.
            if (Time.frameCount == _modeFrame) return;
            string cand = Monolith.Keys.Pressed();
            // Keys.Pressed gives an input control path. Backspace and both Enters mean "no key".
            bool closer = cand == "<Keyboard>/backspace" || cand == "<Keyboard>/enter"
                || cand == "<Keyboard>/numpadEnter";
            if (!_bindEnterUp)
            {
                // While the starting Enter is still held, those keys are ignored. Once Enter has
                // been up, any key counts.
                if (Monolith.Keys.EnterHeld()) { if (closer) return; }
                else _bindEnterUp = true;
            }
            if (cand == null) return;
            var row = _bindRow;
            _bindRow = null;
            _bindEnd = Time.frameCount;
            // Escape ends the binding and leaves the value as it was.
            if (cand == "<Keyboard>/escape") return;
            // A closing key stores Keys.NoKey for the entry; any other key stores Keys.Taken.
            // Errors from the write are swallowed.
            try { row.Entry.BoxedValue = closer ? Monolith.Keys.NoKey(row.Entry) : Monolith.Keys.Taken(row.Entry, cand); }
            catch { }
        }

        Rect SideRect(MenuPage page)
        {
            // The side panel hugs the page's right edge, 1.5 cells in, just under the title, and
            // is SideCols by SideRows cells.
            return new Rect(_pageR.xMax - (page.SideCols + 1.5f) * _cw,
                _pageR.y + _ch * 1.5f - Mathf.Max(1f, Mathf.Round(_ch / 14f)),
                page.SideCols * _cw, page.SideRows * _ch);
        }

        static string K(string key, string what)
        {
            // The key in the key colour, its meaning in the text colour, then two spaces before
            // the next pair.
            return "<color=" + Hot + ">" + Lang.T(key) + "</color><color=" + Txt + "> " + Lang.T(what) + "</color>  ";
        }

        static string PathText(MenuPage page)
        {
            // Path parts joined by " \ ". They go through Lang.T only when Lang.Ru is set.
            if (!Lang.Ru) return string.Join(" \\ ", page.Path);
            var p = new string[page.Path.Length];
            for (int i = 0; i < p.Length; i++) p[i] = Lang.T(page.Path[i]);
            return string.Join(" \\ ", p);
        }

        string RowText(MenuRow row, int cols, bool cur)
        {
            string on = cur ? Val : Txt;
            switch (row.Kind)
            {
                case RowKind.Up:
                    // The parent named is that of _page, not of the page drawn. The search page
                    // has no parent, so it never shows this row.
                    string to = _page != null && _page.Parent != null ? Lang.T(_page.Parent.Path[_page.Parent.Path.Length - 1]) : "";
                    string back = Fit(Lang.T("back to ") + to, cols - 3);
                    // ".." on the left and "back to …" pushed to the right end by padding.
                    return "<color=" + on + ">" + Pad("..", cols - back.Length) + "</color><color=" + Dim + ">" + Esc(back) + "</color>";
                case RowKind.Header:
                    string head = Esc(Fit(Lang.T(row.Label), cols - 6));
                    // A heading is a rule with its label set into it, filled with line characters
                    // to the full width.
                    return "<color=" + Head + ">── " + head + " " + new string('─', Mathf.Max(0, cols - head.Length - 4)) + "</color>";
                case RowKind.Link:
                    string show = Fit(Side(row), 24);
                    // A link shows its label, up to 24 characters of side text right-aligned, and
                    // an arrow.
                    return "<color=" + on + ">" + Esc(Pad(Lang.T(row.Label), cols - show.Length - 2)) + "</color><color=" + Dim + ">" + Esc(show) + "</color><color=" + Hot + "> ►</color>";
                case RowKind.Action:
                    string word = Lang.T(row.Label);
                    // An action being typed into shows its label and the text so far with a caret.
                    if (row == _editRow) return "<color=" + Mint + ">" + Esc(word) + ": </color><color=" + Hot + ">" + Esc(Fit(_edit, cols - word.Length - 4)) + "_</color>";
                    if (row == _armed) return "<color=" + Hot + ">" + Esc(Pad(word + Lang.T(": Enter again"), cols)) + "</color>";
                    // A row with live text and no action is information only, drawn without an
                    // arrow.
                    if (row.Take == null && row.Dyn != null)
                    {
                        // A row with nothing to do only shows its live text.
                        string dyn = "";
                        try { dyn = row.Dyn() ?? ""; } catch { }
                        return "<color=" + Mint + ">" + Esc(Pad(word, cols - dyn.Length)) + "</color><color=" + Dim + ">" + Esc(dyn) + "</color>";
                    }
                    // A row with neither an action nor live text is drawn dim.
                    if (row.Take == null) return "<color=" + Dim + ">" + Esc(Fit(word, cols)) + "</color>";
                    if (row.Dyn != null)
                    {
                        string now = "";
                        try { now = row.Dyn() ?? ""; } catch { }
                        return "<color=" + Mint + ">" + Esc(Pad(word, cols - now.Length - 2)) + "</color><color=" + Dim + ">" + Esc(now) + "</color><color=" + Hot + "> ►</color>";
                    }
                    return "<color=" + Mint + ">" + Esc(Pad(word, cols - 2)) + "</color><color=" + Hot + "> ►</color>";
                case RowKind.Group:
                    int on2 = 0;
                    // All parts on shows [x], none shows [ ], some shows [-].
                    foreach (var part in row.Parts) if ((bool)part.BoxedValue) on2++;
                    string mark = on2 == row.Parts.Length ? "[x]" : on2 == 0 ? "[ ]" : "[-]";
                    return "<color=" + on + ">" + Esc(Pad(Lang.T(row.Label), cols - 4)) + "</color> <color=" + Val + ">" + mark + "</color>";
                default:
                    int width;
                    string shown = ValueText(row, cols, out width);
                    string about = row == _editRow || row == _bindRow ? "" : Fit(Side(row), 16);
                    string word2 = Lang.T(row.Label);
                    // The side text is dropped when the label would not fit beside it.
                    if (about.Length > 0 && word2.Length > cols - width - about.Length - 2) about = "";
                    if (about.Length > 0) width += about.Length + 1;
                    return "<color=" + on + ">" + Esc(Pad(word2, cols - width - 1)) + "</color> " +
                        (about.Length > 0 ? "<color=" + Dim + ">" + Esc(about) + "</color> " : "") + shown;
            }
        }

        // The value at the right end of a setting's row, with the width it takes.
        string ValueText(MenuRow row, int cols, out int used)
        {
            var e = row.Entry;
            var t = e.SettingType;
            if (row == _bindRow)
            {
                // A binding waiting for its key shows the prompt in place of the value.
                string say = Lang.T("press a key…");
                used = say.Length;
                return "<color=" + Hot + ">" + say + "</color>";
            }
            if (row == _editRow)
            {
                // The edit box gets what the label leaves, at least 4 and at most half the row,
                // plus 2 for the caret.
                int box = Mathf.Clamp(cols - Lang.T(row.Label).Length - 3, 4, cols / 2);
                string f = Fit(_capture ? Lang.T("press a key…") : _edit + "_", box + 2);
                used = f.Length;
                return "<color=" + Hot + ">" + Esc(f) + "</color>";
            }
            // Bindings show the key's name rather than the stored value.
            if (row.Bind)
            {
                // The stored text is turned into a key name by Keys.Name, or the row's Empty text
                // when blank.
                string named = Lang.T(Monolith.Keys.Name(e.GetSerializedValue(), row.Empty));
                used = named.Length;
                return "<color=" + Val + ">" + Esc(named) + "</color>";
            }
            if (t == typeof(Color))
            {
                var col = (Color)e.BoxedValue;
                string hex = "#" + e.GetSerializedValue();
                // Two cells for the swatch and its space and two for the arrow, besides the hex.
                used = hex.Length + 4;
                // The swatch character is coloured with the setting's own RGB.
                return "<color=#" + ColorUtility.ToHtmlStringRGB(col) + ">■</color> " +
                    "<color=" + Val + ">" + hex + "</color><color=" + Hot + "> ▼</color>";
            }
            if (t != typeof(bool) && IsPick(row))
            {
                int box = Mathf.Clamp(cols - Lang.T(row.Label).Length - 3, 4, cols / 2);
                string name = Fit(LabelOf(row, e.BoxedValue), box);
                used = name.Length + 2;
                return "<color=" + Val + ">" + Esc(name) + "</color><color=" + Hot + "> ▼</color>";
            }
            float rmin, rmax;
            if (Range(e, out rmin, out rmax))
            {
                // Room for the bar drawn by Knob, then the number.
                string cells = Show(e);
                // The number is cut to six characters and right-aligned in six cells, so 0.125
                // shows as " 0.125".
                if (cells.Length > 6) cells = cells.Substring(0, 6);
                // Bar, gap and number always take the same width, so every bar on a page starts in
                // the same column.
                used = BarCells + 1 + NumberCells;
                return BarGap + "<color=" + Val + ">" + cells.PadLeft(NumberCells) + "</color>";
            }
            int width2 = Mathf.Clamp(cols - Lang.T(row.Label).Length - 3, 4, cols / 2);
            // A setting that serialises to nothing shows its Empty text when it has one.
            string shown2 = Fit(row.Empty != null && e.GetSerializedValue().Length == 0 ? Lang.T(row.Empty) : Show(e), width2 + 2);
            used = shown2.Length;
            return "<color=" + Val + ">" + Esc(shown2) + "</color>";
        }

        // A string setting named like a key binding whose value is blank or
        // a key name.
        static bool TextKey(ConfigEntryBase e)
        {
            // Only string settings qualify. Such a setting is captured as a key press rather than
            // typed.
            if (e == null || e.SettingType != typeof(string) || e.Definition == null) return false;
            string k = e.Definition.Key ?? "";
            if (!k.EndsWith("Key", StringComparison.OrdinalIgnoreCase)
                && !k.EndsWith("Keybind", StringComparison.OrdinalIgnoreCase)
                && !k.EndsWith("Hotkey", StringComparison.OrdinalIgnoreCase)) return false;
            string v = (e.BoxedValue as string ?? "").Trim();
            // A blank value qualifies, as does a name from either Unity's KeyCode or the Input
            // System's Key enum.
            return v.Length == 0 || IsName<KeyCode>(v) || IsName<UnityEngine.InputSystem.Key>(v);
        }

        static bool IsName<T>(string v) where T : struct
        {
            T got; int junk;
            // Enum.TryParse also accepts plain numbers, so a value like "5" is rejected here while
            // "Alpha5" passes.
            return Enum.TryParse(v, true, out got) && !int.TryParse(v, out junk);
        }

        // The captured key as text. A setting that holds an Input System
        // key name gets the Input System's name of the key pressed.
        static string KeyName(ConfigEntryBase e, KeyCode k)
        {
            // Backspace reaches here as None, which stores an empty string.
            if (k == KeyCode.None) return "";
            string v = (e.BoxedValue as string ?? "").Trim();
            // Only when the stored name is an Input System name and not a KeyCode name, for
            // example "LeftCtrl", is the key this frame's Input System press. Otherwise the
            // KeyCode name is used.
            if (v.Length > 0 && !IsName<KeyCode>(v) && IsName<UnityEngine.InputSystem.Key>(v))
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null)
                    foreach (var key in kb.allKeys)
                        if (key != null && key.wasPressedThisFrame)
                            return key.keyCode.ToString();
            }
            return k.ToString();
        }

        // Settings picked from a list: declared options, enums other than
        // KeyCode, or a validator that lists its acceptable values.
        static bool IsPick(MenuRow row)
        {
            // Declared options come first. KeyCode is left out because key settings are captured,
            // not picked.
            if (row.Options != null) return true;
            var e = row.Entry;
            var t = e.SettingType;
            if (t.IsEnum && t != typeof(KeyCode)) return true;
            var av = e.Description != null ? e.Description.AcceptableValues : null;
            // Any validator with an AcceptableValues property counts, found by reflection whatever
            // its type.
            return av != null && av.GetType().GetProperty("AcceptableValues") != null;
        }

        static bool Range(ConfigEntryBase e, out float min, out float max)
        {
            min = max = 0f;
            // Only float and int settings can have a range.
            if (e.SettingType != typeof(float) && e.SettingType != typeof(int)) return false;
            Vector2 r;
            if (!Ranges.TryGetValue(e, out r))
            {
                r = new Vector2(float.NaN, float.NaN);
                try
                {
                    var av = e.Description != null ? e.Description.AcceptableValues : null;
                    // A validator counts as a range when it has MinValue and MaxValue properties.
                    // Errors reading them leave the NaN marker.
                    var pmin = av != null ? av.GetType().GetProperty("MinValue") : null;
                    var pmax = av != null ? av.GetType().GetProperty("MaxValue") : null;
                    if (pmin != null && pmax != null)
                        r = new Vector2(Convert.ToSingle(pmin.GetValue(av, null)), Convert.ToSingle(pmax.GetValue(av, null)));
                }
                catch { }
                Ranges[e] = r;
            }
            // No range, or a maximum not above the minimum, means no bar.
            if (float.IsNaN(r.x) || r.y <= r.x) return false;
            min = r.x;
            max = r.y;
            return true;
        }

        // Numbers with a range draw a bar that can be clicked and dragged.
        bool IsSlider(MenuRow row, out float min, out float max)
        {
            min = max = 0f;
            // Bindings, rows being edited or bound, colours and pick lists never get a bar.
            if (row == null || row.Kind != RowKind.Entry || row.Bind || row == _editRow || row == _bindRow) return false;
            return row.Entry.SettingType != typeof(Color) && !IsPick(row) && Range(row.Entry, out min, out max);
        }

        // Where the bar starts, right before the number.
        float SliderX(int cols)
        {
            // The bar starts 1.5 cells into the page (row inset plus text offset), at the column
            // where bar, gap and number begin. Example: 57 columns put it 40 cells in.
            return _pageR.x + _cw * 1.5f + (cols - BarCells - 1 - NumberCells) * _cw;
        }

        // The rule lit up to the thumb, and a tick under it at the default.
        void Knob(MenuRow row, float y, int cols, bool cur)
        {
            float min, max;
            if (!IsSlider(row, out min, out max)) return;
            float x = SliderX(cols);
            // The thumb moves over nine cells and is one cell wide, so together they span the
            // ten-cell bar.
            float track = 9f * _cw;
            float thick = Mathf.Max(2f, Mathf.Round(_ch / 12f));
            float cy = Mathf.Round(y + _ch * 0.5f);
            // Value and default as fractions of the range. Example: range 0..2 with value 1 gives
            // 0.5, thumb 4.5 cells in.
            float v = Mathf.Clamp01((Convert.ToSingle(row.Entry.BoxedValue) - min) / (max - min));
            float d = Mathf.Clamp01((Convert.ToSingle(row.Entry.DefaultValue) - min) / (max - min));
            float kx = Mathf.Round(x + v * track);
            Fill(new Rect(x, cy - thick * 0.5f, BarCells * _cw, thick), LineRest);
            // The lit part of the rule runs to the middle of the thumb.
            Fill(new Rect(x, cy - thick * 0.5f, kx - x + _cw * 0.5f, thick), Color.white);
            // The default tick sits under the rule, centred on where the thumb's middle would be
            // at the default.
            Fill(new Rect(Mathf.Round(x + _cw * 0.5f + d * track - thick * 0.5f), cy + _ch * 0.2f, thick, Mathf.Round(_ch * 0.2f)), Tick);
            Fill(new Rect(kx, Mathf.Round(y + _ch * 0.17f), _cw, Mathf.Round(_ch * 0.66f)), cur ? KnobCur : KnobRest);
        }

        void Slide(MenuRow row, float mouseX, MenuPage page)
        {
            float min, max;
            if (!IsSlider(row, out min, out max)) return;
            float track = 9f * _cw;
            // The centre of the first cell is the minimum.
            float t = Mathf.Clamp01((mouseX - SliderX(ColsFor(page)) - _cw * 0.5f) / track);
            float def = Mathf.Clamp01((Convert.ToSingle(row.Entry.DefaultValue) - min) / (max - min));
            try
            {
                // Close to the default's tick it snaps to the default.
                if (Mathf.Abs(t - def) * track <= _cw * 0.4f)
                {
                    row.Entry.BoxedValue = row.Entry.DefaultValue;
                    return;
                }
                // Values land on a round step of about a hundredth of the range. For 0..2 the step
                // is 0.02, so t = 0.37 gives 0.74.
                float step = Nice((max - min) / 100f);
                float v = min + Mathf.Round(t * (max - min) / step) * step;
                if (row.Entry.SettingType == typeof(int))
                    row.Entry.BoxedValue = Mathf.Clamp(Mathf.RoundToInt(v), (int)min, (int)max);
                else
                    row.Entry.BoxedValue = Mathf.Round(Mathf.Clamp(v, min, max) * 1000f) / 1000f;
            }
            catch { }
        }

        // Only a click over the bar itself slides it.
        bool OnBar(MenuRow row, float mouseX, MenuPage page)
        {
            float min, max;
            if (!IsSlider(row, out min, out max)) return false;
            float x = SliderX(ColsFor(page));
            // Half a cell beyond each end of the bar still counts.
            return mouseX >= x - _cw * 0.5f && mouseX <= x + (BarCells + 0.5f) * _cw;
        }

        // The row under the mouse; none over the side panel or a heading.
        int RowAt(Vector2 m, MenuPage page)
        {
            // Above the first row (the title line) and outside the page box there is no row.
            if (!_pageR.Contains(m) || m.y < _rowY0) return -1;
            // Anything from 10 pixels left of the side panel rightward belongs to the panel.
            if (page.Draw != null && m.x >= SideRect(page).x - 10f) return -1;
            int rw = page.Top + Mathf.FloorToInt((m.y - _rowY0) / _rowStep);
            // Rows scrolled out of view and headings give -1.
            if (rw < 0 || rw >= _vis.Count || rw >= page.Top + _visRows || _vis[rw].Kind == RowKind.Header) return -1;
            return rw;
        }

        // The short text beside a row: its live text, or a setting's info.
        static string Side(MenuRow row)
        {
            // Live text wins. Without it, only setting rows show their Info. An exception from the
            // live text gives "".
            if (row.Dyn == null)
                return row.Kind == RowKind.Entry && row.Info != null ? Lang.T(row.Info) : "";
            try { return Lang.T(row.Dyn()) ?? ""; }
            catch { return ""; }
        }

        static string Show(ConfigEntryBase e)
        {
            object v = e.BoxedValue;
            var t = e.SettingType;
            // Booleans as tick boxes, key codes and shortcuts in brackets, colours as "#" plus the
            // serialised hex.
            if (t == typeof(bool)) return (bool)v ? "[x]" : "[ ]";
            if (t == typeof(float)) return ((float)v).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            if (t == typeof(KeyCode)) return "[" + (v != null ? v.ToString() : null) + "]";
            if (t == typeof(KeyboardShortcut)) return "[" + e.GetSerializedValue() + "]";
            if (t == typeof(Color)) return "#" + e.GetSerializedValue();
            string s = e.GetSerializedValue();
            // An empty string shows "(empty)".
            return t == typeof(string) && s.Length == 0 ? Lang.T("(empty)") : s;
        }

        static bool Has(string text, string q)
        {
            // A case-insensitive substring test; a null text never matches.
            return text != null && text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The help text of a row. A newly described row is told it is
        // hovered, and the one before it that it no longer is.
        static string Describe(MenuRow row)
        {
            // Hover callbacks run only when the described row changes. Their exceptions are
            // swallowed, and the row is recorded as described either way.
            if (row != _hovered)
            {
                try
                {
                    if (_hovered != null && _hovered.Unhover != null) _hovered.Unhover();
                    if (row.Hover != null) row.Hover();
                }
                catch { }
                _hovered = row;
            }
            // A row's own Says text wins when it returns something non-empty.
            if (row.Says != null)
            {
                string own = null;
                try { own = row.Says(); } catch { }
                if (!string.IsNullOrEmpty(own)) return own;
            }
            switch (row.Kind)
            {
                case RowKind.Up: return Lang.T("Back one page.");
                case RowKind.Link: return row.To == null ? "" : Lang.T(row.To.Info) ?? "";
                case RowKind.Group:
                case RowKind.Action: return Lang.T(row.Info) ?? "";
                case RowKind.Entry:
                    var e = row.Entry;
                    // A row's Tip is preferred. Otherwise the config description is shortened.
                    string detail = row.Tip != null ? Lang.T(row.Tip) : Short(e.Description == null ? "" : e.Description.Description ?? "");
                    // Binding rows show the default as a key name, like their value.
                    string def = Lang.T("Default: ") + (row.Bind && e.SettingType == typeof(string)
                        ? Lang.T(Monolith.Keys.Name((string)e.DefaultValue, row.Empty))
                        : ShowDefault(e)) + ".";
                    return detail.Length != 0 ? detail + " " + def : def;
                default: return "";
            }
        }

        static string Short(string d)
        {
            // Line breaks become spaces. Text of up to 150 characters is kept whole.
            d = d.Replace('\n', ' ').Trim();
            if (d.Length <= 150) return d;
            int cut = -1;
            // Cuts after the last ". " that starts before 150, keeping the full stop. Example:
            // sentence ends at 90 and 160 leave 91 characters. With no such break, 147 characters
            // and an ellipsis.
            for (int i = d.IndexOf(". ", StringComparison.Ordinal); i >= 0 && i < 150; i = d.IndexOf(". ", i + 1, StringComparison.Ordinal))
                cut = i;
            return cut > 0 ? d.Substring(0, cut + 1) : d.Substring(0, 147) + "…";
        }

        static string ShowDefault(ConfigEntryBase e)
        {
            object v = e.DefaultValue;
            if (v is bool) return Lang.T((bool)v ? "on" : "off");
            if (v is float) return ((float)v).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            // A default colour shows as RGBA hex, alpha included.
            if (v is Color) return "#" + ColorUtility.ToHtmlStringRGBA((Color)v);
            if (v is Lang.Language) return LabelOf(null, v);
            string s = v != null ? v.ToString() : "";
            // An empty default reads "empty".
            return s.Length != 0 ? Lang.T(s) : Lang.T("empty");
        }

        // Word-wrapped to a width in characters, at most max lines, the
        // last one cut with an ellipsis.
        static string[] Wrap(string s, int width, int max)
        {
            var lines = new System.Collections.Generic.List<string>();
            // Empty text, or a width under eight, gives no lines.
            if (string.IsNullOrEmpty(s) || width < 8) return lines.ToArray();
            var cur = new System.Text.StringBuilder();
            foreach (string word in s.Split(' '))
            {
                // A word longer than the width is cut with an ellipsis.
                string w = word.Length > width ? Fit(word, width) : word;
                // The space before the word is counted even at the start of a line. Example: width
                // 10 with "aaa bbb ccc" breaks before ccc, since 7+3+1 = 11.
                if (cur.Length + w.Length + 1 > width)
                {
                    lines.Add(cur.ToString());
                    cur.Length = 0;
                    // On reaching the line limit, the word that did not fit is appended to the
                    // last line and the result cut with an ellipsis; the rest of the text is
                    // dropped.
                    if (lines.Count == max)
                    {
                        lines[max - 1] = Fit(lines[max - 1] + " " + w, width - 1) + "…";
                        return lines.ToArray();
                    }
                }
                if (cur.Length > 0) cur.Append(' ');
                cur.Append(w);
            }
            if (cur.Length > 0) lines.Add(cur.ToString());
            return lines.ToArray();
        }

        // Every setting row of a page and of the pages under it.
        void Index(MenuPage page)
        {
            foreach (var row in page.Rows)
            {
                // The first row found for a setting wins, so a setting shown on several pages is
                // searched once.
                if (row.Kind == RowKind.Entry && row.Entry != null && !_rowOf.ContainsKey(row.Entry))
                { _rowOf[row.Entry] = row; _pageOf[row] = page; }
                else if (row.Kind == RowKind.Link && row.To != null && row.To.Parent == page)
                    Index(row.To);
            }
        }

        MenuPage SearchPage()
        {
            // Results are kept until something sets _searchPage to null, which typing, Backspace
            // and leaving search all do.
            if (_searchPage != null) return _searchPage;
            var page = new MenuPage(null, "search", null);
            string q = _query.Trim();
            // An empty or blank query gives an empty page, not every setting.
            if (q.Length == 0) return _searchPage = page;
            // The index is built on the first search and kept for the life of the component.
            if (_rowOf == null)
            {
                _rowOf = new Dictionary<ConfigEntryBase, MenuRow>();
                _pageOf = new Dictionary<MenuRow, MenuPage>();
                foreach (var c in _cats) Index(c);
            }
            foreach (var kv in _rowOf)
            {
                var row = kv.Value;
                var at = _pageOf[row];
                string word = row.Label.Trim();
                string there = at.Path[at.Path.Length - 1];
                // A setting matches on its label, its page's name, either one through Lang.T, or
                // its config key.
                if (!(Has(word, q) || Has(Lang.T(word), q) || Has(there, q) || Has(Lang.T(there), q) || Has(kv.Key.Definition.Key, q))) continue;
                // Results are fresh rows with the page name as Info, so the side text shows where
                // each setting lives.
                page.Rows.Add(new MenuRow { Kind = RowKind.Entry, Label = word, Info = there,
                    Entry = row.Entry, Tip = row.Tip, Options = row.Options, Empty = row.Empty, Bind = row.Bind, Fixed = row.Fixed });
                // At most 200 rows, counting both passes.
                if (page.Rows.Count >= EditMax) return _searchPage = page;
            }
            // Then the settings of the listed mods' files that no page
            // shows, leaving out internal, hidden and retired ones.
            foreach (string name in MenuLayout.Mods)
            {
                var cfg = MenuLayout.File(name);
                if (cfg == null) continue;
                foreach (var def in cfg.Keys)
                {
                    var e = cfg[def];
                    // The Internal section, hidden settings and settings already on a page are
                    // skipped; what is left matches on "section key".
                    if (e == null || def.Section == "Internal" || Hidden.Contains(e) || _rowOf.ContainsKey(e)) continue;
                    string desc = e.Description != null ? e.Description.Description : null;
                    // Settings whose description contains "Not used since" are left out.
                    if (desc != null && desc.IndexOf("Not used since", StringComparison.Ordinal) >= 0) continue;
                    if (!Has(def.Section + " " + def.Key, q)) continue;
                    page.Rows.Add(new MenuRow { Kind = RowKind.Entry, Label = def.Key, Info = def.Section, Entry = e });
                    if (page.Rows.Count >= EditMax) return _searchPage = page;
                }
            }
            return _searchPage = page;
        }

        // The cursor skips headings and stops at the ends of the list.
        void Move(MenuPage p, int ci, int d)
        {
            int n = _vis.Count;
            if (n == 0) return;
            // Counts only rows that are not headings, and stops at the ends of the list. Example:
            // cursor 3, heading at 2, d = -2 ends on row 0.
            int step = d > 0 ? 1 : -1;
            int at = Mathf.Max(ci, 0), row = ci;
            int again = Mathf.Abs(d);
            while (again > 0)
            {
                at += step;
                if (at < 0 || at >= n) break;
                if (_vis[at].Kind != RowKind.Header) { row = at; again--; }
            }
            // Moving the cursor disarms a pending confirm and clears the message.
            if (row >= 0) { p.Cur = _vis[row]; p.Last = row; }
            _armed = null;
            _say = null;
        }

        // In the navigation column the wheel changes page; elsewhere it
        // moves the cursor.
        void Wheel(MenuPage page, int ci, int d)
        {
            // One notch in the column moves one page, whatever the notch size.
            if (_inNav && !_searching) { SetCat(_cat + (d > 0 ? 1 : -1)); return; }
            Move(page, ci, d);
        }

        void SetCat(int i)
        {
            // Stops at the first and last pages without wrapping. The page shown becomes the
            // category's top page.
            i = Mathf.Clamp(i, 0, _cats.Count - 1);
            _cat = i;
            _page = _cats[i];
        }

        void GoBack()
        {
            // From a top-level page, going back gives focus to the column.
            if (_page != null && _page.Parent != null) _page = _page.Parent;
            else { _inNav = true; return; }
        }

        // The row under the mouse, otherwise the one the cursor is on.
        MenuRow ResetTarget(Vector2 mouse, MenuPage page, MenuRow cursor)
        {
            // The row under the last Repaint's mouse position wins over the cursor row.
            int rw = RowAt(mouse, page);
            return rw >= 0 ? _vis[rw] : cursor;
        }

        // Whether a setting, or any part of a group, is off its default.
        static bool Changed(MenuRow row)
        {
            try
            {
                // An error while comparing counts as unchanged.
                if (row.Kind == RowKind.Entry && row.Entry != null) return !AtDefault(row.Entry);
                if (row.Kind == RowKind.Group)
                    foreach (var part in row.Parts) if (!AtDefault(part)) return true;
            }
            catch { }
            return false;
        }

        // Compared as serialised text, the way the config file holds it.
        static bool AtDefault(ConfigEntryBase e)
        {
            // Comparing the serialised forms makes boxed numbers and colours compare as they are
            // stored.
            return e.GetSerializedValue() == TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType);
        }

        // Put the setting, or every part of a group, back to its default.
        static void Default(MenuRow row)
        {
            try
            {
                // A group resets every part. Errors from the writes are swallowed.
                if (row.Kind == RowKind.Entry) row.Entry.BoxedValue = row.Entry.DefaultValue;
                else if (row.Kind == RowKind.Group)
                    foreach (var part in row.Parts) part.BoxedValue = part.DefaultValue;
            }
            catch { }
        }

        void Keys(Event ev, MenuPage page, int ci)
        {
            KeyCode k = ev.keyCode;
            char ch = ev.character;
            // The row under the cursor, or null when the page has no selectable row.
            MenuRow now = ci >= 0 ? _vis[ci] : null;

            // The character event of a key already handled this frame.
            if (k == KeyCode.None && Time.frameCount == _modeFrame) { ev.Use(); return; }
            // An Esc in the frame the menu opened does not close it.
            if (k == KeyCode.Escape && Time.frameCount - _openFrame <= 1) { ev.Use(); return; }
            if (_capture)
            {
                // Character events are consumed while capturing; only real key codes count.
                if (k == KeyCode.None) { ev.Use(); return; }
                if (k == KeyCode.Escape) { _editRow = null; _capture = false; }
                else
                {
                    // Backspace stores "no key", except on the menu's own key setting. KeyCode
                    // settings get the code, string settings its name through KeyName, and
                    // anything else a KeyboardShortcut.
                    KeyCode key = k == KeyCode.Backspace ? KeyCode.None : k;
                    try
                    {
                        // The menu's own key cannot be cleared from here.
                        if (_editRow.Entry != Key || key != KeyCode.None)
                        {
                            if (_editRow.Entry.SettingType == typeof(KeyCode))
                                _editRow.Entry.BoxedValue = key;
                            else if (_editRow.Entry.SettingType == typeof(string))
                                _editRow.Entry.BoxedValue = KeyName(_editRow.Entry, key);
                            else
                                _editRow.Entry.BoxedValue = new KeyboardShortcut(key);
                        }
                    }
                    catch { }
                    _editRow = null;
                    _capture = false;
                }
                _modeFrame = Time.frameCount;    // this key was the setting's, not the next one's
                ev.Use();
                return;
            }
            if (_editRow != null)
            {
                // Escape leaves the value untouched.
                if (k == KeyCode.Escape) { _editRow = null; _modeFrame = Time.frameCount; }
                else if (k == KeyCode.Return || k == KeyCode.KeypadEnter)
                {
                    MenuRow was = _editRow;
                    _editRow = null;
                    _modeFrame = Time.frameCount;
                    // An action gets the typed text. A setting gets it as its serialised form,
                    // with a leading "#" removed for colours. A value that fails to parse is
                    // dropped silently.
                    if (was.Take != null) Took(was, _edit);
                    else try { was.Entry.SetSerializedValue(was.Entry.SettingType == typeof(Color) ? _edit.TrimStart('#') : _edit); }
                    catch { }
                }
                else if (k == KeyCode.Backspace || k == KeyCode.LeftArrow)
                {
                    if (_edit.Length > 0) _edit = _edit.Substring(0, _edit.Length - 1);
                }
                else if (ch >= ' ' && ch != 127 && _edit.Length < EditMax)
                    _edit += ch;
                ev.Use();
                return;
            }
            if (_searching)
            {
                // Escape leaves search and drops the results. The page from before search comes
                // back.
                if (k == KeyCode.Escape) { _searching = false; _searchPage = null; }
                else if (k == KeyCode.UpArrow) Move(page, ci, -1);
                else if (k == KeyCode.DownArrow) Move(page, ci, 1);
                else if (k == KeyCode.LeftArrow || k == KeyCode.RightArrow)
                {
                    // Left and Right step the selected result in place.
                    if (now != null) Change(now, k == KeyCode.RightArrow ? 1 : -1, ev.shift);
                }
                else if (k == KeyCode.Return || k == KeyCode.KeypadEnter)
                {
                    if (now != null) Activate(now);
                }
                else if (k == KeyCode.Delete)
                {
                    var target = ResetTarget(_lastMouse, page, now);
                    if (target != null) Default(target);
                }
                else if (k == KeyCode.Backspace)
                {
                    if (_query.Length > 0)
                    {
                        _query = _query.Substring(0, _query.Length - 1);
                        _searchPage = null;
                    }
                }
                else if (_query.Length == 0 && (ch == '/' || ch == '.') && Time.frameCount - _modeFrame <= 1)
                {
                    // The key that opened the search is not typed into it.
                }
                else if (ch >= ' ' && ch != 127 && _query.Length < 40)
                {
                    _query += ch;
                    _searchPage = null;
                }
                ev.Use();
                return;
            }
            // Closing by Esc sets EscHeld so the same press is not read again elsewhere.
            if (k == KeyCode.Escape) { EscHeld = true; _escFrame = Time.frameCount; Close(); ev.Use(); return; }
            // The menu's own key is not read as anything else while it is open.
            if (k == Key.Value && k != KeyCode.None) { ev.Use(); return; }
            // Tab switches between the navigation column and the page.
            if (k == KeyCode.Tab)
            {
                _inNav = !_inNav;
                ev.Use();
                return;
            }
            // WASD stand for the arrow keys, E for Enter, R for reset and
            // Q for back.
            {
                // The letters are remapped after search and text modes are handled, so typing W
                // into a field is not taken as Up.
                if (k == KeyCode.W) k = KeyCode.UpArrow;
                else if (k == KeyCode.S) k = KeyCode.DownArrow;
                else if (k == KeyCode.A) k = KeyCode.LeftArrow;
                else if (k == KeyCode.D) k = KeyCode.RightArrow;
                else if (k == KeyCode.R) k = KeyCode.Delete;
                else if (k == KeyCode.Q) k = KeyCode.Backspace;
                else if (k == KeyCode.E) k = KeyCode.Return;
            }
            // A slash opens search whether it arrives as a character or as the key; the frame is
            // marked so it is not typed.
            if (ch == '/' || k == KeyCode.Slash)
            {
                _searching = true;
                _query = "";
                _searchPage = null;
                _modeFrame = Time.frameCount;
                ev.Use();
                return;
            }
            if (_inNav)
            {
                // In the column, Up and Down change page, and Right or Enter moves focus to the
                // page. Any other key is left unconsumed.
                if (k == KeyCode.UpArrow) SetCat(_cat - 1);
                else if (k == KeyCode.DownArrow) SetCat(_cat + 1);
                else if (k == KeyCode.RightArrow || k == KeyCode.Return || k == KeyCode.KeypadEnter) _inNav = false;
                else return;
                ev.Use();
                return;
            }

            // PageUp and PageDown move a screen less one row: 23 rows.
            if (k == KeyCode.UpArrow) Move(page, ci, -1);
            else if (k == KeyCode.DownArrow) Move(page, ci, 1);
            else if (k == KeyCode.PageUp) Move(page, ci, -Mathf.Max(1, _visRows - 1));
            else if (k == KeyCode.PageDown) Move(page, ci, Mathf.Max(1, _visRows - 1));
            else if (k == KeyCode.Backspace) GoBack();
            else if (k == KeyCode.Delete)
            {
                var target = ResetTarget(_lastMouse, page, now);
                if (target != null) Default(target);
            }
            // Left steps a setting down, and goes back where there is
            // nothing to step.
            else if (k == KeyCode.LeftArrow)
            {
                if (now == null || !Change(now, -1, ev.shift)) GoBack();
            }
            else if (k == KeyCode.RightArrow)
            {
                // Right opens a link and otherwise steps the setting up.
                if (now != null) { if (now.Kind == RowKind.Link) Activate(now); else Change(now, 1, ev.shift); }
            }
            else if (k == KeyCode.Return || k == KeyCode.KeypadEnter || k == KeyCode.Space)
            {
                if (now != null) Activate(now);
            }
            else return;

            ev.Use();
        }

        void Click(Vector2 m, MenuPage page, int button)
        {
            // Any click cancels a text edit or key capture without saving.
            if (_editRow != null)
            {
                _editRow = null;
                _capture = false;
            }
            if (_navR.Contains(m))
            {
                // A click on the column selects that page, leaves search and gives the column
                // focus.
                int r = Mathf.FloorToInt((m.y - _navY0) / _navStep);
                if (button == 0 && r >= 0 && r < _cats.Count)
                {
                    _searching = false;
                    _searchPage = null;
                    SetCat(r);
                    _inNav = true; // onto the column, like moving along it
                }
                return;
            }
            int ri = RowAt(m, page);
            // The frame, title line, headings, side panel and key bar are not rows.
            if (ri < 0) return; // the box frame or the key bar
            MenuRow row = _vis[ri];
            _inNav = false;
            // Clicking a different row disarms a pending confirm and clears the message.
            if (page.Cur != row) { _armed = null; _say = null; }
            page.Cur = row;
            page.Last = ri;
            // Right and middle clicks only move the cursor.
            if (button != 0) return;
            // A left click on a bar starts a drag and sets the value at once; elsewhere on the row
            // it activates it.
            if (OnBar(row, m.x, page))
            {
                _dragRow = row;
                Slide(row, m.x, page);
                return;
            }
            Activate(row);
        }

        void Activate(MenuRow row)
        {
            switch (row.Kind)
            {
                case RowKind.Up: GoBack(); break;
                case RowKind.Header: break;
                // Following a link leaves search but keeps the column's selection; the linked page
                // becomes the page.
                case RowKind.Link: _searching = false; _searchPage = null; _page = row.To; break;
                case RowKind.Action:
                    if (row.Take != null)
                    {
                        // An action that asks for text is typed into its
                        // row first; one that wants confirming waits for a
                        // second Enter.
                        if (row.Ask != null)
                        {
                            _editRow = row;
                            _capture = false;
                            _edit = "";
                            _modeFrame = Time.frameCount;
                        }
                        else if (row.Confirm && _armed != row) _armed = row;
                        else Took(row, null);
                    }
                    break;
                case RowKind.Group:
                    // If every part is on, all are turned off; otherwise all are turned on.
                    bool all = true;
                    foreach (var part in row.Parts) if (!(bool)part.BoxedValue) all = false;
                    Change(row, all ? -1 : 1, false);
                    break;
                case RowKind.Entry:
                    var e = row.Entry;
                    var t = e.SettingType;
                    // String bindings wait for a key through PollBind. Enter and Backspace there
                    // mean "no key".
                    if (row.Bind && t == typeof(string))
                    {
                        // The next key pressed is read by PollBind.
                        _bindRow = row;
                        _bindEnterUp = false;
                        _modeFrame = Time.frameCount;
                    }
                    else if (t == typeof(bool)) e.BoxedValue = !(bool)e.BoxedValue;
                    else if (t == typeof(KeyCode) || t == typeof(KeyboardShortcut) || TextKey(e))
                    {
                        _editRow = row;
                        _capture = true;
                        _modeFrame = Time.frameCount;
                    }
                    else if (t == typeof(Color) || IsPick(row))
                    {
                        // The popup is anchored under the row's position among the showing rows.
                        var page = Current();
                        int at = _vis.IndexOf(row);
                        if (t == typeof(Color)) OpenPalette(row, page, at);
                        else OpenList(row, page, at);
                        _modeFrame = Time.frameCount;
                    }
                    else
                    {
                        // Anything else is typed, starting from its value;
                        // a float as it is shown, to three places.
                        _editRow = row;
                        _capture = false;
                        _modeFrame = Time.frameCount;
                        _edit = t == typeof(float) ? ((float)e.BoxedValue).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : e.GetSerializedValue();
                    }
                    break;
            }
        }

        // Runs the action and says its answer, or why it failed. If the
        // action took the page being shown away, the menu goes up to the
        // nearest page still linked from its parent.
        void Took(MenuRow row, string typed)
        {
            // Running an action disarms any pending confirm. Its returned text becomes the
            // message, and an exception's message is shown after "Did not work: ".
            _armed = null;
            try { Say(row.Take(typed)); }
            catch (Exception e) { Say(Lang.T("Did not work: ") + e.Message); }
            // Climbs while the page is no longer linked from its parent's rows, stopping at a
            // top-level page.
            while (_page != null && _page.Parent != null)
            {
                bool at = false;
                foreach (var r in _page.Parent.Rows) if (r.To == _page) at = true;
                if (at) break;
                _page = _page.Parent;
            }
        }

        // What a setting can be, in stepping order: declared options, then
        // the main colours, then an enum's values, then the list a
        // validator exposes (ranges are handled apart).
        static object[] Choices(MenuRow row)
        {
            var e = row.Entry;
            var t = e.SettingType;
            if (row.Options != null)
            {
                // A blank first unless the list is fixed, and the current
                // value is always among the choices.
                var vals = new List<object>();
                // A blank comes first unless the row is Fixed. Blanks and repeats from the option
                // list are skipped.
                if (!row.Fixed) vals.Add("");
                string[] asked = null;
                try { asked = row.Options(); } catch { }
                if (asked != null)
                    foreach (string c in asked)
                        if (!string.IsNullOrEmpty(c) && !vals.Contains(c)) vals.Add(c);
                object had = e.BoxedValue;
                // The current value is added at the end when it is not among the options.
                if (!vals.Contains(had)) vals.Add(had);
                return vals.ToArray();
            }
            if (t == typeof(Color))
            {
                var vals = new List<object>();
                foreach (var c in MainColors) vals.Add((Color)c);
                // A colour not among the main colours is put first, so stepping starts from it.
                if (!vals.Contains(e.BoxedValue)) vals.Insert(0, e.BoxedValue);
                return vals.ToArray();
            }
            if (t.IsEnum && t != typeof(KeyCode))
            {
                // Enum values in declaration order.
                var values = Enum.GetValues(t);
                object[] items = new object[values.Length];
                values.CopyTo(items, 0);
                return items;
            }
            // A validator's list is read by reflection, whatever its type.
            var av = e.Description != null ? e.Description.AcceptableValues : null;
            if (av == null) return null;
            var list = av.GetType().GetProperty("AcceptableValues");
            if (list == null) return null;
            var arr = list.GetValue(av, null) as Array;
            if (arr == null) return null;
            object[] result = new object[arr.Length];
            arr.CopyTo(result, 0);
            return result;
        }

        // Rounds a step to one, two or five times a power of ten.
        static float Nice(float raw)
        {
            // A step of zero or less becomes 0.01.
            if (raw <= 0f) return 0.01f;
            float pow = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(raw)));
            float n = raw / pow;
            // Examples: 0.034 has power 0.01 and 3.4 becomes 2, giving 0.02; 0.008 has power 0.001
            // and 8 becomes 10, giving 0.01.
            float base_ = n < 1.5f ? 1f : n < 3.5f ? 2f : n < 7.5f ? 5f : 10f;
            return base_ * pow;
        }

        // One step forward or back through a setting; big steps ten times
        // as far. Lists wrap around, numbers stop at their range.
        static bool Change(MenuRow row, int dir, bool big)
        {
            try
            {
                if (row.Kind == RowKind.Group)
                {
                    // A group's parts are all set on for a forward step and off for a back step.
                    foreach (var part in row.Parts) part.BoxedValue = dir > 0;
                    return true;
                }
                if (row.Kind != RowKind.Entry) return false;
                var e = row.Entry;
                var t = e.SettingType;
                // Right sets a boolean on and Left sets it off; they do not toggle.
                if (t == typeof(bool)) { e.BoxedValue = dir > 0; return true; }
                var vals = Choices(row);
                if (vals != null && vals.Length > 0)
                {
                    int i = Array.IndexOf(vals, e.BoxedValue);
                    // Stepping wraps, and a value not in the list counts as the first. Example:
                    // three choices at index 0, stepping back gives (0-1+3)%3 = 2.
                    e.BoxedValue = vals[((i < 0 ? 0 : i) + dir + vals.Length) % vals.Length];
                    return true;
                }
                // Other types cannot be stepped; false lets Left fall back to going back a page.
                if (t != typeof(float) && t != typeof(int)) return false;
                var av = e.Description != null ? e.Description.AcceptableValues : null;
                var pmin = av != null ? av.GetType().GetProperty("MinValue") : null;
                var pmax = av != null ? av.GetType().GetProperty("MaxValue") : null;
                bool bounded = pmin != null && pmax != null;
                if (t == typeof(int))
                {
                    // Wide ranges step by a round fraction of the range.
                    int v = (int)e.BoxedValue;
                    int mn = bounded ? (int)pmin.GetValue(av, null) : int.MinValue;
                    int mx = bounded ? (int)pmax.GetValue(av, null) : int.MaxValue;
                    // Ranges over 1000 step by a round three-hundredth of the range. Example:
                    // 0..10000 gives 33.3, rounded to 20. A big step is ten times as far.
                    int nudge = bounded && mx - mn > 1000 ? Mathf.Max(1, Mathf.RoundToInt(Nice((mx - mn) / 300f))) : 1;
                    e.BoxedValue = Mathf.Clamp(v + dir * nudge * (big ? BarCells : 1), mn, mx);
                }
                else
                {
                    float v = (float)e.BoxedValue;
                    float mn = bounded ? (float)pmin.GetValue(av, null) : float.MinValue;
                    float mx = bounded ? (float)pmax.GetValue(av, null) : float.MaxValue;
                    // Ranged numbers step by a rounded hundredth of the
                    // range, others by a rounded twentieth of the value.
                    float step = bounded ? Nice((mx - mn) / 100f) : Nice(Mathf.Max(Mathf.Abs(v), 0.2f) / 20f);
                    v = Mathf.Clamp(v + dir * step * (big ? 10 : 1), mn, mx);
                    // The result is kept to three decimals.
                    e.BoxedValue = Mathf.Round(v * 1000f) / 1000f;
                }
                return true;
            }
            catch { return false; }
        }

        // An open pick list or colour palette.
        sealed class Pop
        {
            /// <summary>
            /// The setting being picked and its value when the popup opened, restored on cancel.
            /// </summary>
            public MenuRow Row;
            public object Was;
            /// <summary>
            /// The choices and, for lists only, their shown names, index for index; the palette has
            /// no names.
            /// </summary>
            public object[] Values;
            public string[] Labels;
            public bool Palette;
            /// <summary>
            /// Index of the highlighted choice. Each move writes that choice into the setting.
            /// </summary>
            public int Cur;
            /// <summary>
            /// First list entry shown; PopDraw scrolls it to keep Cur visible.
            /// </summary>
            public int Top;
            /// <summary>
            /// Time of the last type-ahead character; a gap over a second restarts the prefix.
            /// </summary>
            public float TypedAt;
            /// <summary>
            /// Right edge and top edge from Anchor, taken from the row the popup belongs to.
            /// </summary>
            public float AnchorRight;
            public float AnchorY;
            /// <summary>
            /// Where the popup was last drawn; PopAt tests clicks against it.
            /// </summary>
            public Rect R;
            /// <summary>
            /// List entries shown at once, at most ListRows.
            /// </summary>
            public int Shown;
            /// <summary>
            /// One for lists, so every arrow moves one entry; PaletteCols for the palette.
            /// </summary>
            public int Cols = 1;
            /// <summary>
            /// Hex digits typed in the palette, or the type-ahead prefix in a list.
            /// </summary>
            public string Typed = "";
        }
    }
}
