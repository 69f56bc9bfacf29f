// Stand-in for UnityEngine.Rendering.AsyncGPUReadback and Unity.Collections.NativeArray: the texture's pixels are
// taken at once and handed to the callback on the next frame.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] _items;
        internal NativeArray(T[] items) { _items = items; }
        public int Length { get { return _items == null ? 0 : _items.Length; } }
        public T this[int index] { get { return _items[index]; } set { _items[index] = value; } }
        public T[] ToArray() { return _items == null ? new T[0] : (T[])_items.Clone(); }
    }
}

namespace UnityEngine.Rendering
{
    public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] Data;
        internal bool Error, Finished;
        public bool hasError { get { return Error; } }
        public bool done { get { return Finished; } }

        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (Error || Data == null) throw new InvalidOperationException("Cannot access the data as it is not available");
            return new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<byte, T>(Data).ToArray());
        }
    }

    public static class AsyncGPUReadback
    {
        internal static readonly List<KeyValuePair<AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>>> Pending =
            new List<KeyValuePair<AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>>>();

        // The pixels, bottom row first, as RGBA bytes; the callback runs at the start of the next frame.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var req = new AsyncGPUReadbackRequest();
            // Any destination format but RGBA32 is an error here, while Unity converts the pixels
            // to many other formats.
            if (src == null || mipIndex < 0 || mipIndex >= src.Levels.Length || dstFormat != TextureFormat.RGBA32) req.Error = true;
            else
            {
                Color[] px = src.Levels[mipIndex];
                req.Data = new byte[px.Length * 4];
                for (int i = 0; i < px.Length; i++)
                {
                    Color32 c = px[i];
                    req.Data[i * 4] = c.r; req.Data[i * 4 + 1] = c.g; req.Data[i * 4 + 2] = c.b; req.Data[i * 4 + 3] = c.a;
                }
            }
            Pending.Add(new KeyValuePair<AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>>(req, callback));
            return req;
        }

        internal static void FinishPending()
        {
            var now = Pending.ToArray();
            Pending.Clear();
            foreach (var p in now)
            {
                var req = p.Key;
                // Only the callback's copy is marked finished; the struct that Request returned
                // keeps done false, whereas Unity's request turns done once the readback
                // completes.
                req.Finished = true;
                try { p.Value?.Invoke(req); }
                catch (Exception e) { Debug.LogWarning(e); }
            }
        }
    }
}
