using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Monolith;

static class MenuHooks
{
	static bool _othersHeld;

	internal static void Install(Harmony h)
	{
		var self = typeof(MenuHooks);
		h.Patch(
			AccessTools.Method(typeof(PauseManager), "Update"),
			prefix: new HarmonyMethod(self, nameof(PausePrefix)));
		h.Patch(
			AccessTools.Method(typeof(PauseManager), "Menu"),
			prefix: new HarmonyMethod(self, nameof(EscapePrefix)));
		// The window tween gets the same hold
		var wt = AccessTools.Method(typeof(WindowPositionTween), "Update");
		if (wt != null) h.Patch(wt, prefix: new HarmonyMethod(self, nameof(EscapePrefix)));
		// The chat takes no keys while the menu is open.
		var chat = AccessTools.Method(typeof(MatchChat), "Update");
		if (chat != null) h.Patch(chat, prefix: new HarmonyMethod(self, nameof(ChatPrefix)));
	}

	static bool ChatPrefix() => !BundleMenu.IsOpen;     // only false while the menu is open

	// Other mods' prefixes on the chat's Update get the same hold, so they
	// are skipped while the menu is open. Done once.
	internal static void HoldOtherChatPrefixes()
	{
		// The flag is set before the work, so a failure is never retried.
		if (_othersHeld) return;
		_othersHeld = true;
		try
		{
			var m = AccessTools.Method(typeof(MatchChat), "Update");
			var info = m != null ? Harmony.GetPatchInfo(m) : null;
			if (info == null) return;
			var h = new Harmony("brarafen.straftat.monolith.chatwait");
			var self = new HarmonyMethod(typeof(MenuHooks), nameof(ChatPrefix));
			foreach (var p in info.Prefixes)
			{
				var pm = p.PatchMethod;
				// This class's own prefix is skipped, so ChatPrefix never patches itself.
				if (pm == null || pm.DeclaringType == typeof(MenuHooks)) continue;
				// Each prefix is patched on its own, so one that cannot be patched leaves the rest
				// held.
				try { h.Patch(pm, prefix: self); }
				catch { }
			}
		}
		catch { }
	}

	// While the menu is open the game stays paused and its pause menu does
	// not update.
	static bool PausePrefix(PauseManager __instance)
	{
		if (!BundleMenu.IsOpen) return true;
		// The game stays paused while the original Update is skipped.
		__instance.pause = true;
		return false;
	}

	// The game's pause menu and the window tween skip their Update while the
	// menu is open or an escape press is being swallowed.
	static bool EscapePrefix() => !BundleMenu.IsOpen && !BundleMenu.SwallowEscape;
}
