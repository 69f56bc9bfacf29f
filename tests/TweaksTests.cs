/*
 * Drives each UltimateTweaks and CameraTweaks behaviour through the game: it starts the game,
 * loads a scene with Driver, steps frames and asserts on scene objects, config entries and call
 * counts. Runs puts a counting Harmony postfix, Ran, on chosen methods for the length of one
 * action, and the shared static ran and ranOn carry the results back. Most tests wrap their body
 * in With, whose undo puts changed config values back and whose Back returns to the main menu.
 * Game state is global across tests, so each test relies on that cleanup before the next one's Map
 * or Game.Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using DG.Tweening;
using FishNet.Managing;
using FishNet.Object;
using GalroBex;
using HarmonyLib;
using HeathenEngineering.PhysKit;
using HeathenEngineering.PhysKit.API;
using StandIn;
using TMPro;
using Unity.Jobs.LowLevel.Unsafe;
using UltimateTweaks;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Scripting;
using Xunit;
using Object = UnityEngine.Object;
using Patches = UltimateTweaks.Patches;
using Cam = CameraTweaks.Plugin;

namespace Tests
{
    // UltimateTweaks (U1-U16, started by GalroBex) and CameraTweaks (C1-C5) on the stand-in game.
    public class TweaksTests
    {
        /// <summary>
        /// Cleared at the start of every Runs call and filled only by Ran. It is keyed by method
        /// name alone, so two counted methods sharing a name would share one count.
        /// </summary>
        private static readonly Dictionary<string, int> ran = new Dictionary<string, int>();
        /// <summary>
        /// Name of the thread that ran the most recent counted body. Runs never resets it, and U14
        /// reads it after Runs returns.
        /// </summary>
        private static string ranOn;

        // Counts, per method, the calls whose own body ran (not skipped by a prefix) while act runs.
        private static Dictionary<string, int> Runs(Action act, params MethodBase[] methods)
        {
            // A fresh Harmony id per call lets UnpatchAll in the finally block take off exactly
            // these postfixes, even when act throws, so no counting patch outlives the call.
            var h = new Harmony("tests.tweaks.count");
            ran.Clear();
            foreach (MethodBase m in methods) h.Patch(m, postfix: new HarmonyMethod(typeof(TweaksTests), nameof(Ran)));
            try { act(); }
            finally { h.UnpatchAll(h.Id); }
            // A method whose body never ran reports 0 through GetValueOrDefault; for example,
            // Runs(...)["Scan"] is 0 before the countdown. ToDictionary throws if two passed
            // methods share a Name.
            return methods.ToDictionary(m => m.Name, m => ran.GetValueOrDefault(m.Name));
        }

        private static void Ran(bool __runOriginal, MethodBase __originalMethod)
        {
            // __runOriginal is false when a prefix skipped the original, so only calls whose own
            // body executed are counted. This is how the tests tell a skipped call from a
            // throttled one.
            if (!__runOriginal) return;
            ran[__originalMethod.Name] = ran.GetValueOrDefault(__originalMethod.Name) + 1;
            ranOn = Thread.CurrentThread.Name;
        }

        /// <summary>
        /// AccessTools returns null for a name it cannot resolve, and that null then fails later in
        /// Runs or Invoke, not here.
        /// </summary>
        private static MethodInfo M(Type t, string name) => AccessTools.Method(t, name);

        /// <summary>
        /// First throws unless a loaded map holds a player with that ownership, so it needs both
        /// the local player and the enemy.
        /// </summary>
        private static FirstPersonController Player(bool mine) => Object.FindObjectsOfType<FirstPersonController>().First(p => p.IsOwner == mine);

        private static Weapon Gun(bool mine) => Player(mine).GetComponent<PlayerPickup>().objInHand.GetComponent<Weapon>();

        // A map, played by the local client (its ClientInstance and PlayerManager, as the network spawns them).
        private static ClientInstance Map()
        {
            // Game.Start must come first, and the two frames let the map's objects run before
            // ClientInstance.Instance is read.
            Game.Start();
            Driver.LoadScene("Map");
            Driver.Frames(2);
            return ClientInstance.Instance;
        }

        private static void Back()
        {
            Driver.LoadScene("MainMenu");
            Driver.Frames(2);
        }

        private static void With(Action act, Action undo)
        {
            // undo runs before Back inside finally, so config values are put back even after a
            // failed assert, and while the map is still loaded. Undo steps that touch scene
            // objects, as in U8, still find them.
            try { act(); }
            finally { undo(); Back(); }
        }

        [Fact]
        public void U1_MasterSwitchAndTiers()
        {
            // No map is needed here because the switches and the job worker count are
            // process-wide.
            Game.Start();
            With(() =>
            {
                Assert.True(TweaksPlugin.CrosshairFix && TweaksPlugin.JobLimit);
                // One frame after the master entry goes false, every tier flag reads false and the
                // job system is back to its maximum worker count.
                GalroBexPlugin.UltimateTweaksOn.Value = false;
                Driver.Frame();
                Assert.False(TweaksPlugin.CrosshairFix || TweaksPlugin.JobLimit || TweaksPlugin.GcSteps);
                Assert.Equal(JobsUtility.JobWorkerMaximumCount, JobsUtility.JobWorkerCount);   // the game's own count is back
                GalroBexPlugin.UltimateTweaksOn.Value = true;
                // Test returns null when key and value are accepted and an error text otherwise.
                // Here the solo tier turns on only the switches the next two asserts list.
                Assert.Null(TweaksPlugin.Test("solo", "tier:Experimental+NoMouseEvents"));
                Assert.True(TweaksPlugin.JobLimit && TweaksPlugin.VoiceOffThread && TweaksPlugin.MouseEventsOff);
                Assert.False(TweaksPlugin.CrosshairFix || TweaksPlugin.KillCamLean);
            }, () => { TweaksPlugin.Test("solo", ""); GalroBexPlugin.UltimateTweaksOn.Value = true; });
            // Checked after the undo: a machine with 8 possible workers ends at 2, and one with a
            // single worker stays at 1.
            Assert.Equal(Math.Min(2, JobsUtility.JobWorkerMaximumCount), JobsUtility.JobWorkerCount);   // at most what the machine has
        }

        [Fact]
        public void U1_AWrongTestValueChangesNothing()
        {
            Game.Start();
            // Both rejected values return an error text and change nothing, so JobCount keeps its
            // 2 and CrosshairFix stays on.
            Assert.Equal("jobworkers needs a number", TweaksPlugin.Test("jobworkers", "many"));
            Assert.Equal("unknown key tier", TweaksPlugin.Test("tier", "Safe"));
            Assert.Equal(2, TweaksPlugin.JobCount);
            Assert.True(TweaksPlugin.CrosshairFix);
        }

        [Fact]
        public void U2_EnabledWritesWaitForTheEndOfTheFrame()
        {
            Map();
            With(() =>
            {
                Crosshair cross = Object.FindObjectOfType<Crosshair>();
                bool shown = cross.image.enabled;
                cross.image.enabled = !shown;
                // Calling Update outside the player loop queues its enabled write. The test's own
                // flip stays visible until the frame's LateUpdate applies the queued value, which
                // is the original state.
                M(typeof(Crosshair), "Update").Invoke(cross, null);
                Assert.Equal(!shown, cross.image.enabled);   // written once, at LateUpdate
                Driver.Frame();
                Assert.Equal(shown, cross.image.enabled);
            }, () => { });
        }

        [Fact]
        public void U3_LobbyListSteamCheckAndMyceliumAreThrottled()
        {
            Map();
            // Kept so the undo can put the driver's step back.
            float dt = Driver.DeltaTime;
            With(() =>
            {
                // 100 frames of 0.01 s make one second of game time. That gives about 5 lobby
                // updates at 0.2 s, 2 Steam checks, and at most 60 of the 100 possible message
                // reads.
                Driver.DeltaTime = 0.01f;
                // TypeByName returns null when that assembly is not loaded, and M would then fail
                // to find the method.
                Type myc = AccessTools.TypeByName("MyceliumNetworking.MyceliumNetwork");
                var n = Runs(() => Driver.Frames(100), M(typeof(LobbyController), "Update"),
                    M(typeof(HeathenEngineering.SteamworksIntegration.API.Api), "LateUpdate"), M(myc, "ReceiveMessages"));
                Assert.InRange(n["Update"], 4, 6);            // every 0.2 s in play
                Assert.InRange(n["LateUpdate"], 1, 3);        // twice a second
                Assert.InRange(n["ReceiveMessages"], 40, 60); // at most 60 times a second
            }, () => Driver.DeltaTime = dt);
        }

        [Fact]
        public void U4_TrickShotLineDrawnWithoutTheGamesListAndOthersArcsAtScreenRate()
        {
            Map();
            float dt = Driver.DeltaTime;
            With(() =>
            {
                TrickShotLine arc = Object.FindObjectOfType<DualLauncher>().GetComponentInChildren<TrickShotLine>();   // the enemy's launcher
                // 96 frames at 1/480 s are 0.2 s, so 120 predictions a second give 24. The 18 to
                // 26 range allows about a frame either way.
                Driver.DeltaTime = 1f / 480f;
                var n = Runs(() => Driver.Frames(96), M(typeof(TrickShot), "Predict"), M(typeof(TrickShotLine), "LateUpdate"));
                Assert.InRange(n["Predict"], 18, 26);   // 120 times a second (give or take a frame), not 480
                // The line's own LateUpdate body is always skipped, yet its point count and last
                // point still match the prediction's steps.
                Assert.Equal(0, n["LateUpdate"]);
                Step[] steps = arc.trickShot.prediction[0].steps;
                Assert.Equal(steps.Length, arc.lineRenderer.positionCount);
                Assert.Equal(steps[^1].position, arc.lineRenderer.GetPosition(steps.Length - 1));
            }, () => Driver.DeltaTime = dt);
        }

        [Fact]
        public void U5_GunSoundsScanWaitsForTheCountdown()
        {
            ClientInstance me = Map();
            With(() =>
            {
                MethodInfo scan = M(AccessTools.TypeByName("GunSounds.Registry"), "Scan");
                // For 150 frames before the round countdown starts, the scan body never runs.
                Assert.Equal(0, Runs(() => Driver.Frames(150), scan)["Scan"]);
                me.PlayerSpawner.WaitForRoundStartCoroutineStart();
                Assert.InRange(Runs(() => Driver.Frames(60), scan)["Scan"], 1, 2);
                // After the scan's one or two runs, the round still lets the player move, so the
                // scan did not hold up the start.
                Driver.Frames(150);
                Assert.True(me.PlayerSpawner.player.canMove);
            }, () => { });
        }

        [Fact]
        public void U6_DecalBuffersStartSmall()
        {
            Map();
            // A hit leaves a blood stain, a decal whose mesh buffers start small.
            Func<int> capacity = () =>
            {
                // Each call fires again at the enemy's neck collider and reads the newest blood
                // splatter, so the two asserts see separate decals.
                Weapon gun = Gun(true);
                ((Gun)gun).target = GameObject.Find("Enemy").transform.Find("Neck_1_Col").gameObject;
                gun.damage = 0.01f;
                gun.Fire();
                return gun.spawned.Last(o => o.name == "BloodSplatter(Clone)").GetComponent<ch.sycoforge.Decal.EasyDecal>().Mesh.Vertices.Capacity;
            };
            // The buffers start at 256 with the tweaks on, and at the game's 4048 with the master
            // switch off.
            Assert.Equal(256, capacity());
            With(() =>
            {
                GalroBexPlugin.UltimateTweaksOn.Value = false;
                Assert.Equal(4048, capacity());
            }, () => GalroBexPlugin.UltimateTweaksOn.Value = true);
        }

        [Fact]
        public void U7_GarbageCuts()
        {
            Map();
            With(() =>
            {
                // The name is read on the first focus and the rename before the second is ignored,
                // which shows it is cached per object.
                ItemBehaviour loose = Object.FindObjectsOfType<ItemBehaviour>().First(i => i.rootObject == null);
                loose.OnFocus();
                Driver.Frame();
                loose.gameObject.name = "Renamed";
                loose.OnFocus();
                Driver.Frame();
                Assert.Equal("Pistol", loose.shownName);   // the name read once per object
                Assert.Equal(UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle, Patches.snHandle);
                string ammo = PauseManager.Instance.rightGunAmmo.text;
                Driver.Frame();
                // Assert.Same checks reference equality, so an unchanged ammo count must not build
                // a new string each frame.
                Assert.Same(ammo, PauseManager.Instance.rightGunAmmo.text);
                Weapon gun = Gun(true);
                // The original SetLayerAllChildren body never runs, yet every child, inactive ones
                // included, ends on layer 7.
                Assert.Equal(0, Runs(() => gun.SetLayerAllChildren(gun.transform, 7), M(typeof(Weapon), "SetLayerAllChildren"))["SetLayerAllChildren"]);
                Assert.All(gun.GetComponentsInChildren<Transform>(true), t => Assert.Equal(7, t.gameObject.layer));
                List<(Vector3, Vector3, float)> a = null, b = null;
                Ballistics.SphereCast(Vector3.zero, Vector3.forward, Vector3.down, 0.1f, 0.1f, 1f, ref a);
                Ballistics.SphereCast(Vector3.zero, Vector3.up, Vector3.down, 0.1f, 0.1f, 1f, ref b);
                // Both casts start with null lists and get back the same instance, so the result
                // list is shared between calls.
                Assert.Same(a, b);
                DualLauncher launcher = Object.FindObjectOfType<DualLauncher>();
                launcher.Fire();
                ShrapnelBallistic blast = launcher.spawned.Last().GetComponent<ShrapnelBallistic>();
                Driver.Frames(70);   // the grenade goes off after its fuse (1 s)
                Assert.Equal(8, blast.lines.Count);
                Assert.Same(blast.lines[0].GetComponent<LineRenderer>().sharedMaterial, blast.lines[1].GetComponent<LineRenderer>().sharedMaterial);
                Driver.Frames(84);
                // Comparing with == uses Unity's equality, under which a destroyed object reads as
                // null. Assert.Null would not see that.
                Assert.True(blast.lines[0] == null);   // gone when faded (1.3 s), not after 2.5 s
            }, () => { });
        }

        [Fact]
        public void U7_TheRememberedMapNameChangesWithTheMap()
        {
            Map();
            With(() =>
            {
                // Loading a second map straight from the first shows that the remembered name
                // follows the active scene and does not keep the first map's.
                Driver.LoadScene("Map2");
                Driver.Frames(2);
                Assert.Equal("Map2", Object.FindObjectsOfType<TabScreen>().First(t => t.mapText != null).mapText.text);
            }, () => { });
        }

        [Fact]
        public void U8_LobbyRowsWaitWhilePlaying()
        {
            Map();
            With(() =>
            {
                // With Tab not held and no pause, a newly joined player's row is not built, and
                // pausing lets it be built within 30 frames.
                LobbyController.Instance.tabScreen.gameObject.SetActive(false);   // Tab is not held
                ClientInstance other = GameScenes.Join("Bob", 1, 301);
                Driver.Frames(30);
                Assert.False(LobbyController.Instance.PlayerIdToListItem.ContainsKey(other.PlayerId));
                PauseManager.Instance.pause = true;
                Driver.Frames(30);
                Assert.True(LobbyController.Instance.PlayerIdToListItem.ContainsKey(other.PlayerId));
            }, () => { PauseManager.Instance.pause = false; LobbyController.Instance.tabScreen.gameObject.SetActive(true); });
        }

        [Fact]
        public void U9_FovTweensDoNotPileUp()
        {
            Map();
            With(() =>
            {
                Camera cam = Object.FindObjectOfType<KillCam>(true).GetComponent<Camera>();
                Tween a = cam.DOFieldOfView(100f, 0.5f), b = cam.DOFieldOfView(110f, 0.5f), c = cam.DOFieldOfView(120f, 1f);
                Assert.False(a.active);   // outlasted by a later one
                Assert.True(b.active && c.active);
                Driver.Frames(70);
                // Only the last tween's end value is checked, to two decimals, once 70 frames have
                // outrun its one-second length.
                Assert.Equal(120f, cam.fieldOfView, 2);
            }, () => { });
        }

        [Fact]
        public void U10_KillCamLeanNoGarbageNobodyAlive()
        {
            ClientInstance me = Map();
            With(() =>
            {
                // The true argument also finds the kill cam while its object is inactive.
                KillCam cam = Object.FindObjectOfType<KillCam>(true);
                cam.enabled = true;
                Driver.Frame();
                Assert.Null(cam.enemy);   // alive: nobody is searched for
                Player(true).GetComponent<PlayerHealth>().Damage(10f, Player(false).transform, false);
                Driver.Frame();
                // The damage kills the local player, after which the kill cam picks a living
                // player to watch.
                Assert.Null(me.PlayerSpawner.player);
                Transform watched = cam.enemy;
                string text = cam.spectateText.text;
                Assert.Equal("Spectating " + watched.name, text);
                cam.spectatePlayerId = 7;
                Driver.Frame();
                // After a changed spectatePlayerId and another frame, the same string instance and
                // target remain, so neither the text nor the search is redone each frame.
                Assert.Same(text, cam.spectateText.text);
                Assert.Same(watched, cam.enemy);
            }, () => { });
        }

        [Fact]
        public void U11_OnGuiWithoutLayoutAndSpawnViewerWithoutSearch()
        {
            Map();
            // Indexing PluginInfos throws if that plugin is not loaded.
            var viewer = Chainloader.PluginInfos["examplemodder.straftat.spawnviewer"].Instance;
            With(() =>
            {
                Assert.False(Player(true).useGUILayout);
                // With useGUILayout off, Unity skips the layout event, so OnGUI runs once a frame
                // for the repaint.
                Assert.Equal(1, Runs(Driver.Frame, M(typeof(FpsCounter), "OnGUI"))["OnGUI"]);   // the repaint, no layout pass
                Assert.False(viewer.useGUILayout);
                Game.Keys(KeyCode.F8);
                Driver.Frame();
                Assert.True(viewer.useGUILayout);   // its panel shows
                MethodInfo refresh = M(viewer.GetType(), "RefreshPostfix");
                // The refresh postfix is called directly, yet its body is skipped. The spawn point
                // count on screen comes from the search in the viewer's Update instead.
                Assert.Equal(0, Runs(() => { refresh.Invoke(viewer, null); Driver.Frame(); }, refresh)["RefreshPostfix"]);
                Assert.Contains("2 spawn points", Driver.ScreenText());   // the map's, searched in its Update
            }, () => Game.Keys(KeyCode.F8));
        }

        [Fact]
        public void U12_WeaponsWithoutTheirOwnInputCopy()
        {
            Map();
            With(() =>
            {
                Assert.All(Object.FindObjectsOfType<Weapon>(), w => Assert.Null(w.playerControls));
                GalroBexPlugin.UltimateTweaksOn.Value = false;
                Driver.LoadScene("Map");
                // The reload without the master switch must give the held gun its own controls
                // again.
                Assert.NotNull(Gun(true).playerControls);
            }, () => GalroBexPlugin.UltimateTweaksOn.Value = true);
        }

        [Fact]
        public void U13_Housekeeping()
        {
            Game.Start();
            With(() =>
            {
                // Searches the second level of the player loop, where the mouse event system would
                // sit.
                Assert.DoesNotContain(PlayerLoop.GetCurrentPlayerLoop().subSystemList.SelectMany(p => p.subSystemList), s => s.type.Name == "SendMouseEvents");
                Assert.Equal(250_000UL, GarbageCollector.incrementalTimeSliceNanoseconds);
                // The menu's preview doll is captured before the map loads so its state can be
                // compared on both sides of the switch.
                Transform doll = GameObject.Find("HostGameCamera").transform.Find("Preview");
                Animator anim = doll.GetComponent<Animator>();
                SkinnedMeshRenderer skin = doll.GetComponentInChildren<SkinnedMeshRenderer>();
                NetworkManager nm = FishNet.InstanceFinder.NetworkManager;
                Map();
                Assert.False(anim.enabled || skin.updateWhenOffscreen);   // the doll idles in play
                Assert.False(Player(true).transform.Find("NameTag").GetComponent<Canvas>().enabled);
                Assert.True(Player(false).transform.Find("NameTag").GetComponent<Canvas>().enabled);
                Assert.NotEmpty(nm.ClientManager.Connection.Objects);
                // The enemy's Jump is added to the shared input action and never removed. A gone
                // count of 0 after leaving the map therefore depends on the tweak clearing such
                // callbacks.
                InputManager.inputActions.Player.Jump.performed += Player(false).Jump;   // a callback its player never takes off
                Driver.LoadScene("MainMenu");
                Driver.Frame();
                Assert.True(anim.enabled && skin.updateWhenOffscreen);
                Assert.Empty(nm.ClientManager.Connection.Objects);
                // Reads the server manager's private pending-destroy dictionary by reflection;
                // like the client's objects, it must be empty after leaving the map.
                Assert.Empty((Dictionary<int, NetworkObject>)AccessTools.Field(nm.ServerManager.Objects.GetType(), "_pendingDestroy").GetValue(nm.ServerManager.Objects));
                InputCallbacks.Scan(false, out int total, out int gone);
                Assert.Equal(0, gone);
            }, () => { });
        }

        [Fact]
        public void U14_PreCompileVoiceKeyOffThreadJobWorkers()
        {
            Game.Start();
            Assert.Equal(Math.Min(2, JobsUtility.JobWorkerMaximumCount), JobsUtility.JobWorkerCount);
            // A private static set of the types initialized early at start, compared by name in
            // sorted order.
            var early = (HashSet<Type>)AccessTools.Field(typeof(Patches), "preInited").GetValue(null);
            Assert.Equal(new[] { "EasyDecalManager", "MeshUtil" }, early.Select(t => t.Name).OrderBy(n => n));
            MethodInfo start = M(typeof(Steamworks.SteamUser), "StartVoiceRecording");
            Runs(() =>
            {
                Steamworks.SteamUser.StartVoiceRecording();
                // The call completes on another thread, so the loop polls for up to 200 × 10 ms =
                // 2 s. ranOn then names the thread where the original body ran.
                for (int i = 0; i < 200 && !StandIn.Steam.Recording; i++) Thread.Sleep(10);
            }, start);
            Assert.True(StandIn.Steam.Recording);
            Assert.Equal("UT voice key", ranOn);
            Steamworks.SteamUser.StopVoiceRecording();
            // Stopping is just as asynchronous and gets the same two-second wait.
            for (int i = 0; i < 200 && StandIn.Steam.Recording; i++) Thread.Sleep(10);
            Assert.False(StandIn.Steam.Recording);
        }

        [Fact]
        public void U15_LobbyLeaveStaleIdsStaleRows()
        {
            ClientInstance me = Map();
            SoundManager sound = SoundManager.Instance;
            With(() =>
            {
                // The ghost's row is built while paused, and its id and row are kept for the
                // checks after it leaves.
                ClientInstance ghost = GameScenes.Join("Ghost", 1, 999);
                PauseManager.Instance.pause = true;   // the lobby rows are made while paused
                Driver.Frames(30);
                int id = ghost.PlayerId;
                PlayerListItems row = LobbyController.Instance.PlayerIdToListItem[id];
                PauseManager.Instance.pause = false;   // and in play, later
                Object.Destroy(ghost.gameObject);
                Driver.Frame();
                // The destroyed ghost is put back into the static map, so the next join meets an
                // id that is still taken.
                ClientInstance.playerInstances[id] = ghost;   // an entry its leave did not take away
                ClientInstance again = GameScenes.Join("Again", 1, 1000);
                Driver.Frame();
                Assert.Equal(id, again.PlayerId);
                Assert.Same(again, ClientInstance.playerInstances[id]);
                // The stale row carries the ghost's Steam id, and the rebuild must destroy it,
                // which the == null check after one frame confirms.
                LobbyController.Instance.UpdatePlayerList();   // the row still shows the ghost's Steam id
                Driver.Frame();
                Assert.True(row.PlayerListItem == null);
                SteamLobby.Instance.inLobby = true;
                // Without a SoundManager the leave sound throws, and the remaining leave steps
                // must still run: the lobby is left, voice recording is disabled and the player
                // map is emptied.
                SoundManager.Instance = null;   // the leave sound fails
                Object.Destroy(me.gameObject);
                Driver.Frame();
                Assert.False(SteamLobby.Instance.inLobby);
                Assert.False(Traverse.Create(me.record).Field<bool>("enabled").Value);   // the voice key let go
                Assert.Empty(ClientInstance.playerInstances);
            }, () => SoundManager.Instance = sound);
        }

        /// <summary>
        /// Reads the private static fill light object by reflection. It is null, or destroyed, when
        /// no fill light exists.
        /// </summary>
        private static GameObject Fill() => (GameObject)AccessTools.Field(typeof(Fullbright), "fill").GetValue(null);

        [Fact]
        public void U16_ForwardRenderingAndFillLightUnderNoPostProcessing()
        {
            Map();
            With(() =>
            {
                // The directional light is marked as baked before NoPostProcessing is switched,
                // and the fill light is checked only after that.
                GameObject.Find("Directional Light").GetComponent<Light>().bakingOutput = new LightBakingOutput { isBaked = true, lightmapBakeType = LightmapBakeType.Baked };
                Camera cam = Player(true).playerCamera;
                Material wall = GameObject.Find("Building").GetComponent<MeshRenderer>().sharedMaterial;
                int gloss = Shader.PropertyToID("_Glossiness");
                GalroBexPlugin.NoPostProcessing.Value = true;
                Driver.Frames(3);
                Assert.Equal(RenderingPath.Forward, cam.renderingPath);
                // Only the depth flag is masked out, so other depth texture flags may also be set.
                Assert.Equal(DepthTextureMode.Depth, cam.depthTextureMode & DepthTextureMode.Depth);
                Assert.True(Fill().GetComponent<Light>().enabled);
                Assert.Equal(0f, wall.GetFloat(gloss));
                GalroBexPlugin.NoPostProcessing.Value = false;
                Driver.Frames(2);
                Assert.Equal(RenderingPath.DeferredShading, cam.renderingPath);
                // Switching back restores deferred shading and the wall's 0.5 glossiness, and
                // destroys the fill light.
                Assert.Equal(0.5f, wall.GetFloat(gloss));
                Assert.True(Fill() == null);
            }, () => GalroBexPlugin.NoPostProcessing.Value = false);
        }

        [Fact]
        public void C1_NoTilt()
        {
            Map();
            With(() =>
            {
                FirstPersonController me = Player(true);
                // A sideways move input with no forward part keeps the camera roll at 0 while
                // NoTilt is on.
                me.moveInput = new Vector3(1f, 0f, 0f);
                Driver.Frame();
                Assert.Equal(0f, me.rotationZ);
                Cam.NoTilt.Value = false;
                Driver.Frame();
                Assert.Equal(-2f, me.rotationZ);   // the game's strafe tilt
            }, () => Cam.NoTilt.Value = true);
        }

        [Fact]
        public void C2_NoJumpOrLandingShake()
        {
            Map();
            With(() =>
            {
                FirstPersonController me = Player(true);
                Transform cam = me.playerCamera.transform;
                // A default input context is enough for Jump here, and no tween may start on the
                // camera transform, neither on takeoff nor on landing.
                me.Jump(default);
                Assert.False(DOTween.IsTweening(cam));
                Driver.Frames(60);
                Assert.True(me.isGrounded);
                Assert.False(DOTween.IsTweening(cam));   // landed without the dip or shake
                Cam.NoJumpShake.Value = false;
                me.Jump(default);
                Assert.True(DOTween.IsTweening(cam));
            }, () => Cam.NoJumpShake.Value = true);
        }

        [Fact]
        public void C2_ShakesNotWhereExpectedAreLeftAndLogged()
        {
            Game.Start();
            var h = new Harmony("tests.tweaks.shakes");
            // Patching again meets methods already rewritten at startup, so the four expected
            // shake calls are not found. Each such method is logged and left alone.
            try { CameraTweaks.Shakes.Patch(h); }   // over the already rewritten methods, as after a game update
            finally { h.UnpatchAll(h.Id); }
            Assert.Contains("Jump: 0 camera shakes where 4 were expected, left as they are", Game.Log);
        }

        [Fact]
        public void C3_SprintAndSlideFov()
        {
            Map();
            int sprint = Cam.SprintFov.Value;
            With(() =>
            {
                FirstPersonController me = Player(true);
                // The slide FOV entry is copied into the controller's distToSlideFov.
                Assert.Equal(Cam.SlideFov.Value, me.distToSlideFov);
                Cam.SprintFov.Value = 25;
                me.isSprinting = true;
                Driver.Frame();
                // The sprint increase is added to the player's normal FOV, for example normal +
                // 25.
                Assert.Equal(Settings.Instance.normalFovValue + 25f, me.playerCamera.fieldOfView);
            }, () => Cam.SprintFov.Value = sprint);
        }

        [Fact]
        public void C4_OldSprintSettingCarriedOver()
        {
            Game.Start();
            // The values read from older settings land in the three FOV entries, and the slide
            // value is written to the config file under its new key.
            Assert.Equal(20, Cam.SprintFov.Value);
            Assert.Equal(16, Cam.SlideFov.Value);
            Assert.Equal(20, Cam.SprintSlideFov.Value);
            Assert.Contains("SlideFovIncrease = 16", Game.Config(Cam.Guid));
        }

        [Fact]
        public void C5_BetterRecoilKicksTheAimAndComesBack()
        {
            Map();
            With(() =>
            {
                Cam.BetterRecoil.Value = true;
                FirstPersonController me = Player(true);
                Weapon gun = Gun(true);
                // Naming the weapon AR with akAnim set selects the rifle branch of the camera
                // animation.
                gun.behaviour.weaponName = "AR";
                gun.akAnim = true;
                Quaternion camera = gun.camAnimScript.transform.localRotation;
                gun.CameraRevolverAnimation();
                Assert.Equal(camera, gun.camAnimScript.transform.localRotation);   // the camera is not kicked
                Driver.Frames(6);
                // The kick goes into the aim instead of the camera, between 0.5 and 2 degrees up
                // within 6 frames, and returns within 0.1 of zero after 120 more frames.
                Assert.InRange(me.rotationX, -2f, -0.5f);   // the aim is, by up to 2 degrees
                Driver.Frames(120);
                Assert.InRange(me.rotationX, -0.1f, 0.1f);
            }, () => Cam.BetterRecoil.Value = false);
        }
    }
}
