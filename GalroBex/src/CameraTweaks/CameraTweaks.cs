using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CameraTweaks;

/// <summary>
/// the roll, the tilt and the falling shake
/// </summary>
/// <remarks>
/// the mouse and another player seeing you turn are left alone
/// </remarks>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("modauthor.straftat.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
  public const string Guid = "brarafen.straftat.cameratweaks";
  public const string Name = "CameraTweaks";
  public const string Version = "1.2.6";

  internal static ManualLogSource Log = null!;
  internal static ConfigEntry<bool> NoTilt = null!;
  internal static ConfigEntry<bool> NoFallShake = null!;
  internal static ConfigEntry<bool> NoJumpShake = null!;
  internal static ConfigEntry<bool> NoVaultShake = null!;
  internal static ConfigEntry<bool> BetterRecoil = null!;
  internal static ConfigEntry<int> SprintFov = null!;
  internal static ConfigEntry<int> SlideFov = null!;
  internal static ConfigEntry<int> SprintSlideFov = null!;

  private void Awake()
  {
    Log = Logger;

    /// <summary>
    /// on every level change the recoil state is dropped
    /// </summary>
    SceneManager.sceneLoaded += (_, _) => Recoil.Forget();

    NoTilt = Config.Bind("Camera", "NoTilt", true,
      "On: the camera stops rolling to the side when you strafe, slide, slide along a wall or move your mouse sideways.");
    NoFallShake = Config.Bind("Camera", "NoFallShake", true,
      "On: no camera shake or dip when you land.");
    NoJumpShake = Config.Bind("Camera", "NoJumpShake", true,
      "On: no camera shake when you jump out of a slide, wall jump or hit a ceiling.");
    NoVaultShake = Config.Bind("Camera", "NoVaultShake", false,
      "On: no camera shake when you vault over something.");

    /// <summary>
    /// an older config with only the sprint setting: the slide settings are derived from it
    /// </summary>
    bool oldNames = false;
    // read from the raw file before the FOV settings are bound below; a read failure leaves
    // oldNames false and the defaults stand
    try
    {
      if (File.Exists(Config.ConfigFilePath))
      {
        string onDisk = File.ReadAllText(Config.ConfigFilePath);
        oldNames = onDisk.Contains("SprintFovIncrease") && !onDisk.Contains("SlideFovIncrease");
      }
    }
    catch (Exception)
    {
    }

    AcceptableValueRange<int> fov = new(0, 30);
    SprintFov = Config.Bind("Camera", "SprintFovIncrease", 15,
      new ConfigDescription("How many degrees the FOV widens when you sprint. The game has 15. 0: none.", fov));
    SlideFov = Config.Bind("Camera", "SlideFovIncrease", 12,
      new ConfigDescription("How many degrees the FOV widens when you slide. The game has 12. 0: none.", fov));
    SprintSlideFov = Config.Bind("Camera", "SprintSlideFovIncrease", 15,
      new ConfigDescription("How many degrees the FOV widens when you slide out of a sprint. The game has 15. 0: none.", fov));

    if (oldNames)
    {
      // the game's own pair is 15 and 12, a ratio of 0.8: an old sprint value of 20 gives slide 16
      // and sprint slide 20
      SlideFov.Value = Mathf.RoundToInt(SprintFov.Value * 0.8f);
      SprintSlideFov.Value = SprintFov.Value;
    }

    /// <summary>
    /// a value changed while in game is applied to the players already spawned
    /// </summary>
    foreach (ConfigEntry<int> fovSetting in new[] { SprintFov, SlideFov, SprintSlideFov })
    {
      fovSetting.SettingChanged += (_, _) => SpeedFov.ApplyAll();
    }

    BetterRecoil = Config.Bind("Camera", "BetterRecoil", false,
      "On: the AR, AK and warden kick your aim instead of the camera. When you let go it comes back down by the kick you didn't pull down yourself, so taps and bursts come back to where you aimed and a pulled down spray doesn't swing below it.");

    Harmony main = new(Guid);

    Shakes.Patch(main);

    /// <summary>
    /// a patch that cannot be placed only costs the speed FOV, with a warning
    /// </summary>
    try
    {
      main.Patch(AccessTools.Method(typeof(FirstPersonController), "Start"),
        postfix: new HarmonyMethod(typeof(SpeedFov), nameof(SpeedFov.Started)));
    }
    catch (Exception e)
    {
      Log.LogWarning("The sprint and slide FOV could not be set (game update?): " + e.Message);
    }

    foreach (MethodInfo camera in new[] { "HandleCameraController" }
      .Select(m => AccessTools.Method(typeof(FirstPersonController), m)))
    {
      // a prefix, so the tilt amounts are set before the game's camera code reads them this frame
      main.Patch(camera, prefix: new HarmonyMethod(typeof(Roll), nameof(Roll.Prefix)));
    }

    /// <summary>
    /// the two camera kick animations; the prefix runs at the lowest priority, so it sees whether another prefix has already
    /// skipped the original
    /// </summary>
    foreach (string recoil in new[] { "CameraRevolverAnimation", "AltCameraRevolverAnimation" })
    {
      MethodInfo animation = AccessTools.Method(typeof(Weapon), recoil);
      if (animation != null)
      {
        main.Patch(animation, prefix: new HarmonyMethod(typeof(Recoil), nameof(Recoil.Prefix)) { priority = Priority.Last });
      }
    }

    // this object carries Update, which drives Recoil.Tick every frame; the flags hide it and keep
    // it out of scene saving
    gameObject.hideFlags = HideFlags.HideAndDontSave;
  }

  private void Update()
  {
    Recoil.Tick();
  }
}

