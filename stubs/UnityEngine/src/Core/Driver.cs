// Stand-in engine driver (used only by host/ and the tests): runs frames through the PlayerLoop and loads scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;
using PL = UnityEngine.PlayerLoop;

namespace StandIn
{
    public static partial class Driver
    {
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static readonly Dictionary<Type, Action> builtIn = new Dictionary<Type, Action>
        {
            [typeof(PL.Initialization.PlayerUpdateTime)] = () =>
            {
                Time.Advance(DeltaTime);
                SceneManager.RunQueued();
            },
            [typeof(PL.EarlyUpdate.UpdateInputManager)] = () => InputBeforeFrame(),
            [typeof(PL.FixedUpdate.ScriptRunBehaviourFixedUpdate)] = FixedSteps,
            [typeof(PL.Update.ScriptRunBehaviourUpdate)] = () => Run("Update"),
            [typeof(PL.Update.ScriptRunDelayedDynamicFrameRate)] = () => Coroutine.Step(Coroutine.Phase.Update),
            [typeof(PL.PreLateUpdate.ScriptRunBehaviourLateUpdate)] = () =>
            {
                Run("LateUpdate");
                UnityEngine.Object.DestroyPending();
            },
            [typeof(PL.PostLateUpdate.FinishFrameRendering)] = () =>
            {
                MediaRender();
                GuiPhase();
            },
            [typeof(PL.PostLateUpdate.TriggerEndOfFrameCallbacks)] = () =>
            {
                Coroutine.Step(Coroutine.Phase.EndOfFrame);
                UnityEngine.Object.DestroyPending();
                InputAfterFrame();
            }
        };
        static float fixedLeft;

        // Seconds per frame (Time.deltaTime before timeScale).
        public static float DeltaTime { get; set; } = 1f / 60f;

        // Raised while a scene loads, once it is the active scene and before SceneManager.sceneLoaded: the game's
        // stand-in makes the scene's objects here.
        public static event Action<string> SceneBuilding;

        // The game folder: Application.persistentDataPath (and so PlayerPrefs.txt) lies below it.
        public static string GameFolder
        {
            get => Application.folder;
            set
            {
                Application.folder = value;
                PlayerPrefs.Reset();
            }
        }

        // The addresses given to Application.OpenURL.
        public static IReadOnlyList<string> OpenedUrls => Application.opened;

        public static void SetFocus(bool focused) => Application.Focus(focused);

        // Loads a scene at once, as SceneManager.LoadScene in Single mode does at the start of a frame.
        public static void LoadScene(string name)
        {
            SceneManager.Load(name, LoadSceneMode.Single);
        }

        internal static void Build(string name) => SceneBuilding?.Invoke(name);

        // A prefab asset: a root object outside every scene (its scripts don't wake; Instantiate makes scene copies).
        public static GameObject Prefab(string name) => new GameObject(name) { sceneInfo = null };

        public static void Frame()
        {
            MediaBeforeFrame();
            Walk(PlayerLoop.GetCurrentPlayerLoop());
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        // A system with an update delegate calls it; a built-in marker does the engine's work; then its sub-systems run.
        static void Walk(PlayerLoopSystem system)
        {
            if (system.updateDelegate != null) system.updateDelegate();
            else if (system.type != null && builtIn.TryGetValue(system.type, out Action work)) work();
            if (system.subSystemList != null)
                foreach (PlayerLoopSystem sub in system.subSystemList) Walk(sub);
        }

        static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int order))
                orders[t] = order = (t.GetCustomAttributes(typeof(DefaultExecutionOrderAttribute), true).FirstOrDefault()
                    as DefaultExecutionOrderAttribute)?.order ?? 0;
            return order;
        }

        // Start for behaviours that have not started, then the message on every started, active and enabled one.
        static void Run(string message)
        {
            MonoBehaviour[] all = MonoBehaviour.All.OrderBy(b => Order(b.GetType())).ToArray();
            foreach (MonoBehaviour b in all)
                if (b.live && !b.started && !b.destroyed)
                {
                    b.started = true;
                    b.Send("Start");
                }
            foreach (MonoBehaviour b in all)
                if (b.live && b.started && !b.destroyed) b.Send(message);
        }

        static void FixedSteps()
        {
            fixedLeft += Time.deltaTime;
            while (fixedLeft >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0)
            {
                fixedLeft -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Run("FixedUpdate");
                Coroutine.Step(Coroutine.Phase.Fixed);
            }
        }

        // Calls a parameterless Unity message on every active and enabled MonoBehaviour that declares it, in creation order.
        internal static void SendToAll(string message)
        {
            foreach (MonoBehaviour b in MonoBehaviour.All.ToArray())
                if (b.live && !b.destroyed && MonoBehaviour.Message(b.GetType(), message) != null && !NoLayout(b, message)) b.Send(message);
        }

        // As Unity: a behaviour with useGUILayout off gets no OnGUI call for the Layout event.
        static bool NoLayout(MonoBehaviour b, string message) => message == "OnGUI" && !b.useGUILayout && Event.current?.type == EventType.Layout;

        static partial void InputBeforeFrame();
        static partial void InputAfterFrame();
        static partial void GuiPhase();
        static partial void MediaBeforeFrame();
        static partial void MediaRender();
    }
}
