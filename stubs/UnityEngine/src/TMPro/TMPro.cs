// Stand-in for TextMeshPro (TMP_Text, TextMeshProUGUI, TMP_InputField, TMP_FontAsset, ...) (the package is not
// available here): values are kept, nothing is drawn; text size and bounds are plain estimates from the text
// length and font size; shown texts are listed by StandIn.Driver.ScreenText().
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }

    /// <summary>A horizontal flag (low byte) joined with a vertical one (Top 256, Middle 512, Bottom 1024, Baseline 2048, Midline 4096, Capline 8192).</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535,
    }

    public class TMP_FontAsset : ScriptableObject
    {
        private static TMP_FontAsset _default;
        internal static TMP_FontAsset Default
        {
            get
            {
                if (_default != null) return _default;
                _default = CreateInstance<TMP_FontAsset>();
                _default.name = "LiberationSans SDF";
                _default.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
                return _default;
            }
        }
        public Material material { get; set; }
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        /// <summary>The stand-in fonts cover Latin, Greek, Cyrillic (U+0020..U+052F) and general punctuation (U+2000..U+206F).</summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            return character >= ' ' && character <= '\u052F' || character >= '\u2000' && character <= '\u206F';
        }
    }

    public static class ShaderUtilities
    {
        public static readonly string Keyword_Underlay = "UNDERLAY_ON";
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_GlowColor = Shader.PropertyToID("_GlowColor");
        public static readonly int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static readonly int ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
        public static readonly int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static readonly int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private TMP_FontAsset _font;
        private Material _shared;
        public string text { get; set; } = "";
        public TMP_FontAsset font { get => _font != null ? _font : TMP_FontAsset.Default; set => _font = value; }
        /// <summary>The set material, else the font's.</summary>
        public Material fontSharedMaterial { get => _shared != null ? _shared : font.material; set => _shared = value; }
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        /// <summary>
        /// Autosizing is only stored: the estimates below always use fontSize, while TMP fits the
        /// size between fontSizeMin and fontSizeMax when it is on.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)alignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)alignment & ~0xFF) | (int)value);
        }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public float preferredWidth => GetPreferredValues(text).x;
        /// <summary>Width: 0.5 of the font size per shown character of the longest line; height: 1.2 of it per line.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            // Only newline characters break lines here; word wrapping, the rect width and
            // fontStyle do not change the estimate, though they change TMP's layout.
            string[] lines = GUI.Plain(text, richText).Split('\n');
            int widest = 0;
            foreach (string l in lines) widest = Math.Max(widest, l.Length);
            return widest == 0 ? Vector2.zero : new Vector2(widest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }

        /// <summary>The estimated text block placed in the RectTransform's rect by the alignment (local space).</summary>
        public Bounds textBounds
        {
            get
            {
                Vector2 size = GetPreferredValues(text);
                if (size == Vector2.zero) return new Bounds(Vector3.zero, Vector3.zero);
                Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
                int h = (int)alignment & 0xFF, v = (int)alignment & 0xFF00;
                float x = (h & 2) != 0 ? r.center.x : (h & 4) != 0 ? r.xMax - size.x / 2f : r.xMin + size.x / 2f;
                float y = v == 256 ? r.yMax - size.y / 2f : v == 1024 || v == 2048 ? r.yMin + size.y / 2f : r.center.y;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
        public Bounds bounds => textBounds;

        /// <summary>Nothing is meshed here: the sizes above are worked out when asked.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public void UpdateMeshPadding() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_SubMeshUI : MaskableGraphic
    {
        public Material sharedMaterial { get; set; }
    }

    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";
        public float caretBlinkRate { get; set; } = 0.85f;
        /// <summary>Whether the field is the EventSystem's selected object.</summary>
        public bool isFocused => UnityEngine.EventSystems.EventSystem.current != null && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == gameObject;
    }

    public class TMP_Dropdown : Selectable
    {
        public float alphaFadeSpeed { get; set; } = 0.15f;
    }
}
