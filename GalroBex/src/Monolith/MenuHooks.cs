using System;
using HarmonyLib;

namespace Monolith {
  // While the window is open, Esc does none of the game's own things, and chat and the
  // pause menu do not open. Other mods' chat steps can be held the same way.
  internal static class MenuHooks {
    /// <summary>
    /// Set before the try, so a pass that fails is not tried again.
    /// </summary>
    static bool _othersHeld;

    internal static void Install(Harmony h) {
      var t = typeof(MenuHooks);
      h.Patch(AccessTools.Method(typeof(PauseManager), "Update"), prefix: new HarmonyMethod(t, nameof(PausePrefix)));
      h.Patch(AccessTools.Method(typeof(PauseManager), "Menu"), prefix: new HarmonyMethod(t, nameof(EscapePrefix)));
      var shade = AccessTools.Method(typeof(WindowPositionTween), "Update");
      // Only patched where the method exists; the two pause methods above are patched without that
      // check.
      if (shade != null) h.Patch(shade, prefix: new HarmonyMethod(t, nameof(EscapePrefix)));
      var chat = AccessTools.Method(typeof(MatchChat), "Update");
      if (chat != null) h.Patch(chat, prefix: new HarmonyMethod(t, nameof(ChatPrefix)));
    }

    // Chat is opened from MatchChat's own Update step. While the window is open, the step stops
    // here.
    private static bool ChatPrefix() { return !BundleMenu.Opened; }

    // Every other mod's prefix on chat's Update step is held by the same check. Done once;
    // prefixes added later are not followed. This class's own prefix is left out.
    internal static void HoldOtherChatPrefixes() {
      if (_othersHeld) return;
      _othersHeld = true;
      try {
        var original = AccessTools.Method(typeof(MatchChat), "Update");
        var info = original != null ? Harmony.GetPatchInfo(original) : null;
        if (info == null) return;
        // A Harmony id of its own, so these patches sit under a separate owner from the main
        // instance.
        var h = new Harmony("brarafen.straftat.monolith.chatwait");
        var guard = new HarmonyMethod(typeof(MenuHooks), nameof(ChatPrefix));
        // The guard goes on each other prefix method itself, so while the window is open that
        // prefix's body is skipped.
        foreach (var p in info.Prefixes)
          if (p.PatchMethod != null && p.PatchMethod.DeclaringType != typeof(MenuHooks))
            try { h.Patch(p.PatchMethod, prefix: guard); }
            catch (Exception e) { BundleMenu.Warn("holding another mod's chat keys", e); }
      } catch (Exception e) { BundleMenu.Warn("holding other mods' chat keys", e); }
    }

    // While the window is open, the game's own pause step is skipped and the pause is held on.
    private static bool PausePrefix(PauseManager __instance) {
      if (!BundleMenu.Opened) return true;
      // Kept on each frame so the game stays paused for as long as the window is open.
      __instance.pause = true;
      return false;
    }

    // While the window is open, or Esc is still held, the game's Esc handling and the window
    // shade are stopped.
    private static bool EscapePrefix() { return !BundleMenu.Opened && !BundleMenu.EscHeld; }
  }
}
