using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using GalroBex;
using StandIn;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;
using P = GalroBex.GalroBexPlugin;

namespace Tests
{
    // GalroBex (G1-G18) on the stand-in game: settings set as the menus do, then the game's shots, prompts and HUD.
    public class GalroBexTests
    {
        /// <summary>
        /// Name under which Game.Config finds the plug-in's saved settings file.
        /// </summary>
        private const string Guid = "brarafen.straftat.galrobex";

        public GalroBexTests() { Game.Start(); }

        // Keeps the entries' values and puts them back (and the main menu) when disposed.
        private sealed class Kept : IDisposable
        {
            /// <summary>
            /// Entries and their captured values share an index, so entry i is always restored to
            /// value i.
            /// </summary>
            private readonly ConfigEntryBase[] _entries;
            private readonly object[] _values;
            /// <summary>
            /// Values are captured as boxed objects at construction, before Map loads the scene, so
            /// they are the values from before the test changed anything.
            /// </summary>
            public Kept(ConfigEntryBase[] entries) { _entries = entries; _values = entries.Select(e => e.BoxedValue).ToArray(); }
            public void Dispose()
            {
                // Restores through BoxedValue, the same path the tests use to change settings, so
                // the plug-in reacts to the restore as it did to the change.
                for (int i = 0; i < _entries.Length; i++) _entries[i].BoxedValue = _values[i];
                // The main menu plus one frame gives the next test the same starting scene
                // whatever this one loaded.
                Driver.LoadScene("MainMenu");
                Driver.Frame();
            }
        }

        // A map with the local player (holding a gun), an enemy and a gun lying loose; the given settings are kept.
        private static Kept Map(params ConfigEntryBase[] entries)
        {
            // Kept is made before the load so the captured values come from the menu, not from
            // anything the map does.
            var kept = new Kept(entries);
            Driver.LoadScene("Map");
            // Two frames let the map's objects start before the test reads them.
            Driver.Frames(2);
            return kept;
        }

        /// <summary>
        /// First throws InvalidOperationException when no owned gun exists, so MyGun and Me are
        /// only valid after Map.
        /// </summary>
        private static Gun MyGun => Object.FindObjectsOfType<Gun>().First(g => g.IsOwner);
        private static FirstPersonController Me => Object.FindObjectsOfType<FirstPersonController>().First(p => p.IsOwner);
        private static PauseManager Pm => PauseManager.Instance;

        // My gun fires at a part of the enemy (null: at nothing); returns the hit marker the game put up, if any.
        private static GameObject Shoot(string part)
        {
            Gun gun = MyGun;
            // Transform.Find looks for a direct child of the enemy by name; an unknown part gives
            // null and the .gameObject access throws, while a null part leaves the gun with no
            // target.
            gun.target = part == null ? null : GameObject.Find("Enemy").transform.Find(part).gameObject;
            // Ammo is refilled on every call, so tests that shoot several times start each shot
            // from a full gun.
            gun.ammo = gun.maxAmmo;
            gun.damage = 0.01f;   // the enemy stays alive
            gun.Fire();
            // The marker is found as the newest child of the PauseManager named with Instantiate's
            // "(Clone)" suffix; LastOrDefault picks the latest and returns null when the shot put
            // up none.
            return Pm.transform.Cast<Transform>().LastOrDefault(t => t.name == "HitMarker(Clone)")?.gameObject;
        }

        // My gun gets its own hit marker with a picture of this texture.
        private static Sprite NewMarker(Texture2D tex)
        {
            // Copying the gun's current marker keeps its Image and layout; only the sprite
            // changes.
            GameObject marker = Object.Instantiate(MyGun.hitMarker);
            // Renamed so that copies the game makes of it are called "HitMarker(Clone)", the name
            // Shoot searches for, rather than "HitMarker(Clone)(Clone)".
            marker.name = "HitMarker";
            // The sprite spans the whole texture with a centred pivot at 100 pixels per unit.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            marker.GetComponent<Image>().sprite = sprite;
            // The gun's marker is replaced, so every later shot spawns from this copy; the sprite
            // is returned so tests can check by reference whether it stayed.
            MyGun.hitMarker = marker;
            return sprite;
        }

        /// <summary>
        /// Trails are matched by their clone name, so other line renderers in the scene are not
        /// counted.
        /// </summary>
        private static LineRenderer[] Trails => Object.FindObjectsOfType<LineRenderer>().Where(l => l.name == "BulletTrail(Clone)").ToArray();

