using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using HeathenEngineering.DEMO;
using HeathenEngineering.SteamworksIntegration;
using StandIn;
using Steamworks;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityStandardAssets.Water;
using VLB;
using Xunit;

namespace Tests
{
    // GalroBex G19-G35: mutes, auto GG, camera effects, UI animations, the map's look and effects, quality, playlists, join line.
    public class GalroBexWorldTests
    {
        /// <summary>
        /// GUID under which the plug-in is listed in Chainloader.PluginInfos; every Entry lookup
        /// goes through it.
        /// </summary>
        private const string Guid = "brarafen.straftat.galrobex";

        /// <summary>
        /// Reads one entry of the plug-in's main config by section and key; the dictionary lookups
        /// inside Game.Entry throw on an unknown GUID or key rather than returning null.
        /// </summary>
        private static ConfigEntryBase Entry(string section, string key) => Game.Entry(Guid, section, key);

        // The separate effects switches live in a file of their own; reached through the plug-in's field.
        private static ConfigEntryBase Inside(string field) =>
            (ConfigEntryBase)AccessTools.Field(AccessTools.TypeByName("GalroBex.GalroBexPlugin"), field).GetValue(null);


        /// <summary>
        /// The three frames let the scene's objects wake and run their first updates before a test
        /// starts looking at them.
        /// </summary>
        private static void Map()
        {
            Driver.LoadScene("Map");
            Driver.Frames(3);
        }

        /// <summary>
        /// Passing true to FindObjectsOfType includes inactive objects; First throws if no
        /// component of type T has that exact name.
        /// </summary>
        private static T One<T>(string name) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>(true).First(c => c.name == name);

        /// <summary>
        /// Mine set to true finds the local player and false the first other one; without the true
        /// argument, inactive controllers are skipped, and First throws when none matches.
        /// </summary>
        private static FirstPersonController Player(bool mine) =>
            UnityEngine.Object.FindObjectsOfType<FirstPersonController>().First(p => p.IsOwner == mine);

        /// <summary>
        /// Builds a lobby chat message as if it came from the Steam user with this id, so a test
        /// can feed in text from someone else.
        /// </summary>
        private static LobbyChatMsg From(ulong id, string text) => new LobbyChatMsg { sender = new UserData { id = new CSteamID(id) }, message = text };

        [Fact]
        public void G19_OthersVoiceTextAndTauntsAreMutedMineStay()
        {
            Game.Start();
            Game.With(() =>
            {
                Map();
                FirstPersonController enemy = Player(false), me = Player(true);
                // The remote player's voice packet and taunt 2 must be dropped, so lastVoice stays
                // null and lastTaunt keeps -1, while the local player's taunt 3 still goes
                // through.
                enemy.RpcLogic___PlayVoiceChatObservers_3345084894(new byte[] { 1, 2 });
                enemy.RpcLogic___AboubiPlayObservers_3316948804(2);
                me.RpcLogic___AboubiPlayObservers_3316948804(3);
                Assert.Null(enemy.lastVoice);
                Assert.Equal(-1, enemy.lastTaunt);
                Assert.Equal(3, me.lastTaunt);
                // The chat UI lives in the main menu, so the scene changes before any text is
                // sent.
                Driver.LoadScene("MainMenu");
                LobbyChatUILogic chat = UnityEngine.Object.FindObjectOfType<LobbyChatUILogic>();
                // Text from user 42 is muted, while the local SendChatMessage is kept: after 40
                // frames, "mine" is the only message listed.
                chat.HandleChatMessage(From(42, "hello"));
                chat.SendChatMessage("mine");
                Driver.Frames(40);
                Assert.Equal(new[] { "mine" }, chat.messages.Select(m => m.message));
                // Turning the text mute off takes effect at once: the same message is accepted
                // without running any frames.
                Entry("Mute", "Text Chat").BoxedValue = false;
                chat.HandleChatMessage(From(42, "hello"));
                Assert.Equal("hello", chat.messages.Last().message);
            }, (Entry("Mute", "Voice Chat"), true), (Entry("Mute", "Text Chat"), true), (Entry("Mute", "Taunts"), true));
        }

