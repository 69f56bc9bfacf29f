using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CombatSounds;

/// <summary>
/// the firing sounds, and the shell casings that fly out of the gun
/// </summary>
/// <remarks>
/// the effect and player volume settings write their AudioSources every frame, which would undo the scaling. for the sources
/// we have scaled, their update is skipped and the scaled volume of their setting is applied instead
/// </remarks>
internal static class GunSounds
{
  /// <summary>
  /// the source and target AudioSources of the two volume settings
  /// </summary>
  private static AccessTools.FieldRef<SetEffectVolume, AudioSource> _effectFrom = null!;
  private static AccessTools.FieldRef<SetEffectVolume, AudioSource> _effectTo = null!;
  private static AccessTools.FieldRef<SetPlayerVolume, AudioSource> _playerFrom = null!;
  private static AccessTools.FieldRef<SetPlayerVolume, AudioSource> _playerTo = null!;

  /// <summary>
  /// every AudioSource we have given a new volume, and the volume it came to us with
  /// </summary>
  /// <remarks>
  /// keyed by the source itself so noting the same source twice never compounds the cut; destroyed sources are pruned
  /// </remarks>
  private static readonly Dictionary<AudioSource, float> Noted = [];
  /// <summary>
  /// the size at which destroyed sources are pruned; it grows with the table so a full table is not pruned on every new source
  /// </summary>
  private static int _pruneAt = 256;
  private static readonly List<AudioSource> Gone = [];

  private static bool _errorLogged = false;

  /// <summary>
  /// how much of their own volume the gun sounds keep
  /// </summary>
  private static float Scale => CombatSoundsPlugin.GunVolume.Value / 100f;

  internal static void Install(Harmony harmony)
  {
    _effectFrom = AccessTools.FieldRefAccess<SetEffectVolume, AudioSource>("source");
    _effectTo = AccessTools.FieldRefAccess<SetEffectVolume, AudioSource>("audio");
    _playerFrom = AccessTools.FieldRefAccess<SetPlayerVolume, AudioSource>("source");
    _playerTo = AccessTools.FieldRefAccess<SetPlayerVolume, AudioSource>("audio");

    HarmonyMethod note = new(typeof(GunSounds), nameof(GunMadePostfix));
    foreach (Type weapon in AccessTools.GetTypesFromAssembly(typeof(Weapon).Assembly))
    {
      if (!typeof(Weapon).IsAssignableFrom(weapon))
      {
        continue;
      }

      // DeclaredMethod finds only a method declared on that type itself, so each Weapon subclass
      // with its own Awake___UserLogic gets the postfix and one without is skipped
      if (AccessTools.DeclaredMethod(weapon, "Awake___UserLogic") is { } logic)
      {
        harmony.Patch(logic, postfix: note);
      }
    }

    harmony.Patch(
      AccessTools.Method(typeof(EjectedCaseScript), "Awake"),
      postfix: new HarmonyMethod(typeof(GunSounds), nameof(CasingMadePostfix)));

    harmony.Patch(
      AccessTools.Method(typeof(SetEffectVolume), "Update"),
      prefix: new HarmonyMethod(typeof(GunSounds), nameof(EffectVolumePrefix)));

    harmony.Patch(
      AccessTools.Method(typeof(SetPlayerVolume), "Update"),
      prefix: new HarmonyMethod(typeof(GunSounds), nameof(PlayerVolumePrefix)));

    /// <summary>
    /// a change re-applies the share to every source already noted
    /// </summary>
    CombatSoundsPlugin.GunVolume.SettingChanged += (_, _) => ApplyAll();
  }

  /// <summary>
  /// records a weapon's firing sound AudioSource when the weapon wakes
  /// </summary>
  private static void GunMadePostfix(Weapon __instance)
  {
    try
    {
      if (__instance != null)
      {
        Note(__instance.audio);
      }
    }
    catch (Exception e)
    {
      LogOnce(e);
    }
  }