/// <summary>
/// the sprint and slide FOV, set from config when a player starts
/// </summary>
internal static class SpeedFov
{
  private static AccessTools.FieldRef<FirstPersonController, float> Run = null!;
  private static AccessTools.FieldRef<FirstPersonController, float> Slide = null!;
  private static AccessTools.FieldRef<FirstPersonController, float> RunSlide = null!;
  private static bool failed = false;
  private static bool said = false;

  /// <summary>
  /// picks up whatever the setting is at the time, for a player already spawned instead of at the next start of a level
  /// </summary>
  internal static void ApplyAll()
  {
    // Run stays null until the first Started has resolved the fields; a change made before that is
    // picked up when a player starts
    if (Run == null || failed)
    {
      return;
    }

    foreach (FirstPersonController player in UnityEngine.Object.FindObjectsOfType<FirstPersonController>())
    {
      Set(player);
    }
  }

  private static void Set(FirstPersonController player)
  {
    // clamped again to the 0 to 30 of the config range, so the game never gets a value outside it
    Run(player) = Mathf.Clamp(Plugin.SprintFov.Value, 0, 30);
    Slide(player) = Mathf.Clamp(Plugin.SlideFov.Value, 0, 30);
    RunSlide(player) = Mathf.Clamp(Plugin.SprintSlideFov.Value, 0, 30);
  }

  /// <summary>
  /// a player's start
  /// </summary>
  internal static void Started(FirstPersonController __instance)
  {
    if (failed || __instance == null)
    {
      return;
    }

    try
    {
      if (Run == null)
      {
        Run = AccessTools.FieldRefAccess<FirstPersonController, float>("distToRunFov");
        Slide = AccessTools.FieldRefAccess<FirstPersonController, float>("distToSlideFov");
        RunSlide = AccessTools.FieldRefAccess<FirstPersonController, float>("distToRunSlideFov");
      }

      /// <summary>
      /// said once, so that a console says what the game had before the setting changed anything
      /// </summary>
      if (!said)
      {
        said = true;
        Plugin.Log.LogInfo(
          "The game's own FOV increase: sprint " + Run(__instance) + ", slide " + Slide(__instance) + ", sprint slide " + RunSlide(__instance));
      }

      Set(__instance);
    }
    catch (Exception e)
    {
      // after one failure no later start tries again and ApplyAll stops too, so the warning is
      // given once
      failed = true;
      Plugin.Log.LogWarning("The sprint and slide FOV could not be set (game update?): " + e.Message);
    }
  }
}

/// <summary>
/// the roll and the tilt, held at zero while NoTilt is on and at the game's own amounts while it is off
/// </summary>
internal static class Roll
{
  private static bool known = false;
  private static float tilt;
  private static float slideTilt;
  private static float mouse;
  private static readonly AccessTools.FieldRef<FirstPersonController, float> Tilt =
    AccessTools.FieldRefAccess<FirstPersonController, float>("tiltAmount");
  private static readonly AccessTools.FieldRef<FirstPersonController, float> SlideTilt =
    AccessTools.FieldRefAccess<FirstPersonController, float>("slideTiltAmount");
  private static readonly AccessTools.FieldRef<FirstPersonController, float> Mouse =
    AccessTools.FieldRefAccess<FirstPersonController, float>("rotationAmount");

