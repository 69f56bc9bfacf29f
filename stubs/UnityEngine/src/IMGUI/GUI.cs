// Stand-in for UnityEngine's IMGUI: Event, GUI, GUIStyle, GUIContent, GUISkin, GUIUtility, Font and their enums
// (the engine is not available here). Nothing is rendered: each label, box and texture drawn during the Repaint
// event is recorded as a text line (screen rect, text, colour) for StandIn.Driver.ScreenText().
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Event
    {
        private Vector2 _mouse;
        /// <summary>The event being handled by OnGUI; null outside the GUI phase.</summary>
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public Vector2 delta { get; set; }
        /// <summary>In the space of the current GUI clip, as Unity gives it.</summary>
        public Vector2 mousePosition { get => _mouse - GUI.Offset; set => _mouse = value + GUI.Offset; }
        public void Use() { type = EventType.Used; }
    }

    public static class GUI
    {
        private static readonly List<KeyValuePair<Vector2, Rect>> Clips = new List<KeyValuePair<Vector2, Rect>>();
        private static List<string> _record;
        private static GUISkin _skin;
        private static readonly Regex Tags = new Regex(@"<(#[0-9a-f]{3,8}|/?(b|i|u|s|size|color|material|quad|alpha|font|sprite|mark|sup|sub|voffset|cspace|mspace|line-height|indent|align|link|nobr|noparse|pos|rotate|smallcaps|space|width|lowercase|uppercase|style|gradient|margin)(=[^<>]*)?( [^<>]*)?)>", RegexOptions.IgnoreCase);

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin => _skin != null ? _skin : (_skin = ScriptableObject.CreateInstance<GUISkin>());

        internal static Vector2 Offset => Clips.Count == 0 ? Vector2.zero : Clips[Clips.Count - 1].Key;
        private static Rect Visible => Clips.Count == 0 ? new Rect(0f, 0f, Screen.width, Screen.height) : Clips[Clips.Count - 1].Value;

        /// <summary>Start of one OnGUI pass: fresh GUI state, recording into record (null = not recorded).</summary>
        internal static void Begin(List<string> record) { _record = record; Clips.Clear(); color = Color.white; }

        /// <summary>The text as shown: rich-text tags removed when the style or text is rich.</summary>
        internal static string Plain(string text, bool rich) { return text == null ? "" : rich ? Tags.Replace(text, "") : text; }

        public static void Label(Rect position, string text) { Label(position, new GUIContent(text), skin.label); }
        public static void Label(Rect position, string text, GUIStyle style) { Label(position, new GUIContent(text), style); }
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Draw("label", position, Plain(content?.text, style.richText), Tint(style.normal.textColor, color));
        }
        public static void Box(Rect position, GUIContent content) { Draw("box", position, Plain(content?.text, skin.box.richText), color); }
        public static void DrawTexture(Rect position, Texture image) { Draw("texture", position, image != null ? image.name : "", color); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { DrawTextureWithTexCoords(position, image, texCoords, true); }
        /// <summary>
        /// texCoords and alphaBlend are ignored, and the call records the same line as DrawTexture.
        /// Unity draws only the texCoords part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { DrawTexture(position, image); }

        public static void BeginClip(Rect position)
        {
            Vector2 o = Offset + position.position;
            Rect v = Visible;
            float x = Mathf.Max(o.x, v.x), y = Mathf.Max(o.y, v.y);
            Clips.Add(new KeyValuePair<Vector2, Rect>(o, new Rect(x, y,
                Mathf.Max(0f, Mathf.Min(o.x + position.width, v.xMax) - x), Mathf.Max(0f, Mathf.Min(o.y + position.height, v.yMax) - y))));
        }
        public static void EndClip() { if (Clips.Count > 0) Clips.RemoveAt(Clips.Count - 1); }
        public static void BeginGroup(Rect position) { BeginClip(position); }
        public static void EndGroup() { EndClip(); }

        private static Color Tint(Color a, Color b) { return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a); }

        private static void Draw(string kind, Rect r, string text, Color c)
        {
            if (_record == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            Vector2 o = Offset;
            Rect v = Visible;
            float x = r.x + o.x, y = r.y + o.y;
            // A rect partly inside the clip is recorded at its full size, and one wholly outside
            // it is dropped. Unity instead draws just the part that lies inside the clip.
            if (v.width <= 0f || v.height <= 0f || x >= v.xMax || x + r.width <= v.x || y >= v.yMax || y + r.height <= v.y) return;
            _record.Add(string.Format(CultureInfo.InvariantCulture, "{0,-8} ({1:0.##},{2:0.##},{3:0.##},{4:0.##}) \"{5}\" #{6}",
                kind, x, y, r.width, r.height, text, ColorUtility.ToHtmlStringRGBA(c)));
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText; wordWrap = other.wordWrap;
            alignment = other.alignment; clipping = other.clipping; contentOffset = other.contentOffset;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public Vector2 contentOffset { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        /// <summary>A plain estimate: every character 0.6 of the font size wide, lines 1.2 of it high, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // Unity measures the font's glyphs, but this counts characters. For example, with
            // fontSize 0 and no font, "abc" gives ceil(3 × 13 × 0.6) = 24 wide and ceil(13 × 1.2)
            // = 16 high, before padding is added.
            int size = fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13;
            string[] lines = GUI.Plain(content?.text, richText).Split('\n');
            int widest = 0;
            foreach (string l in lines) widest = Mathf.Max(widest, l.Length);
            return new Vector2(Mathf.Ceil(widest * size * 0.6f) + padding.horizontal, lines.Length * Mathf.Ceil(size * 1.2f) + padding.vertical);
        }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, normal = new GUIStyleState { textColor = new Color(0.8f, 0.8f, 0.8f, 1f) } };
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard, kept in memory.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public sealed class Font : Object
    {
        /// <summary>
        /// This is a fixed list: GetOSInstalledFontNames returns these six names on every machine,
        /// whereas Unity asks the operating system. CreateDynamicFontFromOSFont matches names only
        /// against this list.
        /// </summary>
        private static readonly string[] Installed = { "Arial", "Consolas", "Courier New", "Segoe UI", "Tahoma", "Verdana" };
        private Font(string name) { this.name = name; }
        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; private set; }
        public static string[] GetOSInstalledFontNames() { return (string[])Installed.Clone(); }
        /// <summary>A font of the first installed name in fontnames (the first name when none is installed).</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            string pick = fontnames.Length > 0 ? fontnames[0] : "Arial";
            foreach (string n in fontnames) if (System.Array.IndexOf(Installed, n) >= 0) { pick = n; break; }
            return new Font(pick) { fontNames = fontnames, fontSize = size };
        }
    }
}
