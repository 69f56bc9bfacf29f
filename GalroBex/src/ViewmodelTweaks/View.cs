/*
 * Applies the config-driven changes to the local player's first-person weapon view through Harmony
 * patches. Bind creates the settings, Install patches the game methods, and Apply pushes the
 * current settings onto the captured weapon camera, arm meshes and arms script. PlayerStarted
 * captures the owner's weapon camera and arm renderers. ArmsStarted snapshots the arms script's
 * sway and bob fields, so later scaling always starts from the game's values, and a transpiler
 * scales the bob constants in its Update. Effect patches wrap shot code in Begin/End scopes that
 * move the owner's muzzle, case and smoke effects onto the held-weapon layer and restore their
 * layers afterwards, while TakeOver imports another mod's config values once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using DG.Tweening;
using FishNet.Object;
using HarmonyLib;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine;

namespace ViewmodelTweaks
{
    // How your weapon is drawn, and what is drawn with it.
    internal static class View
    {
        /// <summary>
        /// Created by Bind, and every other member reads their .Value, so Bind must run before
        /// Apply, TakeOver or any patched game method that calls back here.
        /// </summary>
        internal static ConfigEntry<float> Fov, X, Y, Z, Sway, Bob;
        internal static ConfigEntry<bool> NoWeapon, NoArms, Mirror;

        /// <summary>
        /// Set by PlayerStarted to the owner's second camera. While it is null, Apply stops after
        /// the arms script and Mine returns false.
        /// </summary>
        internal static Camera WeaponCam;
        /// <summary>
        /// Screen size last used for a projection. It stays zero until the first Place or Resized
        /// call, which lets Resized tell the first check from a real change.
        /// </summary>
        private static int _w, _h;
        /// <summary>
        /// Tracks whether MirrorPre and MirrorPost are subscribed, so MirrorHook never adds or
        /// removes them twice.
        /// </summary>
        private static bool _mirrorHooked;
        /// <summary>
        /// The arms script from ArmsStarted and the game's original field values. ApplyArmsScript
        /// always multiplies these originals, so repeated applies don't compound: sway 0.5 applied
        /// twice still gives half the game's rotation, not a quarter.
        /// </summary>
        static FPArms _arms;
        static Vector3 _jump, _fall;
        static float _bobScale, _crouch, _sprint, _aim, _idle, _rot;
        /// <summary>
        /// Number of constant-then-add pairs the transpiler rewrote; Install expects 2.
        /// </summary>
        static int _bobHits;

        /// <summary>
        /// Accessors for private FPArms fields, created by ArmFields. _armFields becomes true only
        /// after all eight lookups finish; until then the sway and bob code does nothing.
        /// </summary>
        static AccessTools.FieldRef<FPArms, Vector3> JumpOf, FallOf;
        static AccessTools.FieldRef<FPArms, float> BobOf, CrouchOf, SprintOf, AimOf, IdleOf, RotOf;
        static bool _armFields;

        /// <summary>
        /// Starts empty so Apply can loop over it before any player has spawned.
        /// </summary>
        internal static SkinnedMeshRenderer[] Arms = new SkinnedMeshRenderer[0];
        internal static Transform Preview;
        /// <summary>
        /// Number of open Begin/End scopes that lifted an owned effect. Own raises it at most once
        /// per scope, and End lowers it.
        /// </summary>
        internal static int OwnFx;

        /// <summary>
        /// Built fresh from the three entries on each read. Place negates it, so a positive X moves
        /// the camera left and the weapon appears further right.
        /// </summary>
        internal static Vector3 Offset { get { return new Vector3(X.Value, Y.Value, Z.Value); } }

        internal static void Bind(ConfigFile c)
        {
            // The ranges bound what these entries accept, and later writes such as those in
            // TakeOver go through the same entries.
            Fov        = c.Bind("Viewmodel", "Viewmodel FOV",        75f,   new ConfigDescription("FOV your weapon is drawn with. 75 is the game's.", new AcceptableValueRange<float>(30f, 120f)));
            X          = c.Bind("Viewmodel", "Viewmodel X Offset",   0f,    new ConfigDescription("Left (negative) or right (positive).", new AcceptableValueRange<float>(-5f, 5f)));
            Y          = c.Bind("Viewmodel", "Viewmodel Y Offset",   0f,    new ConfigDescription("Down (negative) or up (positive).", new AcceptableValueRange<float>(-5f, 5f)));
            Z          = c.Bind("Viewmodel", "Viewmodel Z Offset",   0f,    new ConfigDescription("Back (negative) or forward (positive).", new AcceptableValueRange<float>(-5f, 5f)));
            Sway       = c.Bind("Viewmodel", "Viewmodel Sway Scale", 1f,    new ConfigDescription("How much your weapon sways when you turn, jump and land. 1 is the game's, 0 is none.", new AcceptableValueRange<float>(0f, 2f)));
            Bob        = c.Bind("Viewmodel", "Viewmodel Bob Scale",  1f,    new ConfigDescription("How much your weapon bobs when you walk and stand. 1 is the game's, 0 is none.", new AcceptableValueRange<float>(0f, 2f)));
            NoWeapon   = c.Bind("Viewmodel", "Invisible Viewmodel",  false, "Hides your weapon and arms completely.");
            NoArms     = c.Bind("Viewmodel", "Invisible Arms",       false, "Hides your arms.");
            Mirror     = c.Bind("Viewmodel", "Mirror Viewmodel",     false, "Your weapon on the left.");
        }

        /// <summary>
        /// _saved is a stack of objects and their original layers, filled by Lift. _marks holds the
        /// _saved length at each open Begin, and _own holds whether that scope lifted an owned
        /// effect; the two lists grow and shrink together.
        /// </summary>
        static readonly List<Saved> _saved = new List<Saved>(16);
        static readonly List<int> _marks = new List<int>(8);
        static readonly List<bool> _own = new List<bool>(8);

        struct Saved { public GameObject Go; public int Layer; }

        /// <summary>
        /// Layer that lifted effects move to. Install replaces this default with the layer named
        /// HeldWeapon when that name exists.
        /// </summary>
        internal static int HeldLayer = 8;

        internal static void Install(Harmony h)
        {
            var held = LayerMask.NameToLayer("HeldWeapon");
            if (held >= 0) { HeldLayer = held; }
            var me = typeof(View);
            Func<string, HarmonyMethod> M = delegate(string n) { return new HarmonyMethod(me.GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic)); };

            // Each group of patches sits in its own Try, so a failing lookup disables only that
            // feature and logs a warning while the other groups still install.
            Try("your player's cameras", delegate
            {
                h.Patch(AccessTools.Method(typeof(PlayerSetup), "OnStartClient"), postfix: M("PlayerStarted"));
            });

            Try("sway and bob", delegate
            {
                // ArmFields runs first so the accessors are ready before ArmsStarted fires. If it
                // throws, the patches after it in this group are not installed.
                ArmFields();
                h.Patch(AccessTools.Method(typeof(FPArms), "Start"), postfix: M("ArmsStarted"));
                // The transpiler runs during this Patch call, so _bobHits is already current when
                // it is checked below.
                h.Patch(AccessTools.Method(typeof(FPArms), "Update"), transpiler: M("BobNumbers"));

                if (_bobHits != 2)
                {
                    ViewmodelTweaksPlugin.Log.LogWarning("Bob scale: " + _bobHits + " of 2 plain numbers found in the arms script (game update?); the bob can be a little off.");
                }
            });

            Try("the placement preview", delegate
            {
                h.Patch(AccessTools.Method(typeof(WeaponHandSpawner), "HandlePlacement"), postfix: M("PreviewShown"));
            });

            Try("weapon effects", delegate
            {
                var done = M("FxDone");

                // Each effect patch pairs a prefix, which opens a scope via Fx and Begin, with the
                // FxDone finalizer, which closes it. Finalizers run even when the original throws,
                // so lifted layers are restored and the scopes stay balanced.
                h.Patch(AccessTools.Method(typeof(global::Weapon), "OnShoot"), prefix: M("FxCase"), finalizer: done);
                h.Patch(AccessTools.Method(typeof(DualLauncher), "Update"), prefix: M("FxSmoke"), finalizer: done);

                // Scans every Weapon subclass in the game's assembly for its observer shoot-effect
                // methods, and each match gets a muzzle-flash prefix.
                foreach (var t in AccessTools.GetTypesFromAssembly(typeof(global::Weapon).Assembly))
                {
                    if (t == typeof(global::Weapon) || !typeof(global::Weapon).IsAssignableFrom(t)) { continue; }
                    foreach (var m in AccessTools.GetDeclaredMethods(t))
                    {
                        if (!m.Name.StartsWith("RpcLogic___ShootObserversEffect", StringComparison.Ordinal)) { continue; }
                        // Only on BeamGun does a name starting with the longer, underscore-ended
                        // prefix select the second muzzle flash field; every other match reads the
                        // first.
                        bool two = t == typeof(BeamGun) && m.Name.StartsWith("RpcLogic___ShootObserversEffect_", StringComparison.Ordinal);
                        // A failed patch on one method is only logged, and the loop continues with
                        // the rest.
                        try { h.Patch(m, prefix: M(two ? "FxFlash2" : "FxFlash"), finalizer: done); }
                        catch (Exception e)
                        {
                            ViewmodelTweaksPlugin.Log.LogWarning("The muzzle effect of " + t.Name + " stays where the game puts it: " + e.Message);
                        }
                    }
                }
            });
        }

        static void Try(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { ViewmodelTweaksPlugin.Log.LogWarning("Could not set up " + what + " (game update?): " + e.Message); }
        }

        // PlayerSetup.OnStartClient: the first camera gets the game's highMask, cameras[1] is
        // the weapon camera, fpArms are the arm meshes.
        static void PlayerStarted(PlayerSetup __instance, Camera[] ___cameras, LayerMask ___highMask, GameObject[] ___fpArms)
        {
            try
            {
                // Other players' setups return here, so only the local owner's setup with at least
                // two cameras can set WeaponCam.
                if (__instance == null || !__instance.IsOwner || ___cameras == null || ___cameras.Length < 2) { return; }

                ___cameras[0].cullingMask = ___highMask;
                WeaponCam = ___cameras[1];

                // Gathers renderers from the arm objects, skipping null objects and objects
                // without a SkinnedMeshRenderer, then replaces Arms as a whole.
                var arms = new List<SkinnedMeshRenderer>();
                if (___fpArms != null)
                {
                    foreach (var go in ___fpArms)
                    {
                        var r = go != null ? go.GetComponent<SkinnedMeshRenderer>() : null;
                        if (r != null) { arms.Add(r); }
                    }
                }
                Arms = arms.ToArray();

                // Turned on here, and Apply turns it off again when Invisible Viewmodel is set.
                WeaponCam.enabled = true;

                // On low graphics (qualitySetting < 2) the weapon camera's post-processing is
                // switched off.
                var settings = Settings.Instance;
                if (settings != null && settings.qualitySetting < 2)
                {
                    var post = WeaponCam.GetComponent<PostProcessLayer>();
                    if (post != null) { post.enabled = false; }
                }

                Apply();
            }
            catch (Exception e)
            {
                ViewmodelTweaksPlugin.Log.LogWarning("Viewmodel: " + e.Message);
            }
        }

        internal static void Apply()
        {
            // Runs before the camera check, so sway and bob changes still reach the arms script
            // when no weapon camera has been captured.
            ApplyArmsScript();

            var cam = WeaponCam;
            if (cam == null) { return; }

            bool hideArms = NoArms.Value;
            foreach (var arm in Arms)
            {
                if (arm != null) { arm.enabled = !hideArms; }
            }

            // With the camera off, its placement is not updated until it is shown again, and the
            // next Apply places it then.
            cam.enabled = !NoWeapon.Value;
            if (!NoWeapon.Value)
            {
                Place(cam, Fov.Value, Offset);
            }

            MirrorHook(Mirror.Value);
            ViewmodelTweaksPlugin.Applied();
        }

        // True when the screen size has changed since the last check; false on the first check.
        internal static bool Resized()
        {
            // Example: the first call at 1920x1080 with _w at 0 stores the size and returns false.
            // A later call at 1280x720 stores that size and returns true, and a repeat at the same
            // size returns false.
            if (_w == Screen.width && _h == Screen.height) { return false; }
            bool changed = _w != 0;
            _w = Screen.width;
            _h = Screen.height;
            return changed;
        }

        internal static void Place(Camera cam, float fov, Vector3 offset)
        {
            // The camera moves opposite to the offset, so the weapon seems moved by it: an X of 1
            // shifts the camera 1 to the left, and the weapon looks 1 to the right.
            cam.transform.localPosition = -offset;

            // Records the size this projection was built for, so Resized reports changes relative
            // to the last Place.
            _w = Screen.width;
            _h = Screen.height;
            // Mirroring flips the projection around x = 0.
            var proj = Matrix4x4.Perspective(Mathf.Clamp(fov, 1f, 179f), (float)_w / _h, 0.1f, 100f);
            if (Mirror.Value) { proj = proj * Matrix4x4.Scale(new Vector3(-1f, 1f, 1f)); }
            cam.projectionMatrix = proj;
        }

        // A mirrored projection turns faces inside out, so culling is inverted while the
        // weapon camera draws.
        static void MirrorHook(bool on)
        {
            if (on == _mirrorHooked) { return; }
            _mirrorHooked = on;
            if (on)
            {
                Camera.onPreRender += MirrorPre;
                Camera.onPostRender += MirrorPost;
            }
            else
            {
                Camera.onPreRender -= MirrorPre;
                Camera.onPostRender -= MirrorPost;
                // Set back explicitly so that culling is left normal once the hooks are removed.
                GL.invertCulling = false;
            }
        }

        /// <summary>
        /// Only the weapon camera's render is flipped; the post hook turns the flip off again
        /// before other cameras draw.
        /// </summary>
        static void MirrorPre(Camera cam) { if (cam == WeaponCam) { GL.invertCulling = true; } }
        static void MirrorPost(Camera cam) { if (cam == WeaponCam) { GL.invertCulling = false; } }

        // ---- sway and bob ----

        static void ArmFields()
        {
            JumpOf  = AccessTools.FieldRefAccess<FPArms, Vector3>("jumpOffset");
            FallOf  = AccessTools.FieldRefAccess<FPArms, Vector3>("fallOffset");
            BobOf   = AccessTools.FieldRefAccess<FPArms, float>("bobScale");
            CrouchOf = AccessTools.FieldRefAccess<FPArms, float>("crouchBobScale");
            SprintOf = AccessTools.FieldRefAccess<FPArms, float>("sprintBobScale");
            AimOf   = AccessTools.FieldRefAccess<FPArms, float>("aimBobScale");
            IdleOf  = AccessTools.FieldRefAccess<FPArms, float>("idleScale");
            RotOf   = AccessTools.FieldRefAccess<FPArms, float>("maxRotationAmount");
            _armFields = true;
        }

        static void ArmsStarted(FPArms __instance)
        {
            try
            {
                // Snapshots the game's own values once per arms instance; later setting changes
                // scale these snapshots, not the live fields.
                if (!_armFields) { return; }
                _arms = __instance;
                _jump = JumpOf(__instance);
                _fall = FallOf(__instance);
                _bobScale = BobOf(__instance);
                _crouch = CrouchOf(__instance);
                _sprint = SprintOf(__instance);
                _aim = AimOf(__instance);
                _idle = IdleOf(__instance);
                _rot = RotOf(__instance);
                // Applies the current scales straight away, so a freshly spawned arms script
                // matches the settings.
                ApplyArmsScript();
            }
            catch (Exception e) { ViewmodelTweaksPlugin.Log.LogWarning("Sway and bob: " + e.Message); }
        }

        static void ApplyArmsScript()
        {
            var arms = _arms;
            if (arms == null || !_armFields) { return; }
            try
            {
                // Example: a game rotation of 4 with sway 0.5 becomes 2, and bob 0 zeroes all five
                // bob fields, leaving the Update constants to the transpiler.
                float s = Sway.Value, b = Bob.Value;
                RotOf(arms) = _rot * s;
                JumpOf(arms) = _jump * s;
                FallOf(arms) = _fall * s;
                BobOf(arms) = _bobScale * b;
                CrouchOf(arms) = _crouch * b;
                SprintOf(arms) = _sprint * b;
                AimOf(arms) = _aim * b;
                IdleOf(arms) = _idle * b;
            }
            catch (Exception e) { ViewmodelTweaksPlugin.WarnOnce("Sway and bob: " + e.Message); }
        }

        /// <summary>
        /// Called at runtime by the rewritten Update, so bob changes take effect on the next frame
        /// without repatching; for example, a constant of 0.02 at bob 1.5 becomes 0.03.
        /// </summary>
        static float BobNumber(float n) { return n * Bob.Value; }

        // Scales every plain number that is directly added in the arms' Update by the bob scale.
        static IEnumerable<CodeInstruction> BobNumbers(IEnumerable<CodeInstruction> ins)
        {
            var list = new List<CodeInstruction>(ins);
            var m = typeof(View).GetMethod("BobNumber", BindingFlags.Static | BindingFlags.NonPublic);
            _bobHits = 0;
            for (int i = 0; i + 1 < list.Count; i++)
            {
                // Matches a float constant followed directly by an add. Pairs whose add carries a
                // label are skipped, so code that branches straight to the add is not routed
                // around an inserted call.
                if (list[i].opcode != OpCodes.Ldc_R4 || list[i + 1].opcode != OpCodes.Add || list[i + 1].labels.Count != 0) { continue; }
                // The call takes the constant and pushes the scaled value, so the add still finds
                // one float in that place on the stack.
                list.Insert(i + 1, new CodeInstruction(OpCodes.Call, m));
                _bobHits++;
                i++; // the new call isn't a number
            }
            return list;
        }

        // Puts the placement preview's first child on the default layer.
        static void PreviewShown(WeaponHandSpawner __instance, Transform ___previewObject)
        {
            // Only the local owner's preview is stored and changed.
            if (!__instance.IsOwner) { return; }
            Preview = ___previewObject;
            try
            {
                if (___previewObject != null && ___previewObject.childCount > 0)
                {
                    // Only the first child moves; the preview root and its other children keep
                    // their layers.
                    ___previewObject.GetChild(0).gameObject.layer = 0;
                }
            }
            catch (Exception e) { ViewmodelTweaksPlugin.WarnOnce("The placement preview: " + e.Message); }
        }

        // ---- weapon effects ----

        // Moves an effect and its direct children onto the held weapon layer, remembering
        // their layers so they can be put back.
        internal static void Lift(GameObject prefab)
        {
            if (prefab == null) { return; }
            // Every object gets a record even if it is already on HeldLayer, so Undo puts back
            // exactly what it saw; grandchildren are not touched.
            _saved.Add(new Saved { Go = prefab, Layer = prefab.layer });
            prefab.layer = HeldLayer;
            var t = prefab.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i).gameObject;
                _saved.Add(new Saved { Go = child, Layer = child.layer });
                child.layer = HeldLayer;
            }
        }

        // Calls nest; each End puts back what was lifted since its own Begin.
        internal static void Begin()
        {
            // Past 64 open scopes, the stacks are cleared and every lifted layer is put back
            // before the new scope opens, which bounds their growth.
            if (_marks.Count > 64) { _marks.Clear(); _own.Clear(); OwnFx = 0; Undo(0); }
            // The mark is the current _saved length. Example: with 3 records saved, a scope that
            // lifts a flash with 2 children adds 3 more, and its End restores records 5, 4 and 3.
            _marks.Add(_saved.Count);
            _own.Add(false);
        }

        internal static void End()
        {
            // An End with no open scope does nothing.
            int n = _marks.Count; if (n == 0) { return; }
            int from = _marks[n - 1];
            _marks.RemoveAt(n - 1);
            if (_own[n - 1] && OwnFx > 0) { OwnFx--; } _own.RemoveAt(n - 1);
            if (_saved.Count > from) { Undo(from); }
        }

        static void Own(GameObject prefab)
        {
            if (prefab == null) { return; }
            Lift(prefab);
            ViewmodelTweaksPlugin.MarkPrefab(prefab);
            // Only the innermost scope is flagged, and only once, so OwnFx counts scopes rather
            // than lifted effects.
            int n = _own.Count; if (n > 0 && !_own[n - 1]) { _own[n - 1] = true; OwnFx++; }
        }

        static void Undo(int from)
        {
            // Runs newest first, so an object lifted twice ends up with the layer it had before
            // its first lift; destroyed objects compare equal to null and are skipped.
            for (int i = _saved.Count - 1; i >= from; i--)
            {
                var s = _saved[i];
                try { if (s.Go != null) { s.Go.layer = s.Layer; } }
                catch (Exception e) { ViewmodelTweaksPlugin.WarnOnce("A weapon effect's layer: " + e.Message); }
            }
            // Records are dropped even when restoring one of them threw.
            _saved.RemoveRange(from, _saved.Count - from);
        }

        /// <summary>
        /// The object cast tests for a real null reference instead of Unity's destroyed-object
        /// equality.
        /// </summary>
        static bool Mine(global::Weapon w) { return w != null && w.IsOwner && (object)WeaponCam != null; }

        static void Fx(global::Weapon w, GameObject prefab)
        {
            // Begin runs even for another player's weapon or a null prefab, so the finalizer's End
            // always has a scope to close.
            Begin();
            try { if (Mine(w)) { Own(prefab); } }
            catch (Exception e) { ViewmodelTweaksPlugin.WarnOnce("A weapon effect: " + e.Message); }
        }

        static void FxCase(global::Weapon __instance, GameObject ___ejectCaseVfx) { Fx(__instance, ___ejectCaseVfx); }

        static void FxFlash(global::Weapon __instance, GameObject ___muzzleFlash) { Fx(__instance, ___muzzleFlash); }
        static void FxFlash2(global::Weapon __instance, GameObject ___muzzleFlash2) { Fx(__instance, ___muzzleFlash2); }

        static void FxSmoke(DualLauncher __instance, bool ___grenadeOpen, ParticleSystem ___grenadeSmoke)
        {
            // Smoke is lifted only while the grenade is open; otherwise a null prefab opens an
            // empty scope.
            Fx(__instance, ___grenadeOpen && ___grenadeSmoke != null ? ___grenadeSmoke.gameObject : null);
        }

        static void FxDone() { End(); }

        // Moves the trail's hit point from the weapon's camera onto the weapon camera and
        // lifts the local bullet trail.
        internal static void TrailLift(global::Weapon w, ref Vector3 hitPoint)
        {
            var mine = WeaponCam;
            if (mine == null || w.cam == null) { return; }
            // Keeps the same displacement from a new origin. Example: weapon's camera at (0,1,0),
            // weapon camera at (0,1.2,0.1) and hit at (0,1,10) give (0,1.2,10.1).
            hitPoint = mine.transform.position + (hitPoint - w.cam.transform.position);
            if (w.bulletTrailLocal != null) { Lift(w.bulletTrailLocal.gameObject); }
        }

        // ---- Minimal Viewmodels Reborn: read once, then left alone ----

        internal static ConfigEntryBase TakeOver(ConfigFile c, string configDir)
        {
            // The flag lives in this mod's own config, so the import runs only on the first
            // launch.
            var done = c.Bind("Internal", "Took Over Minimal Viewmodels", false, "Set once this mod has read your Minimal Viewmodels Reborn settings (2.0.0). Leave it.");
            if (done.Value) { return done; }
            // Set before reading, so a missing or unreadable file still counts as done, and no
            // import is tried again.
            done.Value = true; // once, and nothing is ever written back into theirs

            try
            {
                var path = Path.Combine(configDir, "modauthor.straftat.minimalviewmodels.cfg");
                if (!File.Exists(path)) { return done; }

                var inv = CultureInfo.InvariantCulture;
                int taken = 0;
                // Reads simple key = value lines, skipping comments, section headers and lines
                // without a key; keys must match exactly after trimming.
                foreach (var line in File.ReadAllLines(path))
                {
                    var l = line.Trim();
                    int eq = l.IndexOf('=');
                    if (eq <= 0 || l[0] == '#' || l[0] == '[') { continue; }
                    var key = l.Substring(0, eq).Trim();
                    var val = l.Substring(eq + 1).Trim();
                    float f; bool b;
                    // Floats are parsed with the invariant culture, so a dot decimal reads the
                    // same under every system locale.
                    bool isF = float.TryParse(val, NumberStyles.Float, inv, out f);
                    bool isB = bool.TryParse(val, out b);
                    switch (key)
                    {
                        // The FOV is clamped to this mod's range here, while the other values are
                        // assigned as read.
                        case "Viewmodel FOV":        if (isF) { Fov.Value = Mathf.Clamp(f, 30f, 120f); taken++; } break;
                        case "Viewmodel X Offset":   if (isF) { X.Value = f; taken++; } break;
                        case "Viewmodel Y Offset":   if (isF) { Y.Value = f; taken++; } break;
                        case "Viewmodel Z Offset":   if (isF) { Z.Value = f; taken++; } break;
                        case "Viewmodel Sway Scale": if (isF) { Sway.Value = f; taken++; } break;
                        case "Viewmodel Bob Scale":  if (isF) { Bob.Value = f; taken++; } break;
                        case "Invisible Viewmodels": if (isB) { NoWeapon.Value = b; taken++; } break;
                        case "Invisible Arms":       if (isB) { NoArms.Value = b; taken++; } break;
                        case "Mirror Viewmodel":     if (isB) { Mirror.Value = b; taken++; } break;
                    }
                }
                ViewmodelTweaksPlugin.Log.LogInfo("Took over " + taken + " settings from Minimal Viewmodels Reborn (once). Hide Bullet Trails is GalroBex' Hide My Trails; the run and slide FOV are CameraTweaks'.");
            }
            catch (Exception e)
            {
                ViewmodelTweaksPlugin.Log.LogWarning("Couldn't read Minimal Viewmodels Reborn's settings: " + e.Message);
            }
            return done;
        }
    }
}
