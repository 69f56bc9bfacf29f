// Stand-in for a plug-in that is not in the bundle, with settings and its own Mod Menu page ("Other mods" pages).
using BepInEx;
using BepInEx.Configuration;
using ModMenu.Api;

namespace OtherMod
{
    [BepInPlugin("example.othermod", "Other Mod", "1.0.0")]
    public class OtherModPlugin : BaseUnityPlugin
    {
        public static int Clicks;
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Strength;
        public static ConfigEntry<string> Greeting;
        public static ConfigEntry<int> Runs;

        void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true, "Turns the mod on.");
            Strength = Config.Bind("General", "Strength", 0.5f,
                new ConfigDescription("How strong it is.", new AcceptableValueRange<float>(0f, 1f)));
            Greeting = Config.Bind("Text", "Greeting", "hello", "Said on start.");
            Runs = Config.Bind("General", "Runs", 0, "How often the mod has started; kept by the mod, not for a menu.");
        }

        // From Start: Mod Menu finds the calling plug-in only once its instance is set.
        void Start()
        {
            ModMenuCustomisation.SetPluginDescription("Does other things.");
            ModMenuCustomisation.HideEntry(Runs);
            ModMenuCustomisation.RegisterContentBuilder(c =>
            {
                c.AppendHeader("Extras");
                c.AppendText("A page built by Other Mod.");
                c.AppendButton("Counter", "Click", () => Logger.LogInfo("Clicks: " + ++Clicks))
                    .SetHover("Counts the clicks.");
                c.AppendNumericSlider("Strength", () => Strength.Value, v => Strength.Value = v, 0f, 1f);
            });
        }
    }
}
