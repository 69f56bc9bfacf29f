// Stand-in engine driver, media part: the web address the web request stand-in may reach, and the per-frame work
// of the media stand-ins (finished web requests and GPU readbacks, camera rendering).
using System;

namespace StandIn
{
    public static partial class Driver
    {
        // Scheme and host (e.g. "http://127.0.0.1:5000") that replace those of every http(s) URL requested;
        // null: no request leaves the machine.
        public static string WebBase { get; set; } = Environment.GetEnvironmentVariable("STANDIN_WEB_BASE");

        static partial void MediaBeforeFrame()
        {
            UnityEngine.Networking.UnityWebRequest.FinishEnded();
            UnityEngine.Rendering.AsyncGPUReadback.FinishPending();
        }

        static partial void MediaRender() { UnityEngine.Camera.RenderAll(); }
    }
}
