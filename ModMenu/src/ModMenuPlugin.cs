using BepInEx;

// The plugin itself. It only has to be loaded: other mods register with ModMenuCustomisation, and MONOLITH
// draws their pages through Pages.

namespace ModMenu
{
    [BepInPlugin("kestrel.straftat.modmenu", "Mod Menu", "2.0.0")]
    public class ModMenuPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Looked up by name (not read) by MONOLITH: its presence tells MONOLITH this is its own Mod Menu, which
        /// has no window of its own, so MONOLITH shows the other mods' pages itself.
        /// </summary>
        public bool Monolith = true;
    }
}
