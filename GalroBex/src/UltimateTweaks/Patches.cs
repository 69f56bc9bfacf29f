using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using DG.Tweening;
using GalroBex;
using FishNet.Component.Utility;
using FishNet.Object;
using HarmonyLib;
using HeathenEngineering.PhysKit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Debug = System.Diagnostics.Debug;
using Object = UnityEngine.Object;

namespace UltimateTweaks
{
internal static class Patches
{
    /// <summary>
    /// A held write of Behaviour.enabled: SetEnabled stores the behaviour and value here instead of
    /// writing them, and FlushEnabled applies them; pend is true only while a write is held.
    /// </summary>
    private static Behaviour pendB;
    private static bool pendV;
    private static bool pend;
    /// <summary>
    /// Unscaled time before which LobbyPre skips LobbyController.Update; steamCheckNext does the
    /// same for the Steam check.
    /// </summary>
    private static float lobbyNext;
    private static float steamCheckNext;
    /// <summary>
    /// Static float field of the sound plugin's registry that holds the time of its last scan;
    /// GunScanPre reads it.
    /// </summary>
    private static FieldInfo gsLast;
    /// <summary>
    /// Delegate to the registry's Scan. Harmony patches the method itself, so calls through this
    /// delegate still pass GunScanPre.
    /// </summary>
    private static Action gsScan;
    /// <summary>
    /// True while this class runs the scan itself, so GunScanPre lets that call through.
    /// </summary>
    private static bool gsOwn;
    /// <summary>
    /// The hit counters are filled by the transpilers while Apply patches, and are checked or
    /// logged right after each Patch call.
    /// </summary>
    internal static int decalHits;
    internal static int fadeHits;
    internal static int lineHits;
    private static Material lineMat;
    internal static int arcHits;
    /// <summary>
    /// One point list that ArcPathList hands to every patched path builder. It is cleared on each
    /// hand-out, so its contents last only until the next path is built.
    /// </summary>
    private static readonly List<ValueTuple<Vector3, Vector3, float>> arcPathBuf = new List<ValueTuple<Vector3, Vector3, float>>(512);
    internal static int nameHits;
    internal static int sceneHits;
    internal static int textHits;
    /// <summary>
    /// Maps an instance id to a name and is filled by CachedName; it is emptied on scene unload and
    /// whenever it passes 4096 entries.
    /// </summary>
    internal static readonly Dictionary<int, string> itemNames = new Dictionary<int, string>();
    /// <summary>
    /// Handle of the scene whose name is in snName; int.MinValue means nothing is remembered, and
    /// the scene events set it back to that value.
    /// </summary>
    internal static int snHandle = int.MinValue;
    private static string snName;
    /// <summary>
    /// Texts of the whole numbers 0 to 4096, one slot each (4097 slots), made on first use and then
    /// kept; wholeF holds the float forms.
    /// </summary>
    private static readonly string[] wholeI = new string[4097];
    private static readonly string[] wholeF = new string[4097];
    /// <summary>
    /// Strings whose exact instance recurs: texts made here plus joins kept by Keep. Membership is
    /// by reference, so an equal string from elsewhere is not a member.
    /// </summary>
    private static readonly HashSet<string> kept = new HashSet<string>(new RefCmp());
    /// <summary>
    /// Join cache keyed by the reference identity of its two or three parts.
    /// </summary>
    private static readonly Dictionary<K3, string> joined = new Dictionary<K3, string>(new K3Cmp());
    /// <summary>
    /// A 64-slot cache for numbers outside 0 to 4096: bigKey holds the number and bigText its text,
    /// in slot value mod 64.
    /// </summary>
    private static readonly long[] bigKey = new long[64];
    private static readonly string[] bigText = new string[64];
    private static AccessTools.FieldRef<LobbyController, Transform> lobbyTab;
    /// <summary>
    /// Field accessors into ClientInstance; LeaveFin uses them for the voice record action and the
    /// leave sound.
    /// </summary>
    private static readonly AccessTools.FieldRef<ClientInstance, InputAction> ciRecord = AccessTools.FieldRefAccess<ClientInstance, InputAction>("record");
    private static readonly AccessTools.FieldRef<ClientInstance, AudioClip> ciLeaveSfx = AccessTools.FieldRefAccess<ClientInstance, AudioClip>("leaveSfx");
    private static AccessTools.FieldRef<LobbyController, Dictionary<int, PlayerListItems>> rowsById;
    /// <summary>
    /// Reused buffer of row ids that StaleRowsPre removes after its scan, because the dictionary
    /// cannot change while it is being enumerated.
    /// </summary>
    private static readonly List<int> staleRows = new List<int>();
    private static float mycNext;
    private const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// The spawn viewer plugin instance and the bool fields that SvRefreshPre writes; svUnlock is
    /// set only for the field layout that has a lock field.
    /// </summary>
    private static object svPlugin;
    private static FieldInfo svFlag;
    private static FieldInfo svUnlock;
    private static readonly List<Transform> layerBuf = new List<Transform>(64);
    /// <summary>
    /// The spawn viewer instance for the layout switch, an accessor to its panel-visible flag, and
    /// whether SvGuiPost currently has its GUI layout turned off.
    /// </summary>
    private static object svGui;
    private static AccessTools.FieldRef<object, bool> svVisible;
    private static bool svLayoutOff;
    /// <summary>
    /// Behaviours touched by the last GuiLayoutRefresh. guiAllKept stays true only if there were
    /// some and all of them live in scenes with build index -1.
    /// </summary>
    private static readonly List<MonoBehaviour> guiKept = new List<MonoBehaviour>();
    private static bool guiAllKept;
    /// <summary>
    /// Keyed by TrickShotLine instance id: the weapon found above the line (a null result is stored
    /// too) and the next unscaled time its arc may be worked out.
    /// </summary>
    private static readonly Dictionary<int, Weapon> arcWeapon = new Dictionary<int, Weapon>();
    private static readonly Dictionary<int, float> arcNext = new Dictionary<int, float>();
    /// <summary>
    /// Shortest time between arc updates for other players' weapons; Apply replaces it with one
    /// over the screen refresh rate, with a floor of 120.
    /// </summary>
    private static float arcStep = 1f / 240f;
    /// <summary>
    /// FOV tweens started on each camera, keyed by camera instance id, each with the time it should
    /// end.
    /// </summary>
    private static readonly Dictionary<int, List<FovT>> fovTweens = new Dictionary<int, List<FovT>>();
    /// <summary>
    /// Stamped into Tween.intId of every tween that FovTweenPost records; a tween whose intId no
    /// longer holds this value is dropped from the list.
    /// </summary>
    private const int FovMark = 1179604529;
    private static bool gsDoneThisTake;
    /// <summary>
    /// Point buffer for TrickLinePre, grown to the next power of two when a prediction has more
    /// points.
    /// </summary>
    private static Vector3[] tsPts = new Vector3[256];
    private static AccessTools.FieldRef<TrickShotLine, TrickShot> tsShot;
    private static AccessTools.FieldRef<TrickShotLine, LineRenderer> tsLine;
    /// <summary>
    /// Returned by KillCamTags in place of a tag search.
    /// </summary>
    private static readonly GameObject[] noObjects = new GameObject[0];
    internal static int kcHits;
    /// <summary>
    /// Single-entry memos for the kill camera: the last parts and result of each join and of the
    /// format call. kcFv starts as NaN, which equals no float.
    /// </summary>
    private static string kc3a;
    private static string kc3b;
    private static string kc3c;
    private static string kc3r;
    private static string kc2a;
    private static string kc2b;
    private static string kc2r;
    private static string kcFf;
    private static string kcFr;
    private static float kcFv = float.NaN;
    internal static int kcPicks;
    private static Action voiceStart;
    private static Action voiceStop;
    /// <summary>
    /// Pending Steam voice start and stop calls. The one thread in voiceThread, made on first use,
    /// runs them in order.
    /// </summary>
    private static readonly Queue<Action> voiceQ = new Queue<Action>();
    private static Thread voiceThread;
    /// <summary>
    /// PreCompile compiles ahead only the types from these assemblies.
    /// </summary>
    private static readonly string[] PreAssemblies = new string[] { "Assembly-CSharp", "Assembly-CSharp-firstpass", "FishNet.Runtime", "Heathen.Steamworks", "Heathen.Core", "DOTween", "ch.sycoforge.Decal", "LambdaTheDev.NetworkAudioSync", "LambdaTheDev.NetworkAudioSync.FishNet", "Heathen.PhysKit", "GameKit.Dependencies", "GameKit.Utilities" };
    private static bool preStarted;
    /// <summary>
    /// Types whose static constructors PreInitOnMainThread runs on its own thread; each one that
    /// runs is added to preInited, so PreCompile counts it as done.
    /// </summary>
    private static readonly string[] MainThreadInit = new string[] { "ch.sycoforge.Decal.MeshUtil", "ch.sycoforge.Decal.EasyDecalManager" };
    private static readonly HashSet<Type> preInited = new HashSet<Type>();
    /// <summary>
    /// PreInitOnMainThread sets this when it ends, whatever happened; it is volatile because the
    /// compile thread polls it.
    /// </summary>
    private static volatile bool preInitReady;

