// Stand-in for the SpawnViewer plug-in (another mod, not available here): lists the map's spawn points in a panel
// that F8 shows and hides.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SpawnViewer
{
    [BepInPlugin("examplemodder.straftat.spawnviewer", "SpawnViewer", "2.1.0")]
    public class SpawnViewerPlugin : BaseUnityPlugin
    {
        private bool _refreshRequested;
        private bool _uiVisible;
        public readonly List<Vector3> Spawns = new List<Vector3>();

        private void Awake() { SceneManager.sceneLoaded += (scene, mode) => RefreshPostfix(); }

        // After the game's spawns change: every loaded object is searched for spawn points.
        public void RefreshPostfix()
        {
            Spawns.Clear();
            Collect(Object.FindObjectsOfType<Transform>());
        }

        // A refresh asked for: only the map's own objects are looked through.
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F8)) _uiVisible = !_uiVisible;
            if (!_refreshRequested) return;
            _refreshRequested = false;
            Spawns.Clear();
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) Collect(root.GetComponentsInChildren<Transform>(true));
        }

        private void Collect(Transform[] found)
        {
            foreach (Transform t in found)
                if (t.name.StartsWith("Spawn")) Spawns.Add(t.position);
        }

        private void OnGUI()
        {
            if (_uiVisible) GUI.Label(new Rect(10f, 40f, 300f, 25f), Spawns.Count + " spawn points");
        }
    }
}