        [Fact]
        public void G20_AutoGgSaysTheMessageOnTheVictoryScreen()
        {
            Game.Start();
            Game.With(() =>
            {
                Driver.LoadScene("VictoryScene");
                LobbyChatUILogic chat = UnityEngine.Object.FindObjectOfType<LobbyChatUILogic>();
                // No GG is said during the first 60 frames; by 150 frames there is exactly one
                // message, with the line break of "gg\nwp" turned into a space.
                Driver.Frames(60);
                Assert.Empty(chat.messages);
                Driver.Frames(90);
                Assert.Equal("gg wp", chat.messages.Single().message);
            }, (Entry("Menus", "Auto GG"), true), (Entry("Menus", "GG Message"), "gg\nwp"));
        }

        [Fact]
        public void G20_ABlankGgMessageSaysNothing()
        {
            Game.Start();
            Game.With(() =>
            {
                Driver.LoadScene("VictoryScene");
                // Spaces and line breaks alone count as blank: even after 150 frames, later than
                // the point where the previous test sees its message, the chat stays empty.
                Driver.Frames(150);
                Assert.Empty(UnityEngine.Object.FindObjectOfType<LobbyChatUILogic>().messages);
            }, (Entry("Menus", "Auto GG"), true), (Entry("Menus", "GG Message"), " \r\n "));
        }

        [Fact]
        public void G21_ANearMissLeavesNoVignette()
        {
            Game.Start();
            ConfigEntryBase hide = Entry("HUD", "Hide Near Miss Vignette");
            Game.With(() =>
            {
                Map();
                CameraEffect fx = Player(true).playerCamera.GetComponent<CameraEffect>();
                // While the vignette is hidden, TrigSup leaves suppression at 0; once the entry is
                // false, the same call sets it to 1.
                fx.TrigSup();
                Assert.Equal(0f, fx.suppression);
                hide.BoxedValue = false;
                fx.TrigSup();
                Assert.Equal(1f, fx.suppression);
            }, (hide, true));
        }

        [Fact]
        public void G22_TheCameraEffectSleepsUntilAHitAndAfterItFades()
        {
            Game.Start();
            Game.With(() =>
            {
                Map();
                CameraEffect fx = Player(true).playerCamera.GetComponent<CameraEffect>();
                // The effect is disabled right after the map loads, TakeHit enables it, it is
                // still on after 30 frames and off again by frame 70.
                Assert.False(fx.enabled);
                fx.TakeHit();
                Assert.True(fx.enabled);
                Driver.Frames(30);
                Assert.True(fx.enabled);
                Driver.Frames(40);
                Assert.False(fx.enabled);
            });
        }

        [Fact]
        public void G23_MenuButtonsAndModelStayStill()
        {
            Game.Start();
            ConfigEntryBase reduce = Entry("Menus", "Reduce UI Animations");
            Game.With(() =>
            {
                ButtonSizeTween play = One<ButtonSizeTween>("PlayButton");
                Transform model = UnityEngine.Object.FindObjectOfType<MenuAnimation>().transform;
                Vector3 at = model.localPosition;
                // With reduced animations, hovering for 30 frames leaves the scale at one, the
                // menu model stays at its saved position and the colour fade lasts 0 seconds.
                play.OnPointerEnter();
                Driver.Frames(30);
                Assert.Equal(Vector3.one, play.transform.localScale);
                Assert.Equal(at, model.localPosition);
                Assert.Equal(0f, play.GetComponent<UnityEngine.UI.Selectable>().colors.fadeDuration);
                reduce.BoxedValue = false;
                // Turning the entry off restores a positive fade at once; a new hover then grows
                // the button past 1.05 within 30 frames.
                Assert.True(play.GetComponent<UnityEngine.UI.Selectable>().colors.fadeDuration > 0f);
                play.OnPointerEnter();
                Driver.Frames(30);
                Assert.True(play.transform.localScale.x > 1.05f);
                // The pointer leaves and 30 frames run with no check, so the button is not left
                // hovered when the scene changes.
                play.OnPointerExit();
                Driver.Frames(30);
            }, (reduce, true));
        }

