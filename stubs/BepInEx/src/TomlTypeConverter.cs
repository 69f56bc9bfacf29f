// Stand-in for BepInEx 5's TomlTypeConverter and KeyboardShortcut: how config values are written as text (BepInEx is not available here).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static bool IsNumber(Type t) =>
            !t.IsEnum && Type.GetTypeCode(t) >= TypeCode.SByte && Type.GetTypeCode(t) <= TypeCode.Decimal;

        // Vectors and quaternions are written like Unity's JsonUtility does: {"x":1.0,"y":2.0}.
        private static string[] Fields(Type t) =>
            t == typeof(Vector2) ? new[] { "x", "y" } : t == typeof(Vector3) ? new[] { "x", "y", "z" }
            : t == typeof(Vector4) || t == typeof(Quaternion) ? new[] { "x", "y", "z", "w" } : null;

        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || IsNumber(type) || type == typeof(Color)
            || type == typeof(KeyboardShortcut) || Fields(type) != null;

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (IsNumber(valueType)) return ((IFormattable)value).ToString(null, Inv);
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType == typeof(Color))
            {
                var c = (Color)value;
                return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(f => ((int)Math.Round(Math.Clamp(f, 0f, 1f) * 255f)).ToString("X2")));
            }
            var fields = Fields(valueType) ?? throw new InvalidOperationException($"Cannot convert from type {valueType}");
            return "{" + string.Join(",", fields.Select(f => $"\"{f}\":" + ((float)valueType.GetField(f).GetValue(value)).ToString(Inv))) + "}";
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (IsNumber(valueType)) return Convert.ChangeType(value, valueType, Inv);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType == typeof(Color))
            {
                string hex = value.Trim().TrimStart('#');
                // Only 6 or 8 hex digits are read here; BepInEx parses with
                // ColorUtility.TryParseHtmlString, which also takes 3 or 4 digit forms and colour
                // names such as red.
                if (hex.Length != 6 && hex.Length != 8) throw new FormatException("Not a colour: " + value);
                float Part(int i) => i * 2 < hex.Length ? int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f : 1f;
                return new Color(Part(0), Part(1), Part(2), Part(3));
            }
            var fields = Fields(valueType) ?? throw new InvalidOperationException($"Cannot convert to type {valueType}");
            object result = Activator.CreateInstance(valueType);
            foreach (string f in fields)
            {
                var m = Regex.Match(value, "\"" + f + "\"\\s*:\\s*([-+0-9.eE]+)");
                if (m.Success) valueType.GetField(f).SetValue(result, float.Parse(m.Groups[1].Value, Inv));
            }
            return result;
        }

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // BepInEx also escapes \0, \a, \b, \v, \f and the single quote; here those characters
            // are written unchanged.
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            // A None main key silently drops all modifiers here, whereas BepInEx throws
            // ArgumentException when mainKey is None but modifiers are given.
            _allKeys = mainKey == KeyCode.None ? null : new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }

        public KeyCode MainKey => _allKeys == null ? KeyCode.None : _allKeys[0];
        public System.Collections.Generic.IEnumerable<KeyCode> Modifiers => (_allKeys ?? Array.Empty<KeyCode>()).Skip(1);

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();
        /// <summary>
        /// BepInEx also fails this check when any other key is held, so a shortcut of A does not
        /// fire during Ctrl + A; here extra held keys are ignored.
        /// </summary>
        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        public string Serialize() => _allKeys == null ? "None" : string.Join(" + ", _allKeys);

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Logger.Write(LogLevel.Error, "BepInEx", "Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString() => _allKeys == null ? "Not set" : string.Join(" + ", _allKeys);
        public bool Equals(KeyboardShortcut other) => Serialize() == other.Serialize();
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Serialize().GetHashCode();
    }
}
