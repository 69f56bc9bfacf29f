/*
 * Adjusts Unity quality settings and can lower the resolution of scene textures. Apply reads the
 * game's own shadow, MSAA, reflection, texture-limit and anisotropic values once, then writes
 * either those values or reduced ones, following the plugin settings; a hook on the game's quality
 * dropdown makes it read them again. ApplyLower swaps material textures for copies with their top
 * mip levels removed. It uses cached copies at once and queues the rest for MakeQueued, a
 * coroutine that builds a few each frame. All of this shares static caches keyed by instance ID,
 * and a run counter that BeforeUnload, ApplyLower and Restore increment stops any older coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace GalroBex
{
    internal static class Quality
    {
        /// <summary>
        /// Whether the game's values below have been read; QualityPostfix clears it so that Apply
        /// reads them again after a level change.
        /// </summary>
        static bool _saved;
        static ShadowQuality _shadows;
        static bool _reflections;
        static int _textures;
        static int _msaa;
        static AnisotropicFiltering _aniso;
        /// <summary>
        /// Cap on the new copies MakeQueued builds per frame; queue entries that reuse a copy or
        /// are skipped don't count toward it.
        /// </summary>
        const int PerFrame = 8;
        /// <summary>
        /// Lowering level (0 to 3) last applied; a different level restores everything before
        /// lowering again.
        /// </summary>
        static int _level;
        /// <summary>
        /// Pass counter: a MakeQueued coroutine keeps going only while the value it started with is
        /// still current.
        /// </summary>
        static int _run;

        static readonly List<int> TexProps = new List<int>();
        /// <summary>
        /// Maps an original's ID to its lowered copy. A true null value marks a texture that can't
        /// be lowered; a destroyed copy equals null under Unity's check but not under
        /// ReferenceEquals, and it is built again.
        /// </summary>
        static readonly Dictionary<int, Texture2D> Copies = new Dictionary<int, Texture2D>();
        /// <summary>
        /// IDs of copies, so a material that already holds a copy is recognised and not lowered
        /// twice.
        /// </summary>
        static readonly HashSet<int> CopyIds = new HashSet<int>();
        /// <summary>
        /// Maps a copy's ID to the original it replaces; Release uses it to put originals back in
        /// any material.
        /// </summary>
        static readonly Dictionary<int, Texture2D> Originals = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Maps a copy's ID to its original's ID, so an original counts as in use while a material
        /// holds its copy.
        /// </summary>
        static readonly Dictionary<int, int> OwnIdOf = new Dictionary<int, int>();
        /// <summary>
        /// Each original's size, mip count and format when its cache entry was made; a later
        /// mismatch makes Kept discard the copy.
        /// </summary>
        static readonly Dictionary<int, Shape> ShapeOf = new Dictionary<int, Shape>();
        /// <summary>
        /// IDs of originals met in the current pass; cached copies of every other original are
        /// dropped.
        /// </summary>
        static readonly HashSet<int> Used = new HashSet<int>();
        static readonly HashSet<int> Fresh = new HashSet<int>();
        static readonly List<int> Drop = new List<int>();
        /// <summary>
        /// Material slots now holding a copy, with the original to put back.
        /// </summary>
        static readonly List<Swap> Swapped = new List<Swap>();
        /// <summary>
        /// Slots waiting for MakeQueued; every pass shares this list, so a new pass clears it and
        /// increments _run.
        /// </summary>
        static readonly List<Swap> Queue = new List<Swap>();
        /// <summary>
        /// Game texture limit when copies were last made. Copies cut under another limit have
        /// shifted mips, so a change restores them; it starts at -1, and with no copies yet that
        /// mismatch restores nothing.
        /// </summary>
        static int _limit = -1;
        static readonly string[] UiShaders = { "UI/", "TextMeshPro/", "Sprites/", "GUI/", "Hidden/" };

        struct Shape
        {
            public int W, H, Mips;
            public UnityEngine.Experimental.Rendering.GraphicsFormat Format;
        }

        struct Swap
        {
            public Material Mat;
            public int Prop;
            public Texture2D Own;
        }

        internal static void Install()
        {
            // Runs QualityPostfix after the game's quality dropdown handler.
            GameHook.Add(typeof(Settings), nameof(Settings.SetQualityLevelDropdown), null,
                typeof(Quality), null, nameof(QualityPostfix), () => true);
            GalroBexPlugin.LowerTextures.SettingChanged +=
                (_, __) => GalroBexPlugin.Safe(ApplyLower);
            GalroBexPlugin.Anisotropic.SettingChanged +=
                (_, __) => GalroBexPlugin.Safe(Apply);
            GalroBexPlugin.Safe(Apply);
        }

        internal static void BeforeUnload()
        {
            // Stops a running MakeQueued before the scene goes; Release resets material slots, but
            // the copies stay cached for reuse after the load.
            _run++;
            Queue.Clear();
            if (Swapped.Count > 0 || Originals.Count > 0)
                Release();
        }

        internal static void AfterLoad()
        {
            // Nothing to undo or do when nothing was swapped and lowering is off.
            if (Swapped.Count == 0 && GalroBexPlugin.LowerTextures.Value <= 0)
                return;
            Swapped.RemoveAll(sw => sw.Mat == null);
            GalroBexPlugin.Safe(ApplyLower);
        }

        static void QualityPostfix()
        {
            // The game has just set the values for its new level, so Apply must read them before
            // writing its own.
            _saved = false;
            GalroBexPlugin.Safe(Apply);
            GalroBexPlugin.Safe(Perf.QualityChanged);
        }

        // Writes the current settings. The game's own values are read on the
        // first call and again after each change of the quality level.
        internal static void Apply()
        {
            // ReduceEffects turns off shadows, MSAA and realtime reflection probes; with it off,
            // the saved game values come back.
            bool reduce = GalroBexPlugin.ReduceEffects.Value;
            if (!_saved)
            {
                _shadows = QualitySettings.shadows;
                _reflections = QualitySettings.realtimeReflectionProbes;
                _textures = QualitySettings.masterTextureLimit;
                _msaa = QualitySettings.antiAliasing;
                _aniso = QualitySettings.anisotropicFiltering;
                _saved = true;
                GalroBexPlugin.Log.LogInfo("The game's anisotropic filtering: " + _aniso + ".");
            }

            ShadowQuality wantShadows = reduce ? ShadowQuality.Disable : _shadows;
            if (QualitySettings.shadows != wantShadows)
                QualitySettings.shadows = wantShadows;

            int wantMsaa = reduce ? 0 : _msaa;
            if (QualitySettings.antiAliasing != wantMsaa)
                QualitySettings.antiAliasing = wantMsaa;

            bool wantReflections = !reduce && _reflections;
            if (QualitySettings.realtimeReflectionProbes != wantReflections)
                QualitySettings.realtimeReflectionProbes = wantReflections;

            // The texture limit is only ever put back to the game's saved value here.
            if (QualitySettings.masterTextureLimit != _textures)
                QualitySettings.masterTextureLimit = _textures;

            bool aniso = GalroBexPlugin.Anisotropic.Value;
            if (aniso)
                Texture.SetGlobalAnisotropicFilteringLimits(16, 16);
            else
                Texture.SetGlobalAnisotropicFilteringLimits(-1, -1);
            // When not forced, the game's saved filtering mode is written back.
            AnisotropicFiltering want = aniso ? AnisotropicFiltering.ForceEnable : _aniso;
            if (QualitySettings.anisotropicFiltering != want)
                QualitySettings.anisotropicFiltering = want;
        }

        /// <summary>
        /// Adds every non-null texture bound to the material's texture properties; it reuses the
        /// shared TexProps list, so no caller may be iterating that list.
        /// </summary>
        static void AddTextures(Material m, HashSet<Texture> into)
        {
            if (m == null) return;
            TexProps.Clear();
            m.GetTexturePropertyNameIDs(TexProps);
            foreach (int id in TexProps)
            {
                Texture t = m.GetTexture(id);
                if (t != null) into.Add(t);
            }
        }

        static bool UnderCanvas(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.GetComponent<Canvas>() != null) return true;
            return false;
        }

        // Collects the textures and materials used by the UI, which stay out.
        static void UiParts(HashSet<Texture> textures, HashSet<Material> materials)
        {
            // A renderer counts as UI when it is on layer 5 (Unity's UI layer), carries a
            // TMP_Text, or sits under a Canvas; FindObjectsOfTypeAll also returns inactive objects
            // and assets.
            foreach (Renderer r in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                try
                {
                    if (r == null) continue;
                    GameObject go = r.gameObject;
                    if (go.layer != 5 && go.GetComponent<TMP_Text>() == null && !UnderCanvas(go.transform))
                        continue;
                    foreach (Material m in r.sharedMaterials)
                        if (m != null) { materials.Add(m); AddTextures(m, textures); }
                }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "UiParts"); }
            }
            foreach (MonoBehaviour c in Found.Of(typeof(Graphic)))
            {
                Graphic g = (Graphic)c;
                try
                {
                    if (g == null) continue;
                    if (g.mainTexture != null) textures.Add(g.mainTexture);
                    // TMP_SubMeshUI is read through sharedMaterial, other graphics through
                    // material.
                    Material m = g is TMP_SubMeshUI sub ? sub.sharedMaterial : g.material;
                    if (m != null) { materials.Add(m); AddTextures(m, textures); }
                }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "UiParts"); }
            }
            // Every sprite's texture counts as UI, so sprite atlases are never lowered.
            foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                try { if (s != null && s.texture != null) textures.Add(s.texture); }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "UiParts"); }
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                try
                {
                    if (f == null) continue;
                    if (f.material != null) materials.Add(f.material);
                    if (f.atlasTextures != null)
                        foreach (Texture2D a in f.atlasTextures)
                            if (a != null) textures.Add(a);
                }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "UiParts"); }
            }
        }

        // Materials with a UI shader stay out too, even where UiParts didn't find them.
        static bool UiShader(Material m)
        {
            // A missing shader gives an empty name, which matches no prefix.
            string s = m.shader != null ? m.shader.name : "";
            foreach (string p in UiShaders)
                if (s.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }

        // Swaps the scene materials' textures for copies without their top mip
        // levels; UI textures are left alone. Copies not made yet are queued and
        // made over the next frames.
        static void ApplyLower()
        {
            int level = Mathf.Clamp(GalroBexPlugin.LowerTextures.Value, 0, 3);
            int limit = QualitySettings.masterTextureLimit;
            // A new level, or a new game texture limit while copies exist, puts back all originals
            // and destroys every copy before lowering again.
            if (level != _level || (limit != _limit && Copies.Count > 0)) Restore();
            _level = level;
            _limit = limit;
            if (level == 0) return;
            // Graphics.CopyTexture needs basic copy support; without it lowering stops here, after
            // any restore above.
            if ((SystemInfo.copyTextureSupport & CopyTextureSupport.Basic) == 0) return;
            // Starting a pass stops the previous pass's coroutine and empties its queue.
            _run++;
            Queue.Clear();

            var uiTextures = new HashSet<Texture>();
            var uiMaterials = new HashSet<Material>();
            UiParts(uiTextures, uiMaterials);

            // Copies whose original no material uses any more are dropped afterwards.
            Used.Clear();
            Fresh.Clear();
            int swaps = 0;
            foreach (Material mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                try
                {
                    if (mat == null || uiMaterials.Contains(mat) || UiShader(mat)) continue;
                    TexProps.Clear();
                    mat.GetTexturePropertyNameIDs(TexProps);
                    foreach (int id in TexProps)
                    {
                        // The null test catches destroyed textures, which the type pattern still
                        // matches.
                        if (!(mat.GetTexture(id) is Texture2D t) || t == null) continue;
                        int inst = t.GetInstanceID();
                        // The slot already holds a copy: its original is marked in use so that the
                        // copy survives the drop below.
                        if (CopyIds.Contains(inst))
                        {
                            if (OwnIdOf.TryGetValue(inst, out int own)) Used.Add(own);
                            continue;
                        }
                        if (uiTextures.Contains(t)) continue;
                        Used.Add(inst);
                        // Not cached or stale: queued for MakeQueued. Cached: used at once, or
                        // left alone when marked as not lowerable.
                        if (!Kept(t, inst, out Texture2D kept))
                        {
                            Queue.Add(new Swap { Mat = mat, Prop = id, Own = t });
                            Fresh.Add(inst);
                            continue;
                        }
                        if (kept == null) continue;   // too small to lower
                        mat.SetTexture(id, kept);
                        Originals[kept.GetInstanceID()] = t;
                        Swapped.Add(new Swap { Mat = mat, Prop = id, Own = t });
                        swaps++;
                    }
                }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "ApplyLower"); }
            }
            Drop.Clear();
            // IDs are collected first, because Forget removes entries from Copies and can't run
            // while it is being enumerated.
            foreach (int id in Copies.Keys)
                if (!Used.Contains(id)) Drop.Add(id);
            int purged = 0, kept2 = 0;
            foreach (int id in Drop)
            {
                Texture2D dead = Copies[id];
                // Not-lowerable markers don't count as dropped; destroyed copies do.
                if (!ReferenceEquals(dead, null)) purged++;
                Forget(id, dead);
            }
            Drop.Clear();
            foreach (Texture2D k in Copies.Values) if (k) kept2++;
            int fresh = Fresh.Count;
            Fresh.Clear();
            GalroBexPlugin.Note("Lower Textures: " + kept2 + " small copies kept, " + fresh
                + " to make, " + purged + " dropped (in " + swaps + " places now, game texture limit " + limit + ")");
            // The coroutine gets this pass's counter, so a later pass or unload stops it.
            if (Queue.Count > 0) Host.Run(MakeQueued(_run));
        }

        // True when there's nothing left to make; copy is what's there to use now.
        static bool Kept(Texture2D t, int id, out Texture2D copy)
        {
            // Example: if an original now reports a different width, its cached copy fails the
            // shape test, Forget destroys it, and the method returns false, so the slot is queued
            // again. A null marker with a matching shape returns true with a null copy, so the
            // slot is skipped.
            copy = null;
            if (!Copies.TryGetValue(id, out Texture2D made)) return false;
            bool same = ShapeOf.TryGetValue(id, out Shape s)
                && s.W == t.width && s.H == t.height && s.Mips == t.mipmapCount && s.Format == t.graphicsFormat;
            if (same && ReferenceEquals(made, null)) return true;
            if (same && made) { copy = made; return true; }
            Forget(id, made);
            return false;
        }

        static void Forget(int id, Texture2D made)
        {
            // A null marker has no copy to unregister; a destroyed copy still has an ID to remove.
            if (!ReferenceEquals(made, null))
            {
                int i = made.GetInstanceID();
                CopyIds.Remove(i);
                OwnIdOf.Remove(i);
                Originals.Remove(i);
                if (made) UnityEngine.Object.Destroy(made);
            }
            Copies.Remove(id);
            ShapeOf.Remove(id);
        }

        // Makes the queued copies a few at a time, one batch a frame; a newer
        // pass stops this one.
        static IEnumerator MakeQueued(int run)
        {
            // Only copies built now count toward PerFrame, so one frame may pass over many entries
            // that reuse a copy or are skipped.
            int i = 0;
            while (run == _run && i < Queue.Count)
            {
                int done = 0;
                while (done < PerFrame && i < Queue.Count)
                {
                    Swap sw = Queue[i];
                    try
                    {
                        // The slot is swapped only if it still holds the original that was queued
                        // for it.
                        if (sw.Mat != null && sw.Own != null && sw.Mat.GetTexture(sw.Prop) == sw.Own)
                        {
                            bool made = !Copies.ContainsKey(sw.Own.GetInstanceID());
                            Texture2D c = CopyOf(sw.Own, _level);
                            if (made && c != null) done++;
                            if (c != null)
                            {
                                sw.Mat.SetTexture(sw.Prop, c);
                                Originals[c.GetInstanceID()] = sw.Own;
                                Swapped.Add(sw);
                            }
                        }
                    }
                    catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "MakeQueued"); }
                    i++;
                }
                yield return null;
            }
            // A newer pass owns the queue, so this run clears it only while it is still current.
            if (run == _run) Queue.Clear();
        }

        static Texture2D CopyOf(Texture2D t, int lower)
        {
            int key = t.GetInstanceID();
            // Null marker: not lowerable. Live copy: reused. Destroyed copy: built again.
            if (Copies.TryGetValue(key, out Texture2D existing))
            {
                if (ReferenceEquals(existing, null)) return null;
                if (existing) return existing;
            }
            Texture2D copy = null;
            try
            {
                int count = t.mipmapCount;
                // Never removes every mip: a texture with one mip gives a cut of 0 and isn't
                // lowered.
                int cut = Mathf.Min(lower, count - 1);
                // masterTextureLimit drops mips off the top of textures that don't
                // ignore it, so the mip indices are shifted by it.
                int globalCut = Mathf.Max(0, QualitySettings.masterTextureLimit);
                // How many top mips the original lacks on the GPU; zero when it ignores the mipmap
                // limit.
                int limit = t.ignoreMipmapLimit ? 0 : globalCut;
                int w = t.width >> cut, h = t.height >> cut;
                // Example: a 1024x1024 texture with 11 mips, lower 2 and game limit 1 gives cut 2,
                // a 256x256 copy with 9 mips, keep 8 and limit 1.
                int keep = count - cut - globalCut;
                // Too small, or no mip left to copy.
                if (cut <= 0 || w < 4 || h < 4 || keep < 1 || count - limit < 1)
                {
                    Copies[key] = null;
                    Note(t, key);
                    return null;
                }
                TextureFormat f = t.format;
                if (f == TextureFormat.DXT1Crunched || f == TextureFormat.DXT5Crunched ||
                    f == TextureFormat.ETC_RGB4Crunched || f == TextureFormat.ETC2_RGBA8Crunched)
                {   // crunched textures are left as they are
                    Copies[key] = null;
                    Note(t, key);
                    return null;
                }
                // The graphics format, not TextureFormat, so sRGB and float
                // targets come out the same as what's being copied.
                UnityEngine.Experimental.Rendering.GraphicsFormat gf = t.graphicsFormat;
                // A format this GPU can't sample is marked as not lowerable.
                if (!SystemInfo.IsFormatSupported(gf, UnityEngine.Experimental.Rendering.FormatUsage.Sample))
                {
                    Copies[key] = null;
                    Note(t, key);
                    return null;
                }
                copy = new Texture2D(w, h, gf, count - cut,
                    UnityEngine.Experimental.Rendering.TextureCreationFlags.MipChain);
                copy.name = t.name;
                copy.filterMode = t.filterMode;
                copy.wrapModeU = t.wrapModeU;
                copy.wrapModeV = t.wrapModeV;
                copy.anisoLevel = t.anisoLevel;
                copy.mipMapBias = t.mipMapBias;
                // Uploads the still-empty mip chain and drops the CPU-side data; CopyTexture then
                // fills the mips on the GPU.
                copy.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                int copyLimit = copy.ignoreMipmapLimit ? 0 : globalCut;
                // src maps copy mip m to the original's mip of the same size, both counted in
                // GPU-side indices. In the example, copyLimit is 1, m runs from 0 to 7 and src is
                // m+2, so copy mip 0 (128 px) comes from the original's resident mip 2 (128 px).
                for (int m = 0; m < count - cut - copyLimit; m++)
                {
                    int src = m + cut + copyLimit - limit;
                    if (src < 0 || src >= count - limit) break;
                    Graphics.CopyTexture(t, 0, src, copy, 0, m);
                }
            }
            catch
            {
                // A failed build destroys the half-made copy and is cached below as not lowerable.
                if (copy != null) UnityEngine.Object.Destroy(copy);
                copy = null;
            }
            // Success or failure, the entry is cached with the original's shape so that Kept can
            // later tell whether it still applies.
            Copies[key] = copy;
            Note(t, key);
            if (copy != null)
            {
                CopyIds.Add(copy.GetInstanceID());
                OwnIdOf[copy.GetInstanceID()] = key;
            }
            return copy;
        }

        static void Note(Texture2D t, int id)
        {
            // If the shape can't be read, the entry is removed, so Kept sees a mismatch and the
            // texture is tried again.
            try { ShapeOf[id] = new Shape { W = t.width, H = t.height, Mips = t.mipmapCount, Format = t.graphicsFormat }; }
            catch { ShapeOf.Remove(id); }
        }

        static void Release()
        {
            // Puts each recorded original back, but only where the slot still holds one of the
            // copies.
            foreach (Swap sw in Swapped)
            {
                try
                {
                    if (sw.Mat != null && sw.Own != null
                        && sw.Mat.GetTexture(sw.Prop) is Texture2D c2
                        && CopyIds.Contains(c2.GetInstanceID()))
                        sw.Mat.SetTexture(sw.Prop, sw.Own);
                }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "Release"); }
            }
            Swapped.Clear();
            if (Originals.Count > 0)
            {
                // Then every material that still holds a known copy gets its original back,
                // whether it is in Swapped or not.
                foreach (Material mat in Resources.FindObjectsOfTypeAll<Material>())
                {
                    try
                    {
                        if (mat == null) continue;
                        TexProps.Clear();
                        mat.GetTexturePropertyNameIDs(TexProps);
                        foreach (int id in TexProps)
                        {
                            if (!(mat.GetTexture(id) is Texture2D c) || c == null) continue;
                            if (Originals.TryGetValue(c.GetInstanceID(), out Texture2D o) && o != null)
                                mat.SetTexture(id, o);
                        }
                    }
                    catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "Release"); }
                }
            }
            // The copies themselves stay cached for reuse; only the copy-to-original map is
            // emptied.
            Originals.Clear();
        }

        static void Restore()
        {
            // Full reset: stops any coroutine, puts the originals back, destroys every live copy
            // and empties all caches, so the next pass builds everything again.
            _run++;
            Queue.Clear();
            Release();
            foreach (Texture2D k in Copies.Values) if (k) UnityEngine.Object.Destroy(k);
            Copies.Clear();
            CopyIds.Clear();
            OwnIdOf.Clear();
            ShapeOf.Clear();
        }
    }
}