        [Fact]
        public void G24_TheMapsWaterBeamsAndPropsHoldStill()
        {
            Game.Start();
            ConfigEntryBase still = Inside("StaticTextures");
            Game.With(() =>
            {
                Map();
                Water water = UnityEngine.Object.FindObjectOfType<Water>();
                Material waves = water.GetComponent<MeshRenderer>().sharedMaterial;
                VolumetricLightBeam beam = UnityEngine.Object.FindObjectOfType<VolumetricLightBeam>();
                Transform lamp = UnityEngine.Object.FindObjectOfType<Wobble>().transform;
                // After 20 frames the water is simple with no planar reflection, the shared
                // material's wave speed is 0, the beam's noise stops and the wobbling lamp keeps
                // unit scale.
                Driver.Frames(20);
                Assert.Equal(Water.WaterMode.Simple, water.waterMode);
                Assert.False(water.GetComponent<PlanarReflection>().enabled);
                Assert.Equal(0f, waves.GetFloat("_WaveSpeed"));
                Assert.Equal(Vector3.zero, beam.noiseVelocityLocal);
                Assert.Equal(Vector3.one, lamp.localScale);
                still.BoxedValue = false;
                // Because waves is the shared material, reading it after the flip shows the
                // restored wave speed of 0.5.
                Assert.Equal(Water.WaterMode.Refractive, water.waterMode);
                Assert.Equal(0.5f, waves.GetFloat("_WaveSpeed"));
                Assert.True(beam.noiseVelocityUseGlobal);
            }, (still, true));
        }

        [Fact]
        public void G25_RainAndItsSoundAreGone()
        {
            Game.Start();
            ConfigEntryBase rain = Inside("DisableRain");
            Game.With(() =>
            {
                Map();
                GameObject heavy = GameObject.Find("HeavyRain");
                ParticleSystem drops = heavy.GetComponent<ParticleSystem>();
                // The rain object loses emission, playback, its renderer and its sound, while the
                // Building renderer stays on, so only rain is touched.
                Assert.False(drops.emission.enabled);
                Assert.False(drops.isPlaying);
                Assert.False(heavy.GetComponent<ParticleSystemRenderer>().enabled);
                Assert.False(heavy.GetComponent<AudioSource>().enabled);
                Assert.True(GameObject.Find("Building").GetComponent<MeshRenderer>().enabled);
                rain.BoxedValue = false;
                // Turning the switch off brings emission, playback and the sound back at once.
                Assert.True(drops.emission.enabled && drops.isPlaying && heavy.GetComponent<AudioSource>().enabled);
            }, (rain, true));
        }

        [Fact]
        public void G25_OnlyRainNamedPartsGoNotRainbowsOrTerrain()
        {
            Game.Start();
            ConfigEntryBase rain = Inside("DisableRain");
            Game.With(() =>
            {
                Map();
                ParticleSystem[] parts = new[] { "Drizzle", "Rainbow", "Terrain Dust" }.Select(n => One<ParticleSystem>(n)).ToArray();
                // The switch starts off and is turned on with the map loaded: Drizzle loses its
                // emission, while Rainbow keeps it although its name contains "Rain", and so does
                // Terrain Dust.
                rain.BoxedValue = true;
                Assert.Equal(new[] { false, true, true }, parts.Select(p => p.emission.enabled));
            }, (rain, false));
        }

        [Fact]
        public void G26_AMapLoadWarmsTheEffectsAndSoundsAndFreesLeftovers()
        {
            Game.Start();
            Game.With(() =>
            {
                // Harbor is loaded in place of Map, with the detailed log and the effects warm-up
                // turned on.
                Driver.LoadScene("Harbor");
                Driver.Frames(3);
                Gun gun = (Gun)Player(true).GetComponentInChildren<Weapon>();
                // Three frames are enough for the fire clip to be loaded, for the warm-up object
                // to be gone and for both timing lines to appear in the log file.
                Assert.Equal(AudioDataLoadState.Loaded, gun.fireClip.loadState);
                Assert.Null(GameObject.Find("GalroBex warm up effects"));
                Assert.Contains("Last map's leftovers freed in", Game.Log);
                Assert.Contains("sounds read in", Game.Log);
            }, (Entry("Internal", "Detailed Log"), true), (Inside("WarmUpEffects"), true));
        }