        // The local player steps up to the gun lying on the ground.
        private static void NextToLooseGun()
        {
            // Two units along x puts the player beside the loose gun; one frame lets the game
            // notice it and show its prompts.
            Me.transform.position = new Vector3(2f, 0f, 0f);
            Driver.Frame();
        }

        [Fact]
        public void G1_SettingsBoundOldKeysCarriedSavedOnChange()
        {
            using (Map(P.HitmarkerGap))
            {
                string cfg = Game.Config(Guid);
                // An old value of 0.05 under the old key ends up as 0.1: carried across, then
                // raised to the new entry's minimum.
                Assert.Contains("Trail Opacity = 0.1", cfg);           // old 0.05 carried, held to its range
                Assert.DoesNotContain("Bullet Trail Opacity", cfg);    // old keys are not written back
                Assert.DoesNotContain("Hitmarker Scale", cfg);
                Assert.Equal(1f, P.HitmarkerLength.Value);             // the old scale "big" does not parse: nothing changes
                Assert.False(P.HideHitmarkers.Value);
                // Setting Value is enough for the file to change; nothing else is called before it
                // is read back.
                P.HitmarkerGap.Value = 2f;
                Assert.Contains("Hitmarker Gap = 2", Game.Config(Guid));
            }
        }

        [Fact]
        public void G2_DetailedLogWritesWhatEachTweakDid()
        {
            using (Map(P.Detail, P.BulletTrailColor.Entry))
            {
                P.BulletTrailColor.Entry.BoxedValue = Color.red;
                Shoot(null);
                // With Detail off the shot logs no trail line even though the trail colour was
                // changed.
                Assert.DoesNotContain("Bullet trail of Pistol", Game.Log);
                // The map is reloaded before Detail goes on, so the second shot comes from a fresh
                // scene.
                Driver.LoadScene("Map");
                P.Detail.Value = true;
                Shoot(null);
                Assert.Contains("Bullet trail of Pistol: Sprites/Default", Game.Log);
            }
        }

        [Fact]
        public void G3_ReduceVfxPlusSetsItsSwitchesAfterTheLastChange()
        {
            using (Map(P.FewerEffects))
            {
                P.FewerEffects.Value = true;
                // The first change and its 12 frames only start the wait; the off-and-on pair that
                // follows restarts it.
                Driver.Frames(12);
                P.FewerEffects.Value = false;
                P.FewerEffects.Value = true;
                Driver.Frames(12);
                Assert.False(P.DisableRain.Value);   // 0.2 s after the last change: still waiting
                // After 8 more frames (20 since the last change, about 0.33 s) all four switches
                // are set together.
                Driver.Frames(8);
                Assert.True(P.DisableRain.Value && P.StaticTextures.Value && P.WarmUpEffects.Value && P.ReduceEffects.Value);
                P.FewerEffects.Value = false;
                // Turning the option off clears all four the same way, after the same wait.
                Driver.Frames(20);
                Assert.False(P.DisableRain.Value || P.StaticTextures.Value || P.WarmUpEffects.Value || P.ReduceEffects.Value);
            }
        }

        [Fact]
        public void G4_HitmarkersHiddenShapedSizedPoppedAndColoured()
        {
            using (Map(P.HitmarkerEnds, P.HitmarkerWidth, P.HitmarkerPop, P.HeadshotColor.Entry, P.HideHitmarkers))
            {
                // The first shot uses default settings, so its sprite is the game's own, kept to
                // compare against later.
                GameObject game = Shoot("Head_Col");
                Sprite own = game.GetComponent<Image>().sprite;
                // Three frames let the colour and the pop scale take effect before they are read.
                Driver.Frames(3);
                Assert.Equal(Color.red, game.GetComponent<Image>().color);          // the default head colour
                float gamePop = game.transform.localScale.x;
                P.HitmarkerEnds.Value = P.LineEnds.Rounded;
                P.HitmarkerWidth.Value = 2f;
                P.HitmarkerPop.Value = 0.5f;
                P.HeadshotColor.Entry.BoxedValue = Color.green;
                // Thirty frames pass after the changes so they have taken effect before the next
                // shot.
                Driver.Frames(30);
                GameObject ours = Shoot("Head_Col");
                Image img = ours.GetComponent<Image>();
                Assert.NotSame(own, img.sprite);
                Assert.Equal("hitmarker (GalroBex)", img.sprite.name);
                // The marker's 32-unit size is grown to fit the doubled line width.
                Assert.True(((RectTransform)ours.transform).sizeDelta.x > 32f);     // grown so the wider lines fit
                Driver.Frames(3);
                Assert.Equal(Color.green, img.color);
                // Worked example: if the game's pop reaches a scale of 1.4, ours must stay under 1
                // + 0.4 × 0.6 = 1.24; a pop of 0.5 gives about 1.2.
                Assert.True(ours.transform.localScale.x - 1f < (gamePop - 1f) * 0.6f); // half the pop
                P.HideHitmarkers.Value = true;
                // A hidden marker is still created, only inactive, so Shoot still finds it.
                Assert.False(Shoot("Head_Col").activeSelf);
            }
        }