  public static void Prefix(FirstPersonController __instance)
  {
    if (!__instance.IsOwner)
    {
      return;
    }

    // the game's amounts are read once, from the first owned controller and before anything is
    // zeroed; read later they would be 0, and turning NoTilt off would leave them at zero. every
    // later player gets these same amounts
    if (!known)
    {
      known = true;
      tilt = Tilt(__instance);
      slideTilt = SlideTilt(__instance);
      mouse = Mouse(__instance);
    }

    Tilt(__instance) = Plugin.NoTilt.Value ? 0f : tilt;
    SlideTilt(__instance) = Plugin.NoTilt.Value ? 0f : slideTilt;
    Mouse(__instance) = Plugin.NoTilt.Value ? 0f : mouse;

    if (Plugin.NoTilt.Value)
    {
      /// <summary>
      /// the lean of a slide along a wall
      /// </summary>
      __instance.wallSlideLean = 0f;
    }
  }
}

/// <summary>
/// the camera shakes of jumping, landing and vaulting, each behind its own setting
/// </summary>
internal static class Shakes
{
  private static readonly MethodInfo Punch =
    AccessTools.Method(typeof(ShortcutExtensions), nameof(ShortcutExtensions.DOPunchRotation), new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(int), typeof(float) });
  private static readonly MethodInfo LocalRotate =
    AccessTools.Method(typeof(ShortcutExtensions), nameof(ShortcutExtensions.DOLocalRotate), new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(RotateMode) });

  private static readonly Dictionary<string, string[]> Punches = new()
  {
    { "OnControllerColliderHit", new[] { nameof(JumpShake), nameof(JumpShake) } },
    { "Jump", new[] { nameof(JumpShake), nameof(JumpShake), nameof(JumpShake), nameof(JumpShake) } },
    { "ApplyFinalMovements", new[] { nameof(JumpShake), nameof(FallShake) } },
    { "CheckForVault", new[] { nameof(VaultShake) } },
  };

  public static void Patch(Harmony h)
  {
    HarmonyMethod shakes = new(typeof(Shakes), nameof(Transpiler));
    /// <summary>
    /// each of these methods shakes the camera through DOPunchRotation; ApplyFinalMovements also dips it through a local rotate
    /// </summary>
    foreach (string method in Punches.Keys)
    {
      MethodInfo target = AccessTools.Method(typeof(FirstPersonController), method);
      if (target == null)
      {
        Plugin.Log.LogWarning(method + " not found, its camera shake stays");
        continue;
      }

      h.Patch(target, transpiler: shakes);
    }
  }

  /// <remarks>
  /// the replacements read the settings when the camera is shaken rather than when the game is started, so changing one takes
  /// effect at once
  /// </remarks>
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
  {
    List<CodeInstruction> code = instructions.ToList();
    string method = __originalMethod.Name;
    // only methods listed in Punches are given this transpiler, so the lookup cannot miss
    string[] replaced = Punches[method];

    List<CodeInstruction> punches = code.Where(c => c.Calls(Punch)).ToList();
    if (punches.Count != replaced.Length)
    {
      /// <summary>
      /// an update changed some of the punches; better their default than a shake accidentally given to the wrong one
      /// </summary>
      Plugin.Log.LogWarning(method + ": " + punches.Count + " camera shakes where " + replaced.Length + " were expected, left as they are");
      return code;
    }

    // the i-th DOPunchRotation call in the method gets the i-th name in its Punches entry; the
    // replacement takes the same five arguments and returns a Tweener too, so the stack is
    // unchanged
    for (int i = 0; i < punches.Count; i++)
    {
      punches[i].opcode = OpCodes.Call;
      punches[i].operand = AccessTools.Method(typeof(Shakes), replaced[i]);
    }

    if (method == "ApplyFinalMovements")
    {
      List<CodeInstruction> dips = code.Where(c => c.Calls(LocalRotate)).ToList();
      // exactly one local rotate is expected; with none or several it is left alone rather than
      // guessed at
      if (dips.Count == 1)
      {
        /// <summary>
        /// a straight swap: the four arguments, including the rotate mode, are the same ones the dip passes
        /// </summary>
        dips[0].opcode = OpCodes.Call;
        dips[0].operand = AccessTools.Method(typeof(Shakes), nameof(HighFall));
      }
      else
      {
        Plugin.Log.LogWarning("ApplyFinalMovements: the high fall dip wasn't where it was expected, left as it is");
      }
    }

    return code;
  }

  /// <summary>
  /// the punch, if its setting lets it through
  /// </summary>
  /// <returns>
  /// null when the shake is off
  /// </returns>
  private static Tweener? Gate(bool on, Transform t, Vector3 punch, float duration, int vibrato, float elasticity)
  {
    return on ? t.DOPunchRotation(punch, duration, vibrato, elasticity) : null;
  }

  public static Tweener? JumpShake(Transform t, Vector3 punch, float duration, int vibrato, float elasticity)
  {
    return Gate(!Plugin.NoJumpShake.Value, t, punch, duration, vibrato, elasticity);
  }

  public static Tweener? FallShake(Transform t, Vector3 punch, float duration, int vibrato, float elasticity)
  {
    return Gate(!Plugin.NoFallShake.Value, t, punch, duration, vibrato, elasticity);
  }

  public static Tweener? VaultShake(Transform t, Vector3 punch, float duration, int vibrato, float elasticity)
  {
    return Gate(!Plugin.NoVaultShake.Value, t, punch, duration, vibrato, elasticity);
  }

  /// <summary>
  /// the high fall dip, unless the fall shake is off
  /// </summary>
  public static TweenerCore<Quaternion, Vector3, QuaternionOptions>? HighFall(Transform t, Vector3 end, float duration, RotateMode mode)
  {
    return Plugin.NoFallShake.Value ? null : t.DOLocalRotate(end, duration, mode);
  }
}