        [Fact]
        public void G27_ShotEffectsAreReusedOnceTheyHavePlayed()
        {
            Game.Start();
            ConfigEntryBase reuse = Inside("ReduceEffects");
            Game.With(() =>
            {
                Map();
                Gun gun = (Gun)Player(true).GetComponentInChildren<Weapon>();
                gun.Fire();
                GameObject impact = gun.spawned.Last();
                // With reuse on, the impact is inactive after 150 frames; the next shot gives the
                // same object back and activates it again.
                Driver.Frames(150);
                Assert.False(impact.activeSelf);
                gun.Fire();
                Assert.Same(impact, gun.spawned.Last());
                Assert.True(impact.activeSelf);
                reuse.BoxedValue = false;
                // With reuse off, the 150 frames let the reused impact finish again, and the next
                // shot must create a new object.
                Driver.Frames(150);
                gun.Fire();
                Assert.NotSame(impact, gun.spawned.Last());
            }, (reuse, true));
        }

        [Fact]
        public void G28_EffectsFlashesAndDebrisAreReduced()
        {
            Game.Start();
            ConfigEntryBase reduce = Inside("ReduceEffects");
            Game.With(() =>
            {
                Map();
                Gun gun = (Gun)Player(true).GetComponentInChildren<Weapon>();
                // The shared profile is read, not volume.profile, because that getter would make a
                // private copy that the plug-in's edits never reach.
                PostProcessProfile global = One<PostProcessVolume>("Global Volume").sharedProfile;
                PostProcessLayer layer = Player(true).playerCamera.GetComponent<PostProcessLayer>();
                // Reduced effects turn Bloom off but keep Color Grading, set anti-aliasing to
                // None, and switch off the light beam, the muzzle-flash light and the impact's
                // Smoke child.
                Assert.False(global.settings.OfType<Bloom>().Single().enabled.value);
                Assert.True(global.settings.OfType<ColorGrading>().Single().enabled.value);
                Assert.Equal(PostProcessLayer.Antialiasing.None, layer.antialiasingMode);
                Assert.False(UnityEngine.Object.FindObjectOfType<VolumetricLightBeam>().enabled);
                Assert.False(gun.muzzleFlash.GetComponent<Light>().enabled);
                Assert.False(gun.genericImpact.transform.Find("Smoke").gameObject.activeSelf);
                Pot pot = UnityEngine.Object.FindObjectOfType<Pot>();
                pot.Die();
                ShatterableGlass glass = UnityEngine.Object.FindObjectOfType<ShatterableGlass>();
                glass.Shatter(Vector2.zero, Vector3.forward);
                // The frame lets the destruction take effect, after which pot == null is true
                // through Unity's null check; no broken pot is spawned, and the shattered glass
                // loses its Renderer.
                Driver.Frame();
                Assert.True(pot == null && GameObject.Find("BrokenPot(Clone)") == null);
                Assert.Null(GameObject.Find("Window Glass").GetComponent<Renderer>());
                int shown = gun.spawned.Count;
                // The extra SpawnEffect adds nothing to spawned, and the gun stays active.
                gun.SpawnEffect(gun.genericImpact, Vector3.zero);
                Assert.True(gun.gameObject.activeSelf && gun.spawned.Count == shown);
                // Turning the entry off restores Bloom, anti-aliasing, the muzzle-flash light and
                // the Smoke child without loading the map again.
                reduce.BoxedValue = false;
                Assert.True(global.settings.OfType<Bloom>().Single().enabled.value);
                Assert.NotEqual(PostProcessLayer.Antialiasing.None, layer.antialiasingMode);
                Assert.True(gun.muzzleFlash.GetComponent<Light>().enabled && gun.genericImpact.transform.Find("Smoke").gameObject.activeSelf);
            }, (reduce, true));
        }

        [Fact]
        public void G29_ReducedEffectsTurnOffShadowsMsaaAndProbesEvenAfterAQualityChange()
        {
            Game.Start();
            ConfigEntryBase reduce = Inside("ReduceEffects");
            global::Settings settings = global::Settings.Instance;
            // The current quality level is saved so it can be set again after Game.With, which
            // restores only config entries.
            int level = settings.qualitySetting;
            Game.With(() =>
            {
                // Level 4 is picked while effects are reduced, yet shadows, MSAA and realtime
                // probes stay off; the values after the flip (All, 2, true) are those of level 4.
                settings.SetQualityLevelDropdown(4);
                Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
                Assert.Equal(0, QualitySettings.antiAliasing);
                Assert.False(QualitySettings.realtimeReflectionProbes);
                reduce.BoxedValue = false;
                Assert.Equal(ShadowQuality.All, QualitySettings.shadows);
                Assert.Equal(2, QualitySettings.antiAliasing);
                Assert.True(QualitySettings.realtimeReflectionProbes);
            }, (reduce, true));
            settings.SetQualityLevelDropdown(level);
        }