        [Fact]
        public void G5_HitmarkerSamplesForTheWindow()
        {
            using (Map())
            {
                Driver.Frames(310);                                                  // 5 s: a scan an earlier test made where no weapon stood is redone
                Sprite sprite = Hitmarkers.Common().GetComponent<Image>().sprite;
                // The first call only starts reading the picture back and its result is ignored;
                // it becomes true once the pixels arrive.
                GapKept.CanSample(sprite);
                Driver.Frames(2);                                                     // the pixels come back from the card
                Assert.True(GapKept.CanSample(sprite));
                // Both pictures are made from the same source and differ only in the line-end
                // style.
                GapKept.Made square = GapKept.Sample(sprite, P.LineEnds.Squared, 1f, 1f, 1f, 32f);
                GapKept.Made spiked = GapKept.Sample(sprite, P.LineEnds.Spiked, 1f, 1f, 1f, 32f);
                // Asking again with the same arguments returns the same Made object, so results
                // are cached rather than rebuilt.
                Assert.Same(spiked, GapKept.Sample(sprite, P.LineEnds.Spiked, 1f, 1f, 1f, 32f));
                // Pointed ends leave fewer opaque pixels: under 80% of the squared version's
                // count.
                Assert.True(Opaque(spiked.Sprite.texture) < Opaque(square.Sprite.texture) * 0.8f); // pointed ends
                // Raising the fifth argument from 1 to 2 must give a wider texture.
                GapKept.Made longer = GapKept.Sample(sprite, P.LineEnds.Spiked, 1f, 1f, 2f, 32f);
                Assert.True(longer.Sprite.texture.width > spiked.Sprite.texture.width);
            }
        }

        // Opaque pixels of a picture on the graphics card, read back as the game would.
        private static int Opaque(Texture tex)
        {
            // Starts at -1 and stays there if the read-back has not called back within the one
            // frame, so a late read-back is told apart from a picture with no opaque pixels.
            int n = -1;
            // A pixel counts as opaque when its alpha is above 127, more than half of 255.
            AsyncGPUReadback.Request(tex, 0, TextureFormat.RGBA32, r => n = r.GetData<Color32>().ToArray().Count(c => c.a > 127));
            Driver.Frame();
            return n;
        }

        [Fact]
        public void G6_StreplayReplaysGetTheHitmarkers()
        {
            using (Map(P.HitmarkerWidth))
            {
                P.HitmarkerWidth.Value = 2f;
                Driver.Frames(30);
                // A gun with a picture not read yet: without a prepare, its first hit shows the game's own.
                NewMarker(MyGun.hitMarker.GetComponent<Image>().sprite.texture);
                // Looked up by name through Harmony's AccessTools; if the type is not loaded
                // TypeByName gives null and the test fails at the Invoke.
                Type replay = AccessTools.TypeByName("Streplay.ReplayPlayer");
                try
                {
                    replay.GetMethod("Play").Invoke(null, null);
                    Driver.Frame();
                    // The assert expects the plug-in's sprite on the very first hit, so starting
                    // the replay is what must have prepared the new picture.
                    Assert.EndsWith("(GalroBex)", Shoot("Head_Col").GetComponent<Image>().sprite.name);
                }
                finally { replay.GetMethod("Stop").Invoke(null, null); }
            }
        }

