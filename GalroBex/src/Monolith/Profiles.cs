/*
 * Keeps named snapshots of mod and game settings, writes them one per line to a text file in the
 * config folder, and moves them through the clipboard as a tagged base64 line. Items picks the
 * config entries that count and gives each one a hash id built from mod, section and key. Capture
 * reads the current values into a Profile under those ids, Apply writes a Profile back, and Encode
 * and Decode turn a Profile into text and back. Load and Import first store the live settings
 * under a reserved name, and Undo swaps that entry with the live settings. The static list All is
 * shared state: Read fills it once, Write rewrites the whole file from it, and Fill rebuilds the
 * menu page from it after each action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace Monolith
{
    /*
     * Every setting of the mod in one text, as a config someone plays with.
     *
     * A config holds the settings that differ from their defaults, plus the game's own settings,
     * outline colours, sensitivity and key binds. Save it under a name, load it, put it on the
     * clipboard for a friend. On the clipboard the whole thing is one line starting with MONOLITH:.
     */
    internal static class Profiles
    {
        /// <summary>
        /// Values maps an entry id from Id to the entry's serialized text; ids with no matching
        /// entry are kept as they are, so Encode writes them out again.
        /// </summary>
        internal sealed class Profile { public string Name; public readonly Dictionary<uint, string> Values = new Dictionary<uint, string>(); }

        /// <summary>
        /// Saved configs in file order, including the reserved entry named by Before; Find, Put and
        /// Delete all work on this list.
        /// </summary>
        internal static readonly List<Profile> All = new List<Profile>();

        /// <summary>
        /// Prefix of an exported line; Decode looks for it anywhere in the text, so words pasted
        /// before it are ignored.
        /// </summary>
        private const string Tag = "MONOLITH:";
        /// <summary>
        /// Mod key whose entries Items marks as both Control and Game, so they are only loaded with
        /// controls and are never reset to a default.
        /// </summary>
        private const string Sens = "brarafen.straftat.truesens";
        /// <summary>
        /// Reserved name under which Load and Import store the settings from before they run; Fill
        /// hides it from the saved list, and Import renames an incoming config that uses it.
        /// </summary>
        private const string Before = "previous config";
        /// <summary>
        /// Set on the first Read, so the file is parsed only once per session even though each Page
        /// call reads.
        /// </summary>
        private static bool _read;
        // whether the last Undo went back to the config from before the load
        private static bool _undone;
        /// <summary>
        /// Created once by Page; Refill does nothing until it exists.
        /// </summary>
        private static MenuPage _page;

        // brings configs from older versions in line with the current settings
        private static void AsBefore(Profile p)
        {
            // An old flag is turned into the current value: "true" becomes "0" for the newer
            // entry, and the old id is removed either way.
            string flash;
            if (p.Values.TryGetValue(StillHitmarkers, out flash))
            {
                p.Values.Remove(StillHitmarkers);
                if (flash == "true") p.Values[HitmarkerPop] = "0";
            }
            // A config without the recoil entry gets "true" written into it.
            if (!p.Values.ContainsKey(Recoil)) p.Values[Recoil] = "true";
            // A config that already has the slide value is taken as current, and the FOV split
            // below is skipped.
            if (p.Values.ContainsKey(SlideFov)) return;
            string text;
            int sprint;
            // A missing or unparsable sprint value counts as 0; for example "10" gives slide 8 (10
            // × 0.8) and sprint-slide 10, while no value gives 0 for all three.
            if (!p.Values.TryGetValue(SprintFov, out text) || !int.TryParse(text, out sprint)) sprint = 0;
            p.Values[SprintFov] = sprint.ToString();
            p.Values[SlideFov] = Mathf.RoundToInt(sprint * 0.8f).ToString();
            p.Values[SprintSlideFov] = sprint.ToString();
        }

        internal static uint IdOf(string mod, string section, string key)
        {
            return Id(mod, new ConfigDefinition(section, key));
        }

        private static uint Id(string mod, ConfigDefinition d)
        {
            // 32-bit FNV-1a over mod, section and key; a setting keeps the same id across sessions
            // and machines as long as those three strings stay the same.
            uint hash = 2166136261u;
            foreach (string part in new[] { mod, d.Section, d.Key })
            {
                for (int i = 0; i < part.Length; i++) { hash = (hash ^ part[i]) * 16777619u; }
                // A separator after each part keeps ("ab","c") and ("a","bc") from hashing alike.
                hash = (hash ^ '|') * 16777619u;
            }
            return hash;
        }

        // the entries that belong in a config: everything of the mod and the game, plus key binds
        private static List<Item> Items()
        {
            // Rebuilt on every call from the live config files, so Capture, Apply and Differs
            // always see the current set of entries.
            var items = new List<Item>();
            var seen = new HashSet<uint>();
            var files = new List<KeyValuePair<string, ConfigFile>>();
            foreach (string mod in MenuLayout.Mods)
                files.Add(new KeyValuePair<string, ConfigFile>(mod, MenuLayout.File(mod)));
            // The mod's own file is added last; if it is also in MenuLayout.Mods, the seen set
            // below drops its second pass.
            files.Add(new KeyValuePair<string, ConfigFile>("brarafen.straftat.monolith", MenuLayout.File("brarafen.straftat.monolith")));
            foreach (var pair in files)
            {
                var file = pair.Value;
                if (file == null) continue;
                foreach (var d in file.Keys)
                {
                    var e = file[d];
                    // Internal bookkeeping and the saved configs themselves are never part of a
                    // config, so loading one cannot overwrite the configs list.
                    if (e == null || d.Section == "Internal" || d.Section == "Configs") continue;
                    // The menu section of the mod's own file is left out, so a loaded config does
                    // not change how the menu behaves.
                    if (pair.Key == "brarafen.straftat.monolith" && d.Section == "Menu") continue;
                    if (BundleMenu.Hidden.Contains(e) || e == BundleMenu.Key || d.Key == "Join Message") continue;
                    var desc = e.Description == null ? null : e.Description.Description;
                    // Entries whose description says they are no longer used are skipped, so
                    // configs do not carry dead settings.
                    if (desc != null && desc.IndexOf("Not used since", StringComparison.Ordinal) >= 0) continue;
                    uint id = Id(pair.Key, d);
                    // The first entry with a given id wins; later duplicates from a repeated file
                    // are dropped.
                    if (!seen.Add(id)) continue;
                    // A key bind is any entry in a Keys section or any entry typed as a key code
                    // or shortcut.
                    bool keys = d.Section == "Keys" || e.SettingType == typeof(KeyCode) || e.SettingType == typeof(KeyboardShortcut);
                    items.Add(new Item { Id = id, Entry = e, Key = keys, Control = pair.Key == Sens,
                        Game = pair.Key == Sens || e == Players.EnemyOutline || e == Players.TeamOutline,
                        Named = Array.IndexOf(AlwaysNamed, id) >= 0 });
                }
            }
            return items;
        }

        /// <summary>
        /// The flags decide how Capture, Apply and Differs treat an entry: Game and Key entries are
        /// stored always and left alone when missing, and Named entries are stored even when they
        /// equal the default.
        /// </summary>
        private struct Item
        {
            public uint Id;
            public ConfigEntryBase Entry;
            public bool Game;   // always stored, never reset to a default
            public bool Key;    // key bind
            public bool Control;// sensitivity, belongs with the keys
            public bool Named;  // always stored, even at its default
        }

        // How many of the settings in here differ from their defaults.
        private static int Differs(Profile p)
        {
            // Only mod settings count: key binds, game entries and ids missing from the config are
            // skipped. A Named entry counts only when it differs from its default, because Capture
            // stores those even at the default.
            int n = 0;
            string text;
            foreach (var item in Items())
            {
                if (item.Key || item.Game || !p.Values.TryGetValue(item.Id, out text)) continue;
                if (item.Named && text == DefaultText(item.Entry)) continue;
                n++;
            }
            return n;
        }

        private static string DefaultText(ConfigEntryBase e)
        {
            // The default in the same TOML text form that GetSerializedValue returns, so the two
            // strings can be compared directly.
            return TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType);
        }

        // Config names are trimmed, control-stripped, colon-free, max 24 chars
        internal static string Clean(string name)
        {
            // For example " a:b\tc " becomes "abc": the ends are trimmed, then colons, control
            // characters and DEL are dropped. The 24-character cap counts kept characters only.
            var sb = new StringBuilder();
            string all = (name ?? "").Trim();
            for (int i = 0; i < all.Length; i++)
            {
                char c = all[i];
                // Dropping ':' is what lets Decode treat the first colon after the tag as the end
                // of the name.
                if (c < ' ' || c == ':' || c == 127) continue;
                if (sb.Length >= 24) break;
                sb.Append(c);
            }
            // Trimmed again because cutting at 24 can leave a trailing space.
            return sb.ToString().Trim();
        }

        internal static Profile Find(string name)
        {
            // Case-insensitive, so "Main" and "main" are the same config for Put, SaveAs and
            // Import.
            foreach (var profile in All)
                if (string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase)) return profile;
            return null;
        }

        internal static Profile Capture(string name)
        {
            var p = new Profile { Name = name };
            foreach (var item in Items())
            {
                string text = item.Entry.GetSerializedValue();
                // Values at their default are left out unless the entry is Game, Key or Named,
                // which keeps configs short; a missing value later means "default" to Apply.
                if (item.Game || item.Key || item.Named || text != DefaultText(item.Entry)) p.Values[item.Id] = text;
            }
            // The game's own settings are added to the same dictionary by GameConfig.
            GameConfig.Capture(p.Values);
            return p;
        }

        internal static int Apply(Profile p)
        {
            return Apply(p, GameConfig.TakeKeys.Value);
        }

        /// <summary>
        /// Returns how many values actually changed, the mod's plus those GameConfig reports, which
        /// Loaded shows to the player.
        /// </summary>
        internal static int Apply(Profile p, bool keys)
        {
            int set = 0;
            // Each distinct config file is collected once, so it can be saved a single time at the
            // end rather than after every value.
            var files = new List<ConfigFile>();
            foreach (var item in Items())
            {
                if (files.Contains(item.Entry.ConfigFile)) continue;
                files.Add(item.Entry.ConfigFile);
            }
            var saveFlags = new List<bool>();
            foreach (var f in files) saveFlags.Add(f.SaveOnConfigSet);
            // Save-on-set is turned off during the loop; the old flags are kept in saveFlags at
            // the same indexes so the finally block can restore them.
            for (int i = 0; i < files.Count; i++) files[i].SaveOnConfigSet = false;
            // Held on only while values are written and reset in finally, even if a write throws.
            CombatSounds.CombatSoundsPlugin.Quiet = true;
            try
            {
                foreach (var item in Items())
                {
                    // keys and sensitivity only when asked for, everything else falls back to default
                    if (!keys && (item.Key || item.Control)) continue;
                    string text;
                    if (!p.Values.TryGetValue(item.Id, out text))
                    {
                        // A missing Game or Key value keeps what is there now; a missing mod value
                        // means its default. So an empty config, as in the Defaults preset, resets
                        // mod settings but keeps outlines, sensitivity and binds.
                        if (item.Game || item.Key) continue;
                        text = DefaultText(item.Entry);
                    }
                    // Values already equal are skipped and not counted, so reloading the same
                    // config reports 0 changes.
                    if (item.Entry.GetSerializedValue() == text) continue;
                    // A value that fails to parse is logged and skipped, and the rest of the
                    // config still loads.
                    try { item.Entry.SetSerializedValue(text); set++; }
                    catch (Exception e) { BundleMenu.Warn("loading a config value", e); }
                }
            }
            finally
            {
                CombatSounds.CombatSoundsPlugin.Quiet = false;
                for (int i = 0; i < files.Count; i++)
                {
                    files[i].SaveOnConfigSet = saveFlags[i];
                    // Every file is saved once here, even when nothing in it changed.
                    try { files[i].Save(); } catch (Exception e) { BundleMenu.Warn("saving settings", e); }
                }
            }
            return set + GameConfig.Apply(p.Values, keys);
        }

        // One line: the tag, the name, and the settings packed in base64.
        internal static string Encode(Profile p)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Format version byte; Decode rejects anything but 1.
                w.Write((byte)1);
                // BinaryWriter strings carry a length prefix, so names and values may hold any
                // character.
                w.Write(p.Name);
                // Entry count as an unsigned 16-bit number, followed by pairs of a 32-bit id and a
                // string value.
                w.Write((ushort)p.Values.Count);
                foreach (var pair in p.Values) { w.Write(pair.Key); w.Write(pair.Value); }
                w.Flush();
                // The name is also written in plain text between the tag and the base64 so people
                // can read it; Decode skips that part and takes the name from inside the data.
                return Tag + p.Name + ":" + Convert.ToBase64String(ms.ToArray());
            }
        }

        internal static Profile Decode(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int at = text.IndexOf(Tag, StringComparison.Ordinal);
            if (at < 0) return null;
            text = text.Substring(at + Tag.Length);
            // The first colon after the tag ends the plain name; Clean removes colons from names,
            // so this split holds for exported lines.
            int colon = text.IndexOf(':');
            if (colon < 0) return null;
            var sb = new StringBuilder();
            for (int i = colon + 1; i < text.Length; i++)
            {
                char c = text[i];
                // Base64 characters are gathered while spaces and line breaks are skipped, so a
                // line wrapped by a chat program still decodes. Any other character ends the data.
                if (char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=') sb.Append(c);
                else if (c != ' ' && c != '\r' && c != '\n' && c != '\t') break;
            }
            try
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(sb.ToString())))
                using (var r = new BinaryReader(ms, Encoding.UTF8))
                {
                    // Bad base64 or data that ends early throws; the catch below turns every such
                    // case into null.
                    if (r.ReadByte() != 1) return null;
                    var p = new Profile { Name = Clean(r.ReadString()) };
                    // A name that is empty after cleaning becomes "imported".
                    if (p.Name.Length == 0) p.Name = "imported";
                    int count = r.ReadUInt16();
                    for (int i = 0; i < count; i++)
                    {
                        uint id = r.ReadUInt32();
                        p.Values[id] = r.ReadString();
                    }
                    // Each decoded config, from the file or the clipboard, is brought up to the
                    // current settings before use.
                    AsBefore(p);
                    return p;
                }
            }
            catch { return null; }
        }

        internal static void Read()
        {
            if (_read) return;
            _read = true;
            try
            {
                // No file yet simply means no saved configs.
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    var p = Decode(line);
                    // Lines that fail to decode, and later lines whose name is already taken, stay
                    // out of All; the next Write rebuilds the file from All alone.
                    if (p != null && Find(p.Name) == null) All.Add(p);
                }
            }
            catch (Exception e) { BundlePlugin.Log.LogWarning("Configs could not be read: " + e.Message); }
        }

        private static string FilePath { get { return Path.Combine(Paths.ConfigPath, "brarafen.straftat.monolith.profiles.txt"); } }

        private static void Write()
        {
            try
            {
                var lines = new List<string>();
                foreach (var p in All) lines.Add(Encode(p));
                // The whole file is rewritten from All, one encoded line per config.
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch (Exception e) { BundlePlugin.Log.LogWarning("Configs could not be saved: " + e.Message); }
        }

        private static void Put(Profile p)
        {
            var old = Find(p.Name);
            // Replaced in place, so the config keeps its place in the list and takes the new
            // capture's name spelling.
            if (old != null) { All[All.IndexOf(old)] = p; return; }
            All.Add(p);
        }

        internal static string SaveAs(string name)
        {
            name = Clean(name);
            if (name.Length == 0) return Lang.T("No name given, nothing saved.");
            // Checked before Put so the message can say whether an older config of that name was
            // replaced.
            bool had = Find(name) != null;
            Put(Capture(name));
            Write();
            return Lang.T(had ? "Overwrote " : "Saved ") + name + ".";
        }

        internal static string Load(Profile p)
        {
            // The live settings are stored as the reserved entry and written to disk before
            // anything changes, so Undo can return to them even after a restart.
            Put(Capture(Before));
            Write();
            // A fresh load starts the Undo and Redo cycle over, with Undo showing first.
            _undone = false;
            // Uses the Include controls setting, so sensitivity and binds change only when it is
            // on.
            int set = Apply(p);
            return Loaded(p.Name, set) + Lang.T(WhatYouHad);
        }

        // Toggles between what you had and what you loaded last, like Ctrl+Z and Ctrl+Y.
        internal static string Undo()
        {
            // Swaps the live settings with the reserved entry. Say the live settings are A and the
            // entry holds B: after Undo, B is live and the entry holds A, so calling it again
            // restores A.
            var had = Find(Before);
            if (had == null) return Lang.T("Nothing to undo.");
            // The live settings are captured into the reserved slot first, so what Undo leaves
            // behind can be brought back.
            Put(Capture(Before));
            Write();
            var last = Find(Before);
            All[All.IndexOf(last)] = had;
            // Always includes controls, because the reserved entry was captured with all of them.
            Apply(had, true);
            All[All.IndexOf(had)] = last;
            Write();
            // Each call flips the flag, which Fill uses to label the row Undo load or Redo load.
            _undone = !_undone;
            return Lang.T(_undone ? "Back to what you had before the last load." : "The load is back.");
        }

        // settings always stored in a config, and the old ones AsBefore carries over
        private static readonly uint Recoil = IdOf("brarafen.straftat.cameratweaks", "Camera", "BetterRecoil");
        /// <summary>
        /// Stored under this id by AlwaysNamed; AsBefore reads it to fill the two newer FOV values.
        /// </summary>
        private static readonly uint SprintFov = IdOf("brarafen.straftat.cameratweaks", "Camera", "SprintFovIncrease");
        private static readonly uint SlideFov = IdOf("brarafen.straftat.cameratweaks", "Camera", "SlideFovIncrease");
        private static readonly uint SprintSlideFov = IdOf("brarafen.straftat.cameratweaks", "Camera", "SprintSlideFovIncrease");
        /// <summary>
        /// Built from the ids declared above it; static initializers run in textual order, so this
        /// line must stay below them or it would hold zeros.
        /// </summary>
        private static readonly uint[] AlwaysNamed = { Recoil, SprintFov, SlideFov, SprintSlideFov };
        /// <summary>
        /// An old id that AsBefore only removes and converts.
        /// </summary>
        private static readonly uint StillHitmarkers = IdOf("brarafen.straftat.galrobex", "HUD", "Static Hitmarkers");
        private static readonly uint HitmarkerPop = IdOf("brarafen.straftat.galrobex", "HUD", "Hitmarker Animation");
        /// <summary>
        /// Added to the message after Load and Import.
        /// </summary>
        private const string WhatYouHad = " Undo load brings back what you had.";

        // Brarafen's config, the presets leave the sensitivity and the keys alone.
        private static readonly string[,] Brarafen =
        {
            { "brarafen.straftat.ezcrosshair", "Crosshair", "Crosshair", "plus" },
            { "brarafen.straftat.ezcrosshair", "Crosshair", "Color", "FF00FFFF" },
            { "brarafen.straftat.ezcrosshair", "Crosshair", "Show While Scoped", "true" },
            { "brarafen.straftat.cameratweaks", "Camera", "BetterRecoil", "true" },
            { "brarafen.straftat.cameratweaks", "Camera", "SprintFovIncrease", "0" },
            { "brarafen.straftat.cameratweaks", "Camera", "SlideFovIncrease", "0" },
            { "brarafen.straftat.cameratweaks", "Camera", "SprintSlideFovIncrease", "0" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "Viewmodel FOV", "80" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "Viewmodel Y Offset", "-1.250001" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "Viewmodel Z Offset", "1.6" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "Viewmodel Sway Scale", "0" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "Viewmodel Bob Scale", "0.35" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "One Camera", "true" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 1", "Weapon", "Katana" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 1", "Invisible Arms", "true" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 1", "Viewmodel FOV", "90" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 1", "Viewmodel Y Offset", "-1" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 1", "Viewmodel Z Offset", "5" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 2", "Weapon", "Flamberge" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 2", "Invisible Arms", "true" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 2", "Viewmodel FOV", "90" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 2", "Viewmodel Y Offset", "-1" },
            { "brarafen.straftat.viewmodeltweaks", "Weapon 2", "Viewmodel Z Offset", "5" },
            { "brarafen.straftat.galrobex", "Bullet Trails", "Hide My Trails", "true" },
            { "brarafen.straftat.galrobex", "HUD", "Hitmarker Animation", "0" },
            { "brarafen.straftat.galrobex", "HUD", "Same Headshot Animation", "true" },
            { "brarafen.straftat.galrobex", "HUD", "Hide Near Miss Vignette", "true" },
            { "brarafen.straftat.galrobex", "Interaction", "Hide Key Prompt", "true" },
            { "brarafen.straftat.galrobex", "Interaction", "Prompt Scale", "0.8" },
            { "brarafen.straftat.galrobex", "Menus", "Hide Default Playlists", "true" },
            { "brarafen.straftat.galrobex", "Menus", "Reduce UI Animations", "true" },
            { "brarafen.straftat.galrobex", "Viewmodel", "No Viewmodel Climb", "true" },
            { "brarafen.straftat.galrobex", "Viewmodel", "No Bullet Casings", "true" },
            { "brarafen.straftat.galrobex", "World", "Reduce VFX+", "true" },
            { "brarafen.straftat.galrobex", "World", "No Post-Processing", "true" },
            { "brarafen.straftat.nogore", "Bodies", "Hide Ragdolls", "true" },
            { "brarafen.straftat.nogore", "Bodies", "Hide Dropped Hats", "true" },
            { "brarafen.straftat.nogore", "Blood", "No Hit Blood", "true" },
            { "brarafen.straftat.nogore", "Blood", "No Blood Stains", "true" },
            { "brarafen.straftat.combatsounds", "Sounds", "Hit Sound", "keyboard hit" },
            { "brarafen.straftat.combatsounds", "Sounds", "Head Hit Sound", "keyboard hs" },
            { "brarafen.straftat.combatsounds", "Sounds", "Melee Kill Sound", "Default" },
            { "brarafen.straftat.combatsounds", "Guns", "Gun Sound Volume", "25" },
            { "brarafen.straftat.monolith", "Players", "Enemy Outline Color", "FFFF00FF" },
            { "brarafen.straftat.monolith", "Players", "Team Outline Color", "000000FF" },
            { "brarafen.straftat.monolith", "Players", "Enemy Outlines In My Lobbies", "true" },
            { "brarafen.straftat.monolith", "Frame Cap", "FPS", "390" },
            { "game", "Settings", "fovValue", "100" },
            { "game", "Settings", "brightness", "1.19838715" },
            { "game", "Settings", "damageIntensity", "0" },
            { "game", "Settings", "qualitySetting", "0" },
            { "game", "Settings", "reduceVFX", "1" },
            { "game", "Settings", "motionBlur", "0" },
            { "game", "Settings", "minimalistUi", "1" },
            { "game", "Settings", "showSpeedometer", "0" },
            { "game", "Settings", "enableFixedCrosshair", "1" },
            { "game", "Settings", "disableCrosshair", "0" },
            { "game", "Settings", "CrosshairSize", "0.6" },
            { "game", "Settings", "CrosshairTintColor", "FF0000FF" },
            { "game", "Settings", "CrosshairFilteringDisabled", "1" },
        };

        // zenrelix's config, on the same terms.
        private static readonly string[,] Zenrelix =
        {
            { "brarafen.straftat.ezcrosshair", "Crosshair", "Color", "FF0000FF" },
            { "brarafen.straftat.ezcrosshair", "Crosshair", "Show While Scoped", "true" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "Viewmodel FOV", "103" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "Viewmodel X Offset", "0.3222221" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "Viewmodel Y Offset", "-1.15" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "Viewmodel Z Offset", "0.4478317" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "Viewmodel Sway Scale", "0" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "Viewmodel Bob Scale", "0" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "Invisible Arms", "true" },
            { "brarafen.straftat.viewmodeltweaks", "Viewmodel", "One Camera", "true" },
            { "brarafen.straftat.cameratweaks", "Camera", "NoVaultShake", "true" },
            { "brarafen.straftat.cameratweaks", "Camera", "SprintFovIncrease", "0" },
            { "brarafen.straftat.cameratweaks", "Camera", "SlideFovIncrease", "0" },
            { "brarafen.straftat.cameratweaks", "Camera", "SprintSlideFovIncrease", "0" },
            { "brarafen.straftat.cameratweaks", "Camera", "BetterRecoil", "true" },
            { "brarafen.straftat.galrobex", "Bullet Trails", "Hide Other Players Trails", "true" },
            { "brarafen.straftat.galrobex", "Bullet Trails", "Trail Opacity", "0.2" },
            { "brarafen.straftat.galrobex", "HUD", "Hitmarker Length", "0.7" },
            { "brarafen.straftat.galrobex", "HUD", "Hitmarker Width", "0.5" },
            { "brarafen.straftat.galrobex", "HUD", "Hitmarker Gap", "0.7" },
            { "brarafen.straftat.galrobex", "HUD", "Hide Near Miss Vignette", "true" },
            { "brarafen.straftat.galrobex", "Interaction", "Hide Key Prompt", "true" },
            { "brarafen.straftat.galrobex", "Interaction", "Prompt Color", "E7EEFEFF" },
            { "brarafen.straftat.galrobex", "Interaction", "Prompt Scale", "0.8" },
            { "brarafen.straftat.galrobex", "Interaction", "Weapon Highlight Color", "90B1F9FF" },
            { "brarafen.straftat.galrobex", "Menus", "Reduce UI Animations", "true" },
            { "brarafen.straftat.galrobex", "Viewmodel", "No Viewmodel Climb", "true" },
            { "brarafen.straftat.galrobex", "Viewmodel", "No Bullet Casings", "true" },
            { "brarafen.straftat.galrobex", "World", "Reduce VFX+", "true" },
            { "brarafen.straftat.galrobex", "World", "No Post-Processing", "true" },
            { "brarafen.straftat.combatsounds", "Sounds", "Hit Sound Volume", "81" },
            { "brarafen.straftat.combatsounds", "Sounds", "Head Hit Sound", "dink" },
            { "brarafen.straftat.combatsounds", "Sounds", "Head Hit Sound Volume", "80" },
            { "brarafen.straftat.combatsounds", "Sounds", "Kill Sound Volume", "85" },
            { "brarafen.straftat.monolith", "Players", "Enemy Hat", "No Hat" },
            { "brarafen.straftat.monolith", "Players", "Enemy Outline Color", "FF0000FF" },
            { "brarafen.straftat.monolith", "Players", "Team Outline Color", "94C8FFFF" },
            { "brarafen.straftat.monolith", "Players", "Enemy Outlines In My Lobbies", "true" },
            { "brarafen.straftat.monolith", "Players", "Friendly Fire In My Lobbies", "false" },
            { "brarafen.straftat.monolith", "Frame Cap", "Enabled", "true" },
            { "brarafen.straftat.monolith", "Frame Cap", "FPS", "500" },
            { "game", "Settings", "fovValue", "103" },
            { "game", "Settings", "brightness", "1" },
            { "game", "Settings", "damageIntensity", "0" },
            { "game", "Settings", "qualitySetting", "0" },
            { "game", "Settings", "reduceVFX", "1" },
            { "game", "Settings", "motionBlur", "0" },
            { "game", "Settings", "minimalistUi", "1" },
            { "game", "Settings", "showSpeedometer", "0" },
            { "game", "Settings", "enableFixedCrosshair", "1" },
            { "game", "Settings", "disableCrosshair", "1" },
            { "game", "Settings", "CrosshairSize", "0.6" },
            { "game", "Settings", "CrosshairTintColor", "FF0000FF" },
            { "game", "Settings", "CrosshairFilteringDisabled", "1" },
            { "game", "Settings", "OutlineWidthMultiplier", "1" },
        };

        /// <summary>
        /// Rebuilds the page only if Page has already created it.
        /// </summary>
        internal static void Refill()
        {
            if (_page != null) Fill();
        }

        internal static MenuPage Page()
        {
            Read();
            // Created once; later calls reuse it and only refill its rows.
            if (_page == null) _page = new MenuPage(null, "Configs","Save, load and share configs: every setting, the game's and your sensitivity included.");
            Fill();
            return _page;
        }

        private static void Fill()
        {
            var page = _page;
            // All rows are cleared and rebuilt each time, which is why each action below calls
            // Fill after it runs: the list, the counts and the Undo label then show the new state.
            page.Rows.Clear();
            page.Cur = null;
            page.Head("Current", null);
            // The Undo row shows only when the reserved entry exists, and its label follows
            // _undone; both labels call the same Undo.
            if (Find(Before) != null)
                page.Rows.Add(!_undone
                    ? new MenuRow { Kind = RowKind.Action, Label = "Undo load", Info =
                        "Back to what you had before the last load or import, sensitivity and keybinds included.",
                      Take = s => { string r = Undo(); Fill(); return r; } }
                    : new MenuRow { Kind = RowKind.Action, Label = "Redo load", Info = "Back to the config you loaded last.",
                      Take = s => { string r = Undo(); Fill(); return r; } });
            page.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Save as new", Ask = "name",
                Info = "Saves your current config under a name. A config with the same name is replaced.",
                Take = s => { string r = SaveAs(s); Fill(); return r; } });
            page.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Export to clipboard",
                Info = "Your config as one line of text. Paste it to a friend.",
                Take = s => ExportNow() });
            page.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Import from clipboard",
                Info = "Copy a line from a friend (it starts with MONOLITH:), then press E here. It is saved under its name.",
                Take = s => { string r = Import(); Fill(); return r; } });
            page.Rows.Add(new MenuRow { Kind = RowKind.Entry, Label = "Include controls", Entry = GameConfig.TakeKeys,
                Tip = "Loading a config also sets its sensitivity and keybinds." });
            // The "Saved" heading is added only before the first real config, so it is left out
            // when no config is saved.
            bool any = false;
            foreach (Profile p in All)
            {
                // The reserved previous-config entry is reachable only through Undo, not as a
                // saved config.
                if (string.Equals(p.Name, Before, StringComparison.OrdinalIgnoreCase)) continue;
                if (!any) { page.Head("Saved", null); any = true; }
                // Each saved config gets a sub-page whose subtitle is the Differs count, worked
                // out again on every Fill.
                var sub = new MenuPage(page, p.Name, Lang.Count(Differs(p), " setting differs from the defaults.", " settings differ from the defaults.", "Differences from the defaults: ") + (Lang.Ru ? "." : ""));
                sub.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Load",
                    Info = "Loads everything. Sensitivity and keybinds only when Include controls is on.",
                    Take = s => { string r = Load(p); Fill(); return r; } });
                sub.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Export to clipboard",
                    Info = "This config as one line of text. Paste it to a friend.",
                    Take = s => Export(p) });
                sub.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Overwrite", Confirm = true,
                    Info = "Saves your current config under this name.",
                    Take = s => { string r = SaveAs(p.Name); Fill(); return r; } });
                sub.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Delete", Confirm = true, Info = "",
                    Take = s => { string r = Delete(p); Fill(); return r; } });
                page.Go(sub, null, null);
            }
            page.Head("Presets", null);
            // Presets hold no sensitivity or key entries, so Apply keeps the current ones however
            // Include controls is set.
            page.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Brarafen", Confirm = true,
                Info = "The config Brarafen plays with, except sensitivity and keybinds.",
                Take = s => { string r = Load(Made("Brarafen", Brarafen)); Fill(); return r; } });
            page.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "zenrelix", Confirm = true,
                Info = "The config zenrelix plays with, except sensitivity and keybinds.",
                Take = s => { string r = Load(Made("zenrelix", Zenrelix)); Fill(); return r; } });
            // An empty table: every mod setting goes back to its default, while Game and Key
            // entries are kept because they have no value to load.
            page.Rows.Add(new MenuRow { Kind = RowKind.Action, Label = "Defaults", Confirm = true,
                Info = "Every mod setting back to its default, except keybinds and outline colors. The game's own settings stay as they are.",
                Take = s => { string r = Load(Made("Defaults", new string[0, 4])); Fill(); return r; } });
        }

        /// <summary>
        /// Preset rows are mod, section, key and value, hashed with the same Id as live entries so
        /// Apply can match them; rows whose id has no live entry are carried in the config but not
        /// applied by this file.
        /// </summary>
        private static Profile Made(string name, string[,] rows)
        {
            var p = new Profile { Name = name };
            for (int i = 0; i < rows.GetLength(0); i++)
                p.Values[Id(rows[i, 0], new ConfigDefinition(rows[i, 1], rows[i, 2]))] = rows[i, 3];
            return p;
        }

        internal static string ExportNow()
        {
            string steam = "";
            // The player's Steam name, cleaned, names the export; if reading it fails or it comes
            // out empty, the name "shared" is used.
            try { steam = Clean(SteamFriends.GetPersonaName() ?? ""); }
            catch (Exception e) { BundleMenu.Warn("reading your Steam name", e); }
            return Export(Capture(steam.Length > 0 ? steam : "shared"));
        }

        internal static string Export(Profile p)
        {
            // Writes the encoded line to the system clipboard; a failure is returned as the
            // message and is not thrown.
            try { GUIUtility.systemCopyBuffer = Encode(p); return Lang.T("Copied. Paste it to a friend. They copy the line and use Import from clipboard."); }
            catch (Exception e) { return Lang.T("Could not reach the clipboard: ") + e.Message; }
        }

        internal static string Delete(Profile p)
        {
            // Removed by reference and written at once; deleting the reserved entry this way is
            // not possible from the menu because Fill never lists it.
            All.Remove(p); Write();
            return Lang.T("Deleted ") + p.Name + ".";
        }

        internal static string Import()
        {
            string text;
            try { text = GUIUtility.systemCopyBuffer; }
            catch (Exception e) { return Lang.T("Could not reach the clipboard: ") + e.Message; }
            var p = Decode(text);
            if (p == null) return Lang.T("No config on the clipboard. Copy the whole line, from MONOLITH: to the end.");
            // An incoming config may not take the reserved name, or loading it would overwrite the
            // Undo state.
            if (string.Equals(p.Name, Before, StringComparison.OrdinalIgnoreCase)) p.Name = "imported";
            // Kept in memory only; the Write below saves it together with the imported config.
            Put(Capture(Before));
            _undone = false;
            string name = p.Name;
            // Name clashes get a number: if "shared" exists the import becomes "shared 2", then
            // "shared 3". The base is cut to 21 characters so " 99" still fits the 24-character
            // limit, and after 99 tries Put replaces the existing config.
            for (int n = 2; Find(p.Name) != null && n < 100; n++)
                p.Name = Clean(name.Length > 21 ? name.Substring(0, 21) : name) + " " + n;
            Put(p);
            // Saved before it is applied, so a partly failed load still leaves the config in the
            // list.
            int set = Apply(p);
            Write();
            return Loaded(p.Name, set) + Lang.T(WhatYouHad);
        }

        private static string Loaded(string name, int n)
        {
            // Builds the load message from the name and the change count, with the punctuation set
            // by the chosen language.
            return Lang.T("Loaded ") + name + (Lang.Ru ? ". " : ": ") +
                Lang.Count(n, " setting changed", " settings changed", "Settings changed: ") + ".";
        }
    }
}
