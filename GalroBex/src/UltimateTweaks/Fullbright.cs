/*
 * Keeps a soft fill light and matte materials in step with a plugin setting. Refresh compares the
 * wanted mode with what was last applied, and on a change it tears everything down with Undo and
 * rebuilds with Fill, SunCheck and QueueNewScenes. QueueNewScenes only gathers renderers into the
 * shared pending list. Tick, called once a frame, works through that list in slices and saves
 * every value into dulled before zeroing it. Undo, and a change of level, read dulled back to
 * restore the materials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FishNet;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using BepInEx;
using BepInEx.Configuration;

namespace UltimateTweaks
{
    /* FullbrightMode: Off plugs nothing in.

       FillLight adds a pale, shadow-free directional light turned to 55/-35 and takes
       the gloss out of the materials of every loaded scene (the Standard family's
       highlight switch first, then every glossiness, smoothness or specular property
       the shader has). Everything is put back when it is switched off, and the old
       map's materials are restored when the next map loads.

       The fill light is switched off on a level whose own sun is real-time or mixed
       and which has no lightmaps or at least 50 pieces that can be shot off. */
    internal static class Fullbright
    {
        /// <summary>
        /// The mode last put in place, "Off" or "FillLight". Refresh compares the wanted mode
        /// against it.
        /// </summary>
        private static string applied = "Off";
        private static string appliedShine = "";
        /// <summary>
        /// Starts at -1 so the first Refresh never looks settled. Even in Off mode, -1 is not
        /// approximately 0.1, so Undo runs once and the fields get real values.
        /// </summary>
        private static float appliedB = -1f;
        /// <summary>
        /// The active scene's handle at the last rebuild. It only matters in Off mode, because
        /// Refresh ignores scene changes while the fill light is on.
        /// </summary>
        private static int sceneHandle = -1;

        private const float FillBrightness = 0.1f;
        public const string FillName = "UT_FullbrightFillLight";
        private static readonly int SpecFlag = Shader.PropertyToID("_SpecularHighlights");

        /// <summary>
        /// One saved value to put back on a material. A Keyword entry means the specular-off
        /// keyword was switched on here and must be switched off again. Otherwise Id names a
        /// property whose old colour C or float F is restored.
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

        /// <summary>
        /// A gloss property found on a shader. Name is used only in the summary written at the end
        /// of a pass.
        /// </summary>
        private struct Prop
        {
            public int Id;
            public string Name;
            public bool IsColor;
        }

        private static GameObject fill;
        private const string SpecOff = "_SPECULARHIGHLIGHTS_OFF";
        /// <summary>
        /// Entries leave this list only after their values are put back, or in Tick once their
        /// material is destroyed. Clearing it without restoring would leave materials matte for
        /// good.
        /// </summary>
        private static readonly List<Dulled> dulled = new List<Dulled>();
        /// <summary>
        /// Caches the GlossProps result per shader and is never cleared, so each shader's property
        /// list is read once.
        /// </summary>
        private static readonly Dictionary<Shader, List<Prop>> glossProps = new Dictionary<Shader, List<Prop>>();
        private static readonly HashSet<int> dullScenes = new HashSet<int>();
        /// <summary>
        /// Holds the instance ids of materials already handled, so a material shared by many
        /// renderers is saved and zeroed once. Saving it a second time would record the zero as its
        /// old value.
        /// </summary>
        private static readonly HashSet<int> dullSeen = new HashSet<int>();
        /// <summary>
        /// Renderers waiting for Tick. pendingAt is the index of the next one to handle.
        /// </summary>
        private static readonly List<MeshRenderer> pending = new List<MeshRenderer>();
        private static int pendingAt;
        private static readonly Dictionary<string, string> touched = new Dictionary<string, string>();
        /// <summary>
        /// Name of the level whose materials are dulled now. A different level name in
        /// QueueNewScenes restores the old values first.
        /// </summary>
        private static string dullMap;
        private static readonly List<Material> matBuf = new List<Material>();
        private static readonly HashSet<int> liveScenes = new HashSet<int>();
        private static readonly HashSet<int> sunScenes = new HashSet<int>();
        /// <summary>
        /// The last level name SunCheck reported. Each level is logged once, until Refresh resets
        /// this.
        /// </summary>
        private static string sunSaid;
        private static readonly List<Light> lightBuf = new List<Light>();
        private static readonly List<DetachableObject> chunkBuf = new List<DetachableObject>();

        public static void Refresh()
        {
            // Plain asks for the fill light, but InMenu overrides it to Off.
            string want = TweaksPlugin.Plain ? "FillLight" : "Off";
            if (TweaksPlugin.InMenu) want = "Off";
            float b = FillBrightness;
            int h = SceneManager.GetActiveScene().handle;
            bool changedScene = h != sceneHandle;
            string s = want == "FillLight" ? "Matte" : "";
            // While the light is on, a new scene is handled by QueueNewScenes and SunCheck, not by
            // a full rebuild. So a level change does not destroy and recreate the light.
            if (want == "FillLight") changedScene = false;
            /* "StillOurs" catches the fill light object having been destroyed */
            if (want == applied && s == appliedShine && Mathf.Approximately(appliedB, b)
                && !changedScene && StillOurs())
            {
                // In the settled state these checks still run on every call, since scenes can
                // finish loading later. Both return quickly when no new scene handle turns up.
                if (want == "FillLight") { SunCheck(); QueueNewScenes(); }
                return;
            }
            try
            {
                // Undo runs before the fields change, so the old light and old material values are
                // gone before anything new is made.
                Undo();
                sceneHandle = h;
                applied = want;
                appliedB = b;
                appliedShine = s;
                // Clearing sunSaid here, and sunScenes after Fill, makes SunCheck treat every
                // loaded level as new and decide for the fresh light.
                sunSaid = null;
                if (want == "FillLight") { Fill(b); sunScenes.Clear(); SunCheck(); QueueNewScenes(); }
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed. The fields above already hold the new mode,
                // so the next Refresh compares against it.
                TweaksPlugin.L.LogWarning("Fullbright could not be applied: " + e.Message);
            }
        }

        /* the fill light object is still there while it should be */
        private static bool StillOurs()
        {
            // Only FillLight mode owns an object. Once Unity has destroyed it, fill compares equal
            // to null and Refresh rebuilds.
            if (applied == "FillLight" && fill == null) return false;
            return true;
        }

        /* destroys the fill light and puts every dulled value back */
        private static void Undo()
        {
            // Destroy takes effect at the end of the frame, but fill is cleared at once so later
            // checks see no light.
            if (fill != null) { UnityEngine.Object.Destroy(fill); fill = null; }
            foreach (Dulled d in dulled)
            {
                // A material unloaded with its scene is skipped, since there is nothing left to
                // restore on it.
                if (!d.M) continue;
                if (d.Keyword) d.M.DisableKeyword(SpecOff);
                else if (d.IsColor) d.M.SetColor(d.Id, d.C);
                else d.M.SetFloat(d.Id, d.F);
            }
            dulled.Clear();
            dullScenes.Clear();
            dullSeen.Clear();
            pending.Clear();
            pendingAt = 0;
            touched.Clear();
        }

        /// <summary>
        /// True when n contains any of the words as a substring. The test is case-sensitive, which
        /// is why callers pass a lowercased name.
        /// </summary>
        private static bool Has(string n, params string[] words)
        {
            foreach (string w in words)
                if (n.Contains(w)) return true;
            return false;
        }

        /* every property in the shader that takes gloss out or tells it to: glossiness,
           smoothness, specular level (per channel or single), or a specular colour.
           Found by reading the shader rather than by what the thing is called */
        private static List<Prop> GlossProps(Shader sh)
        {
            List<Prop> l;
            if (glossProps.TryGetValue(sh, out l)) return l;
            l = new List<Prop>();
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                string n = sh.GetPropertyName(i);
                string low = n.ToLowerInvariant();
                ShaderPropertyType t = sh.GetPropertyType(i);
                bool num = t == ShaderPropertyType.Float || t == ShaderPropertyType.Range;
                // Example: "_Glossiness" and "_GlossMapScale" pass this test, while
                // "_SmoothnessTextureChannel" is dropped by "channel".
                if (num && Has(low, "smooth", "gloss") && !Has(low, "min", "max", "remap", "channel", "use"))
                    l.Add(new Prop { Id = Shader.PropertyToID(n), Name = n });
                else if (num && low.Contains("spec") && Has(low, "intensity", "strength", "amount", "scale", "mult"))
                    l.Add(new Prop { Id = Shader.PropertyToID(n), Name = n });
                else if (t == ShaderPropertyType.Color && low.Contains("spec"))
                    l.Add(new Prop { Id = Shader.PropertyToID(n), Name = n, IsColor = true });
            }
            glossProps[sh] = l;
            return l;
        }

        /* Scenes load after the setting is flipped, so each loaded scene not seen
           yet has its renderers queued for Tick. */
        private static void QueueNewScenes()
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene sc = SceneManager.GetSceneAt(i);
                // dullScenes.Add returns false for a handle already queued, so each scene is
                // walked once.
                if (!sc.isLoaded || sc.name == "MainMenu" || !dullScenes.Add(sc.handle)) continue;
                string mapName = sc.name;
                // The listed helper scenes and the current map never count as a level change. Any
                // other name means a new level has arrived.
                if (mapName != "EmptyScene" && mapName != "VictoryScene"
                    && mapName != "MovedObjectsHolder" && mapName != "DontDestroyOnLoad"
                    && mapName != dullMap)
                {
                    // On the first level there is nothing to restore yet, so only dullMap is set.
                    if (dullMap != null)
                    {
                        /* the last map is gone: its materials get their saved values
                           back and the scenes no longer loaded are forgotten */
                        foreach (Dulled d in dulled)
                        {
                            if (!d.M) continue;
                            if (d.Keyword) d.M.DisableKeyword(SpecOff);
                            else if (d.IsColor) d.M.SetColor(d.Id, d.C);
                            else d.M.SetFloat(d.Id, d.F);
                        }
                        dulled.Clear();
                        dullSeen.Clear();
                        touched.Clear();
                        liveScenes.Clear();
                        // The handles still loaded are gathered so that dullScenes keeps only
                        // those. The new scene's handle was just added and stays.
                        for (int j = 0; j < SceneManager.sceneCount; j++) liveScenes.Add(SceneManager.GetSceneAt(j).handle);
                        dullScenes.RemoveWhere(h => !liveScenes.Contains(h));
                    }
                    dullMap = mapName;
                }
                GameObject[] roots = sc.GetRootGameObjects();
                foreach (GameObject r in roots)
                {
                    if (r.layer == 5) continue; /* UI layer */
                    // Passing true includes inactive children, so renderers switched on later are
                    // dulled too.
                    pending.AddRange(r.GetComponentsInChildren<MeshRenderer>(true));
                }
            }
        }

        /* once a frame while work remains, 24 renderers at a time */
        public static void Tick()
        {
            // Returns at once when the pass has finished, which keeps the per-frame call cheap.
            if (pendingAt >= pending.Count) return;
            // Example: with 60 renderers queued, three calls handle 0-23, 24-47 and 48-59, and the
            // third one ends the pass.
            int stopAt = Math.Min(pending.Count, pendingAt + 24);
            while (pendingAt < stopAt)
            {
                MeshRenderer r = pending[pendingAt];
                // A renderer destroyed since it was queued compares equal to null and is passed
                // over, as is one moved onto layer 5.
                if (r != null && r.gameObject.layer != 5)
                {
                    // GetSharedMaterials fills matBuf in place, so the changes below land on the
                    // shared materials and reach every renderer that uses them.
                    r.GetSharedMaterials(matBuf);
                    foreach (Material m in matBuf)
                    {
                        if (!m || !m.shader || !dullSeen.Add(m.GetInstanceID())) continue;
                        string took = "";
                        // A material with the highlight switch gets two records. The keyword is
                        // recorded only when it was off, and the float's old value is recorded
                        // before it is set to 0.
                        if (m.HasProperty(SpecFlag))
                        {
                            if (!m.IsKeywordEnabled(SpecOff))
                            {
                                m.EnableKeyword(SpecOff);
                                dulled.Add(new Dulled { M = m, Keyword = true });
                            }
                            dulled.Add(new Dulled { M = m, Id = SpecFlag, F = m.GetFloat(SpecFlag) });
                            m.SetFloat(SpecFlag, 0f);
                            took = "highlight switch";
                        }
                        foreach (Prop pr in GlossProps(m.shader))
                        {
                            if (pr.IsColor)
                            {
                                Color c = m.GetColor(pr.Id);
                                dulled.Add(new Dulled { M = m, Id = pr.Id, IsColor = true, C = c });
                                // Red, green and blue go to zero while alpha is kept, after the
                                // old colour has been saved.
                                m.SetColor(pr.Id, new Color(0f, 0f, 0f, c.a));
                                took += (took.Length > 0 ? ", " : "") + pr.Name;
                            }
                            else
                            {
                                dulled.Add(new Dulled { M = m, Id = pr.Id, F = m.GetFloat(pr.Id) });
                                m.SetFloat(pr.Id, 0f);
                                took += (took.Length > 0 ? ", " : "") + pr.Name;
                            }
                        }
                        // Only the first material of each shader supplies the log text. Later
                        // materials with the same shader add nothing.
                        if (took.Length > 0 && !touched.ContainsKey(m.shader.name)) touched[m.shader.name] = took;
                    }
                }
                pendingAt++;
            }
            if (pendingAt < pending.Count) return;
            int looked = pending.Count;
            pending.Clear();
            pendingAt = 0;
            // Past 4000 records, entries whose material has been destroyed are dropped, since
            // nothing is left to restore on them.
            if (dulled.Count > 4000) dulled.RemoveAll(d => d.M == null);
            var sb = new StringBuilder("Fullbright fill light, shine Matte: " + looked + " meshes looked at, gloss taken out on");
            foreach (var kv in touched) sb.Append(" [" + kv.Key + ": " + kv.Value + "]");
            GalroBex.GalroBexPlugin.Note(sb.ToString());
            // Emptied so the next pass reports only its own shaders.
            touched.Clear();
        }

        /* runs only when a level scene not seen yet has loaded: the fill light is
           switched off where the level has a real-time or mixed sun of its own and
           either no lightmaps or at least 50 pieces that can be shot off */
        private static void SunCheck()
        {
            if (fill == null) return;
            bool fresh = false, realtime = false;
            string loaded = null;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene sc = SceneManager.GetSceneAt(i);
                string nm = sc.name;
                if (!sc.isLoaded || nm == "MainMenu" || nm == "EmptyScene" || nm == "VictoryScene"
                    || nm == "MovedObjectsHolder" || nm == "DontDestroyOnLoad") continue;
                // Any level scene handle not seen before makes this a fresh check. loaded ends as
                // the last level scene in SceneManager's order.
                if (sunScenes.Add(sc.handle)) fresh = true;
                loaded = nm;
            }
            if (!fresh) return;
            // The set is bounded by clearing it past 64 handles. Since the current handles go with
            // it, the next call finds them fresh again, but sunSaid keeps the log quiet.
            if (sunScenes.Count > 64) sunScenes.Clear();
            int chunks = 0;
            string sunWhat = "none";
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene sc = SceneManager.GetSceneAt(i);
                string nm = sc.name;
                if (!sc.isLoaded || nm == "MainMenu" || nm == "EmptyScene" || nm == "VictoryScene"
                    || nm == "MovedObjectsHolder" || nm == "DontDestroyOnLoad") continue;
                GameObject[] roots = sc.GetRootGameObjects();
                foreach (GameObject r in roots)
                {
                    r.GetComponentsInChildren<Light>(false, lightBuf);
                    foreach (Light l in lightBuf)
                        if (l.enabled && l.type == LightType.Directional && (l.cullingMask & 1) != 0 && l.intensity > 0f
                            && !(l.bakingOutput.isBaked && l.bakingOutput.lightmapBakeType == LightmapBakeType.Baked))
                        {
                            realtime = true;
                            sunWhat = (l.bakingOutput.isBaked ? "mixed" : "realtime") + " " + l.intensity.ToString("0.##", CultureInfo.InvariantCulture);
                            // break leaves only the loop over this root's lights. Later roots are
                            // still scanned, and a later match overwrites sunWhat.
                            break;
                        }
                    lightBuf.Clear();
                    r.GetComponentsInChildren<DetachableObject>(false, chunkBuf);
                    chunks += chunkBuf.Count;
                    chunkBuf.Clear();
                }
            }
            int lightmaps = LightmapSettings.lightmaps.Length;
            // Example: a real-time sun with 3 lightmaps and 12 chunks keeps the light on. The same
            // sun with 0 lightmaps, or with 50 chunks, turns it off. Without a sun of its own, the
            // light stays on.
            bool off = realtime && (lightmaps == 0 || chunks >= 50);
            var keep = fill.GetComponent<Light>();
            // The light is only written when its state differs from the wanted one.
            if (keep != null && keep.enabled == off)
                keep.enabled = !off;
            if (loaded != null && loaded != sunSaid)
            {
                sunSaid = loaded;
                GalroBex.GalroBexPlugin.Note("Fullbright fill light: " + (off ? "off" : "on") + " on " + loaded
                    + " (sun of its own: " + sunWhat + ", lightmaps: " + lightmaps + ", chunks that can be shot off: " + chunks + (off ? "; a second sun-type light would draw every object twice" : realtime ? "; kept for the dark parts, every object is drawn twice" : "") + ")");
            }
        }

        private static void Fill(float b)
        {
            fill = new GameObject(FillName);
            // DontSave and DontDestroyOnLoad keep the object out of scene saving and alive across
            // loads, so it goes only when Undo destroys it.
            fill.hideFlags = HideFlags.DontSave;
            UnityEngine.Object.DontDestroyOnLoad(fill);
            fill.transform.rotation = Quaternion.Euler(55f, -35f, 0f);
            var l = fill.AddComponent<Light>();
            l.type = LightType.Directional;
            l.color = Color.white;
            l.intensity = b;
            l.shadows = LightShadows.None;
            // ForcePixel makes it a per-pixel light, and a culling mask of -1 lights every layer.
            l.renderMode = LightRenderMode.ForcePixel;
            l.cullingMask = -1;
        }
    }
}
