using System.Collections.Generic;
using UnityEngine;

namespace GalroBex
{
    /// <summary>
    /// Long sounds that carry over between maps. Holding a clip here keeps it
    /// through the unload between maps, so a sound still in use is not read again.
    ///
    /// Only what somebody is using is kept: a sound no source holds any more
    /// is the first to be let go once the budget is spent.
    /// </summary>
    internal static class KeptSounds
    {
        // In MB. What the game keeps with a loaded clip is counted at two bytes
        // a sample.
        const float Budget = 256;

        // Only long clips are worth keeping.
        const float MinSeconds = 30;

        static readonly Dictionary<int, One> Kept = new Dictionary<int, One>();
        static readonly List<int> Gone = new List<int>();
        static int _map;

        sealed class One
        {
            public AudioClip Clip;
            public float Mb;
            // When a map last had it in use.
            public int LastMap;
        }

        internal static void Keep()
        {
            // Counts maps seen. A clip first found now gets LastMap one below this, so it counts
            // as unused by the newest map until a source below marks it.
            _map++;

            Gone.Clear();
            // A clip Unity has destroyed compares equal to null. Its entry is dropped so its size
            // no longer counts against the budget.
            foreach (var kv in Kept)
                if (kv.Value.Clip == null) Gone.Add(kv.Key);
            foreach (var id in Gone) Kept.Remove(id);

            foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (clip == null) continue;
                // The size below counts decompressed 16-bit samples, which only fits clips of this
                // load type.
                if (clip.loadType != AudioClipLoadType.DecompressOnLoad) continue;
                if (clip.loadState != AudioDataLoadState.Loaded) continue;
                if (clip.length < MinSeconds) continue;

                int id = clip.GetInstanceID();
                // A clip already kept keeps its LastMap here; only a source can move it forward.
                if (Kept.ContainsKey(id)) continue;
                // Worked size: 60 s of stereo at 44100 Hz is 2,646,000 samples × 2 channels × 2
                // bytes = 10,584,000 bytes, about 10.1 MB.
                Kept[id] = new One
                {
                    Clip = clip,
                    Mb    = clip.samples * clip.channels * 2f / (1024f * 1024f),
                    LastMap = _map - 1
                };
            }

            // What a source holds is in use on this map.
            foreach (var src in Object.FindObjectsOfType<AudioSource>())
            {
                var clip = src != null ? src.clip : null;
                if (clip != null && Kept.TryGetValue(clip.GetInstanceID(), out var one))
                    one.LastMap = _map;
            }

            // Over budget, let go of whatever has not been used in the longest
            // time. What the newest map did not use is the first to go.
            float total = 0f;
            foreach (var kv in Kept) total += kv.Value.Mb;
            while (total > Budget && Kept.Count > 0)
            {
                int old = 0;
                int oldMap = int.MaxValue;
                foreach (var kv in Kept)
                    if (kv.Value.LastMap < oldMap) { oldMap = kv.Value.LastMap; old = kv.Key; }
                // Stop rather than drop a sound in use. The total can stay above the budget.
                if (oldMap >= _map) break; // everything here was used by the newest map
                total -= Kept[old].Mb;
                Kept.Remove(old);
            }
        }
    }
}
