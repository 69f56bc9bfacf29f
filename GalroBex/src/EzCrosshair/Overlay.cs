using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EzCrosshair
{
    /// <summary>
    /// Draws the chosen picture, centred, on its own overlay canvas.
    /// </summary>
    internal sealed class Overlay : MonoBehaviour
    {
        void Make()
        {
            // Built on the first frame the crosshair must show, and kept from then on.
            _root = new GameObject("ezCrosshair") { };
            DontDestroyOnLoad(_root);
            _canvas = _root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.pixelPerfect = true;
            _canvas.sortingOrder = 1; // set to the game's canvas, see LateUpdate

            var go = new GameObject("Crosshair", typeof(RectTransform));
            go.transform.SetParent(_root.transform, false);
            _image = go.AddComponent<RawImage>();
            _image.raycastTarget = false;
            var rt = _image.rectTransform;
            // Anchored at the bottom-left corner, so anchoredPosition is measured from the
            // screen's corner.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero; // positioned by its corner, see LateUpdate
            _image.enabled = false; // shows only when the game's one does
            _shown = null;
        }

        // Only while the game's crosshair is there too.
        private void LateUpdate()
        {
            // Hits are watched every frame, even while the crosshair is hidden.
            Hits.Watch();
            bool show = ShouldShow();

            if (_image == null)
            {
                if (!show) return;
                Make();
                // This makes the check below enable the image and mark it dirty.
                _showing = false;
            }
            if (show != _showing)
            {
                _showing = show;
                _image.enabled = show;
                if (show) Dirty = true;
            }
            if (!show) return;

            bool flash = Hits.Flashing();
            if (flash != _flash) { _flash = flash; Dirty = true; }

            // Every 16th shown frame. The mask still works after the counter wraps past int's
            // maximum.
            if ((++_tick & 15) == 0) Dirty = true; // the HUD size and the sorting order are polled

            if (!Dirty) return;
            Dirty = false;

            // Crosshair.Instance and its image were found non-null by ShouldShow this frame.
            var game = Crosshair.Instance.image;
            var canvas = game.canvas;
            int sorting = canvas != null ? canvas.rootCanvas.sortingOrder : 0;
            if (_canvas.sortingOrder != sorting) _canvas.sortingOrder = sorting; // the same as the game's canvas

            var tex = Pictures.Get(EzCrosshairPlugin.Pick.Value);
            // A missing picture hides the image. The next frame shows it again and gets the same
            // cached null.
            if (tex == null) { _image.enabled = false; _showing = false; return; }

            if (_image.texture != tex) _image.texture = tex;
            Color tint = flash ? EzCrosshairPlugin.HitTint.Value : EzCrosshairPlugin.Tint.Value;
            if (_image.color != tint) _image.color = tint;

            float scale = Mathf.Clamp(EzCrosshairPlugin.Scale.Value, 0f, 2f);
            // Size and position are redone only when the pick, the scale or the screen size
            // changes.
            if (_shown != EzCrosshairPlugin.Pick.Value || scale != _scale || Screen.width != _screenW || Screen.height != _screenH)
            {
                _shown = EzCrosshairPlugin.Pick.Value;
                _scale = scale; _screenW = Screen.width; _screenH = Screen.height;
                var size = ScreenSize(tex, scale);
                int w = size.x, h = size.y;
                var rt = _image.rectTransform;
                float cs = _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
                // Screen pixels become canvas units. On 1920x1080, a 10-pixel picture at scale 1
                // is 10x10 with its corner at (955, 535). Floor keeps that corner on a whole
                // pixel.
                rt.sizeDelta = new Vector2(w, h) / cs;
                rt.anchoredPosition = new Vector2(Mathf.Floor((Screen.width - w) / 2f), Mathf.Floor((Screen.height - h) / 2f)) / cs;
            }
        }

        // A pixel of the picture is this many screen pixels at scale 1 on a 1080p screen.
        public static Vector2Int ScreenSize(Texture2D tex, float scale)
        {
            // Scale 1 on a 1440p screen gives 1.333, so a 10-pixel picture becomes 13 pixels.
            float pixel = scale * Screen.height / 1080f;
            return new Vector2Int(Mathf.RoundToInt(tex.width * pixel), Mathf.RoundToInt(tex.height * pixel));
        }

        // One place for the ways the game's crosshair being there is read, so the mod's own
        // one is there exactly when that one is.
        static bool ShouldShow() { return WhyHidden() == null; }

        // Why the crosshair is hidden, or null when it shows.
        static string WhyHidden()
        {
            if (!EzCrosshairPlugin.On.Value) return "turned off";
            var game = Crosshair.Instance;
            if (game == null || game.image == null) return "no game crosshair yet";
            if (!game.isActiveAndEnabled) return "the game's crosshair is switched off";
            if (game.player == null) return "no player";
            if (game.image.canvas == null || !game.image.canvas.isActiveAndEnabled) return "the game's HUD is switched off";
            if (InMainMenu()) return "main menu";
            if (Camera.main != null) return "dead or watching";
            // Hidden only when the scope has swapped in the invisible sprite, unless Show While
            // Scoped is on.
            if (game.canScopeAim && game.aimCrosshair != null && game.player.isAiming && game.image.sprite == game.invisibleCrosshair && !EzCrosshairPlugin.ShowScoped.Value) return "scoped";
            return null;
        }

        static bool _sceneHooked, _mainMenu;

        public static bool InMainMenu()
        {
            // Read once on the first call; from then on the flag follows every change of active
            // scene.
            if (!_sceneHooked) { _sceneHooked = true; _mainMenu = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainMenu";
                UnityEngine.SceneManagement.SceneManager.activeSceneChanged += (from, to) => _mainMenu = to.name == "MainMenu"; }
            return _mainMenu;
        }
        private GameObject _root;
        private Canvas _canvas;
        private RawImage _image;
        private string _shown;
        private float _scale = -1f;
        private int _screenW, _screenH;
        private bool _showing; // the last show decision
        /// <summary>
        /// Static, so a setting change reaches the overlay. It starts true, so the first shown
        /// frame is drawn.
        /// </summary>
        internal static bool Dirty = true;
        private bool _flash;
        private int _tick;
    }
}
