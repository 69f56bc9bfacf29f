/*
 * Builds the list of settings pages for the in-game menu. Each row is bound to a config entry that
 * is looked up by plugin GUID, section and key in the bundled mods' config files, and an entry
 * that is not found is logged and gets no row. A row that depends on another switch gets a
 * function that returns the reason it is out of reach, or null when it can be used. A page is
 * added only when enough of its rows were built. A page per other loaded mod is appended unless
 * the separate menu plugin shows them, and that plugin's own generated rows are pulled in by
 * reflection, with value rows mirrored into one unsaved config file that writes changes back to
 * each mod.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Monolith
{
    // The menu's pages, built from the settings of the bundled mods and of the other loaded mods.
    internal static class MenuLayout
    {
        /// <summary>
        /// GUIDs of the bundled plugins. OtherMods skips each of them, and the bundle's own GUID,
        /// so none of them gets a page under Other mods.
        /// </summary>
        internal static readonly string[] Mods = {
            "brarafen.straftat.ezcrosshair", "brarafen.straftat.viewmodeltweaks",
            "brarafen.straftat.cameratweaks", "brarafen.straftat.galrobex",
            "brarafen.straftat.nogore", "brarafen.straftat.combatsounds",
            "brarafen.straftat.truesens", "brarafen.straftat.matchstats",
        };
        /// <summary>
        /// Holds "section / key" for each lookup through E that found nothing. Build clears it
        /// first and logs it last, so one log line covers exactly one build.
        /// </summary>
        static readonly List<string> Missing = new List<string>();

        /// <summary>
        /// Plugin GUIDs passed to E, File and Find. Each also appears in Mods.
        /// </summary>
        const string Tweaks = "brarafen.straftat.galrobex";
        const string View = "brarafen.straftat.viewmodeltweaks";
        const string Cam = "brarafen.straftat.cameratweaks";
        const string Cross = "brarafen.straftat.ezcrosshair";
        const string Sens = "brarafen.straftat.truesens";
        const string Sounds = "brarafen.straftat.combatsounds";
        const string Gore = "brarafen.straftat.nogore";
        const string Match = "brarafen.straftat.matchstats";

        // The settings of a per-weapon slot.
        static readonly string[] SlotKeys =
        {
            "Weapon", "Viewmodel FOV", "Viewmodel X Offset", "Viewmodel Y Offset",
            "Viewmodel Z Offset", "Invisible Arms",
        };

        // Where a mirrored value row writes back to its mod.
        static readonly Dictionary<ConfigEntryBase, Action<object>> Write =
            new Dictionary<ConfigEntryBase, Action<object>>();
        /// <summary>
        /// Reflection handle to the menu plugin's page builder. It is found once in Built and
        /// reused for every later mod.
        /// </summary>
        static MethodInfo _run;
        /// <summary>
        /// Shared config file holding every mirrored value row. Value creates it on first use and
        /// attaches its one change handler at that moment.
        /// </summary>
        static ConfigFile _mirror;
        /// <summary>
        /// True while this code copies a mod's value into a mirror entry, so the change handler
        /// does not send that same value straight back to the mod's setter.
        /// </summary>
        static bool _syncing;
        /// <summary>
        /// Cached generic Bind overload that takes a definition, a default value and a description.
        /// It is found once by scanning ConfigFile's public methods.
        /// </summary>
        static MethodInfo _bind;

        // Removes a weapon slot: the ones after it move up, the last one is reset.
        static void RemoveWeapon(int count, int at)
        {
            // Slots are named "Weapon 1", "Weapon 2" and so on, while at is zero-based, so slot at
            // lives in section "Weapon " + (at + 1). Example with count 3 and at 1: pass i = 1
            // copies each key of "Weapon 3" into "Weapon 2", and pass i = 2 finds no later slot
            // inside count, so "Weapon 3" is reset to its defaults.
            var file = File(View);
            if (file == null) return;
            for (int i = at; i < count; i++)
                foreach (var key in SlotKeys)
                {
                    var cur = new ConfigDefinition("Weapon " + (i + 1), key);
                    var nxt = new ConfigDefinition("Weapon " + (i + 2), key);
                    // A key that a slot lacks is passed over, and that key keeps its value.
                    if (!file.ContainsKey(cur)) continue;
                    var to = file[cur];
                    // Values move as serialized text, so every setting type in a slot is copied in
                    // the same way.
                    if (i + 1 < count && file.ContainsKey(nxt))
                        to.SetSerializedValue(file[nxt].GetSerializedValue());
                    else to.BoxedValue = to.DefaultValue;
                }
        }

        // The config file of a loaded mod, or null.
        internal static ConfigFile File(string mod)
        {
            // Only a plugin with a live instance has a file to return. An unknown GUID or a null
            // instance gives null.
            PluginInfo pi;
            return Chainloader.PluginInfos.TryGetValue(mod, out pi) && pi.Instance != null
                ? pi.Instance.Config : null;
        }

        // The entry in another mod's config, or null when it is not there.
        internal static ConfigEntryBase Find(string mod, string section, string key)
        {
            // Any exception from the lookup is swallowed and turns into null, the same answer as a
            // missing file or key.
            try
            {
                var file = File(mod);
                if (file != null)
                {
                    var def = new ConfigDefinition(section, key);
                    if (file.ContainsKey(def)) return file[def];
                }
            }
            catch { }
            return null;
        }

        // The entry, or nothing: the row is skipped whether the mod is missing or renamed it.
        static ConfigEntryBase E(string mod, string section, string key)
        {
            // Same lookup as Find, but each miss is recorded in Missing for the log that Build
            // writes at the end.
            var e = Find(mod, section, key);
            if (e == null) Missing.Add(section + " / " + key);
            return e;
        }

        /// <summary>
        /// Yields a single item: the crosshair plugin's Enabled entry, which is null when that
        /// plugin or key is absent.
        /// </summary>
        internal static IEnumerable<ConfigEntryBase> Inert()
        {
            yield return Find(Cross, "Crosshair", "Enabled");
        }

        /// <summary>
        /// True only for an entry whose value is a boxed bool set to true. Null and non-bool
        /// entries count as not on.
        /// </summary>
        static bool On(ConfigEntryBase e) { return e != null && e.BoxedValue is bool && (bool)e.BoxedValue; }
        /// <summary>
        /// Unlike !On, this is false for a null entry. A reason built on Off, such as the bodies
        /// and blood ones, is therefore given when the switch it reads was not found.
        /// </summary>
        static bool Off(ConfigEntryBase e) { return e != null && !On(e); }

        // The reason a setting stays out of reach, or nothing when it is in reach.
        static Func<string> Unless(Func<bool> ok, string why)
        { return () => ok() ? null : why; }

        // A setting with a named choice: its value is that text.
        static bool Is(ConfigEntryBase e, string value)
        { return e != null && e.GetSerializedValue() == value; }

        // A page per other mod, with its config rows and the pages it made for Mod Menu.
        static MenuPage OtherMods()
        {
            // Parent page for the other mods. Each mod gets a child page linked from it, and the
            // method returns null when no mod was linked.
            var page = new MenuPage(null, "Other mods", "Settings of your other mods, as Mod Menu by Falco lists them. They are not part of MONOLITH.");
            // The settings Mod Menu is told to hide, and the descriptions mods gave it.
            var hidden = null as HashSet<ConfigEntryBase>;
            // Both stay null when the menu plugin is absent, lacks these static properties or
            // holds other types. In that case nothing is hidden and no description is replaced.
            var labels = null as Dictionary<string, string>;
            try
            {
                var mm = ModMenuType("ModMenu.Api.ModMenuCustomisation");
                if (mm != null)
                {
                    var h = AccessTools.Property(mm, "HiddenConfigEntries");
                    var d = AccessTools.Property(mm, "Descriptions");
                    if (h != null) hidden = h.GetValue(null) as HashSet<ConfigEntryBase>;
                    if (d != null) labels = d.GetValue(null) as Dictionary<string, string>;
                }
            }
            catch (Exception e) { if (BundlePlugin.Log != null) BundlePlugin.Log.LogWarning("Mods: Mod Menu's hidden settings not read: " + e.Message); }

            // Alphabetical, like Mod Menu's list.
            var mods = new List<KeyValuePair<string, PluginInfo>>();
            // Maps each plugin to the note shown on its page. It is filled in the same pass that
            // gathers the titles.
            var infos = new Dictionary<PluginInfo, string>();
            foreach (var pi in Chainloader.PluginInfos.Values)
            {
                // Plugins without an instance or metadata have no config to read and are passed
                // over.
                if (pi == null || pi.Instance == null || pi.Metadata == null) continue;
                var guid = pi.Metadata.GUID;
                // The bundle's own plugins already have pages of their own.
                if (guid == "brarafen.straftat.monolith" || Array.IndexOf(Mods, guid) >= 0) continue;
                // Its name and description from its manifest, or what it gave Mod Menu.
                var title = pi.Metadata.Name;
                string note = null;
                // The manifest may replace both the title and the note. A description the menu
                // plugin was given then takes precedence over the manifest's, as long as it is not
                // empty.
                Manifest(pi, ref title, ref note);
                string wrote;
                if (labels != null && labels.TryGetValue(guid, out wrote) && !string.IsNullOrEmpty(wrote)) note = wrote;
                infos[pi] = note;
                mods.Add(new KeyValuePair<string, PluginInfo>(title, pi));
            }
            // Case-insensitive ordinal order of the shown titles, so a name taken from a manifest
            // sorts under that name rather than the metadata one.
            mods.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
            foreach (var item in mods)
            {
                var pi = item.Value;
                var mod = new MenuPage(page, item.Key, infos[pi]);
                string section = null;
                var cfg = pi.Instance.Config;
                if (cfg != null) foreach (var kv in cfg)
                {
                    var e = kv.Value;
                    // Entries come in the config file's own enumeration order. A heading starts
                    // whenever the section differs from the previous entry's, so a section that
                    // comes back later gets a second heading.
                    if (e == null || (hidden != null && hidden.Contains(e))) continue;
                    if (e.Definition.Section != section) { section = e.Definition.Section; mod.Head(section); }
                    // Keyboard keys and shortcuts get a key-binding row, with "none" as its empty
                    // text.
                    if (e.SettingType == typeof(KeyCode) || e.SettingType == typeof(KeyboardShortcut))
                    {
                        mod.Key(e.Definition.Key, e, "none", null);
                    }
                    else
                    {
                        // A named set is a choice between given values: the
                        // names it offers, not whatever was last stored.
                        var named = Named(e);
                        // Fixed rows offer exactly the names Named found. A string setting without
                        // such names becomes a plain value row.
                        if (named != null)
                            mod.Rows.Add(new MenuRow { Kind = RowKind.Entry, Label = e.Definition.Key, Entry = e,
                                Options = () => named, Fixed = true });
                        else mod.Set(e.Definition.Key, e, null, null);
                    }
                }
                // Only a mod with at least one config entry is asked for pages of its own. Built
                // may then reorder the rows built above and add more.
                if (cfg != null && cfg.Count > 0) Built(pi.Metadata.GUID, mod);  // its own pages, where it has them
                // Text beside the link: "no options" in the current language for an empty page,
                // otherwise "v" plus the version, or nothing when no version is given.
                var meta = mod.Rows.Count == 0 ? Lang.T("no options")
                    : pi.Metadata.Version != null ? "v" + pi.Metadata.Version : "";
                page.Go(mod, () => meta);
            }
            // With no other mod linked, the caller gets null and adds no page.
            return page.Rows.Count > 0 ? page : null;
        }

        /// <summary>
        /// Finds a type by full name inside the assembly of the loaded menu plugin. Returns null
        /// when that plugin is not loaded or has no instance.
        /// </summary>
        static Type ModMenuType(string name)
        {
            PluginInfo pi;
            return Chainloader.PluginInfos.TryGetValue("kestrel.straftat.modmenu", out pi)
                && pi.Instance != null ? pi.Instance.GetType().Assembly.GetType(name) : null;
        }

        // True when the loaded Mod Menu is the real one, not a stand-in with a Monolith field.
        internal static bool RealModMenu()
        {
            // True only when the menu plugin is loaded with an instance whose type has no public
            // field named Monolith. Build adds the Other mods page only when this is false.
            PluginInfo pi;
            return Chainloader.PluginInfos.TryGetValue("kestrel.straftat.modmenu", out pi)
                && pi.Instance != null && pi.Instance.GetType().GetField("Monolith") == null;
        }

        // The pages of a mod as Mod Menu's own Pages.Run gives them.
        static void Built(string guid, MenuPage mod)
        {
            // Failures are logged with the inner exception's message where there is one, since a
            // method invoked by reflection wraps its own exceptions in another.
            try
            {
                // Looked up on first need. When the builder type is missing, _run stays null and
                // the lookup is tried again for the next mod.
                if (_run == null)
                {
                    var pages = ModMenuType("ModMenu.Pages");
                    if (pages == null) return;
                    _run = AccessTools.Method(pages, "Run");
                }
                // Passes the mod's GUID and the number of rows built so far. The result is a list
                // of row descriptions held as dictionaries, and a null or empty list keeps the
                // page as OtherMods built it.
                var got = _run.Invoke(null, new object[] { guid, mod.Rows.Count })
                    as List<Dictionary<string, object>>;
                if (got == null || got.Count == 0) return;
                // The rows built so far are set aside and then re-added in the order the result
                // gives. A "config" item names one of them by its index in this saved list.
                var mine = new List<MenuRow>(mod.Rows);
                mod.Rows.Clear();
                // Counts every non-config item, including ones Row turns down. Each mirrored value
                // therefore gets a distinct "row n" key within this mod.
                int n = 0;
                foreach (var r in got)
                {
                    var kind = r["kind"] as string;
                    if (kind == "config") { mod.Rows.Add(mine[(int)r["index"]]); continue; }
                    var row = Row(guid, n++, kind, r);
                    if (row == null) continue;
                    // The item's active check is joined with any condition the row already has, so
                    // both must hold. Because of the short-circuit, a value row's per-frame
                    // refresh runs only after active returns true.
                    var active = (Func<bool>)r["active"];
                    var was = row.If;
                    row.If = was == null ? active : () => active() && was();
                    // Hover, unhover and info delegates are taken straight from the item.
                    row.Hover = (Action)r["hover"];
                    row.Unhover = (Action)r["unhover"];
                    row.Says = (Func<string>)r["info"];
                    mod.Rows.Add(row);
                }
            }
            catch (Exception e)
            {
                if (BundlePlugin.Log != null) BundlePlugin.Log.LogWarning(
                    "Mods: the page " + guid + " made with Mod Menu could not be shown: "
                    + (e.InnerException ?? e).Message);
            }
        }

        // A line of a mod's own page: a heading, text, a button, or a
        // value the mod reads and writes through its own properties.
        static MenuRow Row(string guid, int n, string kind, Dictionary<string, object> r)
        {
            // A null or non-string label becomes empty text. Kinds other than the four known ones
            // give null, and Built drops that item.
            var label = r["label"] as string ?? "";
            switch (kind)
            {
                case "header":
                    return new MenuRow { Kind = RowKind.Header, Label = label };
                case "text":
                    // Plain text becomes an Action row whose info repeats its label.
                    return new MenuRow { Kind = RowKind.Action, Label = label, Info = label };
                case "button":
                    // Take ignores its argument, runs the mod's click action and returns null. The
                    // button's text comes from the mod's own function each time it is read.
                    var click = (Action)r["click"];
                    var buttonText = (Func<string>)r["button"];   // its own name for this click
                    return new MenuRow { Kind = RowKind.Action, Label = label,
                        Dyn = buttonText,
                        Take = s => { click(); return null; } }; // Mod Menu's own action
                case "value":
                    return Value(guid, n, label, r);
                default:
                    return null;
            }
        }

        // A value row: a mirror entry in one shared file, so arrows work on it too.
        static MenuRow Value(string guid, int n, string label, Dictionary<string, object> r)
        {
            // t is the mod's own value type. get and set read and write the real value, and min
            // and max are optional bounds.
            var t = (Type)r["type"];
            var get = (Func<object>)r["get"];
            var set = (Action<object>)r["set"];
            object lo, hi;
            // The non-short-circuit & runs both lookups, so lo and hi are always assigned. rng is
            // true only when both bounds are present.
            bool rng = r.TryGetValue("min", out lo) & r.TryGetValue("max", out hi);
            // Numbers are shown as int or float; a type the config cannot store gets no row.
            var shown = t;
            // Every integer type is shown as int, and float, double and decimal are shown as
            // float. For example, a long is shown as int and a double as float, while enums,
            // strings and other types are shown as they are.
            if (IsNumber(t)) shown = IsInt(t) ? typeof(int) : typeof(float);
            // A type that TomlTypeConverter cannot convert gets no row, and Built skips it.
            if (!TomlTypeConverter.CanConvert(shown)) return null;

            // One file for every value row. Not saved: the real values are the mods' own.
            if (_mirror == null)
            {
                // The file sits in BepInEx's cache folder. The false argument skips saving on
                // creation, and SaveOnConfigSet off keeps later changes off the disk.
                _mirror = new ConfigFile(System.IO.Path.Combine(Paths.CachePath, "MONOLITH.modmenu.cfg"), false);
                _mirror.SaveOnConfigSet = false;
                // One handler serves every mirror entry. It finds the entry's write-back in Write,
                // passes it the new value, and logs any failure instead of letting it escape.
                _mirror.SettingChanged += (o, ev) =>
                {
                    if (_syncing || ev == null) return;
                    Action<object> wr;
                    if (!Write.TryGetValue(ev.ChangedSetting, out wr)) return;
                    try { wr(ev.ChangedSetting.BoxedValue); }
                    catch (Exception e) { if (BundlePlugin.Log != null) BundlePlugin.Log.LogWarning("Mods: " + e.Message); }
                };
            }

            // The mod's value, converted to the shown type. When get throws or the value does not
            // convert, the type's default is used instead: zero or false for value types, empty
            // text for strings, and null otherwise.
            var current = To(Safe(get), shown) ?? (shown.IsValueType ? Activator.CreateInstance(shown) : (shown == typeof(string) ? (object)"" : null));
            // The mod's declared default, converted the same way. When it does not convert, the
            // current value is used.
            var fallback = To(r["default"], shown) ?? current;
            AcceptableValueBase constraint = null;
            // A range constraint is made only for int and float rows that have both bounds. It is
            // an AcceptableValueRange of the shown type, with both bounds converted to that type.
            if (rng && (shown == typeof(int) || shown == typeof(float)))
                constraint = (AcceptableValueBase)Activator.CreateInstance(
                    typeof(AcceptableValueRange<>).MakeGenericType(shown), To(lo, shown), To(hi, shown));
            // The overload is picked by its parameters: a generic Bind with a ConfigDefinition
            // first and a ConfigDescription third.
            if (_bind == null)
                foreach (var m in typeof(ConfigFile).GetMethods())
                {
                    var ps = m.GetParameters();
                    if (m.Name == "Bind" && m.IsGenericMethodDefinition && ps.Length == 3
                        && ps[0].ParameterType == typeof(ConfigDefinition) && ps[2].ParameterType == typeof(ConfigDescription))
                    { _bind = m; break; }
                }
            // Binds through reflection because the value type is known only at run time. The
            // definition uses the mod's GUID as the section and "row n" as the key, so rows of one
            // mod with different n never share an entry.
            var entry = (ConfigEntryBase)_bind.MakeGenericMethod(shown).Invoke(_mirror,
                new object[] { new ConfigDefinition(guid, "row " + n), fallback, new ConfigDescription("", constraint) });
            // The start value is set under _syncing, so the change handler does not write it
            // straight back to the mod.
            _syncing = true;
            try { entry.BoxedValue = current; } finally { _syncing = false; }
            // Writes convert back to the mod's own type. For example, a double shown as float
            // becomes a double again before set receives it.
            Write[entry] = v => set(To(v, t));

            // The row reads the mod's value at most once a frame,
            // and a change made in the game shows in the row at once.
            int frame = -1;
            // The row's condition also does the refresh. On the first call in a frame it reads the
            // mod's value and copies it into the mirror entry when it differs, under _syncing so
            // nothing is written back. Later calls in the same frame return at once, and every
            // call returns true.
            Func<bool> always = () =>
            {
                if (frame == Time.frameCount) return true;
                frame = Time.frameCount;
                var now = To(Safe(get), shown);
                // A read that fails or does not convert gives null and leaves the entry unchanged.
                if (now != null && !now.Equals(entry.BoxedValue))
                {
                    _syncing = true;
                    try { entry.BoxedValue = now; } catch { } finally { _syncing = false; }
                }
                return true;
            };
            // Key codes and shortcuts are marked as key bindings, with "none" as their empty text.
            return new MenuRow { Kind = RowKind.Entry, Label = label, Entry = entry, If = always, Tip = "",
                Bind = shown == typeof(KeyCode) || shown == typeof(KeyboardShortcut), Empty = "none" };
        }

        /// <summary>
        /// Calls the getter and turns any exception into null.
        /// </summary>
        static object Safe(Func<object> get) { try { return get(); } catch { return null; } }
        static bool IsInt(Type t) { return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
            || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte); }
        /// <summary>
        /// IsInt covers the eight integer types, and IsNumber adds float, double and decimal.
        /// Together they decide whether Value shows a type as int, as float, or as it is.
        /// </summary>
        static bool IsNumber(Type t) { return IsInt(t) || t == typeof(float) || t == typeof(double) || t == typeof(decimal); }
        /// <summary>
        /// Null stays null, and a value already of the target type is returned as it is. Enums are
        /// built from their underlying number through Enum.ToObject, and everything else goes
        /// through Convert.ChangeType with the invariant culture. A failed conversion gives null;
        /// for example, the text "abc" to int gives null.
        /// </summary>
        static object To(object v, Type t)
        {
            if (v == null) return null;
            if (t.IsInstanceOfType(v)) return v;
            try { return t.IsEnum ? Enum.ToObject(t, v) : Convert.ChangeType(v, t, CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        // name and description of the mod, from manifest.json in its folder where it has one
        static void Manifest(PluginInfo pi, ref string name, ref string desc)
        {
            // Any file system or read error leaves name and desc unchanged.
            try
            {
                // Walks up from the plugin file until the parent folder is named plugins, so dir
                // ends as the top folder under it: plugins/A/B/x.dll gives plugins/A. A file
                // placed straight in plugins leaves dir as the file itself, and with no plugins
                // folder above, parent ends as null. Both of those cases return with no changes.
                var dir = Path.GetFullPath(pi.Location);
                var parent = Directory.GetParent(dir);
                while (parent != null && !parent.Name.Equals("plugins", StringComparison.OrdinalIgnoreCase))
                { dir = parent.FullName; parent = parent.Parent; }
                if (parent == null || dir.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) return;
                string found = null;
                // Takes the first manifest.json found anywhere under that folder.
                foreach (var c in Directory.GetFiles(dir, "manifest.json", SearchOption.AllDirectories)) { found = c; break; }
                if (found == null) return;
                var json = System.IO.File.ReadAllText(found);
                var n = JsonText(json, "name");
                var d = JsonText(json, "description");
                // Underscores in the name become spaces, so "A_B" gives "A B". An empty name keeps
                // the title, while an empty description still replaces the note.
                if (!string.IsNullOrEmpty(n)) name = n.Replace('_', ' ');
                if (d != null) desc = d;
            }
            catch { }
        }

        // A JSON string value, unescaped
        static string JsonText(string json, string key)
        {
            // Finds the first "key": "..." pair wherever it appears in the text, with the key
            // matched case-insensitively. It captures the string body with its escapes still in
            // place.
            var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            // Unescaping turns sequences such as \n into their characters. If unescaping fails,
            // the raw body is returned instead.
            try { return Regex.Unescape(m.Groups[1].Value); } catch { return m.Groups[1].Value; }
        }

        // The quoted names in a text setting's description, when there are
        // two or more and the value is one of them. None where one is already given.
        static string[] Named(ConfigEntryBase e)
        {
            // Only string settings that have a description and no acceptable values of their own
            // are considered.
            if (e.SettingType != typeof(string) || e.Description == null || e.Description.AcceptableValues != null) return null;
            var found = new List<string>();
            // Takes text of one to forty characters inside single or double quotes on one line.
            // Each name counts once.
            foreach (Match m in Regex.Matches(e.Description.Description ?? "", "'([^'\\r\\n]{1,40})'|\"([^\"\\r\\n]{1,40})\""))
            {
                var v = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                if (v.Length > 0 && !found.Contains(v)) found.Add(v);
            }
            // With the description "Use 'Left' or 'Right'" and the value Left, the result is Left
            // and Right. The value Center, or a description with a single quoted name, gives null,
            // and the row stays free text.
            return found.Count >= 2 && found.Contains((string)e.BoxedValue) ? found.ToArray() : null;
        }

        // A row opens the folder behind its value in the file explorer.
        static void Opens(MenuPage p, ConfigEntryBase pick, string folder)
        {
            // Finds the first row on the page bound to that entry. Nothing is set when the entry
            // or the folder is null, or when no row has the entry.
            MenuRow row = pick == null || folder == null ? null
                : p.Rows.Find(r => r.Entry == pick);
            if (row != null) row.OpenFolder = () =>
            {
                // The folder is created first so that it exists when it is opened. OpenURL is
                // given the plain folder path.
                Directory.CreateDirectory(folder);
                Application.OpenURL(folder);
            };
        }

        // ===== pages: each is added when enough of its settings were found

        internal static List<MenuPage> Build()
        {
            // Each call starts with an empty list of misses.
            Missing.Clear();
            var pages = new List<MenuPage>();
            // ----- Crosshair -----
            {
                var p = new MenuPage(null, "Crosshair", "Crosshair and hitmarkers.");
                var pick = E(Cross, "Crosshair", "Crosshair");
                var hit = E(Cross, "Crosshair", "Hit Color");
                // Crosshair rows other than Style need a style other than Default. A missing Style
                // entry also puts them out of reach.
                var own = Unless(() => pick != null && !Is(pick, "Default"), "Style is Default.");
                var hitOn = Unless(() => On(hit), "Change color on hit is off.");
                // The hit color row reports the first reason that applies: the style one first,
                // then the hit switch one.
                p.Head("Crosshair")
                 .Set("Style", pick, null, "Default is the game crosshair. The others are the PNGs in the crosshairs folder.",
                    new Action<Rect, object>((r, v) => BundleMenu.I.CrosshairIcon(r, v)))
                 .Set("Color", E(Cross, "Crosshair", "Color"), own, "White keeps the picture's own colors.")
                 .Set("Size", E(Cross, "Crosshair", "Scale"), own, "1 is the picture's own size at 1080p.")
                 .Set("Show when scoped", E(Cross, "Crosshair", "Show While Scoped"), own)
                 .Set("Change color on hit", hit, own, "The crosshair changes color for a moment on a hit.")
                 .Set("Hit color", E(Cross, "Crosshair", "Hit Color Value"), () => own() ?? hitOn());
                // the Style row opens the crosshairs folder
                Opens(p, pick, EzCrosshair.Custom.Folder);

                // A missing Hide Hitmarkers entry counts as off, so the hitmarker rows stay in
                // reach.
                var noHm = E(Tweaks, "HUD", "Hide Hitmarkers");
                var shown = Unless(() => !On(noHm), "Hide hitmarkers is on.");
                // Read from the hitmarker code each time the reason is asked for.
                var moves = Unless(() => !GalroBex.Hitmarkers.Still, "Animation is 0.");
                // Marks where the hitmarker rows start, so the preview loop below touches only
                // those rows.
                int rt = p.Rows.Count;
                p.Head("Hitmarkers")
                 .Set("Hide hitmarkers", noHm)
                 .Set("Line ends", E(Tweaks, "HUD", "Hitmarker Shape"), shown, "",
                    new Action<Rect, object>((r, v) => BundleMenu.I.EndsIcon(r, v)), () => BundleMenu.I.EndsReady())
                 .Set("Length", E(Tweaks, "HUD", "Hitmarker Length"), shown)
                 .Set("Thickness", E(Tweaks, "HUD", "Hitmarker Width"), shown)
                 .Set("Gap", E(Tweaks, "HUD", "Hitmarker Gap"), shown)
                 .Set("Animation", E(Tweaks, "HUD", "Hitmarker Animation"), shown, "How far they pop. At 0 they stay still and fade out.")
                 .Set("Same headshot animation", E(Tweaks, "HUD", "Same Headshot Animation"), () => shown() ?? moves(), "Headshots pop like bodyshots.")
                 .Set("Bodyshot color", E(Tweaks, "HUD", "Hitmarker Bodyshot Color"), shown)
                 .Set("Headshot color", E(Tweaks, "HUD", "Hitmarker Headshot Color"), shown);
                // these rows preview a hitmarker, a headshot one for the headshot settings
                var headColor = E(Tweaks, "HUD", "Hitmarker Headshot Color");
                var headAnim = E(Tweaks, "HUD", "Same Headshot Animation");
                // Every hitmarker row bound to an entry, other than the hide switch, gets a marker
                // preview. The headshot color and same headshot animation rows preview the
                // headshot marker.
                for (int i = rt; i < p.Rows.Count; i++)
                {
                    var row = p.Rows[i];
                    bool head = row.Entry == headColor || row.Entry == headAnim;
                    if (row.Entry != null && row.Entry != noHm) row.Show = () => BundleMenu.I.MarkerShow(head);
                }
                // The threshold counts the rows of both sections together.
                if (p.Rows.Count > 2) pages.Add(p);
            }

            // ----- Viewmodel -----
            {
                var p = new MenuPage(null, "Viewmodel", "Weapon position, FOV, sway and bob. Weapon camera based on Minimal Viewmodels Reborn by Falco.");
                var gone = E(View, "Viewmodel", "Invisible Viewmodel");
                // Every position and motion row, and the Per weapon link, share this reason.
                var on = Unless(() => !On(gone), "Hide viewmodel is on.");
                p.Head("Position")
                 .Set("FOV", E(View, "Viewmodel", "Viewmodel FOV"), on)
                 .Set("Left / right", E(View, "Viewmodel", "Viewmodel X Offset"), on)
                 .Set("Down / up", E(View, "Viewmodel", "Viewmodel Y Offset"), on)
                 .Set("Back / forward", E(View, "Viewmodel", "Viewmodel Z Offset"), on)
                 .Set("Left-handed", E(View, "Viewmodel", "Mirror Viewmodel"), on);
                // Custom FOV and position for picked weapons.
                var per = new MenuPage(p, "Per weapon", "A weapon listed here uses its own FOV and position.");
                var picks = new List<ConfigEntryBase>();
                var conf = File(View);
                // Reads the Weapon entry of slots Weapon 1, Weapon 2 and so on until a slot is
                // missing, at most 32. picks then holds one entry per slot, in order.
                for (int i = 1; i <= 32 && conf != null; i++) // the file has a fixed number of slots
                {
                    var def = new ConfigDefinition("Weapon " + i, "Weapon");
                    if (!conf.ContainsKey(def)) break;
                    picks.Add(conf[def]);
                }
                for (int i = 0; i < picks.Count; i++)
                {
                    // Captured per slot, so each row's remove and visibility checks use its own
                    // zero-based index.
                    int slot = i; // where this row's weapon is, in case it is removed
                    var at = "Weapon " + (i + 1);
                    var pick = picks[i];
                    Func<bool> used = () => !Is(pick, "None");
                    var off = Unless(used, "No weapon is picked.");
                    var w = new MenuPage(per, at, "Pick a weapon, then its own FOV and position.");
                    // The slot page's title is the picked weapon's text, or null when no weapon is
                    // picked.
                    w.Name = () => used() ? pick.GetSerializedValue() : null;
                    w.Set("Weapon", pick, null, "None leaves this slot empty.")
                     .Set("FOV", E(View, at, "Viewmodel FOV"), off)
                     .Set("Left / right", E(View, at, "Viewmodel X Offset"), off)
                     .Set("Down / up", E(View, at, "Viewmodel Y Offset"), off)
                     .Set("Back / forward", E(View, at, "Viewmodel Z Offset"), off)
                     .Set("Hide arms", E(View, at, "Invisible Arms"), off);
                    // The link shows the weapon's name, or "add a weapon" for an empty slot.
                    per.Go(w, () => Is(pick, "None") ? "add a weapon" : pick.GetSerializedValue());
                    // A picked weapon can be removed.
                    if (per.Rows.Count > 0 && per.Rows[per.Rows.Count - 1].To == w)
                    {
                        // Set only when Go added a link to w as the last row.
                        var add = per.Rows[per.Rows.Count - 1];
                        add.Remove = () => RemoveWeapon(picks.Count, slot);
                        // Only a slot with a weapon offers removal. Removal shifts the later slots
                        // up through RemoveWeapon.
                        add.CanRemove = used;
                        // A new weapon waits until the ones before it are picked.
                        add.If = () =>
                        {
                            // An empty slot passes only when every slot before it has a weapon.
                            // With Weapon 1 picked and Weapons 2 and 3 empty, slot 2 passes as the
                            // next one to add and slot 3 does not.
                            if (!Is(pick, "None")) return true;
                            for (int k = 0; k < slot; k++) if (Is(picks[k], "None")) return false;
                            return true;
                        };
                    }
                }
                // The text beside the Per weapon link counts the picked slots: 2 gives
                // Lang.Count's text for two weapons, and 0 gives "none". The link shares the
                // hide-viewmodel reason.
                p.Go(per, () => { int f = 0; foreach (var q in picks) if (!Is(q, "None")) f++;
                    return f != 0 ? Lang.Count(f, " weapon", " weapons", "weapons: ") : "none"; }, on);
                p.Head("Motion")
                 .Set("Weapon sway", E(View, "Viewmodel", "Viewmodel Sway Scale"), on, "How far the weapon lags behind when you turn, jump and land. 0 is none.")
                 .Set("Weapon bob", E(View, "Viewmodel", "Viewmodel Bob Scale"), on, "How far the weapon moves up and down when you walk and stand. 0 is none.")
                 .Set("No viewmodel climb", E(Tweaks, "Viewmodel", "No Viewmodel Climb"), on, "No upward drift of the gun while you spray.")
                 .Head("Hide")
                 .Part("Hide arms", E(View, "Viewmodel", "Invisible Arms"), on)
                 .Set("Hide viewmodel", gone, null, "Hides your weapon and arms.");
                if (p.Rows.Count > 3) pages.Add(p);
            }

            // ----- Camera -----
            {
                var p = new MenuPage(null, "Camera", "Screen tilt, shake, sprint and slide FOV, recoil. These steady your own camera. They change nothing for other players.");
                p.Head("Camera movement")
                 .Set("No tilt", E(Cam, "Camera", "NoTilt"), null, "No roll when you strafe, slide or turn.")
                 .Set("No landing shake", E(Cam, "Camera", "NoFallShake"))
                 .Set("No jump shake", E(Cam, "Camera", "NoJumpShake"), null, "Slide jumps, wall jumps and ceiling hits.")
                 .Set("No vault shake", E(Cam, "Camera", "NoVaultShake"))
                 .Set("No recoil recovery", E(Cam, "Camera", "BetterRecoil"), null, "When you let go of a spray, the camera stays where it is. In the game it swings down. AR, AK and Warden.")
                 .Head("FOV")
                 .Set("Sprint FOV increase", E(Cam, "Camera", "SprintFovIncrease"), null, "Degrees your FOV widens when you sprint. 0: none.")
                 .Set("Slide FOV increase", E(Cam, "Camera", "SlideFovIncrease"), null, "Degrees your FOV widens when you slide. 0: none.")
                 .Set("Sprint slide FOV increase", E(Cam, "Camera", "SprintSlideFovIncrease"), null, "Degrees your FOV widens when you slide out of a sprint. 0: none.");
                // Every camera row is given a null reason, and the page needs more than three
                // rows.
                if (p.Rows.Count > 3) pages.Add(p);
            }

            // ----- HUD -----
            {
                var p = new MenuPage(null, "HUD", "Pickup prompts, match stats, FPS, ping, slide timer.");
                var noPick = E(Tweaks, "Interaction", "Hide Pickup Prompts");
                var noUse = E(Tweaks, "Interaction", "Hide Interaction Prompts");
                // Prompt rows are out of reach only when both hide switches are on. A missing
                // entry counts as off.
                var look = Unless(() => !On(noPick) || !On(noUse), "Hide prompts is on.");
                p.Head("Elements")
                 .Set("Match stats", E(Match, "Match Stats", "Enabled"), null, "Kills, deaths and damage: after each round, on the Tab screen and after the match.")
                 .Set("Hide FPS", E(Tweaks, "HUD", "Hide FPS"))
                 .Set("Hide ping", E(Tweaks, "HUD", "Hide Ping"))
                 .Set("Slide cooldown timer", E(Tweaks, "HUD", "Slide Cooldown Timer"), null, "Shows the time until you can slide again under the crosshair, as text or a bar.")
                 .Set("Minimal HUD color", E(Tweaks, "HUD", "Minimal HUD Color"), null, "Color of the game's Minimalist HUD, the speedometer and the slide cooldown timer.")
                 .Head("Prompts")
                 .All("Hide prompts", "On weapons, doors and buttons.", null, noPick, noUse)
                 .Part("Hide the key in a prompt", E(Tweaks, "Interaction", "Hide Key Prompt"), look, "Hides the [F] after a prompt.")
                 .Set("Color", E(Tweaks, "Interaction", "Prompt Color"), look)
                 .Set("Size", E(Tweaks, "Interaction", "Prompt Scale"), look)
                 .Set("Left / right", E(Tweaks, "Interaction", "Prompt X Offset"), look)
                 .Set("Down / up", E(Tweaks, "Interaction", "Prompt Y Offset"), look)
                 .Set("Weapon highlight color", E(Tweaks, "Interaction", "Weapon Highlight Color"), null, "The outline of the weapon you look at.");
                if (p.Rows.Count > 2) pages.Add(p);
            }

            // ----- Effects -----
            {
                var p = new MenuPage(null, "Effects", "Tracers, casings, bodies, blood, vignette.");
                var mine = E(Tweaks, "Bullet Trails", "Hide My Trails");
                var others = E(Tweaks, "Bullet Trails", "Hide Other Players Trails");
                // Tracer rows are out of reach only when both of the hide switches are on.
                var tog = Unless(() => !On(mine) || !On(others), "All tracers are hidden.");
                p.Head("Tracers")
                 .Set("Hide my tracers", mine)
                 .Set("Hide other players tracers", others)
                 .Set("Color", E(Tweaks, "Bullet Trails", "Trail Color"), tog, "White keeps each gun's own color.")
                 .Set("Width", E(Tweaks, "Bullet Trails", "Trail Width"), tog)
                 .Set("Opacity", E(Tweaks, "Bullet Trails", "Trail Opacity"), tog, "Lower is fainter.");
                var bodies = E(Gore, "Bodies", "Hide Bodies");
                var blood = E(Gore, "Blood", "No Blood");
                // Off is false for a missing entry, so a missing Hide Bodies makes the ragdoll and
                // hat rows report the reason, and the same holds for No Blood.
                var body = Unless(() => Off(bodies), "Hide bodies is on.");
                var stains = Unless(() => Off(blood), "No blood is on.");
                p.Head("Bodies and blood")
                 .Set("Hide bodies", bodies, null, "Hides ragdolls, gibs and shot-off hats. Turn it off to pick which.")
                 .Part("Hide ragdolls", E(Gore, "Bodies", "Hide Ragdolls"), body)
                 .Part("Hide dropped hats", E(Gore, "Bodies", "Hide Dropped Hats"), body, "Hats that were shot off.")
                 .Set("No blood", blood, null, "Turn it off to pick which.")
                 .Part("No hit blood", E(Gore, "Blood", "No Hit Blood"), stains)
                 .Part("No death blood", E(Gore, "Blood", "No Death Blood"), stains)
                 .Part("No blood decals", E(Gore, "Blood", "No Blood Stains"), stains)
                 .Head("Misc")
                 .Set("No bullet casings", E(Tweaks, "Viewmodel", "No Bullet Casings"), null, "No casings from any gun, yours or other players. No casing sound.")
                 .Set("No near miss vignette", E(Tweaks, "HUD", "Hide Near Miss Vignette"), null, "The dark edge when a shot passes close.");
                if (p.Rows.Count > 3) pages.Add(p);
            }

            // ----- Players -----
            {
                var p = new MenuPage(null, "Players", "Forced enemy and teammate outfits, outline colors, mutes.");
                // Two icon drawers over the same method, where the bool picks hats over suits. The
                // enemy and teammate rows share them.
                var outfitIcon = new Action<Rect, object>((r, v) => BundleMenu.I.OutfitIcon(r, false, v));
                var hatIcon = new Action<Rect, object>((r, v) => BundleMenu.I.OutfitIcon(r, true, v));
                p.Head("Enemies")
                 .Pick("Suit", Players.EnemyOutfit, Players.Outfits, "their own", "Only on your screen, from the next round.", outfitIcon)
                 .Pick("Hat", Players.EnemyHat, Players.Hats, "their own", "Only on your screen, from the next round.", hatIcon)
                 .Set("Outline color", Players.EnemyOutline, null, "The same setting as in the game. Only in lobbies with enemy outlines on.")
                 .Head("Teammates")
                 .Pick("Suit", Players.TeamOutfit, Players.Outfits, "their own", "Only on your screen, from the next round.", outfitIcon)
                 .Pick("Hat", Players.TeamHat, Players.Hats, "their own", "Only on your screen, from the next round.", hatIcon)
                 .Set("Outline color", Players.TeamOutline, null, "The same setting as in the game.")
                 .Head("Mute")
                 .Set("Voice chat", E(Tweaks, "Mute", "Voice Chat"), null, "You don't hear other players talk.")
                 .Set("Text chat", E(Tweaks, "Mute", "Text Chat"), null, "Chat messages of other players are not shown. Yours still are.")
                 .Set("Taunts", E(Tweaks, "Mute", "Taunts"), null, "You don't hear other players taunt. Yours you still hear.");
                if (p.Rows.Count > 3) pages.Add(p);

            }

            // ----- Audio -----
            {
                var p = new MenuPage(null, "Audio", "Hitsounds, killsounds, gun volume.");
                // Pairs of setting name and shown label, walked two at a time.
                var heard = new[] { "Hit Sound", "Hitsound", "Head Hit Sound", "Headshot hitsound",
                    "Kill Sound", "Killsound", "Melee Kill Sound", "Melee killsound" };
                for (int i = 0; i < heard.Length; i += 2)
                {
                    var name = heard[i];
                    var pick = E(Sounds, "Sounds", name);
                    // i takes 0, 2, 4 and 6. A heading goes before i = 0 (Hits) and before i = 4
                    // (Kills).
                    if (i % 4 == 0) p.Head(i == 0 ? "Hits" : "Kills");
                    // The folder name is the setting name without spaces plus "s": Head Hit Sound
                    // gives HeadHitSounds. The volume row is out of reach while None is picked.
                    p.Set(heard[i + 1], pick, null, "You hear each one as you go through the list. Add your own sound files to plugins/MONOLITH/" + name.Replace(" ", "") + "s.")
                     .Set(heard[i + 1] + " volume", E(Sounds, "Sounds", name + " Volume"),
                        Unless(() => !Is(pick, "None"), "No sound is picked."));
                    // When the sound plugin reports no folder, Opens gets null and the row gets no
                    // folder action.
                    var snd = CombatSounds.CombatSoundsPlugin.Folder;
                    Opens(p, pick, snd == null ? null : System.IO.Path.Combine(snd, name.Replace(" ", "") + "s"));
                }
                p.Head("Guns").Set("Gun sound volume", E(Sounds, "Guns", "Gun Sound Volume"), null, "Shots, reloads, clicks, casings.");
                if (p.Rows.Count > 3) pages.Add(p);
            }

            // ----- Controls -----
            {
                var p = new MenuPage(null, "Controls", "Sensitivity in cm/360, extra keybinds, taunts.");
                var on = E(Sens, "Sensitivity", "Enabled");
                // The DPI, cm/360 and multiplier rows need the cm/360 switch on. A missing switch
                // also puts them out of reach.
                var off = Unless(() => On(on), "Sensitivity in cm/360 is off.");
                p.Head("Mouse")
                 .Set("Sensitivity in cm/360", on, null, "Turn it off to use the game's sensitivity.")
                 .Set("Mouse DPI", E(Sens, "Sensitivity", "Mouse DPI"), off, "The DPI of your mouse.")
                 .Set("cm/360", E(Sens, "Sensitivity", "cm/360"), off, "How far you move the mouse for one full turn.")
                 .Set("ADS multiplier", E(Sens, "Sensitivity", "ADS Multiplier"), off, "1 feels the same as hip fire.")
                 .Set("Scoped multiplier", E(Sens, "Sensitivity", "Scoped Multiplier"), off, "1 feels the same as hip fire.")
                 .Head("Keybinds")
                 .Key("Second jump key", Keys.Jump1, "not set", "Works next to your own jump key. Press E, then a key, mouse button or scroll.")
                 .Key("Third jump key", Keys.Jump2, "not set", "Put scroll up on one and scroll down on the other to jump with the whole wheel. Press E, then a key, mouse button or scroll.")
                 .Key("Swap weapons", Keys.Swap, "scroll wheel", "Same as Swap in the game's settings. Press E, then a key or mouse button, or scroll to use the wheel.");
                // The last row is checked first, so SyncSwap is attached only to the Swap row and
                // never to another row.
                if (p.Rows.Count > 0 && p.Rows[p.Rows.Count - 1].Entry == Keys.Swap)
                    p.Rows[p.Rows.Count - 1].If = Keys.SyncSwap;
                p.Head("Taunts");
                for (int i = 0; i < Keys.Taunt.Length; i++)
                    p.Key("Taunt " + (i + 1), Keys.Taunt[i], "key " + ((i + 1) % 10), "Press E, then its new key. Enter sets no key.");
                if (p.Rows.Count > 3) pages.Add(p);
            }

            // ----- Performance -----
            {
                var p = new MenuPage(null, "Performance", "More FPS, steadier frames.");
                p.Head("Graphics")
                 .Set("Reduce VFX+", E(Tweaks, "World", "Reduce VFX+"), null, "Fewer effects for more FPS: no shadows, rain or screen effects, fewer lights and particles.")
                 .Set("No post-processing", E(Tweaks, "World", "No Post-Processing"), null, "Turns off color grading and screen effects. Menus lose their blur and the brightness slider stops working.")
                 .Set("Lower textures", E(Tweaks, "World", "Lower Textures"), null, "Like picmip. 0 is full quality, 3 is the lowest.")
                 .Set("Anisotropic filtering", E(Tweaks, "World", "Anisotropic Filtering"), null, "Keeps textures sharp when seen at an angle, such as a floor further away. The game leaves it off.")
                 .Head("Engine")
                 .Set("Engine tweaks", E(Tweaks, "World", "Ultimate Tweaks"), null, "Fixes to the game's own code: more FPS and fewer stutters. Nothing you see, hear or send changes.")
                 .Set("Single camera viewmodel", E(View, "Viewmodel", "One Camera"), null, "Draws your weapon with the main camera instead of a second one. Slightly more FPS. Not used while you hold a melee weapon.")
                 .Set("FPS cap", FrameCap.On, null, "A steadier cap than the game's own: every frame is the same length. Not in the main menu.")
                 .Set("Max FPS", FrameCap.Fps, Unless(() => On(FrameCap.On), "FPS cap is off."), "Set it a bit below what your PC holds on busy maps.");
                // The page needs more than three rows, headings included only as far as Head adds
                // them.
                if (p.Rows.Count > 3) pages.Add(p);
            }

            // ----- Profiles -----
            try { pages.Add(Profiles.Page()); }
            catch (Exception e) { if (BundlePlugin.Log != null) BundlePlugin.Log.LogWarning("Profiles: " + e.Message); }

            // ----- General -----
            {
                var p = new MenuPage(null, "General", "Language, the menu key, menu animations, lobby options.");
                // The GG message row is out of reach while this switch is off or missing.
                var gg = E(Tweaks, "Menus", "Auto GG");
                p.Head("Menu")
                 .Set("Language / Язык", Lang.Pick, null, "")
                 .Set("Open this menu", BundleMenu.Key, null, "Press E, then the key.")
                 .Set("Fewer UI animations", E(Tweaks, "Menus", "Reduce UI Animations"), null, "No animations in menus and on the HUD.")
                 .Head("Lobby")
                 .Set("Enemy outlines when I host", Players.HostOutlines, null, "The game's lobby option, kept between launches. In other lobbies the host decides.")
                 .Set("Friendly fire when I host", Players.HostFriendlyFire, null, "The game's lobby option, kept between launches. In other lobbies the host decides.")
                 .Set("Hide default playlists", E(Tweaks, "Menus", "Hide Default Playlists"), null, "Only your own playlists show when you host.")
                 .Set("Auto GG", gg, null, "Says your message in the chat when a match ends.")
                 .Set("GG message", E(Tweaks, "Menus", "GG Message"), Unless(() => On(gg), "Auto GG is off."))
                 .Set("Join message", E(Tweaks, "Menus", "Join Message"), null, "The line everyone sees when you join. {name} is your name. Color and style tags work. Empty: the game's line.")
                 .Head("Credits");
                // Credit rows are plain Action rows with fixed text on the right and a line of
                // info. They are added directly, not through Set.
                p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Menu", Dyn = () => "Tessel", Info = "Menu inspired by the STRAFTAT theme for Far Manager by Tessel." });
                p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Slide timer", Dyn = () => "Brannock", Info = "Slide cooldown timer based on MovementPro by Brannock." });
                p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "No blood", Dyn = () => "Velto", Info = "No blood was originally made by Velto." });
                p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Interaction prompts", Dyn = () => "Ormund", Info = "Interaction prompt tweaks were originally made by Ormund." });
                p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Weapon outlines", Dyn = () => "Ormund", Info = "Weapon outline tweaks were originally made by Ormund." });
                p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Camera movement", Dyn = () => "Quillan", Info = "No tilt and the shake switches build on NoCameraRoll by Quillan." });
                p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Weapon camera", Dyn = () => "Falco", Info = "Weapon camera based on Minimal Viewmodels Reborn by Falco." });
                p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Mod Menu support", Dyn = () => "Falco", Info = "Works with mods made for Mod Menu by Falco." });
                if (p.Rows.Count > 3) pages.Add(p);
            }

            // The other mods' pages, unless the real Mod Menu shows them.
            try { var mods = RealModMenu() ? null : OtherMods(); if (mods != null) pages.Add(mods); }
            catch (Exception e) { if (BundlePlugin.Log != null) BundlePlugin.Log.LogWarning("Other mods: " + e.Message); }
            // Logged only when something was missed and a logger exists.
            if (Missing.Count > 0 && BundlePlugin.Log != null)
                BundlePlugin.Log.LogInfo("Menu: " + Missing.Count + " settings it has a row for were not found (a mod not loaded or renamed): " + string.Join("; ", Missing.ToArray()));
            return pages;
        }
    }
}