/// <summary>
/// gunshot recoil of the AR, AK and warden, which with BetterRecoil goes into the player's aim instead of the camera and
/// comes back down afterwards
/// </summary>
internal static class Recoil
{
  private static readonly AccessTools.FieldRef<Weapon, Vector3> Kick = AccessTools.FieldRefAccess<Weapon, Vector3>("recoil");
  private static readonly AccessTools.FieldRef<Weapon, float> LerpSpeed = AccessTools.FieldRefAccess<Weapon, float>("cameraLerpSpeed");
  private static float time = 0.1f;

  /// <summary>
  /// the player the kick is given to, and the weapon that fired last
  /// </summary>
  private static FirstPersonController? player = null;
  private static Weapon? weapon = null;

  /// <summary>
  /// the kick still to be given to the aim, and the kick still to come back down
  /// </summary>
  private static Vector2 left = Vector2.zero;
  private static Vector2 owed = Vector2.zero;

  /// <summary>
  /// the rotation from the end of the last frame, so the player's own movement against the kick can be told
  /// </summary>
  private static float lastPitch;
  private static float lastYaw;
  private static bool haveLast = false;

  internal static void Forget()
  {
    player = null;
    weapon = null;
    left = owed = Vector2.zero;
    haveLast = false;
  }

  public static bool Prefix(Weapon __instance, MethodBase __originalMethod, bool __runOriginal)
  {
    // __runOriginal false means another prefix has already skipped the animation, so this one
    // stays out; guns other than the three, and a weapon without akAnim, keep the game's kick
    if (!__runOriginal || !Plugin.BetterRecoil.Value || !__instance.akAnim || !Swings(__instance))
    {
      return true;
    }

    /// <summary>
    /// only the gun the local player is holding; any other keeps its kick on the camera exactly as the game gave it
    /// </summary>
    FirstPersonController? holder = __instance.playerController;
    if (holder == null || !holder.IsOwner)
    {
      return true;
    }

    /// <summary>
    /// the alternate animation kicks three times as hard
    /// </summary>
    Vector3 asked = Kick(__instance) * (__originalMethod.Name == "AltCameraRevolverAnimation" ? 3f : 1f);

    if (player != holder)
    {
      /// <summary>
      /// a different player, or the first one to fire since the level changed; nothing owed to a player that may no longer be there
      /// </summary>
      player = holder;
      left = owed = Vector2.zero;
      haveLast = false;
    }

    weapon = __instance;

    /// <summary>
    /// tweens still running on the weapon are stopped
    /// </summary>
    __instance.transform.DOKill(false);

    /// <summary>
    /// the return comes back at the gun's camera lerp speed
    /// </summary>
    if (__instance.camAnimScript != null)
    {
      __instance.camAnimScript.baseSpeed = LerpSpeed(__instance);
    }

    // x of the game's kick goes into pitch and y into yaw, both negated: a recoil of (2, 1, 0)
    // gives a kick of (-2, -1)
    Vector2 kick = new(-asked.x, -asked.y);
    // Tick hands left to the aim and brings owed back; both add up over shots, so a burst gives
    // and returns the sum
    left += kick;
    owed += kick;
    // at least 0.01 because Tick divides by it
    time = Mathf.Max(0.01f, __instance.duration);

    // false skips the game's camera kick; Tick gives the kick to the aim instead
    return false;
  }

