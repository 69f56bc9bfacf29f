using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ModMenu;
using ModMenu.Api;
using UnityEngine;
using StandIn;
using Xunit;

namespace Tests
{
    // The program's own Mod Menu, as the stand-in mod "example.othermod" (stubs/OtherMod) uses it.
    public class ModMenuTests
    {
        const string Other = "example.othermod";

        static ConfigFile OtherConfig => Chainloader.PluginInfos[Other].Instance.Config;
        static int Clicks => (int)Chainloader.PluginInfos[Other].Instance.GetType().GetField("Clicks").GetValue(null);

        // The bundle's window on the "Other mods" page of Other Mod: down the categories to "Other mods", E opens it;
        // down its list to this mod (the screen then is kept in List), E opens the mod's page. Then check runs and the
        // window is closed.
        static string List;
        static void OnItsPage(Action check)
        {
            Game.Start();
            Driver.LoadScene("MainMenu");
            Driver.MoveMouse(0f, 0f);   // off the window: the info box tells of the cursor's row
            Game.Keys(KeyCode.F2, KeyCode.Q, KeyCode.Q, KeyCode.Q);
            try
            {
                for (int i = 0; i < 20 && !Driver.ScreenText().Contains("\"Other mods\" #"); i++) Game.Keys(KeyCode.S);
                Game.Keys(KeyCode.E);
                var mods = Array.FindAll(Driver.ScreenText().Split('\n'), l => l.Contains("►"));
                for (int i = Array.FindIndex(mods, l => l.Contains("Other Mod ")); i > 0; i--) Game.Keys(KeyCode.S);
                List = Driver.ScreenText();
                Game.Keys(KeyCode.E);
                Assert.Contains("Other mods \\ Other Mod", Driver.ScreenText());
                check();
            }
            finally { Game.Keys(KeyCode.Q, KeyCode.Q, KeyCode.Escape); Driver.Frame(); }   // back to the categories, closed
        }

        [Fact]
        public void MM1_RegistrationIsKeyedByTheCallingPluginAndHidingIsKept()
        {
            // OtherMod registered its page, hid its "Runs" and gave its description from its own assembly: Owner.Of
            // found its plug-in.
            OnItsPage(() =>
            {
                Assert.True(Pages.Has(Other));
                Assert.Equal("Does other things.", ModMenuCustomisation.Descriptions[Other]);
                string screen = Driver.ScreenText();
                Assert.Contains("Greeting", screen);
                Assert.DoesNotContain("Runs", screen);
                Assert.Contains("Does other things.", List);   // in the info box beside the list of mods
            });
        }

        [Fact]
        public void MM1_ACallerThatIsNoPluginIsIgnored()
        {
            Game.Start();
            // This test assembly holds no plug-in, so its description goes nowhere and no builder is added.
            int before = ModMenuCustomisation.Builders.Count;
            ModMenuCustomisation.SetPluginDescription("not a mod");
            ModMenuCustomisation.RegisterContentBuilder(c => { });
            Assert.DoesNotContain("not a mod", ModMenuCustomisation.Descriptions.Values);
            Assert.Equal(before, ModMenuCustomisation.Builders.Count);
        }

        [Fact]
        public void MM2_APageIsReadBackAsRows()
        {
            Game.Start();
            List<Dictionary<string, object>> rows = Pages.Run(Other, 2);
            Assert.Equal(new object[] { "config", "config", "header", "text", "button", "value" },
                rows.ConvertAll(r => r["kind"]).ToArray());
            Assert.Equal(1, rows[1]["index"]);
            Assert.Equal("Extras", rows[2]["label"]);
            Assert.Equal("Click", ((Func<string>)rows[4]["button"])());
            Assert.True(((Func<bool>)rows[4]["active"])());

            int clicks = Clicks;
            ((Action)rows[4]["click"])();
            Assert.Equal(clicks + 1, Clicks);

            Dictionary<string, object> value = rows[5];
            Assert.Equal(typeof(float), value["type"]);
            Assert.Equal(0f, value["min"]);
            Assert.Equal(1f, value["max"]);
            var strength = (ConfigEntry<float>)OtherConfig[new ConfigDefinition("General", "Strength")];
            float was = strength.Value;
            try
            {
                ((Action<object>)value["set"])(0.8f);
                Assert.Equal(0.8f, strength.Value);
                Assert.Equal(0.8f, ((Func<object>)value["get"])());
            }
            finally { strength.Value = was; }

            // Hovering a row fills the page's info box from the row's hover text.
            ((Action)rows[4]["hover"])();
            Assert.Equal("Counts the clicks.", ((Func<string>)rows[4]["info"])());
        }

        [Fact]
        public void MM2_AFailingBuilderKeepsWhatItAdded()
        {
            Game.Start();
            ModMenuCustomisation.Builders["test.broken"] = c => { c.AppendText("before"); throw new Exception("broken"); };
            try
            {
                List<Dictionary<string, object>> rows = Pages.Run("test.broken", 0);
                Assert.Single(rows);
                Assert.Equal("before", rows[0]["label"]);
                Assert.Empty(Pages.Run("test.none", 3));
            }
            finally { ModMenuCustomisation.Builders.Remove("test.broken"); }
        }

        [Fact]
        public void M18_OtherModsPageShowsTheModsSettingsAndRunsItsButton()
        {
            OnItsPage(() =>
            {
                var enabled = (ConfigEntry<bool>)OtherConfig[new ConfigDefinition("General", "Enabled")];
                Assert.Contains("A page built by Other Mod.", Driver.ScreenText());
                Game.Keys(KeyCode.E);   // the first row, "Enabled", switched off
                Assert.False(enabled.Value);
                Game.Keys(KeyCode.E);
                Assert.True(enabled.Value);

                int clicks = Clicks;
                Game.Keys(KeyCode.S, KeyCode.S, KeyCode.S, KeyCode.S, KeyCode.E);
                Assert.Equal(clicks + 1, Clicks);
            });
        }
    }
}
