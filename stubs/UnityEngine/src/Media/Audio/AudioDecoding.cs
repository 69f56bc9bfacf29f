// Stand-in helper for UnityEngine's audio loading: .wav (NAudio.Core), .ogg (NVorbis) and .mp3 (NLayer) into a clip's samples.
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;

namespace UnityEngine
{
    internal static class AudioDecoding
    {
        // The data as a clip, or null with the reason when it does not decode.
        internal static AudioClip Decode(byte[] data, AudioType type, string name, out string error)
        {
            error = null;
            try
            {
                if (data == null || data.Length < 4) throw new InvalidDataException("no data");
                if (type == AudioType.UNKNOWN)
                    type = data[0] == 'R' && data[1] == 'I' ? AudioType.WAV : data[0] == 'O' && data[1] == 'g' ? AudioType.OGGVORBIS : AudioType.MPEG;
                int channels, rate;
                var samples = new List<float>();
                var buffer = new float[8192];
                using (var stream = new MemoryStream(data))
                {
                    if (type == AudioType.WAV)
                    {
                        using (var reader = new WaveFileReader(stream))
                        {
                            ISampleProvider p = reader.ToSampleProvider();
                            channels = p.WaveFormat.Channels; rate = p.WaveFormat.SampleRate;
                            for (int n; (n = p.Read(buffer)) > 0;) samples.AddRange(new ArraySegment<float>(buffer, 0, n));
                        }
                    }
                    else if (type == AudioType.OGGVORBIS)
                    {
                        using (var reader = new NVorbis.VorbisReader(stream, false))
                        {
                            channels = reader.Channels; rate = reader.SampleRate;
                            for (int n; (n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0;) samples.AddRange(new ArraySegment<float>(buffer, 0, n));
                        }
                    }
                    else if (type == AudioType.MPEG)
                    {
                        var reader = new NLayer.MpegFile(stream);
                        channels = reader.Channels; rate = reader.SampleRate;
                        for (int n; (n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0;) samples.AddRange(new ArraySegment<float>(buffer, 0, n));
                    }
                    else throw new NotSupportedException(type + " is not a type the stand-in decodes");
                }
                if (channels <= 0 || rate <= 0 || samples.Count < channels) throw new InvalidDataException("no samples");
                AudioClip clip = AudioClip.Create(name, samples.Count / channels, channels, rate, false);
                clip.SetData(samples.ToArray(), 0);
                return clip;
            }
            catch (Exception e)
            {
                error = "Error: Cannot create FMOD::Sound instance for clip \"" + name + "\" (" + e.Message + ")";
                return null;
            }
        }
    }
}
