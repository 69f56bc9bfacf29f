/*
 * Builds the settings menu as a list of MenuPage objects whose rows point at BepInEx config
 * entries of a fixed set of companion plugins, found by GUID, section and key without creating
 * anything. Build lays the pages out in a fixed order and adds each page only when its row count
 * passes a threshold. Every lookup that misses is recorded in Missing, and all misses are logged
 * together at the end. The last page lists every other loaded plugin's settings and merges in rows
 * produced by the ModMenu types, found by reflection. Those rows' values are copied into an
 * unsaved ConfigFile so the menu can edit them like ordinary entries. A SettingChanged handler
 * sends player edits back through stored setters, and the _syncing flag stops values the menu
 * reads in from being sent back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Monolith
{
    /// <summary>The whole menu, written out: each page and every row on it. Built from the mods' own</summary>
    /// <summary>settings, so it is always the current list and the current names.</summary>
    
    internal static class MenuLayout
    {
        /// <summary>
        /// GUIDs of the plugins that get hand-written pages; OtherMods skips these, and its own
        /// GUID, when it lists the remaining plugins.
        /// </summary>
        internal static readonly string[] Mods = new[]
        {
            "brarafen.straftat.ezcrosshair",  "brarafen.straftat.viewmodeltweaks", "brarafen.straftat.cameratweaks",
            "brarafen.straftat.galrobex", "brarafen.straftat.nogore",          "brarafen.straftat.combatsounds",
            "brarafen.straftat.truesens",     "brarafen.straftat.matchstats",
        };

        /// <summary>
        /// Short aliases for GUIDs in Mods, used as the first argument of every E lookup in Build.
        /// </summary>
        private const string Tweaks = "brarafen.straftat.galrobex";
        private const string View   = "brarafen.straftat.viewmodeltweaks";
        private const string Cam    = "brarafen.straftat.cameratweaks";
        private const string Cross  = "brarafen.straftat.ezcrosshair";
        private const string Sens   = "brarafen.straftat.truesens";
        private const string Sounds = "brarafen.straftat.combatsounds";
        private const string Gore   = "brarafen.straftat.nogore";
        private const string Match  = "brarafen.straftat.matchstats";

        /// <summary>
        /// Returns null when the GUID is not in Chainloader.PluginInfos or the plugin has no
        /// Instance, so every caller must handle a null file.
        /// </summary>
        internal static ConfigFile File(string mod)
        {
            PluginInfo pi;
            return Chainloader.PluginInfos.TryGetValue(mod, out pi) && pi.Instance != null ? pi.Instance.Config : null;
        }

        /// <summary>
        /// Uses ContainsKey and the indexer rather than Bind, so a missing setting is only reported
        /// as null and never added to the mod's file. Any exception is swallowed and also gives
        /// null.
        /// </summary>
        internal static ConfigEntryBase Find(string mod, string section, string key)
        {
            try
            {
                ConfigFile f = File(mod);
                if (f != null)
                {
                    ConfigDefinition d = new ConfigDefinition(section, key);
                    if (f.ContainsKey(d)) return f[d];
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Each miss is recorded as "Section / Key", for example "Crosshair / Scale". Missing is
        /// cleared at the start of Build, so the list covers one build.
        /// </summary>
        private static ConfigEntryBase E(string mod, string section, string key)
        {
            ConfigEntryBase e = Find(mod, section, key);
            if (e == null) Missing.Add(section + " / " + key);   // a name a mod no longer has
            return e;
        }

        /// <summary>Settings that still exist but do nothing, so they have no row.</summary>
        internal static IEnumerable<ConfigEntryBase> Inert()
        {
            // Goes through Find, not E, so this entry is never counted as missing; the sequence
            // yields null when the plugin or key is absent.
            yield return Find(View, "Viewmodel", "One Camera Hides Weapon Effects");
        }

        /// <summary>
        /// A null entry, or one that is not a bool, counts as not on. Off requires the entry to
        /// exist, so rows gated by Off(parent) stay hidden when the parent setting is missing,
        /// while !On(null) would show them.
        /// </summary>
        private static bool On(ConfigEntryBase e)  { return e != null && e.BoxedValue is bool && (bool)e.BoxedValue; }
        private static bool Off(ConfigEntryBase e) { return e != null && !On(e); }
        /// <summary>
        /// Compares the serialized text, so Is(pick, "None") works for both enum and string
        /// entries; a null entry gives false, which makes !Is(null, "None") true.
        /// </summary>
        private static bool Is(ConfigEntryBase e, string value) { return e != null && e.GetSerializedValue() == value; }

        /// <summary>A page for each other installed mod: its settings, and the rows it built with Mod Menu.</summary>
        private static MenuPage OtherMods()
        {
            // A null parent makes this a top-level page; each installed plugin becomes a child
            // page of it.
            MenuPage page = new MenuPage(null, "Other mods", "Settings of the other mods you have installed. Not part of MONOLITH. Works with mods made for Mod Menu by Pellwick.");

            // Mod Menu's own list of hidden settings and its descriptions; if it is not there or says nothing,
            // the settings still show.
            HashSet<ConfigEntryBase> hidden = null;
            Dictionary<string, string> desc = null;
            // Both lookups are by name through reflection. If the type is not loaded, or a
            // property holds another type, hidden and desc stay null and every setting shows with
            // no description override.
            try
            {
                Type cu = AccessTools.TypeByName("ModMenu.Api.ModMenuCustomisation");
                if (cu != null)
                {
                    PropertyInfo p = AccessTools.Property(cu, "HiddenConfigEntries");
                    PropertyInfo d = AccessTools.Property(cu, "Descriptions");
                    // GetValue(null) reads static properties.
                    if (p != null) hidden = p.GetValue(null) as HashSet<ConfigEntryBase>;
                    if (d != null) desc = d.GetValue(null) as Dictionary<string, string>;
                }
            }
            catch (Exception e)
            {
                if (BundlePlugin.Log != null) BundlePlugin.Log.LogWarning("Mods: Mod Menu's hidden settings not read: " + e.Message);
            }

            // The display title is kept paired with its plugin so that sorting by title keeps the
            // plugin attached; blurb holds each plugin's page description.
            List<KeyValuePair<string, PluginInfo>> installed = new List<KeyValuePair<string, PluginInfo>>();
            Dictionary<PluginInfo, string> blurb = new Dictionary<PluginInfo, string>();
            foreach (PluginInfo pi in Chainloader.PluginInfos.Values)
            {
                // The config file is reached through Instance, so a plugin without a live instance
                // or metadata cannot get a page.
                if (pi == null || pi.Instance == null || pi.Metadata == null) continue;
                string guid = pi.Metadata.GUID;
                if (guid == "brarafen.straftat.monolith" || Array.IndexOf(Mods, guid) >= 0) continue;   // MONOLITH, and the mods it replaces
                // Title comes from the manifest name when there is one, otherwise the metadata
                // name. The description comes from the manifest, then a non-empty text registered
                // in the ModMenu dictionary overrides it.
                string title = pi.Metadata.Name, said = null;   // the manifest's name and description, where there is one
                Manifest(pi, ref title, ref said);
                string written;
                if (desc != null && desc.TryGetValue(guid, out written) && written != null && written.Length > 0) said = written;
                blurb[pi] = said;
                installed.Add(new KeyValuePair<string, PluginInfo>(title, pi));
            }
            // Case-insensitive ordinal order, so "alpha", "Beta" and "gamma" sort in that sequence
            // regardless of case.
            installed.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));

            foreach (KeyValuePair<string, PluginInfo> kv in installed)
            {
                PluginInfo pi = kv.Value;
                // Created as a child of the "Other mods" page with the chosen title and
                // description.
                MenuPage mod = new MenuPage(page, kv.Key, blurb[pi]);

                // Every setting in the order the file keeps them, hidden ones left out, a header for each section.
                string last = null;
                ConfigFile file = pi.Instance.Config;
                if (file != null)
                {
                    foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> it in file)
                    {
                        ConfigEntryBase e = it.Value;
                        // Hidden entries are matched by reference against the ModMenu set.
                        if (e == null || (hidden != null && hidden.Contains(e))) continue;
                        if (e.Definition.Section != last) { last = e.Definition.Section; mod.Head(last, null); }
                        // KeyCode and KeyboardShortcut settings become key-capture rows that show
                        // "none" when empty.
                        if (e.SettingType == typeof(KeyCode) || e.SettingType == typeof(KeyboardShortcut))
                        {
                            mod.Key(e.Definition.Key, e, "none", null);
                            continue;
                        }
                        // Named returns a word list only for a string setting whose description
                        // quotes at least two choices, one of which is its current value.
                        string[] names = Named(e);   // a text setting a mod named to its few possible things
                        // Such a setting becomes a pick-from-list row over the quoted words
                        // instead of a free text row.
                        if (names != null) mod.Rows.Add(new MenuRow { Kind = RowKind.Entry, Label = e.Definition.Key, Entry = e, Options = () => names, Fixed = true });
                        else mod.Set(e.Definition.Key, e, null, null);
                    }
                }

                // The rows the mod built with Mod Menu: its buttons, texts and values, in the order it made them.
                if (file != null && file.Count > 0) Built(pi.Metadata.GUID, mod);

                // The note is worked out once per plugin and captured by the lambda: a translated
                // "no options" for an empty page, otherwise "v" plus the version, for example
                // "v1.2.0", or empty when there is no version.
                string note = mod.Rows.Count == 0 ? Lang.T("no options") : pi.Metadata.Version != null ? "v" + pi.Metadata.Version : "";
                page.Go(mod, () => note, null);
            }

            // Returns null when no plugin gave a page, so Build then adds no "Other mods" entry.
            return page.Rows.Count > 0 ? page : null;
        }

        /// <summary>Rows a mod built with Mod Menu, as Mod Menu's Pages.Run gives them, merged with the</summary>
        /// <summary>mod's setting rows at the places Mod Menu puts them.</summary>
        private static void Built(string guid, MenuPage mod)
        {
            // Any failure, whether a missing dictionary key, a bad cast or an exception from Run,
            // is caught and logged below.
            try
            {
                // The Run method is cached once found. If the type is missing the method returns
                // without caching, so later builds look it up again.
                if (_run == null)
                {
                    Type pages = AccessTools.TypeByName("ModMenu.Pages");
                    if (pages == null) return;
                    _run = AccessTools.Method(pages, "Run");
                }
                // Run receives the GUID and the number of setting rows already built and returns
                // one dictionary per row, told apart by "kind". A null or empty result leaves the
                // setting rows as they are.
                List<Dictionary<string, object>> made = _run.Invoke(null, new object[] { guid, mod.Rows.Count }) as List<Dictionary<string, object>>;
                if (made == null || made.Count == 0) return;

                // The setting rows are copied before the page is cleared, and the page is rebuilt
                // in Run's order. A "config" item places setting row number "index" from this
                // copy, so setting rows that Run never names are dropped from the page.
                List<MenuRow> fields = new List<MenuRow>(mod.Rows);
                mod.Rows.Clear();
                int n = 0;
                foreach (Dictionary<string, object> r in made)
                {
                    string kind = r["kind"] as string;
                    if (kind == "config")
                    {
                        mod.Rows.Add(fields[(int)r["index"]]);
                        continue;
                    }
                    // n counts every non-config item, including ones Row rejects, and names that
                    // row's mirror entry. Example: header, config, value gives the value the key
                    // "row 1".
                    MenuRow row = Row(guid, n++, kind, r);
                    if (row == null) continue;
                    // When the mod hid it, and its description when the player asks, and reading from it again.
                    Func<bool> shown = (Func<bool>)r["active"], was = row.If;
                    row.If = was == null ? shown : (() => shown() && was());
                    row.Hover = (Action)r["hover"];
                    row.Unhover = (Action)r["unhover"];
                    row.Says = (Func<string>)r["info"];
                    mod.Rows.Add(row);
                }
            }
            catch (Exception e)
            {
                // Exceptions from Run arrive wrapped by MethodInfo.Invoke, so the inner exception
                // carries the real message.
                if (BundlePlugin.Log != null) BundlePlugin.Log.LogWarning("Mods: the page " + guid + " made with Mod Menu could not be shown: " + (e.InnerException ?? e).Message);
            }
        }

        private static MenuRow Row(string guid, int n, string kind, Dictionary<string, object> r)
        {
            // A missing or non-string label becomes an empty string.
            string label = r["label"] as string ?? "";
            // A button's caption is read again while the menu is open.
            switch (kind)
            {
                case "header": return new MenuRow { Kind = RowKind.Header, Label = label };
                // Plain text is an action row with no action, showing the label as its info too.
                case "text":   return new MenuRow { Kind = RowKind.Action, Label = label, Info = label };
                case "button":
                    Action click = (Action)r["click"];
                    Func<string> word = (Func<string>)r["button"];
                    // Dyn reads the caption each time, so the button text can change while the
                    // menu is open. Take runs the click and returns null.
                    return new MenuRow { Kind = RowKind.Action, Label = label, Dyn = word, Take = s => { click(); return null; } };
                case "value":
                    return Value(guid, n, label, r);
            }
            // Unknown kinds give null, which Built skips.
            return null;
        }

        private static MenuRow Value(string guid, int n, string label, Dictionary<string, object> r)
        {
            // The dictionary supplies the value's type, a getter and a setter; min and max are
            // optional.
            Type type = (Type)r["type"];
            Func<object> get = (Func<object>)r["get"];
            Action<object> set = (Action<object>)r["set"];
            object lo, hi;
            // The non-short-circuit & runs both lookups, so lo and hi are always assigned; ranged
            // is true only when both keys are present.
            bool ranged = r.TryGetValue("min", out lo) & r.TryGetValue("max", out hi);

            Type shown = type;                                     // whole numbers are kept as int, other numbers as float
            // Integer types are edited as int and other numbers as float, for example long becomes
            // int and double becomes float. Non-numeric types keep their own type.
            if (IsNumber(type)) shown = type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte) ? typeof(int) : typeof(float);
            // A type BepInEx has no TOML converter for cannot be bound, so the row is dropped.
            if (!TomlTypeConverter.CanConvert(shown)) return null;   // BepInEx can keep nothing else

            if (_mirror == null)
            {   // never saved: it only keeps the values and raises the events
                // Created once, with no save on creation and no save on each set, so the file
                // under the cache path is never written by this code.
                _mirror = new ConfigFile(Path.Combine(Paths.CachePath, "MONOLITH.modmenu.cfg"), false) { SaveOnConfigSet = false };
                _mirror.SettingChanged += (s, a) =>
                {
                    // _syncing is set while the menu copies a value in from the mod, so that
                    // change is not sent back to it.
                    if (_syncing || a == null) return;
                    Action<object> write;             // only what a player changed sends anything back to the mod
                    // Only entries registered in Write have a setter, so other settings in the
                    // mirror file send nothing.
                    if (!Write.TryGetValue(a.ChangedSetting, out write)) return;
                    try { write(a.ChangedSetting.BoxedValue); }
                    catch (Exception e) { if (BundlePlugin.Log != null) BundlePlugin.Log.LogWarning("Mods: " + e.Message); }
                };
            }

            // If the getter throws or the value cannot be converted, the start value is the type's
            // zero (false, 0, first enum value), an empty string, or null.
            object value = To(Safe(get), shown) ?? (shown.IsValueType ? Activator.CreateInstance(shown) : (shown == typeof(string) ? (object)"" : null));
            // The "default" value becomes the entry's default, falling back to the current value.
            object start = To(r["default"], shown) ?? value;
            AcceptableValueBase range = null;
            // Only int and float get a range. Example: min 0 and max 10 on a long value build
            // AcceptableValueRange<int>(0, 10).
            if (ranged && (shown == typeof(int) || shown == typeof(float)))
                range = (AcceptableValueBase)Activator.CreateInstance(typeof(AcceptableValueRange<>).MakeGenericType(shown), To(lo, shown), To(hi, shown));

            // Searched for once: the generic Bind with three parameters taking a ConfigDefinition
            // first and a ConfigDescription last.
            if (_bind == null)   // the generic Bind overload taking (definition, default, description)
                foreach (MethodInfo m in typeof(ConfigFile).GetMethods())
                {
                    ParameterInfo[] a = m.GetParameters();
                    if (m.Name == "Bind" && m.IsGenericMethodDefinition && a.Length == 3 && a[0].ParameterType == typeof(ConfigDefinition) && a[2].ParameterType == typeof(ConfigDescription)) { _bind = m; break; }
                }
            // The section is the GUID and the key is "row n". On a later build Bind returns the
            // entry already made for that definition, so the default passed here only counts the
            // first time.
            ConfigEntryBase entry = (ConfigEntryBase)_bind.MakeGenericMethod(shown).Invoke(_mirror, new object[] { new ConfigDefinition(guid, "row " + n), start, new ConfigDescription("", range) });
            // The current value is set explicitly because a reused entry still holds an old value.
            // The flag stops the handler sending it back, and finally clears it even if the set
            // throws.
            _syncing = true; try { entry.BoxedValue = value; } finally { _syncing = false; }
            // Converts back from the edited type to the mod's own type, for example the int 3
            // becomes the long 3. Rebinding replaces any earlier setter for the same entry.
            Write[entry] = v => set(To(v, type));

            // The value can change outside the menu too. It is read again only while the row is on screen,
            // at most once a frame.
            int frame = -1;
            Func<bool> look = () =>
            {
                if (frame == Time.frameCount) return true;
                frame = Time.frameCount;
                object now = To(Safe(get), shown);
                // Boxed values are compared with Equals; a differing value is copied in under the
                // flag, and any error from the assignment is ignored.
                if (now != null && !now.Equals(entry.BoxedValue)) { _syncing = true; try { entry.BoxedValue = now; } catch { } finally { _syncing = false; } }
                return true;
            };
            // KeyCode and KeyboardShortcut values are flagged as key rows that show "none" when
            // empty.
            return new MenuRow { Kind = RowKind.Entry, Label = label, Entry = entry, If = look, Tip = "", Bind = shown == typeof(KeyCode) || shown == typeof(KeyboardShortcut), Empty = "none" };
        }

        /// <summary>
        /// A getter that throws reads as null, so callers fall back to their defaults.
        /// </summary>
        private static object Safe(Func<object> get) { try { return get(); } catch { return null; } }

        /// <summary>
        /// The eleven built-in numeric types; char is not counted as a number.
        /// </summary>
        private static bool IsNumber(Type t)
        {
            return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte) || t == typeof(float) || t == typeof(double) || t == typeof(decimal);
        }

        /// <summary>
        /// Null stays null and a value already of the type is returned unchanged. Enums go through
        /// Enum.ToObject and everything else through Convert.ChangeType with the invariant culture,
        /// so "1.5" parses with a dot. For example the double 2.7 becomes the int 3. A failed
        /// conversion returns null.
        /// </summary>
        private static object To(object v, Type t)
        {
            if (v == null) return null;
            if (t.IsInstanceOfType(v)) return v;
            try { return t.IsEnum ? Enum.ToObject(t, v) : Convert.ChangeType(v, t, CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        /// <summary>The manifest sits in the mod's folder directly under the plugins folder; its name</summary>
        /// <summary>(underscores read as spaces) and description replace the plugin's own.</summary>
        private static void Manifest(PluginInfo pi, ref string name, ref string desc)
        {
            try
            {
                // Climbs from the DLL until the parent folder is named "plugins". Example:
                // plugins/SomeMod/lib/x.dll stops at plugins/SomeMod. A DLL sitting directly in
                // plugins leaves at on the .dll path, and with no plugins folder up is null; both
                // return.
                string at = Path.GetFullPath(pi.Location);
                DirectoryInfo up = Directory.GetParent(at);
                while (up != null && !string.Equals(up.Name, "plugins", StringComparison.OrdinalIgnoreCase))
                { at = up.FullName; up = up.Parent; }
                if (up == null || at.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) return;
                string found = null;
                // Takes the first manifest.json found anywhere under that folder, subfolders
                // included.
                foreach (string f in Directory.GetFiles(at, "manifest.json", SearchOption.AllDirectories)) { found = f; break; }
                if (found == null) return;
                string json = System.IO.File.ReadAllText(found);
                string n = JsonText(json, "name"), d = JsonText(json, "description");
                // The name is replaced only when it is non-empty. Any non-null description
                // replaces the plugin's, even an empty one.
                if (!string.IsNullOrEmpty(n)) name = n.Replace('_', ' ');
                if (d != null) desc = d;
            }
            catch { }
        }

        /// <summary>The first string a JSON document gives a field, unescaped.</summary>
        private static string JsonText(string json, string key)
        {
            // Matches the quoted key, a colon, then a quoted string that may hold escaped
            // characters. The match is case-insensitive and finds the first hit anywhere, nested
            // objects included. A number or other non-string value gives null.
            System.Text.RegularExpressions.Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            // Regex.Unescape turns sequences such as \" and \n back into characters; if it throws,
            // the raw captured text is returned.
            try { return Regex.Unescape(m.Groups[1].Value); } catch { return m.Groups[1].Value; }
        }

        /// <summary>The few things a text setting can go to, read off the quoted words in the setting's</summary>
        /// <summary>description, when there are at least two and its current value is one of them.</summary>
        private static string[] Named(ConfigEntryBase e)
        {
            // Only plain string settings without a list of acceptable values are considered.
            if (e.SettingType != typeof(string) || e.Description == null || e.Description.AcceptableValues != null) return null;
            List<string> found = new List<string>();
            string said = e.Description.Description ?? "";
            // Collects 1 to 40 characters inside single or double quotes on one line. Repeats are
            // dropped and first-seen order is kept.
            foreach (System.Text.RegularExpressions.Match m in Regex.Matches(said, @"'([^'\r\n]{1,40})'|""([^""\r\n]{1,40})"""))
            {
                string word = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                if (word.Length > 0 && !found.Contains(word)) found.Add(word);
            }
            // Example: a description of "Use 'left' or 'right'" gives ["left", "right"] when the
            // value is "left", but null when it is "center". A null value never matches.
            return found.Count >= 2 && found.Contains((string)e.BoxedValue) ? found.ToArray() : null;
        }

        /// <summary>
        /// Reflection results cached for the life of the process.
        /// </summary>
        private static MethodInfo _run, _bind;
        /// <summary>
        /// The shared mirror file holding one entry per value row produced by Run.
        /// </summary>
        private static ConfigFile _mirror;
        /// <summary>
        /// True while code here writes into a mirror entry, so the SettingChanged handler ignores
        /// that change.
        /// </summary>
        private static bool _syncing;
        /// <summary>
        /// Maps each mirror entry to the setter that passes a player's change to the mod.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, Action<object>> Write = new Dictionary<ConfigEntryBase, Action<object>>();
        /// <summary>
        /// "Section / Key" names that Build asked for but could not find.
        /// </summary>
        private static readonly List<string> Missing = new List<string>();

        internal static List<MenuPage> Build()
        {
            // Cleared so the final log line reports only this build.
            Missing.Clear();
            List<MenuPage> pages = new List<MenuPage>();
            { MenuPage pg = new MenuPage(null, "Crosshair", "Style, color, size.");
            // Each page sits in its own block so names like pg and sel can be reused per page.
            ConfigEntryBase on = E(Cross, "Crosshair", "Enabled"), hit = E(Cross, "Crosshair", "Hit Color");
            // Detail rows show only while the custom crosshair is on; the hit color value also
            // needs the hit color switch.
            Func<bool> sel = () => On(on);
            pg.Set("Custom crosshair", on, null, "Off: the game crosshair.")
                .Set("Style", E(Cross, "Crosshair", "Crosshair"), sel, "Every PNG in plugins/MONOLITH/Crosshairs. Add your own there and restart the game.")
                .Set("Color", E(Cross, "Crosshair", "Color"), sel, "White keeps the picture's own colors.")
                .Set("Size", E(Cross, "Crosshair", "Scale"), sel, "1 is the picture's own size at 1080p.")
                .Set("Show when scoped", E(Cross, "Crosshair", "Show While Scoped"), sel, "")
                .Set("Hit color", hit, sel, "The crosshair changes color for a moment on a hit.")
                .Set("  color", E(Cross, "Crosshair", "Hit Color Value"), () => On(on) && On(hit), "");
            // The preview is attached only when the enable setting exists.
            if (on != null) { pg.Draw = r => BundleMenu.I.CrosshairPreview(r); pg.SideCols = 24; pg.SideRows = 9; pg.SideTitle = "preview"; }
            if (pg.Rows.Count > 0) pages.Add(pg); }

            { MenuPage pg = new MenuPage(null, "Viewmodel", "Where your weapon sits, how much it moves. Weapon camera based on Minimal Viewmodels Reborn by Pellwick.");
            ConfigEntryBase gone = E(View, "Viewmodel", "Invisible Viewmodel");
            // Every placement row hides while the whole viewmodel is hidden.
            Func<bool> sel = () => !On(gone);
            pg.Set("FOV", E(View, "Viewmodel", "Viewmodel FOV"), sel, "")
                .Set("Left / right", E(View, "Viewmodel", "Viewmodel X Offset"), sel, "")
                .Set("Down / up",    E(View, "Viewmodel", "Viewmodel Y Offset"), sel, "")
                .Set("Back / forward", E(View, "Viewmodel", "Viewmodel Z Offset"), sel, "")
                .Set("Left-handed", E(View, "Viewmodel", "Mirror Viewmodel"), sel, "")
                .Set("Sway", E(View, "Viewmodel", "Viewmodel Sway Scale"), sel, "Sway when you turn, jump and land. 0 is none.")
                .Set("Bob", E(View, "Viewmodel", "Viewmodel Bob Scale"), sel, "Bob when you walk and stand. 0 is none.")
                .Set("No viewmodel climb", E(Tweaks, "Viewmodel", "No Viewmodel Climb"), sel, "No upward drift of the gun while you spray.")
                .Set("Hide arms", E(View, "Viewmodel", "Invisible Arms"), sel, "")
                .Set("Hide viewmodel", gone, null, "Hides your weapon and arms.");

            // Sub-page with one child page per weapon slot.
            MenuPage per = new MenuPage(pg, "Per weapon", "A weapon listed here uses its own FOV and position.");
            List<ConfigEntryBase> picks = new List<ConfigEntryBase>();
            ConfigFile cf = File(View);
            // Reads sections "Weapon 1" to "Weapon 32", key "Weapon", stopping at the first gap,
            // through the file directly, so absent slots are not counted as missing.
            for (int i = 1; i <= 32 && cf != null; i++)
            {
                ConfigDefinition d = new ConfigDefinition("Weapon " + i, "Weapon");
                if (!cf.ContainsKey(d)) break;
                picks.Add(cf[d]);
            }
            for (int i = 0; i < picks.Count; i++)
            {
                // Copied per iteration so each closure keeps its own slot index and entry.
                int me = i; string title = "Weapon " + (i + 1);
                ConfigEntryBase pick = picks[i];
                Func<bool> some = () => !Is(pick, "None");
                MenuPage w = new MenuPage(per, title, null);
                w.Set("Weapon", pick, null, "None leaves this slot empty.")
                 .Set("FOV", E(View, title, "Viewmodel FOV"), some, "")
                 .Set("Left / right", E(View, title, "Viewmodel X Offset"), some, "")
                 .Set("Down / up",    E(View, title, "Viewmodel Y Offset"), some, "")
                 .Set("Back / forward", E(View, title, "Viewmodel Z Offset"), some, "")
                 .Set("Hide arms", E(View, title, "Invisible Arms"), some, "");
                // A filled slot always shows; an empty one shows only when every earlier slot is
                // filled, so one empty slot is offered at a time. Example: A, None, None shows
                // slots 1 and 2.
                per.Go(w, () => Is(pick, "None") ? "add a weapon" : pick.GetSerializedValue(), () => { if (!Is(pick, "None")) return true; for (int p = 0; p < me; p++) if (Is(picks[p], "None")) return false; return true; });   // no gap: none open past an empty slot
            }
            // The link shows "none" when every slot is empty, otherwise a count through
            // Lang.Count, and hides along with the other placement rows.
            pg.Go(per, () => { int used = 0; foreach (ConfigEntryBase p in picks) if (!Is(p, "None")) used++; return used == 0 ? "none" : Lang.Count(used, " weapon", " weapons", "weapons: "); }, sel);
            if (pg.Rows.Count > 0) pages.Add(pg); }

            { MenuPage pg = new MenuPage(null, "Camera", "Tilt, shake, sprint FOV, recoil.");
            pg.Set("No tilt", E(Cam, "Camera", "NoTilt"), null, "No roll when you strafe, slide or turn.")
                .Set("Better recoil", E(Cam, "Camera", "BetterRecoil"), null, "With the AR, AK and Warden, recoil moves your aim instead of shaking the camera.")
                .Set("No landing shake", E(Cam, "Camera", "NoFallShake"), null, "")
                .Set("No jump shake", E(Cam, "Camera", "NoJumpShake"), null, "Slide jumps, wall jumps and ceiling hits.")
                .Set("No vault shake", E(Cam, "Camera", "NoVaultShake"), null, "")
                .Set("No sprint FOV", E(Cam, "Camera", "NoSpeedFov"), null, "Your FOV stays the same when you sprint and slide. Off: it widens like in the game.");
            if (pg.Rows.Count > 0) pages.Add(pg); }

            { MenuPage pg = new MenuPage(null, "HUD", "Hitmarkers, prompts, counters.");
            MenuPage mark = new MenuPage(pg, "Hitmarkers", "Shape, size, animation, colors.");
            ConfigEntryBase noHm = E(Tweaks, "HUD", "Hide Hitmarkers"), still = E(Tweaks, "HUD", "Static Hitmarkers");
            // Every styling row hides while hitmarkers are hidden.
            Func<bool> shown = () => !On(noHm);
            mark.Set("Hide hitmarkers", noHm, null, "")
                .Set("Line ends", E(Tweaks, "HUD", "Hitmarker Shape"), shown, "")
                .Set("Length", E(Tweaks, "HUD", "Hitmarker Length"), shown, "")
                .Set("Thickness", E(Tweaks, "HUD", "Hitmarker Width"), shown, "")
                .Set("Gap", E(Tweaks, "HUD", "Hitmarker Gap"), shown, "")
                .Set("Static hitmarkers", still, shown, "They fade out without popping.")
                .Set("Animation size", E(Tweaks, "HUD", "Hitmarker Animation"), () => shown() && !On(still), "How far they pop.")
                .Set("Same headshot animation", E(Tweaks, "HUD", "Same Headshot Animation"), () => shown() && !On(still), "Headshots pop like bodyshots.")
                .Set("Bodyshot color", E(Tweaks, "HUD", "Hitmarker Bodyshot Color"), shown, "")
                .Set("Headshot color", E(Tweaks, "HUD", "Hitmarker Headshot Color"), shown, "")
                .Set("Shotgun color", E(Tweaks, "HUD", "Hitmarker Shotgun Color"), shown, "The black bodyshot hitmarker of the shotgun and a few other guns.");
            if (noHm != null) { mark.Draw = r => BundleMenu.I.HitmarkerPreview(r); mark.SideCols = 20; mark.SideRows = 12; mark.SideTitle = "preview"; }

            MenuPage hud = new MenuPage(pg, "Prompts", "The texts on weapons, doors and buttons.");
            ConfigEntryBase noPick = E(Tweaks, "Interaction", "Hide Pickup Prompts"), noUse = E(Tweaks, "Interaction", "Hide Interaction Prompts");
            // Prompt styling stays visible while either kind of prompt still shows; hiding both
            // hides these rows.
            Func<bool> asked = () => !On(noPick) || !On(noUse);
            hud.All("Hide prompts", "On weapons, doors and buttons.", null, noPick, noUse)
               .Set("Hide the key in a prompt", E(Tweaks, "Interaction", "Hide Key Prompt"), asked, "Hides the [F] after a prompt.")
               .Set("Color", E(Tweaks, "Interaction", "Prompt Color"), asked, "")
               .Set("Size", E(Tweaks, "Interaction", "Prompt Scale"), asked, "")
               .Set("Left / right", E(Tweaks, "Interaction", "Prompt X Offset"), asked, "")
               .Set("Down / up", E(Tweaks, "Interaction", "Prompt Y Offset"), asked, "")
               .Set("Weapon highlight color", E(Tweaks, "Interaction", "Weapon Highlight Color"), null, "The outline of the weapon you look at.");

            // The sub-page links read "hidden" or "static" as status, or nothing.
            pg.Go(mark, () => On(noHm) ? "hidden" : On(still) ? "static" : "", null)
              .Go(hud, () => On(noPick) && On(noUse) ? "hidden" : "", null)
              .Set("Match stats", E(Match, "Match Stats", "Enabled"), null, "Kills, deaths and damage of each round on the round-end screen, the match so far over each name on the Tab screen, and a full board after the match.")
              .Set("Hide FPS", E(Tweaks, "HUD", "Hide FPS"), null, "")
              .Set("Hide ping", E(Tweaks, "HUD", "Hide Ping"), null, "")
              .Set("Slide cooldown timer", E(Tweaks, "HUD", "Slide Cooldown Timer"), null, "Shows the time until you can slide again under the crosshair, as text or a bar.")
              .Set("Minimal HUD color", E(Tweaks, "HUD", "Minimal HUD Color"), null, "Color of the minimal HUD, speedometer and slide cooldown timer.");
            if (pg.Rows.Count > 0) pages.Add(pg); }

            { MenuPage pg = new MenuPage(null, "Effects", "Tracers, casings, bodies, blood, vignette.");
            ConfigEntryBase mine = E(Tweaks, "Bullet Trails", "Hide My Trails"), others = E(Tweaks, "Bullet Trails", "Hide Other Players Trails");
            Func<bool> seen = () => !On(mine) || !On(others);
            // Their detail rows use Off, so they show only when the parent switch exists and is
            // off.
            ConfigEntryBase bodies = E(Gore, "Bodies", "Hide Bodies"), blood = E(Gore, "Blood", "No Blood");
            pg.Head("Tracers", null)
              .Set("Hide my tracers", mine, null, "")
              .Set("Hide other players tracers", others, null, "")
              .Set("Color", E(Tweaks, "Bullet Trails", "Trail Color"), seen, "White keeps each gun's own color.")
              .Set("Width", E(Tweaks, "Bullet Trails", "Trail Width"), seen, "")
              .Set("Opacity", E(Tweaks, "Bullet Trails", "Trail Opacity"), seen, "Lower is fainter.")
              .Head("Weapon", null)
              .Set("No bullet casings", E(Tweaks, "Viewmodel", "No Bullet Casings"), null, "No casings from any gun, yours or other players. No casing sound.")
              .Head("Bodies and blood", null)
              .Set("Hide bodies", bodies, null, "Hides ragdolls, gibs and shot-off hats. Turn it off to pick which.")
              .Set("  Hide ragdolls", E(Gore, "Bodies", "Hide Ragdolls"), () => Off(bodies), "")
              .Set("  Hide dropped hats", E(Gore, "Bodies", "Hide Dropped Hats"), () => Off(bodies), "Hats that were shot off.")
              .Set("No blood", blood, null, "Turn it off to pick which.")
              .Set("  No hit blood", E(Gore, "Blood", "No Hit Blood"), () => Off(blood), "")
              .Set("  No death blood", E(Gore, "Blood", "No Death Blood"), () => Off(blood), "")
              .Set("  No blood decals", E(Gore, "Blood", "No Blood Stains"), () => Off(blood), "")
              .Head("Screen", null)
              .Set("No near miss vignette", E(Tweaks, "HUD", "Hide Near Miss Vignette"), null, "The dark edge when a shot passes close.");
            // Only added when more rows than its four headers went in.
            if (pg.Rows.Count > 3) pages.Add(pg); }

            // Players: how other people appear on your screen, and lobby options
            { MenuPage pg = new MenuPage(null, "Players", "How other players look on your screen, from the next round. Lobby options.");
            // These rows use entries held by the Players class rather than E lookups, so they are
            // never counted as missing.
            pg.Head("Enemies", null)
              .Pick("Suit", Players.EnemyOutfit, Players.Outfits, "their own", "")
              .Pick("Hat", Players.EnemyHat, Players.Hats, "their own", "")
              .Set("Outline color", Players.EnemyOutline, null, "The same setting as in the game. Only in lobbies with enemy outlines on.")
              .Head("Teammates", null)
              .Pick("Suit", Players.TeamOutfit, Players.Outfits, "their own", "")
              .Pick("Hat", Players.TeamHat, Players.Hats, "their own", "")
              .Set("Outline color", Players.TeamOutline, null, "The same setting as in the game.")
              .Head("Lobby", null)
              .Set("Enemy outlines when I host", Players.HostOutlines, null, "The game's lobby option, kept between launches. In other lobbies the host decides.")
              .Set("Friendly fire when I host", Players.HostFriendlyFire, null, "The game's lobby option, kept between launches. In other lobbies the host decides.")
              .Set("Join message", E(Tweaks, "Menus", "Join Message"), null, "The line everyone sees when you join a lobby. {name} is your name. Color, bold, italic, underline and strikethrough tags work. Up to 120 letters, tags not counted. Leave it empty for the game's line.");
            if (pg.Rows.Count > 2) { pg.Draw = r => BundleMenu.I.PlayersPreview(r); pg.SideCols = 24; pg.SideRows = 14; pg.SideTitle = "preview"; pages.Add(pg); } }

            { MenuPage pg = new MenuPage(null, "Audio", "Hitsounds, killsounds, gun volume.");
            // Pairs of config key and row label, read two at a time.
            string[] raw = { "Hit Sound", "Hitsound", "Head Hit Sound", "Headshot hitsound", "Kill Sound", "Killsound", "Melee Kill Sound", "Melee killsound" };
            for (int i = 0; i < raw.Length; i += 2)
            {
                string ev = raw[i]; ConfigEntryBase pick = E(Sounds, "Sounds", ev);
                // The folder name drops the spaces and adds "s", so "Hit Sound" becomes
                // "HitSounds".
                pg.Set(raw[i + 1], pick, null, "You hear each one as you go through the list. Add your own sound files to plugins/MONOLITH/" + ev.Replace(" ", "") + "s.")
                  .Set("  volume", E(Sounds, "Sounds", ev + " Volume"), () => !Is(pick, "None"), "");
            }
            pg.Set("Gun sound volume", E(Sounds, "Guns", "Gun Sound Volume"), null, "Shots, reloads, clicks, casings.");
            if (pg.Rows.Count > 0) pages.Add(pg); }

            // Controls: sensitivity in cm/360 from the DPI and the turn distance, then extra keys and taunts
            { MenuPage pg = new MenuPage(null, "Controls", "Sensitivity in cm/360, extra keys, taunts.");
            ConfigEntryBase on = E(Sens, "Sensitivity", "Enabled");
            // The DPI, distance and multiplier rows show only while the cm/360 mode is on.
            Func<bool> load = () => On(on);
            pg.Head("Mouse", null)
              .Set("Sensitivity in cm/360", on, null, "Turn it off to use the game's sensitivity.")
              .Set("Mouse DPI", E(Sens, "Sensitivity", "Mouse DPI"), load, "The DPI of your mouse.")
              .Set("cm/360", E(Sens, "Sensitivity", "cm/360"), load, "How far you move the mouse for one full turn.")
              .Set("ADS multiplier", E(Sens, "Sensitivity", "ADS Multiplier"), load, "1 feels the same as hip fire.")
              .Set("Scoped multiplier", E(Sens, "Sensitivity", "Scoped Multiplier"), load, "1 feels the same as hip fire.");
            pg.Head("Keys", null)
              .Key("Second jump key", Keys.Jump1, "not set", "Works next to your own jump key. Press Enter, then a key, mouse button or scroll.")
              .Key("Third jump key", Keys.Jump2, "not set", "Put scroll up on one and scroll down on the other to jump with the whole wheel. Press Enter, then a key, mouse button or scroll.")
              .Key("Swap weapons", Keys.Swap, "scroll wheel", "Same as Swap in the game's settings. Press Enter, then a key or mouse button, or scroll to use the wheel.");
            // The swap key row is refreshed through Keys.SyncSwap, replacing whatever visibility
            // check the row had; it is applied only when the last row really is the swap key.
            if (pg.Rows.Count > 0 && pg.Rows[pg.Rows.Count - 1].Entry == Keys.Swap) pg.Rows[pg.Rows.Count - 1].If = Keys.SyncSwap;   // the game changes it from outside

            MenuPage taunts = new MenuPage(pg, "Taunts", "Move a taunt to another key, or switch it off.");
            for (int i = 0; i < Keys.Taunt.Length; i++)
                taunts.Key("Taunt " + (i + 1), Keys.Taunt[i], "key " + ((i + 1) % 10), "Press Enter, then its new key. Press Enter twice for no key.");
            // Counts taunts with a non-empty key override; null entries are skipped.
            pg.Go(taunts, () => { int n = 0; foreach (ConfigEntry<string> k in Keys.Taunt) if (k != null && k.Value.Length > 0) n++; return n == 0 ? "number keys" : Lang.Count(n, " changed", " changed", "changed: "); }, null);

            if (pg.Rows.Count > 2) pages.Add(pg); }

            { MenuPage pg = new MenuPage(null, "Performance", "More FPS, steadier frames.");
            pg.Set("Reduce VFX+", E(Tweaks, "World", "Reduce VFX+"), null, "No shadows, rain, light rays or screen effects. Fewer lights and particles. No sparks, debris or smoke from explosions. No glass shards or broken off pieces.")
              .Set("No post-processing", E(Tweaks, "World", "No Post-Processing"), null, "Turns off color grading and screen effects. Menus lose their blur and the brightness slider stops working.")
              .Set("Lower textures", E(Tweaks, "World", "Lower Textures"), null, "Like picmip. 0 is full quality, 3 is the lowest.")
              .Set("Ultimate tweaks", E(Tweaks, "World", "Ultimate Tweaks"), null, "Fixes slow game code, uses fewer worker threads, removes the voice key freeze and compiles code at start.")
              .Set("Performance viewmodel", E(View, "Viewmodel", "One Camera"), null, "One camera draws everything, your weapon included. Slightly more FPS. Not used while you hold a melee weapon.")
              .Set("FPS cap", FrameCap.On, null, "Replaces the game's FPS cap, which can be up to 1 ms off per frame. This one keeps every frame the same length. Not in the main menu.")
              .Set("  Max FPS", FrameCap.Fps, () => On(FrameCap.On), "Set it a bit below what your PC holds on busy maps.");
            // Needs more than three rows before the page is added.
            if (pg.Rows.Count > 3) pages.Add(pg); }

            // An error while building the profiles page is logged and the menu carries on without
            // it.
            try { pages.Add(Profiles.Page()); } catch (Exception e) { if (BundlePlugin.Log != null) BundlePlugin.Log.LogWarning("Profiles: " + e.Message); }

            { MenuPage pg = new MenuPage(null, "General", "Language, the menu key, menu animations, playlists.");
            pg.Set("Language / Язык", Lang.Pick, null, "")
              .Set("Open this menu", BundleMenu.Key, null, "Press Enter, then the key.")
              .Set("Fewer UI animations", E(Tweaks, "Menus", "Reduce UI Animations"), null, "No animations in menus and on the HUD.")
              .Set("Hide default playlists", E(Tweaks, "Menus", "Hide Default Playlists"), null, "Only your own playlists show when you host.");
            // Dyn returns a fixed text, so this row only displays.
            pg.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Version", Dyn = () => "1.1.9", Info = "The MONOLITH version you have. When a newer one is out, the main menu says so." });
            // Credit rows: display-only action rows with their info text.
            pg.Head("Credits", null);
            pg.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Menu", Dyn = () => "Vorlanth", Info = "Menu inspired by the STRAFTAT theme for Far Manager by Vorlanth." });
            pg.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Slide timer", Dyn = () => "Trexabel", Info = "Slide cooldown timer based on MovementPro by Trexabel." });
            pg.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Tilt and shake switches", Dyn = () => "Mobrinal", Info = "Camera tilt and shake switches build on NoCameraRoll by Mobrinal." });
            pg.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Weapon camera", Dyn = () => "Pellwick", Info = "Weapon camera based on Minimal Viewmodels Reborn by Pellwick." });
            pg.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Mod Menu support", Dyn = () => "Pellwick", Info = "Works with mods made for Mod Menu by Pellwick." });
            if (pg.Rows.Count > 0) pages.Add(pg); }

            // The other-plugins page goes last and is marked Outside; any failure is logged and
            // leaves it out.
            try { MenuPage other = OtherMods(); if (other != null) { other.Outside = true; pages.Add(other); } }
            catch (Exception e) { if (BundlePlugin.Log != null) BundlePlugin.Log.LogWarning("Other mods: " + e.Message); }

            // One line lists every miss, for example "Crosshair / Scale; HUD / Hide FPS".
            if (Missing.Count > 0 && BundlePlugin.Log != null)
                BundlePlugin.Log.LogInfo("Menu: " + Missing.Count + " settings it has a row for were not found (a mod not loaded or renamed): " + string.Join("; ", Missing.ToArray()));
            return pages;
        }
    }
}