  /// <summary>
  /// the AR, AK and warden, by the item's weapon name, or else by the game's prefab names
  /// </summary>
  private static bool Swings(Weapon w)
  {
    ItemBehaviour? b = w.behaviour != null ? w.behaviour : w.GetComponent<ItemBehaviour>();
    // with no behaviour or no weapon name the name is empty, and only the prefab names decide
    string name = b != null && b.weaponName != null ? b.weaponName.Trim().ToLowerInvariant() : "";
    if (name == "ar" || name == "ak" || name == "warden")
    {
      return true;
    }

    string prefab = w.gameObject.name;
    return prefab.StartsWith("AR15", StringComparison.Ordinal) || prefab.StartsWith("AK-K", StringComparison.Ordinal) || prefab.StartsWith("Warden", StringComparison.Ordinal);
  }

  /// <summary>
  /// needs to run somewhere whether or not a weapon was fired this frame; a kick still travelling has to keep going in a player who has stopped shooting
  /// </summary>
  public static void Tick()
  {
    // no player since the last Forget or level change, so nothing is given or returned
    if (player == null)
    {
      left = owed = Vector2.zero;
      haveLast = false;
      return;
    }

    /// <summary>
    /// the rotation as the game has left it
    /// </summary>
    float pitch = player.rotationX;
    float yaw = player.transform.eulerAngles.y;

    if (haveLast)
    {
      /// <summary>
      /// where the player has moved the aim against what is still owed, that much is no longer owed
      /// </summary>
      owed.x = Against(owed.x, pitch - lastPitch);
      // DeltaAngle wraps the yaw, so a move from 359 to 1 degree counts as 2, not -358
      owed.y = Against(owed.y, Mathf.DeltaAngle(lastYaw, yaw));
    }

    Vector2 counter = Vector2.zero;

    /// <summary>
    /// the kick is given to the aim a share each frame, by the gun's duration, leaving the rest for later frames
    /// </summary>
    if (left.sqrMagnitude > 1e-8f)
    {
      // the share does not depend on frame rate: after one duration, 1 - e^-3, about 95 percent,
      // of the kick has been given. at 60 fps with a duration of 0.1, each frame takes about 39
      // percent of what is left
      float share = 1f - Mathf.Exp(-Time.deltaTime * 3f / time);
      Vector2 of = left * share;
      left -= of;
      counter += of;
    }
    else
    {
      left = Vector2.zero;
    }

    /// <summary>
    /// and the return back down, unless the gun's camera script does not rotate back; at the script's base speed, or 3 without one
    /// </summary>
    CameraShakeConstrains? shakes = weapon != null ? weapon.camAnimScript : null;
    // with a script that does not rotate back, owed is held rather than dropped, and only the
    // player's pull against it reduces it
    if ((shakes == null || shakes.rotateBack) && owed.sqrMagnitude > 1e-8f)
    {
      float rate = shakes != null && shakes.baseSpeed > 0f ? shakes.baseSpeed : 3f;
      // the fraction is capped at 1, so a long frame returns what is owed and no more; at rate 3
      // and 60 fps each frame returns 5 percent
      Vector2 of = owed * Mathf.Min(1f, rate * Time.deltaTime);
      owed -= of;
      counter -= of;
    }
    else if (owed.sqrMagnitude <= 1e-8f)
    {
      owed = Vector2.zero;
    }

    if (counter.sqrMagnitude > 1e-12f)
    {
      player.rotationX = Mathf.Clamp(player.rotationX + counter.x, -90f, 90f);

      /// <summary>
      /// the sideways kick goes into the player's yaw
      /// </summary>
      if (Mathf.Abs(counter.y) > 1e-5f)
      {
        player.transform.rotation *= Quaternion.Euler(0f, counter.y, 0f);
      }
    }

    // read after our own rotation, so next frame's difference is only the player's movement and
    // not the kick given here
    lastPitch = player.rotationX;
    lastYaw = player.transform.eulerAngles.y;
    haveLast = true;
  }

  /// <summary>
  /// cuts an owed kick by this frame's movement where the rotation has moved the other way, down to zero at most
  /// </summary>
  private static float Against(float owed, float moved)
  {
    // owed -3 with a move of +1 leaves -2, and a move of +5 leaves 0, never a flip to the other
    // side; a move the same way as owed changes nothing
    if (owed < 0f && moved > 0f)
    {
      return Mathf.Min(0f, owed + moved);
    }

    if (owed > 0f && moved < 0f)
    {
      return Mathf.Max(0f, owed + moved);
    }

    return owed;
  }
}