        [Fact]
        public void G7_NeckHitsCountAsHead()
        {
            using (Map(P.HeadshotColor.Entry))
            {
                P.HeadshotColor.Entry.BoxedValue = Color.green;
                // The headshot count is read before the shot so the test does not depend on hits
                // made by earlier tests.
                int heads = Settings.Instance.headshots;
                GameObject marker = Shoot("Neck_1_Col");
                // One frame lets the marker's colour be applied.
                Driver.Frame();
                // A neck hit raises the headshot count by exactly one.
                Assert.Equal(heads + 1, Settings.Instance.headshots);
                Assert.Equal(Color.green, marker.GetComponent<Image>().color);
            }
        }

        [Fact]
        public void G8_QuietLogDropsOfflineWarningsAndStrayNumbers()
        {
            Game.Start();
            var console = new StringWriter();
            TextWriter was = Console.Out;
            // Console output is captured because that is where the game's log lines end up.
            Console.SetOut(console);
            try
            {
                // Playing a null clip makes the engine warn about a null AudioClip; the warning
                // must not reach the console.
                SoundManager.Instance._effectsSource.PlayOneShot(null);
                // "reload0" is dropped while "reload123" passes, so filtering depends on the whole
                // message, not just its start.
                Debug.Log("reload0");
                Debug.Log("reload123");
                Debug.LogError("Cannot complete action because server is not active");
            }
            finally { Console.SetOut(was); }
            string text = console.ToString();
            Assert.DoesNotContain("null AudioClip", text);
            Assert.DoesNotContain("reload0", text);
            Assert.Contains("reload123", text);
            Assert.Contains("server is not active", text);   // errors always pass
        }

        [Fact]
        public void G9_BulletTrailsHiddenTintedWidenedFaded()
        {
            using (Map(P.HideMyTrails, P.BulletTrailColor.Entry, P.TrailWidth, P.TrailOpacity))
            {
                P.HideMyTrails.Value = true;
                Shoot(null);
                // With own trails hidden the shot leaves no trail object at all.
                Assert.Empty(Trails);
                P.HideMyTrails.Value = false;
                P.BulletTrailColor.Entry.BoxedValue = Color.red;
                P.TrailWidth.Value = 2f;
                P.TrailOpacity.Value = 0.5f;
                Shoot("Head_Col");
                LineRenderer trail = Assert.Single(Trails);
                // Red from the colour setting, alpha 0.5 from the opacity setting.
                Assert.Equal(new Color(1f, 0f, 0f, 0.5f), trail.startColor);
                // The width setting multiplies the gun's own trail width, so 2 doubles it.
                Assert.Equal(2f * MyGun.bulletTrailLocal.widthMultiplier, trail.widthMultiplier);
                // The trail runs from the gun's shoot point to the target's position.
                Assert.Equal(MyGun.shootPoint.position, trail.GetPosition(0));
                Assert.Equal(MyGun.target.transform.position, trail.GetPosition(1));
            }
        }

        [Fact]
        public void G10_NoViewmodelClimb()
        {
            using (Map(P.NoViewmodelClimb))
            {
                P.NoViewmodelClimb.Value = true;
                Shoot(null);
                // While the option is on, a shot never starts the viewmodel climb.
                Assert.False(MyGun.climbing);
                Assert.False(MyGun.instantComebackOnFire);   // the game's own flag is put back
                P.NoViewmodelClimb.Value = false;
                Shoot(null);
                // Turning it off restores the game's climb on the next shot.
                Assert.True(MyGun.climbing);
            }
        }

        [Fact]
        public void G11_NoBulletCasings()
        {
            using (Map(P.NoBulletCasings))
            {
                // The first shot, with the option off, leaves a casing that must stay.
                Shoot(null);
                P.NoBulletCasings.Value = true;
                Shoot(null);
                Driver.Frame();
                // Keeps casings that still exist and entries already destroyed, which Unity's
                // equality treats as null.
                var cases = MyGun.spawned.Where(s => (object)s != null && s.name == "BulletCase(Clone)" || s == null).ToArray();
                Assert.Equal(2, cases.Length);
                // The earlier casing is alive while the one from the shot with the option on has
                // been destroyed by the following frame.
                Assert.True(cases[0] != null && cases[1] == null);
            }
        }

