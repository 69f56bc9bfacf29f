/*
 * Applies and reverts a set of runtime performance tweaks from a component that runs early in the
 * frame. Update ticks Fullbright every frame and runs any pruning that a scene load scheduled. It
 * then runs Housekeeping at most every half second, or sooner when settings are flagged Dirty or
 * the camera count changes; a Dirty pass also re-applies the setting-driven steps. Each tweak
 * records the game's own state the first time it applies, in fields, and puts that state back when
 * its setting is turned off. The static SceneLoaded and SceneUnloaded hooks keep a per-scene
 * record of mouse-handler components, which decides whether SendMouseEvents stays in the player
 * loop. SceneLoaded also triggers pruning of destroyed objects and dead subscribers from input
 * callbacks and from the FishNet connection lists, object tables and manager events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GalroBex;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Scripting;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UltimateTweaks
{
    /// <summary>
    /// Housekeeping component for the tweaks.
    /// </summary>
    [DefaultExecutionOrder(-31000)]
    internal sealed class Keeper : MonoBehaviour
    {
        /// <summary>Settings changed: full housekeeping on the next Update.</summary>
        public static bool Dirty = true;

        /// <summary>
        /// Camera count seen on the last pass. A camera being added or removed makes the counts
        /// differ, which forces a pass before the half-second interval is up.
        /// </summary>
        int lastCamCount = -1;

        void Update()
        {
            // Unscaled time keeps the interval and the delayed prune running while Time.timeScale
            // is 0.
            float t = Time.unscaledTime;
            Fullbright.Tick();

            // deadAgainAt is set by SceneLoaded to four seconds after a load, and 0 means nothing
            // is scheduled. It is cleared before the prune runs, so each load gets exactly one
            // delayed second pass.
            if (deadAgainAt > 0 && t >= deadAgainAt)
            {
                deadAgainAt = 0;
                DeadInput();
                DeadNet();
            }

            // Example: with Dirty false, next 10.5, t 10.2 and the same camera count, the pass is
            // skipped; at t 10.5, or after a camera appears, it runs.
            if (!Dirty && t < next && Camera.allCamerasCount == lastCamCount) return;
            lastCamCount = Camera.allCamerasCount;
            // Dirty is read and cleared before the work starts, so a setting change flagged while
            // Housekeeping runs is kept for a later pass and not lost.
            bool full = Dirty;
            Dirty = false;
            next = t + 0.5f;
            // An exception ends the rest of this pass; the steps after the failing one wait until
            // the next attempt.
            try { Housekeeping(full); }
            catch (Exception e)
            {
                TweaksPlugin.L.LogWarning("Housekeeping: " + e.Message);
                next = t + 5f; // an unexpected object cannot spam the log
            }
        }

        void LateUpdate() { Patches.FlushEnabled(); }

        /// <summary>
        /// A full pass applies the settings that change only on demand, such as the player loop,
        /// job threads and GC slice. Camera, depth, doll and tag handling run on every pass so that
        /// new cameras and players are caught.
        /// </summary>
        void Housekeeping(bool full)
        {
            if (full)
            {
                MouseEvents();
                JobWorkers();
                GcSteps();
                Fullbright.Refresh();
                // Unity's bool conversion is false for destroyed cameras, so their saved paths are
                // dropped here.
                camPaths.RemoveAll(kv => !kv.Key);
            }

            if (TweaksPlugin.Forward)
            {
                foreach (Camera c in Camera.allCameras)
                {
                    // A camera already switched reports Forward as its actual path and is skipped,
                    // so it is not recorded again on each pass.
                    if (!WorldCamera(c)) continue;
                    RenderingPath actual = c.actualRenderingPath;
                    if (actual != RenderingPath.DeferredShading) continue;
                    // The camera's own renderingPath is stored rather than the resolved one, so
                    // UsePlayerSettings comes back as UsePlayerSettings on restore.
                    camPaths.Add(new KeyValuePair<Camera, RenderingPath>(c, c.renderingPath));
                    c.renderingPath = RenderingPath.Forward;
                }
            }
            else if (camPaths.Count > 0)
            {
                // Restores only cameras that still exist, and only after the setting is turned
                // off.
                foreach (KeyValuePair<Camera, RenderingPath> kv in camPaths)
                    if (kv.Key) kv.Key.renderingPath = kv.Value;
                camPaths.Clear();
            }
            // Between full passes, destroyed cameras are pruned only once the list passes 32
            // entries, which bounds its growth.
            if (camPaths.Count > 32) camPaths.RemoveAll(kv => !kv.Key);
            Depth();
            Doll(full);
            OwnTag();
        }

        /// <summary>
        /// Static, so the game's original slice survives this component being recreated; gcSet says
        /// whether gcOrig holds a captured value.
        /// </summary>
        static ulong gcOrig;
        static bool gcSet;

        /// <summary>Smaller incremental garbage collector steps, the game's own value put back when off.</summary>
        void GcSteps()
        {
            // When the setting is off or the collector is not incremental, a captured value is put
            // back once and the capture is forgotten.
            if (TweaksPlugin.GcSteps && GarbageCollector.isIncremental)
            {
                if (!gcSet)
                {
                    gcOrig = GarbageCollector.incrementalTimeSliceNanoseconds;
                    gcSet = true;
                    // Dividing nanoseconds by 1e6 gives milliseconds; for example, 3,000,000 ns
                    // prints as "3".
                    GalroBexPlugin.Note("GcSmallSteps: the game allows the garbage collector " + (gcOrig / 1e6).ToString("0.##") + " ms per frame; now "
                                            + (TweaksPlugin.GcStepNs / 1e6).ToString("0.##") + " ms");
                }
                // Written only when it differs, which also re-applies the value if the game
                // changed it since.
                if (GarbageCollector.incrementalTimeSliceNanoseconds != TweaksPlugin.GcStepNs)
                    GarbageCollector.incrementalTimeSliceNanoseconds = TweaksPlugin.GcStepNs;
            }
            else if (gcSet)
            {
                GarbageCollector.incrementalTimeSliceNanoseconds = gcOrig;
                gcSet = false;
            }
        }

        /// <summary>
        /// -1 means no original count is held; it is captured on the first enable and reset after
        /// restore, so a later enable captures afresh.
        /// </summary>
        static int jobOrig = -1;

        /// <summary>Limits the job worker threads, the game's own count put back when off.</summary>
        void JobWorkers()
        {
            if (TweaksPlugin.JobLimit)
            {
                int max = JobsUtility.JobWorkerMaximumCount;
                // Example: JobCount 12 with a maximum of 7 gives 7, and a negative count gives 0.
                int want = Mathf.Clamp(TweaksPlugin.JobCount, 0, max);
                int now = JobsUtility.JobWorkerCount;
                if (jobOrig < 0)
                {
                    jobOrig = now;
                    GalroBexPlugin.Note("JobWorkerLimit: the game runs " + now + " job worker threads (maximum " + max + ")");
                }
                if (now != want)
                {
                    JobsUtility.JobWorkerCount = want;
                    GalroBexPlugin.Note("JobWorkerLimit: now " + want);
                }
            }
            else if (jobOrig >= 0)
            {
                JobsUtility.JobWorkerCount = jobOrig;
                GalroBexPlugin.Note("JobWorkerLimit: back to " + jobOrig);
                jobOrig = -1;
            }
        }

        /// <summary>
        /// Animators disabled by Doll, held by reference so only those are re-enabled.
        /// </summary>
        readonly List<Behaviour> dollAnim = new List<Behaviour>();
        /// <summary>
        /// Cameras switched to forward rendering, each with the path it had before. Entries for
        /// destroyed cameras stay until pruned, and a camera can appear twice if the game set it
        /// back to deferred.
        /// </summary>
        readonly List<KeyValuePair<Camera, RenderingPath>> camPaths = new List<KeyValuePair<Camera, RenderingPath>>();

        /// <summary>Cameras given a depth texture, kept live so they can be unset.</summary>
        readonly List<Camera> camDepth = new List<Camera>();

        /// <summary>
        /// Cameras switched to forward rendering get a depth texture; it is
        /// taken off again when forward rendering is switched off.
        /// </summary>
        internal void Depth()
        {
            if (TweaksPlugin.Forward)
            {
                // camPaths was filled earlier in the same pass, so depth follows the forward
                // switch without a frame's delay.
                for (int i = 0; i < camPaths.Count; i++)
                {
                    Camera c = camPaths[i].Key;
                    // Cameras that already had depth are not recorded, so switching off never takes away
                    // depth the game set itself.
                    if (c != null && (c.depthTextureMode & DepthTextureMode.Depth) == 0)
                    {
                        c.depthTextureMode |= DepthTextureMode.Depth;
                        camDepth.Add(c);
                    }
                }
            }
            else if (camDepth.Count > 0)
            {
                for (int i = 0; i < camDepth.Count; i++)
                    if (camDepth[i] != null) camDepth[i].depthTextureMode &= ~DepthTextureMode.Depth;
                camDepth.Clear(); // nothing else is ours to touch
            }
            // Same 32-entry cap as camPaths, pruning destroyed cameras only once the list grows
            // past it.
            if (camDepth.Count > 32) camDepth.RemoveAll(c => c == null);
        }

        /// <summary>
        /// A camera that renders the world: no target texture, the default
        /// layer in its mask or parented under a player, and not under a canvas.
        /// </summary>
        internal static bool WorldCamera(Camera c)
        {
            // cullingMask bit 0 is layer 0. For example, a camera that draws only the UI layer and
            // sits under no FirstPersonController is not a world camera.
            return c.targetTexture == null
                && ((c.cullingMask & 1) != 0 || c.GetComponentInParent<FirstPersonController>() != null)
                && c.GetComponentInParent<Canvas>() == null;
        }

        /// <summary>
        /// Unscaled time at which the next periodic pass may run.
        /// </summary>
        float next;
        // Only the local player's tag canvas is switched off, and put back
        // when the settings change.
        Canvas ownTag;
        /// <summary>
        /// The player the tag search last ran for. It is set even when no canvas is found, so the
        /// search is not repeated every pass for the same player.
        /// </summary>
        FirstPersonController ownTagOwner;

        /// <summary>Only the local player's own screen tag, once found.</summary>
        void OwnTag()
        {
            FirstPersonController local = Settings.Instance != null ? Settings.Instance.localPlayer : null;
            // When the setting is off, there is no local player or the player changed, any
            // disabled canvas is re-enabled and forgotten. The method then returns, or carries on
            // to search for the new player.
            if (!TweaksPlugin.OwnTagCanvasOff || local == null || local != ownTagOwner)
            {
                if (ownTag) ownTag.enabled = true;
                ownTag = null;
                ownTagOwner = null;
                if (!TweaksPlugin.OwnTagCanvasOff || local == null) return;
            }
            if (ownTagOwner == local) return;
            ownTagOwner = local;
            VisualInfo vi = local.transform.root.GetComponentInChildren<VisualInfo>(true);
            // Requires vi.IsOwner, and returns with ownTagOwner already set, so a miss is not
            // retried until the player changes.
            if (vi == null || !vi.IsOwner) return;
            Canvas c = vi.GetComponentInParent<Canvas>();
            // Only an enabled canvas inside the local player's root is disabled, so re-enabling it
            // later touches only what was switched off here.
            if (c != null && c.enabled && c.transform.IsChildOf(local.transform.root))
            {
                c.enabled = false;
                ownTag = c;
            }
        }
        GameObject dollRoot;
        bool dollIdle;
        readonly List<SkinnedMeshRenderer> dollSkin = new List<SkinnedMeshRenderer>();
        Camera[] dollCams;
        /// <summary>
        /// Static, and set back to true by SceneLoaded, so the costly name lookup runs at most once
        /// per scene load and only on a full pass.
        /// </summary>
        static bool searchDoll = true;

        void Doll(bool full)
        {
            // The preview doll is kept behind a render texture; while none
            // of its cameras is active and no menu is open, its animators
            // and its offscreen skin updates are switched off.
            if (dollRoot == null && full && searchDoll)
            {
                searchDoll = false;
                // Finds the object named HostGameCamera, then its child Preview. The cameras
                // collected include inactive ones across the host's whole root.
                GameObject host = GameObject.Find("HostGameCamera");
                Transform t = host != null ? host.transform.Find("Preview") : null;
                dollRoot = t != null ? t.gameObject : null;
                dollCams = dollRoot != null ? host.transform.root.GetComponentsInChildren<Camera>(true) : null;
            }
            if (dollRoot == null) return;
            // With no cameras found the doll counts as drawn, so it is never idled.
            bool drawn = TweaksPlugin.InMenu || dollCams == null;
            if (dollCams != null) foreach (Camera c in dollCams)
                if (c && c.isActiveAndEnabled) { drawn = true; break; }
            bool idle = TweaksPlugin.PreviewDollIdle && !drawn;
            // Acts only on transitions: entering idle records what it switches off, and leaving
            // idle restores exactly that. In between nothing is touched.
            if (idle && !dollIdle)
            {
                // Only animators that were actually enabled, remembered by
                // reference so they can be put back.
                foreach (Animator a in dollRoot.GetComponentsInChildren<Animator>(true))
                    if (a.enabled) { a.enabled = false; dollAnim.Add(a); }
                foreach (SkinnedMeshRenderer r in dollRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (r.updateWhenOffscreen) { r.updateWhenOffscreen = false; dollSkin.Add(r); }
                dollIdle = true;
            }
            else if (!idle && dollIdle)
            {
                // Entries destroyed meanwhile are skipped by the bool check.
                foreach (Behaviour a in dollAnim) if (a) a.enabled = true;
                dollAnim.Clear();
                foreach (SkinnedMeshRenderer r in dollSkin) if (r) r.updateWhenOffscreen = true;
                dollSkin.Clear();
                dollIdle = false;
            }
        }

        // ---------------------------------------------------------------
        // Idle mouse-event scanning
        // ---------------------------------------------------------------

        static bool mouseRemoved;
        /// <summary>
        /// The removed system, the type of the phase it came from and its index there, kept for
        /// reinsertion.
        /// </summary>
        static PlayerLoopSystem mouseSys;
        static Type mousePhase;
        static int mouseIndex;
        static Type[] mouseHandlerTypes;

        void MouseEvents()
        {
            // Removal is wanted only when the setting is on and no recorded scene holds a mouse
            // handler. Nothing is rebuilt while the loop already matches.
            bool want = TweaksPlugin.MouseEventsOff && !LiveMouseHandlers();
            if (want == mouseRemoved) return;
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            // The phase array is cloned and edited, then the whole loop is written back with
            // SetPlayerLoop.
            PlayerLoopSystem[] phases = (PlayerLoopSystem[])loop.subSystemList.Clone();
            if (want)
            {
                for (int i = 0; i < phases.Length; i++)
                {
                    PlayerLoopSystem[] subs = phases[i].subSystemList;
                    if (subs == null) continue;
                    // Matched by type name. The first phase holding it is used; if no phase has
                    // it, mouseRemoved stays false and the search repeats on the next full pass.
                    int si = Array.FindIndex(subs, s => s.type != null && s.type.Name == "SendMouseEvents");
                    if (si < 0) continue;
                    mouseSys = subs[si];
                    mousePhase = phases[i].type;
                    mouseIndex = si;
                    List<PlayerLoopSystem> kid = subs.ToList();
                    kid.RemoveAt(si);
                    phases[i].subSystemList = kid.ToArray();
                    mouseRemoved = true;
                    break;
                }
            }
            else
            {
                for (int i = 0; i < phases.Length; i++)
                {
                    if (phases[i].type != mousePhase || phases[i].subSystemList == null) continue;
                    List<PlayerLoopSystem> kid = phases[i].subSystemList.ToList();
                    // The system was already put back by someone else, so only the flag is reset
                    // and the loop is left as it is.
                    if (kid.Any(s => s.type == mouseSys.type))
                    {
                        mouseRemoved = false;
                        return;
                    }
                    // Math.Min keeps the index in range if the phase shrank; for example, index 5
                    // in a phase now holding 3 systems appends at 3.
                    kid.Insert(Math.Min(mouseIndex, kid.Count), mouseSys);
                    phases[i].subSystemList = kid.ToArray();
                    mouseRemoved = false;
                    break;
                }
            }
            loop.subSystemList = phases;
            PlayerLoop.SetPlayerLoop(loop);
        }

        /// <summary>
        /// Loaded non-framework types that declare a mouse event message,
        /// found once and cached.
        /// </summary>
        static Type[] MouseTypes()
        {
            // Cached after the first scan, so assemblies loaded later are not looked at.
            if (mouseHandlerTypes != null) return mouseHandlerTypes;
            List<Type> list = new List<Type>();
            string[] names = { "OnMouseDown", "OnMouseUp", "OnMouseEnter", "OnMouseExit", "OnMouseOver", "OnMouseDrag", "OnMouseUpAsButton" };
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string an = a.GetName().Name;
                // Runtime, engine and loader assemblies are skipped by name prefix, and Unity.*
                // packages too, except Unity.VisualScripting.
                if (an.StartsWith("System") || an == "mscorlib" || an == "netstandard" || an.StartsWith("UnityEngine")
                    || an.StartsWith("Mono") || an.StartsWith("BepInEx") || an == "0Harmony") continue;
                if (an.StartsWith("Unity.") && !an.StartsWith("Unity.VisualScripting")) continue;
                Type[] ts;
                // On a partial load failure the types that did load are still scanned; any other
                // failure skips the assembly.
                try { ts = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { ts = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (Type t in ts)
                {
                    if (t.IsAbstract || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                    foreach (string n in names)
                    {
                        // Only parameterless methods declared on the type itself are matched. A
                        // subclass is still found by GetComponentInChildren on its base type.
                        if (t.GetMethod(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null)
                        {
                            list.Add(t);
                            break;
                        }
                    }
                }
            }
            return mouseHandlerTypes = list.ToArray();
        }

        static bool HasHandlers(Scene sc)
        {
            Type[] types = MouseTypes();
            // No handler types, or an invalid or unloaded scene, counts as having none.
            if (types.Length == 0 || !sc.IsValid() || !sc.isLoaded) return false;
            foreach (GameObject g in sc.GetRootGameObjects())
                foreach (Type t in types)
                {
                    // Each root is searched with inactive children included. A failing lookup is
                    // logged once and the scan goes on to the next type.
                    try { if (g.GetComponentInChildren(t, true) != null) return true; }
                    catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "HasHandlers", 324); }
                }
            return false;
        }

        /// <summary>Records the new scene's mouse handlers and prunes dead
        /// callbacks now and again a few seconds later.</summary>
        public static void SceneLoaded(Scene sc)
        {
            // A newly loaded scene may hold the preview doll again, so the next full pass searches
            // for it.
            searchDoll = true;
            try { sceneHasHandlers[sc.handle] = HasHandlers(sc); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "SceneLoaded", 327); }
            DeadInput();
            DeadNet();
            deadAgainAt = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// Drops destroyed objects from a connection's owned set and counts them. If FirstObject
        /// now points at a destroyed object, SetFirstObject is invoked by reflection, and only when
        /// it takes no parameters.
        /// </summary>
        static void PruneOwned(NetworkConnection c)
        {
            if (c == null || c.Objects == null || c.Objects.Count == 0) return;
            int n = c.Objects.RemoveWhere(isGone);
            if (n == 0) return;
            deadNetRemoved += n;
            NetworkObject first = c.FirstObject;
            // The object cast separates a true null, which is left alone, from a reference to a
            // destroyed Unity object.
            if ((object)first != null && first == null)
            {
                if (setFirst == null) setFirst = AccessTools.Method(typeof(NetworkConnection), "SetFirstObject", Type.EmptyTypes);
                if (setFirst != null && setFirst.GetParameters().Length == 0) setFirst.Invoke(c, null);
            }
        }

        /// <summary>
        /// Unity's overloaded == treats destroyed objects as null. The predicate is cached so each
        /// call reuses one delegate.
        /// </summary>
        static readonly Predicate<NetworkObject> isGone = o => o == null;
        /// <summary>
        /// Scratch list: keys are collected first because removing from a dictionary while
        /// enumerating it throws.
        /// </summary>
        static readonly List<int> goneIds = new List<int>();
        /// <summary>
        /// Per-type field caches passed to EffectPrefabs.Fields with each type and a filter.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> eventsOf = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, FieldInfo[]> listsOf = new Dictionary<Type, FieldInfo[]>();

        static void PruneLists(object objects)
        {
            if (objects == null) return;
            // The filter matches these three exact field types only, so subclasses or other
            // collections of NetworkObject are not pruned.
            foreach (FieldInfo f in EffectPrefabs.Fields(listsOf, objects.GetType(),
                ft => ft == typeof(List<NetworkObject>) || ft == typeof(HashSet<NetworkObject>) || ft == typeof(Dictionary<int, NetworkObject>)))
            {
                object v = f.GetValue(objects);
                if (v == null) continue;
                List<NetworkObject> l = v as List<NetworkObject>;
                if (l != null)
                {
                    if (l.Count > 0) deadNetRemoved += l.RemoveAll(isGone);
                    continue;
                }
                HashSet<NetworkObject> h = v as HashSet<NetworkObject>;
                if (h != null)
                {
                    if (h.Count > 0) deadNetRemoved += h.RemoveWhere(isGone);
                    continue;
                }
                Dictionary<int, NetworkObject> d = v as Dictionary<int, NetworkObject>;
                if (d != null && d.Count > 0)
                {
                    goneIds.Clear();
                    foreach (var kv in d) if (kv.Value == null) goneIds.Add(kv.Key);
                    foreach (int i in goneIds) d.Remove(i);
                    deadNetRemoved += goneIds.Count;
                    goneIds.Clear();
                }
            }
        }

        /// <summary>
        /// A static callback or a plain object target is kept. A Unity target is dropped when
        /// destroyed, and so is a closure whose type name contains DisplayClass and whose
        /// &lt;&gt;4__this field holds a destroyed Unity object.
        /// </summary>
        static bool OwnerGone(Delegate d)
        {
            object t = d.Target;
            if (t == null) return false; // static callback, no object behind it
            UnityEngine.Object uo = t as UnityEngine.Object;
            if ((object)uo != null) return uo == null; // Unity's destroyed-object test
            Type et = t.GetType();
            if (et.Name.IndexOf("DisplayClass", StringComparison.Ordinal) < 0) return false;
            FieldInfo th = et.GetField("<>4__this", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (th == null) return false;
            UnityEngine.Object owner = th.GetValue(t) as UnityEngine.Object;
            // The object cast keeps closures that capture no Unity object, and drops only those
            // whose captured object was destroyed.
            return (object)owner != null && owner == null;
        }

        static void PruneEvents(object manager)
        {
            if (manager == null) return;
            foreach (FieldInfo f in EffectPrefabs.Fields(eventsOf, manager.GetType(), ft => typeof(Delegate).IsAssignableFrom(ft)))
            {
                Delegate d = f.GetValue(manager) as Delegate;
                if (d == null) continue;
                Delegate keep = d;
                int removed = 0;
                // Dead entries are removed from the running keep copy, and the field is written
                // back only if at least one went.
                foreach (Delegate e in d.GetInvocationList())
                {
                    if (!OwnerGone(e)) continue;
                    keep = Delegate.Remove(keep, e);
                    removed++;
                }
                if (removed > 0)
                {
                    f.SetValue(manager, keep);
                    deadNetRemoved += removed;
                }
            }
        }

        static void DeadNet()
        {
            // Does nothing unless the DeadNetOff setting is on.
            if (!TweaksPlugin.DeadNetOff) return;
            try
            {
                NetworkManager nm = InstanceFinder.NetworkManager;
                if (nm == null) return;
                // Reset per run; the helpers add to it, and the total feeds the log line below.
                deadNetRemoved = 0;
                // The connection containers (owned, clients) and then whatever
                // else refers to a destroyed object in the network library's
                // list fields, and the events of destroyed subscribers.
                if (nm.ClientManager != null)
                {
                    PruneOwned(nm.ClientManager.Connection);
                    foreach (var kv in nm.ClientManager.Clients) PruneOwned(kv.Value);
                }
                if (nm.ServerManager != null)
                    foreach (var kv in nm.ServerManager.Clients) PruneOwned(kv.Value);
                // Destroyed objects still waiting in the server objects'
                // pending-destroy table.
                if (nm.ServerManager != null && nm.ServerManager.Objects != null)
                {
                    // Looked up once by name on the type of the first server objects seen, then
                    // reused.
                    if (pendingField == null) pendingField = AccessTools.Field(nm.ServerManager.Objects.GetType(), "_pendingDestroy");
                    Dictionary<int, NetworkObject> pending = pendingField != null
                        ? pendingField.GetValue(nm.ServerManager.Objects) as Dictionary<int, NetworkObject> : null;
                    if (pending != null && pending.Count > 0)
                    {
                        goneIds.Clear();
                        foreach (var kv in pending) if (kv.Value == null) goneIds.Add(kv.Key);
                        foreach (int i in goneIds) pending.Remove(i);
                        deadNetRemoved += goneIds.Count;
                        goneIds.Clear();
                    }
                }
                if (nm.ClientManager != null) PruneLists(nm.ClientManager.Objects);
                if (nm.ServerManager != null) PruneLists(nm.ServerManager.Objects);
                PruneEvents(nm.SceneManager);
                PruneEvents(nm.TimeManager);
                PruneEvents(nm.ClientManager);
                PruneEvents(nm.ServerManager);
                GameManager gm = GameManager.Instance;
                if (gm != null)
                {
                    foreach (NetworkConnection c in gm.ConnectionsToStartGame) PruneOwned(c);
                    foreach (NetworkConnection c in gm.NetworkConnectionsReady) PruneOwned(c);
                }
                // Logged at most three times, with the third note saying so. A failure sets the
                // counter to 3, so it warns once and silences later notes.
                if (deadNetRemoved > 0 && deadNetLogged < 3)
                {
                    deadNetLogged++;
                    GalroBexPlugin.Note("DeadNetworkObjects: " + deadNetRemoved + " destroyed objects and dead subscribers taken off the network library's lists (owned, spawned, pending destroy, events)"
                                            + (deadNetLogged == 3 ? " (not logged again)" : ""));
                }
            }
            catch (Exception e)
            {
                if (deadNetLogged < 3)
                {
                    deadNetLogged = 3;
                    TweaksPlugin.L.LogWarning("DeadNetworkObjects: could not read the lists (" + e.Message + "); nothing changed");
                }
            }
        }

        static int deadNetLogged;
        static int deadNetRemoved;
        static int deadInputLogged;
        /// <summary>
        /// Unscaled time of the pending second prune; 0 means none is pending.
        /// </summary>
        static float deadAgainAt;
        /// <summary>
        /// Cached reflection handles, resolved on first use by PruneOwned and DeadNet.
        /// </summary>
        static MethodInfo setFirst;
        static FieldInfo pendingField;

        static void DeadInput()
        {
            if (!TweaksPlugin.DeadInputOff) return;
            try
            {
                int scanned, removed;
                // The scanned and removed counts come back through the out parameters and feed
                // only the log.
                InputCallbacks.Scan(true, out scanned, out removed);
                if (removed > 0 && deadInputLogged < 3)
                {
                    deadInputLogged++;
                    GalroBexPlugin.Note("DeadInputCallbacks: " + removed + " of " + scanned + " input callbacks belonged to destroyed objects and were taken off"
                                            + (deadInputLogged == 3 ? " (not logged again)" : ""));
                }
            }
            catch (Exception e)
            {
                // Same three-note limit as DeadNet; a failure uses it up so the warning appears
                // once.
                if (deadInputLogged < 3)
                {
                    deadInputLogged = 3;
                    TweaksPlugin.L.LogWarning("DeadInputCallbacks: could not read the input callbacks (" + e.Message + "); nothing changed");
                }
            }
        }

        /// <summary>
        /// Forgetting an unloaded scene lets its handlers stop keeping mouse events on; MouseEvents
        /// rechecks only on a full pass.
        /// </summary>
        public static void SceneUnloaded(Scene sc) { sceneHasHandlers.Remove(sc.handle); }
        /// <summary>
        /// Keyed by scene handle, with true when the scene holds at least one mouse-handler
        /// component.
        /// </summary>
        static readonly Dictionary<int, bool> sceneHasHandlers = new Dictionary<int, bool>();
        static bool ownSceneChecked;

        /// <summary>
        /// True when any recorded scene holds a mouse handler; the first call
        /// also records this object's scene and every scene already loaded.
        /// </summary>
        bool LiveMouseHandlers()
        {
            // Seeds the record once; scenes loaded later are recorded by SceneLoaded. The
            // ContainsKey check avoids rescanning a scene already recorded, including this
            // object's own scene.
            if (!ownSceneChecked)
            {
                ownSceneChecked = true;
                try
                {
                    sceneHasHandlers[gameObject.scene.handle] = HasHandlers(gameObject.scene);
                    for (int i = 0; i < SceneManager.sceneCount; i++)
                    {
                        Scene sc = SceneManager.GetSceneAt(i);
                        if (!sceneHasHandlers.ContainsKey(sc.handle)) sceneHasHandlers[sc.handle] = HasHandlers(sc);
                    }
                }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "LiveMouseHandlers", 431); }
            }
            foreach (KeyValuePair<int, bool> kv in sceneHasHandlers)
                if (kv.Value) return true;
            return false;
        }
    }
}