    /// <summary>
    /// Registers the patches that can go in at start. Some checks throw after patching to report
    /// counts that don't match; the patch then stays in place, but the confirming note is not
    /// written.
    /// </summary>
    public static void Apply(Harmony h)
    {
        Type self = typeof(Patches);
        // Looks up a static method of this class by name for use as a prefix, postfix, finalizer
        // or transpiler.
        Func<string, HarmonyMethod> M = (string n) => new HarmonyMethod(self.GetMethod(n, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
        // The same transpiler goes into both Update methods, so their enabled writes go through
        // SetEnabled.
        Try("CrosshairFix (Crosshair)", () => h.Patch(AccessTools.Method(typeof(Crosshair), "Update"), transpiler: M("EnabledTr")));
        Try("CrosshairFix (PauseManager)", () => h.Patch(AccessTools.Method(typeof(PauseManager), "Update"), transpiler: M("EnabledTr")));
        Try("LobbyListThrottle", () => h.Patch(AccessTools.Method(typeof(LobbyController), "Update"), prefix: M("LobbyPre")));
        Try("SteamRunningCheckThrottle", () =>
        {
            // Passing true makes a missing Steam assembly throw, so Try logs it instead of
            // patching a null method.
            Type t = Type.GetType("HeathenEngineering.SteamworksIntegration.API.Api, Heathen.Steamworks", true);
            h.Patch(AccessTools.Method(t, "LateUpdate"), prefix: M("SteamCheckPre"));
        });
        Try("TrickShotLineNoGarbage", () =>
        {
            tsShot = AccessTools.FieldRefAccess<TrickShotLine, TrickShot>("trickShot");
            tsLine = AccessTools.FieldRefAccess<TrickShotLine, LineRenderer>("lineRenderer");
            h.Patch(AccessTools.Method(typeof(TrickShotLine), "LateUpdate"), prefix: M("TrickLinePre"));
        });
        Try("GunSoundsNoScanInPlay", () =>
        {
            Type reg = null;
            // The sound plugin is found by type name across the loaded assemblies; if no assembly
            // has it, this tweak ends quietly.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                reg = a.GetType("GunSounds.Registry", false);
                if (reg != null) break;
            }
            if (reg == null) return;   // GunSounds not installed
            MethodInfo scan           = AccessTools.Method(reg, "Scan", Type.EmptyTypes);
            gsLast = AccessTools.Field(reg, "lastScan");
            // Scan must take no arguments, and lastScan must be a float because GunScanPre reads
            // it as one.
            if (scan == null || gsLast == null || gsLast.FieldType != typeof(float))
                throw new Exception("GunSounds is not the version this was written for (2.2.0)");
            gsScan = (Action)Delegate.CreateDelegate(typeof(Action), scan);
            h.Patch(scan, prefix: M("GunScanPre"));
            // Adds a scan at round start; GunScanAtCountdown skips it if the countdown coroutine
            // already ran one.
            PauseManager.OnRoundStarted += GunScanAtCountdown;
            GalroBexPlugin.Note("GunSoundsNoScanInPlay: GunSounds found, its weapon search is kept out of play time");
        });
        Try("DecalSmallBuffers", () =>
        {
            Type dm = AccessTools.TypeByName("ch.sycoforge.Decal.Projectors.Geometry.DynamicMesh");
            if (dm == null) throw new Exception("the decal library was not found");
            decalHits = 0;
            // Only instance constructors are patched. Each patch runs DecalCapTr, which counts the
            // 4048 constants it swaps, so a count of zero means none was found.
            foreach (ConstructorInfo ci in AccessTools.GetDeclaredConstructors(dm))
                if (!ci.IsStatic) h.Patch(ci, transpiler: M("DecalCapTr"));
            if (decalHits == 0) throw new Exception("no list of 4048 found in the decal library (changed?)");
            GalroBexPlugin.Note("DecalSmallBuffers: " + decalHits + " lists in the decal library start small");
        });
        Try("ItemNameNoGarbage", () =>
        {
            nameHits = 0;
            h.Patch(AccessTools.Method(typeof(ItemBehaviour), "Update"), transpiler: M("ItemNameTr"));
            // Exactly one name read is expected; any other count throws, after the patch is
            // already in.
            if (nameHits != 1) throw new Exception(nameHits + " name reads found in ItemBehaviour.Update, expected 1");
        });
        sceneHits = 0; textHits = 0;
        // Each pair is patched in its own Try, so one renamed method leaves the others patched;
        // sceneHits sums the swaps across all of them.
        foreach (KeyValuePair<Type, string> p in new[] {
                new KeyValuePair<Type, string>(typeof(PauseManager), "Update"),
                new KeyValuePair<Type, string>(typeof(SetMenuMusicVolume), "UpdateMusic"),
                new KeyValuePair<Type, string>(typeof(Settings), "Update"),
                new KeyValuePair<Type, string>(typeof(Crosshair), "Update"),
                new KeyValuePair<Type, string>(typeof(SceneLoader), "Update"),
                new KeyValuePair<Type, string>(typeof(TabScreen), "Update") })
        {
            // Copied so that each lambda captures its own pair.
            KeyValuePair<Type, string> pp = p;
            Try("SceneNameNoGarbage (" + pp.Key.Name + ")", () => h.Patch(AccessTools.Method(pp.Key, pp.Value), transpiler: M("SceneNameTr")));
        }
        GalroBexPlugin.Note("SceneNameNoGarbage: " + sceneHits + " reads of the map name are remembered (14 expected)");
        // The remembered name is thrown away when the scene changes, whether
        // or not the game finds the active scene newly loaded.
        SceneManager.sceneLoaded += (Scene sc, LoadSceneMode m) => snHandle = int.MinValue;
        SceneManager.sceneUnloaded += (Scene sc) => { snHandle = int.MinValue; itemNames.Clear(); };
        SceneManager.activeSceneChanged += (Scene x, Scene y) => snHandle = int.MinValue;
        // HudTextTr swaps the number-to-text calls and string joins in these four HUD methods for
        // the cached versions.
        foreach (KeyValuePair<Type, string> p in new[] {
                new KeyValuePair<Type, string>(typeof(PlayerHealth), "Update"),
                new KeyValuePair<Type, string>(typeof(ProgressManager), "HandleUIUpdate"),
                new KeyValuePair<Type, string>(typeof(Weapon), "WeaponUpdate"),
                new KeyValuePair<Type, string>(typeof(PauseManager), "ChangeAmmoText") })
        {
            KeyValuePair<Type, string> pp = p;
            Try("HudNumbersNoGarbage (" + pp.Key.Name + ")", () => h.Patch(AccessTools.Method(pp.Key, pp.Value), transpiler: M("HudTextTr")));
        }
        GalroBexPlugin.Note("HudNumbersNoGarbage: " + textHits + " places where a number is turned into text use a remembered text (14 expected)");
        Try("LobbyRowsNotInPlay", () =>
        {
            // Accessor to the tab screen transform; LobbyRowPre checks it and lets row creation
            // run while the tab screen is open.
            lobbyTab = AccessTools.FieldRefAccess<LobbyController, Transform>("tabScreen");
            h.Patch(AccessTools.Method(typeof(LobbyController), "CreateNewObjects"), prefix: M("LobbyRowPre"));
        });
        Try("LobbyLeaveFix", () =>
        {
            // A finalizer runs even when OnDisable throws, and it can swallow the exception;
            // LeaveFin does so only after its own cleanup.
            h.Patch(AccessTools.Method(typeof(ClientInstance), "OnDisable"), finalizer: M("LeaveFin"));
        });
        Try("LobbyStaleIds", () =>
        {
            // Runs before the game's RPC handler that adds a new player, to clear a destroyed
            // entry under the same id.
            h.Patch(AccessTools.Method(typeof(ClientInstance), "RpcLogic___AddNewPlayer_2166193949"), prefix: M("AddNewPre"));
        });
        Try("LobbyStaleRows", () =>
        {
            // Accessor to the lobby's id-to-row map, which StaleRowsPre cleans.
            rowsById = AccessTools.FieldRefAccess<LobbyController, Dictionary<int, PlayerListItems>>("PlayerIdToListItem");
            h.Patch(AccessTools.Method(typeof(LobbyController), "UpdatePlayerList"), prefix: M("StaleRowsPre"));
        });
        Try("FovTweensNoPileUp", () =>
        {
            // Only the three-argument overload (camera, end value, duration) is watched;
            // FovTweenPost binds those arguments by name.
            MethodInfo m = AccessTools.Method(typeof(ShortcutExtensions), "DOFieldOfView", new[] { typeof(Camera), typeof(float), typeof(float) });
            if (m == null) throw new Exception("DOFieldOfView not found");
            h.Patch(m, postfix: M("FovTweenPost"));
        });
        {
            // For example, 60 Hz is raised to 120 updates a second (a step of 1/120 s), while 144
            // Hz gives 1/144 s.
            int rate = Screen.currentResolution.refreshRate;
            if (rate < 120) rate = 120;
            arcStep = 1f / rate;
            GalroBexPlugin.Note("OtherArcsAtScreenRate: other players' launcher arcs are worked out " + rate + " times a second");
            // These caches are keyed by instance ids, so they are emptied with each unloaded
            // scene.
            SceneManager.sceneUnloaded += (Scene sc) => { arcWeapon.Clear(); arcNext.Clear(); fovTweens.Clear(); };
            // The three KillCam transpilers are separate patches on one method, so a failure in
            // one leaves the other two in place.
            Try("KillCamLean", () => h.Patch(AccessTools.Method(typeof(KillCam), "Update"), transpiler: M("KillCamTr")));
            Try("KillCamNoGarbage", () =>
            {
                kcHits = 0;
                h.Patch(AccessTools.Method(typeof(KillCam), "Update"), transpiler: M("KillCamTextTr"));
                // A partial count only warns here, because each place found is rewritten on its
                // own.
                if (kcHits != 10) TweaksPlugin.L.LogWarning("KillCamNoGarbage: " + kcHits + " of 10 places found in KillCam.Update (game update?); the ones found are handled");
                else GalroBexPlugin.Note("KillCamNoGarbage: 10 places in the kill camera no longer make garbage every frame");
            });
            Try("KillCamNoOneAlive", () =>
            {
                kcPicks = 0;
                h.Patch(AccessTools.Method(typeof(KillCam), "Update"), transpiler: M("KillCamPickTr"));
                if (kcPicks != 3) TweaksPlugin.L.LogWarning("KillCamNoOneAlive: " + kcPicks + " of 3 places found in KillCam.Update (game update?); the ones found are handled");
            });
            Try("FadedLinesEndEarly", () =>
            {
                fadeHits = 0;
                // Only these two scripts get the shorter line lifetime; the material swap below
                // also covers Claymore.
                foreach (Type t in new[] { typeof(ShrapnelBallistic), typeof(PhysicsGrenade) })
                {
                    MethodInfo m = AccessTools.Method(t, "RenderObject", new[] { typeof(Vector3), typeof(float) });
                    if (m == null) throw new Exception(t.Name + ".RenderObject not found");
                    h.Patch(m, transpiler: M("LineLifeTr"));
                }
                if (fadeHits != 2) TweaksPlugin.L.LogWarning("FadedLinesEndEarly: " + fadeHits + " of 2 places found (game update?); the others keep the game's 2.5 seconds");
                else GalroBexPlugin.Note("FadedLinesEndEarly: the fragment lines of 2 explosion scripts are removed when they have faded out");
            });
            Try("ExplosionLinesOneMaterial", () =>
            {
                lineHits = 0;
                foreach (Type t in new[] { typeof(ShrapnelBallistic), typeof(PhysicsGrenade), typeof(Claymore) })
                {
                    MethodInfo m = AccessTools.Method(t, "RenderObject", new[] { typeof(Vector3), typeof(float) });
                    if (m == null) throw new Exception(t.Name + ".RenderObject not found");
                    h.Patch(m, transpiler: M("LineMatTr"));
                }
                if (lineHits != 3) throw new Exception(lineHits + " of 3 material creations found");
                // The material is made now, outside play, so the first explosion does not have to
                // create it.
                LineMat();
                GalroBexPlugin.Note("ExplosionLinesOneMaterial: the fragment lines of 3 explosion scripts share one material");
            });
            Try("ArcPathNoGarbage", () =>
            {
                Type bl = AccessTools.TypeByName("HeathenEngineering.PhysKit.API.Ballistics");
                if (bl == null) throw new Exception("Ballistics not found");
                arcHits = 0;
                int found = 0;
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(bl))
                {
                    if (m.Name != "SphereCast") continue;
                    // Only SphereCast overloads with a by-ref point list parameter count as the
                    // path builders whose lists are replaced.
                    bool p = false;
                    foreach (ParameterInfo pi in m.GetParameters())
                        if (pi.ParameterType == typeof(List<ValueTuple<UnityEngine.Vector3, UnityEngine.Vector3, float>>).MakeByRefType()) p = true;
                    if (!p) continue;
                    h.Patch(m, transpiler: M("ArcPathTr"));
                    found++;
                }
                // Each patched method must hold at least one list creation, and at least one such
                // method must exist.
                if (arcHits != found || found == 0) throw new Exception(arcHits + " list creations found in " + found + " path methods (library changed?)");
                GalroBexPlugin.Note("ArcPathNoGarbage: " + arcHits + " path builders of the arc library use one reused point list");
            });
        }
        Try("GunSoundsNoScanInPlay (countdown)", () =>
        {
            // CountdownPost starts the countdown scan coroutine after the game begins waiting for
            // round start.
            h.Patch(AccessTools.Method(typeof(PlayerManager), "WaitForRoundStartCoroutineStart"), postfix: M("CountdownPost"));
        });
        Try("WeaponLayerNoGarbage", () =>
        {
            MethodInfo m = AccessTools.Method(typeof(Weapon), "SetLayerAllChildren", new[] { typeof(Transform), typeof(int) });
            if (m == null) throw new Exception("Weapon.SetLayerAllChildren not found");
            h.Patch(m, prefix: M("WeaponLayerPre"));
        });
        Try("OnGuiNoLayout", () =>
        {
            h.Patch(AccessTools.Method(typeof(FirstPersonController), "Awake"), postfix: M("FpcGuiPost"));
            // New player controllers are handled by their Awake postfix, so after a scene load
            // only the FPS and ping scripts are refreshed, and only when GuiKept says the last
            // refresh no longer covers them.
            SceneManager.sceneLoaded += (Scene sc, LoadSceneMode mode) => { if (TweaksPlugin.GuiNoLayout && !GuiKept()) GuiLayoutRefresh(false); };
            GalroBexPlugin.Note("OnGuiNoLayout: no GUI layout pass for the player script, the ping script and the FPS counter");
        });
        Try("WeaponNoInputCopy", () =>
        {
            h.Patch(AccessTools.Method(typeof(Weapon), "Awake___UserLogic"), transpiler: M("WeaponControlsTr"));
        });
        Try("VoiceKeyOffThread", () =>
        {
            // The voice methods are static Steam calls, turned into delegates before patching.
            // Harmony changes the methods themselves, so the delegates also pass the prefixes, and
            // those let the voice thread through.
            Type su = Type.GetType("Steamworks.SteamUser, com.rlabrecque.steamworks.net", true);
            MethodInfo st = AccessTools.Method(su, "StartVoiceRecording");
            MethodInfo sp = AccessTools.Method(su, "StopVoiceRecording");
            voiceStart = (Action)Delegate.CreateDelegate(typeof(Action), st);
            voiceStop = (Action)Delegate.CreateDelegate(typeof(Action), sp);
            h.Patch(st, prefix: M("VoiceStartPre"));
            h.Patch(sp, prefix: M("VoiceStopPre"));
        });
    }
/// <summary>
/// Replaces the constant 4048 in the decal mesh constructors and is read each time a constructor
/// runs: 256 with the option on, otherwise the game's 4048.
/// </summary>
public static int DecalCap()
        {
            return TweaksPlugin.DecalSmall ? 256 : 4048;
        }
/// <summary>
/// Gives the destroy delay for a fragment line: the game's delay, or 6.5 divided by the line's fade
/// speed if that is shorter. With the game's 2.5 s, a speed of 4 gives 1.625 s, while a speed of 2
/// gives 3.25 s and the 2.5 s stays.
/// </summary>
private static float LineLife(float game, LineRenderer line)
        {
            if (!TweaksPlugin.FadedLines || line == null) return game;
            LineFade f = line.GetComponent<LineFade>();
            if (f == null) return game;
            float speed = f.speed;
            // Written as a negated test so that a NaN speed also keeps the game's delay.
            if (!(speed > 0.5f)) return game;
            float life = 6.5f / speed;
            return life < game ? life : game;
        }
/// <summary>
/// Finds the local that holds the new LineRenderer, then puts a load of that local and a call to
/// LineLife between the constant delay and Object.Destroy(obj, delay). The stack then holds delay
/// and line, LineLife consumes both, and its result becomes the delay; the object argument below
/// them is untouched.
/// </summary>
private static IEnumerable<CodeInstruction> LineLifeTr(IEnumerable<CodeInstruction> ins)
        {
            List<CodeInstruction> l = new List<CodeInstruction>(ins);
            MethodInfo use = AccessTools.Method(typeof(Patches), "LineLife");
            MethodInfo kill = AccessTools.Method(typeof(Object), "Destroy", new[] { typeof(Object), typeof(float) });
            CodeInstruction load = null;
            for (int i = 0; i + 1 < l.Count; i++)
            {
                MethodInfo m = l[i].operand as MethodInfo;
                // Only the first AddComponent<LineRenderer> is examined, because every branch
                // below ends the loop.
                if (m == null || m.Name != "AddComponent" || !m.IsGenericMethod || m.GetGenericArguments()[0] != typeof(LineRenderer)) continue;
                CodeInstruction s = l[i + 1];
                if (s.opcode == OpCodes.Stloc_0) { load = new CodeInstruction(OpCodes.Ldloc_0); break; }
                if (s.opcode == OpCodes.Stloc_1) { load = new CodeInstruction(OpCodes.Ldloc_1); break; }
                if (s.opcode == OpCodes.Stloc_2) { load = new CodeInstruction(OpCodes.Ldloc_2); break; }
                if (s.opcode == OpCodes.Stloc_3) { load = new CodeInstruction(OpCodes.Ldloc_3); break; }
                // The short and long store forms carry the local as their operand, and the
                // matching load reuses it.
                if (s.opcode == OpCodes.Stloc_S || s.opcode == OpCodes.Stloc) { load = new CodeInstruction(s.opcode == OpCodes.Stloc_S ? OpCodes.Ldloc_S : OpCodes.Ldloc, s.operand); break; }
                break;
            }
            // Without a known local nothing changes, and fadeHits stays as it was.
            if (load == null) return l;
            for (int i = 0; i + 1 < l.Count; i++)
            {
                // A label on the Destroy call would let a jump land past the inserted load and
                // call, so such a spot is passed over; only the first match is changed.
                if (l[i].opcode != OpCodes.Ldc_R4 || !l[i + 1].Calls(kill) || l[i + 1].labels.Count > 0) continue;
                l.Insert(i + 1, load);
                l.Insert(i + 2, new CodeInstruction(OpCodes.Call, use));
                fadeHits++;
                break;
            }
            return l;
        }
/// <summary>
/// Stands in for new Material(Shader.Find("Sprites/Default")). With the option off it makes a new
/// material per call, as the game does; with it on it returns one shared material, made again if
/// Unity has destroyed it.
/// </summary>
private static Material LineMat()
        {
            if (!TweaksPlugin.LineMatOne) return new Material(Shader.Find("Sprites/Default"));
            if (lineMat == null)
            {
                lineMat = new Material(Shader.Find("Sprites/Default"));
                lineMat.name = "UltimateTweaks shared line material";
                // HideAndDontSave keeps the material hidden and out of unused-asset unloading, so
                // the shared copy lasts between scenes.
                lineMat.hideFlags = HideFlags.HideAndDontSave;
            }
            return lineMat;
        }
/// <summary>
/// Collapses the three instructions ldstr "Sprites/Default", Shader.Find and newobj
/// Material(Shader) into one call to LineMat, which leaves the same single Material on the stack.
/// The first instruction's labels and exception blocks move to the call; a label on either of the
/// other two means a jump lands mid-sequence, so that spot is left alone.
/// </summary>
private static IEnumerable<CodeInstruction> LineMatTr(IEnumerable<CodeInstruction> ins)
        {
            List<CodeInstruction> l = new List<CodeInstruction>(ins);
            MethodInfo use = AccessTools.Method(typeof(Patches), "LineMat");
            MethodInfo find = AccessTools.Method(typeof(Shader), "Find", new[] { typeof(string) });
            ConstructorInfo make = AccessTools.Constructor(typeof(Material), new[] { typeof(Shader) });
            for (int i = 0; i + 2 < l.Count; i++)
            {
                if (!(l[i].opcode == OpCodes.Ldstr && (l[i].operand as string) == "Sprites/Default")) continue;
                if (!l[i + 1].Calls(find) || !(l[i + 2].opcode == OpCodes.Newobj && (l[i + 2].operand as ConstructorInfo) == make)) continue;
                if (l[i + 1].labels.Count > 0 || l[i + 2].labels.Count > 0) continue;
                CodeInstruction nw = new CodeInstruction(OpCodes.Call, use);
                nw.labels.AddRange(l[i].labels);
                nw.blocks.AddRange(l[i].blocks);
                l[i] = nw;
                // The loop index now points at the new call, so scanning continues right after it.
                l.RemoveRange(i + 1, 2);
                lineHits++;
            }
            return l;
        }
/// <summary>
/// Stands in for a new empty point list inside the patched path builders. With the option on, every
/// caller gets the same cleared list, so a list a caller still holds is emptied and refilled by the
/// next build.
/// </summary>
private static List<ValueTuple<Vector3, Vector3, float>> ArcPathList()
        {
            if (!TweaksPlugin.ArcPath) return new List<ValueTuple<Vector3, Vector3, float>>();
            arcPathBuf.Clear();
            return arcPathBuf;
        }
/// <summary>
/// Swaps every parameterless construction of the point list type in a path builder for a call to
/// ArcPathList; both leave one list on the stack. Labels and blocks move over, and each swap counts
/// in arcHits.
/// </summary>
private static IEnumerable<CodeInstruction> ArcPathTr(IEnumerable<CodeInstruction> ins)
        {
            MethodInfo get = AccessTools.Method(typeof(Patches), "ArcPathList");
            ConstructorInfo ctor = typeof(List<ValueTuple<UnityEngine.Vector3, UnityEngine.Vector3, float>>).GetConstructor(Type.EmptyTypes);
            foreach (CodeInstruction c in ins)
            {
                if (c.opcode == OpCodes.Newobj && c.operand is ConstructorInfo && (ConstructorInfo)c.operand == ctor)
                {
                    // Only inside the path methods that give a new point
                    // list in place of the old one; every other caller of
                    // the same library method is left alone.
                    CodeInstruction w = new CodeInstruction(OpCodes.Call, get);
                    w.labels.AddRange(c.labels);
                    w.blocks.AddRange(c.blocks);
                    arcHits++;
                    yield return w;
                    continue;
                }
                yield return c;
            }
        }
/// <summary>
/// Swaps each ldc.i4 4048 for a call to DecalCap. 4048 is above 127, so it is loaded with the long
/// ldc.i4 form and the short form needs no check.
/// </summary>
private static IEnumerable<CodeInstruction> DecalCapTr(IEnumerable<CodeInstruction> ins)
        {
            MethodInfo cap = AccessTools.Method(typeof(Patches), "DecalCap");
            foreach (CodeInstruction c in ins)
            {
                if (c.opcode == OpCodes.Ldc_I4 && c.operand is int && (int)c.operand == 4048)
                {
                    CodeInstruction w = new CodeInstruction(OpCodes.Call, cap);
                    w.labels.AddRange(c.labels);
                    w.blocks.AddRange(c.blocks);
                    decalHits++;
                    yield return w;
                    continue;
                }
                yield return c;
            }
        }
/// <summary>
/// Stands in for Object.name in ItemBehaviour.Update with the same stack effect, one object in and
/// one string out; with the option on, the name comes from CachedName.
/// </summary>
public static string ItemNameOf(Object o)
        {
            return TweaksPlugin.ItemNameOn ? CachedName(o) : o.name;
        }
/// <summary>
/// Returns the name first read for the object's instance id until the map is cleared. Past 4096
/// entries the whole map is dropped before the new entry is added, so the 4098th distinct id leaves
/// a map of one.
/// </summary>
private static string CachedName(Object o)
        {
            int id = o.GetInstanceID();
            string s;
            if (itemNames.TryGetValue(id, out s)) return s;
            s = o.name;
            if (itemNames.Count > 4096) itemNames.Clear();
            itemNames[id] = s;
            return s;
        }
/// <summary>
/// Swaps every call to the Object.name getter for ItemNameOf; a callvirt on the instance becomes a
/// static call that takes the instance as its argument.
/// </summary>
private static IEnumerable<CodeInstruction> ItemNameTr(IEnumerable<CodeInstruction> ins)
        {
            MethodInfo get = AccessTools.PropertyGetter(typeof(Object), "name");
            MethodInfo rep = AccessTools.Method(typeof(Patches), "ItemNameOf");
            foreach (CodeInstruction c in ins)
            {
                if (c.Calls(get))
                {
                    CodeInstruction w = new CodeInstruction(OpCodes.Call, rep);
                    w.labels.AddRange(c.labels);
                    w.blocks.AddRange(c.blocks);
                    nameHits++;
                    yield return w;
                    continue;
                }
                yield return c;
            }
        }
/// <summary>
/// Takes the Scene by ref because the game calls the name getter on the struct's address, and a
/// static method with a ref parameter takes that same address. The name is read again only when the
/// scene handle changes or the scene events have reset snHandle.
/// </summary>
public static string SceneNameOf(ref Scene s)
        {
            if (!TweaksPlugin.SceneNameOn) return s.name;
            int h = s.handle;
            if (h == snHandle && snName != null) return snName;
            snName = s.name;
            snHandle = h;
            return snName;
        }
/// <summary>
/// Swaps every Scene.name getter call in the patched methods for SceneNameOf and counts each swap
/// in sceneHits.
/// </summary>
private static IEnumerable<CodeInstruction> SceneNameTr(IEnumerable<CodeInstruction> ins)
        {
            MethodInfo get = AccessTools.PropertyGetter(typeof(Scene), "name");
            MethodInfo rep = AccessTools.Method(typeof(Patches), "SceneNameOf");
            foreach (CodeInstruction c in ins)
            {
                if (c.Calls(get))
                {
                    CodeInstruction w = new CodeInstruction(OpCodes.Call, rep);
                    w.labels.AddRange(c.labels);
                    w.blocks.AddRange(c.blocks);
                    sceneHits++;
                    yield return w;
                    continue;
                }
                yield return c;
            }
        }
/// <summary>
/// Stands in for float.ToString() called on a local's address. Whole values from 0 to 4096 share
/// one text per value; anything else, such as 12.5, NaN or a negative, is formatted anew.
/// </summary>
public static string FloatText(ref float v)
        {
            float f = v;
            if (TweaksPlugin.HudText && f >= 0 && f <= 4096)
            {
                int i = (int)f;
                // The cast must round-trip, and negative zero, which equals 0 but makes 1/f
                // negative, is kept out of slot 0.
                if (i == f && !(i == 0 && 1f / f < 0))
                {
                    string s = wholeF[i];
                    // Each new text is added to kept, so Join2 and Join3 may cache joins that
                    // contain it.
                    if (s == null) { s = f.ToString(); wholeF[i] = s; kept.Add(s); }
                    return s;
                }
            }
            return v.ToString();
        }
public static string IntText(ref int v)
        {
            int i = v;
            // The unsigned cast puts every negative number above 4096, so -1 reads as 4294967295
            // and goes to BigText; 0 to 4096 use the shared slots.
            if (TweaksPlugin.HudText && (uint)i <= 4096)
            {
                string s = wholeI[i];
                if (s == null) { s = i.ToString(); wholeI[i] = s; kept.Add(s); }
                return s;
            }
            if (TweaksPlugin.HudText) return BigText(i);
            return v.ToString();
        }
public static string LongText(ref long v)
        {
            long i = v;
            // Works like IntText for long, with the range written out as two tests.
            if (TweaksPlugin.HudText && i >= 0 && i <= 4096)
            {
                string s = wholeI[(int)i];
                if (s == null) { s = i.ToString(); wholeI[(int)i] = s; kept.Add(s); }
                return s;
            }
            if (TweaksPlugin.HudText) return BigText(i);
            return v.ToString();
        }
/// <summary>
/// Caches texts of numbers outside 0 to 4096 in 64 slots by value mod 64, one number per slot; a
/// new number takes over the slot. For example 5000 goes to slot 8 (5000 - 78*64), and -1, read as
/// an unsigned value, goes to slot 63.
/// </summary>
private static string BigText(long v)
        {
            int slot = (int)((ulong)v % 64UL);
            string s = bigText[slot];
            if (s != null && bigKey[slot] == v) return s;
            s = v.ToString();
            // When kept has passed 20000 entries, kept, joined and the slot texts are dropped, and
            // kept is refilled from the two small-number tables only, whose texts are still in
            // use.
            if (kept.Count > 20000)
            {
                kept.Clear(); joined.Clear();
                for (int i = 0; i <= 4096; i++) { if (wholeI[i] != null) kept.Add(wholeI[i]); if (wholeF[i] != null) kept.Add(wholeF[i]); }
                Array.Clear(bigText, 0, 64);
            }
            bigKey[slot] = v; bigText[slot] = s; kept.Add(s);
            return s;
        }
/// <summary>
/// A part counts as stable if this class made it or if it is the interned instance of its text, as
/// literals are; string.IsInterned returns the pool's instance or null.
/// </summary>
private static bool Kept(string t)
        {
            return kept.Contains(t) || object.ReferenceEquals(string.IsInterned(t), t);
        }
/// <summary>
/// Stores a join and marks its result as stable, so the result can itself be part of a later join.
/// Past 8192 joins both sets are rebuilt from the small-number tables, which drops big-number texts
/// and earlier joins alike.
/// </summary>
private static void Keep(K3 k, string r)
        {
            if (joined.Count > 8192)
            {
                joined.Clear(); kept.Clear();
                for (int i = 0; i <= 4096; i++) { if (wholeI[i] != null) kept.Add(wholeI[i]); if (wholeF[i] != null) kept.Add(wholeF[i]); }
            }
            joined[k] = r;
            kept.Add(r);
        }
/// <summary>
/// Stands in for string.Concat(a, b). The cache is keyed by the parts' references, so a hit needs
/// the very same instances. Example: a literal label plus IntText(30) is stored once; the next
/// frame passes the same two instances and gets the same result with no new string.
/// </summary>
public static string Join2(string a, string b)
        {
            // Null or empty parts go to plain concatenation, which handles them, so no cache key
            // is needed.
            if (!TweaksPlugin.HudText || a == null || b == null || a.Length == 0 || b.Length == 0) return a + b;
            K3 k = new K3 { A = a, B = b };
            string r;
            if (joined.TryGetValue(k, out r)) return r;
            r = a + b;
            // A result is kept only if every part is stable; a part made fresh each frame would
            // never hit and would only fill the map.
            if (Kept(a) && Kept(b)) Keep(k, r);
            return r;
        }
/// <summary>
/// Three-part form of Join2, with the same rules.
/// </summary>
public static string Join3(string a, string b, string c)
        {
            if (!TweaksPlugin.HudText || a == null || b == null || c == null || a.Length == 0 || b.Length == 0 || c.Length == 0)
                return a + b + c;
            K3 k = new K3 { A = a, B = b, C = c };
            string r;
            if (joined.TryGetValue(k, out r)) return r;
            r = a + b + c;
            if (Kept(a) && Kept(b) && Kept(c)) Keep(k, r);
            return r;
        }
private static IEnumerable<CodeInstruction> HudTextTr(IEnumerable<CodeInstruction> ins)
        {
            Type t = typeof(Patches);
            Dictionary<MethodInfo, MethodInfo> map = new Dictionary<MethodInfo, MethodInfo>();
            map.Add(AccessTools.Method(typeof(float), "ToString", Type.EmptyTypes), AccessTools.Method(t, "FloatText"));
            map.Add(AccessTools.Method(typeof(int), "ToString", Type.EmptyTypes), AccessTools.Method(t, "IntText"));
            map.Add(AccessTools.Method(typeof(long), "ToString", Type.EmptyTypes), AccessTools.Method(t, "LongText"));
            map.Add(AccessTools.Method(typeof(string), "Concat", new[] { typeof(string), typeof(string) }), AccessTools.Method(t, "Join2"));
            map.Add(AccessTools.Method(typeof(string), "Concat", new[] { typeof(string), typeof(string), typeof(string) }), AccessTools.Method(t, "Join3"));
            foreach (CodeInstruction c in ins)
            {
                MethodInfo use;
                if (c.opcode == OpCodes.Call && c.operand is MethodInfo && map.TryGetValue((MethodInfo)c.operand, out use))
                {
                    CodeInstruction w = new CodeInstruction(OpCodes.Call, use);
                    w.labels.AddRange(c.labels);
                    w.blocks.AddRange(c.blocks);
                    textHits++;
                    yield return w;
                    continue;
                }
                yield return c;
            }
        }
/// <summary>
/// Skips LobbyController.CreateNewObjects only while this player can move, the tab screen is not
/// shown, and the game is not paused or in the main or victory menu. Any failed check or exception
/// lets the game's method run.
/// </summary>
private static bool LobbyRowPre(LobbyController __instance)
        {
            if (!TweaksPlugin.LobbyRowsLate) return true;
            try
            {
                if (!LocalCanMove()) return true;
                Transform t = lobbyTab(__instance);
                if (t != null && t.gameObject.activeInHierarchy) return true;
                PauseManager pm = PauseManager.Instance;
                if (pm == null || pm.pause || pm.inMainMenu || pm.inVictoryMenu) return true;
                return false;
            }
            catch { return true; }
        }
/// <summary>
/// Finalizer for ClientInstance.OnDisable. Without an exception it does nothing; with one, it logs
/// once, tidies up what the failed method may have left, and returns null so the exception goes no
/// further.
/// </summary>
private static Exception LeaveFin(ClientInstance __instance, Exception __exception)
        {
            if (__exception == null) return null;
            GalroBexPlugin.LogErrorOnce(__exception, "LeaveFin");
            try
            {
                ClientInstance cur;
                // The id's entry is removed only if it still points at this instance, so a newer
                // instance with the same id is kept.
                if (ClientInstance.playerInstances.TryGetValue(__instance.PlayerId, out cur) && cur == __instance)
                    ClientInstance.playerInstances.Remove(__instance.PlayerId);
                LobbyController lc = LobbyController.Instance;
                // When this is the local player, or no local player is known, the whole player map
                // is cleared; the leave sound, lobby leave and record stop happen only for the
                // local player.
                if (lc == null || lc.LocalPlayerController == null || lc.LocalPlayerController == __instance)
                {
                    SteamLobby sl = SteamLobby.Instance;
                    if (lc != null && lc.LocalPlayerController == __instance && sl != null)
                    {
                        // Each step has its own try, so a failing sound still lets the lobby leave
                        // and the input disable run.
                        try
                        {
                            if (!sl.isInExplorationMap && SoundManager.Instance != null)
                                SoundManager.Instance.PlaySound(ciLeaveSfx(__instance));
                        }
                        catch { }
                        try { sl.LeaveSteamLobby(true); }
                        catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "LeaveFin"); }
                        if (ciRecord(__instance) != null) ciRecord(__instance).Disable();
                    }
                    ClientInstance.playerInstances.Clear();
                }
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "LeaveFin"); }
            return null;
        }
