/*
 * Drives the MONOLITH settings window through the StandIn Driver the way a player would, then
 * checks the drawn screen text and the saved .cfg text. Each test starts the game, opens the
 * window with the pointer in the corner, and steers it with key sequences built by Key, Type, Page
 * and Find. Cursored finds the row under the cursor bar by matching drawn coordinates. The window,
 * pause state and config entries are shared static game state, so every test ends by calling Shut
 * and restoring the values it changed, leaving the next test on the first category of a closed
 * window.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Monolith;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    // MONOLITH's F2 window (M1-M6), used as a player does: keys in, the drawn screen and the .cfg files out.
    public class WindowTests
    {
        /// <summary>
        /// Plugin keys that Game.Entry and Game.Config use to pick which plugin's entries and .cfg
        /// text to read.
        /// </summary>
        private const string Mono = "brarafen.straftat.monolith", Cross = "brarafen.straftat.ezcrosshair";

        /// <summary>
        /// One frame runs after every press, so the window handles each press on a frame of its
        /// own; with times 0 nothing is pressed. For example, Key(S, 2) moves the cursor down two
        /// rows.
        /// </summary>
        private static void Key(KeyCode k, int times = 1)
        {
            for (int i = 0; i < times; i++) { Driver.Press(k); Driver.Frame(); }
        }

        /// <summary>
        /// The frame after typing lets the typed text be handled and drawn before Screen is read.
        /// </summary>
        private static void Type(string text) { Driver.Type(text); Driver.Frame(); }

        /// <summary>
        /// Rebuilt on every read, so a test that makes several checks against one drawn frame
        /// copies it to a local first, as M3 does.
        /// </summary>
        private static string Screen => Driver.ScreenText();

        // The pointer is put off the window, so keys act on the cursor row (R resets the row under the pointer).
        private static void Open()
        {
            Driver.MoveMouse(0f, 0f);
            // F2 toggles the window, so it is pressed only when the window is closed; pressing it
            // on an open window would close it.
            if (!BundleMenu.Opened) Key(KeyCode.F2);
            // The extra frame makes sure the window has been drawn before a test reads the screen,
            // even when it was already open.
            Driver.Frame();
        }

        // Closed, left as a fresh start finds it: the category list focused on its first category.
        private static void Shut()
        {
            // Closing first lets Open's F2 reopen the window from a known state.
            if (BundleMenu.Opened) BundleMenu.I.Close();
            Open();
            // Three Q presses back out of any page to the list, and twelve W presses are more than
            // the eleven categories M4 walks, so the cursor reaches the first category from any of
            // them.
            Key(KeyCode.Q, 3);
            Key(KeyCode.W, 12);
            // Closed again, so the next test's Open presses F2 on a closed window.
            BundleMenu.I.Close();
            Driver.Frames(2);
        }

        // A category from the list, its page focused with the cursor on its first row.
        private static void Page(int category)
        {
            // Same return to the first category as Shut, then S moves down by the category index
            // and E opens that page. Page(9) presses S nine times and opens the tenth category;
            // Page(0) presses S no times.
            Key(KeyCode.Q, 3);
            Key(KeyCode.W, 12);
            Key(KeyCode.S, category);
            Key(KeyCode.E);
            // PageUp puts the cursor on the page's first row.
            Key(KeyCode.PageUp);
        }

        // The search, with the cursor on the first row found.
        private static void Find(string query)
        {
            Key(KeyCode.Slash);
            Type(query);
        }

        // The label of the drawn row the cursor bar is on.
        private static string Cursored()
        {
            // The cursor bar is the last texture line with the bar colour. Its second comma field
            // is its y, and the result is the first label line whose second field equals it
            // exactly, spacing included. If no bar is drawn, Last throws.
            string[] lines = Screen.Split('\n');
            string bar = lines.Last(l => l.StartsWith("texture  (2") && l.EndsWith("#344532FF"));
            string y = bar.Split(',')[1];
            return lines.First(l => l.StartsWith("label    (2") && l.Split(',')[1] == y);
        }

        [Fact]
        public void M1_F2OpensTheWindowAndF2EscOrASceneChangeCloseIt()
        {
            Game.Start();
            Driver.LoadScene("MainMenu");
            PauseManager pm = PauseManager.Instance;
            // The cursor is locked and hidden beforehand, so the checks below show that opening
            // the window is what frees it.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            try
            {
                Open();
                Assert.Contains("\"MONOLITH\"", Screen);
                Assert.True(pm.pause);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                // Single throws unless exactly one canvas has this name, whether or not it is
                // active.
                Canvas shield = Resources.FindObjectsOfTypeAll<Canvas>().Single(c => c.name == "MonolithMenuBlock");
                Assert.True(shield.gameObject.activeSelf);
                Assert.False(UnityEngine.EventSystems.EventSystem.current.sendNavigationEvents);
                Key(KeyCode.F2);
                Assert.DoesNotContain("\"MONOLITH\"", Screen);
                Assert.False(pm.pause);
                Assert.False(shield.gameObject.activeSelf);
                Assert.True(UnityEngine.EventSystems.EventSystem.current.sendNavigationEvents);
                // Esc closes the window too, and the pause is lifted with it.
                Open();
                Key(KeyCode.Escape);
                Assert.False(BundleMenu.Opened);
                Assert.False(pm.pause);
                // Reloading the scene while the window is open must also close it.
                Open();
                Driver.LoadScene("MainMenu");
                Driver.Frame();
                Assert.False(BundleMenu.Opened);
                Assert.DoesNotContain("\"MONOLITH\"", Screen);
            }
            finally { Shut(); }
        }

        [Fact]
        public void M2_KeysMoveThroughCategoriesAndRowsAndSetTogglesAndSliders()
        {
            Game.Start();
            var size = (ConfigEntry<float>)Game.Entry(Cross, "Crosshair", "Scale");
            var scoped = (ConfigEntry<bool>)Game.Entry(Cross, "Crosshair", "Show While Scoped");
            try
            {
                Open();
                // Page(1) checks the second category. Q, W and E then return to the first category
                // with the cursor on its first row, Style.
                Page(1);
                Assert.Contains("\"Viewmodel\"", Screen);
                Key(KeyCode.Q);
                Key(KeyCode.W);
                Key(KeyCode.E);
                Assert.Contains("Style", Cursored());
                Key(KeyCode.S, 2);
                Assert.Contains("Size", Cursored());
                // D raises Scale by one step, here from 1 to 1.02, and the change shows both in
                // the drawn row and in the saved file.
                Key(KeyCode.D);
                Assert.EndsWith(" 1.02\" #FFFFFFFF", Cursored());
                Assert.Contains("Scale = 1.02", Game.Config(Cross));
                // With the pointer off the window, R resets the cursor row, not the row under the
                // pointer.
                Key(KeyCode.R);
                Assert.Equal(1f, size.Value);
                Key(KeyCode.S);
                // E on a toggle row flips it, drawing [x] and writing true.
                Key(KeyCode.E);
                Assert.Contains("[x]", Cursored());
                Assert.Contains("Show While Scoped = true", Game.Config(Cross));
                Assert.Contains("WS move  AD set  E open  Q back  R reset  / search  Esc close", Screen);
                // Both menu clips must have been played by the window's own AudioSource during the
                // presses above.
                var plays = BundleMenu.I.GetComponent<AudioSource>().Plays;
                Assert.Contains(plays, p => p.clip == PauseManager.Instance.pressMenuClip);
                Assert.Contains(plays, p => p.clip == PauseManager.Instance.genericMenuClip);
            }
            finally { Shut(); size.Value = 1f; scoped.Value = false; }
        }

        [Fact]
        public void M2_TypedHexSetsTheColourAndABadHexIsOnlyCleared()
        {
            Game.Start();
            var color = (ConfigEntry<Color>)Game.Entry(Cross, "Crosshair", "Color");
            try
            {
                // A half alpha is set first so the test can show that six typed digits keep the
                // alpha: 00ff00 is saved as 00FF0080, 0x80 being that alpha.
                color.Value = new Color(1f, 1f, 1f, 0.5f);
                Open();
                Page(0);
                Key(KeyCode.S);
                Key(KeyCode.E);
                Assert.Contains("0-9 hex value", Screen);
                Type("00ff00");
                Key(KeyCode.Return);
                Assert.DoesNotContain("hex value", Screen);
                Assert.Contains("■ 00FF00", Cursored());
                Assert.Contains("Color = 00FF0080", Game.Config(Cross));
                // Four digits are refused, so the prompt stays up and the file still holds
                // 00FF0080.
                Key(KeyCode.E);
                Type("1234");
                Key(KeyCode.Return);
                Assert.Contains("0-9 hex value", Screen);
                Assert.Contains("Color = 00FF0080", Game.Config(Cross));
                // Eight digits set the alpha as well: 11223344 is saved as typed.
                Type("11223344");
                Key(KeyCode.Return);
                Assert.Contains("Color = 11223344", Game.Config(Cross));
            }
            finally { Shut(); color.Value = Color.white; }
        }

        [Fact]
        public void M2_AnActionNeedingASecondPressIsOnlyArmedByTheFirst()
        {
            Game.Start();
            var size = (ConfigEntry<float>)Game.Entry(Cross, "Crosshair", "Scale");
            try
            {
                // A Scale other than 1 lets the check at the end show that Defaults was never
                // applied.
                size.Value = 1.5f;
                Open();
                Page(9);
                // PageDown moves to the last row of the tenth category. The first E only arms it,
                // and moving the cursor off and back disarms it.
                Key(KeyCode.PageDown);
                Key(KeyCode.E);
                Assert.Contains("Defaults: E again", Cursored());
                Key(KeyCode.W);
                Key(KeyCode.S);
                Assert.DoesNotContain("E again", Screen);
                Assert.Equal(1.5f, size.Value);
            }
            finally { Shut(); size.Value = 1f; }
        }

        [Fact]
        public void M2_TheMenuKeyIsCapturedBackspaceDoesNotClearItAndTextIsTyped()
        {
            Game.Start();
            try
            {
                Open();
                Find("Open this menu");
                Key(KeyCode.Return);
                Assert.Contains("Key press one  Esc cancel", Screen);
                // During capture, Backspace is not taken as a request to clear the key, so the
                // menu key is still F2.
                Key(KeyCode.Backspace);
                Assert.Equal(KeyCode.F2, BundleMenu.Key.Value);
                Key(KeyCode.Return);
                // The key pressed during capture becomes the menu key, and it is saved.
                Key(KeyCode.F3);
                Assert.Contains("Menu = F3", Game.Config(Mono));
                // In this state F3 leaves the window open. After Esc, F3 closes the window and
                // then opens it again.
                Key(KeyCode.F3);
                Assert.True(BundleMenu.Opened);
                Key(KeyCode.Escape);
                Key(KeyCode.F3);
                Assert.False(BundleMenu.Opened);
                Key(KeyCode.F3);
                Assert.True(BundleMenu.Opened);
                // A text row takes typed text, and the text is saved to another plugin's file.
                Find("Join message");
                Key(KeyCode.Return);
                Type("gl hf");
                Key(KeyCode.Return);
                Assert.Contains("Join Message = gl hf", Game.Config("brarafen.straftat.galrobex"));
            }
            finally { Shut(); BundleMenu.Key.Value = KeyCode.F2; Game.Entry("brarafen.straftat.galrobex", "Menus", "Join Message").BoxedValue = ""; }
        }

        [Fact]
        public void M3_SlashSearchesEveryRowAndListsSettingsNotInTheMenu()
        {
            Game.Start();
            try
            {
                Open();
                // One query lists matching rows from more than one category.
                Find("fov");
                string screen = Screen;
                Assert.Contains("search: fov_", screen);
                Assert.Contains("Sprint FOV increase", screen);
                Assert.Contains("Slide FOV increase", screen);
                // Typing adds to the query, so it becomes fovzzq, and no row matches that.
                Type("zzq");
                Assert.Contains("Nothing found.", Screen);
                Key(KeyCode.Escape);
                // Settings that have no row in the window are listed under their own heading.
                Find("window");
                Assert.Contains("\"Not in the menu\"", Screen);
                Assert.Contains("Menu Window", Screen);
                // Esc first leaves the search and does not close the window.
                Key(KeyCode.Escape);
                Assert.DoesNotContain("search:", Screen);
                Assert.True(BundleMenu.Opened);
            }
            finally { Shut(); }
        }

        [Fact]
        public void M4_EveryCategoryHasItsPageAndRowsGreyWhileWhatTheyNeedIsOff()
        {
            Game.Start();
            var style = (ConfigEntry<string>)Game.Entry(Cross, "Crosshair", "Crosshair");
            string was = style.Value;
            try
            {
                Open();
                // The index of each heading is the category passed to Page, from 0 to 10.
                string[] heads = { "Style", "Back / forward", "No tilt", "Match stats", "Hide my tracers", "Suit", "Hitsound",
                "Sensitivity in cm/360", "Reduce VFX+", "Save as new", "Language / Язык" };
                for (int i = 0; i < heads.Length; i++)
                {
                    Page(i);
                    Assert.Contains(heads[i], Screen);
                }
                Page(0);
                // E on Style opens a picker. Its pictures are counted as white-tinted texture
                // lines, and Esc then closes only the picker.
                Key(KeyCode.E);
                int pictures = Screen.Split('\n').Count(l => l.StartsWith("texture") && l.EndsWith("#FFFFFFFF"));
                Key(KeyCode.Escape);
                Assert.True(pictures >= 12, pictures + " pictures");
                // With Style set to Default, the next row greys out. Hovering over it shows the
                // reason.
                style.Value = "Default";
                Driver.Frame();
                Key(KeyCode.S);
                Assert.Contains("Hide hitmarkers", Cursored());
                Driver.MoveMouse(400f, 230f);
                Driver.Frame();
                Assert.Contains("Style is Default.", Screen);
            }
            finally { Driver.MoveMouse(0f, 0f); Shut(); style.Value = was; }
        }

        [Fact]
        public void M5_WhileOpenTheGamesPauseEscChatAndOtherModsChatStepsAreHeld()
        {
            Game.Start();
            Driver.LoadScene("MainMenu");
            PauseManager pm = PauseManager.Instance;
            var tween = UnityEngine.Object.FindObjectsOfType<WindowPositionTween>().Single();
            // A second Harmony patch on MatchChat.Update stands in for another mod's chat step.
            // OtherChat counts each time it runs.
            var other = new Harmony("tests.window.chatmod");
            other.Patch(AccessTools.Method(typeof(MatchChat), "Update"), prefix: new HarmonyMethod(typeof(WindowTests), nameof(OtherChat)));
            // The static flag is cleared so this test does not start with a value left by an
            // earlier test.
            AccessTools.Field(typeof(MenuHooks), "_othersHeld").SetValue(null, false);
            try
            {
                Open();
                // A pause turned off while the window is open is turned back on by the next frame.
                pm.pause = false;
                Driver.Frame();
                Assert.True(pm.pause);
                OtherChats = 0;
                // While the window is open, Return neither starts the game's chat nor lets the
                // other patch run.
                Key(KeyCode.Return);
                Assert.False(pm.chatting);
                Assert.Equal(0, OtherChats);
                // The game's window is set open before Esc. Afterwards it is still open and pause
                // is off, so Esc closed only MONOLITH's window.
                tween.open = true;
                Key(KeyCode.Escape);
                Assert.False(BundleMenu.Opened);
                Assert.True(tween.open);
                Assert.False(pm.pause);
                // Once the window is closed, chat starts again and the other patch runs.
                Key(KeyCode.Return);
                Assert.True(pm.chatting);
                Assert.True(OtherChats > 0);
            }
            finally { Shut(); other.UnpatchAll("tests.window.chatmod"); pm.chatting = false; tween.open = false; }
        }

        /// <summary>
        /// Counts runs of the other patch; it is set to 0 just before the held Return is pressed.
        /// </summary>
        private static int OtherChats;
        private static void OtherChat() => OtherChats++;

        [Fact]
        public void M6_TheLanguageRowSwitchesTheWindowToRussian()
        {
            Game.Start();
            try
            {
                Open();
                Find("Language");
                // RightArrow steps the language row on to Russian, which is saved at once.
                Key(KeyCode.RightArrow);
                Assert.Contains("Language = Russian", Game.Config(Mono));
                Key(KeyCode.Escape);
                // Esc leaves the search, and the last category is then opened to check the
                // translated category name, row label and value.
                Page(10);
                string screen = Screen;
                Assert.Contains("\"Общее\"", screen);
                Assert.Contains("Открыть это меню", screen);
                Assert.Contains("Русский ▼", screen);
            }
            finally { Shut(); Lang.Pick.Value = Lang.Language.English; }
        }
    }
}
