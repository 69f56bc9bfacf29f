// Stand-in for the STREPLAY replay plug-in (its build is not available here): the replay player with its cameras,
// the replay HUD, and the viewmodel values other mods hand it.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Streplay
{
    [BepInPlugin("1nf.streplay", "STREPLAY", "1.0.0")]
    public class StreplayPlugin : BaseUnityPlugin
    {
    }

    // Plays a recorded round back through its own head camera and weapon camera.
    public class ReplayPlayer : MonoBehaviour
    {
        public static ReplayPlayer Instance;
        public Camera _cam;
        public Camera _weaponCam;

        public static bool Active => Instance != null && Instance.isActiveAndEnabled;

        // Starts a replay: the player and its cameras (the weapon camera takes the given viewmodel FOV), then its HUD.
        public static ReplayPlayer Play()
        {
            Stop();
            var go = new GameObject("ReplayPlayer");
            Instance = go.AddComponent<ReplayPlayer>();
            Instance._cam = new GameObject("ReplayCamera").AddComponent<Camera>();
            Instance._cam.transform.SetParent(go.transform, false);
            Instance._weaponCam = new GameObject("ReplayWeaponCamera").AddComponent<Camera>();
            Instance._weaponCam.transform.SetParent(Instance._cam.transform, false);
            if (KestrelViewmodels._looked && KestrelViewmodels._fov != null) Instance._weaponCam.fieldOfView = KestrelViewmodels._fov.Value;
            // The weapon camera moves opposite the given offset, so the weapon shows moved by it.
            if (KestrelViewmodels._looked && KestrelViewmodels._x != null)
                Instance._weaponCam.transform.localPosition = -new Vector3(KestrelViewmodels._x.Value, KestrelViewmodels._y.Value, KestrelViewmodels._z.Value);
            HudReplay.Bind();
            return Instance;
        }

        public static void Stop()
        {
            if (Instance != null) Object.DestroyImmediate(Instance.gameObject);
            Instance = null;
        }
    }

    // The viewmodel values a viewmodel mod hands to replays (set by reflection).
    public static class KestrelViewmodels
    {
        public static ConfigEntry<bool> _hideWeapon, _hideArms, _mirror;
        public static ConfigEntry<float> _fov, _x, _y, _z;
        public static bool _looked;
    }

    // The replay's HUD: the game's HUD, bound to the replay when it starts.
    public static class HudReplay
    {
        public static PauseManager Hud;

        public static void Bind()
        {
            Hud = PauseManager.Instance;
        }
    }
}
