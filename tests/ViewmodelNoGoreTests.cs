/*
 * Checks ViewmodelTweaks and NoGore on a loaded map. Map returns the local player, and the helpers
 * reach its cameras (index 0 the main camera, 1 the weapon camera), its pistol, the enemy's health
 * and the newest bullet trail. With sets config entries through BoxedValue and runs one frame so
 * the plugins apply them. It then runs the check, restores the old values in reverse order and
 * runs another frame, so each test leaves the entries as it found them. Render callbacks added to
 * read state while cameras draw are removed in finally blocks, and some tests reload the map to
 * reset its objects.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using NoGore;
using StandIn;
using UnityEngine;
using ViewmodelTweaks;
using Xunit;
using VmWeapon = ViewmodelTweaks.Weapon;

namespace Tests
{
    // ViewmodelTweaks (V1-V10) and NoGore (N1-N6) on a map: the local player's two cameras, arms and pistol, an enemy.
    public class ViewmodelNoGoreTests
    {
        private static FirstPersonController Map()
        {
            Game.Start();
            Driver.LoadScene("Crossroads");
            Driver.Frames(2);
            // Game.Start comes first, and the two frames let the scene's objects run before the
            // local player is read from Settings.
            return Settings.Instance.localPlayer;
        }

        private static Camera Cam(FirstPersonController p, int i) => p.GetComponent<PlayerSetup>().cameras[i];
        private static Gun Pistol(Component p) => p.GetComponent<PlayerPickup>().objInHand.GetComponent<Gun>();
        private static PlayerHealth Enemy => GameObject.Find("Enemy").GetComponent<PlayerHealth>();
        /// <summary>
        /// Calls the RPC logic method directly, so the death runs on this client with no network
        /// step. With explode true the body breaks apart.
        /// </summary>
        private static void Die(PlayerHealth h, bool explode) => h.RpcLogic___ExplodeForAll_2155216424(explode, Vector3.forward);
        /// <summary>
        /// Takes the last trail clone FindObjectsOfType returns, which the tests treat as the
        /// newest shot.
        /// </summary>
        private static LineRenderer LastTrail() => UnityEngine.Object.FindObjectsOfType<LineRenderer>().Last(l => l.name == "BulletTrail(Clone)");
        /// <summary>
        /// A squared distance under 1e-8 means the points agree within 1e-4 units, and the message
        /// shows both.
        /// </summary>
        private static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).sqrMagnitude < 1e-8f, want + " != " + got);

        // Sets the entries, runs a frame and the check, then puts the old values back.
        private static void With(Action check, params (ConfigEntryBase Entry, object Value)[] set)
        {
            // The old values are read before anything is set. Restoring in reverse order means an
            // entry listed twice ends on its value from before the call.
            object[] old = set.Select(s => s.Entry.BoxedValue).ToArray();
            try
            {
                foreach (var s in set) s.Entry.BoxedValue = s.Value;
                Driver.Frame();
                check();
            }
            finally
            {
                for (int i = set.Length - 1; i >= 0; i--) set[i].Entry.BoxedValue = old[i];
                // The frame after the restore lets later asserts, such as those after V1's With,
                // see the game's own view again.
                Driver.Frame();
            }
        }

        [Fact]
        public void V1_ViewmodelFovOffsetMirrorAndInvisibleWeaponOrArms()
        {
            var me = Map();
            Camera weaponCam = Cam(me, 1);
            var arms = me.GetComponent<PlayerSetup>().fpArms[0].GetComponent<SkinnedMeshRenderer>();
            bool inverted = false;
            // The post-render hook records GL.invertCulling while the weapon camera draws, which
            // mirroring must have turned on.
            Camera.CameraCallback look = c => { if (c == weaponCam) inverted = GL.invertCulling; };
            Camera.onPostRender += look;
            try
            {
                With(() =>
                {
                    // Offsets are applied negated: X 0.5, Y -0.2 and Z 0.1 put the camera at
                    // (-0.5, 0.2, -0.1).
                    Assert.Equal(new Vector3(-0.5f, 0.2f, -0.1f), weaponCam.transform.localPosition);
                    // The projection's m11 is 1/tan(fov/2), so a FOV of 100 gives 1/tan 50°.
                    Assert.Equal(1f / Mathf.Tan(50f * Mathf.Deg2Rad), weaponCam.projectionMatrix.m11, 4);
                    // A negative m00 flips the image horizontally.
                    Assert.True(weaponCam.projectionMatrix.m00 < 0f && inverted);
                    Assert.False(arms.enabled);
                    Assert.True(weaponCam.enabled);
                }, (View.Fov, 100f), (View.X, 0.5f), (View.Y, -0.2f), (View.Z, 0.1f), (View.Mirror, true), (View.NoArms, true));
            }
            finally { Camera.onPostRender -= look; }
            Assert.True(arms.enabled);
            Assert.True(weaponCam.projectionMatrix.m00 > 0f);
            // NoWeapon turns the weapon camera off, and the restore turns it back on.
            With(() => Assert.False(weaponCam.enabled), (View.NoWeapon, true));
            Assert.True(weaponCam.enabled);
        }

        [Fact]
        public void V2_SwayAndBobScaleTheArmsMotion()
        {
            var me = Map();
            FPArms arms = me.GetComponentInChildren<FPArms>();
            With(() =>
            {
                // Sway 0 zeroes the arms' maximum rotation, and Bob 0 zeroes both the jump offset
                // and the bob offset.
                Assert.Equal(0f, arms.maxRotationAmount);
                Assert.Equal(Vector3.zero, arms.jumpOffset);
                // The two plain numbers added in Update are scaled too, so nothing bobs.
                Assert.Equal(Vector3.zero, arms.bobOffset);
            }, (View.Sway, 0f), (View.Bob, 0f));
            // Always the game's own values scaled: 0.5 at Bob 2 gives 1, and back at Bob 1 gives 0.5.
            With(() => Assert.Equal(1f, arms.bobScale), (View.Bob, 2f));
            Assert.Equal(0.5f, arms.bobScale);
            // Back at the defaults, the game's own rotation limit of 4 returns and the arms bob
            // again.
            Assert.Equal(4f, arms.maxRotationAmount);
            Assert.NotEqual(Vector3.zero, arms.bobOffset);
        }

        [Fact]
        public void V3_AWeaponSlotAppliesWhileItsWeaponIsHeld()
        {
            var me = Map();
            Camera weaponCam = Cam(me, 1);
            var arms = me.GetComponent<PlayerSetup>().fpArms[0].GetComponent<SkinnedMeshRenderer>();
            // Takes the first unused slot. Its settings apply only while the held weapon matches
            // the slot's Weapon.
            Slot slot = ViewmodelTweaksPlugin.Slots.First(s => !s.Used);
            // The pistol ("Pistol") is the slot's Gun.
            With(() =>
            {
                // The slot's X 0.2 and Y -0.3 are negated as in the general view, and the unset Z
                // gives -0. A FOV of 60 puts tan 30° into m11.
                Assert.Equal(new Vector3(-0.2f, 0.3f, -0f), weaponCam.transform.localPosition);
                Assert.Equal(1f / Mathf.Tan(30f * Mathf.Deg2Rad), weaponCam.projectionMatrix.m11, 4);
                Assert.False(arms.enabled);
            }, (slot.Fov, 60f), (slot.X, 0.2f), (slot.Y, -0.3f), (slot.NoArms, true), (slot.Weapon, VmWeapon.Gun));
            // The slot freed again: the general view is back.
            Assert.Equal(-View.Offset, weaponCam.transform.localPosition);
            Assert.Equal(1f / Mathf.Tan(View.Fov.Value / 2f * Mathf.Deg2Rad), weaponCam.projectionMatrix.m11, 4);
            Assert.True(arms.enabled);
        }

        [Fact]
        public void V4_ThePlacementPreviewIsDrawnByTheMainCamera()
        {
            var me = Map();
            WeaponHandSpawner spawner = me.GetComponent<WeaponHandSpawner>();
            // The hand spawner's preview is the object ViewmodelTweaks keeps, with its child on
            // layer 0 for the main camera. The prefab's child stays on HeldWeapon, so only the
            // instance is moved.
            Assert.Same(spawner.previewObject, View.Preview);
            Assert.Equal(0, spawner.previewObject.GetChild(0).gameObject.layer);
            Assert.Equal(LayerMask.NameToLayer("HeldWeapon"), spawner.previewPrefab.transform.GetChild(0).gameObject.layer);
        }

        [Fact]
        public void V5_OwnWeaponEffectsGoOnTheWeaponLayer()
        {
            var me = Map();
            Gun mine = Pistol(me), theirs = Pistol(Enemy);
            mine.Fire();
            theirs.Fire();
            // Finds a gun's first live clone of the named effect among what it spawned.
            GameObject Made(Gun g, string name) => g.spawned.First(x => x != null && x.name == name + "(Clone)");
            int held = LayerMask.NameToLayer("HeldWeapon");
            Assert.Equal(held, Made(mine, "BulletCase").layer);
            Assert.Equal(held, Made(mine, "MuzzleFlash").layer);
            Assert.Equal(0, Made(theirs, "MuzzleFlash").layer);
            // The prefabs are put back after the shot.
            Assert.Equal(0, mine.muzzleFlash.layer);
            Assert.Equal(0, mine.ejectCaseVfx.layer);
        }

        [Fact]
        public void V6_TheOwnBulletTrailEndsWhereTheWeaponCameraSeesTheHit()
        {
            var me = Map();
            Gun gun = Pistol(me);
            gun.target = new GameObject("Wall");
            // A target 30 units ahead gives a hit point far from both cameras.
            gun.target.transform.position = new Vector3(0f, 1.6f, 30f);
            With(() =>
            {
                gun.Fire();
                // The trail end is the hit point shifted by the weapon camera's offset from the
                // main camera, so from the weapon camera the trail meets the hit. The offset is
                // nonzero because of View.X 0.5.
                Near(gun.target.transform.position + Cam(me, 1).transform.position - Cam(me, 0).transform.position, LastTrail().GetPosition(1));
                Assert.NotEqual(Cam(me, 1).transform.position, Cam(me, 0).transform.position);
            }, (View.X, 0.5f));
        }

        [Fact]
        public void V7_OneCameraDrawsTheWeaponWithTheMainCamera()
        {
            var me = Map();
            Camera cam = Cam(me, 0), weaponCam = Cam(me, 1);
            Transform bob = cam.transform.Find("BobPosition");
            // The mask bit of the HeldWeapon layer, for testing the main camera's culling mask.
            int bit = 1 << LayerMask.NameToLayer("HeldWeapon");
            Vector3 posed = Vector3.zero;
            // The pre-cull hook records the bob scale while the main camera culls, the only time
            // it is meant to differ from one.
            Camera.CameraCallback look = c => { if (c == cam) posed = bob.localScale; };
            Camera.onPreCull += look;
            try
            {
                With(() =>
                {
                    Assert.False(weaponCam.enabled);
                    Assert.NotEqual(0, cam.cullingMask & bit);
                    // While the main camera draws, the bob is scaled by the FOV ratio (the near plane 0.3 gives factor 1).
                    float ratio = Mathf.Tan(cam.fieldOfView / 2f * Mathf.Deg2Rad) / Mathf.Tan(View.Fov.Value / 2f * Mathf.Deg2Rad);
                    Assert.Equal(ratio, posed.x, 4);
                    Assert.Equal(Vector3.one, bob.localScale);
                    // My muzzle flash: drawn by the second camera while the setting is off, not drawn while it is on.
                    Renderer Flash() { Pistol(me).Fire(); Driver.Frame(); return Pistol(me).spawned.Last(x => x != null && x.name == "MuzzleFlash(Clone)").GetComponentInChildren<Renderer>(true); }
                    Assert.True(Flash().enabled);
                    // With HideEffects off the weapon camera is on again to draw the flash, even
                    // under OneCamera.
                    Assert.True(weaponCam.enabled);
                    ViewmodelTweaksPlugin.HideEffects.Value = true;
                    Assert.False(Flash().enabled);
                }, (ViewmodelTweaksPlugin.OneCamera, true), (ViewmodelTweaksPlugin.HideEffects, false));
            }
            finally { Camera.onPreCull -= look; }
            // After the restore the weapon camera draws again, and the main camera no longer culls
            // the held weapon layer.
            Assert.True(weaponCam.enabled);
            Assert.Equal(0, cam.cullingMask & bit);
        }

        [Fact]
        public void V8_OlderAndOtherModsSettingsAreCarriedOver()
        {
            Game.Start();
            // The log and this plugin's config file are read once, right after start.
            string log = Game.Log, cfg = Game.Config(ViewmodelTweaksPlugin.Guid);
            Assert.Contains("Settings taken over from SwordStance.", log);
            // The 1.0 list "Sword, Nonsense, AK-K": Sword is the flamberge, the unknown name is skipped.
            var slots = ViewmodelTweaksPlugin.Slots;
            // The first three slots come from the older weapon list, mapped by name: Sword becomes
            // Flamberge and the unknown name is dropped.
            Assert.Equal(new[] { VmWeapon.Flamberge, VmWeapon.AK_K, VmWeapon.None }, slots.Take(3).Select(s => s.Weapon.Value));
            Assert.Equal(90f, slots[1].Fov.Value);
            Assert.Contains("Weapons = \n", cfg.Replace("\r", ""));
            Assert.False(ViewmodelTweaksPlugin.HideEffects.Value);
            Assert.DoesNotContain("[Experimental]", cfg);
            // Minimal Viewmodels: FOV 150 kept in range, "left" is no number.
            Assert.Contains("Took over 2 settings from Minimal Viewmodels Reborn", log);
            // Two settings are taken from the other viewmodel mod, and a flag written to the
            // config records that they were.
            Assert.Contains("Took Over Minimal Viewmodels = true", cfg);
        }

        [Fact]
        public void V9_MinimalViewmodelsPatchesAreTakenOff()
        {
            var me = Map();
            // Lists the Harmony owners patching PlayerSetup.OnStartClient. The other viewmodel
            // mod's id must be gone while this plugin's remains.
            var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerSetup), "OnStartClient")).Owners;
            Assert.DoesNotContain("kestrel.straftat.minimalviewmodels", owners);
            Assert.Contains(ViewmodelTweaksPlugin.Guid, owners);
            // The weapon camera's FOV of 60 here comes from this plugin, not the other viewmodel
            // mod, which the log also reports as still installed.
            Assert.Equal(60f, Cam(me, 1).fieldOfView);
            Assert.Contains("Minimal Viewmodels Reborn is still installed", Game.Log);
        }

        [Fact]
        public void V10_StreplayReplaysGetThisViewmodelAndTrails()
        {
            Map();
            // The replay player is found by name, and its static Play returns the replay whose
            // private cameras are read by reflection.
            Type player = AccessTools.TypeByName("Streplay.ReplayPlayer");
            Gun gun = Pistol(Enemy);
            gun.target = new GameObject("Wall");
            gun.target.transform.position = new Vector3(0f, 1.6f, 30f);
            With(() =>
            {
                object replay = AccessTools.Method(player, "Play").Invoke(null, null);
                try
                {
                    Camera head = Traverse.Create(replay).Field("_cam").GetValue<Camera>(), weapon = Traverse.Create(replay).Field("_weaponCam").GetValue<Camera>();
                    Assert.Equal(View.Fov.Value, weapon.fieldOfView);
                    // The watched player's weapon, drawn by the replay's weapon camera.
                    gun.SetLayerAllChildren(gun.transform, LayerMask.NameToLayer("HeldWeapon"));
                    gun.Fire();
                    // The trail end is moved by -0.5 on x, View.X 0.5 negated as for the local
                    // weapon camera.
                    Near(gun.target.transform.position + new Vector3(-0.5f, 0f, 0f), LastTrail().GetPosition(1));
                }
                finally { AccessTools.Method(player, "Stop").Invoke(null, null); }
            }, (View.X, 0.5f));
        }

        [Fact]
        public void AScreenResizeRebuildsTheViewmodelProjection()
        {
            var me = Map();
            try
            {
                Screen.SetResolution(1280, 1024, true);
                Driver.Frame();
                Matrix4x4 p = Cam(me, 1).projectionMatrix;
                // After the resize m00 must equal m11 / aspect, here m11 × 1024 / 1280, so the
                // projection was rebuilt for the new aspect.
                Assert.Equal(p.m11 * 1024f / 1280f, p.m00, 4);
            }
            finally { Screen.SetResolution(1920, 1080, true); Driver.Frame(); }
        }

        [Fact]
        public void N1_BodiesAndRagdollsAreHidden()
        {
            Map();
            PlayerHealth enemy = Enemy;
            Die(enemy, false);
            // The newest spawned object is the ragdoll clone, kept but inactive, unrendered and
            // kinematic.
            GameObject body = enemy.spawned.Last();
            Assert.Equal("Ragdoll(Clone)", body.name);
            Assert.False(body.activeSelf);
            Assert.False(body.GetComponentInChildren<SkinnedMeshRenderer>(true).enabled);
            Assert.True(body.GetComponentInChildren<Rigidbody>(true).isKinematic);
            // The kill cam keeps its own settings: it does not turn to the hidden body.
            Assert.Null(enemy.killCamScript.ragdoll);
            Assert.False(enemy.killCamScript.triggerLookAtBody);
            // Reloading the map gives a fresh enemy for the exploding death, which must spawn no
            // body part clones.
            Map();
            Die(Enemy, true);
            Assert.DoesNotContain(Enemy.spawned, g => g != null && g.name == "BodyPart(Clone)");
            Assert.Single(Enemy.bodyParts);
        }

        [Fact]
        public void N2_DroppedHatsAreHidden()
        {
            var me = Map();
            PlayerSetup enemy = Enemy.GetComponent<PlayerSetup>();
            enemy.RpcLogic___ChangeDress_2383453543(0, 0, Vector3.forward);
            GameObject hat = enemy.hat;
            // A shot at the hat knocks it off. It is unparented and must also be hidden.
            Pistol(me).TriggerEnvironment(hat, hat.transform.position, Vector3.up);
            Assert.Null(hat.transform.parent);
            Assert.False(hat.activeSelf);
            enemy.RpcLogic___ChangeDress_2383453543(0, 1, Vector3.forward);
            hat = enemy.hat;
            // A second hat, from another dress, is hidden when its wearer dies.
            Die(Enemy, false);
            Assert.False(hat.activeSelf);
        }

        [Fact]
        public void N3_NoDeathBlood()
        {
            Map();
            Die(Enemy, false);
            // The death blood slot in the spawned list is left null, and no clone of it exists in
            // the scene.
            Assert.Null(Enemy.spawned[0]);
            Assert.Null(GameObject.Find("DeathBlood(Clone)"));
        }

        [Fact]
        public void DeathBloodShownWithBodiesHiddenIsLooseAndGoesWithItsBody()
        {
            var me = Map();
            With(() =>
            {
                PlayerHealth enemy = Enemy;
                Die(enemy, false);
                GameObject blood = enemy.spawned[0];
                Assert.Equal("DeathBlood(Clone)", blood.name);
                // The blood has no parent, so it is not under the hidden body, yet it must be gone
                // once the enemy is destroyed and another death has run.
                Assert.Null(blood.transform.parent);
                UnityEngine.Object.Destroy(enemy.gameObject);
                Driver.Frame();
                Die(me.GetComponent<PlayerHealth>(), false);
                Driver.Frame();
                // Compared with == so that a destroyed object reads as null.
                Assert.True(blood == null);
            }, (NoGorePlugin.NoBlood, false), (NoGorePlugin.NoDeathBlood, false), (NoGorePlugin.HideBodies, true));
        }

        [Fact]
        public void N4_NoHitBloodOrStains()
        {
            var me = Map();
            Gun gun = Pistol(me);
            // The prefab references are kept to show that hiding hit blood does not swap the gun's
            // prefabs.
            GameObject headBlood = gun.headImpact, splatter = gun.bloodSplatter;
            gun.target = GameObject.Find("Enemy").transform.Find("Head_Col").gameObject;
            With(() =>
            {
                gun.Fire();
                Assert.DoesNotContain(gun.spawned, g => g != null && g.name == "HeadBlood(Clone)");
                // Head blood is hidden while the stain is still spawned, because NoBloodStains is
                // off here.
                Assert.Contains(gun.spawned, g => g != null && g.name == "BloodSplatter(Clone)");
                Assert.Same(headBlood, gun.headImpact);
                // A projectile's own blood is emptied when it is made: the enemy's launcher fires a grenade.
                DualLauncher launcher = Enemy.GetComponent<PlayerPickup>().objInLeftHand.GetComponent<DualLauncher>();
                launcher.Fire();
                var shot = launcher.spawned.Last().GetComponent<PredictedProjectile>();
                // The grenade's blood effect is replaced by an empty object while its splatter
                // prefab stays the same.
                Assert.Equal("NoGore_EmptyBlood", shot.bloodVfx.name);
                Assert.Same(splatter, shot.bloodSplatter);
            }, (NoGorePlugin.NoBlood, false), (NoGorePlugin.NoHitBlood, true), (NoGorePlugin.NoBloodStains, false));
        }

        [Fact]
        public void N5_OldSettingsAreCarriedOver()
        {
            Game.Start();
            // [NoBloodTextures] Enabled = false: stains shown, hit and death blood hidden; [Bodies] Hide Hats = true.
            Assert.Equal(new[] { true, false, true, true, false, true },
                new[] { NoGorePlugin.HideBodies, NoGorePlugin.NoBlood, NoGorePlugin.NoHitBlood, NoGorePlugin.NoDeathBlood, NoGorePlugin.NoBloodStains, NoGorePlugin.HideHats }.Select(e => e.Value));
            string cfg = Game.Config(NoGorePlugin.Guid);
            // The old section and key are not written back to the config file.
            Assert.DoesNotContain("NoBloodTextures", cfg);
            Assert.DoesNotContain("Hide Hats =", cfg);
        }

        [Fact]
        public void N6_MenuLinksStepAsideWithoutTheThirdPartyModMenu()
        {
            Game.Start();
            // The menu panel type is absent, so the menu links hooks must not be set up or logged.
            Assert.Null(AccessTools.TypeByName("ModMenu.Behaviours.OptionList.OptionListPanel"));
            Assert.DoesNotContain("The menu links hooks", Game.Log);
            // No handler was added: flipping a master switch looks for no panel and logs no error.
            With(() => Assert.DoesNotContain("[Error  :     NoGore]", Game.Log), (NoGorePlugin.HideBodies, false));
            // The plugin stays loaded without that menu.
            Assert.True(Chainloader.PluginInfos.ContainsKey(NoGorePlugin.Guid));
        }
    }
}