/// <summary>
/// A destroyed Unity object compares equal to null, so an entry left by a destroyed instance is
/// removed before the game adds the new player under that id.
/// </summary>
private static void AddNewPre(int id)
        {
            ClientInstance cur;
            if (ClientInstance.playerInstances.TryGetValue(id, out cur) && cur == null)
                ClientInstance.playerInstances.Remove(id);
        }
/// <summary>
/// Before the lobby list updates, drops rows whose list item or tab item is gone, and rows for an
/// id now held by a player with a different Steam id. Ids are gathered first and removed
/// afterwards, then both row objects are destroyed.
/// </summary>
private static void StaleRowsPre(LobbyController __instance)
        {
            try
            {
                Dictionary<int, PlayerListItems> rows = rowsById(__instance);
                if (rows == null || rows.Count == 0) return;
                foreach (KeyValuePair<int, PlayerListItems> kv in rows)
                {
                    ClientInstance cur;
                    PlayerListItems e = kv.Value;
                    if (e == null || e.PlayerListItem == null || e.PlayerListItemTab == null) { staleRows.Add(kv.Key); continue; }
                    // A row can be left for an id someone else is now using.
                    if (ClientInstance.playerInstances.TryGetValue(kv.Key, out cur) && cur != null && cur.PlayerSteamID != e.PlayerListItem.PlayerSteamID) staleRows.Add(kv.Key);
                }
                if (staleRows.Count == 0) return;
                foreach (int id in staleRows)
                {
                    PlayerListItems e = rows[id];
                    rows.Remove(id);
                    if (e != null)
                    {
                        if (e.PlayerListItem != null) Object.Destroy(e.PlayerListItem.gameObject);
                        if (e.PlayerListItemTab != null) Object.Destroy(e.PlayerListItemTab.gameObject);
                    }
                }
                staleRows.Clear();
            }
            catch { staleRows.Clear(); }
        }
