/*
 * Sets up the bundle when BepInEx loads it: binds the menu key and each feature's settings, adds
 * the menu components and installs Harmony patches, with each feature in its own try so a failure
 * is logged and the rest still load. When Mod Menu is loaded, its list building is patched: the
 * prefix hides the bundle's settings, and the postfix drops the bundle's own entry from Mod Menu's
 * static list, which it reaches through _mods. Start then hides the inert settings and starts
 * updates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ComputerysModdingUtilities;
using HarmonyLib;
using UnityEngine;

namespace Monolith;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("kestrel.straftat.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class BundlePlugin : BaseUnityPlugin
{
	public const string Guid = "brarafen.straftat.monolith";
	public const string Name = "MONOLITH";
	public const string Version = "1.1.9";

	// The mods the bundle holds.
	internal const string Contents =
		"CameraTweaks 1.2.0, CombatSounds 1.1.8, GalroBex 1.3.9, MatchStats 1.0.0, " +
		"NoGore 1.3.5, TrueSens 1.2.4, ViewmodelTweaks 2.0.6, ezCrosshair 1.2.5";
	internal const string ModMenuGuid = "kestrel.straftat.modmenu";

	internal static ManualLogSource Log;
	internal static BundlePlugin I;

	/// <summary>
	/// Mod Menu's static mods field, set in ModMenuPage and read by ModListPostfix, which is only
	/// patched in once both this field and Init were found.
	/// </summary>
	static System.Reflection.FieldInfo _mods;

	void Awake()
	{
		Log = Logger;
		I = this;
		Logger.LogInfo(Name + " " + Version + " loaded. Brarafen was here.");
		Logger.LogInfo("It holds: " + Contents);

		gameObject.hideFlags = HideFlags.HideAndDontSave;
		// MenuKeyWatch reads this key's value on every Update, and ModListPrefix keeps this entry
		// visible by comparing references.
		BundleMenu.Key = Config.Bind("Keys", "Menu", KeyCode.F2,
			"Opens the menu with the settings of every mod in the bundle.");
		Lang.Bind(Config);
		GameConfig.Bind(Config);
		try
		{
			gameObject.AddComponent<BundleMenu>();
			gameObject.AddComponent<MenuKeyWatch>();
			MenuHooks.Install(new Harmony(Guid));
		}
		catch (Exception e)
		{
			Logger.LogError("The menu could not be set up (settings can still be changed in the .cfg files): " + e);
		}
		try
		{
			Keys.Bind(Config);
			// Each feature's patches use a Harmony id of their own, made from the plugin Guid and
			// a suffix.
			Keys.Install(new Harmony(Guid + ".keys"));
		}
		catch (Exception e)
		{
			Logger.LogWarning("Extra keys are off: " + e.Message);
		}
		try
		{
			Players.Bind(Config);
			Players.Install(new Harmony(Guid + ".players"));
		}
		catch (Exception e)
		{
			Logger.LogWarning("Forced outfits and hats are off: " + e.Message);
		}
		try
		{
			FrameCap.Bind(Config);
		}
		catch (Exception e)
		{
			Logger.LogWarning("Frame cap is off: " + e.Message);
		}
		// Mod Menu is a soft dependency, so its page is set up only when its GUID is among the
		// loaded plugins.
		if (Chainloader.PluginInfos.ContainsKey(ModMenuGuid))
		{
			try
			{
				ModMenuPage();
			}
			catch (Exception e)
			{
				Logger.LogWarning("Mod Menu page failed: " + e.Message);
			}
		}
	}

	// Mod Menu's types are only touched from here, so this is a method of its
	// own that runs only when Mod Menu is loaded.
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	void ModMenuPage()
	{
		if (AccessTools.TypeByName("ModMenu.Pages") != null)
			return;
		var reg = AccessTools.TypeByName("ModMenu.ModMenuManager");
		var init = reg != null ? AccessTools.Method(reg, "Init") : null;
		_mods = reg != null ? AccessTools.Field(reg, "mods") : null;
		if (init == null || _mods == null)
		{
			Logger.LogInfo("Mod Menu lists the mods in the bundle one by one: its list could not be reached.");
			return;
		}
		// Around Mod Menu's list building: the bundle's settings are hidden
		// before it, and the bundle's own entry is taken out after it.
		new Harmony(Guid + ".modmenu").Patch(init,
			prefix: new HarmonyMethod(typeof(BundlePlugin), nameof(ModListPrefix)),
			postfix: new HarmonyMethod(typeof(BundlePlugin), nameof(ModListPostfix)));
	}

	// Hides every setting of the bundle's plugins from Mod Menu, except the
	// menu key and the language.
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	static void ModListPrefix()
	{
		try
		{
			var hide = new List<ConfigEntryBase>();
			var asm = typeof(BundlePlugin).Assembly;
			foreach (var kv in Chainloader.PluginInfos)
			{
				var plugin = kv.Value.Instance;
				// Only plugins whose type comes from this assembly count, and one with no instance
				// is skipped.
				if (plugin == null || plugin.GetType().Assembly != asm)
					continue;
				foreach (var pair in plugin.Config)
					if (!ReferenceEquals(pair.Value, BundleMenu.Key) && !ReferenceEquals(pair.Value, Lang.Pick))
						hide.Add(pair.Value);
			}
			ModMenu.Api.ModMenuCustomisation.HideEntries(hide);
		}
		catch (Exception e)
		{
			Log?.LogInfo("Mod Menu shows the bundle's settings: " + e.Message);
		}
	}

	// Removes the bundle's own plugin from the mods Mod Menu just listed.
	static void ModListPostfix()
	{
		try
		{
			// A field that isn't an array, or an empty list, is left as it is.
			if (!(_mods.GetValue(null) is Array arr) || arr.Length == 0) return;
			var elem = arr.GetType().GetElementType();
			var info = AccessTools.Field(elem, "info");
			var guidF = AccessTools.Field(info.FieldType, "guid");
			var asm = typeof(BundlePlugin).Assembly;
			var keep = new List<object>();
			foreach (var m in arr)
			{
				var guid = (string)guidF.GetValue(info.GetValue(m));
				// An entry is dropped only when its guid is the bundle's and the plugin loaded
				// under that guid comes from this assembly.
				if (guid == Guid && Chainloader.PluginInfos.TryGetValue(guid, out var p) &&
					p.Instance != null && p.Instance.GetType().Assembly == asm)
					continue;
				keep.Add(m);
			}
			if (keep.Count == arr.Length) return;
			// A new array of the same element type replaces the field. With 9 listed mods, one of
			// them the bundle, the other 8 are copied in their order.
			var res = Array.CreateInstance(elem, keep.Count);
			for (int i = 0; i < keep.Count; i++)
				res.SetValue(keep[i], i);
			_mods.SetValue(null, res);
		}
		catch (Exception e)
		{
			Log?.LogInfo("Mod Menu's list left as it was: " + e.Message);
		}
	}

	/// <summary>
	/// Null entries from Inert are skipped, and a failure in Updates.Start is only logged at info
	/// level.
	/// </summary>
	void Start()
	{
		// Settings that do nothing are kept out of the menu.
		foreach (var e in MenuLayout.Inert())
			if (e != null) BundleMenu.Hidden.Add(e);
		try { Updates.Start(this); }
		catch (Exception e) { Logger.LogInfo("Updates: " + e.Message); }
	}
}