  /// <summary>
  /// records a spent case's AudioSource when the case wakes
  /// </summary>
  private static void CasingMadePostfix(EjectedCaseScript __instance)
  {
    try
    {
      if (__instance != null)
      {
        Note(__instance.GetComponent<AudioSource>());
      }
    }
    catch (Exception e)
    {
      LogOnce(e);
    }
  }

  /// <summary>
  /// records an AudioSource and gives it its share
  /// </summary>
  private static void Note(AudioSource? source)
  {
    if (source == null || Noted.ContainsKey(source))
    {
      return;
    }

    /// <summary>
    /// destroyed sources stay in the table until pruned
    /// </summary>
    /// <remarks>
    /// pruning only once the table has grown keeps it small without checking every source on each new one
    /// </remarks>
    if (Noted.Count >= _pruneAt)
    {
      Prune();
      // the next prune comes at twice the live count and never below 256: 300 live sources left
      // after pruning move it to 600
      _pruneAt = Mathf.Max(256, Noted.Count * 2);
    }

    float own = source.volume;
    Noted[source] = own;
    // with GunVolume at 40 the scale is 0.4, so a source that came at 0.8 now plays at 0.32; the
    // 0.8 is kept above, so later changes start from it
    source.volume = own * Scale;
  }

  /// <summary>
  /// drops entries whose AudioSource has been destroyed
  /// </summary>
  internal static void Prune()
  {
    // Unity's == reports a destroyed source as null while it is still a key; entries are gathered
    // in Gone and removed afterwards, because changing the dictionary while its keys are
    // enumerated throws
    foreach (AudioSource source in Noted.Keys)
    {
      if (source == null)
      {
        Gone.Add(source);
      }
    }

    foreach (AudioSource source in Gone)
    {
      Noted.Remove(source);
    }

    Gone.Clear();
  }

  /// <summary>
  /// re-applies the share to every noted source, when the weapon setting changes
  /// </summary>
  private static void ApplyAll()
  {
    try
    {
      // pruned first, because setting the volume of a destroyed source that is still in the table
      // would throw
      Prune();
      float scale = Scale;
      foreach (KeyValuePair<AudioSource, float> noted in Noted)
      {
        // always from the recorded volume, never the current one, so moving the setting to 50 and
        // back to 100 restores the source exactly
        noted.Key.volume = noted.Value * scale;
      }
    }
    catch (Exception e)
    {
      LogOnce(e);
    }
  }

  /// <summary>
  /// the effect volume setting's update; skipped for a noted source, which gets the scaled volume instead
  /// </summary>
  private static bool EffectVolumePrefix(SetEffectVolume __instance)
  {
    return Follow(_effectTo(__instance), _effectFrom(__instance));
  }

  /// <summary>
  /// the same for the player volume setting
  /// </summary>
  private static bool PlayerVolumePrefix(SetPlayerVolume __instance)
  {
    return Follow(_playerTo(__instance), _playerFrom(__instance));
  }

  /// <summary>
  /// keeps a noted gun AudioSource at our own volume instead of its setting's, and refreshes the recorded base when
  /// the user moves the setting
  /// </summary>
  /// <returns>
  /// true if the source is not one of ours, so the game applies its setting to it as before
  /// </returns>
  private static bool Follow(AudioSource? to, AudioSource? from)
  {
    if (to == null || from == null || !Noted.ContainsKey(to))
    {
      return true;
    }

    // the base is read from the setting's source each frame, so the game's volume slider still
    // moves a noted source, scaled by our share
    Noted[to] = from.volume;
    float own = from.volume * Scale;
    if (to.volume != own)
    {
      to.volume = own;
    }

    // false skips the game's Update, which would otherwise write the unscaled volume over ours
    return false;
  }

  /// <summary>
  /// logs only the first error; these hooks run often
  /// </summary>
  private static void LogOnce(Exception e)
  {
    if (_errorLogged)
    {
      return;
    }

    _errorLogged = true;
    CombatSoundsPlugin.Log.LogError("Gun sound volume error (further errors are not logged): " + e);
  }
}