/// <summary>
/// Registers patches for other plugins, so it must run after those are loaded and listed by
/// BepInEx's chainloader. A missing plugin ends its Try quietly; a present one with unexpected
/// members throws, and Try logs it.
/// </summary>
public static void ApplyLate(Harmony h)
        {
            Type self = typeof(Patches);
            Try("MyceliumPollRate", () =>
            {
                Type m = AccessTools.TypeByName("MyceliumNetworking.MyceliumNetwork");
                if (m == null) return;   // not installed
                MethodInfo mm = AccessTools.Method(m, "ReceiveMessages", Type.EmptyTypes);
                if (mm == null) throw new Exception("Mycelium is not the version this was written for (1.1.17)");
                h.Patch(mm, prefix: new HarmonyMethod(self.GetMethod("MycPre", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                GalroBexPlugin.Note("MyceliumPollRate: Mycelium found, it asks Steam for mod messages 60 times a second");
            });
            Try("SpawnViewerNoSearch", () =>
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue("examplemodder.straftat.spawnviewer", out info) || info.Instance == null) return;
                Type t = info.Instance.GetType();
                MethodInfo m = AccessTools.Method(t, "RefreshPostfix", Type.EmptyTypes);
                // Two field layouts are accepted: a request flag alone, or a rescan flag together
                // with a lock flag that must also be a bool.
                FieldInfo flag = t.GetField("_refreshRequested", AnyMember) ?? t.GetField("_rescan", AnyMember);
                FieldInfo lk = flag != null && flag.Name == "_rescan" ? t.GetField("_spawnsLocked", AnyMember) : null;
                if (m == null || flag == null || flag.FieldType != typeof(bool) || (flag.Name == "_rescan" && (lk == null || lk.FieldType != typeof(bool))))
                    throw new Exception("SpawnViewer " + info.Metadata.Version + " is not a version this was written for (1.6, 2.1)");
                svPlugin = info.Instance;
                svFlag = flag;
                svUnlock = lk;
                h.Patch(m, prefix: new HarmonyMethod(self.GetMethod("SvRefreshPre", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                GalroBexPlugin.Note("SpawnViewerNoSearch: SpawnViewer found, its refresh no longer searches every loaded object");
            });
            Try("OnGuiNoLayout (SpawnViewer)", () =>
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue("examplemodder.straftat.spawnviewer", out info) || info.Instance == null) return;
                Type t = info.Instance.GetType();
                // Without an OnGUI method there is no layout pass to turn off, so nothing is
                // patched.
                if (t.GetMethod("OnGUI", AnyMember, null, Type.EmptyTypes, null) == null) return;
                MethodInfo upd = AccessTools.Method(t, "Update", Type.EmptyTypes);
                FieldInfo vis = AccessTools.Field(t, "_uiVisible");
                if (upd == null || vis == null || vis.FieldType != typeof(bool) || vis.IsStatic)
                    throw new Exception("SpawnViewer is not the version this was written for (1.6.0)");
                svGui = info.Instance;
                // The field was checked above to be an instance field, so the accessor reads it
                // from the plugin object that SvGuiPost receives.
                svVisible = AccessTools.FieldRefAccess<object, bool>(vis);
                h.Patch(upd, postfix: new HarmonyMethod(self.GetMethod("SvGuiPost", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                GalroBexPlugin.Note("OnGuiNoLayout: SpawnViewer found, no GUI layout pass for it while its panel is hidden");
            });
        }
/// <summary>
/// Skips the plugin's refresh method and sets its request flag instead, first clearing the lock
/// flag in the layout that has one. A destroyed plugin object or any failure lets the refresh run.
/// </summary>
private static bool SvRefreshPre()
        {
            if (!TweaksPlugin.SvNoSearch || svFlag == null) return true;
            try
            {
                if (svPlugin as Object == null) return true;
                if (svUnlock != null) svUnlock.SetValue(svPlugin, false);
                svFlag.SetValue(svPlugin, true);
                return false;
            }
            catch { return true; }
        }
/// <summary>
/// Sets the layer in one pass: GetComponentsInChildren, with inactive children included, fills the
/// reused list with the root and every child transform, and each object's layer is written only
/// where it differs. Returning false skips the game's version; on an exception the game's version
/// runs instead.
/// </summary>
private static bool WeaponLayerPre(Transform root, int layer)
        {
            if (!TweaksPlugin.WeaponLayer || root == null) return true;
            try
            {
                root.GetComponentsInChildren<Transform>(true, layerBuf);
                for (int i = 0; i < layerBuf.Count; i++)
                {
                    GameObject o = layerBuf[i].gameObject;
                    if (o.layer != layer) o.layer = layer;
                }
                layerBuf.Clear();
                return false;
            }
            catch { layerBuf.Clear(); return true; }
        }
/// <summary>
/// Turns off the GUI layout pass on each new player controller while the option is on; turning it
/// back on is left to GuiLayoutRefresh.
/// </summary>
private static void FpcGuiPost(FirstPersonController __instance)
        {
            if (!TweaksPlugin.GuiNoLayout) return;
            __instance.useGUILayout = false;
        }
// One MonoBehaviour may have been destroyed by a scene load since the
// refresh, and its reference then reads as null; that is recounted at once.
private static bool GuiKept()
        {
            // Answers false unless the last refresh found only behaviours in build-index -1
            // scenes; the loop then checks that each one is still alive.
            if (!guiAllKept) return false;
            for (int i = 0; i < guiKept.Count; i++)
                if (guiKept[i] == null) return false;
            return true;
        }
/// <summary>
/// Writes useGUILayout only when it must change, and remembers the behaviour. A build index other
/// than -1 clears guiAllKept, so the next scene load refreshes again.
/// </summary>
private static void GuiSet(MonoBehaviour c, bool off)
        {
            if (c.useGUILayout == off) c.useGUILayout = !off;
            guiKept.Add(c);
            if (c.gameObject.scene.buildIndex != -1) guiAllKept = false;
        }
/// <summary>
/// Applies the current option to every FPS counter and ping display, inactive ones included, and to
/// every player controller when players is true. When the option has been turned off, it also gives
/// the spawn viewer back its layout pass.
/// </summary>
internal static void GuiLayoutRefresh(bool players = true)
        {
            try
            {
                bool off = TweaksPlugin.GuiNoLayout;
                guiKept.Clear();
                guiAllKept = true;
                foreach (FpsCounter f in Object.FindObjectsOfType<FpsCounter>(true)) GuiSet(f, off);
                foreach (PingDisplay pd in Object.FindObjectsOfType<PingDisplay>(true)) GuiSet(pd, off);
                if (guiKept.Count == 0) guiAllKept = false;   // away from the play scene
                if (players)
                    foreach (FirstPersonController f in Object.FindObjectsOfType<FirstPersonController>(true))
                        if (f.useGUILayout == off) f.useGUILayout = !off;
                if (!off && svLayoutOff)
                {
                    MonoBehaviour m = svGui as MonoBehaviour;
                    if (m != null) m.useGUILayout = true;
                    svLayoutOff = false;
                }
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "GuiLayoutRefresh"); }
        }
/// <summary>
/// After the plugin's Update, turns its layout pass off while the option is on and its panel is
/// hidden, and on otherwise; it writes only when that state changes.
/// </summary>
private static void SvGuiPost(MonoBehaviour __instance)
        {
            if (svVisible == null) return;
            try
            {
                bool off = TweaksPlugin.GuiNoLayout && !svVisible(__instance);
                if (off == svLayoutOff) return;
                __instance.useGUILayout = !off;
                svLayoutOff = off;
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "SvGuiPost"); }
        }
/// <summary>
/// Lets the network plugin's receive method run at most 60 times a second of unscaled time: a call
/// at 10.000 s runs and sets the next allowed time to about 10.017 s.
/// </summary>
private static bool MycPre()
        {
            if (!TweaksPlugin.MycPoll) return true;
            float t = Time.unscaledTime;
            if (t < mycNext) return false;
            mycNext = t + 1f / 60f;
            return true;
        }
/// <summary>
/// True for a tween with no callbacks and a single loop, so killing it does nothing but stop it.
/// </summary>
private static bool PlainTween(Tween t)
        {
            return t.onComplete == null && t.onKill == null && t.onUpdate == null && t.onStepComplete == null
                && t.onPlay == null && t.onPause == null && t.onRewind == null && t.Loops() == 1;
        }
/// <summary>
/// Keeps one list per camera of the FOV tweens started through DOFieldOfView. Old entries are
/// pruned, and the new tween is stamped. Walking from newest to oldest, a horizon starts at the new
/// end time and rises to any later end, and each older plain tween ending no later than the horizon
/// is killed without completing. The newest earlier entry is never killed.
/// </summary>
private static void FovTweenPost(Camera target, float duration, Tween __result)
        {
            if (!TweaksPlugin.FovPile || __result == null || target == null) return;
            try
            {
                int id = target.GetInstanceID();
                List<FovT> list;
                if (!fovTweens.TryGetValue(id, out list)) { list = new List<FovT>(8); fovTweens[id] = list; }
                float now = Time.time;
                float end = now + duration;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    FovT f = list[i];
                    // An entry is pruned if it has ended by time, is the same tween again, is null
                    // or inactive, no longer carries the mark (the tween was reused), or now
                    // targets another object.
                    if (now >= f.End || f.T == __result || f.T == null || !f.T.active || f.T.intId != FovMark || !object.ReferenceEquals(f.T.target, target)) list.RemoveAt(i);
                }
                __result.intId = FovMark;
                if (TweaksPlugin.FovReuse) __result.SetRecyclable(true);
                {
                    int last = list.Count - 1;
                    float horizon = end;
                    for (int i = last; i >= 0; i--)
                    {
                        FovT f = list[i];
                        // Example at time 10: A ends at 10.3 and B, the newest, ends at 10.5; a
                        // new tween ends at 10.4. B is kept and raises the horizon to 10.5, then
                        // A, ending at 10.3, is killed.
                        if (i != last && f.End <= horizon && PlainTween(f.T)) { f.T.Kill(false); list.RemoveAt(i); continue; }
                        if (f.End > horizon) horizon = f.End;
                    }
                }
                list.Add(new FovT { T = __result, End = end });
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "FovTweenPost"); }
        }
/// <summary>
/// Lets the sound plugin's scan run when the option is off, when this class is running it, or when
/// lastScan cannot be read or is more than 5 ms behind realtimeSinceStartup. Otherwise the scan is
/// skipped only while this player can move.
/// </summary>
private static bool GunScanPre()
        {
            if (!TweaksPlugin.GunScan || gsOwn) return true;
            float last;
            try { last = (float)gsLast.GetValue(null); }
            catch { return true; }
            if (Time.realtimeSinceStartup - last > 0.005f) return true;
            return !LocalCanMove();
        }
/// <summary>
/// When the owning player's countdown starts, clears the done flag and starts GunScanInCountdown
/// through TweaksPlugin.I.
/// </summary>
private static void CountdownPost(PlayerManager __instance)
        {
            if (!TweaksPlugin.GunScan || gsScan == null) return;
            try
            {
                if (__instance == null || !__instance.IsOwner || TweaksPlugin.I == null) return;
                gsDoneThisTake = false;
                TweaksPlugin.I.StartCoroutine(GunScanInCountdown());
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "CountdownPost"); }
        }
