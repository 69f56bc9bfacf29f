using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace GalroBex;

/// <summary>
/// The sets below are private and only ever grow, so each material, prefab, mesh and material pair
/// and clip is handled at most once per process, keyed by instance id.
/// </summary>
internal static class WarmUp
{
    // (a) Materials of the effect prefabs get submitted once so the GPU builds their shaders before
    //     the first time they are seen.
    // (b) Every local effect prefab is instantiated off screen for one frame, with its logic and
    //     everything that could damage or move something destroyed again.
    // (c) The sounds of the weapons and players are read off disk and decoded.
    private static readonly HashSet<int> Warmed = new HashSet<int>();
    // Whether the round is allowed to play: false while a map's warm up is still running.
    internal static bool Settled = true;
    // The prefabs already warmed, so each is instantiated only once.
    private static readonly HashSet<int> WarmedPrefabs = new HashSet<int>();

    // Components that produce visible effects. Their prefab references (impact, deploy, explosion
    // effects, decals ...) are instantiated once at round start, which is what used to freeze the
    // first hit or throw of a round.
    private static readonly string[] WarmOwnerNames = { "Obus", "PhysicsGrenade", "ShrapnelBallistic",
        "PredictedProjectile", "ProximityMine", "Claymore", "HandGrenade", "HandGrenadeTwo", "Bubble",
        "BumpBullet", "RebondBalle", "MeleeChildCollision", "ItemBehaviour", "FirstPersonController",
        "PlayerSetup" };
    // The component fields per type that point at other prefabs.
    private static readonly Dictionary<Type, FieldInfo[]> PartFields = new Dictionary<Type, FieldInfo[]>();
    // The audio clip fields per type.
    private static readonly Dictionary<Type, FieldInfo[]> SoundFields = new Dictionary<Type, FieldInfo[]>();
    private static readonly HashSet<int> SoundsDone = new HashSet<int>();

    // The mesh and material pairs already drawn once.
    private static readonly HashSet<long> ModelsWarmed = new HashSet<long>();
    private static string _lastMap;
    private static int _sameRounds;

    private static Type[] _warmOwners;

    // Which scenes count as a round.
    internal static bool RunsFor(string scene)
    {
        return scene != "EmptyScene" && scene != "VictoryScene";
    }

    internal static void Install()
    {
        Scenes.Loaded += (scene, mode) =>
        {
            if (Scenes.IsMenu(scene))
            {
                return;
            }
            var name = scene.name;
            // This scene neither starts nor ends a round, so Settled is left as it is.
            if (name == "MovedObjectsHolder")
            {
                return;
            }
            if (!RunsFor(name))
            {
                // Not a round: nothing to hold back.
                Settled = true;
                return;
            }

            Settled = false;
            // The same map played again keeps its leftovers, and they are only thrown out every
            // fourth round in a row.
            _sameRounds = name == _lastMap ? _sameRounds + 1 : 0;
            // Worked example for the same map four rounds in a row: _sameRounds goes 0, 1, 2, 3,
            // so the first and fourth rounds free leftovers. The next run of four frees again when
            // the count reaches 7.
            Host.Run(Run(name != _lastMap || _sameRounds % 4 == 3));
            // This is set only after the comparisons above, because they must see the previous
            // round's map.
            _lastMap = name;
        };
    }

