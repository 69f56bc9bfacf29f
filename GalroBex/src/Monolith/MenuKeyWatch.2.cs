using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Monolith;

// Opens the menu on its key, and closes it on the key again unless it is
// busy.
sealed class MenuKeyWatch : MonoBehaviour
{
	void Update()
	{
		var m = BundleMenu.I;
		if (m is null) return;
		if (BundleMenu.EscHeld) BundleMenu.EscTick();
		if (BundleMenu.Opened)
		{
			m.Hold();
			// A busy menu ignores its key. GameTyping keeps the key from opening the menu while
			// the game takes text.
			if (BundleMenu.KeyDown(BundleMenu.Key.Value) && !m.Busy)
				m.Close();
		}
		else if (BundleMenu.KeyDown(BundleMenu.Key.Value) && !BundleMenu.GameTyping())
		{
			m.Open();
		}
	}
}