/// <summary>
/// Waits 0.6 s of real time, then scans once unless this player can already move or a scan was
/// already done; success sets gsDoneThisTake for GunScanAtCountdown.
/// </summary>
private static IEnumerator GunScanInCountdown()
        {
            yield return new WaitForSecondsRealtime(0.6f);
            if (!TweaksPlugin.GunScan || gsScan == null || gsDoneThisTake || LocalCanMove()) yield break;
            gsOwn = true;
            try
            {
                gsScan();
                gsDoneThisTake = true;
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "GunScanInCountdown"); }
            finally { gsOwn = false; }
        }
/// <summary>
/// Round-start handler: scans now with gsOwn set, so the prefix lets the call through.
/// </summary>
private static void GunScanAtCountdown()
        {
            if (!TweaksPlugin.GunScan || gsScan == null) return;
            // The coroutine may already have done it; then it is not done twice.
            if (gsDoneThisTake) { gsDoneThisTake = false; return; }
            gsOwn = true;
            try { gsScan(); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "GunScanAtCountdown"); }
            finally { gsOwn = false; }
        }
// True while this player is spawned, allowed to move and active. Anything
// that fails answers false and the caller keeps the game's own call.
private static bool LocalCanMove()
        {
            try
            {
                ClientInstance ci = ClientInstance.Instance;
                FirstPersonController f = ci != null && ci.PlayerSpawner != null ? ci.PlayerSpawner.player : null;
                return f != null && f.canMove && f.isActiveAndEnabled && f.IsOwner;
            }
            catch { return false; }
        }
