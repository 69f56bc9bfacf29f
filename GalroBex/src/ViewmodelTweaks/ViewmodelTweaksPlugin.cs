/*
 * Applies per-weapon viewmodel settings and can draw the local player's held weapon with the main
 * camera instead of the weapon camera. Awake binds ten weapon slots and the view settings, carries
 * values over from older config layouts, and patches the game's bullet-trail RPCs, Weapon.Awake
 * and DualLauncher.Update. Each LateUpdate restores the weapon holder, finds the slot of the held
 * object and applies it, then switches single-camera mode on or off. In that mode, steps inserted
 * into Unity's PostLateUpdate phase scale and shift the BobPosition transform before skinned
 * meshes update and restore it after rendering, with a PreCull hook as fallback. A per-frame check
 * turns the second camera back on only while the player's own loose effects are alive, a held
 * weapon shows particles, or a melee weapon is held; own bullet trails are remapped into the
 * scaled view. All state is static and shared by the hooks, loop steps and Unity messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.LowLevel;

namespace ViewmodelTweaks
{
    /// <summary>
    /// The menu plugin is only a soft dependency: load order follows it when present, and Hide
    /// checks for it before touching Menu.
    /// </summary>
    [BepInPlugin("brarafen.straftat.viewmodeltweaks", "ViewmodelTweaks", "2.0.6")]
    [BepInDependency("kestrel.straftat.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class ViewmodelTweaksPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id that View.Install patches under.
        /// </summary>
        public const string Guid = "brarafen.straftat.viewmodeltweaks";
        public const string Name = "ViewmodelTweaks";
        public const string Version = "2.0.6";
        /// <summary>
        /// Number of "Weapon N" config sections bound in Awake, so ten weapons can have their own
        /// settings.
        /// </summary>
        internal const int MaxSlots = 10;

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Detail;
        /// <summary>
        /// Slot currently applied to the weapon camera; null means View's own FOV and offset are in
        /// force.
        /// </summary>
        private static Slot _shown;
        /// <summary>
        /// Local player's PlayerPickup, found once by Held and then reused.
        /// </summary>
        private static PlayerPickup _me;
        internal static ConfigEntry<bool> OneCamera;
        internal static ConfigEntry<bool> HideEffects;
        /// <summary>
        /// Camera that owns the weapon camera as a child; it draws the weapon while single-camera
        /// mode is on.
        /// </summary>
        private static Camera _main;
        /// <summary>
        /// BobPosition child of the main camera's transform; Pose scales and shifts it and Unpose
        /// restores it.
        /// </summary>
        private static Transform _bob;
        /// <summary>
        /// Weapon camera the mode was last set up for; a different weapon camera forces a rebind in
        /// SyncOneCamera.
        /// </summary>
        private static Camera _second;
        private static bool _oneOn;
        /// <summary>
        /// True while _bob holds posed values; every path that needs the real transform calls
        /// Unpose first.
        /// </summary>
        private static bool _posed;
        private static bool _hooked;
        /// <summary>
        /// One flag shared by several warnings, so only the first of them is logged per session.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Bob's local position and scale as saved by Pose, written back by Unpose.
        /// </summary>
        private static Vector3 _bobPos;
        private static Vector3 _bobScale;
        /// <summary>
        /// Bit mask of the held-weapon layer; 0 means not computed yet.
        /// </summary>
        private static int _heldLayerBit;
        /// <summary>
        /// Consecutive LateUpdates in which the inserted pose step did not run; past 5 the loop is
        /// given up on.
        /// </summary>
        private static int _loopTries;
        private static bool _loopIn;
        private static bool _loopBroken;
        /// <summary>
        /// Number of entries used in _born and _loose; each buffer is filled from index 0 up.
        /// </summary>
        private static int _bornCount;
        private static int _looseCount;
        /// <summary>
        /// Frame counts with the second camera off and on, reported and reset by ModeReport.
        /// </summary>
        private static int _framesOne;
        private static int _framesTwo;
        /// <summary>
        /// True when the second camera is needed this frame; posing and trail remapping are skipped
        /// then.
        /// </summary>
        private static bool _two;
        /// <summary>
        /// Held objects and flags from the last TrackHeld run, used to detect a change.
        /// </summary>
        private static GameObject _heldR;
        private static GameObject _heldL;
        private static bool _heldHide;
        private static bool _heldFx;
        private static bool _heldOne;
        private static bool _heldMelee;
        private static int _trailCount;
        /// <summary>
        /// True only while a patched trail RPC runs for the owner, so TrailBorn takes only those
        /// trails.
        /// </summary>
        private static bool _ownSpawn;
        /// <summary>
        /// True when no separate trail step was inserted, so PoseNow runs FrameNow itself.
        /// </summary>
        private static bool _trailsInPose;
        /// <summary>
        /// Camera pose, offset and scale of the last frame in which trails were mapped; Back
        /// inverts that mapping.
        /// </summary>
        private static bool _mapOk;
        private static Vector3 _mPos;
        private static Vector3 _mOff;
        private static Vector3 _mScale;
        private static Quaternion _mRot;

        internal static readonly List<Slot> Slots = new List<Slot>();
        /// <summary>
        /// Starts true so the first LateUpdate applies settings.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Frame in which PoseNow last ran; LateUpdate uses it to tell whether the inserted steps
        /// still run.
        /// </summary>
        private static int _poseFrame = -1;
        /// <summary>
        /// Weapon field names read by reflection in MarkEffects to find effect objects.
        /// </summary>
        private static readonly string[] EffectFields = new string[] { "ejectCaseVfx", "reloadEjectVfx", "muzzleFlash", "muzzleFlash2", "grenadeSmoke" };
        /// <summary>
        /// Effect fields found per runtime weapon type, so reflection runs once per type.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> _effectFields = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Instance ids already marked; cleared once past 1024 entries, after which the
        /// GetComponent check still prevents a second OwnLoose.
        /// </summary>
        private static readonly HashSet<int> _markedFx = new HashSet<int>();
        /// <summary>
        /// Fixed buffers: new effects queued by LooseBorn, and effects on the held layer tracked
        /// until they die; entries past 64 are dropped.
        /// </summary>
        private static readonly OwnLoose[] _born = new OwnLoose[64];
        private static readonly OwnLoose[] _loose = new OwnLoose[64];
        /// <summary>
        /// Reused buffer for renderer lookups; each user clears it before returning.
        /// </summary>
        private static readonly List<Renderer> _rends = new List<Renderer>();
        /// <summary>
        /// Names already logged by HideNow and HeldParts, capped at 40 messages.
        /// </summary>
        private static readonly HashSet<string> _hidSaid = new HashSet<string>();
        /// <summary>
        /// Particle renderers this code disabled on held weapons, re-enabled by TrackHeld when what
        /// is held changes.
        /// </summary>
        private static readonly List<ParticleSystemRenderer> _heldParts = new List<ParticleSystemRenderer>();
        private static readonly List<ParticleSystemRenderer> _partBuf = new List<ParticleSystemRenderer>();
        /// <summary>
        /// Own bullet trails being remapped; more than 128 at once are not tracked.
        /// </summary>
        private static readonly Trail[] _trails = new Trail[128];
        private static readonly HashSet<int> _marked = new HashSet<int>();
        private static readonly HashSet<int> _pins = new HashSet<int>();
        /// <summary>
        /// Slot per held object instance id, null results included, so For resolves each object
        /// once.
        /// </summary>
        private static readonly Dictionary<int, Slot> SlotOf = new Dictionary<int, Slot>();

        private static readonly HashSet<string> _said = new HashSet<string>();

        /// <summary>
        /// Logs each warning text once; at most 32 distinct ones, so the log never fills.
        /// </summary>
        internal static void WarnOnce(string message)
        {
            // When the set is full, Add is not tried, so later texts are neither logged nor
            // remembered.
            if (_said.Count < 32 && _said.Add(message))
            {
                Log.LogWarning(message);
            }
        }

        internal static void Note(string message)
        {
            // The null check covers calls made before Awake binds the setting.
            if (Detail != null && Detail.Value)
            {
                Log.LogInfo(message);
            }
        }

        private static bool HidesEffects
        {
            get { return HideEffects.Value; }
        }

        /// <summary>
        /// Factor by which the weapon holder is pulled toward the camera: near clip 0.03 gives 0.3,
        /// 0.005 gives 0.1 (lower bound), 0.5 gives 1 (upper bound).
        /// </summary>
        private static float Near(Camera cam)
        {
            return Mathf.Clamp(cam.nearClipPlane * 10f, 0.1f, 1f);
        }

        private static float ViewFov()
        {
            // The held slot's FOV, or View's FOV when no slot is shown.
            Slot slot = _shown;
            return slot == null ? View.Fov.Value : slot.Fov.Value;
        }

        private static Vector3 ViewOffset()
        {
            Slot slot = _shown;
            return slot == null ? View.Offset : new Vector3(slot.X.Value, slot.Y.Value, slot.Z.Value);
        }

        /// <summary>
        /// The marker types identify this plugin's entries, so they can be removed before
        /// reinserting and never appear twice.
        /// </summary>
        private static bool IsOwnStep(PlayerLoopSystem step)
        {
            return step.type == typeof(PoseStep) || step.type == typeof(UnposeStep) || step.type == typeof(TrailStep);
        }

        private static int FindStep(List<PlayerLoopSystem> steps, string name)
        {
            return steps.FindIndex(x => x.type != null && x.type.Name == name);
        }

        /// <summary>
        /// Rebuilds Unity's player loop: removes this plugin's steps from every phase and, when on,
        /// inserts into PostLateUpdate a pose step just before UpdateAllSkinnedMeshes, an unpose
        /// step just after FinishFrameRendering, and a trail step before UpdateAllRenderers when
        /// that step comes earlier. Returns false when turning on and those anchor steps are
        /// missing, or on an exception.
        /// </summary>
        private static bool LoopSet(bool on)
        {
            try
            {
                PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
                if (loop.subSystemList == null)
                {
                    return false;
                }
                // A copy of the phase array is edited, and SetPlayerLoop applies it only when
                // something changed.
                PlayerLoopSystem[] phases = (PlayerLoopSystem[])loop.subSystemList.Clone();
                bool inserted = false;
                bool changed = false;
                for (int i = 0; i < phases.Length; i++)
                {
                    PlayerLoopSystem[] existing = phases[i].subSystemList;
                    if (existing == null)
                    {
                        continue;
                    }
                    List<PlayerLoopSystem> steps = new List<PlayerLoopSystem>(existing);
                    // Removing first keeps repeated calls from stacking duplicate steps.
                    if (steps.RemoveAll(IsOwnStep) > 0)
                    {
                        changed = true;
                    }
                    if (on && !inserted && phases[i].type != null && phases[i].type.Name == "PostLateUpdate")
                    {
                        int skinned = FindStep(steps, "UpdateAllSkinnedMeshes");
                        int finish = FindStep(steps, "FinishFrameRendering");
                        // Both anchors must exist in this order, or posing would not bracket the
                        // skinned mesh update and rendering.
                        if (skinned >= 0 && finish > skinned)
                        {
                            // The later insert goes first so the earlier one does not shift it.
                            // With skinned 3 and finish 7, Unpose lands at 8, then Pose at 3
                            // pushes the skinned step to 4 and Unpose to 9.
                            steps.Insert(finish + 1, new PlayerLoopSystem { type = typeof(UnposeStep), updateDelegate = new PlayerLoopSystem.UpdateFunction(UnposeNow) });
                            steps.Insert(skinned, new PlayerLoopSystem { type = typeof(PoseStep), updateDelegate = new PlayerLoopSystem.UpdateFunction(PoseNow) });
                            // Looked up after the inserts: an index at or after the old skinned
                            // index means renderers update after posing, so PoseNow runs the frame
                            // work; an earlier one, say 1 with skinned 3, gets its own trail step
                            // at 1.
                            int renderers = FindStep(steps, "UpdateAllRenderers");
                            _trailsInPose = renderers < 0 || renderers >= skinned;
                            if (!_trailsInPose)
                            {
                                steps.Insert(renderers, new PlayerLoopSystem { type = typeof(TrailStep), updateDelegate = new PlayerLoopSystem.UpdateFunction(FrameNow) });
                            }
                            inserted = true;
                            changed = true;
                        }
                    }
                    phases[i].subSystemList = steps.ToArray();
                }
                // Turning on without the anchors leaves Unity's loop as it was and reports
                // failure, so the caller marks the loop broken.
                if (on && !inserted)
                {
                    return false;
                }
                if (changed)
                {
                    loop.subSystemList = phases;
                    PlayerLoop.SetPlayerLoop(loop);
                }
                _loopIn = on;
                // Counts as a pose this frame, so LateUpdate's check does not count the change
                // itself as a missed step.
                _poseFrame = Time.frameCount;
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning("One Camera, frame loop: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs as the inserted step before skinned meshes update, so the arms are skinned against
        /// the scaled holder. It records the frame even when the mode is off, runs the frame work
        /// when there is no trail step, clears a leftover pose, and poses only while the main
        /// camera draws the weapon.
        /// </summary>
        private static void PoseNow()
        {
            _poseFrame = Time.frameCount;
            if (!_oneOn)
            {
                return;
            }
            if (_trailsInPose)
            {
                FrameNow();
            }
            if (_posed)
            {
                Unpose();
            }
            if (_two)
            {
                return;
            }
            Camera main = _main;
            Transform bob = _bob;
            if (main == null || bob == null || !main.isActiveAndEnabled)
            {
                return;
            }
            Pose(main, bob);
        }

        /// <summary>
        /// Runs after FinishFrameRendering, so the next frame's game code sees the holder's real
        /// transform.
        /// </summary>
        private static void UnposeNow()
        {
            if (_posed)
            {
                Unpose();
            }
        }

        /// <summary>
        /// Gives per-axis factors for drawing at the view FOV from the main camera. With main FOV
        /// 90 and view FOV 60 the ratio is tan 45 / tan 30, about 1.732; with near 0.3, x and y are
        /// about 0.52 and z is 0.3. Scaling position and size by the same near factor keeps the
        /// on-screen size while pulling the weapon closer. Fails with identity factors for a NaN,
        /// non-positive or above-50 ratio.
        /// </summary>
        private static bool Move(Camera cam, out float sx, out float sy, out float sz, out Vector3 off)
        {
            sx = sy = sz = 1f;
            off = Vector3.zero;
            float ratio = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(Mathf.Clamp(ViewFov(), 1f, 179f) * 0.5f * Mathf.Deg2Rad);
            if (float.IsNaN(ratio) || ratio <= 0f || ratio > 50f)
            {
                return false;
            }
            float near = Near(cam);
            // Mirror flips x, which turns the weapon left to right.
            sx = ratio * near * (View.Mirror.Value ? -1f : 1f);
            sy = ratio * near;
            sz = near;
            off = ViewOffset();
            return true;
        }

        /// <summary>
        /// Decides whether single-camera mode should run and brings state in line. A new weapon
        /// camera or destroyed references trigger a rebind from the weapon camera's parent. Turning
        /// on sets the layer bit, subscribes the camera hooks, marks effects on every weapon
        /// present, and inserts the loop steps once. Turning off undoes these in reverse and lets
        /// View.Apply restore the usual camera setup.
        /// </summary>
        private static void SyncOneCamera()
        {
            Camera weaponCam = View.WeaponCam;
            bool wanted = OneCamera.Value && weaponCam != null && !View.NoWeapon.Value;
            // The object casts compare references and skip Unity's destroyed-object check, so only
            // a different camera instance triggers this.
            if (wanted && ((object)weaponCam != (object)_second || _main == null || _bob == null))
            {
                if (_posed)
                {
                    Unpose();
                }
                ModeReport();
                LooseClear();
                _second = weaponCam;
                // Cleared so the turn-on block below runs again for the new camera, marking
                // weapons and logging.
                _oneOn = false;
                Transform parent = weaponCam.transform.parent;
                _main = parent != null ? parent.GetComponent<Camera>() : null;
                _bob = parent != null ? parent.Find("BobPosition") : null;
                if (_main == null || _bob == null)
                {
                    if (!_warned)
                    {
                        _warned = true;
                        Log.LogWarning("One Camera: the player's camera is not built as expected (a game update?), left off.");
                    }
                    wanted = false;
                }
            }
            if (wanted)
            {
                if (_heldLayerBit == 0)
                {
                    int layer = LayerMask.NameToLayer("HeldWeapon");
                    // Without a layer named HeldWeapon, the bit of layer 8 is used.
                    _heldLayerBit = 1 << (layer < 0 ? 8 : layer);
                }
                if (!_hooked)
                {
                    Camera.onPreCull += PreCull;
                    Camera.onPostRender += PostRender;
                    _hooked = true;
                }
                // Weapons created later are marked by the Weapon.Awake postfix and by For.
                if (!_oneOn)
                {
                    foreach (global::Weapon weapon in UnityEngine.Object.FindObjectsOfType<global::Weapon>())
                    {
                        if (weapon != null)
                        {
                            MarkEffects(weapon.gameObject);
                        }
                    }
                }
                // One attempt per session: once _loopBroken is set, no further inserts are tried
                // and PreCull drives the per-frame work.
                if (!_loopIn && !_loopBroken && !LoopSet(true))
                {
                    _loopBroken = true;
                    Log.LogWarning("One Camera: Unity's frame loop is not built as expected. Your weapon is still drawn right, your arms can be the wrong size.");
                }
                if (!_oneOn)
                {
                    _oneOn = true;
                    Note("One Camera on: the main camera draws your weapon and arms; the second camera only comes on while a loose effect of a weapon is showing.");
                }
            }
            else if (_oneOn || _hooked)
            {
                if (_posed)
                {
                    Unpose();
                }
                if (_loopIn)
                {
                    LoopSet(false);
                }
                if (_hooked)
                {
                    Camera.onPreCull -= PreCull;
                    Camera.onPostRender -= PostRender;
                    _hooked = false;
                }
                if (_oneOn)
                {
                    _oneOn = false;
                    _two = false;
                    ModeReport();
                    LooseClear();
                    if (_main != null)
                    {
                        // The main camera stops drawing the held-weapon layer, leaving it to the
                        // weapon camera.
                        _main.cullingMask &= ~_heldLayerBit;
                    }
                    // Exceptions here are ignored so switching off still completes and logs.
                    try
                    {
                        View.Apply();
                    }
                    catch
                    {
                    }
                    Note("One Camera off: the second camera draws your weapon again.");
                }
            }
        }

        /// <summary>
        /// Runs for every camera but acts only for the main camera when no pose is in place. When
        /// the loop steps work, PoseNow has already posed and this returns; otherwise it runs the
        /// frame work (loop broken) and poses just before culling.
        /// </summary>
        private static void PreCull(Camera cam)
        {
            if (!_oneOn || _posed || (object)cam != (object)_main)
            {
                return;
            }
            if (_loopBroken)
            {
                FrameNow();
            }
            if (_two)
            {
                return;
            }
            Transform bob = _bob;
            if (bob == null)
            {
                return;
            }
            Pose(cam, bob);
        }

        /// <summary>
        /// Saves the holder's local transform, then adds the view offset and scales each axis. With
        /// position (0,0,0), offset (0,-0.1,0), factors 0.52, 0.52 and 0.3, the holder moves to
        /// (0,-0.052,0) and scale 1 becomes (0.52,0.52,0.3).
        /// </summary>
        private static void Pose(Camera cam, Transform bob)
        {
            try
            {
                float sx, sy, sz;
                Vector3 offset;
                if (!Move(cam, out sx, out sy, out sz, out offset))
                {
                    return;
                }
                _bobPos = bob.localPosition;
                _bobScale = bob.localScale;
                Vector3 moved = _bobPos + offset;
                bob.localPosition = new Vector3(moved.x * sx, moved.y * sy, moved.z * sz);
                bob.localScale = new Vector3(_bobScale.x * sx, _bobScale.y * sy, _bobScale.z * sz);
                _posed = true;
            }
            catch (Exception ex)
            {
                if (!_warned)
                {
                    _warned = true;
                    Log.LogWarning("One Camera: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Restores the holder as soon as the main camera has rendered.
        /// </summary>
        private static void PostRender(Camera cam)
        {
            if (_posed && (object)cam == (object)_main)
            {
                Unpose();
            }
        }

        /// <summary>
        /// The flag is cleared before the restore, so a failed restore is not retried every frame.
        /// </summary>
        private static void Unpose()
        {
            _posed = false;
            try
            {
                if (_bob != null)
                {
                    _bob.localPosition = _bobPos;
                    _bob.localScale = _bobScale;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Harmony postfix on Weapon.Awake: marks the effect objects of each weapon as it is
        /// created; errors are swallowed so the game's Awake is unaffected.
        /// </summary>
        private static void WeaponAwakePostfix(global::Weapon __instance)
        {
            try
            {
                if (__instance != null)
                {
                    MarkEffects(__instance.gameObject);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the weapon's effect fields by name, walking base types up to MonoBehaviour and
        /// keeping the first match per name, caches them per runtime type, reads each value as a
        /// GameObject or a component's GameObject, and adds OwnLoose to each. Instantiating such an
        /// object copies the component as well.
        /// </summary>
        private static void MarkEffects(GameObject weapon)
        {
            if (weapon == null)
            {
                return;
            }
            global::Weapon script = weapon.GetComponent<global::Weapon>();
            if (script == null)
            {
                return;
            }
            Type type = script.GetType();
            FieldInfo[] fields;
            if (!_effectFields.TryGetValue(type, out fields))
            {
                List<FieldInfo> found = new List<FieldInfo>();
                foreach (string fieldName in EffectFields)
                {
                    for (Type current = type; current != null && current != typeof(MonoBehaviour); current = current.BaseType)
                    {
                        FieldInfo field = current.GetField(fieldName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (field != null)
                        {
                            found.Add(field);
                            break;
                        }
                    }
                }
                _effectFields[type] = fields = found.ToArray();
            }
            // Caps the id set; after clearing, objects are checked again but the GetComponent test
            // keeps one OwnLoose each.
            if (_markedFx.Count > 1024)
            {
                _markedFx.Clear();
            }
            for (int i = 0; i < fields.Length; i++)
            {
                object value = fields[i].GetValue(script);
                GameObject effect = value as GameObject;
                if (effect == null)
                {
                    Component component = value as Component;
                    if (component != null)
                    {
                        effect = component.gameObject;
                    }
                }
                if (effect != null && _markedFx.Add(effect.GetInstanceID()) && effect.GetComponent<OwnLoose>() == null)
                {
                    effect.AddComponent<OwnLoose>();
                }
            }
        }

        /// <summary>
        /// Entry point for new OwnLoose objects while the mode is on. Own records whether
        /// View.OwnFx is positive at this moment; own effects are hidden at once when hiding is on,
        /// otherwise queued for ModeNow. Queue entries past 64 are dropped.
        /// </summary>
        internal static void LooseBorn(OwnLoose m)
        {
            if (!_oneOn)
            {
                return;
            }
            m.Own = View.OwnFx > 0;
            if (m.Own && HidesEffects)
            {
                HideNow(m.gameObject);
                return;
            }
            if (_bornCount < _born.Length)
            {
                _born[_bornCount++] = m;
            }
        }

        internal static void MarkPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }
            if (_markedFx.Count > 1024)
            {
                _markedFx.Clear();
            }
            // Same marking as MarkEffects, for a single object passed in directly.
            if (_markedFx.Add(prefab.GetInstanceID()) && prefab.GetComponent<OwnLoose>() == null)
            {
                prefab.AddComponent<OwnLoose>();
            }
        }

        /// <summary>
        /// Disables every renderer under the object, inactive children included, and logs each
        /// object name once while fewer than 40 names are recorded.
        /// </summary>
        private static void HideNow(GameObject go)
        {
            go.GetComponentsInChildren<Renderer>(true, _rends);
            int count = _rends.Count;
            for (int i = 0; i < count; i++)
            {
                _rends[i].enabled = false;
            }
            _rends.Clear();
            if (_hidSaid.Count < 40 && _hidSaid.Add(go.name))
            {
                Note("One Camera: your weapon's effect " + go.name.Replace("(Clone)", "").Trim() + " is not drawn (" + count + " parts).");
            }
        }

        private static bool Melee(GameObject weapon)
        {
            return weapon != null && weapon.GetComponent<MeleeWeapon>() != null;
        }

        /// <summary>
        /// Reacts only when a hand's object, the hide choice or the mode changes. It first
        /// re-enables particle renderers it disabled earlier, then records the new hands and melee
        /// state, and with the mode on scans both hands for particles.
        /// </summary>
        private static void TrackHeld()
        {
            PlayerPickup pickup = _me;
            GameObject right = null;
            GameObject left = null;
            if (pickup != null)
            {
                right = pickup.objInHand;
                left = pickup.objInLeftHand;
            }
            bool hide = _oneOn && HidesEffects;
            if ((object)right == (object)_heldR && (object)left == (object)_heldL && hide == _heldHide && _oneOn == _heldOne)
            {
                return;
            }
            _heldOne = _oneOn;
            for (int i = 0; i < _heldParts.Count; i++)
            {
                if (_heldParts[i] != null)
                {
                    _heldParts[i].enabled = true;
                }
            }
            _heldParts.Clear();
            _heldR = right;
            _heldL = left;
            _heldHide = hide;
            _heldFx = false;
            // A melee weapon in either hand keeps the second camera on in ModeNow.
            _heldMelee = Melee(right) || Melee(left);
            if (!_oneOn)
            {
                return;
            }
            HeldParts(right, hide);
            HeldParts(left, hide);
        }

        /// <summary>
        /// Counts enabled particle renderers on active children of the held weapon. When hiding,
        /// they are disabled and listed for later re-enabling; when not hiding, any count sets
        /// _heldFx so the second camera stays on.
        /// </summary>
        private static void HeldParts(GameObject weapon, bool hide)
        {
            if (weapon == null)
            {
                return;
            }
            weapon.GetComponentsInChildren<ParticleSystemRenderer>(false, _partBuf);
            int count = 0;
            for (int i = 0; i < _partBuf.Count; i++)
            {
                ParticleSystemRenderer part = _partBuf[i];
                if (part != null && part.enabled)
                {
                    count++;
                    if (hide)
                    {
                        part.enabled = false;
                        _heldParts.Add(part);
                    }
                }
            }
            _partBuf.Clear();
            if (count == 0)
            {
                return;
            }
            if (!hide)
            {
                _heldFx = true;
            }
            string name = weapon.name.Replace("(Clone)", "").Trim();
            if (_hidSaid.Count < 40 && _hidSaid.Add("held " + name))
            {
                Note("One Camera: " + name + " has " + count + " particle effect" + (count == 1 ? "" : "s") + " of its own; " + (hide ? "not drawn while you hold it." : "the second camera stays on while you hold it."));
            }
        }

        /// <summary>
        /// Empties both effect buffers, used whenever the mode is rebound or switched off.
        /// </summary>
        private static void LooseClear()
        {
            Array.Clear(_born, 0, _born.Length);
            Array.Clear(_loose, 0, _loose.Length);
            _bornCount = 0;
            _looseCount = 0;
        }

        /// <summary>
        /// Logs the share of second-camera frames only past 600 frames: 900 off and 300 on give
        /// 25.0%. Counters reset either way.
        /// </summary>
        private static void ModeReport()
        {
            int total = _framesOne + _framesTwo;
            if (total > 600)
            {
                Note("One Camera: of the last " + total + " frames, " + (100f * _framesTwo / total).ToString("0.0") + "% needed the second camera (a weapon effect was showing, or a melee weapon was in your hands).");
            }
            _framesOne = 0;
            _framesTwo = 0;
        }

        /// <summary>
        /// Per-frame work, run once by the trail step, by PoseNow, or by PreCull when the loop is
        /// broken. A failure in the mode choice clears _two so the main camera keeps posing; trails
        /// are handled regardless.
        /// </summary>
        private static void FrameNow()
        {
            if (!_oneOn)
            {
                return;
            }
            try
            {
                ModeNow();
            }
            catch (Exception ex)
            {
                _two = false;
                if (!_warned)
                {
                    _warned = true;
                    Log.LogWarning("One Camera, effects: " + ex.Message);
                }
            }
            TrailsNow();
        }

        /// <summary>
        /// Treats an object as the player's when it sits under the main camera's root, or lies
        /// within 1.5 units of the camera (2.25 is 1.5 squared).
        /// </summary>
        private static bool Mine(Transform t)
        {
            Camera main = _main;
            if (main == null)
            {
                return false;
            }
            Transform camTransform = main.transform;
            if (!t.IsChildOf(camTransform.root))
            {
                return (t.position - camTransform.position).sqrMagnitude < 2.25f;
            }
            return true;
        }

        /// <summary>
        /// First drains the birth queue: skips destroyed entries and objects outside a valid scene,
        /// such as prefab assets. An effect with an enabled renderer on the held layer is hidden
        /// when hiding is on and it is own or close by; otherwise it is tracked in _loose with its
        /// first ParticleSystem. Effects with no such renderer are dropped. Then it decides whether
        /// the second camera is needed and sets both cameras to match.
        /// </summary>
        private static void ModeNow()
        {
            int layerBit = _heldLayerBit;
            for (int i = 0; i < _bornCount; i++)
            {
                OwnLoose born = _born[i];
                _born[i] = null;
                // Once _loose is full, further births are dropped.
                if (born == null || _looseCount >= _loose.Length)
                {
                    continue;
                }
                GameObject go = born.gameObject;
                if (!go.scene.IsValid())
                {
                    continue;
                }
                go.GetComponentsInChildren<Renderer>(false, _rends);
                bool onHeldLayer = false;
                for (int k = 0; k < _rends.Count; k++)
                {
                    if (((1 << _rends[k].gameObject.layer) & layerBit) != 0)
                    {
                        onHeldLayer = true;
                        break;
                    }
                }
                if (onHeldLayer && HidesEffects && (born.Own || Mine(go.transform)))
                {
                    for (int k = 0; k < _rends.Count; k++)
                    {
                        if (((1 << _rends[k].gameObject.layer) & layerBit) != 0)
                        {
                            _rends[k].enabled = false;
                        }
                    }
                    _rends.Clear();
                    continue;
                }
                _rends.Clear();
                if (onHeldLayer)
                {
                    born.Root = go.GetComponentInChildren<ParticleSystem>();
                    _loose[_looseCount++] = born;
                }
            }
            _bornCount = 0;

            bool needSecond = false;
            // Walks backward with swap-removal: with count 3 and a destroyed entry at 1, entry 2
            // moves to 1 and the count becomes 2, and the moved entry was already visited. Alive
            // checks stop at the first live effect, but dead entries are still removed.
            for (int i = _looseCount - 1; i >= 0; i--)
            {
                OwnLoose loose = _loose[i];
                if (loose == null)
                {
                    _loose[i] = _loose[--_looseCount];
                    _loose[_looseCount] = null;
                }
                else if (!needSecond)
                {
                    ParticleSystem root = loose.Root;
                    // An effect counts as alive while its particle system or any child system is
                    // alive, or, without one, while the object is active.
                    if (root != null ? root.IsAlive(true) : loose.gameObject.activeInHierarchy)
                    {
                        needSecond = true;
                    }
                }
            }
            if (_heldFx)
            {
                needSecond = true;
            }
            if (_heldMelee)
            {
                needSecond = true;
            }

            Camera main = _main;
            Camera second = _second;
            // Without a usable main camera the cameras are left as they are and nothing is posed.
            if (main == null || second == null || !main.isActiveAndEnabled)
            {
                _two = false;
                return;
            }
            if (second.enabled != needSecond)
            {
                second.enabled = needSecond;
            }
            // True when the main camera's current mask disagrees with the choice, so the main
            // camera draws the held layer exactly when the second camera is off.
            if (((main.cullingMask & layerBit) != 0) == needSecond)
            {
                main.cullingMask = needSecond ? main.cullingMask & ~layerBit : main.cullingMask | layerBit;
            }
            _two = needSecond;
            if (needSecond)
            {
                _framesTwo++;
            }
            else
            {
                _framesOne++;
            }
        }

        /// <summary>
        /// Harmony prefix, at first priority, on each bullet-trail spawn RPC of every weapon type.
        /// View.Begin is paired with View.End in the finalizer. For the owner it lets View adjust
        /// the hit point, and in single-camera mode adds OwnTrail to the local trail line once and
        /// sets _ownSpawn, which stays true until the finalizer runs.
        /// </summary>
        private static void TrailPrefix(global::Weapon __instance, ref Vector3 hitPoint)
        {
            _ownSpawn = false;
            View.Begin();
            try
            {
                // During replay playback Replay handles the trail and the rest is skipped.
                if (__instance != null && Replay.Playing) { Replay.Trail(__instance, ref hitPoint); return; }
                if (__instance == null || !__instance.IsOwner)
                {
                    return;
                }
                View.TrailLift(__instance, ref hitPoint);
                if (!_oneOn || _main == null)
                {
                    return;
                }
                LineRenderer line = __instance.bulletTrailLocal;
                if (line == null)
                {
                    return;
                }
                // Caps the id set; the GetComponent check keeps one OwnTrail per line after
                // clearing.
                if (_marked.Count > 512)
                {
                    _marked.Clear();
                }
                if (_marked.Add(line.GetInstanceID()) && line.GetComponent<OwnTrail>() == null)
                {
                    line.gameObject.AddComponent<OwnTrail>();
                }
                _ownSpawn = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// A finalizer runs even when the patched method throws, so _ownSpawn and View's Begin/End
        /// pairing are always closed.
        /// </summary>
        private static void TrailFinalizer()
        {
            _ownSpawn = false;
            View.End();
        }

        /// <summary>
        /// Harmony postfix on DualLauncher.Update; the triple-underscore parameter receives the
        /// launcher's private field of that name. For the owner with grenadeOpen, once that object
        /// has no parent it is handled once per instance id: hidden at once, or given OwnLoose so
        /// the mode tracks it.
        /// </summary>
        private static void PinPostfix(DualLauncher __instance, GameObject ___douilleGrenade)
        {
            try
            {
                if (!_oneOn || ___douilleGrenade == null || !__instance.grenadeOpen || !__instance.IsOwner)
                {
                    return;
                }
                if (___douilleGrenade.transform.parent != null)
                {
                    return;
                }
                if (_pins.Count > 256)
                {
                    _pins.Clear();
                }
                if (!_pins.Add(___douilleGrenade.GetInstanceID()))
                {
                    return;
                }
                if (HidesEffects)
                {
                    HideNow(___douilleGrenade);
                }
                else if (___douilleGrenade.GetComponent<OwnLoose>() == null)
                {
                    ___douilleGrenade.AddComponent<OwnLoose>();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records a trail line only while an owner trail RPC runs; lines past 128 are ignored.
        /// </summary>
        internal static void TrailBorn(OwnTrail t)
        {
            if (!_ownSpawn || _trailCount >= _trails.Length)
            {
                return;
            }
            LineRenderer line = t.GetComponent<LineRenderer>();
            if (line == null)
            {
                return;
            }
            _trails[_trailCount++] = new Trail { Line = line };
        }

        /// <summary>
        /// Redraws own bullet trails in the scaled space the main camera uses. Each endpoint goes
        /// to camera space, gets the view offset, is scaled per axis and goes back to world space:
        /// with the camera at the origin, endpoint (0,0,10), offset (0,-0.1,0) and factors 0.52,
        /// 0.52, 0.3, it becomes (0,-0.052,3). While the second camera is on, original points and
        /// width are put back instead.
        /// </summary>
        private static void TrailsNow()
        {
            int count = _trailCount;
            if (count == 0)
            {
                return;
            }
            try
            {
                Camera main = _main;
                float sx = 1f;
                float sy = 1f;
                float sz = 1f;
                Vector3 offset = Vector3.zero;
                // With no usable mapping, every trail is dropped and the stored mapping marked
                // invalid.
                if (!_oneOn || main == null || !main.isActiveAndEnabled || !Move(main, out sx, out sy, out sz, out offset))
                {
                    Array.Clear(_trails, 0, count);
                    _trailCount = 0;
                    _mapOk = false;
                    return;
                }
                Vector3 camPos;
                Quaternion camRot;
                main.transform.GetPositionAndRotation(out camPos, out camRot);
                Quaternion inverse = Quaternion.Inverse(camRot);
                // Last frame's inverse rotation, needed by Back; the current one stands in when no
                // mapping is stored.
                Quaternion lastInverse = _mapOk ? Quaternion.Inverse(_mRot) : inverse;
                for (int i = count - 1; i >= 0; i--)
                {
                    LineRenderer line = _trails[i].Line;
                    // Trails that were destroyed or no longer have two points are swap-removed, as
                    // in ModeNow.
                    if (line == null || line.positionCount != 2)
                    {
                        _trails[i] = _trails[--_trailCount];
                        _trails[_trailCount] = default(Trail);
                        continue;
                    }
                    // First sight stores the world endpoints and width as the game set them, and
                    // whether LineFade shrinks the line.
                    if (!_trails[i].Seen)
                    {
                        _trails[i].W0 = line.GetPosition(0);
                        _trails[i].W1 = line.GetPosition(1);
                        _trails[i].Width = line.widthMultiplier;
                        _trails[i].Seen = true;
                        _trails[i].Mapped = false;
                        LineFade fade = line.GetComponent<LineFade>();
                        _trails[i].Shrinks = fade != null && fade.decreaseInSize;
                    }
                    else if (_trails[i].Shrinks)
                    {
                        if (!_trails[i].Mapped)
                        {
                            _trails[i].W0 = line.GetPosition(0);
                            _trails[i].W1 = line.GetPosition(1);
                        }
                        else if (_mapOk)
                        {
                            _trails[i].W0 = Back(line.GetPosition(0), lastInverse);
                            _trails[i].W1 = Back(line.GetPosition(1), lastInverse);
                        }
                    }
                    if (_two)
                    {
                        if (_trails[i].Mapped)
                        {
                            line.SetPosition(0, _trails[i].W0);
                            line.SetPosition(1, _trails[i].W1);
                            line.widthMultiplier = _trails[i].Width;
                            _trails[i].Mapped = false;
                        }
                    }
                    else
                    {
                        Vector3 start = inverse * (_trails[i].W0 - camPos) + offset;
                        Vector3 end = inverse * (_trails[i].W1 - camPos) + offset;
                        line.SetPosition(0, camPos + camRot * new Vector3(start.x * sx, start.y * sy, start.z * sz));
                        line.SetPosition(1, camPos + camRot * new Vector3(end.x * sx, end.y * sy, end.z * sz));
                        if (!_trails[i].Mapped)
                        {
                            // Width is scaled once, by |sx| because mirroring makes sx negative.
                            line.widthMultiplier = _trails[i].Width * Mathf.Abs(sx);
                            _trails[i].Mapped = true;
                        }
                    }
                }
                // Nothing was mapped with this frame's values, so the stored mapping is left as it
                // was.
                if (_two)
                {
                    return;
                }
                _mPos = camPos;
                _mRot = camRot;
                _mOff = offset;
                _mScale = new Vector3(sx, sy, sz);
                _mapOk = true;
            }
            catch (Exception ex)
            {
                // On an error all trails are given up and the first error logged.
                _trailCount = 0;
                if (!_warned)
                {
                    _warned = true;
                    Log.LogWarning("One Camera, trails: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Undoes last frame's trail mapping: back to that camera space, divide by the scale,
        /// remove the offset, back to world. Scale parts are never zero, as Move only succeeds with
        /// a positive ratio and near is at least 0.1.
        /// </summary>
        private static Vector3 Back(Vector3 shown, Quaternion pinv)
        {
            Vector3 local = pinv * (shown - _mPos);
            return _mPos + _mRot * (new Vector3(local.x / _mScale.x, local.y / _mScale.y, local.z / _mScale.z) - _mOff);
        }

        /// <summary>
        /// Calls Weapons.Touch, then requests the function pointer of each concrete, non-generic
        /// method with a body on this class and Weapons, which makes the runtime compile them now
        /// instead of at first use. Per-method failures are ignored.
        /// </summary>
        private static void Ready()
        {
            try
            {
                Weapons.Touch();
                foreach (Type type in new Type[] { typeof(ViewmodelTweaksPlugin), typeof(Weapons) })
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() == null)
                        {
                            continue;
                        }
                        try
                        {
                            method.MethodHandle.GetFunctionPointer();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Getting ready early failed, it happens at the first weapon instead: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after every plugin's Awake. Starts Replay when the replay plugin id is loaded; when
        /// the other viewmodel plugin id is loaded, removes all Harmony patches made under that id.
        /// </summary>
        private void Start()
        {
            if (Chainloader.PluginInfos.ContainsKey("1nf.streplay")) Replay.Start();
            try
            {
                if (!Chainloader.PluginInfos.ContainsKey("kestrel.straftat.minimalviewmodels"))
                {
                    return;
                }
                new Harmony("kestrel.straftat.minimalviewmodels").UnpatchAll("kestrel.straftat.minimalviewmodels");
                Log.LogWarning("Minimal Viewmodels Reborn is still installed. ViewmodelTweaks 2.0 does its job now and has switched its hooks off for this session; your settings were taken over. You can remove Minimal Viewmodels Reborn.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Minimal Viewmodels Reborn is installed and could not be switched off (" + ex.Message + "): remove it, the two cannot both run.");
            }
        }

        /// <summary>
        /// Order matters: config files are migrated and reloaded before any Bind so binds read the
        /// migrated values, slots are bound before FromOneVersion fills them, the old keys are
        /// carried over after the new entries exist, and patches go in last.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Log.LogInfo("ViewmodelTweaks 2.0.6 loaded. Brarafen was here.");
            FromSwordStance();
            NoSword();
            Detail = Config.Bind("Internal", "Detailed Log", false, "Writes what One Camera does to the log (for measuring). Off: only problems are written.");
            for (int i = 1; i <= MaxSlots; i++)
            {
                // Sections are "Weapon 1" through "Weapon 10".
                string section = "Weapon " + i;
                Slots.Add(new Slot
                {
                    Weapon = Config.Bind(section, "Weapon", Weapon.None, "The weapon these settings are for. None: not used."),
                    NoArms = Config.Bind(section, "Invisible Arms", false, "Hides your arms while holding it."),
                    Fov = Config.Bind(section, "Viewmodel FOV", 75f, new ConfigDescription("FOV of the viewmodel while holding it.", new AcceptableValueRange<float>(30f, 120f))),
                    X = Config.Bind(section, "Viewmodel X Offset", 0f, new ConfigDescription("Left (negative) or right (positive).", new AcceptableValueRange<float>(-5f, 5f))),
                    Y = Config.Bind(section, "Viewmodel Y Offset", -0.1f, new ConfigDescription("Down (negative) or up (positive).", new AcceptableValueRange<float>(-5f, 5f))),
                    Z = Config.Bind(section, "Viewmodel Z Offset", 0f, new ConfigDescription("Back (negative) or forward (positive).", new AcceptableValueRange<float>(-5f, 5f)))
                });
            }
            FromOneVersion();
            View.Bind(Config);
            Hide(View.TakeOver(Config, Paths.ConfigPath));
            OneCamera = Config.Bind("Viewmodel", "One Camera", false, "Your weapon and arms are drawn by the main camera and the game's second camera is switched off; they look the same (viewmodel FOV, offset, never inside a wall). Having the second camera on costs about 4% of the frame rate. The loose effects of your own weapon (muzzle effect, ejected case or pin, a launcher's smoke) can only be drawn by the second camera: see the next setting. Your shots, hits and what other players see are not changed.");
            HideEffects = Config.Bind("Viewmodel", "One Camera Hides Weapon Effects", true, "Only matters with One Camera on. On (default): the loose effects of your own weapon (muzzle effect, ejected case or pin, a launcher's smoke at the gun) are not drawn, so the second camera never has to come on. Their sounds and the muzzle light stay. Off: they are drawn as always, by switching the second camera back on for the frames in which one is showing; in those frames One Camera gains nothing. Effects of other players, explosions, smoke grenades and everything else in the world are never hidden by this.");
            FromOldName(new ConfigDefinition("Experimental", "One Camera"), OneCamera);
            FromOldName(new ConfigDefinition("Experimental", "One Camera Hides Weapon Effects"), HideEffects);
            // Toggling the mode applies it at once instead of waiting for the next reapply in
            // LateUpdate.
            OneCamera.SettingChanged += (sender, args) =>
            {
                try
                {
                    SyncOneCamera();
                }
                catch (Exception ex)
                {
                    Log.LogWarning("One Camera: " + ex.Message);
                }
            };
            // Any setting change re-applies View and marks the slot cache stale, so LateUpdate
            // reapplies the held slot.
            Config.SettingChanged += (sender, args) =>
            {
                try
                {
                    View.Apply();
                }
                catch (Exception ex)
                {
                    Log.LogWarning(ex.Message);
                }
                Changed();
            };
            View.Install(new Harmony(Guid));
            try
            {
                // A separate Harmony id from View's patches.
                Harmony harmony = new Harmony("brarafen.straftat.viewmodeltweaks.onecamera");
                // Priority.First makes this prefix run before prefixes at Harmony's normal priority.
                HarmonyMethod trailPrefix = new HarmonyMethod(typeof(ViewmodelTweaksPlugin), "TrailPrefix") { priority = Priority.First };
                HarmonyMethod trailFinalizer = new HarmonyMethod(typeof(ViewmodelTweaksPlugin), "TrailFinalizer");
                // Every Weapon subclass's trail RPC methods are patched one by one, so a failure
                // costs only that weapon's trail.
                foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(global::Weapon).Assembly))
                {
                    if (!typeof(global::Weapon).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
                    {
                        if (!method.Name.StartsWith("RpcLogic___SpawnBulletTrail_", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        try
                        {
                            harmony.Patch(method, prefix: trailPrefix, finalizer: trailFinalizer);
                        }
                        catch (Exception ex)
                        {
                            Log.LogWarning("The bullet trail of " + type.Name + " will not line up with the weapon: " + ex.Message);
                        }
                    }
                }
                // Null when Weapon does not declare Awake itself; then only existing weapons and
                // For mark effects.
                MethodInfo weaponAwake = AccessTools.DeclaredMethod(typeof(global::Weapon), "Awake");
                if (weaponAwake != null)
                {
                    harmony.Patch(weaponAwake, postfix: new HarmonyMethod(typeof(ViewmodelTweaksPlugin), "WeaponAwakePostfix"));
                }
                harmony.Patch(AccessTools.Method(typeof(DualLauncher), "Update"), postfix: new HarmonyMethod(typeof(ViewmodelTweaksPlugin), "PinPostfix"));
            }
            catch (Exception ex)
            {
                Log.LogWarning("Your bullet trails will not line up with the weapon: " + ex.Message);
            }
            Ready();
            // Hides the plugin object in the hierarchy and keeps it out of saved scenes.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
        }

        /// <summary>
        /// Copies the older plugin's config file only when this plugin has none yet, then reloads
        /// so the binds read it.
        /// </summary>
        private void FromSwordStance()
        {
            try
            {
                string oldPath = Path.Combine(Path.GetDirectoryName(Config.ConfigFilePath), "brarafen.straftat.swordstance.cfg");
                if (File.Exists(Config.ConfigFilePath) || !File.Exists(oldPath))
                {
                    return;
                }
                File.Copy(oldPath, Config.ConfigFilePath);
                Config.Reload();
                Log.LogInfo("Settings taken over from SwordStance.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Couldn't take over SwordStance's settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Rewrites each "Weapon = Sword" line: the first becomes Flamberge unless a Flamberge line
        /// already exists, the rest become None, so no weapon is named twice. Two Sword lines and
        /// no Flamberge give one Flamberge and one None. Runs before slots are bound.
        /// </summary>
        private void NoSword()
        {
            try
            {
                string path = Config.ConfigFilePath;
                if (!File.Exists(path))
                {
                    return;
                }
                string[] lines = File.ReadAllLines(path);
                bool hasFlamberge = lines.Any(l => l.Trim() == "Weapon = Flamberge");
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Trim() == "Weapon = Sword")
                    {
                        lines[i] = hasFlamberge ? "Weapon = None" : "Weapon = Flamberge";
                        hasFlamberge = true;
                        changed = true;
                    }
                }
                if (!changed)
                {
                    return;
                }
                File.WriteAllLines(path, lines);
                Config.Reload();
                Log.LogInfo("Sword is the flamberge now.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Couldn't move Sword over to the flamberge: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves the old comma-separated weapon list into slots, only when the list has text and no
        /// slot is used. Each named weapon not already in a slot takes the next free slot with the
        /// old shared FOV, offsets and arm setting; names past ten slots are dropped. A list of
        /// three names whose third repeats the first fills slots 1 and 2. The list is emptied so
        /// this runs only once.
        /// </summary>
        private void FromOneVersion()
        {
            ConfigEntry<string> oldWeapons = Config.Bind("Sword Stance", "Weapons", "", "Not used since 1.1.0: weapons are added one by one now.");
            if (string.IsNullOrWhiteSpace(oldWeapons.Value) || Slots.Any(x => x.Used))
            {
                Hide(oldWeapons);
                return;
            }
            ConfigEntry<float> oldFov = Config.Bind("Sword Stance", "Viewmodel FOV", 75f, "Not used since 1.1.0.");
            ConfigEntry<float> oldX = Config.Bind("Sword Stance", "Viewmodel X Offset", 0f, "Not used since 1.1.0.");
            ConfigEntry<float> oldY = Config.Bind("Sword Stance", "Viewmodel Y Offset", -0.1f, "Not used since 1.1.0.");
            ConfigEntry<float> oldZ = Config.Bind("Sword Stance", "Viewmodel Z Offset", 0f, "Not used since 1.1.0.");
            ConfigEntry<bool> oldNoArms = Config.Bind("Sword Stance", "Invisible Arms", false, "Not used since 1.1.0.");
            int next = 0;
            foreach (string part in oldWeapons.Value.Split(','))
            {
                Weapon weapon = Weapons.FromName(part.Trim());
                if (weapon != Weapon.None && next < Slots.Count && !Slots.Any(s => s.Weapon.Value == weapon))
                {
                    Slot slot = Slots[next++];
                    slot.Weapon.Value = weapon;
                    slot.Fov.Value = oldFov.Value;
                    slot.X.Value = oldX.Value;
                    slot.Y.Value = oldY.Value;
                    slot.Z.Value = oldZ.Value;
                    slot.NoArms.Value = oldNoArms.Value;
                }
            }
            oldWeapons.Value = "";
            Hide(oldWeapons, oldFov, oldX, oldY, oldZ, oldNoArms);
        }

        /// <summary>
        /// Reads ConfigFile's non-public OrphanedEntries, values in the file that no bound entry
        /// claims, by reflection. If the old key is there its bool value is copied, and the orphan
        /// is removed and the file saved so the old key leaves the file; unparsable text is dropped
        /// too. Any failure leaves things as they were.
        /// </summary>
        private void FromOldName(ConfigDefinition old, ConfigEntry<bool> now)
        {
            try
            {
                Dictionary<ConfigDefinition, string> orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
                string text;
                if (orphans == null || !orphans.TryGetValue(old, out text))
                {
                    return;
                }
                bool value;
                if (bool.TryParse(text, out value))
                {
                    now.Value = value;
                }
                orphans.Remove(old);
                Config.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Menu is only touched when the menu plugin is loaded.
        /// </summary>
        private static void Hide(params ConfigEntryBase[] entries)
        {
            if (Chainloader.PluginInfos.ContainsKey("kestrel.straftat.modmenu"))
            {
                Menu.HideOld(entries);
            }
        }

        /// <summary>
        /// Forces the next LateUpdate to reapply; until then ViewFov and ViewOffset fall back to
        /// View's values.
        /// </summary>
        internal static void Applied()
        {
            _dirty = true;
            _shown = null;
        }

        /// <summary>
        /// Clears a leftover pose, then checks the inserted loop steps: PoseNow having run this or
        /// the last frame (frame 100 accepts 99) resets the miss count; otherwise the steps are
        /// reinserted, and on the sixth straight miss the loop is given up on. Then it resolves the
        /// held slot and tracks held particles. The early return skips the reapply, SyncOneCamera
        /// and Menu.Keep, so those run only on frames that reapply or fail.
        /// </summary>
        private void LateUpdate()
        {
            if (_posed)
            {
                Unpose();
            }
            if (_oneOn && _loopIn && _poseFrame >= Time.frameCount - 1)
            {
                _loopTries = 0;
            }
            else if (_oneOn && _loopIn)
            {
                if (++_loopTries > 5)
                {
                    _loopIn = false;
                    _loopBroken = true;
                    Log.LogWarning("One Camera: this mod's steps keep being taken out of Unity's frame loop. Your weapon is still drawn right, your arms can be the wrong size.");
                }
                else
                {
                    LoopSet(true);
                }
            }
            try
            {
                if (View.Resized()) View.Apply();
                Slot held = Held();
                TrackHeld();
                if (held == _shown && !_dirty)
                {
                    return;
                }
                _dirty = false;
                if (held != null)
                {
                    Show(held);
                }
                else if (_shown != null)
                {
                    _shown = null;
                    View.Apply();
                    // Cleared again after View.Apply, so a dirty mark raised during that call does
                    // not cause another reapply.
                    _dirty = false;
                }
                SyncOneCamera();
            }
            catch (Exception ex)
            {
                Log.LogWarning(ex.Message);
                _dirty = false;
            }
            Menu.Keep();
        }

        /// <summary>
        /// Puts the holder back and takes this plugin's steps out of Unity's player loop.
        /// </summary>
        private void OnDisable()
        {
            if (_posed)
            {
                Unpose();
            }
            if (_loopIn)
            {
                LoopSet(false);
            }
        }

        /// <summary>
        /// Places the weapon camera with the slot's FOV and offset and sets arm visibility. _shown
        /// is set only when this succeeds, so without a weapon camera LateUpdate tries again next
        /// frame.
        /// </summary>
        private static void Show(Slot s)
        {
            Camera weaponCam = View.WeaponCam;
            if (weaponCam == null || View.NoWeapon.Value)
            {
                return;
            }
            View.Place(weaponCam, s.Fov.Value, new Vector3(s.X.Value, s.Y.Value, s.Z.Value));
            foreach (SkinnedMeshRenderer arm in View.Arms)
            {
                if (arm != null)
                {
                    arm.enabled = !s.NoArms.Value;
                }
            }
            _shown = s;
        }

        /// <summary>
        /// Finds the local player's PlayerPickup once through Settings.Instance and keeps it only
        /// if owned by this client. The right hand's slot wins; the left hand is used when the
        /// right has none.
        /// </summary>
        private static Slot Held()
        {
            if (_me == null)
            {
                Settings settings = Settings.Instance;
                FirstPersonController player = settings != null ? settings.localPlayer : null;
                if (player == null)
                {
                    return null;
                }
                PlayerPickup pickup = player.playerPickupScript != null ? player.playerPickupScript : player.GetComponent<PlayerPickup>();
                if (pickup == null || !pickup.IsOwner)
                {
                    return null;
                }
                _me = pickup;
            }
            return For(_me.objInHand) ?? For(_me.objInLeftHand);
        }

        /// <summary>
        /// Resolves a held object to the first slot naming its weapon and caches the answer, null
        /// included, by instance id. A miss also marks the object's effects. The cache is cleared
        /// past 256 entries and on any setting change.
        /// </summary>
        private static Slot For(GameObject held)
        {
            if (held == null)
            {
                return null;
            }
            int id = held.GetInstanceID();
            Slot slot;
            if (SlotOf.TryGetValue(id, out slot))
            {
                return slot;
            }
            MarkEffects(held);
            Weapon weapon = Weapons.Of(held);
            slot = null;
            if (weapon != Weapon.None)
            {
                for (int i = 0; i < Slots.Count; i++)
                {
                    if (Slots[i].Weapon.Value == weapon)
                    {
                        slot = Slots[i];
                        break;
                    }
                }
            }
            if (SlotOf.Count > 256)
            {
                SlotOf.Clear();
            }
            SlotOf[id] = slot;
            return slot;
        }

        /// <summary>
        /// Forces a reapply and a fresh slot lookup, since slot weapons may have changed.
        /// </summary>
        internal static void Changed()
        {
            _dirty = true;
            SlotOf.Clear();
        }

        /// <summary>
        /// Empty marker types: only their Type is used, to name and later find this plugin's player
        /// loop steps.
        /// </summary>
        private sealed class PoseStep
        {
        }

        private sealed class UnposeStep
        {
        }

        private sealed class TrailStep
        {
        }

        /// <summary>
        /// W0 and W1 are the trail's world endpoints as the game set them and Width its original
        /// width multiplier. Seen tells whether these were recorded, Shrinks whether LineFade
        /// shrinks the line, and Mapped whether the line currently shows mapped points.
        /// </summary>
        private struct Trail
        {
            public LineRenderer Line;
            public Vector3 W0;
            public Vector3 W1;
            public float Width;
            public bool Seen;
            public bool Shrinks;
            public bool Mapped;
        }
    }
}