    private static IEnumerator Run(bool newMap)
    {
        yield return null;
        yield return null;
        // Wait for the old scene to finish unloading.
        for (var i = 0; i < 60 && SceneManager.sceneCount > 1; i++)
        {
            yield return null;
        }

        if (newMap)
        {
            // The last round's leftovers first, and only those: whatever is loaded now is what the
            // round that continues uses.
            try { Quality.BeforeUnload(); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Run), 3298); }
            try { Effects.ReleasePrefabLights(); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Run), 3300); }
            EffectPrefabs.Forget();
            try { KeptSounds.Keep(); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Run), 3304); }
            var t0 = Time.realtimeSinceStartup;
            AsyncOperation op = null;
            try { op = Resources.UnloadUnusedAssets(); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Run), 3307); }
            if (op != null)
            {
                // Settled stays false until the unload has finished, so the round is held for its
                // whole length.
                yield return op;
            }
            GalroBexPlugin.Note("Last map's leftovers freed in "
                + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("F0", CultureInfo.InvariantCulture) + " ms");
        }

        // The world of the round is in. From here the round may start.
        Settled = true;

        try { Stills.ForgetGone(); }
        catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Run), 3313); }

        try { Quality.AfterLoad(); }
        catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Run), 3314); }
        try { Effects.AfterLoad(); }
        catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Run), 3315); }
        try { Hitmarkers.Prepare(); }
        catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Run), 3318); }

        // This is checked only after Settled is true, so turning the warm up off never holds a
        // round.
        if (!GalroBexPlugin.WarmUpEffects.Value)
        {
            yield break;
        }

        try
        {
            var prefabs = new HashSet<GameObject>();
            foreach (var r in EffectPrefabs.All())
            {
                // A prefab is recorded here even if Spawn later skips it, so it is never tried
                // again.
                if (WarmOwner(r.Owner) && WarmedPrefabs.Add(r.Prefab.GetInstanceID()))
                {
                    prefabs.Add(r.Prefab);
                }
            }
            // Prefabs referenced directly by fields of the owner components.
            foreach (var g in LinkedPrefabs())
            {
                if (WarmedPrefabs.Add(g.GetInstanceID()))
                {
                    prefabs.Add(g);
                }
            }

            // These are the materials not yet warmed. Spawn removes the ones it renders and Draw
            // submits the rest, so Spawn must run first.
            var leftToDraw = new HashSet<Material>();
            var renderers = new List<Renderer>();
            foreach (var prefab in prefabs)
            {
                prefab.GetComponentsInChildren(true, renderers);
                foreach (var rend in renderers)
                {
                    foreach (var m in rend.sharedMaterials)
                    {
                        if (m != null && !Warmed.Contains(m.GetInstanceID()))
                        {
                            leftToDraw.Add(m);
                        }
                    }
                    // A trail material is not part of sharedMaterials and has to be collected on
                    // its own.
                    if (rend is ParticleSystemRenderer psr && psr.trailMaterial != null && !Warmed.Contains(psr.trailMaterial.GetInstanceID()))
                    {
                        leftToDraw.Add(psr.trailMaterial);
                    }
                }
            }

            Spawn(prefabs, leftToDraw);

            Draw(leftToDraw);

            // The meshes and the sounds the weapons and players come with.
            Models();
            Hitmarkers.Common();
            Sounds();
        }
        catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Run), 3350); }
    }

    // The component types whose prefab references get warmed: the weapon, the player's health and
    // the named projectile, item and player types that exist in the game's assembly.
    private static Type[] WarmOwners()
    {
        if (_warmOwners != null)
        {
            return _warmOwners;
        }
        var list = new List<Type> { typeof(Weapon), typeof(PlayerHealth) };
        var asm = typeof(Weapon).Assembly;
        foreach (var n in WarmOwnerNames)
        {
            Type type = null;
            // A lookup by simple name finds only types in the global namespace. A missing name
            // gives null and is skipped.
            try { type = asm.GetType(n, false); }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(WarmOwners), 3370); }
            // Only MonoBehaviour types are kept, because the results of Found.Of are cast to
            // MonoBehaviour.
            if (type != null && typeof(MonoBehaviour).IsAssignableFrom(type))
            {
                list.Add(type);
            }
        }
        return _warmOwners = list.ToArray();
    }

    private static bool WarmOwner(Type owner)
    {
        foreach (var o in WarmOwners())
        {
            // This also matches subclasses of an owner type.
            if (o.IsAssignableFrom(owner))
            {
                return true;
            }
        }
        return false;
    }

    // The prefabs the owner components point at through their fields. Objects in a scene are skipped,
    // and so is anything under the same root as the component, so a component that sits together
    // with its visual is not walked twice.
    private static List<GameObject> LinkedPrefabs()
    {
        var list = new List<GameObject>();
        var seen = new HashSet<int>();
        foreach (var type in WarmOwners())
        {
            foreach (MonoBehaviour mono in Found.Of(type))
            {
                if (mono == null)
                {
                    continue;
                }
                // The fields must be of a Component type, and UI fields typed RectTransform are
                // left out.
                var fields = EffectPrefabs.Fields(PartFields, mono.GetType(),
                    ft => typeof(Component).IsAssignableFrom(ft) && !typeof(RectTransform).IsAssignableFrom(ft));
                if (fields.Length == 0)
                {
                    continue;
                }
                Transform root = null;
                foreach (var f in fields)
                {
                    Component c = null;
                    try { c = f.GetValue(mono) as Component; }
                    catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(LinkedPrefabs), 3401); }
                    if (c == null)
                    {
                        continue;
                    }
                    var go = c.gameObject;
                    // Prefab assets have no valid scene, so scene objects fail here. The root is
                    // looked up only once a field holds a value. The seen check runs last, so an
                    // object skipped for another reason is not marked as seen.
                    if (go.scene.IsValid() || (root == null ? (root = mono.transform.root) : root) == c.transform.root || !seen.Add(go.GetInstanceID()))
                    {
                        continue;
                    }
                    list.Add(go);
                }
            }
        }
        return list;
    }

    // One frame with every prefab alive. Everything that could damage something around, start a
    // round timer or move the instance away is destroyed again; the effect stays. A hidden camera
    // far below the map renders the instances once. Returns how many were made.
    private static int Spawn(HashSet<GameObject> prefabs, HashSet<Material> leftToDraw)
    {
        var scratch = new GameObject("GalroBex warm up effects");
        // The parent is inactive, so clones made under it get no Awake or OnEnable until
        // everything that acts has been stripped.
        scratch.hideFlags = HideFlags.HideAndDontSave;
        scratch.SetActive(false);
        var far = new Vector3(0f, -10000f, 0f);
        scratch.transform.position = far;

        RenderTexture rt = null;
        var spawned = 0;
        try
        {
            var behaviours = new List<MonoBehaviour>();
            foreach (var prefab in prefabs)
            {
                // Skipped are UI prefabs, prefabs with nothing to render, and prefabs that carry a
                // network object.
                if (prefab == null || prefab.transform is RectTransform || prefab.GetComponentInChildren<Renderer>(true) == null
                    // One that carries a network object is left alone.
                    || prefab.GetComponentInChildren<FishNet.Object.NetworkObject>(true) != null)
                {
                    continue;
                }
                GameObject clone = null;
                try
                {
                    clone = UnityEngine.Object.Instantiate(prefab, scratch.transform);
                    // Twice: removing a component can reveal one underneath that fires in the same
                    // frame.
                    for (var pass = 0; pass < 2; pass++)
                    {
                        clone.GetComponentsInChildren(true, behaviours);
                        foreach (var b in behaviours)
                        {
                            if (b != null && !IsUnity(b))
                            {
                                // DestroyImmediate is needed because the parent is activated later
                                // in this same frame. A deferred Destroy would let the component
                                // wake first.
                                try { UnityEngine.Object.DestroyImmediate(b); }
                                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Spawn), 3450); }
                            }
                        }
                    }
                    clone.GetComponentsInChildren(true, behaviours);
                    bool logic = false;
                    foreach (var b in behaviours)
                    {
                        if (b != null && !IsUnity(b))
                        {
                            logic = true;
                        }
                    }

                    if (logic)
                    {
                        // A component that could not be removed could act on the next frame. The
                        // instance is dropped and its materials are left to the merged draw.
                        UnityEngine.Object.DestroyImmediate(clone);
                        continue;
                    }

                    // Sounds, cameras and listeners are switched off so nothing is heard or shown.
                    foreach (var s in clone.GetComponentsInChildren<AudioSource>(true))
                    {
                        s.enabled = false;
                    }
                    foreach (var c in clone.GetComponentsInChildren<Camera>(true))
                    {
                        c.enabled = false;
                    }
                    foreach (var l in clone.GetComponentsInChildren<AudioListener>(true))
                    {
                        l.enabled = false;
                    }
                    // The materials rendered here need no separate draw.
                    foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (var m in r.sharedMaterials)
                        {
                            // A material is marked warmed only if it was still waiting. Materials
                            // warmed earlier stay as they are.
                            if (m != null && leftToDraw.Remove(m))
                            {
                                Warmed.Add(m.GetInstanceID());
                            }
                        }
                        if (r is ParticleSystemRenderer psr && psr.trailMaterial != null && leftToDraw.Remove(psr.trailMaterial))
                        {
                            Warmed.Add(psr.trailMaterial.GetInstanceID());
                        }
                    }
                    foreach (var c in clone.GetComponentsInChildren<Collider>(true))
                    {
                        c.enabled = false;
                    }
                    foreach (var body in clone.GetComponentsInChildren<Rigidbody>(true))
                    {
                        // Kinematic bodies do not fall or get pushed during the frame they are
                        // alive.
                        body.isKinematic = true;
                    }
                    // The clones sit in a grid of 8 by 8 with a spacing of 0.7, centred, 3 in
                    // front of the camera. Clone 0 is at (-2.45, -2.45), clone 7 at (2.45, -2.45)
                    // and clone 8 at (-2.45, -1.75). The 65th clone wraps onto the first slot.
                    // With a 90 degree view, half the width at a depth of 3 is 3, so the whole
                    // grid fits.
                    clone.transform.localPosition = new Vector3((spawned % 8 - 3.5f) * 0.7f, (spawned / 8 % 8 - 3.5f) * 0.7f, 3f);
                    clone.transform.localRotation = Quaternion.identity;
                    spawned++;
                }
                catch
                {
                    if (clone != null)
                    {
                        UnityEngine.Object.DestroyImmediate(clone);
                    }
                }
            }
            behaviours.Clear();

            // With nothing spawned, the parent is never activated and the finally block still
            // destroys it.
            if (spawned == 0)
            {
                return 0;
            }

            // The particle systems are stepped by hand so the render already has live particles in it.
            scratch.SetActive(true);
            foreach (var p in scratch.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The systems are simulated 0.1 seconds from a restart, children included.
                try { p.Simulate(0.1f, true, true); }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Spawn), 3481); }
            }

            var camGo = new GameObject("GalroBex warm up camera");
            camGo.hideFlags = HideFlags.HideAndDontSave;
            camGo.transform.SetParent(scratch.transform, false);
            var cam = camGo.AddComponent<Camera>();
            // While disabled, the camera draws only when Render is called.
            cam.enabled = false;
            var main = Camera.main;
            if (main != null)
            {
                // CopyFrom carries over the game camera's render settings. It also moves this
                // camera onto the game camera's transform, which is why the position is set again
                // below.
                cam.CopyFrom(main);
            }
            camGo.transform.SetPositionAndRotation(far, Quaternion.identity);
            // The clones keep their prefab layers, so every layer is drawn.
            cam.cullingMask = -1;
            cam.fieldOfView = 90f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 30f;
            cam.useOcclusionCulling = false;
            rt = RenderTexture.GetTemporary(64, 64, 24);
            cam.targetTexture = rt;
            cam.Render();
            cam.targetTexture = null;
        }
        finally
        {
            if (rt != null)
            {
                RenderTexture.ReleaseTemporary(rt);
            }
            // The camera is a child, so it goes with the parent. This also runs on the early
            // return.
            UnityEngine.Object.Destroy(scratch);
        }
        return spawned;
    }

    private static bool IsUnity(MonoBehaviour b)
    {
        var ns = b.GetType().Namespace ?? "";
        return ns.StartsWith("UnityEngine", StringComparison.Ordinal) || ns.StartsWith("TMPro", StringComparison.Ordinal);
    }

    // The clips of the weapons, players and their audio sources, read off disk and decoded now.
    private static int Sounds()
    {
        int total = 0;
        var sources = new List<AudioSource>();
        foreach (var type in new[] { typeof(Weapon), typeof(FirstPersonController), typeof(PlayerHealth) })
        {
            foreach (MonoBehaviour mono in Found.Of(type))
            {
                if (mono == null)
                {
                    continue;
                }
                var fields = EffectPrefabs.Fields(SoundFields, mono.GetType(),
                    ft => ft == typeof(AudioClip) || ft == typeof(AudioClip[]));
                foreach (var f in fields)
                {
                    object value = null;
                    try { value = f.GetValue(mono); }
                    catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Sounds), 3536); }
                    if (value is AudioClip c)
                    {
                        total += Load(c);
                    }
                    else if (value is AudioClip[] cs)
                    {
                        foreach (var cc in cs)
                        {
                            total += Load(cc);
                        }
                    }
                }
                mono.GetComponentsInChildren<AudioSource>(true, sources);
                foreach (var s in sources)
                {
                    total += Load(s.clip);
                }
            }
        }
        if (total > 0)
        {
            GalroBexPlugin.Note("Warm up: " + total + " sounds read in");
        }
        return total;
    }

    private static int Load(AudioClip c)
    {
        // The id is recorded before the load state is checked, so a clip that is already loaded or
        // loading is never counted and never retried.
        if (c == null || !SoundsDone.Add(c.GetInstanceID()) || c.loadState != AudioDataLoadState.Unloaded)
        {
            return 0;
        }
        // A clip can throw when it cannot be read; the rest of the pass still matters.
        try { return c.LoadAudioData() ? 1 : 0; }
        catch { return 0; }
    }

    // The weapon and player prefabs off screen: every mesh and material pair of their renderers,
    // skinned ones included, is drawn once through a command buffer on a hidden camera.
    private static int Models()
    {
        var pairs = new List<KeyValuePair<Mesh, Material>>();
        var indices = new List<int>();
        var renderers = new List<Renderer>();
        var kept = new List<GameObject>();
        foreach (var x in Found.Of(typeof(Weapon)))
        {
            Weapon w = (Weapon)x;
            // Only prefabs are kept. Instances in a scene have a valid scene and are skipped.
            if (w != null && !w.gameObject.scene.IsValid())
            {
                kept.Add(w.gameObject);
            }
        }
        foreach (var x in Found.Of(typeof(FirstPersonController)))
        {
            FirstPersonController fps = (FirstPersonController)x;
            if (fps != null && !fps.gameObject.scene.IsValid())
            {
                kept.Add(fps.gameObject);
            }
        }
        foreach (var go in kept)
        {
            go.GetComponentsInChildren(true, renderers);
            foreach (var rend in renderers)
            {
                Mesh mesh = null;
                if (rend is SkinnedMeshRenderer smr)
                {
                    mesh = smr.sharedMesh;
                }
                else if (rend is MeshRenderer)
                {
                    var mf = rend.GetComponent<MeshFilter>();
                    if (mf != null)
                    {
                        mesh = mf.sharedMesh;
                    }
                }
                if (mesh == null)
                {
                    continue;
                }
                var mats = rend.sharedMaterials;
                // The submesh index is bounded by both the material count and the submesh count.
                for (var i = 0; i < mats.Length && i < mesh.subMeshCount; i++)
                {
                    if (mats[i] == null)
                    {
                        continue;
                    }
                    // The mesh id goes in the upper 32 bits and the material id, as unsigned, in
                    // the lower 32. The cast stops a negative id from sign extending over the mesh
                    // bits. For mesh 5 and material -2 the key is 0x00000005FFFFFFFE. The submesh
                    // is not part of the key, so the same pair on another submesh is drawn only
                    // once.
                    var key = ((long)mesh.GetInstanceID() << 32) ^ (uint)mats[i].GetInstanceID();
                    if (ModelsWarmed.Add(key))
                    {
                        pairs.Add(new KeyValuePair<Mesh, Material>(mesh, mats[i]));
                        indices.Add(i);
                    }
                }
            }
        }
            if (pairs.Count == 0)
            {
                return 0;
            }

            var holder = new GameObject("GalroBex warm up parts");
            holder.hideFlags = HideFlags.HideAndDontSave;
            var far = new Vector3(0f, -10000f, 0f);
            holder.transform.position = far;
            var cam = holder.AddComponent<Camera>();
            cam.enabled = false;
            var main = Camera.main;
            if (main != null)
            {
                cam.CopyFrom(main);
            }
            // This is needed again because CopyFrom moved the transform onto the main camera.
            holder.transform.SetPositionAndRotation(far, Quaternion.identity);
            // With this culling mask no scene object is drawn, only the command buffer.
            cam.cullingMask = 0;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 30f;
            cam.useOcclusionCulling = false;
            var rt = RenderTexture.GetTemporary(64, 64, 24);
            cam.targetTexture = rt;
            var cb = new CommandBuffer { name = "GalroBex warm up parts" };
            // Three metres down the forward axis, scaled down, inside the camera's view.
            var matrix = Matrix4x4.TRS(far + Vector3.forward * 3f, Quaternion.identity, Vector3.one * 0.1f);
            for (var i = 0; i < pairs.Count; i++)
            {
                try
                {
                    var material = pairs[i].Value;
                    // Every pass is drawn, because each pass has its own shader program.
                    for (var p = 0; p < material.passCount; p++)
                    {
                        cb.DrawMesh(pairs[i].Key, matrix, material, indices[i], p);
                    }
                }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Models), 3619); }
            }
            RenderOnce(cam, cb, rt, holder);
            return pairs.Count;
    }

    // Renders the camera once with the command buffer, then hands the target texture back and
    // destroys what the warm up made.
    private static void RenderOnce(Camera cam, CommandBuffer cb, RenderTexture rt, params UnityEngine.Object[] made)
    {
        try
        {
            // AfterForwardAlpha fires only on the forward path.
            cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, cb);
            cam.Render();
        }
        finally
        {
            // The buffers are detached before the buffer is released. The finally block also
            // cleans up when Render throws.
            cam.RemoveAllCommandBuffers();
            cb.Release();
            cam.targetTexture = null;
            RenderTexture.ReleaseTemporary(rt);
            foreach (var o in made)
            {
                UnityEngine.Object.Destroy(o);
            }
        }
    }

    // A command buffer plus one camera render draws each of the materials once on a small quad.
    private static int Draw(HashSet<Material> materials)
    {
        if (materials.Count == 0)
        {
            return 0;
        }

        // The target is small because only the shader work matters, not the image.
        var rt = RenderTexture.GetTemporary(32, 32, 16);
        var scratch = new GameObject("GalroBex warm up");
        scratch.hideFlags = HideFlags.HideAndDontSave;
        scratch.transform.position = new Vector3(0f, -10000f, 0f);
        var cam = scratch.AddComponent<Camera>();
        cam.enabled = false;
        cam.targetTexture = rt;
        cam.clearFlags = CameraClearFlags.SolidColor;
        // Forward is forced so the AfterForwardAlpha buffer in RenderOnce actually runs.
        cam.renderingPath = RenderingPath.Forward;
        cam.allowHDR = false;
        cam.allowMSAA = false;
        cam.cullingMask = 0;
        cam.nearClipPlane = 0.01f;
        cam.farClipPlane = 10f;

        var mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
        // UVs, colors and normals, the attributes a particle or mesh shader commonly reads.
        mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
        mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };

        var cmd = new CommandBuffer { name = "GalroBex warm up" };
        // The quad is 1 unit in front of the camera, inside the clip range of 0.01 to 10.
        var m = Matrix4x4.TRS(scratch.transform.position + Vector3.forward, Quaternion.identity, Vector3.one);
        var drawn = 0;
        // Every pass, not pass 0 only.
        foreach (var mat in materials)
        {
            try
            {
                for (var p = 0; p < mat.passCount; p++)
                {
                    cmd.DrawMesh(mesh, m, mat, 0, p);
                }
                // A material is marked warmed once its draws are queued, before the render runs.
                Warmed.Add(mat.GetInstanceID());
                drawn++;
            }
            catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, nameof(Draw), 3679); }
        }

        // The quad mesh is destroyed along with the camera object.
        RenderOnce(cam, cmd, rt, mesh, scratch);
        return drawn;
    }
}
