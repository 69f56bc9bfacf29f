// Stand-in for UnityEngine.LowLevel/PlayerLoop (the frame's steps), UnityEngine.Scripting.GarbageCollector and Unity.Jobs' worker count (the engine is not available here).
using System;
using System.Linq;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;
        public delegate void UpdateFunction();

        public override string ToString() => type?.Name ?? "";
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem current = GetDefaultPlayerLoop();

        static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            s.subSystemList = s.subSystemList?.Select(Copy).ToArray();
            return s;
        }

        static PlayerLoopSystem Phase(Type phase, params Type[] steps) =>
            new PlayerLoopSystem { type = phase, subSystemList = steps.Select(t => new PlayerLoopSystem { type = t }).ToArray() };

        // Unity's phases, each with the marker steps whose built-in work the driver does.
        public static PlayerLoopSystem GetDefaultPlayerLoop() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Phase(typeof(UnityEngine.PlayerLoop.Initialization), typeof(UnityEngine.PlayerLoop.Initialization.PlayerUpdateTime)),
                Phase(typeof(UnityEngine.PlayerLoop.EarlyUpdate), typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdateInputManager)),
                Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate), typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PreUpdate), typeof(UnityEngine.PlayerLoop.PreUpdate.SendMouseEvents),
                    typeof(UnityEngine.PlayerLoop.PreUpdate.NewInputUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.Update), typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate),
                    typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)),
                Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate), typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate), typeof(UnityEngine.PlayerLoop.PostLateUpdate.UpdateAllRenderers),
                    typeof(UnityEngine.PlayerLoop.PostLateUpdate.UpdateAllSkinnedMeshes),
                    typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering),
                    typeof(UnityEngine.PlayerLoop.PostLateUpdate.TriggerEndOfFrameCallbacks))
            }
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(current);
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = Copy(loop);
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { public struct PlayerUpdateTime { } }
    public struct EarlyUpdate { public struct UpdateInputManager { } }
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }
    public struct PreUpdate { public struct SendMouseEvents { } public struct NewInputUpdate { } }
    public struct Update { public struct ScriptRunBehaviourUpdate { } public struct ScriptRunDelayedDynamicFrameRate { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate
    {
        public struct UpdateAllRenderers { }
        public struct UpdateAllSkinnedMeshes { }
        public struct FinishFrameRendering { }
        public struct TriggerEndOfFrameCallbacks { }
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled = 0, Enabled = 1, Manual = 2 }
        /// <summary>
        /// Setting Disabled or Manual only stores the value here and never turns off the .NET
        /// collector, whereas in Unity Disabled stops automatic collection.
        /// </summary>
        public static Mode GCMode { get; set; } = Mode.Enabled;
        /// <summary>
        /// Always true here, while in Unity it depends on whether incremental garbage collection is
        /// enabled in the player settings.
        /// </summary>
        public static bool isIncremental => true;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3000000;

        // One collection step; the .NET collector has no time slices, so it collects the young generation.
        public static bool CollectIncremental(ulong nanoseconds = 0)
        {
            GC.Collect(0);
            // Unity returns true while incremental work remains, but this always returns false
            // after one young-generation collection and ignores the time-slice argument.
            return false;
        }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    public static class JobsUtility
    {
        public static int JobWorkerMaximumCount => Math.Max(1, Environment.ProcessorCount - 1);
        static int workers = JobWorkerMaximumCount;
        public static int JobWorkerCount
        {
            get => workers;
            set => workers = Math.Clamp(value, 0, JobWorkerMaximumCount);
        }
    }
}