        [Fact]
        public void G30_AnisotropicFilteringIsForcedOnAndOffGivesTheGamesBack()
        {
            Game.Start();
            ConfigEntryBase aniso = Entry("World", "Anisotropic Filtering");
            global::Settings settings = global::Settings.Instance;
            int level = settings.qualitySetting;
            // Before Game.With, the entry's start value already forces anisotropic filtering on.
            Assert.Equal(AnisotropicFiltering.ForceEnable, QualitySettings.anisotropicFiltering);
            Game.With(() =>
            {
                Assert.Equal(AnisotropicFiltering.Enable, QualitySettings.anisotropicFiltering);    // the game's level 2
                // With the entry off, each level keeps the game's own value: Enable at the saved
                // level and Disable at level 0.
                settings.SetQualityLevelDropdown(0);
                Assert.Equal(AnisotropicFiltering.Disable, QualitySettings.anisotropicFiltering);
            }, (aniso, false));
            // Once the entry is restored, setting the level again must give ForceEnable back.
            settings.SetQualityLevelDropdown(level);
            Assert.Equal(AnisotropicFiltering.ForceEnable, QualitySettings.anisotropicFiltering);
        }

        [Fact]
        public void G31_MapTexturesAreSwappedForSmallerCopiesUiTexturesStay()
        {
            Game.Start();
            ConfigEntryBase lower = Entry("World", "Lower Textures");
            Game.With(() =>
            {
                Map();
                Material wall = GameObject.Find("Building").GetComponent<MeshRenderer>().sharedMaterial;
                Texture own = wall.mainTexture;
                Texture ui = One<UnityEngine.UI.Image>("CrosshairImage").mainTexture;
                // Value 2 swaps the wall's texture for a copy 64 pixels wide within 20 frames; the
                // crosshair Image keeps the same texture object.
                lower.BoxedValue = 2;
                Driver.Frames(20);
                Assert.Equal(64, wall.mainTexture.width);
                Assert.Same(ui, One<UnityEngine.UI.Image>("CrosshairImage").mainTexture);
                // Setting 0 puts the wall's original texture object back at once.
                lower.BoxedValue = 0;
                Assert.Same(own, wall.mainTexture);
            }, (lower, 0));
        }

        [Fact]
        public void G32_PerformanceSettingsAreKeptWhileReduced()
        {
            Game.Start();
            ConfigEntryBase reduce = Inside("ReduceEffects");
            // The LOD bias is read before Game.With, so the test can check that it is restored
            // after the entry is turned off.
            float bias = QualitySettings.lodBias;
            Game.With(() =>
            {
                Map();
                // The entry starts off and is turned on with the map loaded; 70 frames then run
                // before the objects are checked.
                reduce.BoxedValue = true;
                Driver.Frames(70);
                Animator fan = One<Animator>("Fan");
                Renderer rays = One<MeshRenderer>("God Rays");
                Camera gunCam = One<Camera>("WeaponCam");
                // The fan only updates its transforms when culled, the god rays are off, the LOD
                // bias is 0.3 and the weapon camera renders forward, while the player's own
                // Animator keeps animating.
                Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, fan.cullingMode);
                Assert.False(rays.enabled);
                Assert.Equal(0.3f, QualitySettings.lodBias);
                Assert.Equal(RenderingPath.Forward, gunCam.renderingPath);
                Assert.Equal(AnimatorCullingMode.AlwaysAnimate, Player(true).GetComponent<Animator>().cullingMode);
                // Turning the entry off restores every one of these values at once, including the
                // saved LOD bias.
                reduce.BoxedValue = false;
                Assert.Equal(AnimatorCullingMode.AlwaysAnimate, fan.cullingMode);
                Assert.True(rays.enabled);
                Assert.Equal(bias, QualitySettings.lodBias);
                Assert.Equal(RenderingPath.UsePlayerSettings, gunCam.renderingPath);
            }, (reduce, false));
        }

