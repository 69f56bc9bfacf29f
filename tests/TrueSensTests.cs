/*
 * Checks TrueSens in the running game. With DPI and cm/360 set, it computes the game's hip, aim
 * and scope sensitivities and hands the game's own values back when switched off. It also rewrites
 * the game's settings screen and accepts figures typed into it. Every test runs inside With, which
 * seeds known game values and afterwards restores both the game's settings and the plug-in's
 * entries. The screen tests reload the main menu, find the figure labels beside the game's
 * sliders, then click and type through the driver.
 */
using System.Linq;
using Monolith;
using StandIn;
using TMPro;
using TrueSens;
using UnityEngine;
using Xunit;

namespace Tests
{
    // TrueSens (T1-T3): DPI and cm/360 as the game's sensitivity, the game's settings screen taken over, typed figures.
    public class TrueSensTests
    {
        // The game's own sensitivity is set first, so that "given back" can be seen; every setting is put back after.
        private static void With(System.Action act)
        {
            Game.Start();
            Settings s = Settings.Instance;
            // The real values are saved so that finally can restore them whatever the test does.
            float hip = s.mouseSensitivity, aim = s.mouseAimSensitivity, scope = s.mouseAimScopeSensitivity;
            bool two = s.toggleTwoAxis;
            try
            {
                // 2, 3 and 4 differ from one another and from anything TrueSens computes, so
                // getting them back shows the game's own values were handed back.
                s.mouseSensitivity = 2f; s.mouseAimSensitivity = 3f; s.mouseAimScopeSensitivity = 4f; s.toggleTwoAxis = true;
                // 30 is the figure the screen tests expect to see, and to keep after a refused
                // entry.
                Plugin.Cm360.Value = 30f;
                act();
            }
            finally
            {
                // On goes off first, so the game's values are handed back before the entries
                // return to 800 DPI, 40 cm and multipliers of 1.
                Plugin.On.Value = false;
                Plugin.Dpi.Value = 800; Plugin.Cm360.Value = 40f; Plugin.Ads.Value = 1f; Plugin.Scoped.Value = 1f;
                s.mouseSensitivity = hip; s.mouseAimSensitivity = aim; s.mouseAimScopeSensitivity = scope; s.toggleTwoAxis = two;
                PauseManager.Instance.chatting = false;   // Return also opens the game's chat
            }
        }

        // The main menu loaded afresh: its settings screen (TrueSens finds it as it loads its values).
        private static DisplayLoadValues Menu()
        {
            Driver.LoadScene("MainMenu");
            Driver.Frames(2);
            // Single fails if the reload leaves anything but exactly one settings screen.
            return Object.FindObjectsOfType<DisplayLoadValues>().Single();
        }

        private static TextMeshProUGUI Figure(Component row) =>
            row.transform.parent.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "TrueSens Figure");

        // A click on a figure (GUI coordinates: top-left origin), then the typed text.
        private static void Click(TextMeshProUGUI figure, string typed)
        {
            Vector3 p = figure.transform.position;
            // The figure's screen position has a bottom-left origin, so y is flipped for the GUI
            // click.
            Driver.Click(p.x, UnityEngine.Screen.height - p.y);
            Driver.Frame();
            Driver.Type(typed);
            Driver.Frame();
        }

