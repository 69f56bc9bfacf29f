/*
 * Keeps named snapshots of BepInEx config values, each keyed by a hash of mod, section and key, in
 * an in-memory list. The list is stored as one encoded line per profile in a text file in the
 * config folder, and single profiles travel through the clipboard. Items picks the settings that
 * take part from each listed mod's config file plus this mod's own. Capture reads those settings
 * into a Profile, and Apply writes a Profile back, with GameConfig handling the game's own values
 * in the same dictionary. Load, Import and the preset rows first store the current state under a
 * reserved snapshot name, which Undo swaps with the live state, so pressing it again redoes. Read
 * must run before the list is used; Page calls it, then Fill rebuilds the menu rows after each
 * action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Monolith
{
    // Saved, shareable configs: the settings of every mod in the Mods list and this one,
    // put into one line of text a friend can paste.
    internal static class Profiles
    {
        /// <summary>
        /// Profiles in file order. Put and Find keep names unique without regard to case. The undo
        /// snapshot lives here too, under Before, and Fill hides it from the saved list.
        /// </summary>
        internal static readonly List<Profile> All = new List<Profile>();

        /// <summary>
        /// Values maps a setting id to its serialized text. Capture stores ordinary settings only
        /// when they differ from their default, so on Apply an absent id means "back to default".
        /// </summary>
        internal sealed class Profile
        {
            public string Name;
            public readonly Dictionary<uint, string> Values = new Dictionary<uint, string>();
        }

        /// <summary>
        /// Game marks the two outline entries. Capture always stores them, and Apply never resets
        /// them when a profile lacks them. Key marks keybind settings, which Apply skips unless
        /// keys are requested.
        /// </summary>
        private struct Item
        {
            public uint Id;
            public ConfigEntryBase Entry;
            public bool Game;
            public bool Key;
        }

        private const string Tag = "MONOLITH:";
        /// <summary>
        /// The mod id whose config file Items leaves out of every profile.
        /// </summary>
        private const string NotMine = "brarafen.straftat.truesens";
        private static string FilePath
        {
            get { return Path.Combine(Paths.ConfigPath, "brarafen.straftat.monolith.profiles.txt"); }
        }

        // An id from the three names. FNV-1a, so it is the same on every machine: a key by meaning
        // rather than by position, since positions move when a mod is added.
        internal static uint IdOf(string mod, string section, string key)
        {
            return Id(mod, new ConfigDefinition(section, key));
        }

        /// <summary>
        /// Each of the three strings is hashed char by char and followed by '|', so ("ab","c") and
        /// ("a","bc") hash "ab|c|" and "a|bc|" and get different ids. The uint multiply wraps
        /// modulo 2^32 in C#'s default unchecked context.
        /// </summary>
        private static uint Id(string mod, ConfigDefinition d)
        {
            uint hash = 2166136261u;
            foreach (string s in new[] { mod, d.Section, d.Key })
            {
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    hash = (hash ^ c) * 16777619u;
                }
                hash = (hash ^ '|') * 16777619u;
            }
            return hash;
        }

        /// <summary>
        /// Builds the list of settings a profile covers, in a fixed order: the listed mods in
        /// MenuLayout order, then this mod last. Capture, Apply and Differs each call it fresh, so
        /// a newly loaded mod's settings join without any registration.
        /// </summary>
        private static List<Item> Items()
        {
            var list = new List<Item>();
            var done = new HashSet<uint>();
            var files = new List<KeyValuePair<string, ConfigFile>>();
            foreach (string mod in MenuLayout.Mods)
                if (mod != NotMine) files.Add(new KeyValuePair<string, ConfigFile>(mod, MenuLayout.File(mod)));
            files.Add(new KeyValuePair<string, ConfigFile>("brarafen.straftat.monolith", MenuLayout.File("brarafen.straftat.monolith")));
            foreach (KeyValuePair<string, ConfigFile> mf in files)
            {
                ConfigFile f = mf.Value;
                // A mod for which MenuLayout.File gives null contributes nothing.
                if ((object)f == null) continue;
                foreach (ConfigDefinition def in f.Keys)
                {
                    ConfigEntryBase e = f[def];
                    if ((object)e == null) continue;
                    // Internal and Configs sections in any mod never enter a profile; this mod's
                    // Menu section is also left out on the next line.
                    if (def.Section == "Internal" || def.Section == "Configs") continue;
                    if (mf.Key == "brarafen.straftat.monolith" && def.Section == "Menu") continue;
                    // Hidden entries, the menu key, the swap key and any Join Message setting stay
                    // out of shared configs.
                    if (BundleMenu.Hidden.Contains(e) || (object)e == BundleMenu.Key || (object)e == Keys.Swap || def.Key == "Join Message") continue;
                    string desc = e.Description != null ? e.Description.Description : null;
                    // Settings whose description contains the phrase "Not used since" are treated
                    // as retired and skipped.
                    if (desc != null && desc.IndexOf("Not used since", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    uint id = Id(mf.Key, def);
                    // The first item with a given id wins. A mod listed twice, or a hash
                    // collision, drops the later entry.
                    if (!done.Add(id)) continue;
                    // Anything in a Keys section, or typed as KeyCode or KeyboardShortcut, counts
                    // as a keybind.
                    bool key = def.Section == "Keys" || e.SettingType == typeof(KeyCode) || e.SettingType == typeof(KeyboardShortcut);
                    list.Add(new Item
                    {
                        Id = id,
                        Entry = e,
                        Key = key,
                        Game = (object)e == Players.EnemyOutline || (object)e == Players.TeamOutline,
                    });
                }
            }
            return list;
        }

        // How many settings a preset sets away from the defaults, keys and always-kept settings left out.
        private static int Differs(Profile p)
        {
            int n = 0;
            foreach (Item it in Items())
            {
                if (it.Key || it.Game) continue;
                if (!p.Values.ContainsKey(it.Id)) continue;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Both sides of every default comparison are text from the TOML converter, so the compared
        /// values are strings, not boxed objects.
        /// </summary>
        private static string DefaultText(ConfigEntryBase e)
        {
            return TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType);
        }

        // A name goes into a line separated at colons, so no control characters and no colons.
        internal static string Clean(string name)
        {
            // At most 24 characters are kept, counting only the characters that survive the
            // filter. Example: "  My:Cfg\t " trims to "My:Cfg", then drops the colon to give
            // "MyCfg".
            var r = new StringBuilder();
            string s = (name ?? "").Trim();
            for (int i = 0; i < s.Length && r.Length < 24; i++)
            {
                char c = s[i];
                if (c >= ' ' && c != ':' && c != 0x7f) r.Append(c);
            }
            return r.ToString().Trim();
        }

        // Case-insensitively.
        internal static Profile Find(string name)
        {
            // Returns the first match, which is the only one as long as all additions go through
            // Put.
            foreach (Profile p in All)
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>
        /// Example: a slider left at its default is omitted, while a keybind or outline color is
        /// stored even at its default. GameConfig.Capture then adds the game's own values to the
        /// same dictionary.
        /// </summary>
        internal static Profile Capture(string name)
        {
            var p = new Profile { Name = name };
            foreach (Item it in Items())
            {
                string v = it.Entry.GetSerializedValue();
                if (it.Game || it.Key || v != DefaultText(it.Entry)) p.Values[it.Id] = v;
            }
            GameConfig.Capture(p.Values);
            return p;
        }

        /// <summary>
        /// Whether keybinds load follows the Include keybinds setting.
        /// </summary>
        internal static int Apply(Profile p)
        {
            return Apply(p, GameConfig.TakeKeys.Value);
        }

        /// <summary>
        /// Returns how many entries actually changed, plus GameConfig's own count.
        /// </summary>
        internal static int Apply(Profile p, bool keys)
        {
            int n = 0;
            var files = new List<ConfigFile>();
            var saved = new List<bool>();
            List<Item> items = Items();
            // Saving is held back during the load, so each file is written once rather than once per setting.
            foreach (Item it in items)
            {
                // Each distinct file is recorded once, together with its original flag, so the
                // finally block can restore the flag at the matching index.
                if (!files.Contains(it.Entry.ConfigFile))
                {
                    files.Add(it.Entry.ConfigFile);
                    saved.Add(it.Entry.ConfigFile.SaveOnConfigSet);
                    it.Entry.ConfigFile.SaveOnConfigSet = false;
                }
            }
            // Cleared in finally, so an exception during the load cannot leave the flag set.
            CombatSounds.CombatSoundsPlugin.Quiet = true;
            try
            {
                foreach (Item it in items)
                {
                    if (it.Key && !keys) continue;
                    string text;
                    // A value missing from an older profile loads as the default, so a profile older
                    // than a setting does not keep that setting where it was.
                    if (!p.Values.TryGetValue(it.Id, out text))
                    {
                        // Keys and outlines missing from a profile are left as they are, not
                        // reset.
                        if (it.Game || it.Key) continue;
                        text = DefaultText(it.Entry);
                    }
                    // Values that already match are skipped, so n counts only real changes and no
                    // redundant set is made.
                    if (it.Entry.GetSerializedValue() == text) continue;
                    // A value the entry rejects is skipped silently and not counted; the remaining
                    // settings still load.
                    try { it.Entry.SetSerializedValue(text); n++; }
                    catch { }
                }
            }
            finally
            {
                CombatSounds.CombatSoundsPlugin.Quiet = false;
                // Each file gets its own flag back and is saved exactly once. A failed save is
                // ignored so the other files are still written.
                for (int i = 0; i < files.Count; i++)
                {
                    files[i].SaveOnConfigSet = saved[i];
                    try { files[i].Save(); } catch { }
                }
            }
            return n + GameConfig.Apply(p.Values, keys);
        }

        // One line: the tag, the name, then a version, the name and the values, base64.
        internal static string Encode(Profile p)
        {
            // Layout: version byte 1, the name, a ushort count, then pairs of uint id and string.
            // BinaryWriter prefixes each string with its UTF-8 length. The name also appears in
            // clear text before the base64, but Decode reads only the copy inside the payload.
            using (var m = new MemoryStream())
            using (var w = new BinaryWriter(m, Encoding.UTF8))
            {
                w.Write((byte)1);
                w.Write(p.Name);
                w.Write((ushort)p.Values.Count);
                foreach (KeyValuePair<uint, string> kv in p.Values)
                {
                    w.Write(kv.Key);
                    w.Write(kv.Value);
                }
                w.Flush();
                return Tag + p.Name + ":" + Convert.ToBase64String(m.ToArray());
            }
        }

        // Whole and sane or nothing.
        internal static Profile Decode(string text)
        {
            // The tag may appear anywhere and in any case, so chat text pasted before it is
            // ignored. The clear-text name runs up to the first colon after the tag and is not
            // used.
            if (string.IsNullOrEmpty(text)) return null;
            int i = text.IndexOf(Tag, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            text = text.Substring(i + Tag.Length);
            int c = text.IndexOf(':');
            if (c < 0) return null;

            // Base64 alphabet only, so whatever a paste added after it is left out.
            var b64 = new StringBuilder();
            // Spaces, tabs and line breaks inside the base64 are skipped, so a wrapped paste still
            // decodes. Any other character ends the data.
            for (int j = c + 1; j < text.Length; j++)
            {
                char ch = text[j];
                if (char.IsLetterOrDigit(ch) || ch == '+' || ch == '/' || ch == '=') b64.Append(ch);
                else if (ch != ' ' && ch != '\r' && ch != '\n' && ch != '\t') break;
            }
            try
            {
                using (var m = new MemoryStream(Convert.FromBase64String(b64.ToString())))
                using (var r = new BinaryReader(m, Encoding.UTF8))
                {
                    // Only version 1 is accepted; anything else yields null.
                    if (r.ReadByte() != 1) return null;
                    // The name goes through Clean, so colons or control characters in a crafted
                    // payload cannot reach the file line. An empty result becomes "imported".
                    var p = new Profile { Name = Clean(r.ReadString()) };
                    if (p.Name.Length == 0) p.Name = "imported";
                    int n = r.ReadUInt16();
                    // A repeated id keeps its last value. A truncated payload throws during
                    // reading and the catch turns that into null; extra trailing bytes are
                    // ignored.
                    for (int k = 0; k < n; k++)
                    {
                        uint id = r.ReadUInt32();
                        p.Values[id] = r.ReadString();
                    }
                    return p;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs at most once per session. The flag is set before the try, so a failed read is not
        /// retried. Lines that fail to decode are skipped, and for duplicate names the earlier line
        /// wins.
        /// </summary>
        internal static void Read()
        {
            if (_read) return;
            _read = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    Profile p = Decode(line);
                    if (p != null && Find(p.Name) == null) All.Add(p);
                }
            }
            catch (Exception e) { BundlePlugin.Log.LogWarning("Configs could not be read: " + e.Message); }
        }
        private static bool _read;

        // Writes the whole file rather than editing one line in it.
        private static void Write()
        {
            // Encodes every profile in All, including the undo snapshot, so the undo survives a
            // restart.
            try
            {
                var lines = new List<string>();
                foreach (Profile p in All) lines.Add(Encode(p));
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch (Exception e) { BundlePlugin.Log.LogWarning("Configs could not be saved: " + e.Message); }
        }

        /// <summary>
        /// A profile with the same name, in any case, is replaced at its old position; otherwise
        /// the new one goes to the end.
        /// </summary>
        private static void Put(Profile p)
        {
            Profile old = Find(p.Name);
            if (old != null) { All[All.IndexOf(old)] = p; }
            else All.Add(p);
        }

        /// <summary>
        /// The name is checked against existing profiles before Put, so the message can say whether
        /// one was replaced.
        /// </summary>
        internal static string SaveAs(string name)
        {
            name = Clean(name);
            if (name.Length == 0) return Lang.T("No name given, nothing saved.");
            bool was = Find(name) != null;
            Put(Capture(name));
            Write();
            return Lang.T(was ? "Overwrote " : "Saved ") + name + ".";
        }

        /// <summary>
        /// The current state is stored as the undo snapshot and written before anything changes.
        /// Resetting _undone makes Fill show Undo rather than Redo.
        /// </summary>
        internal static string Load(Profile p)
        {
            Put(Capture(Before));
            Write();
            _undone = false;
            int n = Apply(p);
            return Loaded(p.Name, n) + Lang.T(WhatYouHad);
        }

        // Straight back to what was there before the last load, keybinds with it, and again for redo.
        // One snapshot is enough: redo is just more undo.
        internal static string Undo()
        {
            // Trace: prev is the stored snapshot. The current state is captured under the same
            // name, replacing prev in All, and written. prev is put back into that slot while it
            // is applied with keys forced on. Then the fresh capture takes the slot again and is
            // written, so the next Undo restores the state that was just left.
            Profile prev = Find(Before);
            if (prev == null) return Lang.T("Nothing to undo.");
            // What is there now becomes the snapshot in its place, so a second press brings it back.
            Put(Capture(Before));
            Write();
            Profile now = Find(Before);
            All[All.IndexOf(now)] = prev;
            Apply(prev, true);
            All[All.IndexOf(prev)] = now;
            Write();
            _undone = !_undone;
            return Lang.T(_undone ? "Back to what you had before the last load." : "The load is back.");
        }

        /// <summary>
        /// Reserved profile name for the undo snapshot. Fill hides it and Import renames anything
        /// that clashes with it.
        /// </summary>
        private const string Before = "previous config";
        /// <summary>
        /// Flips on each Undo and is reset to false by every load or import; Fill uses it to label
        /// the row.
        /// </summary>
        private static bool _undone;
        private const string WhatYouHad = " Undo load brings back what you had.";

        // The shipped preset.
        private static readonly string[,] Brarafen =
        {
            { "brarafen.straftat.ezcrosshair",     "Crosshair",         "Crosshair",                 "plus" },
            { "brarafen.straftat.ezcrosshair",     "Crosshair",         "Color",                     "FF00FFFF" },
            { "brarafen.straftat.ezcrosshair",     "Crosshair",         "Show While Scoped",         "true" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel",         "Viewmodel FOV",             "80" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel",         "Viewmodel Y Offset",        "-1.250001" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel",         "Viewmodel Z Offset",        "1.6" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel",         "Viewmodel Sway Scale",      "0" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel",         "Viewmodel Bob Scale",       "0.35" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel",         "One Camera",                "true" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 1",          "Weapon",                    "Katana" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 1",          "Invisible Arms",            "true" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 1",          "Viewmodel FOV",             "90" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 1",          "Viewmodel Y Offset",        "-1" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 1",          "Viewmodel Z Offset",        "5" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 2",          "Weapon",                    "Flamberge" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 2",          "Invisible Arms",            "true" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 2",          "Viewmodel FOV",             "90" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 2",          "Viewmodel Y Offset",        "-1" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 2",          "Viewmodel Z Offset",        "5" },
            { "brarafen.straftat.galrobex",    "Bullet Trails",     "Hide My Trails",            "true" },
            { "brarafen.straftat.galrobex",    "HUD",               "Static Hitmarkers",         "true" },
            { "brarafen.straftat.galrobex",    "HUD",               "Same Headshot Animation",   "true" },
            { "brarafen.straftat.galrobex",    "HUD",               "Hitmarker Shotgun Color",   "FFFFFFFF" },
            { "brarafen.straftat.galrobex",    "HUD",               "Hide Near Miss Vignette",   "true" },
            { "brarafen.straftat.galrobex",    "Interaction",       "Hide Key Prompt",           "true" },
            { "brarafen.straftat.galrobex",    "Interaction",       "Prompt Scale",              "0.8" },
            { "brarafen.straftat.galrobex",    "Menus",             "Hide Default Playlists",    "true" },
            { "brarafen.straftat.galrobex",    "Menus",             "Reduce UI Animations",      "true" },
            { "brarafen.straftat.galrobex",    "Viewmodel",         "No Viewmodel Climb",        "true" },
            { "brarafen.straftat.galrobex",    "Viewmodel",         "No Bullet Casings",         "true" },
            { "brarafen.straftat.galrobex",    "World",             "Reduce VFX+",               "true" },
            { "brarafen.straftat.galrobex",    "World",             "No Post-Processing",        "true" },
            { "brarafen.straftat.nogore",          "Bodies",            "Hide Ragdolls",             "true" },
            { "brarafen.straftat.nogore",          "Bodies",            "Hide Dropped Hats",         "true" },
            { "brarafen.straftat.nogore",          "Blood",             "No Hit Blood",              "true" },
            { "brarafen.straftat.nogore",          "Blood",             "No Blood Stains",           "true" },
            { "brarafen.straftat.combatsounds",    "Sounds",            "Hit Sound",                 "keyboard hit" },
            { "brarafen.straftat.combatsounds",    "Sounds",            "Head Hit Sound",            "keyboard hs" },
            { "brarafen.straftat.combatsounds",    "Sounds",            "Melee Kill Sound",          "sword cut" },
            { "brarafen.straftat.combatsounds",    "Sounds",            "Melee Kill Sound Volume",   "150" },
            { "brarafen.straftat.combatsounds",    "Guns",              "Gun Sound Volume",          "25" },
            { "brarafen.straftat.monolith",        "Players",           "Enemy Outline Color",       "FFFF00FF" },
            { "brarafen.straftat.monolith",        "Players",           "Team Outline Color",        "000000FF" },
            { "brarafen.straftat.monolith",        "Players",           "Enemy Outlines In My Lobbies", "true" },
            { "brarafen.straftat.monolith",        "Frame Cap",         "FPS",                       "390" },
        };

        /// <summary>
        /// Lang.Ru chooses the separator between the name and the count.
        /// </summary>
        private static string Loaded(string name, int n)
        {
            return Lang.T("Loaded ") + name + (Lang.Ru ? ". " : ": ") + Lang.Count(n, " setting changed", " settings changed", "Settings changed: ") + ".";
        }

        /// <summary>
        /// Ordinary settings missing from rows load as their defaults, while keys and outlines
        /// missing from rows stay put. So an empty table resets every mod setting except those.
        /// </summary>
        private static string LoadMade(string name, string[,] rows)
        {
            Profile made = Made(name, rows);
            Put(Capture(Before));
            Write();
            _undone = false;
            int n = Apply(made);
            return Loaded(name, n) + Lang.T(WhatYouHad);
        }

        // Named after the Steam persona when there is one.
        internal static string ExportNow()
        {
            // If the Steam call throws, or gives a name that cleans to empty, the export is named
            // "shared".
            string name = "";
            try { name = Clean(Steamworks.SteamFriends.GetPersonaName() ?? ""); } catch { }
            return Export(Capture(name.Length > 0 ? name : "shared"));
        }

        internal static void Refill()
        {
            // Does nothing until Page has built the menu at least once.
            if (_page != null) Fill();
        }

        /// <summary>
        /// The page object is made once and reused; Read runs first so the saved list is loaded
        /// before Fill shows it.
        /// </summary>
        internal static MenuPage Page()
        {
            Read();
            if (_page == null) _page = new MenuPage(null, "Configs", "Save, load and share configs: every setting, the game's included. Sensitivity is never included.");
            Fill();
            return _page;
        }

        private static MenuPage _page;

        /// <summary>
        /// Rebuilds every row from scratch. Handlers that change All or the undo state call Fill
        /// again so the menu reflects the change; the export handlers change nothing and do not.
        /// </summary>
        private static void Fill()
        {
            MenuPage p = _page;
            p.Rows.Clear();
            p.Cur = null;

            if (Find(Before) != null)
            {
                // The same row flips to Redo once there is an undo to take back.
                p.Rows.Add(_undone
                    ? new MenuRow { Kind = RowKind.Action, Label = "Redo load", Info = "Back to the config you loaded last.", Take = delegate(string s) { string r = Undo(); Fill(); return r; } }
                    : new MenuRow { Kind = RowKind.Action, Label = "Undo load", Info = "Back to what you had before the last load or import, keybinds included.", Take = delegate(string s) { string r = Undo(); Fill(); return r; } });
            }

            p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Save as new", Ask = "name", Info = "Saves your current config under a name. A config with the same name is replaced.",
                Take = delegate(string s) { string r = SaveAs(s); Fill(); return r; } });
            p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Export to clipboard", Info = "Your config as one line of text. Paste it to a friend.",
                Take = delegate(string s) { return ExportNow(); } });
            p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Import from clipboard", Info = "Copy a line from a friend (it starts with MONOLITH:), then press Enter here. It is saved under its name.",
                Take = delegate(string s) { string r = Import(); Fill(); return r; } });
            p.Rows.Add(new MenuRow { Kind = RowKind.Entry, Label = "Include keybinds", Entry = GameConfig.TakeKeys });

            bool headed = false;
            foreach (Profile each in All)
            {
                // Each delegate below captures pr, so it acts on its own profile.
                Profile pr = each;
                if (string.Equals(pr.Name, Before, StringComparison.OrdinalIgnoreCase)) continue;
                if (!headed) { p.Head("Saved", null); headed = true; }
                // Each saved profile gets its own subpage, headed with its Differs count.
                MenuPage page = new MenuPage(p, pr.Name, Lang.Count(Differs(pr), " setting differs from the defaults.", " settings differ from the defaults.", "Differences from the defaults: ") + (Lang.Ru ? "." : ""));
                page.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Load", Info = "Loads everything except sensitivity. Keybinds only when Include keybinds is on.",
                    Take = delegate(string s) { string r = Load(pr); Fill(); return r; } });
                page.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Export to clipboard", Info = "This config as one line of text. Paste it to a friend.",
                    Take = delegate(string s) { return Export(pr); } });
                page.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Overwrite", Confirm = true, Info = "Saves your current config under this name.",
                    Take = delegate(string s) { string r = SaveAs(pr.Name); Fill(); return r; } });
                page.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Delete", Confirm = true, Info = "",
                    Take = delegate(string s) { string r = Delete(pr); Fill(); return r; } });
                p.Go(page, null, null);
            }

            p.Head("Presets", null);
            p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Brarafen", Confirm = true, Info = "The config Brarafen plays with, except sensitivity and keys.",
                Take = delegate(string s) { string r = LoadMade("Brarafen", Brarafen); Fill(); return r; } });
            // A table with zero rows gives a profile with no values at all.
            p.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Defaults", Confirm = true, Info = "Every mod setting back to its default, except keys and outline colors. The game's own settings stay as they are.",
                Take = delegate(string s) { string r = LoadMade("Defaults", new string[0, 4]); Fill(); return r; } });
        }

        /// <summary>
        /// Ids are built through Id exactly as Items does, so a row matches a live setting only if
        /// all three names match exactly. The item loop in Apply skips rows for mods that are not
        /// present.
        /// </summary>
        private static Profile Made(string name, string[,] rows)
        {
            var p = new Profile { Name = name };
            for (int i = 0; i < rows.GetLength(0); i++)
                p.Values[Id(rows[i, 0], new ConfigDefinition(rows[i, 1], rows[i, 2]))] = rows[i, 3];
            return p;
        }

        internal static string Export(Profile p)
        {
            try
            {
                // Writes to the system clipboard through Unity; a failure is reported in the
                // returned message instead of thrown.
                GUIUtility.systemCopyBuffer = Encode(p);
                return Lang.T("Copied. Paste it to a friend. They copy the line and use Import from clipboard.");
            }
            catch (Exception e) { return Lang.T("Could not reach the clipboard: ") + e.Message; }
        }

        internal static string Delete(Profile p)
        {
            // Removes by reference and rewrites the whole file.
            All.Remove(p);
            Write();
            return Lang.T("Deleted ") + p.Name + ".";
        }

        /// <summary>
        /// Order: read the clipboard, decode, rename a clash with the snapshot, store the snapshot,
        /// make the name unique, then save, apply and write once.
        /// </summary>
        internal static string Import()
        {
            string text;
            try { text = GUIUtility.systemCopyBuffer; }
            catch (Exception e) { return Lang.T("Could not reach the clipboard: ") + e.Message; }
            Profile p = Decode(text);
            if (p == null) return Lang.T("No config on the clipboard. Copy the whole line, from MONOLITH: to the end.");
            // A name that clashes with the undo snapshot is renamed.
            if (string.Equals(p.Name, Before, StringComparison.OrdinalIgnoreCase)) p.Name = "imported";
            // A fresh snapshot before the load, so Undo goes back to what was there before this import.
            Put(Capture(Before));
            _undone = false;
            string baseName = p.Name;
            // Example: if "abc" exists, the import becomes "abc 2", then "abc 3", and so on up to
            // "abc 99". The base is cut to 21 characters so that the suffix still fits the
            // 24-character limit. If every suffix is taken, Put replaces the profile named "abc
            // 99".
            for (int n = 2; Find(p.Name) != null && n < 100; n++)
                p.Name = Clean((baseName.Length > 21 ? baseName.Substring(0, 21) : baseName)) + " " + n;
            Put(p);
            int changed = Apply(p);
            // A single write saves both the snapshot and the imported profile, after the apply.
            Write();
            return Loaded(p.Name, changed) + Lang.T(WhatYouHad);
        }
    }
}