        [Fact]
        public void G33_NoPostProcessingSwitchesTheLayersOffUntilItGoesOff()
        {
            Game.Start();
            ConfigEntryBase none = Entry("World", "No Post-Processing");
            Game.With(() =>
            {
                Map();
                PostProcessLayer layer = Player(true).playerCamera.GetComponent<PostProcessLayer>();
                // The camera's post-processing layer is disabled while the entry is on; once it is
                // turned off, the layer is enabled and stays so after two more frames.
                Assert.False(layer.enabled);
                none.BoxedValue = false;
                Assert.True(layer.enabled);
                Driver.Frames(2);
                Assert.True(layer.enabled);
            }, (none, true));
        }

        [Fact]
        public void G34_TheGamesPlaylistsAreHiddenAnEditedOneIsKept()
        {
            Game.Start();
            MapsManager maps = MapsManager.Instance;
            // The playlists and both indexes belong to the MapsManager, which lives for the whole
            // run, so they are saved here and put back in the finally block.
            List<Playlist> before = maps.Playlists.ToList();
            int selected = maps.selectedPlaylistIndex, active = maps.activePlaylistIndex;
            // Adds a user playlist, so that there is an edited list to keep beside the game's own
            // ones.
            maps.Playlists.Add(new Playlist("Small maps", new[] { "Attic" }, false));
            ConfigEntryBase hide = Entry("Menus", "Hide Default Playlists");
            try
            {
                Game.With(() =>
                {
                    // With the default playlists hidden, only the added list remains, with "
                    // (edited)" after its name, and it is also the current playlist's text.
                    Assert.Equal(new[] { "Small maps (edited)" }, maps.Playlists.Select(p => p.Name));
                    Assert.Equal("Small maps (edited)", maps.currentPlaylistText.text);
                    hide.BoxedValue = false;
                    // Turning the entry off brings the game's playlists, such as "Classic", back
                    // at once.
                    Assert.Contains("Classic", maps.Playlists.Select(p => p.Name));
                }, (hide, true));
            }
            finally
            {
                maps.Playlists.Clear();
                maps.Playlists.AddRange(before);
                maps.selectedPlaylistIndex = selected;
                maps.activePlaylistIndex = active;
                // UpdatePlaylists runs after the list and indexes are restored, so the manager's
                // state matches them again.
                maps.UpdatePlaylists(false);
            }
        }

        // A player's client arriving in the lobby, as the network spawns it.
        private static string Joins(string name)
        {
            // One frame after the client spawns and one after it is destroyed, the newest line of
            // the pause menu's log is read and removed, so each call returns only its own line.
            ClientInstance c = GameScenes.Join(name, 0, 900);
            Driver.Frame();
            UnityEngine.Object.Destroy(c.gameObject);
            Driver.Frame();
            List<string> log = PauseManager.Instance.log;
            string line = log.Last();
            log.RemoveAt(log.Count - 1);
            return line;
        }

        [Fact]
        public void G35_MyJoinLineIsTheJoinMessageOthersStay()
        {
            Game.Start();
            Game.With(() =>
            {
                // The template's "{name}" becomes the player's name and its size tag is dropped
                // while the bold tag stays; Bob's arrival keeps the game's line.
                Assert.Equal("<b>Player</b> is here", Joins("Player"));
                Assert.Equal("Bob joined the lobby", Joins("Bob"));
            }, (Entry("Menus", "Join Message"), "<size=90><b>{name}</b> is here</size>"));
        }

        [Fact]
        public void G35_ABlankOrTooLongJoinMessageKeepsTheGamesLine()
        {
            Game.Start();
            ConfigEntryBase join = Entry("Menus", "Join Message");
            Game.With(() =>
            {
                // A message of three spaces counts as blank, and a message of 121 characters
                // counts as too long; in both cases the game's own line is kept.
                Assert.Equal("Player joined the lobby", Joins("Player"));
                join.BoxedValue = new string('a', 121);
                Assert.Equal("Player joined the lobby", Joins("Player"));
            }, (join, "   "));
        }
    }
}
