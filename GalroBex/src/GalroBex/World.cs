using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandardAssets.Water;
using VLB;

namespace GalroBex
{
    /// <summary>
    /// The map's look.
    ///
    /// The game's maps animate without anything actually moving: water ripples,
    /// light rays shimmer in the air, the sky turns. Some players get ill from
    /// that, so here everything that moves or flickers gets a still frame. The
    /// objects stay visible; what goes is the movement and the flicker, not the
    /// picture.
    /// </summary>
    internal static class World
    {
        /// <summary>
        /// Read on every call, so the hooks and passes below see a change of the setting without
        /// being installed again.
        /// </summary>
        static readonly Func<bool> Textures = () => GalroBexPlugin.StaticTextures.Value;

        // What each reflective surface looked like before it was turned off.
        static readonly Dictionary<Water, Water.WaterMode> WaterModes = new Dictionary<Water, Water.WaterMode>();
        /// <summary>
        /// Only reflections this code switched off are listed, so restoring never turns on one that
        /// was already off.
        /// </summary>
        static readonly List<PlanarReflection> Reflections = new List<PlanarReflection>();
        /// <summary>
        /// Each beam's noise velocity as it was before being zeroed, so it can be put back.
        /// </summary>
        static readonly Dictionary<VolumetricLightBeam, BeamNoise> Beams = new Dictionary<VolumetricLightBeam, BeamNoise>();

        // What each particle system looked like before rain was removed from it.
        static readonly Dictionary<ParticleSystem, RainState> RainParticles = new Dictionary<ParticleSystem, RainState>();
        /// <summary>
        /// Only the rain sources this code disabled, so restoring enables no others.
        /// </summary>
        static readonly List<AudioSource> RainSounds = new List<AudioSource>();

        struct BeamNoise
        {
            public bool UseGlobal;
            public Vector3 Local;
        }

        struct RainState
        {
            public bool Emission;
            public bool Drawn;
            public bool Playing;
        }

        internal static void Install()
        {
            var patches = typeof(World);

            // These run a script that moves the water's own texture every frame.
            // Turned off, the surface is left exactly where the last frame put it.
            GameHook.Add(typeof(Water), "Update", null, patches, "Skip", null, Textures);
            GameHook.Add(typeof(WaterBasic), "Update", null, patches, "Skip", null, Textures);

            GameHook.Add(typeof(PlanarReflection), "WaterTileBeingRendered", null, patches, "Skip", null, Textures);

            // Props that wobble on their own every frame.
            GameHook.Add(typeof(Wobble), "Update", null, patches, "Skip", null, Textures);

            // Skipped while either setting is on; SkyPrefix then decides which of the two applies
            // where.
            GameHook.Add(typeof(DF_SkyRotation), "Update", null, patches, "SkyPrefix", null,
                () => GalroBexPlugin.StaticTextures.Value || GalroBexPlugin.ReduceUIAnimations.Value);

            GalroBexPlugin.OnChange(GalroBexPlugin.StaticTextures, ApplyTextures);
            GalroBexPlugin.OnChange(GalroBexPlugin.DisableRain, ApplyRain);

            // Each map scene is stilled as it loads.
            Scenes.Loaded += OnSceneLoaded;

            // When the active scene changes, what the other side kept still is let
            // go, and the new scene's sky is held.
            SceneManager.activeSceneChanged += (previous, now) =>
            {
                // An invalid or half-loaded scene has no skybox to hold yet.
                if (!now.IsValid() || !now.isLoaded)
                    return;

                try
                {
                    // Entering the menu lets go of what the maps held, and entering a map lets go
                    // of what the menu held. A material held by both stays still under the other
                    // owner.
                    Stills.Release(Scenes.IsMenu(now) ? Stills.Maps : Stills.Menu);
                    StillSky();
                }
                catch (Exception error)
                {
                    GalroBexPlugin.LogErrorOnce(error);
                }
            };
        }

        /// <summary>
        /// As a prefix, false keeps the game's method from running.
        /// </summary>
        static bool Skip()
        {
            return false;
        }

        /// <summary>
        /// Holds the active scene's skybox still: in the menu when UI animations
        /// are reduced, on a map when textures are static.
        /// </summary>
        internal static void StillSky()
        {
            var scene = SceneManager.GetActiveScene();
            if (!scene.IsValid() || !scene.isLoaded)
                return;

            // The menu follows the UI setting and maps follow the texture setting, matching
            // SkyPrefix.
            var settingOn = Scenes.IsMenu(scene)
                ? GalroBexPlugin.ReduceUIAnimations.Value
                : Textures();

            if (settingOn)
                Stills.Freeze(RenderSettings.skybox, Scenes.IsMenu(scene) ? Stills.Menu : Stills.Maps);
        }

