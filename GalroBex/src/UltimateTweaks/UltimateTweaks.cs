/*
 * Holds two helpers: a fill light for dark maps and a sweep over input handlers.
 * Fullbright.Refresh decides whether the fill light should be on. It rebuilds through Undo only
 * when the mode, the brightness or the light itself has changed; otherwise it only runs SunCheck
 * and QueueNewScenes. QueueNewScenes gathers renderers of newly loaded scenes into a shared
 * pending list, which Tick works through a slice at a time, zeroing each material's gloss once and
 * recording the old values in dulled so Undo or a map change can put them back. InputCallbacks
 * reads InputAction's private handler lists by reflection to count, and optionally drop, handlers
 * whose Unity target is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using GalroBex;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UltimateTweaks
{
    // A weak sun-type fill light for dark maps, with the gloss taken off the
    // level's materials so the extra light does not make them shine. Where the
    // map brings a sun of its own the fill light is switched off again.
    internal static class Fullbright
    {
        /// <summary>
        /// Intensity of the fill light; Refresh compares it with appliedB to tell whether the light
        /// must be rebuilt.
        /// </summary>
        private const float FillBrightness = 0.1f;
        public const string FillName = "UT_FullbrightFillLight";
        /// <summary>
        /// Shader keyword turned on in Tick for materials with a _SpecularHighlights property, and
        /// turned off again when they are restored.
        /// </summary>
        private const string SpecOff = "_SPECULARHIGHLIGHTS_OFF";

        /// <summary>
        /// The fill light object; null while no light has been made and after Undo.
        /// </summary>
        private static GameObject fill;
        /// <summary>
        /// Index of the next renderer in pending that Tick will process.
        /// </summary>
        private static int pendingAt;
        /// <summary>
        /// Name of the map scene whose materials are currently dulled; Undo does not reset it.
        /// </summary>
        private static string dullMap;
        /// <summary>
        /// Map name last reported by SunCheck, so its note is logged once per map.
        /// </summary>
        private static string sunSaid;

        private static string applied = "Off";
        private static string appliedShine = "";
        /// <summary>
        /// -1 never equals the brightness, so the first Refresh always takes the rebuild path.
        /// </summary>
        private static float appliedB = -1f;
        private static int sceneHandle = -1;

        private static readonly int SpecFlag = Shader.PropertyToID("_SpecularHighlights");
        /// <summary>
        /// One record per changed value; a material that got the keyword has two records, one for
        /// the keyword and one for the float.
        /// </summary>
        private static readonly List<Dulled> dulled = new List<Dulled>();
        private static readonly Dictionary<Shader, List<Prop>> glossProps = new Dictionary<Shader, List<Prop>>();
        private static readonly HashSet<int> dullScenes = new HashSet<int>();
        /// <summary>
        /// Instance ids of materials already handled; without this set, a shared material met again
        /// would have its zeroed value recorded as the original.
        /// </summary>
        private static readonly HashSet<int> dullSeen = new HashSet<int>();
        /// <summary>
        /// Renderers waiting for Tick, filled by QueueNewScenes and emptied when all are processed
        /// or by Undo.
        /// </summary>
        private static readonly List<MeshRenderer> pending = new List<MeshRenderer>();
        /// <summary>
        /// Shader name mapped to the changed property names, kept only for the summary note.
        /// </summary>
        private static readonly Dictionary<string, string> touched = new Dictionary<string, string>();
        /// <summary>
        /// Reused buffers, so scans do not allocate new lists.
        /// </summary>
        private static readonly List<Material> matBuf = new List<Material>();
        private static readonly HashSet<int> liveScenes = new HashSet<int>();
        /// <summary>
        /// Scene handles SunCheck has already looked at; a handle not in here means a new map to
        /// check.
        /// </summary>
        private static readonly HashSet<int> sunScenes = new HashSet<int>();
        private static readonly List<Light> lightBuf = new List<Light>();
        private static readonly List<DetachableObject> chunkBuf = new List<DetachableObject>();

        /// <summary>
        /// When Keyword is true, only the keyword is undone; otherwise IsColor picks whether C or F
        /// is written back to Id.
        /// </summary>
        private struct Dulled
        {
            public Material M;
            public bool Keyword;
            public bool IsColor;
            public int Id;
            public float F;
            public Color C;
        }

        private struct Prop
        {
            public int Id;
            public string Name;
            public bool IsColor;
        }

        public static void Refresh()
        {
            // The fill light is wanted only when TweaksPlugin.Plain is set and no menu is open;
            // every other case is "Off".
            string mode = TweaksPlugin.Plain ? "FillLight" : "Off";
            if (TweaksPlugin.InMenu)
            {
                mode = "Off";
            }
            float brightness = FillBrightness;
            int handle = SceneManager.GetActiveScene().handle;
            bool sceneChanged = handle != sceneHandle;
            string shine = mode == "FillLight" ? "Matte" : "";
            // While the light is on, a scene change alone does not rebuild, since new scenes are
            // handled by SunCheck and QueueNewScenes; in Off mode a scene change still runs the
            // rebuild path once.
            if (mode == "FillLight")
            {
                sceneChanged = false;
            }
            // Fast path with nothing to rebuild; StillOurs sends a destroyed light back through
            // the rebuild.
            if (mode == applied && shine == appliedShine && Mathf.Approximately(appliedB, brightness) && !sceneChanged && StillOurs())
            {
                if (mode == "FillLight")
                {
                    SunCheck();
                    if (shine != "Keep")
                    {
                        QueueNewScenes();
                    }
                }
                return;
            }
            try
            {
                // Undo comes first, so the new state starts from the original materials with no
                // light left over.
                Undo();
                // State is stored before Fill; if Fill throws, fill stays null and StillOurs sends
                // the next Refresh through here again.
                sceneHandle = handle;
                applied = mode;
                appliedB = brightness;
                appliedShine = shine;
                // Cleared so SunCheck logs its note again for the current map.
                sunSaid = null;
                if (mode == "FillLight")
                {
                    Fill(brightness);
                    // Emptied so SunCheck treats every loaded map as new and decides for the fresh
                    // light.
                    sunScenes.Clear();
                    SunCheck();
                    if (shine != "Keep")
                    {
                        QueueNewScenes();
                    }
                }
            }
            catch (Exception ex)
            {
                TweaksPlugin.L.LogWarning("Fullbright could not be applied: " + ex.Message);
            }
        }

        private static bool StillOurs()
        {
            // False only when fill-light mode is applied but the light object is gone.
            return applied != "FillLight" || fill != null;
        }

        private static void Undo()
        {
            // Destroy takes effect later in the frame, so the field is cleared at once for
            // StillOurs and SunCheck.
            if (fill != null)
            {
                UnityEngine.Object.Destroy(fill);
                fill = null;
            }
            // Records whose material was destroyed fail Unity's null check and are skipped.
            foreach (Dulled d in dulled)
            {
                if (d.M)
                {
                    if (d.Keyword)
                    {
                        d.M.DisableKeyword(SpecOff);
                    }
                    else if (d.IsColor)
                    {
                        d.M.SetColor(d.Id, d.C);
                    }
                    else
                    {
                        d.M.SetFloat(d.Id, d.F);
                    }
                }
            }
            // Tracking is emptied so the next QueueNewScenes queues every loaded scene again;
            // dullMap stays, so queuing the same map again does not trigger the map-change
            // restore.
            dulled.Clear();
            dullScenes.Clear();
            dullSeen.Clear();
            pending.Clear();
            pendingAt = 0;
            touched.Clear();
        }

        private static bool Has(string name, params string[] words)
        {
            foreach (string word in words)
            {
                // Ordinal, case-sensitive match; callers pass lowercased names.
                if (name.Contains(word))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses, once per shader, the properties to zero. These are number properties naming
        /// smoothness or gloss, unless the name also holds min, max, remap, channel or use; number
        /// properties with spec and a strength word; and colour properties with spec. Example:
        /// _Glossiness is chosen, _SmoothnessRemapMin is not, and _SpecColor is chosen as a colour.
        /// Empty lists are cached too.
        /// </summary>
        private static List<Prop> GlossProps(Shader shader)
        {
            List<Prop> props;
            if (glossProps.TryGetValue(shader, out props))
            {
                return props;
            }
            props = new List<Prop>();
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i);
                string lower = name.ToLowerInvariant();
                ShaderPropertyType type = shader.GetPropertyType(i);
                bool number = type == ShaderPropertyType.Float || type == ShaderPropertyType.Range;
                if (number && Has(lower, "smooth", "gloss") && !Has(lower, "min", "max", "remap", "channel", "use"))
                {
                    props.Add(new Prop { Id = Shader.PropertyToID(name), Name = name });
                }
                else if (number && lower.Contains("spec") && Has(lower, "intensity", "strength", "amount", "scale", "mult"))
                {
                    props.Add(new Prop { Id = Shader.PropertyToID(name), Name = name });
                }
                else if (type == ShaderPropertyType.Color && lower.Contains("spec"))
                {
                    props.Add(new Prop { Id = Shader.PropertyToID(name), Name = name, IsColor = true });
                }
            }
            glossProps[shader] = props;
            return props;
        }

        private static void QueueNewScenes()
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                // Each loaded scene is queued once, because Add fails for handles already in
                // dullScenes; the main menu is skipped.
                if (!scene.isLoaded || scene.name == "MainMenu" || !dullScenes.Add(scene.handle))
                {
                    continue;
                }
                string name = scene.name;
                // Helper scenes are queued but never count as a new map.
                if (name != "EmptyScene" && name != "VictoryScene" && name != "MovedObjectsHolder" && name != "DontDestroyOnLoad" && name != dullMap)
                {
                    // A different map replaces an earlier one: every recorded value is put back,
                    // the light and the pending list are kept, and only handles of scenes still
                    // loaded stay in dullScenes, so those are not queued again. Example: after map
                    // X, loading Y restores X's materials and sets dullMap to Y.
                    if (dullMap != null)
                    {
                        foreach (Dulled d in dulled)
                        {
                            if (d.M)
                            {
                                if (d.Keyword)
                                {
                                    d.M.DisableKeyword(SpecOff);
                                }
                                else if (d.IsColor)
                                {
                                    d.M.SetColor(d.Id, d.C);
                                }
                                else
                                {
                                    d.M.SetFloat(d.Id, d.F);
                                }
                            }
                        }
                        dulled.Clear();
                        dullSeen.Clear();
                        touched.Clear();
                        liveScenes.Clear();
                        for (int j = 0; j < SceneManager.sceneCount; j++)
                        {
                            liveScenes.Add(SceneManager.GetSceneAt(j).handle);
                        }
                        dullScenes.RemoveWhere(h => !liveScenes.Contains(h));
                    }
                    dullMap = name;
                }
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    // Layer 5 is Unity's UI layer; inactive children are included so hidden
                    // objects are dulled too.
                    if (root.layer != 5)
                    {
                        pending.AddRange(root.GetComponentsInChildren<MeshRenderer>(true));
                    }
                }
            }
        }

        public static void Tick()
        {
            // With nothing pending this returns at once, so calling it every frame costs little.
            if (pendingAt >= pending.Count)
            {
                return;
            }
            // At most 24 renderers per call spreads the work over frames. Example: 100 pending
            // with pendingAt 96 gives end 100, so four renderers are handled and then the summary
            // below runs.
            int end = Math.Min(pending.Count, pendingAt + 24);
            while (pendingAt < end)
            {
                MeshRenderer renderer = pending[pendingAt];
                // Renderers destroyed since queuing fail the null check and are skipped.
                if (renderer != null && renderer.gameObject.layer != 5)
                {
                    renderer.GetSharedMaterials(matBuf);
                    foreach (Material material in matBuf)
                    {
                        // dullSeen.Add fails for materials handled before, so each shared material
                        // is changed and recorded once.
                        if (material == null || material.shader == null || !dullSeen.Add(material.GetInstanceID()))
                        {
                            continue;
                        }
                        string what = "";
                        if (material.HasProperty(SpecFlag))
                        {
                            // The keyword is recorded only when this code enabled it, so a restore
                            // never disables one the material already had; the float is always
                            // recorded and zeroed.
                            if (!material.IsKeywordEnabled(SpecOff))
                            {
                                material.EnableKeyword(SpecOff);
                                dulled.Add(new Dulled { M = material, Keyword = true });
                            }
                            dulled.Add(new Dulled { M = material, Id = SpecFlag, F = material.GetFloat(SpecFlag) });
                            material.SetFloat(SpecFlag, 0f);
                            what = "highlight switch";
                        }
                        foreach (Prop prop in GlossProps(material.shader))
                        {
                            if (prop.IsColor)
                            {
                                Color color = material.GetColor(prop.Id);
                                dulled.Add(new Dulled { M = material, Id = prop.Id, IsColor = true, C = color });
                                // The specular colour goes to black and its alpha is kept.
                                material.SetColor(prop.Id, new Color(0f, 0f, 0f, color.a));
                            }
                            else
                            {
                                float value = material.GetFloat(prop.Id);
                                dulled.Add(new Dulled { M = material, Id = prop.Id, F = value });
                                material.SetFloat(prop.Id, 0f);
                            }
                            // Builds the note text, for example "highlight switch, _Glossiness".
                            what = what + (what.Length > 0 ? ", " : "") + prop.Name;
                        }
                        // Only the first material's description per shader is kept for the note.
                        if (what.Length > 0 && !touched.ContainsKey(material.shader.name))
                        {
                            touched[material.shader.name] = what;
                        }
                    }
                }
                pendingAt++;
            }
            if (pendingAt >= pending.Count)
            {
                // When the batch is finished, the note lists what changed and the queue resets for
                // the next batch.
                int looked = pending.Count;
                pending.Clear();
                pendingAt = 0;
                // Past 4000 records, those of destroyed materials are dropped so the list does not
                // keep growing across maps.
                if (dulled.Count > 4000)
                {
                    dulled.RemoveAll(d => !d.M);
                }
                StringBuilder note = new StringBuilder("Fullbright fill light, shine Matte: " + looked.ToString() + " meshes looked at, gloss taken out on");
                foreach (KeyValuePair<string, string> pair in touched)
                {
                    note.Append(" [" + pair.Key + ": " + pair.Value + "]");
                }
                GalroBexPlugin.Note(note.ToString());
                touched.Clear();
            }
        }

        private static void SunCheck()
        {
            if (fill == null)
            {
                return;
            }
            // The full scan runs only when a map scene it has not seen is loaded; mapName ends as
            // the last such scene in scene order.
            bool newScene = false;
            bool ownSun = false;
            string mapName = null;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                string name = scene.name;
                if (scene.isLoaded && name != "MainMenu" && name != "EmptyScene" && name != "VictoryScene" && name != "MovedObjectsHolder" && name != "DontDestroyOnLoad")
                {
                    if (sunScenes.Add(scene.handle))
                    {
                        newScene = true;
                    }
                    mapName = name;
                }
            }
            if (!newScene)
            {
                return;
            }
            // Bounds the set; once it is cleared, the next call sees every loaded map as new and
            // scans again.
            if (sunScenes.Count > 64)
            {
                sunScenes.Clear();
            }
            int chunks = 0;
            string sunInfo = "none";
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                string name = scene.name;
                if (!scene.isLoaded || name == "MainMenu" || name == "EmptyScene" || name == "VictoryScene" || name == "MovedObjectsHolder" || name == "DontDestroyOnLoad")
                {
                    continue;
                }
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    // Only active objects are searched.
                    root.GetComponentsInChildren<Light>(false, lightBuf);
                    foreach (Light light in lightBuf)
                    {
                        // A map's own sun is an enabled directional light that lights layer 0, has
                        // some intensity and is realtime or mixed rather than fully baked. The
                        // break only ends this root's list, so a sun under a later root can
                        // overwrite sunInfo.
                        if (light.enabled && light.type == LightType.Directional && (light.cullingMask & 1) != 0 && light.intensity > 0f)
                        {
                            if (!light.bakingOutput.isBaked || light.bakingOutput.lightmapBakeType != LightmapBakeType.Baked)
                            {
                                ownSun = true;
                                sunInfo = (light.bakingOutput.isBaked ? "mixed" : "realtime") + " " + light.intensity.ToString("0.##", CultureInfo.InvariantCulture);
                                break;
                            }
                        }
                    }
                    lightBuf.Clear();
                    root.GetComponentsInChildren<DetachableObject>(false, chunkBuf);
                    // Counts pieces that can be shot off across all map roots.
                    chunks += chunkBuf.Count;
                    chunkBuf.Clear();
                }
            }
            int lightmaps = LightmapSettings.lightmaps.Length;
            // Example: own sun, 3 lightmaps and 12 chunks keeps the light; own sun with 3
            // lightmaps and 60 chunks drops it, as does own sun with no lightmaps; a map with no
            // own sun always keeps it.
            bool dropFill = ownSun && (lightmaps == 0 || chunks >= 50);
            Light fillLight = fill.GetComponent<Light>();
            // Enabled is written only when it has to change.
            if (fillLight != null && fillLight.enabled == dropFill)
            {
                fillLight.enabled = !dropFill;
            }
            if (mapName != null && mapName != sunSaid)
            {
                sunSaid = mapName;
                GalroBexPlugin.Note("Fullbright fill light: " + (dropFill ? "off" : "on") + " on " + mapName + " (sun of its own: " + sunInfo + ", lightmaps: " + lightmaps.ToString() + ", chunks that can be shot off: " + chunks.ToString() + (dropFill ? "; a second sun-type light would draw every object twice" : ownSun ? "; kept for the dark parts, every object is drawn twice" : "") + ")");
            }
        }

        private static void Fill(float brightness)
        {
            GameObject go = new GameObject(FillName);
            // DontSave keeps the object out of saved scenes, and DontDestroyOnLoad keeps it across
            // map changes.
            go.hideFlags = HideFlags.DontSave;
            fill = go;
            UnityEngine.Object.DontDestroyOnLoad(fill);
            fill.transform.rotation = Quaternion.Euler(55f, -35f, 0f);
            Light light = fill.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = Color.white;
            light.intensity = brightness;
            light.shadows = LightShadows.None;
            // Fixed angle, no shadows, per-pixel rendering, and every layer lit.
            light.renderMode = LightRenderMode.ForcePixel;
            light.cullingMask = -1;
        }
    }

    // Input handlers whose target object has been destroyed are counted, and
    // taken off their action when asked to.
    internal static class InputCallbacks
    {
        /// <summary>
        /// InputAction's handler lists in the order started, performed, canceled; Scan uses that
        /// index to choose the event to remove from.
        /// </summary>
        private static FieldInfo[] lists;
        private static PropertyInfo length;
        private static PropertyInfo item;
        /// <summary>
        /// Set before the lookup so the lookup runs once; a failed lookup stays failed.
        /// </summary>
        private static bool looked;
        private static bool ok;

        private static readonly List<KeyValuePair<int, Delegate>> dead = new List<KeyValuePair<int, Delegate>>();

        private static bool Ready()
        {
            if (looked)
            {
                return ok;
            }
            looked = true;
            try
            {
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var type = typeof(InputAction);
                lists = new[]
                {
                    type.GetField("m_OnStarted", flags),
                    type.GetField("m_OnPerformed", flags),
                    type.GetField("m_OnCanceled", flags)
                };
                if (lists[0] == null || lists[1] == null || lists[2] == null)
                {
                    return false;
                }
                // The length and indexer are taken from m_OnStarted's field type and used for all
                // three lists.
                length = lists[0].FieldType.GetProperty("length", flags);
                item = lists[0].FieldType.GetProperty("Item", flags);
                ok = length != null && item != null;
            }
            catch
            {
                ok = false;
            }
            return ok;
        }

        public static void Scan(bool remove, out int total, out int gone)
        {
            total = 0;
            gone = 0;
            // With no input actions or failed reflection, both counts stay 0.
            var actions = InputManager.inputActions;
            if (actions == null || !Ready())
            {
                return;
            }
            var index = new object[1];
            foreach (var action in actions.asset)
            {
                // Dead handlers are gathered per action and removed after reading, so removal does
                // not shift the indexed lists still being read.
                dead.Clear();
                for (var list = 0; list < 3; list++)
                {
                    var l = lists[list].GetValue(action);
                    var count = (int)length.GetValue(l, null);
                    for (var i = 0; i < count; i++)
                    {
                        index[0] = i;
                        var d = item.GetValue(l, index) as Delegate;
                        if (d == null)
                        {
                            continue;
                        }
                        total++;
                        var target = d.Target as UnityEngine.Object;
                        // Static handlers and targets that are not Unity objects give null and are
                        // left alone; a destroyed Unity object is false under Unity's overloaded
                        // check and counts as gone.
                        if (target is null || target)
                        {
                            continue;
                        }
                        gone++;
                        // With remove false, Scan only counts.
                        if (remove)
                            dead.Add(new KeyValuePair<int, Delegate>(list, d));
                    }
                }
                foreach (var entry in dead)
                {
                    // Only handlers of the event's own delegate type can be removed through the
                    // event; others stay counted but attached.
                    if (!(entry.Value is Action<InputAction.CallbackContext> handler))
                    {
                        continue;
                    }

                    if (entry.Key == 0) action.started -= handler;
                    else if (entry.Key == 1) action.performed -= handler;
                    else action.canceled -= handler;
                }
            }
            // Cleared so no removed handler is still held after Scan.
            dead.Clear();
        }
    }
}