/// <summary>
/// The object casts test for real null references and skip Unity's destroyed check, while the
/// controller gets the Unity check. The result is true only when a controller exists and this
/// client does not own it; any exception answers false.
/// </summary>
private static bool HeldByAnother(Weapon w)
        {
            try
            {
                ItemBehaviour b = w.behaviour;
                if ((object)b == null || (object)b.rootObject == null) return false;
                FirstPersonController f = b.playerController;
                if (f == null || f as Object == null) return false;
                return !f.IsOwner;
            }
            catch { return false; }
        }
// Only a weapon somebody else is holding is turned down.
private static bool TrickLinePre(TrickShotLine __instance)
        {
            // Has two parts. First, arcs on weapons other players hold are updated at most once
            // per arcStep of unscaled time, returning false in between. Then, with TrickLine on,
            // the game's LateUpdate is replaced by filling the line from the prediction through a
            // reused array.
            if (TweaksPlugin.OtherArcs)
            {
                int id = __instance.GetInstanceID();
                Weapon owner;
                // The weapon lookup runs once per line instance, and a null result is stored too.
                if (!arcWeapon.TryGetValue(id, out owner)) { owner = __instance.GetComponentInParent<Weapon>(); arcWeapon[id] = owner; }
                if (owner != null && !owner.IsOwner && HeldByAnother(owner))
                {
                    float rt = Time.unscaledTime;
                    float due;
                    if (arcNext.TryGetValue(id, out due) && rt < due) return false;
                    arcNext[id] = rt + arcStep;
                }
            }
            if (!TweaksPlugin.TrickLine) return true;
            TrickShot shot = tsShot(__instance);
            LineRenderer line = tsLine(__instance);
            if (shot == null || line == null) return true;
            if (__instance.continuousRun) shot.Predict();
            List<BallisticPath> paths = shot.prediction;
            // Without a prediction the line stays as it was, and the game's code is still skipped.
            if (paths == null) return false;
            // The step positions of all predicted paths go into one line, in path order; the array
            // grows to the next power of two, so 300 points give 512.
            int n = 0;
            for (int i = 0; i < paths.Count; i++)
            {
                Step[] steps = paths[i].steps;
                if (steps != null) n += steps.Length;
            }
            if (tsPts.Length < n) tsPts = new Vector3[Mathf.NextPowerOfTwo(n)];
            int k = 0;
            for (int i = 0; i < paths.Count; i++)
            {
                Step[] steps = paths[i].steps;
                if (steps == null) continue;
                for (int j = 0; j < steps.Length; j++) tsPts[k++] = steps[j].position;
            }
            line.positionCount = n;
            line.SetPositions(tsPts);
            return false;
        }
// The kill cam only ever watches another player, so while this player still
// has her own one there is nothing to search for either tag.
private static GameObject[] KillCamTags(string tag)
        {
            // A missing manager or a live player both give the empty array; the tag search runs
            // only when the local player's own player is gone.
            if (TweaksPlugin.KillCamLean)
            {
                LobbyController lc = LobbyController.Instance;
                ClientInstance li = lc != null ? lc.LocalPlayerController : null;
                PlayerManager pm = li != null ? li.PlayerSpawner : null;
                if (pm == null || pm.player != null) return noObjects;
            }
            return GameObject.FindGameObjectsWithTag(tag);
        }
/// <summary>
/// Redirects the first FindGameObjectsWithTag call in KillCam.Update to KillCamTags; both are
/// static with the same signature, so only the operand changes.
/// </summary>
private static IEnumerable<CodeInstruction> KillCamTr(IEnumerable<CodeInstruction> ins)
        {
            MethodInfo find = AccessTools.Method(typeof(GameObject), "FindGameObjectsWithTag", new[] { typeof(string) });
            MethodInfo mine = typeof(Patches).GetMethod("KillCamTags", BindingFlags.Static | BindingFlags.NonPublic);
            bool done = false;
            foreach (CodeInstruction c in ins)
            {
                if (!done && c.opcode == OpCodes.Call && Equals(c.operand, find)) { c.operand = mine; done = true; }
                yield return c;
            }
            if (!done) TweaksPlugin.L.LogWarning("KillCamLean: the search was not found in KillCam.Update (game update?); nothing changed");
        }
/// <summary>
/// One-entry memo: the last three parts are compared by content, and a match returns the last
/// result, so an unchanged text costs no new string each frame.
/// </summary>
private static string KcJoin3(string a, string b, string c)
        {
            if (!TweaksPlugin.KillCamText) return a + b + c;
            if (kc3r != null && a == kc3a && b == kc3b && c == kc3c) return kc3r;
            kc3a = a; kc3b = b; kc3c = c;
            return kc3r = a + b + c;
        }
private static string KcJoin2(string a, string b)
        {
            if (!TweaksPlugin.KillCamText) return a + b;
            if (kc2r != null && a == kc2a && b == kc2b) return kc2r;
            kc2a = a; kc2b = b;
            return kc2r = a + b;
        }
// Only the whole string is remembered, for this exact pattern and number.
private static string KcFormat(string format, float v)
        {
            // Takes the float unboxed, because KillCamTextTr removes the box before string.Format;
            // a repeat of the last pattern and value returns the last text.
            if (!TweaksPlugin.KillCamText) return string.Format(format, v);
            if (kcFr != null && v == kcFv && format == kcFf) return kcFr;
            kcFf = format;
            kcFv = v;
            return kcFr = string.Format(format, v);
        }
