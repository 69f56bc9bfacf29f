/*
 * Drives the running game through the test driver to check three plug-ins: a custom crosshair
 * image, replaced or boosted combat sounds with a share of the effect volume for guns, and
 * per-round match statistics shown on boards and the tab list. Each test runs inside Game.With
 * along with a list of config entries and their values. Most tests start by loading the map scene
 * and letting frames pass. Shots, hits and kills are made by pointing a weapon's target at a body
 * part, calling Fire and advancing one frame. Played sounds are then read back from the recorded
 * Plays lists, which Hush empties first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CombatSounds;
using EzCrosshair;
using HarmonyLib;
using MatchStats;
using StandIn;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    // EzCrosshair E1-E5, CombatSounds S1-S3, MatchStats X1-X4.
    public class HudSoundStatsTests
    {
        /// <summary>
        /// xUnit builds a fresh instance for every test, so Game.Start runs before each one, and
        /// the tests rely on the game being up before any Game.With call.
        /// </summary>
        public HudSoundStatsTests() { Game.Start(); }

        // Own files in the plug-in folders before the start: a big PNG (left half red, right half clear), a file that is
        // no picture, a short WAV (a 440 Hz tone at half loudness) and one that does not decode.
        internal static void OwnFiles(string plugins)
        {
            string pics = Directory.CreateDirectory(Path.Combine(plugins, "MONOLITH", "Crosshairs")).FullName;
            // Pixel i lies in column i % 600, so columns 0 to 299 are opaque red and 300 to 599
            // fully transparent; the 2:1 shape gives a clean ratio when the picture is later
            // shrunk to 256 wide.
            var big = new Texture2D(600, 300, TextureFormat.RGBA32, false);
            big.SetPixels32(Enumerable.Range(0, 600 * 300).Select(i => i % 600 < 300 ? new Color32(255, 0, 0, 255) : new Color32(0, 0, 0, 0)).ToArray());
            File.WriteAllBytes(Path.Combine(pics, "big ring.png"), big.EncodeToPNG());
            File.WriteAllText(Path.Combine(pics, "broken.png"), "not a picture");
            string hits = Directory.CreateDirectory(Path.Combine(plugins, "MONOLITH", "HitSounds")).FullName;
            var wav = new BinaryWriter(File.Create(Path.Combine(hits, "ping.wav")));
            // A PCM WAV header: the RIFF size is the 36 header bytes after it plus the 4410 data
            // bytes, then a format chunk of size 16, format 1 (PCM) and one channel.
            wav.Write("RIFF"u8); wav.Write(36 + 4410); wav.Write("WAVEfmt "u8); wav.Write(16); wav.Write((short)1); wav.Write((short)1);
            // 22050 samples a second at two bytes each gives the byte rate 44100 and block align
            // 2; the 4410 data bytes hold 2205 samples, a tenth of a second.
            wav.Write(22050); wav.Write(44100); wav.Write((short)2); wav.Write((short)16); wav.Write("data"u8); wav.Write(4410);
            // 16384 is half of the 16-bit full scale of 32768; sample i falls at time i / 22050
            // seconds.
            for (int i = 0; i < 2205; i++) wav.Write((short)(16384 * Math.Sin(i * 2 * Math.PI * 440 / 22050)));
            // Disposing flushes and closes the file so it can be copied below.
            wav.Dispose();
            File.WriteAllText(Path.Combine(hits, "cracked.wav"), "RIFF, but no sound");
            // The same tone also serves as the melee kill sound, under the name slash.
            File.Copy(Path.Combine(hits, "ping.wav"), Path.Combine(Directory.CreateDirectory(Path.Combine(plugins, "MONOLITH", "MeleeKillSounds")).FullName, "slash.wav"));
        }

        /// <summary>
        /// Looks up a CombatSounds entry in its Sounds section by key, so tests can hand it to
        /// Game.With or set its BoxedValue.
        /// </summary>
        private static ConfigEntryBase Sound(string key) => Game.Entry(CombatSoundsPlugin.Guid, "Sounds", key);


        private static void Map()
        {
            Driver.LoadScene("Map");
            // Three frames let the plug-ins react to the scene load before anything is read.
            Driver.Frames(3);
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so the image is found even while it
        /// is hidden; First throws if no image is parented to ezCrosshair.
        /// </summary>
        private static RawImage Ours() => Resources.FindObjectsOfTypeAll<RawImage>().First(r => r.transform.parent?.name == "ezCrosshair");

        /// <summary>
        /// First throws when no owned gun exists, which Hush guards against.
        /// </summary>
        private static Gun MyGun() => UnityEngine.Object.FindObjectsOfType<Gun>().First(g => g.IsOwner);

        private static PlayerHealth Body(string name) => UnityEngine.Object.FindObjectsOfType<PlayerHealth>().First(h => h.name == name);

        // My gun fires at a part of the enemy, in a frame of its own.
        private static void Shoot(string part)
        {
            Gun gun = MyGun();
            gun.target = Body("Enemy").transform.Find(part).gameObject;
            gun.Fire();
            Driver.Frame();
        }

        // The sounds that CombatSounds played itself, and the game's own through my gun.
        private static List<AudioSource> Speaker => Resources.FindObjectsOfTypeAll<AudioSource>().Where(a => a.name == "CombatSounds").ToList();
        /// <summary>
        /// All plays on the CombatSounds sources, merged and ordered by time, each as clip name and
        /// volume, such as ping (louder) 1.
        /// </summary>
        private static string[] Played => Speaker.SelectMany(a => a.Plays).OrderBy(p => p.time).Select(p => p.clip.name + " " + p.volume).ToArray();
        /// <summary>
        /// Only the gun's own source, so the game's fire and hit sounds show here and the plug-in's
        /// never do.
        /// </summary>
        private static string[] GamePlayed => MyGun().audio.Plays.Select(p => p.clip.name + " " + p.volume).ToArray();
        private static void Hush()
        {
            foreach (AudioSource a in Speaker) a.Plays.Clear();
            // Skipped when no owned gun exists, since MyGun would throw.
            if (UnityEngine.Object.FindObjectsOfType<Gun>().Any(g => g.IsOwner)) MyGun().audio.Plays.Clear();
        }

        // Frames until the hit sound's file has loaded, or failed to (it loads off the main thread).
        private static void Loaded(Func<bool> done = null)
        {
            // Up to 200 rounds of a 5 ms sleep and one frame, at least a second in all, ending as
            // soon as the condition holds. The default condition waits for the hit sound. On
            // time-out the loop ends quietly and the test's assertions fail instead.
            for (int i = 0; i < 200 && !(done ?? (() => CombatSoundsPlugin.Hit.HasSound))(); i++) { Thread.Sleep(5); Driver.Frame(); }
            // One more frame so whatever the load finished is applied before the caller acts.
            Driver.Frame();
        }

        // ---- EzCrosshair ----

        [Fact]
        public void E1_OwnCrosshairWithPictureColourScaleAndScopedChoice()
        {
            Game.With(() =>
            {
                Map();
                RawImage image = Ours();
                Assert.True(image.enabled);
                // With Pick set to plus, the texture is named after that picture, and Scale 2
                // gives an image of 20 by 20.
                Assert.Equal("ezCrosshair plus", image.texture.name);
                Assert.Equal(Color.red, image.color);
                Assert.Equal(new Vector2(20f, 20f), image.rectTransform.sizeDelta);
                // Aiming with a scope hides our crosshair while ShowScoped is false; setting
                // ShowScoped true brings it back within two frames, with no new scene.
                Crosshair.Instance.canScopeAim = true;
                Crosshair.Instance.player.isAiming = true;
                Driver.Frames(2);
                Assert.False(image.enabled);
                EzCrosshairPlugin.ShowScoped.Value = true;
                Driver.Frames(2);
                Assert.True(image.enabled);
            }, (EzCrosshairPlugin.Pick, "plus"), (EzCrosshairPlugin.Tint, Color.red), (EzCrosshairPlugin.Scale, 2f), (EzCrosshairPlugin.ShowScoped, false));
        }

        [Fact]
        public void E2_TheGamesCrosshairHiddenWhileOursShowsAndBackWhenOff()
        {
            Game.With(() =>
            {
                Map();
                CanvasRenderer game = Crosshair.Instance.image.canvasRenderer;
                // While our crosshair shows, the game's crosshair is faded to alpha 0 rather than
                // disabled.
                Assert.Equal(0f, game.GetAlpha());
                Assert.True(Ours().enabled);
                // Switching the plug-in off puts Pick back to Default and On back to true,
                // restores the game's alpha of 1 and disables our image.
                EzCrosshairPlugin.On.Value = false;
                Driver.Frames(2);
                Assert.Equal("Default", EzCrosshairPlugin.Pick.Value);
                Assert.True(EzCrosshairPlugin.On.Value);
                Assert.Equal(1f, game.GetAlpha());
                Assert.False(Ours().enabled);
            }, (EzCrosshairPlugin.Pick, "dot"));
        }

        [Fact]
        public void E3_TheFolderHasTheBundledPicturesAndMineShrunk()
        {
            Game.With(() =>
            {
                // By the time the game has started, every bundled name has been written out as a
                // PNG in the custom folder.
                foreach (string name in EzCrosshairPlugin.Names) Assert.True(File.Exists(Path.Combine(Custom.Folder, name + ".png")), name);
                // The list starts with Default and dot; the own picture appears under its file
                // name without the extension.
                Assert.Equal(new[] { "Default", "dot" }, Custom.All.Take(2));
                Assert.Contains("big ring", Custom.All);
                Map();
                Texture2D shown = (Texture2D)Ours().texture;
                // The 600 by 300 picture is scaled to 256 wide and keeps its ratio, so it is 300 ×
                // 256 / 600 = 128 high, with bilinear filtering.
                Assert.Equal((256, 128, FilterMode.Bilinear), (shown.width, shown.height, shown.filterMode));
                // The pixel index is row × 256 + column. Column 20 of row 10 falls in the red left
                // half, while column 200 lies past the middle at 128 and stays transparent.
                Assert.Equal(new Color32(255, 0, 0, 255), shown.GetPixels32()[10 * 256 + 20]);
                Assert.Equal(0, shown.GetPixels32()[10 * 256 + 200].a);
                // The shown size follows the shrunk texture, not the file's 600 by 300.
                Assert.Equal(new Vector2(256f, 128f), Ours().rectTransform.sizeDelta);
            }, (EzCrosshairPlugin.Pick, "big ring"));
        }

        [Fact]
        public void E3_AFileThatIsNoPictureIsLeftOutWithAWarning()
        {
            Game.With(() =>
            {
                Map();
                // A picture that fails to decode leaves our image disabled and logs the reason.
                Assert.False(Ours().enabled);
                Assert.Contains("Crosshair broken not used: not a picture this can read.", Game.Log);
            }, (EzCrosshairPlugin.Pick, "broken"));
        }

        [Fact]
        public void E4_AHitFlashesTheHitColour()
        {
            Game.With(() =>
            {
                Map();
                Shoot("Body");
                // One body hit turns the image to the hit colour at once; 20 frames later it is
                // white again.
                Assert.Equal(EzCrosshairPlugin.HitTint.Value, Ours().color);
                Driver.Frames(20);
                Assert.Equal(Color.white, Ours().color);
            }, (EzCrosshairPlugin.Pick, "dot"), (EzCrosshairPlugin.HitOn, true));
        }

        [Fact]
        public void E5_AStreplayReplayShowsItWhileDead()
        {
            // Streplay is found by type name at run time, and its static Play and Stop methods are
            // called by reflection with no arguments.
            Type replays = AccessTools.TypeByName("Streplay.ReplayPlayer");
            Game.With(() =>
            {
                Map();
                // An enabled kill-cam camera counts as dead, which hides our crosshair.
                UnityEngine.Object.FindObjectOfType<KillCam>().GetComponent<Camera>().enabled = true;
                Driver.Frames(2);
                Assert.False(Ours().enabled);
                AccessTools.Method(replays, "Play").Invoke(null, null);
                // Play shows the crosshair within the same call, with no frame in between, and it
                // stays shown over later frames until Stop.
                Assert.True(Ours().enabled);
                Driver.Frames(2);
                Assert.True(Ours().enabled);
                AccessTools.Method(replays, "Stop").Invoke(null, null);
                Driver.Frames(2);
                Assert.False(Ours().enabled);
            }, (EzCrosshairPlugin.Pick, "dot"));
        }

        // ---- CombatSounds ----

        [Fact]
        public void S1_MyFileBoostedForHitsSameAsHitForHeadsNoneForKills()
        {
            Game.With(() =>
            {
                Map();
                Loaded();
                Hush();
                Shoot("Body");
                Shoot("Head_Col");
                Shoot("Body");
                // At volume 150 a body hit plays a separate louder copy of ping at source volume
                // 1, while the head shot plays the plain clip.
                Assert.Equal(new[] { "ping (louder) 1", "ping 1", "ping (louder) 1" }, Played);
                // The gun's source played only fire sounds, so the plug-in replaced the game's hit
                // sound rather than adding to it.
                Assert.All(GamePlayed, p => Assert.StartsWith("fire", p));
                // 2205 samples, the whole tone, are read from each clip to compare their peaks.
                float[] plain = new float[2205], loud = new float[2205];
                Speaker.First(a => a.clip?.name == "ping").clip.GetData(plain, 0);
                Speaker.First(a => a.clip?.name == "ping (louder)").clip.GetData(loud, 0);
                // The boost is built into the samples themselves: the louder peak is 150 / 100 =
                // 1.5 times the plain one, to three places.
                Assert.Equal(1.5f * plain.Max(), loud.Max(), 3);
            }, (Sound("Hit Sound"), "ping"), (Sound("Hit Sound Volume"), 150), (Sound("Kill Sound"), "None"));
        }

        [Fact]
        public void S1_DefaultPlaysTheGamesOwnAtItsVolume()
        {
            Game.With(() =>
            {
                Map();
                Hush();
                Shoot("Body");
                // With Default, the game's own body hit plays through the gun at a Hit Sound
                // Volume of 50, so at 0.5, and CombatSounds plays nothing.
                Assert.Equal(new[] { "fire 1", "body hit 0.5" }, GamePlayed);
                Assert.Empty(Played);
            }, (Sound("Hit Sound Volume"), 50));
        }

        [Fact]
        public void S1_ASoundThatDoesNotDecodeLeavesTheGamesOwn()
        {
            Game.With(() =>
            {
                Map();
                // cracked.wav never gets a sound, so the wait is for the log line that reports the
                // failure.
                Loaded(() => Game.Log.Contains("Couldn't load cracked.wav ("));
                Hush();
                Shoot("Body");
                Assert.Contains("so the game's own hit sound plays.", Game.Log);
                // The game's own body hit stays at volume 1.
                Assert.Equal(new[] { "fire 1", "body hit 1" }, GamePlayed);
            }, (Sound("Hit Sound"), "cracked"));
        }

        [Fact]
        public void S1_AMeleeKillPlaysTheMeleeKillSound()
        {
            Game.With(() =>
            {
                Map();
                MeleeWeapon knife = GameScenes.Knife(UnityEngine.Object.FindObjectsOfType<PlayerPickup>().First(p => p.IsOwner));
                // With damage 4 the knife kills the enemy with a single stab.
                knife.damage = 4f;
                // The wait is for the melee kill file instead of the hit sound.
                Loaded(() => CombatSoundsPlugin.MeleeKill.HasSound);
                Hush();
                knife.target = Body("Enemy").transform.Find("Body").gameObject;
                knife.Fire();
                Driver.Frame();
                Assert.True(Body("Enemy").isDead);
                // The kill plays only the melee kill sound through CombatSounds, while the knife's
                // own hit sound still plays at 0.8 through the knife's source.
                Assert.Equal(new[] { "slash 1" }, Played);
                Assert.Equal(new[] { "knife body hit 0.8" }, knife.audio.Plays.Select(p => p.clip.name + " " + p.volume));
            }, (Sound("Kill Sound"), "None"), (Sound("Melee Kill Sound"), "slash"));
        }

        [Fact]
        public void S2_AChangePreviewsALoadedConfigDoesNot()
        {
            Game.With(() =>
            {
                Map();
                // Captures the config before the change so that Apply can return to it.
                var before = Monolith.Profiles.Capture("before");
                Hush();
                // A hand change to Hit Sound previews the new sound once it has loaded: a single
                // ping at volume 1, with no shot fired.
                Sound("Hit Sound").BoxedValue = "ping";
                Loaded();
                Assert.Equal(new[] { "ping 1" }, Played);
                Hush();
                // Applying the profile puts the value back to Default but previews nothing over
                // three frames.
                Monolith.Profiles.Apply(before, false);
                Assert.Equal("Default", Sound("Hit Sound").BoxedValue);
                Driver.Frames(3);
                Assert.Empty(Played);
                // A volume change at once previews the game's own body hit at 60 / 100 = 0.6, with
                // no frame in between.
                Sound("Hit Sound Volume").BoxedValue = 60;
                Assert.Equal(new[] { "body hit 0.6" }, Played);
            }, (Sound("Hit Sound"), "Default"), (Sound("Hit Sound Volume"), 100));
        }

        [Fact]
        public void S3_GunSoundsTakeTheirShareOfTheEffectVolume()
        {
            AudioSource effects = null;
            Game.With(() =>
            {
                Map();
                effects = SoundManager.Instance._effectsSource;
                Gun gun = MyGun();
                // GunVolume 40 gives the gun source 0.4 before the effect volume is touched.
                Assert.Equal(0.4f, gun.audio.volume, 3);
                effects.volume = 0.5f;
                Driver.Frame();
                // Halving the effect volume halves the gun's share after one frame: 0.4 × 0.5 =
                // 0.2.
                Assert.Equal(0.2f, gun.audio.volume, 3);
                gun.Fire();
                // The ejected case spawned by the shot keeps 0.4, the GunVolume share alone.
                Assert.Equal(0.4f, gun.spawned.Last(o => o.GetComponent<EjectedCaseScript>() != null).GetComponent<AudioSource>().volume, 3);
                CombatSoundsPlugin.GunVolume.Value = 100;
                // Raising GunVolume to 100 takes effect with no frame: 1.0 × 0.5 = 0.5.
                Assert.Equal(0.5f, gun.audio.volume, 3);
            }, (CombatSoundsPlugin.GunVolume, 40));
            // The effect source is changed outside the config entries, so it is set back by hand
            // once the run is over.
            effects.volume = 1f;
        }

        // ---- MatchStats ----

        // A round on the map: Player and Dave against Enemy and Carol, Sam only watching (his Steam id is in the lobby's
        // spectator list). Dave hits Carol, Player kills Enemy, Carol kills Dave and Player: Carol's clutch with a trade
        // and a double. Then check runs, and everything is put back. Other hits may be given in place of these.
        private static void Round(Action check, params (string, string, float)[] hits)
        {
            // Kept outside the lambda so that finally removes exactly the clients this round
            // added.
            var clients = new List<ClientInstance>();
            Game.With(() =>
            {
                try
                {
                    Map();
                    // Scores from earlier rounds or tests are cleared so the counts start from
                    // zero.
                    ScoreManager.Instance.ResetScores();
                    foreach (var (name, team) in new[] { ("Player", 0), ("Enemy", 1), ("Carol", 1), ("Dave", 0), ("Sam", 2) })
                        clients.Add(GameScenes.Join(name, team, 100UL + (ulong)clients.Count));
                    SteamLobby.Instance.CurrentLobbyID = 5;
                    SteamMatchmaking.SetLobbyData(new CSteamID(5), "dorsth_t_spec", "104");
                    // One frame lets the joins and the lobby data settle before the round spawns.
                    Driver.Frame();
                    GameManager.Instance.RpcLogic___ObserversRoundSpawn_3428404692();
                    // Read back, an amount of 1 counts as 25 damage and 4 as 100, a kill. In this
                    // order Player makes the opening kill, and Carol then kills twice as the last
                    // one alive on her team.
                    if (hits.Length == 0) hits = new[] { ("Carol", "Dave", 1f), ("Enemy", "Player", 4f), ("Dave", "Carol", 4f), ("Player", "Carol", 4f) };
                    foreach (var (victim, by, amount) in hits)
                    {
                        // The attacker's transform is passed as the damage source, and a frame
                        // follows each hit so the stats handle hits one at a time.
                        Body(victim).Damage(amount, Body(by).transform, false);
                        Driver.Frame();
                    }
                    check();
                }
                finally
                {
                    // Even when check fails, this removes the joined clients and their team
                    // entries, clears the spectator lobby data and the end-round flag, so the next
                    // round starts clean.
                    foreach (ClientInstance c in clients)
                    {
                        ScoreManager.Instance.PlayerIdToTeamId.Remove(c.PlayerId);
                        UnityEngine.Object.Destroy(c.gameObject);
                    }
                    SteamMatchmaking.SetLobbyData(new CSteamID(5), "dorsth_t_spec", "");
                    SteamLobby.Instance.CurrentLobbyID = 0;
                    PauseManager.Instance.onEndRoundScreen = false;
                }
            });
        }

        /// <summary>
        /// First throws if no stats entry has that name.
        /// </summary>
        private static Stats.P Of(string name) => Stats.All.Values.First(p => p.Name == name);

        private static string Counts(string name)
        {
            Stats.P p = Of(name);
            // Kills, deaths, damage, opening kills-deaths, trades, multi kills, clutches and
            // survived, separated by spaces; for example Carol's 2 0 200 0-0 1 1 1 1.
            return $"{p.Kills} {p.Deaths} {Stats.Num(p.Dmg)} {p.OpenK}-{p.OpenD} {p.Trades} {p.Multi} {p.Clutch} {p.Survived}";
        }

        // The texts on the board's cells that show, in order.
        private static string[] Board()
        {
            Canvas board = Resources.FindObjectsOfTypeAll<Canvas>().First(c => c.name == "MONOLITH.StatsBoard");
            // Rich-text tags are stripped and empty cells dropped; a hidden board reads as no
            // cells at all.
            return board.gameObject.activeSelf ? board.GetComponentsInChildren<TextMeshProUGUI>().Select(t => Regex.Replace(t.text, "<[^>]*>", "")).Where(t => t != "").ToArray() : new string[0];
        }

        [Fact]
        public void X1_CountsPerPlayerWithoutTheSpectator()
        {
            Round(() =>
            {
                // NextRoundCall closes the round before the counts are read.
                RoundManager.Instance.NextRoundCall();
                Assert.Equal("1 1 100 1-0 0 0 0 0", Counts("Player"));
                Assert.Equal("0 1 0 0-1 0 0 0 0", Counts("Enemy"));
                Assert.Equal("2 0 200 0-0 1 1 1 1", Counts("Carol"));
                Assert.Equal("0 1 25 0-0 0 0 0 0", Counts("Dave"));
                Assert.Equal("0 0 0 0-0 0 0 0 0", Counts("Sam"));
                // Sam has an entry of zeros, but the sorted list used for display leaves him out.
                Assert.DoesNotContain(Stats.Sorted(), p => p.Value.Name == "Sam");
            });
            // Carol, not hit yet when Enemy dies in the match's first round, is still counted as left standing.
            Round(() =>
            {
                RoundManager.Instance.NextRoundCall();
                Assert.Equal(1, Of("Carol").Clutch);
            }, ("Enemy", "Player", 4f), ("Dave", "Carol", 4f), ("Player", "Carol", 4f));
        }

        [Fact]
        public void X2_TheBetweenRoundsBoardShowsUntilThreeSecondsAfterTheRoundScreen()
        {
            Round(() =>
            {
                RoundManager.Instance.NextRoundCall();
                Driver.Frame();
                // Four columns with the header first, then one row per player in the order Player,
                // Dave, Carol, Enemy, each with kills, deaths and damage.
                Assert.Equal(new[] { "player", "kills", "deaths", "damage", "Player", "1", "1", "100", "Dave", "0", "1", "25",
                    "Carol", "2", "0", "200", "Enemy", "0", "1", "0" }, Board());
                // Once the end-round flag clears, the board still shows after 170 frames and is
                // gone 20 frames later, so its three-second hold ends between those two counts.
                PauseManager.Instance.onEndRoundScreen = false;
                Driver.Frames(170);
                Assert.NotEmpty(Board());
                Driver.Frames(20);
                Assert.Empty(Board());
            });
        }

        [Fact]
        public void X3_TheVictoryBoardStandsInTheRoom()
        {
            Round(() =>
            {
                // The round is not ended here; loading the victory scene alone brings up the full
                // board.
                Driver.LoadScene("VictoryScene");
                Driver.Frames(3);
                string[] cells = Board();
                Assert.Equal(new[] { "player", "kills", "deaths", "damage", "first k-d", "trade", "2k", "clutch", "survived" }, cells.Take(9));
                // Each row has nine cells, and the header, Player and Dave fill cells 0 to 26, so
                // Carol's row starts at cell 27.
                Assert.Equal(new[] { "Carol", "2", "0", "200", "0-0", "1", "1", "1", "1" }, cells.Skip(27).Take(9));
                // A header and four players, with Sam left out: 5 × 9 = 45 cells.
                Assert.Equal(5 * 9, cells.Length);
                // World space places the board in the scene rather than as an overlay on the
                // screen.
                Assert.Equal(RenderMode.WorldSpace, Resources.FindObjectsOfTypeAll<Canvas>().First(c => c.name == "MONOLITH.StatsBoard").renderMode);
                Assert.Contains("Match stats: the victory board stands in the room.", Game.Log);
            });
        }

        [Fact]
        public void X4_TheTabListShowsCountsUnderEachName()
        {
            Round(() =>
            {
                Transform tab = LobbyController.Instance.tabScreen;
                tab.gameObject.SetActive(true);   // Tab held
                // Fifteen frames give the tab list time to add its lines; the screen is hidden
                // again even when Check fails.
                try { Driver.Frames(15); Check(); }
                finally { tab.gameObject.SetActive(false); }
            });
            void Check()
            {
                // Each player's list item carries an added child named MONOLITH kills under its
                // name text.
                string Line(string name) => LobbyController.Instance.tabScreen.GetComponentsInChildren<PlayerListItem>()
                    .First(i => i.PlayerName == name).PlayerNameText.transform.Find("MONOLITH kills").GetComponent<TextMeshProUGUI>().text;
                Assert.Equal("kills 1   deaths 1   damage 100", Line("Player"));
                Assert.Equal("kills 2   deaths 0   damage 200", Line("Carol"));
            }
        }
    }
}
