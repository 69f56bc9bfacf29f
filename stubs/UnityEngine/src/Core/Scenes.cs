// Stand-in for UnityEngine.SceneManagement: scenes hold the root objects made while they are active (the engine is not available here).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        readonly SceneManager.Info info;
        internal Scene(SceneManager.Info info) { this.info = info; }

        public int handle => info?.handle ?? 0;
        public string name => info?.name;
        public int buildIndex => info?.buildIndex ?? -1;
        public bool isLoaded => info != null && info.loaded;
        public bool IsValid() => info != null;
        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            SceneManager.Info own = info;
            return Object.Live.OfType<GameObject>().Where(g => own != null && g.sceneInfo == own && g.transform.parent == null).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.info == b.info;
        public static bool operator !=(Scene a, Scene b) => a.info != b.info;
        public override bool Equals(object other) => other is Scene s && s.info == info;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal sealed class Info
        {
            internal int handle, buildIndex;
            internal string name;
            internal bool loaded = true;
        }

        static int lastHandle;
        static readonly List<string> names = new List<string>();
        static readonly List<Info> loaded = new List<Info>();
        internal static Info active = Make("");
        internal static readonly Info dontDestroy = new Info { handle = -1, name = "DontDestroyOnLoad", buildIndex = -1 };
        // SceneManager.LoadScene/LoadSceneAsync calls, carried out at the start of the next frame.
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> queued = new List<(string, LoadSceneMode, AsyncOperation)>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => loaded.Count;
        public static Scene GetActiveScene() => new Scene(active);
        public static Scene GetSceneAt(int index) => new Scene(loaded[index]);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => queued.Add((sceneName, mode, null));
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            queued.Add((sceneName, mode, op));
            return op;
        }

        static Info Make(string name)
        {
            int index = names.IndexOf(name);
            if (index < 0) names.Add(name);
            // buildIndex is the order in which a name was first made here, so the starting empty
            // scene gets 0; Unity takes it from the build settings instead.
            var info = new Info { handle = ++lastHandle, name = name, buildIndex = index < 0 ? names.Count - 1 : index };
            loaded.Add(info);
            return info;
        }

        internal static void RunQueued()
        {
            var now = queued.ToArray();
            queued.Clear();
            foreach (var q in now)
            {
                Load(q.name, q.mode);
                q.op?.Finish();
            }
        }

        // Loads a scene at once: in Single mode the old scenes' objects are destroyed (not those kept with DontDestroyOnLoad).
        internal static void Load(string name, LoadSceneMode mode)
        {
            Info old = active;
            if (mode == LoadSceneMode.Single)
                foreach (Info s in loaded.ToArray())
                {
                    foreach (GameObject root in new Scene(s).GetRootGameObjects()) Object.DestroyNow(root);
                    s.loaded = false;
                    loaded.Remove(s);
                    sceneUnloaded?.Invoke(new Scene(s));
                }
            // Any name makes a new, empty scene here, unlike Unity, which loads only scenes in the
            // build settings and fails for other names.
            Info made = Make(name);
            active = made;
            StandIn.Driver.Build(name);
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(new Scene(old), new Scene(made));
            else active = old;
            sceneLoaded?.Invoke(new Scene(made), mode);
        }
    }
}