        [Fact]
        public void T1_DpiAndCm360BecomeTheGamesSensitivityAndOffGivesTheGamesBack()
        {
            With(() =>
            {
                Settings s = Settings.Instance;
                Driver.LoadScene("Map");
                Driver.Frames(2);
                Plugin.Ads.Value = 0.5f;
                Plugin.On.Value = true;
                // 800 DPI, 30 cm for a turn: 30 / 2.54 * 800 = 9449 counts for 360 degrees
                Assert.Equal(360f / (30f / 2.54f * 800f) / 0.1f, s.mouseSensitivity, 4);
                // Ads 0.5 halves the hip value for aiming to about 0.19, while Scoped 1 keeps the
                // scope value equal to hip.
                Assert.Equal(s.mouseSensitivity * 0.5f, s.mouseAimSensitivity, 5);
                Assert.Equal(s.mouseSensitivity, s.mouseAimScopeSensitivity, 5);
                // Two-axis is switched off while TrueSens drives the sensitivity.
                Assert.False(s.toggleTwoAxis);
                // the player's mouse look: an eighth of those counts turns it 45 degrees
                Transform me = s.localPlayer.transform;
                Driver.MoveMouse(100f, 500f);
                Driver.Frame();
                float y = me.eulerAngles.y;
                // The move is 9449 / 8 ≈ 1181 pixels, which at the set sensitivity turns the
                // player 45 degrees.
                Driver.MoveMouse(100f + 30f / 2.54f * 800f / 8f, 500f);
                Driver.Frame();
                // DeltaAngle handles the wrap at 360, so a turn across 0 still reads as 45.
                Assert.Equal(45f, Mathf.DeltaAngle(y, me.eulerAngles.y), 1);
                float at800 = s.mouseSensitivity;
                Plugin.Dpi.Value = 1600;
                // Doubling the DPI halves the sensitivity, so the same cm/360 still gives the same
                // turn for the same hand movement.
                Assert.Equal(at800 / 2f, s.mouseSensitivity, 5);
                Plugin.On.Value = false;
                // Off returns exactly the seeded 2, 3 and 4, with two-axis on.
                Assert.Equal((2f, 3f, 4f, true), (s.mouseSensitivity, s.mouseAimSensitivity, s.mouseAimScopeSensitivity, s.toggleTwoAxis));
            });
        }

        [Fact]
        public void T2_TheSettingsScreenShowsTheFiguresAndLocksTheTwoAxisToggleWhileOn()
        {
            With(() =>
            {
                DisplayLoadValues d = Menu();
                Plugin.On.Value = true;
                Driver.Frame();
                string shown = Driver.ScreenText();
                // ScreenText gives each element's name followed by its quoted text, which is what
                // these strings match.
                foreach (string t in new[] { "Label \"cm/360\"", "Label \"ADS multiplier\"", "Label \"Mouse DPI\"",
                    "TrueSens Figure \"30\"", "TrueSens Figure \"800\"", "Label \"You must set your DPI below\"", "TrueSens Smiley" })
                    Assert.Contains(t, shown);
                // The game's vertical sensitivity row is hidden while TrueSens is on.
                Assert.DoesNotContain("Vertical sensitivity", shown);
                // Apart from a 90.00 value, none of the game's slider values show while on.
                Assert.DoesNotContain("Value \"", shown.Replace("Value \"90.00\"", ""));
                // The two-axis toggle is locked: it cannot be clicked, its check mark is hidden
                // and its box is drawn black.
                Assert.False(d.twoAxisToggle.interactable);
                Assert.False(d.twoAxisToggle.graphic.enabled);
                Assert.Equal(Color.black, d.twoAxisToggle.targetGraphic.color);

                Plugin.On.Value = false;
                Driver.Frame();
                shown = Driver.ScreenText();
                Assert.Contains("Label \"Vertical sensitivity\"", shown);
                Assert.Contains("Label \"Two-axis sensitivity\"", shown);
                Assert.DoesNotContain("TrueSens", shown);
                // Once off, the slider shows the seeded hip value of 2 again.
                Assert.Equal(2f, d.sensitivitySlider.value);
                Assert.True(d.twoAxisToggle.interactable && d.twoAxisToggle.isOn && d.twoAxisToggle.graphic.enabled);
            });
        }

        [Fact]
        public void T3_FiguresAreTypedInReturnOrClickOffTakesEscapeDrops()
        {
            With(() =>
            {
                DisplayLoadValues d = Menu();
                Plugin.On.Value = true;
                Driver.Frame();
                TextMeshProUGUI cm = Figure(d.sensitivitySlider), dpi = Figure(d.horizontalSensitivitySlider);
                Click(cm, "45");
                // Typing alone changes nothing until Return.
                Assert.Equal(30f, Plugin.Cm360.Value);
                Game.Keys(KeyCode.Return);
                Assert.Equal(45f, Plugin.Cm360.Value);
                Click(dpi, "1600");
                // A click away from the field, near the top-left corner, commits the typed DPI
                // just as Return does and saves it to the config file.
                Driver.Click(10f, 10f);
                Driver.Frame();
                Assert.Equal(1600, Plugin.Dpi.Value);
                Assert.Equal("1600", dpi.text);
                Assert.Contains("Mouse DPI = 1600", Game.Config(Plugin.Guid));
                Click(cm, "2");
                // Escape drops the typed 2, and the figure shows the last committed 45 again.
                Game.Keys(KeyCode.Escape);
                Assert.Equal((45f, "45"), (Plugin.Cm360.Value, cm.text));
            });
        }

