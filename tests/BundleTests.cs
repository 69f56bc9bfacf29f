/*
 * Runs MONOLITH's settings jobs inside the running game and checks what a player would see: saved
 * configs, the game's own settings, key rows, enemy looks, outlines, lobby options, the frame cap,
 * update notices and the old STREPLAY add-on. Most tests work as a player does, through Click,
 * which finds a label's rectangle in Driver.ScreenText and clicks it. Tests then read the results
 * back from the settings objects, the mod's config files, PlayerPrefs and the screen. Each test
 * puts back what it changed in its finally block, through Shut, a scene load or the values it read
 * first, so later tests start from the same state.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Bootstrap;
using HarmonyLib;
using Monolith;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.LowLevel;
using Xunit;

namespace Tests
{
    // MONOLITH's bundle jobs (M7-M16, M19): saved configs, the game's own settings, keys, players, frame cap, updates.
    public class BundleTests
    {
        /// <summary>
        /// The plugin's id, used both to name its config and profiles files and as the key into
        /// Chainloader.PluginInfos.
        /// </summary>
        private const string Mono = "brarafen.straftat.monolith";

        /// <summary>
        /// The drawn screen is read again on every use, so an assertion after a click sees the
        /// frame that followed it.
        /// </summary>
        private static string Screen => Driver.ScreenText();

        /// <summary>
        /// Read from disk on each use, so a check shows what the save or delete actually wrote, not
        /// what is held in memory.
        /// </summary>
        private static string ProfilesFile => File.ReadAllText(Path.Combine(Game.Folder, "BepInEx", "config", Mono + ".profiles.txt"));

        // Clicks the drawn label that reads text (a row's label, with or without its value), as a player does.
        private static void Click(string text)
        {
            foreach (string line in Screen.Split('\n'))
            {
                // Groups 1 to 4 are the label's x, y, width and height, and group 5 is its quoted
                // text.
                Match m = Regex.Match(line, "^label +\\(([-\\d.]+),([-\\d.]+),([-\\d.]+),([-\\d.]+)\\) \"(.*)\"");
                string t = m.Groups[5].Value;
                // A label matches when its text equals the given text, or starts with it followed
                // by two spaces (a row showing its value) or a colon.
                if (!m.Success || (t.TrimEnd() != text && !t.StartsWith(text + "  ") && !t.StartsWith(text + ":"))) continue;
                Func<int, float> f = i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
                // Clicks 4 units in from the label's left edge, half way down; a label at (10,20)
                // with height 30 is clicked at (14,35).
                Driver.Click(f(1) + 4, f(2) + f(4) / 2);
                // Two frames let the GUI handle the click and redraw before the caller reads the
                // screen.
                Driver.Frames(2);
                return;
            }
            throw new Exception(text + " is not on the screen:\n" + Screen);
        }

        // The window open on its Configs page, in the main menu.
        private static void Configs()
        {
            Game.Start();
            // The scene is loaded only when another one is active, so calling this repeatedly
            // doesn't reload the menu.
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "MainMenu") Driver.LoadScene("MainMenu");
            // F2 is pressed only while the window is closed, so an already open window is reused
            // as it stands.
            if (!BundleMenu.Opened) Game.Keys(KeyCode.F2);
            Click("Configs");
        }

        private static void Shut()
        {
            // The window is left on its first category, as a fresh one opens.
            if (BundleMenu.Opened) { Click("Crosshair"); BundleMenu.I.Close(); }
            Driver.Frames(2);
            // Only profiles named with the test prefix are removed. The list is copied first so
            // that the deletes don't change the sequence being walked.
            foreach (var p in Profiles.All.Where(p => p.Name.StartsWith("test")).ToArray()) Profiles.Delete(p);
        }

        private static void SaveAs(string name)
        {
            Click("Save as new");
            Driver.Type(name);
            Game.Keys(KeyCode.Return);
        }

        private static FirstPersonController Map()
        {
            Game.Start();
            Driver.LoadScene("Crossroads");
            Driver.Frames(2);
            // Two frames after the load give the scene time to create its players, so the local
            // player is set when it is returned.
            return Settings.Instance.localPlayer;
        }

        [Fact]
        public void M7_SavedConfigsSaveLoadUndoExportDeleteImport()
        {
            Game.Start();
            // The frame cap setting is saved here and restored in finally, since the test keeps
            // changing it to tell one config from another.
            int was = FrameCap.Fps.Value;
            try
            {
                Configs();
                FrameCap.Fps.Value = 123;
                SaveAs("test config");
                Assert.Contains("Saved test config.", Screen);
                Assert.Contains("MONOLITH:test config:", ProfilesFile);
                // Changed after saving, so the load below has something to undo and redo: 200,
                // then 123, 200 and 123 again.
                FrameCap.Fps.Value = 200;
                Click("test config");
                Click("Load");
                Assert.Equal(123, FrameCap.Fps.Value);
                // Checks the loaded value was also written to the plugin's config file, not only
                // to the setting in memory.
                Assert.Contains("FPS = 123", Game.Config(Mono));
                Click("Undo load");
                Assert.Equal(200, FrameCap.Fps.Value);
                Click("Redo load");
                Assert.Equal(123, FrameCap.Fps.Value);
                Click("test config");
                Click("Export to clipboard");
                string line = GUIUtility.systemCopyBuffer;
                Assert.StartsWith("MONOLITH:test config:", line);
                Click("Delete");
                // The profile is expected to leave the file only after the second click on Delete.
                Click("Delete");
                Assert.DoesNotContain("MONOLITH:test config:", ProfilesFile);
                FrameCap.Fps.Value = 300;
                // The copied line is wrapped in other text, so the import has to find the config
                // inside a longer clipboard. The frame cap is set to 300 first, so the return to
                // 123 can only come from the import.
                GUIUtility.systemCopyBuffer = "from a friend: " + line;
                Click("Import from clipboard");
                Assert.Contains("Loaded test config", Screen);
                Assert.Equal(123, FrameCap.Fps.Value);
                Assert.Contains("MONOLITH:test config:", ProfilesFile);
            }
            finally { Shut(); FrameCap.Fps.Value = was; }
        }

        [Fact]
        public void M7_ImportingALineThatIsNotAConfigChangesNothing()
        {
            try
            {
                Configs();
                int had = Profiles.All.Count, fps = FrameCap.Fps.Value;
                // Starts with the config prefix but carries no valid config after it; the profile
                // count and frame cap must stay as they were.
                GUIUtility.systemCopyBuffer = "MONOLITH: is the best mod";
                Click("Import from clipboard");
                Assert.Contains("No config on the clipboard.", Screen);
                Assert.Equal(had, Profiles.All.Count);
                Assert.Equal(fps, FrameCap.Fps.Value);
            }
            finally { Shut(); }
        }

        [Fact]
        public void M7_PresetLoadsAndUndoPutsBack()
        {
            const string Galro = "brarafen.straftat.galrobex";
            try
            {
                Configs();
                string before = Game.Config(Galro);
                Assert.DoesNotContain("Trail Opacity = 0.2\n", before);
                Click("zenrelix");
                // Clicked twice before the load message is checked.
                Click("zenrelix");
                Assert.Contains("Loaded zenrelix", Screen);
                Assert.Contains("Trail Opacity = 0.2\n", Game.Config(Galro));
                Assert.Contains("FPS = 500", Game.Config(Mono));
                Click("Undo load");
                // The whole config text must match, so the undo has to restore every value the
                // preset touched, not just the trail opacity.
                Assert.Equal(before, Game.Config(Galro));
            }
            finally { Shut(); }
        }

        // An older config (Static Hitmarkers, one sprint FOV) is brought in line when it is imported.
        [Fact]
        public void M7_OlderConfigIsMigrated()
        {
            const string Cam = "brarafen.straftat.cameratweaks";
            try
            {
                Configs();
                string before = Game.Config(Cam);
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms, Encoding.UTF8);
                // The config is built by hand: a byte 1, the name, a count of 2, then two id and
                // value pairs. BinaryWriter writes each string with its length in front, as UTF-8.
                w.Write((byte)1); w.Write("test old"); w.Write((ushort)2);
                w.Write(Profiles.IdOf(Cam, "Camera", "SprintFovIncrease")); w.Write("15");
                w.Write(Profiles.IdOf("brarafen.straftat.galrobex", "HUD", "Static Hitmarkers")); w.Write("true");
                GUIUtility.systemCopyBuffer = "MONOLITH:test old:" + Convert.ToBase64String(ms.ToArray());
                Click("Import from clipboard");
                string cfg = Game.Config(Cam);
                // The imported config only sets a sprint FOV of 15 and Static Hitmarkers true, yet
                // a slide FOV of 12, better recoil and no hitmarker animation are expected as
                // well.
                Assert.Contains("SlideFovIncrease = 12", cfg);
                Assert.Contains("SprintSlideFovIncrease = 15", cfg);
                Assert.Contains("BetterRecoil = true", cfg);
                Assert.Contains("Hitmarker Animation = 0", Game.Config("brarafen.straftat.galrobex"));
                Click("Undo load");
                Assert.Equal(before, Game.Config(Cam));
            }
            finally { Shut(); }
        }

        // The game's settings, sensitivity and a key binding go into a config and come back with Include controls on.
        [Fact]
        public void M8_GameSettingsTravelInConfigs()
        {
            Game.Start();
            string[] keys = { "fovValue", "masterVolume", "mouseSensitivity" };
            // A null entry marks a key that was absent, so the cleanup can delete it rather than
            // write a value the player never had.
            var had = keys.ToDictionary(k => k, k => PlayerPrefs.HasKey(k) ? (float?)PlayerPrefs.GetFloat(k) : null);
            InputAction jump = InputManager.inputActions.Player.Jump;
            Settings s = Settings.Instance;
            float fov = s.normalFovValue, sens = s.mouseSensitivity, volume = AudioListener.volume;
            try
            {
                Configs();
                // The checkbox starts off here, and the cleanup turns it off again.
                Click("Include controls");
                Assert.True(GameConfig.TakeKeys.Value);
                PlayerPrefs.SetFloat("fovValue", 100f);
                PlayerPrefs.SetFloat("masterVolume", 0.5f);
                PlayerPrefs.SetFloat("mouseSensitivity", 2f);
                jump.ApplyBindingOverride(0, "<Keyboard>/f");
                SaveAs("test game");
                // Every value is moved away after saving, so each assertion after the load shows a
                // value the config brought back.
                PlayerPrefs.SetFloat("fovValue", 80f);
                PlayerPrefs.SetFloat("masterVolume", 1f);
                PlayerPrefs.SetFloat("mouseSensitivity", 1f);
                jump.RemoveBindingOverride(0);
                Click("test game");
                Click("Load");
                Assert.Equal(100f, s.normalFovValue);
                Assert.Equal(0.5f, AudioListener.volume);
                Assert.Equal(2f, s.mouseSensitivity);
                Assert.Equal("<Keyboard>/f", jump.bindings[0].effectivePath);
                // Besides the settings object, the load must also reach the FOV slider in the open
                // menu and the PlayerPrefs file on disk, where the value is stored as a
                // tab-separated float line.
                Assert.Equal(100f, UnityEngine.Object.FindObjectOfType<DisplayLoadValues>().fovSlider.value);
                Assert.Contains("fovValue\tf\t100", File.ReadAllText(Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt")));
            }
            finally
            {
                Shut();
                GameConfig.TakeKeys.Value = false;
                foreach (var k in had) if (k.Value == null) PlayerPrefs.DeleteKey(k.Key); else PlayerPrefs.SetFloat(k.Key, k.Value.Value);
                jump.RemoveBindingOverride(0);
                // Removes the binding entry the saved config put into PlayerPrefs, on top of
                // taking the override off the action.
                PlayerPrefs.DeleteKey(GameConfig.BindKey(jump, 0));
                PlayerPrefs.Save();
                s.normalFovValue = fov; s.mouseSensitivity = sens; AudioListener.volume = volume;
            }
        }

        // Include controls off: a load leaves sensitivity and key bindings as they are.
        [Fact]
        public void M8_WithoutIncludeControlsSensitivityAndBindingsStay()
        {
            Game.Start();
            InputAction jump = InputManager.inputActions.Player.Jump;
            var p = new Profiles.Profile { Name = "test" };
            p.Values[Profiles.IdOf(GameConfig.Mod, GameConfig.Settings, "mouseSensitivity")] = "3";
            // The config holds a binding and a sensitivity, but Apply is called with false below.
            // Only damageIntensity is expected to change.
            p.Values[Profiles.IdOf(GameConfig.Mod, GameConfig.Binds, "all")] = "1";
            p.Values[Profiles.IdOf(GameConfig.Mod, GameConfig.Binds, GameConfig.BindKey(jump, 0))] = "<Keyboard>/f";
            p.Values[Profiles.IdOf(GameConfig.Mod, GameConfig.Settings, "damageIntensity")] = "0.25";
            Settings s = Settings.Instance;
            float sens = s.mouseSensitivity, damage = s.damageIntensity;
            bool had = PlayerPrefs.HasKey("damageIntensity");
            try
            {
                GameConfig.Apply(p.Values, false);
                Assert.Equal(0.25f, s.damageIntensity);
                Assert.Equal(sens, s.mouseSensitivity);
                // The jump key stays on its default, space, even though the config carries F for
                // it.
                Assert.Equal("<Keyboard>/space", jump.bindings[0].effectivePath);
            }
            finally
            {
                s.damageIntensity = damage;
                if (had) PlayerPrefs.SetFloat("damageIntensity", damage); else PlayerPrefs.DeleteKey("damageIntensity");
                PlayerPrefs.Save();
            }
        }

        [Fact]
        public void M9_ExtraJumpKeyAndAWheelJumpDoesNotDrop()
        {
            Game.Start();
            InputAction drop = InputManager.inputActions.Player.Drop;
            try
            {
                FirstPersonController me = Map();
                Monolith.Keys.Jump1.Value = "<Keyboard>/f";
                Game.Keys(KeyCode.F);
                Assert.False(me.isGrounded);
                Assert.True(me.velocity.y > 0f);
                // Grounded and still again, so the wheel jump below is measured from rest.
                me.isGrounded = true; me.velocity = Vector3.zero;
                // Drop on the whole wheel, jump on scroll up: up jumps and keeps the gun, down drops it.
                drop.ApplyBindingOverride(0, "<Mouse>/scroll");
                Monolith.Keys.Jump1.Value = "<Mouse>/scroll/up";
                // Each scroll gets its own frames, so up and down are read as separate inputs
                // rather than cancelling out in one frame.
                Driver.Scroll(1f); Driver.Frame();
                Assert.False(me.isGrounded);
                // Drop is bound to the whole wheel, so scrolling up would also drop the gun; the
                // jump key taking scroll up must keep it in hand.
                Assert.NotNull(me.playerPickupScript.objInHand);
                Driver.Frame();
                Driver.Scroll(-1f); Driver.Frame();
                Assert.Null(me.playerPickupScript.objInHand);
            }
            finally
            {
                Monolith.Keys.Jump1.Value = "";
                drop.RemoveBindingOverride(0);
                Driver.LoadScene("MainMenu");
            }
        }

        [Fact]
        public void M10_TauntKeysMovedOrSwitchedOff()
        {
            try
            {
                FirstPersonController me = Map();
                Monolith.Keys.Taunt[0].Value = "<Keyboard>/t";
                Monolith.Keys.Taunt[1].Value = Monolith.Keys.Off;
                // lastTaunt is reset to -1 before each press, so -1 afterwards means the key
                // played no taunt.
                Func<KeyCode, int> taunt = k => { me.lastTaunt = -1; Game.Keys(k); return me.lastTaunt; };
                Assert.Equal(0, taunt(KeyCode.T));
                // Alpha1 no longer plays taunt 0 once that taunt is moved to T.
                Assert.Equal(-1, taunt(KeyCode.Alpha1));
                Assert.Equal(-1, taunt(KeyCode.Alpha2));
                // Taunt 2 was left alone and still plays on Alpha3.
                Assert.Equal(2, taunt(KeyCode.Alpha3));
            }
            finally
            {
                Monolith.Keys.Taunt[0].Value = Monolith.Keys.Taunt[1].Value = "";
                Driver.LoadScene("MainMenu");
            }
        }

        [Fact]
        public void M11_SwapWeaponsKeyInStepWithTheGame()
        {
            Game.Start();
            InputAction swap = InputManager.inputActions.Player.ChangeWeapon;
            string key = GameConfig.BindKey(swap, 0);
            try
            {
                Monolith.Keys.Swap.Value = "<Keyboard>/q";
                Assert.Equal("<Keyboard>/q", swap.bindings[0].effectivePath);
                // The row writes the binding into the game's action and into PlayerPrefs under the
                // game's own key name.
                Assert.Equal("<Keyboard>/q", PlayerPrefs.GetString(key));
                // Rebound in the game's own settings: the row here follows.
                swap.ApplyBindingOverride(0, "<Mouse>/middleButton");
                // The game's binding is changed directly, and SyncSwap copies it back into
                // MONOLITH's row.
                Monolith.Keys.SyncSwap();
                Assert.Equal("<Mouse>/middleButton", Monolith.Keys.Swap.Value);
            }
            finally
            {
                Monolith.Keys.Swap.Value = Monolith.Keys.Wheel;
                // Setting the row back to the wheel is expected to clear the action's override
                // entirely.
                Assert.Null(swap.bindings[0].overridePath);
                PlayerPrefs.DeleteKey(key);
                PlayerPrefs.Save();
            }
        }

        [Fact]
        public void M12_EnemyOutfitAndHatAndTheHatFallsOffOnDeath()
        {
            try
            {
                Map();   // the local player on team 0, the enemy on team 1
                PlayerSetup[] setups = UnityEngine.Object.FindObjectsOfType<PlayerSetup>();
                PlayerSetup me = setups.First(p => p.IsOwner), enemy = setups.First(p => !p.IsOwner);
                Players.EnemyOutfit.Value = "Red suit";
                Players.EnemyHat.Value = "Top hat";
                enemy.RpcLogic___ChangeDress_2383453543(0, -1, Vector3.forward);
                // The outfit setting only changes enemies: the enemy asks for outfit 0 and gets
                // Red suit, while the local player keeps Blue suit from index 2.
                me.RpcLogic___ChangeDress_2383453543(2, -1, Vector3.forward);
                Assert.Equal("Red suit", enemy.dressName);
                Assert.Equal("Blue suit", me.dressName);
                Assert.Null(me.hatToWearPosition.Find("MonolithHat"));
                Transform hat = enemy.hatToWearPosition.Find("MonolithHat");
                Assert.NotNull(hat);
                // The 10 damage is expected to kill the enemy. The hat must then come loose from
                // the player and get a Rigidbody of its own.
                enemy.GetComponent<PlayerHealth>().Damage(10f, me.transform, false);
                Assert.Null(hat.parent);
                Assert.NotNull(hat.GetComponent<Rigidbody>());
            }
            finally
            {
                Players.EnemyOutfit.Value = Players.EnemyHat.Value = "";
                Driver.LoadScene("MainMenu");
                Driver.Frame();
            }
        }

        [Fact]
        public void M13_OutlineColoursBothWays()
        {
            Game.Start();
            Color team = Players.TeamOutline.Value, enemy = Players.EnemyOutline.Value;
            try
            {
                Driver.LoadScene("MainMenu");
                OutlineHandler handler = UnityEngine.Object.FindObjectOfType<OutlineHandler>();
                Players.TeamOutline.Value = Color.green;
                // Setting the team colour must reach the handler's static colour, PlayerPrefs
                // (stored as hex RGBA, green being 00FF00FF) and the outline material.
                Assert.Equal(Color.green, OutlineHandler.TeamColor);
                Assert.Equal("00FF00FF", PlayerPrefs.GetString("TeamOutlineColor"));
                Assert.Equal(Color.green, handler.teamOutline.color);
                // The other way round: the game saving an enemy colour must update MONOLITH's
                // setting and its config file.
                handler.SaveEnemyOutline(new Color(1f, 1f, 0f, 1f));
                Assert.Equal(new Color(1f, 1f, 0f, 1f), Players.EnemyOutline.Value);
                Assert.Contains("Enemy Outline Color = FFFF00FF", Game.Config(Mono));
            }
            finally
            {
                Players.TeamOutline.Value = team;
                Players.EnemyOutline.Value = enemy;
            }
        }

        [Fact]
        public void M14_LobbyOptionsRemembered()
        {
            Game.Start();
            SteamLobby lobby = SteamLobby.Instance;
            UnityEngine.UI.Toggle box = lobby.enemyOutlineToggle;
            bool was = Players.HostOutlines.Value;
            try
            {
                box.isOn = !was;
                Assert.Equal(!was, Players.HostOutlines.Value);
                Assert.Contains("Enemy Outlines In My Lobbies = " + (!was).ToString().ToLower(), Game.Config(Mono));
                Players.HostOutlines.Value = was;
                Assert.Equal(was, box.isOn);
                // The next launch: the game's lobby window starts from its own value, the remembered one is put in.
                box.SetIsOnWithoutNotify(!was);
                // Runs the lobby component's private Start again.
                Traverse.Create(lobby).Method("Start").GetValue();
                Assert.Equal(was, box.isOn);
            }
            finally { Players.HostOutlines.Value = was; }
        }

        [Fact]
        public void M15_FrameCapThroughThePlayerLoop()
        {
            Game.Start();
            int vsync = QualitySettings.vSyncCount, fps = FrameCap.Fps.Value;
            // True while the frame cap has put a step named StartStep first in the first
            // player-loop system.
            Func<bool> stepped = () => PlayerLoop.GetCurrentPlayerLoop().subSystemList[0].subSystemList[0].type.Name == "StartStep";
            try
            {
                Map();
                // V-sync is off, so any slowdown measured below comes from the cap alone.
                QualitySettings.vSyncCount = 0;
                FrameCap.Fps.Value = 40;
                FrameCap.On.Value = true;
                Assert.True(stepped());
                // One frame before the clock starts keeps the frame where the cap was switched on
                // out of the timing.
                Driver.Frame();
                var clock = Stopwatch.StartNew();
                Driver.Frames(8);
                // At 40 fps a frame takes 25 ms, so 8 frames take 200 ms; 190 leaves 10 ms of
                // slack for timer jitter.
                Assert.True(clock.ElapsedMilliseconds >= 190, clock.ElapsedMilliseconds + " ms");
                // The cap works through the player loop, not Unity's targetFrameRate, which stays
                // at -1, meaning no limit.
                Assert.Equal(-1, Application.targetFrameRate);
                FrameCap.On.Value = false;
                Assert.False(stepped());
            }
            finally
            {
                FrameCap.On.Value = false;
                FrameCap.Fps.Value = fps;
                QualitySettings.vSyncCount = vsync;
                Driver.LoadScene("MainMenu");
            }
        }

        [Fact]
        public void M16_UpdateNoticeOnlyForANewerVersion()
        {
            Game.Start();
            // Binding to port 0 lets the system pick a free port, which is read and released for
            // the HttpListener below.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string at = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            string version = "2.9.4", web = Driver.WebBase;
            int served = 0;
            var http = new HttpListener();
            http.Prefixes.Add(at);
            http.Start();
            Task.Run(() =>
            {
                while (http.IsListening)
                    try
                    {
                        HttpListenerContext c = http.GetContext();
                        // The reply reads the version variable on each request, so the test can
                        // change the latest version between checks.
                        byte[] body = Encoding.UTF8.GetBytes("{\"latest\": {\"name\": \"MONOLITH\", \"version_number\": \"" + version + "\"}}");
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                        // served is read by the test thread, so it is increased atomically.
                        Interlocked.Increment(ref served);
                    }
                    catch (Exception) { }
            });
            var plugin = Chainloader.PluginInfos[Mono].Instance;
            Action ask = () =>
            {
                int had = served;
                Updates.Start(plugin);
                // Waits up to 500 rounds of 10 ms, about 5 seconds, for a new request to reach the
                // server, running frames so the game can handle the reply.
                for (int i = 0; i < 500 && served == had; i++) { Thread.Sleep(10); Driver.Frame(); }
                Thread.Sleep(50);
                // Extra time and frames let the reply be handled and the notice drawn before the
                // screen is read.
                Driver.Frames(3);
            };
            try
            {
                Driver.WebBase = at;
                Driver.LoadScene("MainMenu");
                ask();
                // 2.9.4 must not raise a notice.
                Assert.DoesNotContain(" is out", Screen);
                version = "2.10.0";
                ask();
                // 2.10.0 must raise one. Comparing the parts as numbers puts 2.10.0 above 2.9.4,
                // where a plain string comparison would put it below.
                Assert.Contains("MONOLITH 2.10.0 is out", Screen);
                Click("Click to get it on Thunderstore");
                Assert.Contains(Driver.OpenedUrls, u => u.EndsWith("/p/Brarafen/MONOLITH/"));
                // The notice's close button; the notice must be gone afterwards.
                Click("x");
                Assert.DoesNotContain(" is out", Screen);
            }
            finally
            {
                http.Stop();
                Driver.WebBase = web;
                Type notice = typeof(Updates).GetNestedType("Notice", System.Reflection.BindingFlags.NonPublic);
                UnityEngine.Object.Destroy(plugin.GetComponent(notice));
                // The notice's private static state is cleared by reflection, so a later update
                // check can show a notice again.
                AccessTools.Field(notice, "_closed").SetValue(null, false);
                AccessTools.Field(typeof(Updates), "_latest").SetValue(null, null);
                Driver.Frame();
            }
        }

        [Fact]
        public void M19_OldStreplayAddOnSwitchedOff()
        {
            Map();
            // The add-on hooked the shots at its start, and then MONOLITH's start took its hooks off.
            int hooked = Game.StartLog.IndexOf("Hooked the game's shots"), off = Game.StartLog.IndexOf("MONOLITH-STREPLAY is still installed");
            // The add-on's hook message must come before MONOLITH's message about it. The whole
            // start log is shown if the order fails.
            Assert.True(hooked >= 0 && off > hooked, Game.StartLog);
            var shots = AccessTools.Field(Chainloader.PluginInfos["brarafen.straftat.monolithstreplay"].Instance.GetType(), "Shots");
            // The add-on's static shot counter is read by reflection, so a shot fired now can be
            // checked against it.
            int before = (int)shots.GetValue(null);
            Settings.Instance.localPlayer.GetComponent<PlayerPickup>().objInHand.GetComponent<Weapon>().Fire();
            Assert.Equal(before, (int)shots.GetValue(null));   // a shot no longer reaches it
        }
    }
}