private static string KcName(Object o)
        {
            return TweaksPlugin.KillCamText ? CachedName(o) : o.name;
        }
/// <summary>
/// Marks a kill camera move or look-at tween as reusable by DOTween once it ends.
/// </summary>
private static void KcRecycle(Tween t)
        {
            if (TweaksPlugin.KillCamText && t != null) t.SetRecyclable(true);
        }
/// <summary>
/// Rewrites KillCam.Update in place. Both Concat overloads, Object.name, and string.Format(string,
/// object) on a boxed float go to the memo helpers here, and each DOMove or DOLookAt tween result
/// is duplicated and passed to KcRecycle. Changing only the opcode and operand keeps each
/// instruction's labels.
/// </summary>
private static IEnumerable<CodeInstruction> KillCamTextTr(IEnumerable<CodeInstruction> ins)
        {
            Type p = typeof(Patches);
            MethodInfo join3 = AccessTools.Method(typeof(string), "Concat", new[] { typeof(string), typeof(string), typeof(string) });
            MethodInfo join2 = AccessTools.Method(typeof(string), "Concat", new[] { typeof(string), typeof(string) });
            MethodInfo fmt = AccessTools.Method(typeof(string), "Format", new[] { typeof(string), typeof(object) });
            MethodInfo getName = AccessTools.PropertyGetter(typeof(Object), "name");
            List<CodeInstruction> l = new List<CodeInstruction>(ins);
            for (int i = 0; i < l.Count; i++)
            {
                CodeInstruction c = l[i];
                if (c.Calls(join3)) { c.opcode = OpCodes.Call; c.operand = p.GetMethod("KcJoin3", BindingFlags.Static | BindingFlags.NonPublic); kcHits++; continue; }
                if (c.Calls(join2)) { c.opcode = OpCodes.Call; c.operand = p.GetMethod("KcJoin2", BindingFlags.Static | BindingFlags.NonPublic); kcHits++; continue; }
                if (c.Calls(getName)) { c.opcode = OpCodes.Call; c.operand = p.GetMethod("KcName", BindingFlags.Static | BindingFlags.NonPublic); kcHits++; continue; }
                // The box becomes a nop, so the float stays a float for KcFormat; a Format call
                // that carries a label is left alone.
                if (c.opcode == OpCodes.Box && c.operand as Type == typeof(float) && i + 1 < l.Count && l[i + 1].Calls(fmt) && l[i + 1].labels.Count == 0)
                {
                    c.opcode = OpCodes.Nop; c.operand = null;
                    l[i + 1].opcode = OpCodes.Call;
                    l[i + 1].operand = p.GetMethod("KcFormat", BindingFlags.Static | BindingFlags.NonPublic);
                    kcHits++;
                    continue;
                }
                MethodInfo meth = c.opcode == OpCodes.Call ? c.operand as MethodInfo : null;
                if (meth == null || meth.DeclaringType != typeof(ShortcutExtensions)) continue;
                if (meth.Name != "DOMove" && meth.Name != "DOLookAt") continue;
                if (!typeof(Tween).IsAssignableFrom(meth.ReturnType)) continue;
                // Dup keeps the tween on the stack for the game's code while KcRecycle consumes
                // the copy; i then skips the two new instructions.
                l.Insert(i + 1, new CodeInstruction(OpCodes.Dup));
                l.Insert(i + 2, new CodeInstruction(OpCodes.Call, p.GetMethod("KcRecycle", BindingFlags.Static | BindingFlags.NonPublic)));
                i += 2;
                kcHits++;
            }
            return l;
        }
/// <summary>
/// Stands in for players[id].transform: with the option on, an id outside the array returns the
/// currently watched transform instead of indexing.
/// </summary>
private static Transform KcPick(GameObject[] players, int id, Transform watched)
        {
            if (TweaksPlugin.KillCamNoOne && (id < 0 || id >= players.Length)) return watched;
            return players[id].transform;
        }
/// <summary>
/// Matches ldfld spectatePlayerId, then ldelem.ref, then the transform getter. The element load
/// becomes ldarg.0, an ldfld enemy is inserted after it, and the getter becomes a call to KcPick,
/// so the stack holds the array, the id and the watched transform for it.
/// </summary>
private static IEnumerable<CodeInstruction> KillCamPickTr(IEnumerable<CodeInstruction> ins)
        {
            FieldInfo id = AccessTools.Field(typeof(KillCam), "spectatePlayerId");
            FieldInfo enemy = AccessTools.Field(typeof(KillCam), "enemy");
            MethodInfo getTransform = AccessTools.PropertyGetter(typeof(GameObject), "transform");
            List<CodeInstruction> l = new List<CodeInstruction>(ins);
            for (int i = 1; i + 1 < l.Count; i++)
            {
                if (l[i].opcode != OpCodes.Ldelem_Ref || l[i - 1].opcode != OpCodes.Ldfld || !Equals(l[i - 1].operand, id) || !l[i + 1].Calls(getTransform)) continue;
                l[i].opcode = OpCodes.Ldarg_0;
                l[i + 1].opcode = OpCodes.Call;
                l[i + 1].operand = typeof(Patches).GetMethod("KcPick", BindingFlags.Static | BindingFlags.NonPublic);
                l.Insert(i + 1, new CodeInstruction(OpCodes.Ldfld, enemy));
                kcPicks++;
            }
            return l;
        }
/// <summary>
/// Stands in for the PlayerControls made in Weapon's Awake; with the option on, the field is left
/// null.
/// </summary>
private static PlayerControls WeaponControls()
        {
            return TweaksPlugin.WeaponInputCopyOff ? null : new PlayerControls();
        }
/// <summary>
/// Swaps only the first construction that is stored straight into Weapon.playerControls.
/// </summary>
private static IEnumerable<CodeInstruction> WeaponControlsTr(IEnumerable<CodeInstruction> ins)
        {
            ConstructorInfo ctor = AccessTools.Constructor(typeof(PlayerControls), Type.EmptyTypes);
            FieldInfo field = AccessTools.Field(typeof(Weapon), "playerControls");
            MethodInfo mine = typeof(Patches).GetMethod("WeaponControls", BindingFlags.Static | BindingFlags.NonPublic);
            List<CodeInstruction> l = new List<CodeInstruction>(ins);
            bool done = false;
            for (int i = 0; i + 1 < l.Count && !done; i++)
            {
                if (ctor != null && field != null && l[i].opcode == OpCodes.Newobj && Equals(l[i].operand, ctor) && l[i + 1].opcode == OpCodes.Stfld && Equals(l[i + 1].operand, field))
                {
                    l[i].opcode = OpCodes.Call;
                    l[i].operand = mine;
                    done = true;
                }
            }
            if (!done) TweaksPlugin.L.LogWarning("WeaponNoInputCopy: the copy was not found in Weapon.Awake (game update?); nothing changed");
            return l;
        }
/// <summary>
/// Queues a voice call and wakes the worker, starting the single background thread on first use;
/// the queue lock guards both.
/// </summary>
private static void VoiceDo(Action a)
        {
            lock (voiceQ)
            {
                voiceQ.Enqueue(a);
                if (voiceThread == null)
                {
                    voiceThread = new Thread(VoiceLoop) { IsBackground = true, Name = "UT voice key" };
                    voiceThread.Start();
                }
                Monitor.Pulse(voiceQ);
            }
        }
/// <summary>
/// Waits under the lock for work and runs each call outside the lock, in arrival order, so a slow
/// Steam call does not hold up the game thread that queues the next one. A failing call is logged
/// and the loop goes on.
/// </summary>
private static void VoiceLoop()
        {
            while (true)
            {
                Action a;
                lock (voiceQ)
                {
                    while (voiceQ.Count == 0) Monitor.Wait(voiceQ);
                    a = voiceQ.Dequeue();
                }
                try { a(); }
                catch (Exception e) { TweaksPlugin.L.LogWarning("VoiceKeyOffThread: " + e.Message); }
            }
        }
/// <summary>
/// From any thread but the worker, the start is queued and skipped here; the worker's own call
/// through the delegate passes, so the real method runs on that thread.
/// </summary>
private static bool VoiceStartPre()
        {
            if (!TweaksPlugin.VoiceOffThread || voiceStart == null || Thread.CurrentThread == voiceThread) return true;
            VoiceDo(voiceStart);
            return false;
        }
private static bool VoiceStopPre()
        {
            if (!TweaksPlugin.VoiceOffThread || voiceStop == null || Thread.CurrentThread == voiceThread) return true;
            VoiceDo(voiceStop);
            return false;
        }
/// <summary>
/// Runs the static constructors of the listed decal types on the calling thread; a type this build
/// lacks is skipped, and a failing one is logged. preInitReady is set in every case, so PreCompile
/// stops waiting.
/// </summary>
internal static void PreInitOnMainThread()
{
    try
    {
        if (TweaksPlugin.PreCompileOn)
        {
            foreach (string typeName in MainThreadInit)
            {
                try
                {
                    Type t = AccessTools.TypeByName(typeName);
                    if (t == null) continue;   // this version does not have it
                    RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                    preInited.Add(t);
                }
                catch (Exception e) { TweaksPlugin.L.LogWarning("PreCompile: start-up code of " + typeName + " could not be run ahead: " + e.Message); }
            }
        }
    }
    finally { preInitReady = true; }
}
/// <summary>
/// A type counts as harmless to call into if it is one of the listed Unity math types from the core
/// module, or any type from the core .NET assemblies.
/// </summary>
private static bool BaseLib(Type t)
        {
            if (t != null && t.FullName != null && UnityNumbers.Contains(t.FullName) && t.Assembly.GetName().Name == "UnityEngine.CoreModule") return true;
            if (t == null) return false;
            string an = t.Assembly.GetName().Name;
            return an == "mscorlib" || an == "System" || an == "System.Core" || an == "netstandard";
        }