        // The harmless mistake: letters or a zero typed for a figure are refused, the figure stays.
        [Fact]
        public void T3_ATypedAbcOrZeroIsRefused()
        {
            With(() =>
            {
                DisplayLoadValues d = Menu();
                Plugin.On.Value = true;
                Driver.Frame();
                float hip = Settings.Instance.mouseSensitivity;
                foreach (string typed in new[] { "abc", "0" })
                {
                    Click(Figure(d.sensitivitySlider), typed);
                    Game.Keys(KeyCode.Return);
                    // The figure is looked up afresh each time, and both the entry and its text
                    // stay at 30.
                    Assert.Equal((30f, "30"), (Plugin.Cm360.Value, Figure(d.sensitivitySlider).text));
                }
                // Nothing reached the game's sensitivity either.
                Assert.Equal(hip, Settings.Instance.mouseSensitivity);
            });
        }

        // MONOLITH's Controls page shows the settings and sets them (E switches it on, D steps the DPI).
        [Fact]
        public void T1_MonolithsControlsPageShowsAndEditsTheSettings()
        {
            With(() =>
            {
                Driver.MoveMouse(0f, 0f);
                // These key presses open MONOLITH's menu and walk to the TrueSens rows on its
                // Controls page.
                Game.Keys(KeyCode.F2, KeyCode.Q, KeyCode.Q, KeyCode.Q);
                for (int i = 0; i < 12; i++) Game.Keys(KeyCode.W);
                for (int i = 0; i < 7; i++) Game.Keys(KeyCode.S);
                Game.Keys(KeyCode.E, KeyCode.PageUp);
                try
                {
                    string shown = Driver.ScreenText();
                    // The regex allows any run of spaces between the label and its value.
                    Assert.Matches("\"Sensitivity in cm/360 +\\[ \\]\"", shown);
                    Assert.Matches("\"cm/360 +30\"", shown);
                    // E switches TrueSens on, S moves to the DPI row and D steps the DPI from 800
                    // to 900.
                    Game.Keys(KeyCode.E, KeyCode.S, KeyCode.D);
                    Assert.True(Plugin.On.Value);
                    Assert.Equal(900, Plugin.Dpi.Value);
                    Assert.Matches("\"Mouse DPI +900\"", Driver.ScreenText());
                    // At 900 DPI the same formula gives 360 / (30 / 2.54 × 900) / 0.1 ≈ 0.339.
                    Assert.Equal(360f / (30f / 2.54f * 900f) / 0.1f, Settings.Instance.mouseSensitivity, 4);
                }
                finally
                {
                    // Closes the menu even if an assertion failed, then reopens it with the same Q
                    // and W presses, without the S steps, and closes it again.
                    BundleMenu.I.Close();
                    Game.Keys(KeyCode.F2, KeyCode.Q, KeyCode.Q, KeyCode.Q);
                    for (int i = 0; i < 12; i++) Game.Keys(KeyCode.W);
                    BundleMenu.I.Close();
                    Driver.Frames(2);
                }
            });
        }

        // Saved configs carry these settings as controls: loaded with Include controls only.
        [Fact]
        public void T1_SavedConfigsCarryTheSettingsAsControls()
        {
            With(() =>
            {
                Plugin.Dpi.Value = 1600;
                // The capture holds 1600 DPI.
                Profiles.Profile p = Profiles.Capture("truesens");
                Plugin.Dpi.Value = 800;
                // Applied without controls, the DPI stays at 800; applied with them, 1600 returns.
                Profiles.Apply(p, false);
                Assert.Equal(800, Plugin.Dpi.Value);
                Profiles.Apply(p, true);
                Assert.Equal(1600, Plugin.Dpi.Value);
            });
        }
    }
}