        [Fact]
        public void G12_HideFpsAndPing()
        {
            using (Map(P.HideFps))
            {
                P.HideFps.Value = true;
                Driver.Frame();
                // ScreenText lists the text on screen one line each, so the checks look for "text"
                // lines with a label.
                string screen = Driver.ScreenText();
                Assert.DoesNotContain("text  FPS", screen);              // the counter and its label
                Assert.Contains("text  Ping \"", screen);
                Assert.Contains("text  Speedometer", screen);
                // The minimal FPS text is hidden by disabling its component, while the ping text
                // stays enabled.
                Assert.False(Pm.minimalFpsText.enabled);
                Assert.True(Pm.minimalPingText.enabled);
                P.HideFps.Value = false;
                Driver.Frame();
                Assert.Contains("text  FPS", Driver.ScreenText());
                Assert.True(Pm.minimalFpsText.enabled);
            }
        }

        [Fact]
        public void G13_MinimalHudColour()
        {
            using (Map(P.MinimalHudColor.Entry))
            {
                // The speedometer belongs to the player, not to the PauseManager, and is coloured
                // as well.
                TMP_Text speed = Me.speedometer;
                // Cyan, saved in the file before the start.
                Assert.Equal(Color.cyan, Pm.minimalistHealthText.color);
                Assert.Equal(Color.cyan, Pm.rightGunAmmo.color);
                Assert.Equal(Color.cyan, speed.color);
                // A colour change reaches the text at once, with no frame in between, alpha
                // included.
                P.MinimalHudColor.Entry.BoxedValue = new Color(0f, 1f, 1f, 0.5f);
                Assert.Equal(new Color(0f, 1f, 1f, 0.5f), speed.color);
                P.MinimalHudColor.Entry.BoxedValue = P.MinimalHudColor.Entry.DefaultValue;
                // The entry's default colour is white.
                Assert.Equal(Color.white, speed.color);
            }
        }

        [Fact]
        public void G14_PromptsColouredHiddenMovedScaled()
        {
            using (Map(P.PromptColor.Entry, P.HidePickupPrompts, P.PromptX, P.PromptScale))
            {
                NextToLooseGun();
                TMP_Text grab = Pm.grabPopup;
                // The position is read before the offset is set, so the check shows the offset is
                // added to it rather than replacing it.
                Vector2 at = grab.rectTransform.anchoredPosition;
                // Green, saved in the file before the start.
                Assert.Equal(Color.green, grab.fontSharedMaterial.GetColor(ShaderUtilities.ID_OutlineColor));
                P.PromptX.Value = 100f;
                P.PromptScale.Value = 1.5f;
                Assert.Equal(at + new Vector2(100f, 0f), grab.rectTransform.anchoredPosition);
                Assert.Equal(1.5f, grab.rectTransform.localScale.x);
                P.HidePickupPrompts.Value = true;
                // Hiding sets the grab prompt's CanvasGroup alpha to 0 instead of disabling it.
                Assert.Equal(0f, grab.GetComponent<CanvasGroup>().alpha);
                // The interact prompt is left alone: either it has no CanvasGroup or its alpha is
                // still 1.
                Assert.Equal(1f, Pm.interactPopup.GetComponent<CanvasGroup>()?.alpha ?? 1f);
                P.PromptColor.Entry.BoxedValue = P.PromptColor.Entry.DefaultValue;
                // Back at the default colour, the prompt uses a material named "Prompt Outline"
                // with this outline colour.
                Assert.Equal("Prompt Outline", grab.fontSharedMaterial.name);
                Assert.Equal(new Color32(255, 141, 0, 255), (Color32)grab.fontSharedMaterial.GetColor(ShaderUtilities.ID_OutlineColor));
            }
        }

        [Fact]
        public void G15_HideKeyPrompt()
        {
            using (Map(P.HideKeyPrompt))
            {
                NextToLooseGun();
                // The game's own prompts end with the key in brackets.
                Assert.Equal("Pick up [Pistol] [E]", Pm.grabPopup.text);
                Assert.Equal("Interact [E]", Pm.interactPopup.text);
                P.HideKeyPrompt.Value = true;
                // One frame lets the prompt text be rewritten.
                Driver.Frame();
                // Only the key part is cut; the item name in brackets stays.
                Assert.Equal("Pick up [Pistol]", Pm.grabPopup.text);
                Assert.Equal("Interact", Pm.interactPopup.text);
            }
        }

