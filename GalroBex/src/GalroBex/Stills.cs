using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GalroBex
{
    /// <summary>
    /// Holds a material still by zeroing every shader property that looks like a
    /// scroll, pan or frame rate, and gives the values back when let go.
    ///
    /// Several places may ask for the same material, so each material remembers
    /// who keeps it still and is only given back once none of them does.
    /// </summary>
    internal static class Stills
    {
        /// <summary>
        /// Which of a shader's properties drive its animation, and whether each is
        /// a vector, found once per shader.
        /// </summary>
        static readonly Saved[] NoProps = new Saved[0];
        /// <summary>
        /// The result is cached even when empty, so a shader with no matching property is scanned
        /// only once.
        /// </summary>
        static readonly Dictionary<Shader, Saved[]> SpeedProps = new Dictionary<Shader, Saved[]>();

        static Saved[] PropsOf(Shader shader)
        {
            if (shader == null)
                return NoProps;

            if (SpeedProps.TryGetValue(shader, out var known))
                return known;

            var found = new List<Saved>();
            var count = shader.GetPropertyCount();
            for (var i = 0; i < count; i++)
            {
                var type = shader.GetPropertyType(i);
                // Only numeric kinds are candidates; colours and textures are never zeroed.
                if (type != ShaderPropertyType.Float
                    && type != ShaderPropertyType.Range
                    && type != ShaderPropertyType.Vector)
                    continue;

                if (IsSpeedName(shader.GetPropertyName(i)))
                    found.Add(new Saved { Id = shader.GetPropertyNameId(i), Vector = type == ShaderPropertyType.Vector });
            }

            known = found.Count == 0 ? NoProps : found.ToArray();
            SpeedProps[shader] = known;
            return known;
        }

        /// <summary>True for property names that read as a speed, a scroll, a pan or a frame rate.</summary>
        static bool IsSpeedName(string name)
        {
            var lower = name.ToLowerInvariant();
            return lower.Contains("speed")
                || lower.Contains("scroll")
                || lower.Contains("panner")
                || lower.Contains("panning")
                || lower.Contains("fps")
                || lower.Contains("framerate")
                || lower.Contains("frame_rate")
                || lower.Contains("timescale")
                || lower == "_bumpdirection";
        }

        /// <summary>
        /// What a material's animating properties were before they were zeroed.
        /// </summary>
        sealed class Frozen
        {
            /// <summary>Who keeps this material still, as a set of owner bits.</summary>
            public int Owners;
            public Saved[] Values;
        }

        struct Saved
        {
            public int Id;
            public bool Vector;
            public Vector4 Value; // x only, when it was a float
        }

        /// <summary>
        /// Keyed by instance ID; Release finds the live materials again by that ID.
        /// </summary>
        static readonly Dictionary<int, Frozen> FrozenMaterials = new Dictionary<int, Frozen>();

        /// <summary>Who is keeping something still: the front end or the maps.</summary>
        internal const int Menu = 1;
        /// <summary>
        /// Owners are bits: a material held by both has Owners 3, and releasing Maps leaves 1, so
        /// it stays still.
        /// </summary>
        internal const int Maps = 2;

        /// <summary>Drops materials that have since been destroyed.</summary>
        internal static void ForgetGone()
        {
            if (FrozenMaterials.Count > 0)
                Scenes.PruneGoneMaterials<Frozen>(FrozenMaterials);
        }

        /// <summary>
        /// Stops <paramref name="m"/> animating: every property that looks like a
        /// scroll rate or a frame rate is zeroed and its value kept.
        ///
        /// Safe to call as often as the game likes.
        /// </summary>
        internal static void Freeze(Material m, int owner)
        {
            if (m == null)
                return;

            var instance = m.GetInstanceID();

            // Already held: just note the new owner.
            if (FrozenMaterials.TryGetValue(instance, out var already))
            {
                // Values are not saved again here, since the current ones are already zeroed.
                already.Owners |= owner;
                return;
            }

            var candidates = PropsOf(m.shader);
            if (candidates.Length == 0)
                return;

            var saved = new List<Saved>(candidates.Length);
            foreach (var prop in candidates)
            {
                // A shader can list a property that this material does not have.
                if (!m.HasProperty(prop.Id))
                    continue;

                if (prop.Vector)
                {
                    saved.Add(new Saved { Id = prop.Id, Vector = true, Value = m.GetVector(prop.Id) });
                    m.SetVector(prop.Id, Vector4.zero);
                    continue;
                }

                saved.Add(new Saved { Id = prop.Id, Value = new Vector4(m.GetFloat(prop.Id), 0f, 0f, 0f) });
                m.SetFloat(prop.Id, 0f);
            }

            // A material with nothing zeroed is not recorded, so a later Freeze scans it again.
            if (saved.Count > 0)
                FrozenMaterials[instance] = new Frozen { Owners = owner, Values = saved.ToArray() };
        }

        /// <summary>
        /// Takes <paramref name="owner"/> off every material it keeps still, and
        /// gives back the animation speeds of those that nobody keeps any more.
        /// </summary>
        internal static void Release(int owner)
        {
            // Collected first, because FrozenMaterials cannot lose keys while it is being
            // enumerated.
            var given = new Dictionary<int, Frozen>();
            foreach (var saved in FrozenMaterials)
            {
                saved.Value.Owners &= ~owner;
                if (saved.Value.Owners == 0)
                    given[saved.Key] = saved.Value;
            }

            if (given.Count == 0)
                return;

            foreach (var id in given.Keys)
                FrozenMaterials.Remove(id);

            // Only the ones let go of are put back.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || !given.TryGetValue(m.GetInstanceID(), out var saved))
                    continue;

                foreach (var p in saved.Values)
                {
                    if (p.Vector)
                        m.SetVector(p.Id, p.Value);
                    else
                        m.SetFloat(p.Id, p.Value.x);
                }
            }
        }
    }
}
