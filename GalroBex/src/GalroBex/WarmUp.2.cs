/*
 * Runs on each map load: the handler set up by Install decides whether the round counts as a new
 * map and starts Run through Host.Run. Run waits for the load to settle and, on a new map, lets
 * helpers drop what they hold, keeps long sounds through KeptSounds and frees unused assets. It
 * then marks the load settled and runs the after-load steps. If warm up is on, it draws the effect
 * prefabs and weapon parts once out of sight with throwaway cameras and reads in known sound
 * clips. Static sets of instance IDs persist across loads, so later loads skip what an earlier one
 * already handled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GalroBex
{
    /// <summary>
    /// Draws the game's effects and weapon parts once somewhere out of sight as a
    /// map loads, so the first thing that uses one does not also have to ready it.
    /// </summary>
    internal static class WarmUp
    {
        // What carries an effect besides Weapon and PlayerHealth. Looked up by
        // name in the game's assembly; a name that is not there is skipped.
        static readonly string[] WarmOwnerNames =
        {
            "Obus", "PhysicsGrenade", "ShrapnelBallistic", "PredictedProjectile",
            // The explosives
            "ProximityMine", "Claymore", "HandGrenade", "HandGrenadeTwo", "Bubble",
            "BumpBullet", "RebondBalle",
            // Two melee weapons are not on a Weapon
            "MeleeChildCollision", "ItemBehaviour",
            "FirstPersonController", "PlayerSetup"
        };

        /// <summary>
        /// Built on the first WarmOwners call and kept for the rest of the process.
        /// </summary>
        static Type[] _warmOwners;

        /// <summary>
        /// Name of the last map warm up ran for; scenes RunsFor rejects do not change it.
        /// </summary>
        static string _lastMap;
        /// <summary>
        /// How many rounds in a row have loaded _lastMap; it is 0 on the first round of a map.
        /// </summary>
        static int _sameRounds;

        /// <summary>
        /// Material IDs queued by Spawn or Draw; run collects only materials not in here, so each
        /// is drawn once across loads.
        /// </summary>
        static readonly HashSet<int> Warmed = new HashSet<int>();

        // Whether the warm up of the map a round loaded on has gone by.
        internal static bool Settled = true;

        /// <summary>
        /// Prefab IDs picked for cloning. An ID goes in as soon as it is picked, even if Spawn then
        /// skips the prefab, so it is never tried again.
        /// </summary>
        static readonly HashSet<int> WarmedPrefabs = new HashSet<int>();

        // Cached per type.
        static readonly Dictionary<Type, System.Reflection.FieldInfo[]> PartFields
            = new Dictionary<Type, System.Reflection.FieldInfo[]>();
        /// <summary>
        /// Per concrete type, its instance fields of type AudioClip or AudioClip[]; PartFields
        /// likewise holds its Component fields.
        /// </summary>
        static readonly Dictionary<Type, System.Reflection.FieldInfo[]> SoundFields
            = new Dictionary<Type, System.Reflection.FieldInfo[]>();

        // The game's sound effects are whole clips, which the engine opens at a
        // time rather than a second at a time. A shot then waits for the open,
        // so what is known ahead is read in while the load is still going.
        static readonly HashSet<int> SoundsDone = new HashSet<int>();

        // Mesh and material pairs already drawn.
        static readonly HashSet<long> ModelsWarmed = new HashSet<long>();

        /// <summary>
        /// True for any scene but these two names; the others still get the after-load steps but no
        /// warm up.
        /// </summary>
        internal static bool RunsFor(string scene)
        {
            return scene != "EmptyScene"
                && scene != "VictoryScene";
        }

        /// <summary>
        /// Each call adds another handler to Scenes.Loaded.
        /// </summary>
        internal static void Install()
        {
            Scenes.Loaded += (scene, mode) =>
            {
                // Menu scenes return before Settled or the round count is touched.
                if (Scenes.IsMenu(scene)) return;
                string name = scene.name;
                // A scene with this name is passed over entirely, as menus are.
                if (name == "MovedObjectsHolder") return;

                // A scene that gets no warm up counts as settled at once.
                if (!RunsFor(name))
                {
                    Settled = true;
                    return;
                }

                // Stays false until Run has waited out the load and any unload.
                Settled = false;
                // The same map played again frees the last round's leftovers
                // only every fourth round.
                _sameRounds = name == _lastMap ? _sameRounds + 1 : 0;
                // Trace for one map played five times: _sameRounds goes 0, 1, 2, 3, 4, so newMap
                // is true on the first round (new name) and the fourth (3 % 4 == 3), false
                // otherwise.
                Host.Run(Run(name != _lastMap || _sameRounds % 4 == 3));
                // Set after the comparison above, which needs the previous name.
                _lastMap = name;
            };
        }

        /// <summary>
        /// Coroutine; newMap decides whether last map's assets are freed before the warm up.
        /// </summary>
        static System.Collections.IEnumerator Run(bool newMap)
        {
            // A map's own changes made in Start are in place a frame after
            // the scene loads.
            yield return null;
            // Two frames, so changes made in Start are in place before anything is collected.
            yield return null;
            // Waiting here keeps the unloading of other scenes outside the part
            // that is measured.
            for (int i = 0; i < 60 && SceneManager.sceneCount > 1; i++)
                yield return null;

            // Each step sits in its own try, so one throwing does not stop the rest or the unload.
            if (newMap)
            {
                try { Quality.BeforeUnload(); } catch (Exception e) { GalroBexPlugin.LogErrorOnce(e); }
                try { Effects.ReleasePrefabLights(); }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e); }
                // EffectPrefabs drops what it holds before the unload, so those prefabs are not
                // kept alive by it.
                EffectPrefabs.Forget();
                // Before the unload, so the sounds still in use are held through it
                try { KeptSounds.Keep(); } catch (Exception e) { GalroBexPlugin.LogErrorOnce(e); }
                // Real time, so the note below reports wall-clock ms whatever the time scale.
                float t0 = Time.realtimeSinceStartup;
                AsyncOperation unload = null;
                // If starting the unload throws, unload stays null and the wait below is skipped.
                try { unload = Resources.UnloadUnusedAssets(); }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e); }
                // Yielding the AsyncOperation resumes the coroutine once the unload finishes.
                if (unload != null) yield return unload;
                // Timing note for the unload only; the waits above are outside it.
                GalroBexPlugin.Note("Last map's leftovers freed in "
                    + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("F0", CultureInfo.InvariantCulture)
                    + " ms");
            }

            // Settled is set on every path that gets here, new map or not, before the after-load
            // steps.
            Settled = true;
            // Each after-load step is guarded alone, so a failure in one still lets the next run.
            try { Stills.ForgetGone(); } catch (Exception e) { GalroBexPlugin.LogErrorOnce(e); }
            try { Quality.AfterLoad(); } catch (Exception e) { GalroBexPlugin.LogErrorOnce(e); }
            try { Effects.AfterLoad(); } catch (Exception e) { GalroBexPlugin.LogErrorOnce(e); }
            try { Hitmarkers.Prepare(); } catch (Exception e) { GalroBexPlugin.LogErrorOnce(e); }

            // With warm up off, only the after-load steps above have run.
            if (!GalroBexPlugin.WarmUpEffects.Value) yield break;

            // One try covers all the warm-up steps, so a throw in any of them skips the steps
            // after it.
            try
            {
                // A set, so a prefab reached both through EffectPrefabs and as a linked prefab is
                // cloned once.
                var prefabs = new HashSet<GameObject>();
                // WarmedPrefabs.Add is false for a prefab taken on an earlier load, which keeps it
                // out of this set.
                foreach (var r in EffectPrefabs.All())
                    if (WarmOwner(r.Owner) && WarmedPrefabs.Add(r.Prefab.GetInstanceID()))
                        prefabs.Add(r.Prefab);

                // What the owners point at that is a prefab of its own.
                foreach (var go in LinkedPrefabs())
                    if (WarmedPrefabs.Add(go.GetInstanceID())) prefabs.Add(go);

                // Every material on any renderer of the chosen prefabs, inactive children
                // included, that is not yet in Warmed.
                var leftToDraw = new HashSet<Material>();
                var renderers = new List<Renderer>();
                foreach (var go in prefabs)
                {
                    // The list overload refills the one reused list for each prefab.
                    go.GetComponentsInChildren(true, renderers);
                    foreach (var r in renderers)
                    {
                        foreach (var m in r.sharedMaterials)
                        {
                            if (m && !Warmed.Contains(m.GetInstanceID())) leftToDraw.Add(m);
                        }
                        // A particle trail material is not in sharedMaterials, so it is added on
                        // its own.
                        if (r is ParticleSystemRenderer p && p.trailMaterial
                            && !Warmed.Contains(p.trailMaterial.GetInstanceID()))
                            leftToDraw.Add(p.trailMaterial);
                    }
                }

                // Order matters: Spawn removes from leftToDraw what its clones carry, so Draw only
                // gets materials no clone showed.
                Spawn(prefabs, leftToDraw);
                // Models and Sounds each keep their own done sets, so they do not depend on Spawn
                // or Draw having succeeded.
                Draw(leftToDraw);
                Models();
                Hitmarkers.Common();
                Sounds();
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e); }
        }

        // Whether what declared an effect is one of the owners warmed.
        static bool WarmOwner(Type owner)
        {
            // IsAssignableFrom, so a subclass of an owner type counts as that owner.
            foreach (var t in WarmOwners())
                if (t.IsAssignableFrom(owner)) return true;
            return false;
        }

        /// <summary>
        /// Weapon and PlayerHealth are always in the list; a name only adds a type if it resolves
        /// to a MonoBehaviour.
        /// </summary>
        static Type[] WarmOwners()
        {
            // Cached after the first build, so a name that did not resolve then is never looked up
            // again.
            if (_warmOwners != null) return _warmOwners;
            var list = new List<Type> { typeof(Weapon), typeof(PlayerHealth) };
            // GetType by a bare name only finds a type in the global namespace of that assembly.
            var asm = typeof(Weapon).Assembly;
            foreach (string n in WarmOwnerNames)
            {
                Type found = null;
                // A failing lookup is treated as a missing name.
                try { found = asm.GetType(n, false); } catch { }
                if (found != null && typeof(MonoBehaviour).IsAssignableFrom(found)) list.Add(found);
            }
            return _warmOwners = list.ToArray();
        }

        // The prefabs an owner's fields point to that are not part of the
        // owner itself and not in any scene.
        static List<GameObject> LinkedPrefabs()
        {
            // seen stops duplicates within one call; WarmedPrefabs in Run stops them across loads.
            var result = new List<GameObject>();
            var seen = new HashSet<int>();
            foreach (var t in WarmOwners())
                foreach (MonoBehaviour owner in Found.Of(t))
                {
                    if (owner == null) continue;
                    var type = owner.GetType();
                    System.Reflection.FieldInfo[] fields;
                    // Walks base types up to MonoBehaviour with DeclaredOnly, so private fields of
                    // base classes are included once each.
                    if (!PartFields.TryGetValue(type, out fields))
                    {
                        var list = new List<System.Reflection.FieldInfo>();
                        for (var ct = type; ct != null && ct != typeof(MonoBehaviour); ct = ct.BaseType)
                            foreach (var f in ct.GetFields(BindingFlags.Instance | BindingFlags.Public
                                | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            {
                                // Any Component-typed field counts, except RectTransform, so UI
                                // objects are left out.
                                if (typeof(Component).IsAssignableFrom(f.FieldType)
                                    && !typeof(RectTransform).IsAssignableFrom(f.FieldType))
                                    list.Add(f);
                            }
                        PartFields[type] = fields = list.ToArray();
                    }
                    // A type with no Component fields costs only this check on later owners.
                    if (fields.Length == 0) continue;

                    Transform root = null;
                    foreach (var f in fields)
                    {
                        Component value = null;
                        // A field that cannot be read counts as empty.
                        try { value = f.GetValue(owner) as Component; } catch { }
                        if (value == null) continue;
                        var go = value.gameObject;
                        // An object in a loaded scene is skipped; only objects outside any scene,
                        // such as prefab assets, are kept.
                        if (go.scene.IsValid()) continue;
                        // Looked up only once a field needs it, and then once per owner.
                        if (root == null) root = owner.transform.root;
                        // Something under the owner's own root is part of the owner, not a prefab
                        // of its own.
                        if (value.transform.root != root && seen.Add(go.GetInstanceID()))
                            result.Add(go);
                    }
                }
            return result;
        }

        // What to spawn, and what leftToDraw still lacks. Each prefab is cloned
        // under a holder far below the map, stripped of the game's behaviours,
        // and drawn once by a camera of its own.
        static int Spawn(HashSet<GameObject> prefabs, HashSet<Material> leftToDraw)
        {
            // Clones are made under this holder and go when it is destroyed.
            var holder = new GameObject("GalroBex warm up effects");
            holder.hideFlags = HideFlags.HideAndDontSave;
            // Inactive, so clones do not wake while the game's behaviours are still on them.
            holder.SetActive(false);
            // Far below anything a map has
            var far = new Vector3(0, -10000, 0);
            // Clones take this position through the holder, so they stay out of the map's view.
            holder.transform.position = far;
            RenderTexture rt = null;
            int n = 0;
            try
            {
                var buf = new List<MonoBehaviour>();
                foreach (var prefab in prefabs)
                {
                    // UI prefabs and prefabs with nothing to draw are skipped, though they stay in
                    // WarmedPrefabs.
                    if (prefab == null || prefab.transform is RectTransform) continue;
                    if (prefab.GetComponentInChildren<Renderer>(true) == null) continue;
                    // Networked, so an instance outside the server fails right away
                    if (prefab.GetComponentInChildren<NetworkObject>(true) != null) continue;

                    GameObject clone = null;
                    try
                    {
                        clone = Object.Instantiate(prefab, holder.transform);
                        // Two passes: the second retries any behaviour the first left in place.
                        for (int pass = 0; pass < 2; pass++)
                        {
                            clone.GetComponentsInChildren(true, buf);
                            foreach (var b in buf)
                                if (b != null && !IsUnity(b))
                                    try { Object.DestroyImmediate(b); } catch { }
                        }
                        // If any of the game's behaviours survives both passes, the clone is
                        // dropped and the prefab is not retried.
                        clone.GetComponentsInChildren(true, buf);
                        bool keep = false;
                        foreach (var b in buf) if (b != null && !IsUnity(b)) keep = true;
                        if (keep) { Object.DestroyImmediate(clone); continue; }

                        // Audio is off before the clone wakes, so it draws and
                        // never plays
                        foreach (var a in clone.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
                        // Cameras and listeners on a clone are turned off, so only the warm-up
                        // camera draws.
                        foreach (var cm in clone.GetComponentsInChildren<Camera>(true)) cm.enabled = false;
                        foreach (var l in clone.GetComponentsInChildren<AudioListener>(true)) l.enabled = false;

                        // Materials a clone carries leave leftToDraw and go into Warmed here, as
                        // the clone is placed.
                        foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
                        {
                            foreach (var m in r.sharedMaterials)
                                if (m != null && leftToDraw.Remove(m)) Warmed.Add(m.GetInstanceID());
                            if (r is ParticleSystemRenderer p && p.trailMaterial != null
                                && leftToDraw.Remove(p.trailMaterial))
                                Warmed.Add(p.trailMaterial.GetInstanceID());
                        }
                        // With colliders off and bodies kinematic, clones neither fall nor hit
                        // each other once the holder is active.
                        foreach (var col in clone.GetComponentsInChildren<Collider>(true)) col.enabled = false;
                        foreach (var rb in clone.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;

                        // Spread out so particles from two don't mingle
                        clone.transform.localPosition = new Vector3(
                            (n % 8 - 3.5f) * 0.7f,
                            (n / 8 % 8 - 3.5f) * 0.7f,
                            3f);
                        // Worked case: n = 0 sits at (-2.45, -2.45, 3) and n = 9 at (-1.75, -1.75,
                        // 3). An 8 by 8 grid spans ±2.45, inside the ±3 a 90 degree view covers at
                        // a distance of 3. From n = 64 the grid repeats.
                        clone.transform.localRotation = Quaternion.identity;
                        // Counts clones placed, which is the return value.
                        n++;
                    }
                    catch
                    {
                        // A failure drops only that clone; the other prefabs still go ahead.
                        if (clone != null) Object.DestroyImmediate(clone);
                    }
                }
                buf.Clear();
                // Returning here still runs the finally, which destroys the holder.
                if (n == 0) return 0;

                // Activating the holder wakes all clones at once.
                holder.SetActive(true);
                // Particles are run ahead so they have something to draw
                foreach (var ps in holder.GetComponentsInChildren<ParticleSystem>(true))
                    try { ps.Simulate(0.1f, true, true); } catch { }

                // A copy of the main camera, so it draws the way the game does
                var cam = new GameObject("GalroBex warm up camera");
                // This camera is a child of the holder, so it goes with it.
                cam.hideFlags = HideFlags.HideAndDontSave;
                cam.transform.SetParent(holder.transform, false);
                var c = cam.AddComponent<Camera>();
                c.enabled = false;
                var held = Camera.main;
                // CopyFrom also copies the main camera's transform, which is why the position and
                // the settings below are set after it.
                if (held != null) c.CopyFrom(held);
                cam.transform.SetPositionAndRotation(far, Quaternion.identity);
                // All layers, so clones on any layer are drawn.
                c.cullingMask = -1;
                c.fieldOfView = 90;
                c.nearClipPlane = 0.05f;
                c.farClipPlane = 30;
                c.useOcclusionCulling = false;

                // The image itself is never read; only the drawing matters.
                rt = RenderTexture.GetTemporary(64, 64, 24);
                c.targetTexture = rt;
                c.Render();
                c.targetTexture = null;
            }
            finally
            {
                // Runs even if a step above throws; Destroy removes the holder, its clones and
                // camera at the end of the frame.
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                Object.Destroy(holder);
            }
            return n;
        }

        // Unity's own components stay on a clone; the game's are taken off
        static bool IsUnity(MonoBehaviour b)
        {
            // A type with no namespace counts as the game's and is taken off.
            string ns = b.GetType().Namespace ?? "";
            return ns.StartsWith("UnityEngine", StringComparison.Ordinal)
                || ns.StartsWith("TMPro", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads in clip data held by Weapon, FirstPersonController and PlayerHealth objects, both
        /// in their fields and on their child AudioSources; returns how many loads were started.
        /// </summary>
        static int Sounds()
        {
            int n = 0;
            var parts = new List<AudioSource>();
            // What a weapon does when fired or stopped, and the player's own
            // sounds.
            foreach (var t in new[] { typeof(Weapon), typeof(FirstPersonController), typeof(PlayerHealth) })
                foreach (var o in Found.Of(t))
                {
                    // Something found that is not a MonoBehaviour is skipped.
                    var c = o as MonoBehaviour;
                    if (c == null) continue;
                    System.Reflection.FieldInfo[] fi;
                    if (!SoundFields.TryGetValue(c.GetType(), out fi))
                    {
                        var list = new List<System.Reflection.FieldInfo>();
                        // Declared anywhere in the type's hierarchy
                        for (var ct = c.GetType(); ct != null && ct != typeof(MonoBehaviour); ct = ct.BaseType)
                            foreach (var f in AccessTools.GetDeclaredFields(ct))
                            {
                                // GetDeclaredFields includes static fields, which have no
                                // per-object value.
                                if (f.IsStatic) continue;
                                if (f.FieldType == typeof(AudioClip) || f.FieldType == typeof(AudioClip[]))
                                    list.Add(f);
                            }
                        // Cached by concrete type, so the hierarchy is walked once per type.
                        fi = SoundFields[c.GetType()] = list.ToArray();
                    }
                    foreach (var f in fi)
                    {
                        object v = null;
                        try { v = f.GetValue(c); } catch { }
                        // An array field with null entries is fine, since Load returns 0 for null.
                        if (v is AudioClip one) n += Load(one);
                        else if (v is AudioClip[] many)
                            foreach (var a in many) n += Load(a);
                    }
                    // What plays from an AudioSource on it
                    c.GetComponentsInChildren(true, parts);
                    // parts is refilled for each object, inactive children included.
                    foreach (var a in parts) n += Load(a.clip);
                }

            // Logged only when some load was started.
            if (n > 0) GalroBexPlugin.Note("Warm up: " + n + " sounds read in");
            return n;
        }

        /// <summary>
        /// Returns 1 only when LoadAudioData reports success for a clip that was unloaded.
        /// </summary>
        static int Load(AudioClip c)
        {
            if (c == null) return 0;
            // The ID is recorded before the state check, so a clip already loaded or failing now
            // is not tried again.
            if (!SoundsDone.Add(c.GetInstanceID())) return 0;
            if (c.loadState != AudioDataLoadState.Unloaded) return 0;
            try
            {
                return c.LoadAudioData() ? 1 : 0;
            }
            catch { return 0; }
        }

        // The weapons' and the first-person player's own meshes, each with its
        // materials, drawn once with a command buffer rather than instantiated.
        static int Models()
        {
            // pairs and subMeshes run in step: entry i of each belongs to the same draw.
            var pairs = new List<KeyValuePair<Mesh, Material>>();
            var subMeshes = new List<int>();
            var roots = new List<GameObject>();
            foreach (Weapon w in Found.Of<Weapon>())
                if (w != null && !w.gameObject.scene.IsValid()) roots.Add(w.gameObject);
            foreach (FirstPersonController p in Found.Of<FirstPersonController>())
                if (p != null && !p.gameObject.scene.IsValid()) roots.Add(p.gameObject);

            var renderers = new List<Renderer>();
            foreach (var go in roots)
            {
                go.GetComponentsInChildren(true, renderers);
                foreach (var r in renderers)
                {
                    Mesh mesh = null;
                    var skinned = r as SkinnedMeshRenderer;
                    // A skinned renderer holds its mesh itself; a MeshRenderer takes it from its
                    // MeshFilter.
                    if (skinned != null) mesh = skinned.sharedMesh;
                    else if (r is MeshRenderer)
                    {
                        var mf = r.GetComponent<MeshFilter>();
                        if (mf != null) mesh = mf.sharedMesh;
                    }
                    if (mesh == null) continue;

                    var mats = r.sharedMaterials;
                    // Material slot i goes with submesh i; slots beyond the submesh count are not
                    // drawn.
                    for (int i = 0; i < mats.Length && i < mesh.subMeshCount; i++)
                    {
                        if (mats[i] == null) continue;
                        // Mesh ID in the upper 32 bits, material ID in the lower. The uint cast
                        // keeps a negative material ID from filling the upper half: mesh -2 with
                        // material 5 gives 0xFFFFFFFE00000005.
                        long key = (long)mesh.GetInstanceID() << 32 ^ (uint)mats[i].GetInstanceID();
                        if (ModelsWarmed.Add(key))
                        {
                            pairs.Add(new KeyValuePair<Mesh, Material>(mesh, mats[i]));
                            subMeshes.Add(i);
                        }
                    }
                }
            }
            // Nothing new, so no camera or buffer is made.
            if (pairs.Count == 0) return 0;

            var holder = new GameObject("GalroBex warm up parts");
            holder.hideFlags = HideFlags.HideAndDontSave;
            var far = new Vector3(0, -10000, 0);
            holder.transform.position = far;
            var cam = holder.AddComponent<Camera>();
            cam.enabled = false;
            var main = Camera.main;
            // CopyFrom also moves the holder to the main camera, so it is placed again just after.
            if (main != null) cam.CopyFrom(main);
            holder.transform.SetPositionAndRotation(far, Quaternion.identity);
            // Mask 0 draws no scene object; only the command buffer below is drawn.
            cam.cullingMask = 0;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 30;
            cam.useOcclusionCulling = false;
            var rt = RenderTexture.GetTemporary(64, 64, 24);
            cam.targetTexture = rt;

            var buffer = new CommandBuffer { name = "GalroBex warm up parts" };
            // Three units ahead of the camera and scaled to a tenth.
            var at = Matrix4x4.TRS(far + Vector3.forward * 3f, Quaternion.identity, Vector3.one * 0.1f);
            for (int i = 0; i < pairs.Count; i++)
            {
                try
                {
                    var m = pairs[i].Value;
                    // Every pass of the material is queued; a pair that throws is left out, still
                    // in ModelsWarmed.
                    for (int pass = 0; pass < m.passCount; pass++)
                        buffer.DrawMesh(pairs[i].Key, at, m, subMeshes[i], pass);
                }
                catch { }
            }
            try
            {
                // The buffer runs after the camera's forward transparent pass.
                cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, buffer);
                cam.Render();
            }
            finally
            {
                // Runs even if Render throws, so the buffer, texture and holder are always
                // released.
                cam.RemoveAllCommandBuffers();
                buffer.Release();
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                Object.Destroy(holder);
            }
            // Counts pairs queued, including any whose draw threw.
            return pairs.Count;
        }

        // Every pass of what no clone drew, on a quad in front of a camera of
        // its own.
        static int Draw(HashSet<Material> materials)
        {
            // Spawn has already taken out materials its clones carried.
            if (materials.Count == 0) return 0;

            var rt = RenderTexture.GetTemporary(32, 32, 16);
            var go = new GameObject("GalroBex warm up");
            go.hideFlags = HideFlags.HideAndDontSave;
            go.transform.position = new Vector3(0, -10000, 0);
            var cam = go.AddComponent<Camera>();
            cam.enabled = false;
            cam.targetTexture = rt;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.renderingPath = RenderingPath.Forward;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            // Mask 0, so only the buffer's quad is drawn.
            cam.cullingMask = 0;
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = 10;

            var quad = new Mesh();
            // A unit quad facing -z, one unit in front of a camera that looks along +z.
            quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0)
            };
            quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
            quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            // Two triangles sharing the diagonal from vertex 2 to vertex 1.
            quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };

            var buffer = new CommandBuffer { name = "GalroBex warm up" };
            var at = Matrix4x4.TRS(go.transform.position + Vector3.forward, Quaternion.identity, Vector3.one);
            int n = 0;
            foreach (var m in materials)
            {
                try
                {
                    for (int pass = 0; pass < m.passCount; pass++)
                        buffer.DrawMesh(quad, at, m, 0, pass);
                    // A material goes into Warmed when its passes are queued, before the render.
                    Warmed.Add(m.GetInstanceID());
                    n++;
                }
                catch { }
            }
            // Render draws every queued pass once into the small target.
            try
            {
                cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, buffer);
                cam.Render();
            }
            finally
            {
                // Whatever happens in Render, the buffer, texture, quad and object are released.
                cam.RemoveAllCommandBuffers();
                buffer.Release();
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                Object.Destroy(quad);
                Object.Destroy(go);
            }
            return n;
        }
    }
}