        [Fact]
        public void G16_SlideCooldownTimerAsTextOrBar()
        {
            using (Map(P.SlideTimer))
            {
                P.SlideTimer.Value = P.SlideTimerStyle.Text;
                // Slide then StopSlide starts the cooldown that the timer shows.
                Me.Slide();
                Me.StopSlide();
                // About half a second later the label reads 1.0s; thirty frames more and it reads
                // 0.5s, half a second apart as the labels are.
                Driver.Frames(31);
                string[] screen = Driver.ScreenText().Split('\n');
                Assert.Contains(screen, l => l.StartsWith("label") && l.Contains("\"1.0s\""));
                P.SlideTimer.Value = P.SlideTimerStyle.Bar;
                Driver.Frames(30);
                screen = Driver.ScreenText().Split('\n');
                Assert.Contains(screen, l => l.StartsWith("label") && l.Contains("\"0.5s\""));
                // The bar style draws a box as well as the label.
                Assert.Contains(screen, l => l.StartsWith("box"));
                P.SlideTimer.Value = P.SlideTimerStyle.Off;
                Driver.Frame();
                // With the timer off, no label ending in s" is left on screen.
                Assert.DoesNotContain("s\"", string.Join("\n", Driver.ScreenText().Split('\n').Where(l => l.StartsWith("label"))));
            }
        }

        [Fact]
        public void G17_WeaponHighlightColour()
        {
            using (Map(P.WeaponHighlightColor.Entry))
            {
                int id = Shader.PropertyToID("_Color_Outline");
                // The loose gun is the item with no rootObject; its first hovered material carries
                // the highlight colour.
                Material outline = Object.FindObjectsOfType<ItemBehaviour>().First(i => i.rootObject == null).hoveredObjectMat[0];
                P.WeaponHighlightColor.Entry.BoxedValue = Color.blue;
                // The colour is set before stepping up to the gun, so it is the highlight shown on
                // approach that is checked.
                NextToLooseGun();
                Assert.Equal(Color.blue, outline.GetColor(id));
                P.WeaponHighlightColor.Entry.BoxedValue = P.WeaponHighlightColor.Entry.DefaultValue;
                // Putting the default back resets the material at once.
                Assert.Equal(new Color32(255, 209, 109, 255), (Color32)outline.GetColor(id));
            }
        }

        [Fact]
        public void G18_LooseItemsFloatFromTheirOwnSpot()
        {
            using (Map())
            {
                Transform loose = Object.FindObjectsOfType<ItemBehaviour>().First(i => i.rootObject == null).transform;
                // Low is where the item lies at the start; only the highest point over 100 frames
                // is tracked.
                float low = loose.localPosition.y, high = low;
                for (int i = 0; i < 100; i++) { Driver.Frame(); high = Mathf.Max(high, loose.localPosition.y); }
                // It rises 0.49 to 0.5 units above its starting spot.
                Assert.InRange(high - low, 0.49f, 0.5f);   // half a unit up from where it lies (the game's own: a quarter)
            }
        }

        [Fact]
        public void HitmarkerPictureThatCannotBeMeasuredStaysTheGames()
        {
            using (Map(P.HitmarkerWidth))
            {
                // A 32 × 32 texture with only a short diagonal from pixel 20 to 27.
                var tex = new Texture2D(32, 32);                       // one line only: three quarters are empty
                for (int i = 20; i < 28; i++) tex.SetPixel(i, i, Color.white);
                tex.Apply();
                Sprite own = NewMarker(tex);
                P.HitmarkerWidth.Value = 2f;
                // Two shots keep the game's sprite each time.
                Assert.Same(own, Shoot("Head_Col").GetComponent<Image>().sprite);
                Assert.Same(own, Shoot("Head_Col").GetComponent<Image>().sprite);
                // The reason is logged only once even though the picture was refused on both
                // shots.
                Assert.Single(Game.Log.Split('\n'), l => l.Contains("keeps its size. (a quarter of the hitmarker is empty)"));
            }
        }

        [Fact]
        public void HitmarkerWithoutPopHoldsThenFades()
        {
            using (Map(P.HitmarkerPop))
            {
                // With no pop the marker keeps its size and only fades.
                P.HitmarkerPop.Value = 0f;
                GameObject marker = Shoot("Head_Col");
                Driver.Frames(15);                                       // 0.25 s: held 0.2 s, then half faded
                // Scale stays exactly 1 throughout.
                Assert.Equal(1f, marker.transform.localScale.x);
                // At 0.25 s the alpha sits mid-fade, between 0.3 and 0.7.
                Assert.InRange(marker.GetComponent<CanvasRenderer>().GetAlpha(), 0.3f, 0.7f);
            }
        }
    }
}