        /// <summary>
        /// True lets the sky rotate. The menu is judged by the UI setting, anywhere else by the
        /// texture setting.
        /// </summary>
        static bool SkyPrefix()
        {
            // UI animations covers the menu too.
            if (Scenes.InMainMenu())
                return !GalroBexPlugin.ReduceUIAnimations.Value;

            return !GalroBexPlugin.StaticTextures.Value;
        }

        // ---------------------------------------------------------------------
        // Keeping things still
        // ---------------------------------------------------------------------

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                // The front end is handled when the active scene changes.
                if (Scenes.IsMenu(scene))
                    return;

                // Rain is checked before the texture setting, so rain goes even when textures keep
                // moving.
                if (GalroBexPlugin.DisableRain.Value)
                    RemoveRain(scene);

                if (!Textures())
                    return;

                // Limited to the scene just loaded; objects already recorded from earlier scenes
                // are kept.
                StillTextures(scene);
            }
            catch (Exception error)
            {
                GalroBexPlugin.LogErrorOnce(error);
            }
        }

        static void ApplyTextures()
        {
            // Null means every loaded map scene.
            if (Textures())
                StillTextures(null);
            else
                RestoreTextures();
        }

        /// <summary>True if this object belongs to a map and not to the front end.</summary>
        static bool InMap(Component c, Scene? only)
        {
            if (c == null)
                return false;

            var scene = c.gameObject.scene;
            // With no scene given, any scene that is not a menu counts.
            return !Scenes.IsMenu(scene) && (!only.HasValue || scene == only.Value);
        }

        static void StillTextures(Scene? only)
        {
            // Forget whatever has been destroyed since the last pass.
            Scenes.PruneGone<Water, Water.WaterMode>(WaterModes);
            Scenes.PruneGone<VolumetricLightBeam, BeamNoise>(Beams);
            Reflections.RemoveAll(p => p == null);

            // Every map material whose shader has a scroll, pan or frame rate is
            // held still.
            foreach (Renderer c in Scenes.FindAll(typeof(Renderer)))
            {
                // Particle renderers are left alone.
                if (c is ParticleSystemRenderer || !InMap(c, only))
                    continue;

                // Shared materials are the assets themselves, so every renderer using one is
                // stilled by one change and no per-renderer copies are made.
                foreach (var material in c.sharedMaterials)
                    Stills.Freeze(material, Stills.Maps);
            }

            // The skybox sits on no renderer.
            StillSky();

            // Water drops to its simple mode, which draws no moving reflection or
            // refraction. The menu's water is left as it is.
            foreach (var component in Scenes.FindAll(typeof(Water)))
            {
                var water = (Water)component;
                // A water already recorded is skipped, or a second pass would record Simple as its
                // original mode.
                if (!InMap(water, only) || WaterModes.ContainsKey(water))
                    continue;

                // Water already in Simple mode is not recorded, so restoring leaves it alone.
                if (water.waterMode != Water.WaterMode.Simple)
                {
                    WaterModes[water] = water.waterMode;
                    water.waterMode = Water.WaterMode.Simple;
                }
            }

            // Planar reflections are switched off.
            foreach (var component in Scenes.FindAll(typeof(PlanarReflection)))
            {
                var reflection = (PlanarReflection)component;
                // Only enabled reflections are taken, so Reflections never holds one this code did
                // not turn off.
                if (!InMap(reflection, only) || !reflection.enabled)
                    continue;

                reflection.enabled = false;
                Reflections.Add(reflection);
            }

            // Light beams scroll their own noise every frame; its velocity is set
            // to zero.
            foreach (var component in Scenes.FindAll(typeof(VolumetricLightBeam)))
            {
                var beam = (VolumetricLightBeam)component;
                // A beam already recorded is skipped, or a second pass would save the zero
                // velocity as its original.
                if (!InMap(beam, only) || Beams.ContainsKey(beam))
                    continue;

                // Beams without noise have nothing to scroll and are not recorded.
                if (beam.noiseMode == NoiseMode.Disabled)
                    continue;

                Beams[beam] = new BeamNoise
                {
                    UseGlobal = beam.noiseVelocityUseGlobal,
                    Local = beam.noiseVelocityLocal,
                };

                beam.noiseVelocityUseGlobal = false;
                beam.noiseVelocityLocal = Vector3.zero;

                // A beam only picks up changed properties when told to.
                beam.UpdateAfterManualPropertyChange();
            }
        }

        static void RestoreTextures()
        {
            // Give the maps' materials their speeds back.
            Stills.Release(Stills.Maps);

            // Entries whose water has been destroyed are skipped; the dictionary is cleared
            // anyway.
            foreach (var water in WaterModes)
            {
                if (water.Key != null)
                    water.Key.waterMode = water.Value;
            }
            WaterModes.Clear();

            foreach (var reflection in Reflections)
            {
                if (reflection != null)
                    reflection.enabled = true;
            }
            Reflections.Clear();

            foreach (var beam in Beams)
            {
                var volume = beam.Key;
                if (volume == null)
                    continue;

                volume.noiseVelocityUseGlobal = beam.Value.UseGlobal;
                volume.noiseVelocityLocal = beam.Value.Local;
                volume.UpdateAfterManualPropertyChange();
            }
            Beams.Clear();
        }

        // ---------------------------------------------------------------------
        // Rain
        // ---------------------------------------------------------------------

        static void ApplyRain()
        {
            // Turning the setting on removes rain in every loaded map, not just the newest.
            if (GalroBexPlugin.DisableRain.Value)
            {
                RemoveRain(null);
                return;
            }

            foreach (var saved in RainParticles)
            {
                var particles = saved.Key;
                if (particles == null)
                    continue;

                var emission = particles.emission;
                emission.enabled = saved.Value.Emission;

                var renderer = particles.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                    renderer.enabled = saved.Value.Drawn;

                // Only systems that were playing are restarted; false keeps child systems out of
                // it.
                if (saved.Value.Playing)
                    particles.Play(false);
            }
            RainParticles.Clear();

            foreach (var sound in RainSounds)
            {
                if (sound != null)
                    sound.enabled = true;
            }
            RainSounds.Clear();
        }

        static void RemoveRain(Scene? only)
        {
            // Dropped first so the ContainsKey test below only sees live systems.
            Scenes.PruneGone<ParticleSystem, RainState>(RainParticles);
            RainSounds.RemoveAll(a => a == null);

            foreach (var c in Scenes.FindAll(typeof(ParticleSystem)))
            {
                var particles = (ParticleSystem)c;
                // A system already recorded is skipped, or its disabled state would be saved as
                // the original.
                if (!InMap(particles, only) || RainParticles.ContainsKey(particles))
                    continue;

                if (!RainNamed(particles))
                    continue;

                var emission = particles.emission;
                var renderer = particles.GetComponent<ParticleSystemRenderer>();

                // Recorded before any change, so ApplyRain can put back exactly this state.
                RainParticles[particles] = new RainState
                {
                    Emission = emission.enabled,
                    Drawn = renderer != null && renderer.enabled,
                    Playing = particles.isPlaying,
                };

                emission.enabled = false;
                if (renderer != null)
                    renderer.enabled = false;

                // Stop and clear, so drops already in the air go too.
                particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            foreach (var c in Scenes.FindAll(typeof(AudioSource)))
            {
                var sound = (AudioSource)c;
                // Only enabled sources are taken, so restoring turns on none that were off.
                if (!InMap(sound, only) || !sound.enabled)
                    continue;

                // A clip's name counts only on a looping source.
                if (RainNamed(sound) || (sound.loop && sound.clip != null && IsRainName(sound.clip.name)))
                {
                    sound.enabled = false;
                    RainSounds.Add(sound);
                }
            }
        }

        static bool RainNamed(Component c)
        {
            if (IsRainName(c.name))
                return true;

            // Or its parent is named for rain.
            var parent = c.transform.parent;
            // Only the direct parent is checked, not further ancestors.
            return parent != null && IsRainName(parent.name);
        }

        static bool IsRainName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            var lower = name.ToLowerInvariant();
            // These words count anywhere in the name, even inside another word.
            if (lower.Contains("pluie") || lower.Contains("drizzle") || lower.Contains("precipitation"))
                return true;

            // "rain" at the start of a word, or a capitalised "Rain" inside one,
            // but never "rainbow".
            var at = lower.IndexOf("rain", StringComparison.Ordinal);
            while (at >= 0)
            {
                var before = at == 0 || !char.IsLetter(name[at - 1]);
                // Index at + 1 always exists, since "rain" was found at at. "HeavyRain" counts by
                // the capital R; "terrain" and "Training" do not.
                var word = name[at] == 'R' && name[at + 1] == 'a';
                // With fewer than seven characters left, the compare covers a shorter span and can
                // never match "rainbow".
                if ((before || word) && string.Compare(lower, at, "rainbow", 0, 7, StringComparison.Ordinal) != 0)
                    return true;

                // The search goes on past a rejected hit: in "rainbow_rain" the first is refused
                // and the one after "_" counts.
                at = lower.IndexOf("rain", at + 1, StringComparison.Ordinal);
            }

            return false;
        }
    }
}