/// <summary>
/// Decides whether a static constructor touches only its own fields and base-library code by
/// reading its IL byte by byte. Exception handlers, unknown opcodes, calls outside BaseLib, fields
/// of other non-base types, and any failure all answer false; a class without a static constructor
/// is harmless.
/// </summary>
private static bool HarmlessInit(Type t)
        {
            try
            {
                // The opcode tables are built once from the OpCodes fields: one-byte codes by
                // value, two-byte codes by their second byte after 0xFE. op1 is assigned last, so
                // once it is set the other tables are ready.
                if (op1 == null)
                {
                    OpCode[] one = new OpCode[256];
                    OpCode[] two = new OpCode[256];
                    has1 = new bool[256];
                    has2 = new bool[256];
                    foreach (FieldInfo fi in typeof(OpCodes).GetFields(BindingFlags.Static | BindingFlags.Public))
                    {
                        if (fi.FieldType != typeof(OpCode)) continue;
                        OpCode oc = (OpCode)fi.GetValue(null);
                        int v = (ushort)oc.Value;
                        if (oc.Size == 1) { one[v & 255] = oc; has1[v & 255] = true; }
                        else { two[v & 255] = oc; has2[v & 255] = true; }
                    }
                    op2 = two;
                    op1 = one;
                }
                ConstructorInfo cctor = t.TypeInitializer;
                if (cctor == null) return true;
                MethodBody body = cctor.GetMethodBody();
                if (body == null || body.ExceptionHandlingClauses.Count > 0) return false;
                byte[] il = body.GetILAsByteArray();
                if (il == null) return false;
                Module mod = t.Module;
                Type[] targs = t.IsGenericType ? t.GetGenericArguments() : null;
                // Compiler closure classes named <>c create their own single instance in the
                // static constructor, so that one call to their own instance constructor is
                // allowed.
                bool closures = t.Name == "<>c";
                int pos = 0;
                while (pos < il.Length)
                {
                    OpCode op;
                    int b = il[pos++];
                    if (b == 0xFE)
                    {
                        if (pos >= il.Length) return false;
                        b = il[pos++];
                        if (!has2[b]) return false;
                        op = op2[b];
                    }
                    else
                    {
                        if (!has1[b]) return false;
                        op = op1[b];
                    }
                    switch (op.OperandType)
                    {
                        case OperandType.ShortInlineBrTarget:
                        case OperandType.ShortInlineI:
                        case OperandType.ShortInlineVar:
                            pos++;
                            break;
                        case OperandType.InlineVar:
                            pos += 2;
                            break;
                        case OperandType.InlineI8:
                        case OperandType.InlineR:
                            pos += 8;
                            break;
                        case OperandType.InlineSwitch:
                            // A switch operand is a 4-byte count followed by 4 bytes per target,
                            // so 3 targets skip 16 bytes.
                            int count = BitConverter.ToInt32(il, pos);
                            pos += 4 + 4 * count;
                            break;
                        case OperandType.InlineMethod:
                            MethodBase mb = mod.ResolveMethod(BitConverter.ToInt32(il, pos), targs, null);
                            pos += 4;
                            Type owner = mb.DeclaringType;
                            if (!BaseLib(owner) && (!closures || owner != t || !mb.IsConstructor || mb.IsStatic)) return false;
                            break;
                        case OperandType.InlineField:
                            FieldInfo fd = mod.ResolveField(BitConverter.ToInt32(il, pos), targs, null);
                            pos += 4;
                            if (fd.DeclaringType != t && !BaseLib(fd.DeclaringType)) return false;
                            break;
                        case OperandType.InlineBrTarget:
                        case OperandType.InlineI:
                        case OperandType.InlineSig:
                        case OperandType.InlineString:
                        case OperandType.InlineTok:
                        case OperandType.InlineType:
                        case OperandType.ShortInlineR:
                            pos += 4;
                            break;
                        case OperandType.InlineNone:
                            break;
                        default:
                            return false;
                    }
                }
                // The walk must end exactly at the body's end; overrunning it means the decode
                // went off track.
                return pos == il.Length;
            }
            catch { return false; }
        }
/// <summary>
/// Starts, once, a low-priority background thread that JIT-compiles methods of the listed
/// assemblies ahead of use by asking for each method's native entry point. It waits 4 s, then up to
/// 200 times 100 ms for the start-up code on the main thread, and skips whole classes whose static
/// constructor has neither run already nor been shown harmless by HarmlessInit.
/// </summary>
public static void PreCompile()
        {
            if (preStarted || !TweaksPlugin.PreCompileOn) return;
            preStarted = true;
            new Thread(() =>
            {
                try
                {
                    Thread.Sleep(4000);
                    for (int i = 0; i < 200 && !preInitReady; i++) Thread.Sleep(100);
                    Stopwatch sw = Stopwatch.StartNew();
                    int compiled = 0, skipped = 0, failed = 0, unsafeInit = 0, harmless = 0;
                    BindingFlags all = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (Array.IndexOf(PreAssemblies, asm.GetName().Name) < 0) continue;
                        Type[] types;
                        try { types = asm.GetTypes(); }
                        catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                        catch { continue; }
                        foreach (Type t in types)
                        {
                            if (t.IsGenericTypeDefinition || t.ContainsGenericParameters || t.IsInterface) { skipped++; continue; }
                            bool init;
                            try { init = t.TypeInitializer != null; }
                            catch { init = true; }
                            if (init)
                            {
                                if (preInited.Contains(t) || HarmlessInit(t)) harmless++;
                                else { unsafeInit++; continue; }
                            }
                            MethodBase[] methods;
                            try { methods = t.GetMethods(all).Cast<MethodBase>().Concat(t.GetConstructors(all)).ToArray(); }
                            catch { failed++; continue; }
                            foreach (MethodBase m in methods)
                            {
                                try
                                {
                                    // Abstract, generic, native-import and bodyless methods have
                                    // nothing to compile.
                                    if (m.IsAbstract || m.IsGenericMethodDefinition || m.ContainsGenericParameters || (m.Attributes & MethodAttributes.PinvokeImpl) != 0 || m.GetMethodBody() == null) { skipped++; continue; }
                                    m.MethodHandle.GetFunctionPointer();
                                    compiled++;
                                }
                                catch { failed++; }
                                // Sleeps for a millisecond whenever the compiled count stands at
                                // 255, 511 and so on, to share the CPU.
                                if ((compiled & 255) == 255) Thread.Sleep(1);
                            }
                        }
                    }
                    skipped += unsafeInit;
                    GalroBexPlugin.Note("PreCompile: " + compiled + " methods compiled ahead of time in " + (sw.ElapsedMilliseconds / 1000d).ToString("0.0") + " s on a helper thread (" + skipped + " methods or classes skipped: generic, without a body, or with start-up code that touches the engine or the game, " + failed + " could not be compiled; " + harmless + " classes with harmless start-up code included)");
                }
                catch (Exception e) { TweaksPlugin.L.LogWarning("PreCompile stopped: " + e.Message); }
            }) { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "UT precompile" }.Start();
        }
/// <summary>
/// Runs one registration and turns any exception into a warning that names the tweak, so the rest
/// of Apply goes on.
/// </summary>
private static void Try(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { TweaksPlugin.L.LogWarning(what + " could not be patched (game update?): " + e.Message); }
        }
/// <summary>
/// Swaps every Behaviour.enabled setter call for SetEnabled, which takes the same instance and bool
/// from the stack.
/// </summary>
private static IEnumerable<CodeInstruction> EnabledTr(IEnumerable<CodeInstruction> ins)
        {
            MethodInfo set = AccessTools.PropertySetter(typeof(Behaviour), "enabled");
            MethodInfo rep = typeof(Patches).GetMethod("SetEnabled", BindingFlags.Static | BindingFlags.Public);
            foreach (CodeInstruction c in ins)
            {
                if (c.Calls(set))
                {
                    CodeInstruction w = new CodeInstruction(OpCodes.Call, rep);
                    w.labels.AddRange(c.labels);
                    w.blocks.AddRange(c.blocks);
                    yield return w;
                    continue;
                }
                yield return c;
            }
        }
/// <summary>
/// With the crosshair option on, an enabled write is held rather than made. A later write to the
/// same behaviour replaces the held value, and a write to another behaviour flushes the held one
/// first, so enabling and then disabling one behaviour ends as a single disable. With the option
/// off, any held write is flushed first, which keeps the order.
/// </summary>
public static void SetEnabled(Behaviour b, bool v)
        {
            if (!TweaksPlugin.CrosshairFix)
            {
                if (pend) FlushEnabled();
                b.enabled = v;
                return;
            }
            if (pend && !object.ReferenceEquals(pendB, b)) FlushEnabled();
            pendB = b;
            pendV = v;
            pend = true;
        }
/// <summary>
/// Makes the held write, skipping a behaviour Unity has destroyed and a value it already has.
/// </summary>
public static void FlushEnabled()
        {
            if (!pend) return;
            pend = false;
            if (pendB && pendB.enabled != pendV) pendB.enabled = pendV;
            pendB = null;
        }
/// <summary>
/// Outside menus, lets LobbyController.Update run at most once per configured interval of unscaled
/// time.
/// </summary>
private static bool LobbyPre()
        {
            if (!TweaksPlugin.LobbyThrottle || TweaksPlugin.InMenu) return true;
            float t = Time.unscaledTime;
            if (t < lobbyNext) return false;
            lobbyNext = t + TweaksPlugin.LobbyInterval;
            return true;
        }
/// <summary>
/// Lets the Steam API's LateUpdate run at most once every 0.5 s of unscaled time.
/// </summary>
private static bool SteamCheckPre()
        {
            if (!TweaksPlugin.SteamCheckThrottle) return true;
            float t = Time.unscaledTime;
            if (t < steamCheckNext) return false;
            steamCheckNext = t + 0.5f;
            return true;
        }
/// <summary>
/// Opcode decode tables for HarmlessInit, indexed by opcode byte, with flags marking which entries
/// exist.
/// </summary>
private static System.Reflection.Emit.OpCode[] op1;
        private static System.Reflection.Emit.OpCode[] op2;
        private static bool[] has1;
        private static bool[] has2;
        /// <summary>
        /// Unity value types whose members a static constructor may call and still count as
        /// harmless.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> UnityNumbers = new System.Collections.Generic.HashSet<string>
        {
            "UnityEngine.Vector2",
            "UnityEngine.Vector3",
            "UnityEngine.Vector4",
            "UnityEngine.Color",
            "UnityEngine.Color32",
            "UnityEngine.Mathf",
            "UnityEngine.Vector2Int",
            "UnityEngine.Vector3Int"
        };
/// <summary>
/// Compares strings by reference and uses the identity hash, so two equal texts in different
/// instances are different members.
/// </summary>
private sealed class RefCmp : IEqualityComparer<string>
        {
            public bool Equals(string a, string b)
            {
                return object.ReferenceEquals(a, b);
            }
            public int GetHashCode(string s)
            {
                return RuntimeHelpers.GetHashCode(s);
            }
        }
/// <summary>
/// Key equality by the reference of each part. C is null in Join2 keys and is then left out of the
/// hash, and two nulls compare equal.
/// </summary>
private sealed class K3Cmp : IEqualityComparer<K3>
        {
            public bool Equals(K3 x, K3 y)
            {
                return object.ReferenceEquals(x.A, y.A) && object.ReferenceEquals(x.B, y.B) && object.ReferenceEquals(x.C, y.C);
            }
            public int GetHashCode(K3 k)
            {
                int hash = RuntimeHelpers.GetHashCode(k.A) * 31 + RuntimeHelpers.GetHashCode(k.B);
                if (k.C != null) return hash * 31 + RuntimeHelpers.GetHashCode(k.C);
                return hash;
            }
        }
/// <summary>
/// A recorded FOV tween and the game time at which it should end.
/// </summary>
private struct FovT
        {
            public Tween T;
            public float End;
        }
/// <summary>
/// Join cache key made of two or three string parts.
/// </summary>
private struct K3
        {
            public string A;
            public string B;
            public string C;
        }
}
}
