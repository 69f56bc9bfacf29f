/*
 * Replaces, mutes or rescales the game's hit and kill sounds with sound files picked in the
 * BepInEx config. Awake finds the sound folder, builds four SoundSlot objects and then has Hooks
 * install Harmony patches. Each slot lists the files in its folder as choices and loads the picked
 * one asynchronously. Hooks decides per frame which slot plays after the game's hit and kill
 * counters rise, and a prefix on each weapon's LocalSound(int) skips or re-plays the game's own
 * clip when a slot replaces it or has a volume other than 100. The slots are static fields read by
 * Hooks, so they are built before the patches are installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace CombatSounds
{
    [global::BepInEx.BepInPlugin(Guid, Name, Version)]
    public sealed class CombatSoundsPlugin : global::BepInEx.BaseUnityPlugin
    {
        public const string Guid = "brarafen.straftat.combatsounds";
        public const string Name = "CombatSounds";
        public const string Version = "1.2.1";
        /// <summary>
        /// When true, changing a sound setting loads it without playing a preview.
        /// </summary>
        internal static bool Quiet;

        internal static ManualLogSource Log;
        internal static SoundSlot Hit;
        internal static SoundSlot HeadHit;
        internal static SoundSlot Kill;
        internal static SoundSlot MeleeKill;
        internal static string Folder;
        internal static ConfigEntry<int> GunVolume;

        private void Awake()
        {
            Log = this.Logger;
            SceneManager.sceneLoaded += (s, m) => GunSounds.Prune();

            string own = Path.GetDirectoryName(this.Info.Location);
            // True when the plugin's DLL sits straight in the plugins folder rather than in a
            // subfolder. Paths are compared case-insensitively, with trailing separators removed.
            bool direct = string.Equals(
                Path.GetFullPath(own).TrimEnd('\\', '/'),
                Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
            string alongside = Path.Combine(Paths.PluginPath, Name);
            // For a loose DLL, the folder is a subfolder named after the DLL, so plugins/X.dll
            // gives plugins/X. Otherwise it is the DLL's own folder.
            string nested = direct ? Path.Combine(own, Path.GetFileNameWithoutExtension(this.Info.Location)) : own;
            own = nested;

            // Where the sound files are. An empty folder on the way doesn't count, so the mod
            // won't silently go quiet because its own folder was emptied.
            string[] candidates = { alongside, nested,
                Path.Combine(Paths.PluginPath, "MONOLITH"), Path.Combine(Paths.PluginPath, "BrarafenBundle") };
            // The first candidate whose HitSounds folder holds any file, of any type, wins. If
            // none does, the nested folder set above stays in use.
            foreach (string folder in candidates)
            {
                if (Directory.Exists(Path.Combine(folder, "HitSounds")) &&
                    Directory.GetFiles(Path.Combine(folder, "HitSounds")).Length > 0)
                {
                    own = folder;
                    break;
                }
            }
            this.Logger.LogInfo("Sounds from " + own);
            Folder = own;
            string kills = Path.Combine(own, "KillSounds");

            // HeadHit and MeleeKill are built after the slots they follow, since the follows
            // argument must already exist. Each slot binds two config entries of its own.
            Hit = new SoundSlot(this.Config, SoundKind.Hit, "Hit Sound",
                Path.Combine(own, "HitSounds"), "When you hit a player.");
            HeadHit = new SoundSlot(this.Config, SoundKind.HeadHit, "Head Hit Sound",
                Path.Combine(own, "HeadHitSounds"), "When you hit a head.", follows: Hit, same: "Same as Hit");
            Kill = new SoundSlot(this.Config, SoundKind.Kill, "Kill Sound",
                kills, "When you kill a player.");
            MeleeKill = new SoundSlot(this.Config, SoundKind.MeleeKill, "Melee Kill Sound",
                Path.Combine(own, "MeleeKillSounds"), "When you kill with a melee weapon.",
                follows: Kill, same: "Same as Kill");

            GunVolume = this.Config.Bind("Guns", "Gun Sound Volume", 100,
                new ConfigDescription("Shots, reloads, empty clicks and casings, yours and others'. 100 is normal.",
                    new AcceptableValueRange<int>(0, 200)));

            // Each install has its own try, so a failure to patch the hit sounds still leaves the
            // gun hooks in place, and the other way round.
            Harmony harmony = new Harmony(Guid);
            try { Hooks.Install(harmony); }
            catch (Exception ex) { Log.LogError("Couldn't hook the game's hit sounds, so the mod is off. (" + ex.Message + ")"); }
            try { GunSounds.Install(harmony); }
            catch (Exception ex) { Log.LogError("Couldn't hook the gun sounds, so Gun Sound Volume is off. (" + ex.Message + ")"); }
        }
    }

    /// <summary>
    /// One configurable sound: a choice among Default, None, an optional "same as" entry and the
    /// sound files of one folder, plus a volume from 0 to 200. It owns the clip it loads, a lazily
    /// made AudioSource and one cached louder copy of the clip, and it destroys its clips when the
    /// choice changes.
    /// </summary>
    internal sealed class SoundSlot
    {
        // "Default" plays what the game uses; "None" plays nothing; a file by its own name plays instead.
        private const string Default = "Default";
        private const string None = "None";
        /// <summary>
        /// One hidden GameObject shared by all slots. Each slot adds its own AudioSource to it.
        /// </summary>
        private static GameObject _speaker;

        private readonly ConfigEntry<string> _choice;
        private readonly ConfigEntry<int> _volume;
        private readonly string _name;
        private readonly SoundKind _kind;
        private readonly SoundSlot _follows;
        private readonly string _same;
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>();
        private AudioSource _source;
        private AudioClip _clip;
        private AudioClip _louder;
        /// <summary>
        /// _louderOf and _louderVolume key the cached _louder clip, so it is rebuilt only when the
        /// clip or the volume changes.
        /// </summary>
        private AudioClip _louderOf;
        private string _sound;
        private bool _none;
        private bool _following;
        /// <summary>
        /// Bumped on every Load, so a request that finishes after a newer choice can tell it is
        /// stale.
        /// </summary>
        private int _loadId;
        private int _louderVolume;
        /// <summary>
        /// Unscaled time before which a volume change doesn't preview. Dragging the value therefore
        /// plays at most one preview every 0.3 s.
        /// </summary>
        private float _nextPreview;
        /// <summary>
        /// The game's clips found for preview, cached once found. For HeadHit the head clip and the
        /// body clip are both kept, so the preview plays the two together.
        /// </summary>
        private AudioClip _gameA;
        private AudioClip _gameB;

        internal SoundSlot(ConfigFile config, SoundKind kind, string name, string folder, string description,
            SoundSlot follows = null, string same = null)
        {
            _kind = kind;
            _name = name;
            _follows = follows;
            _same = same;

            List<string> options = new List<string> { Default, None };
            if (follows != null) { options.Add(same); }
            try
            {
                // Creates the folder if it is missing, so the path named in the config description
                // exists.
                Directory.CreateDirectory(folder);
                string[] files = Directory.GetFiles(folder);
                // Sorted so that, when files share a name with different extensions, the first by
                // name is the one offered (boom.mp3 before boom.wav). Later ones fail the Contains
                // check below.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string file in files)
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    string label = Path.GetFileNameWithoutExtension(file);
                    bool sound = ext == ".wav" || ext == ".ogg" || ext == ".mp3";
                    if (!sound) { continue; }
                    if (options.Contains(label)) { continue; } // "Default", "None" and a file can't share a name
                    options.Add(label);
                    _files[label] = file;
                }
            }
            catch (Exception ex) { CombatSoundsPlugin.Log.LogWarning("Couldn't read " + folder + ": " + ex.Message); }

            // Shown relative to the game folder when it lies inside it, so GameRoot/a/b is shown
            // as a/b.
            string shown = folder.StartsWith(Paths.GameRootPath, StringComparison.OrdinalIgnoreCase)
                ? folder.Substring(Paths.GameRootPath.Length).TrimStart('\\', '/') : folder;
            // Following slots default to the "same" option and others to Default. Only the listed
            // options are accepted.
            _choice = config.Bind("Sounds", name, follows != null ? same : Default,
                new ConfigDescription(description + " Default is the game's own. Add your own sounds in " + shown + ".",
                    new AcceptableValueList<string>(options.ToArray())));
            _volume = config.Bind("Sounds", name + " Volume", 100,
                new ConfigDescription("100 is normal, 200 is twice as loud.", new AcceptableValueRange<int>(0, 200)));

            // Changing the choice reloads at once and previews once the load finishes, unless
            // Quiet is set.
            _choice.SettingChanged += (s, e) => Load(!CombatSoundsPlugin.Quiet);
            _volume.SettingChanged += (s, e) =>
            {
                if (CombatSoundsPlugin.Quiet) { return; }
                if (Time.unscaledTime < _nextPreview) { return; }
                _nextPreview = Time.unscaledTime + 0.3f;
                Preview();
            };
            // A chosen file's clip exists only once its request completes. Until then, the game's
            // own sound plays.
            Load(false);
        }

        private SoundSlot Pick
        {
            // A slot set to its "same" option hands back the slot it follows, so the clip, the
            // None state and the sound name all come from there. The volume stays this slot's own.
            get { return _following ? _follows.Pick : this; }
        }

        /// <summary>
        /// Used when the game's clip stays. At volume 100, or with no source or clip, it returns
        /// false so the game plays the clip untouched. Otherwise it plays the clip itself at v/100
        /// (nothing at 0, half loudness at 50) and returns true, so the game's call is skipped.
        /// </summary>
        internal bool PlayGame(AudioSource audio, AudioClip clip)
        {
            int v = _volume.Value;
            if (v == 100 || audio == null || clip == null) { return false; } // left alone
            if (v > 0) { audio.PlayOneShot(clip, v / 100f); }
            return true;
        }

        // Played when the choice or the volume changes, so the value can be tuned by ear.
        private void Preview()
        {
            if (Pick._clip != null)
            {
                Play();
                return;
            }
            if (Pick._none) { return; }

            // Searches the loaded weapons once and keeps the first clip found. Melee kills look
            // only at MeleeWeapon; every other kind looks only at non-melee weapons. If nothing is
            // found, the field stays null and the search runs again next time.
            if (_gameA == null)
            {
                foreach (Weapon weapon in Resources.FindObjectsOfTypeAll<Weapon>())
                {
                    if (weapon == null) { continue; }
                    if ((_kind == SoundKind.MeleeKill) != (weapon is MeleeWeapon)) { continue; }
                    _gameA = _kind == SoundKind.HeadHit ? weapon.headHitClip
                        : _kind == SoundKind.Hit ? weapon.bodyHitClip : weapon.deathClip;
                    _gameB = _kind == SoundKind.HeadHit ? weapon.bodyHitClip : null;
                    if (_gameA != null) { break; }
                }
            }
            AudioClip a = _gameA, b = _gameB;
            if (a == null) { return; }
            if (_source == null) { _source = NewSource(); }
            // A setting above 100 previews the game's clip at normal loudness, so 150 gives 1.
            float v = Mathf.Min(_volume.Value / 100f, 1f); // AudioSource volume stops at 1
            // Cuts an earlier preview still playing on this source, so quick changes don't pile
            // up.
            _source.Stop();
            _source.PlayOneShot(a, v);
            if (b != null) { _source.PlayOneShot(b, v); }
        }

        /// <summary>
        /// True when the picked slot has a loaded clip or is None, which means the game's own sound
        /// is skipped. A file still loading, or one that failed, leaves it false.
        /// </summary>
        internal bool ReplacesGameSound
        {
            get
            {
                SoundSlot p = Pick;
                return p._clip != null || p._none;
            }
        }

        internal bool HasSound
        {
            get { return Pick._clip != null; }
        }

        internal bool SameSound(SoundSlot other)
        {
            if (other == null) { return false; }
            // Compared by the loaded file's label. A slot with no loaded clip has a null name, so
            // it never matches one that has a clip.
            return string.Equals(Pick._sound, other.Pick._sound, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Plays the picked slot's clip at this slot's own volume, on this slot's source. Calling
        /// it again restarts the sound rather than overlapping it.
        /// </summary>
        internal void Play()
        {
            AudioClip clip = Pick._clip;
            if (clip == null) { return; }
            if (_source == null) { _source = NewSource(); }
            int v = _volume.Value;
            // Above 100 is made louder in the clip itself, since the source's volume stops at 1.
            _source.clip = v > 100 ? Louder(clip, v) : clip;
            // A volume of 60 sets the source to 0.6 with the plain clip; 150 sets it to 1 with the
            // clip scaled by 1.5.
            _source.volume = v > 100 ? 1f : v / 100f;
            _source.Play();
        }

        internal void Stop()
        {
            if (_source != null) { _source.Stop(); }
        }

        private static AudioSource NewSource()
        {
            if (_speaker == null)
            {
                // Made once, hidden and kept across scene loads, so the sources added to it
                // outlive scene changes.
                _speaker = new GameObject("CombatSounds");
                _speaker.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_speaker);
            }
            AudioSource source = _speaker.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            // Priority 0 is Unity's highest, so these sounds are the last to be culled.
            // spatialBlend 0 makes them 2D, equally loud wherever the listener is.
            source.priority = 0;
            // Kept clear of the listener's effects and reverb zones.
            source.bypassListenerEffects = source.bypassReverbZones = source.bypassEffects = true;
            return source;
        }

        private AudioClip Louder(AudioClip clip, int volume)
        {
            // The same clip at the same volume reuses the last result. After a failed try _louder
            // is null, so the plain clip is returned without retrying.
            if (_louderVolume == volume && _louderOf == clip) { return _louder ?? clip; }
            _louderVolume = volume;
            _louderOf = clip;
            DropLouder();
            try
            {
                float[] data = new float[clip.samples * clip.channels];
                if (!clip.GetData(data, 0)) { return clip; }
                float m = volume / 100f;
                // Samples are scaled, then clamped to -1..1, so loud peaks clip: at 150, a sample
                // of 0.4 becomes 0.6 but 0.8 becomes 1.
                for (int i = 0; i < data.Length; i++) { data[i] = Mathf.Clamp(data[i] * m, -1f, 1f); }
                // A non-streamed clip with the same length, channels and rate, so SetData can fill
                // all of it.
                _louder = AudioClip.Create(clip.name + " (louder)", clip.samples, clip.channels, clip.frequency, false);
                _louder.SetData(data, 0);
                return _louder;
            }
            catch (Exception ex)
            {
                CombatSoundsPlugin.Log.LogWarning("Couldn't make " + clip.name + " louder, so it plays at 100. (" + ex.Message + ")");
                DropLouder();
                return clip;
            }
        }

        private void DropLouder()
        {
            if (_louder != null) { UnityEngine.Object.Destroy(_louder); }
            _louder = null;
        }

        private void Load(bool preview)
        {
            // The id this request captures. Any later Load makes it stale.
            int id = ++_loadId;
            string choice = _choice.Value;
            _none = choice == None;
            _following = _follows != null && choice == _same;
            // The old clip is destroyed before the new one loads. Between here and completion the
            // slot has no clip of its own, so the game's sound plays unless None is chosen.
            if (_clip != null) { UnityEngine.Object.Destroy(_clip); }
            _clip = null;
            _sound = null;
            DropLouder();
            // Clearing the cached volume forces Louder to rebuild for the next clip.
            _louderVolume = 0;

            string file;
            if (!_files.TryGetValue(choice, out file)) // "Default", "None", or a file that's been deleted
            {
                // With no file to load, the state set above is already final, so the preview can
                // play at once.
                if (preview) { Preview(); }
                return;
            }
            string ext = Path.GetExtension(file).ToLowerInvariant();
            // Any extension other than ogg and mp3 is read as WAV. The constructor only lists
            // these three kinds.
            AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS : ext == ".mp3" ? AudioType.MPEG : AudioType.WAV;
            // Loaded asynchronously from a file URI. The callback below runs when the request
            // finishes.
            UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file), type);
            request.SendWebRequest().completed += op =>
            {
                try
                {
                    AudioClip clip = string.IsNullOrEmpty(request.error) ? DownloadHandlerAudioClip.GetContent(request) : null;
                    if (id != _loadId) // picked again while this was loading
                    {
                        if (clip != null) { UnityEngine.Object.Destroy(clip); }
                        return;
                    }
                    // An empty clip is treated like a failed load: the slot keeps no clip, so
                    // ReplacesGameSound stays false and the game's own sound plays.
                    if (clip == null || clip.samples == 0)
                    {
                        CombatSoundsPlugin.Log.LogWarning("Couldn't load " + Path.GetFileName(file) + " (" +
                            (request.error ?? "not a sound Unity can play") + "), so the game's own " + _name.ToLowerInvariant() + " plays.");
                        return;
                    }
                    clip.name = choice;
                    _clip = clip;
                    _sound = choice;
                    if (preview) { Preview(); }
                }
                catch (Exception ex)
                {
                    CombatSoundsPlugin.Log.LogWarning("Couldn't load " + Path.GetFileName(file) + ": " + ex.Message);
                }
                finally
                {
                    // Disposed on every path, whether the request was stale, failed or loaded.
                    request.Dispose();
                }
            };
        }
    }

    /// <summary>
    /// Turns the game's hit and kill events into slot sounds, and decides for each weapon sound
    /// whether the game's own clip plays. Frame-stamped fields link the two. The LocalSound prefix
    /// marks head-hit and melee-kill frames, which postfixes later in the same frame read.
    /// </summary>
    internal static class Hooks
    {
        // Both of these can happen in one frame, when a bullet kills someone.
        // Only one should play, especially with a kill sound, unless they're different sounds.
        private static int _frame = -1;
        private static SoundSlot _hit;
        private static SoundSlot _kill;

        /// <summary>
        /// Frame in which the head clip (case 0) was seen, so a body clip in that frame counts as
        /// part of the head hit. _meleeKillFrame is the frame in which a melee weapon's kill clip
        /// was seen.
        /// </summary>
        private static int _headLayerFrame = -1;
        private static int _meleeKillFrame = -1;
        private static bool _errorLogged;

        /// <summary>
        /// Every Weapon type is checked, Weapon itself included. DeclaredOnly patches each class's
        /// own LocalSound(int) once and skips inherited ones, so no method gets the prefix twice.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Settings), "IncreaseBodyshotsAmount"),
                postfix: new HarmonyMethod(typeof(Hooks), "HitPostfix"));
            harmony.Patch(AccessTools.Method(typeof(Settings), "IncreaseHeadshotsAmount"),
                postfix: new HarmonyMethod(typeof(Hooks), "HeadHitPostfix"));
            harmony.Patch(AccessTools.Method(typeof(Settings), "IncreaseKillsAmount"),
                postfix: new HarmonyMethod(typeof(Hooks), "KillPostfix"));

            HarmonyMethod replace = new HarmonyMethod(typeof(Hooks), "GameSoundPrefix");
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Weapon).Assembly))
            {
                if (!typeof(Weapon).IsAssignableFrom(type)) { continue; }
                var local = type.GetMethod("LocalSound", BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly, null, new[] { typeof(int) }, null);
                if (local != null) { harmony.Patch(local, prefix: replace); }
            }
        }

        private static void HitPostfix() { Play(CombatSoundsPlugin.Hit, false); }
        private static void HeadHitPostfix() { Play(CombatSoundsPlugin.HeadHit, false); }
        private static void KillPostfix()
        {
            // MeleeKill plays only if a melee weapon's kill clip passed through GameSoundPrefix
            // earlier in this same frame. If the counter rises first, the plain Kill slot plays.
            Play(_meleeKillFrame == Time.frameCount ? CombatSoundsPlugin.MeleeKill : CombatSoundsPlugin.Kill, true);
        }

        // The three of those are all postfixes, so some other mod's prefix that skips the original stops the sound, too.
        private static void Play(SoundSlot slot, bool kill)
        {
            try
            {
                int frame = Time.frameCount;
                // A new frame clears what was played, so the checks below only span one frame.
                if (frame != _frame) { _frame = frame; _kill = null; _hit = null; }

                if (kill)
                {
                    if (_kill != null) { return; } // the two kills a shot can double up to
                    _kill = slot;
                    // A headshot kill whose HeadHit and Kill slots pick the same file plays it
                    // once, from the hit.
                    if (slot.HasSound && !slot.SameSound(_hit)) { slot.Play(); }
                    return;
                }
                // A repeat of the same hit, or any hit after a head hit, is ignored. A head hit
                // after a body hit stops the body sound and plays in its place.
                if (_hit == slot || _hit == CombatSoundsPlugin.HeadHit) { return; }
                if (_hit != null) { _hit.Stop(); }
                _hit = slot;
                if (slot.HasSound && !slot.SameSound(_kill)) { slot.Play(); }
            }
            catch (Exception ex) { LogOnce(ex); }
        }

        /// <summary>
        /// Only the first exception of the session is logged, so a failure on every shot doesn't
        /// flood the log.
        /// </summary>
        private static void LogOnce(Exception e)
        {
            if (_errorLogged) { return; }
            _errorLogged = true;
            CombatSoundsPlugin.Log.LogError("Error (further errors are not logged): " + e);
        }

        /// <summary>
        /// __0 is LocalSound's int argument, read by position. Returning false skips the game's
        /// method.
        /// </summary>
        private static bool GameSoundPrefix(Weapon __instance, int __0)
        {
            SoundSlot slot;
            AudioClip clip;
            switch (__0)
            {
                case 0: // what a head-hit plays
                    _headLayerFrame = Time.frameCount;
                    slot = CombatSoundsPlugin.HeadHit;
                    clip = __instance != null ? __instance.headHitClip : null;
                    break;
                case 1: // what a body-hit plays
                    // A body clip right after a head clip in the same frame belongs to the head
                    // hit. Clearing the mark lets a later body hit count as a body hit.
                    bool h = _headLayerFrame == Time.frameCount;
                    _headLayerFrame = -1;
                    slot = h ? CombatSoundsPlugin.HeadHit : CombatSoundsPlugin.Hit;
                    clip = __instance != null ? __instance.bodyHitClip : null;
                    break;
                case 2: // what a kill plays
                    bool melee = __instance is MeleeWeapon;
                    if (melee) { _meleeKillFrame = Time.frameCount; }
                    slot = melee ? CombatSoundsPlugin.MeleeKill : CombatSoundsPlugin.Kill;
                    clip = __instance != null ? __instance.deathClip : null;
                    break;
                default: // any other sound is left to the game
                    return true;
            }
            try
            {
                // A loaded clip, or None, means the postfixes supply the sound, so the game's clip
                // is dropped. Otherwise PlayGame may re-play the clip at the slot's volume, and
                // the game's own call runs only if it didn't.
                if (slot.ReplacesGameSound) { return false; }
                return !slot.PlayGame(__instance != null ? __instance.audio : null, clip);
            }
            catch (Exception ex)
            {
                LogOnce(ex);
                // On error, the game's sound plays as usual.
                return true;
            }
        }
    }
}
