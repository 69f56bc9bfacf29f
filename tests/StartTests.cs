/*
 * Starts the game and checks that each listed plug-in is loaded with a live instance and that all
 * but the mod menu have written a config file with typed settings; then checks that the start log
 * has the MONOLITH load line, no error entries and a finished chain-loader startup.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void H1_EveryPluginLoadsStartsAndWritesItsConfig()
        {
            Game.Start();
            string[] guids =
            {
                "kestrel.straftat.modmenu", "brarafen.straftat.monolith", "brarafen.straftat.galrobex",
                "brarafen.straftat.cameratweaks", "brarafen.straftat.combatsounds", "brarafen.straftat.ezcrosshair",
                "brarafen.straftat.matchstats", "brarafen.straftat.nogore", "brarafen.straftat.truesens",
                "brarafen.straftat.viewmodeltweaks",
            };
            foreach (string guid in guids)
            {
                Assert.True(Chainloader.PluginInfos.TryGetValue(guid, out var info), guid + " is not loaded");
                Assert.NotNull(info.Instance);
                if (guid != "kestrel.straftat.modmenu")
                    Assert.Contains("# Setting type:", Game.Config(guid));
            }
            string log = Game.StartLog;
            Assert.Contains("MONOLITH 2.9.5 loaded.", log);
            // Any logged error fails the start, even one from a plug-in not listed above.
            Assert.DoesNotContain("[Error", log);
            Assert.Contains("Chainloader startup complete", log);
        }
    }
}
