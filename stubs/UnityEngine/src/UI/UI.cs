// Stand-in for Unity UI (UnityEngine.UI graphics and selectables, EventSystems) and the engine's Canvas,
// CanvasGroup, CanvasRenderer and RectTransformUtility (the engine is not available here): values are kept,
// nothing is drawn; texts are listed by StandIn.Driver.ScreenText().
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases preWillRenderCanvases;
        private float _scale = 1f;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public bool pixelPerfect { get; set; }

        /// <summary>The top-most canvas among this one and its parents.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>The root canvas's; a screen-space root with an enabled "scale with screen size" CanvasScaler
        /// gets it from the screen and the reference resolution, as the scaler sets it.</summary>
        public float scaleFactor
        {
            get
            {
                Canvas root = rootCanvas;
                if (root != this) return root.scaleFactor;
                var s = GetComponent<CanvasScaler>();
                // Only the width-or-height match is modelled: the scaler's screen match mode and
                // the ConstantPhysicalSize mode are not read, and those cases give the stored
                // value, where Unity's scaler sets one from them.
                if (renderMode == RenderMode.WorldSpace || s == null || !s.enabled || s.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) return _scale;
                float w = MathF.Log2(Screen.width / s.referenceResolution.x), h = MathF.Log2(Screen.height / s.referenceResolution.y);
                return MathF.Pow(2f, w + (h - w) * s.matchWidthOrHeight);
            }
            set { _scale = value; }
        }

        internal static void WillRender() { preWillRenderCanvases?.Invoke(); }
    }

    public sealed class CanvasGroup : Behaviour
    {
        /// <summary>
        /// These values are only stored: Unity multiplies child graphics' alpha by alpha and uses
        /// the other two to turn off interaction and raycasts below the group.
        /// </summary>
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        private float _alpha = 1f;
        public float GetAlpha() { return _alpha; }
        public void SetAlpha(float alpha) { _alpha = alpha; }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen pixels (bottom-left origin): the point itself without a camera (an overlay canvas),
        /// else its perspective projection through the camera.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 p = cam.transform.InverseTransformPoint(worldPoint);
            // A point behind the camera gives NaN here, and the camera is always treated as
            // perspective over the whole screen; Unity projects such points too and honours
            // orthographic cameras and the camera's viewport.
            if (p.z <= 0f) return new Vector2(float.NaN, float.NaN);
            float t = MathF.Tan(cam.fieldOfView * 0.5f * MathF.PI / 180f) * p.z, aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
            return new Vector2((0.5f + p.x / (t * aspect) * 0.5f) * Screen.width, (0.5f + p.y / t * 0.5f) * Screen.height);
        }

        /// <summary>The screen point in the rect's local space (on the rect's plane); false when it cannot be placed there.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Vector3 world = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            if (cam != null)
            {
                // the ray through the pixel, met with the rect's plane (the plane facing the camera at the rect's depth)
                float depth = cam.transform.InverseTransformPoint(rect.position).z;
                // The plane here faces the camera; Unity meets the ray with the rect's own plane,
                // so a tilted rect gives other points.
                if (depth <= 0f) return false;
                float t = MathF.Tan(cam.fieldOfView * 0.5f * MathF.PI / 180f) * depth, aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
                world = cam.transform.TransformPoint(new Vector3((screenPoint.x / Screen.width * 2f - 1f) * t * aspect, (screenPoint.y / Screen.height * 2f - 1f) * t, depth));
            }
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();
        /// <summary>The first enabled EventSystem.</summary>
        public static EventSystem current => Systems.Count > 0 ? Systems[0] : null;
        public bool sendNavigationEvents { get; set; } = true;
        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Only the field is set; Unity also sends deselect and select events to the old and new
        /// objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        protected override void OnEnable() { base.OnEnable(); Systems.Add(this); }
        protected override void OnDisable() { Systems.Remove(this); base.OnDisable(); }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material _default;
        private Material _material;
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        /// <summary>The set material, else the shared default UI material.</summary>
        public virtual Material material
        {
            get => _material != null ? _material : _default != null ? _default : (_default = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });
            set => _material = value;
        }
        public virtual Texture mainTexture => null;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public override Texture mainTexture => sprite != null ? sprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public override Texture mainTexture => texture;
    }

    public struct ColorBlock
    {
        public float fadeDuration { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        private static readonly List<Selectable> Enabled = new List<Selectable>();
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = new ColorBlock { fadeDuration = 0.1f };

        protected override void OnEnable() { base.OnEnable(); if (!Enabled.Contains(this)) Enabled.Add(this); }
        protected override void OnDisable() { Enabled.Remove(this); base.OnDisable(); }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// Nothing here raises onClick; Unity invokes it on a pointer click or submit while the
        /// button is active and interactable.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public enum ToggleTransition { None, Fade }
        public class ToggleEvent : UnityEvent<bool> { }
        private bool _on;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic { get; set; }
        public ToggleTransition toggleTransition { get; set; } = ToggleTransition.Fade;
        /// <summary>A change calls onValueChanged.</summary>
        public bool isOn { get => _on; set { if (_on == value) return; _on = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) { _on = value; }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        private float _value;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        /// <summary>Kept between minValue and maxValue (whole when wholeNumbers); a change calls onValueChanged.</summary>
        public float value { get => Fit(_value); set { float v = Fit(value); if (v == Fit(_value)) return; _value = v; onValueChanged.Invoke(v); } }
        public void SetValueWithoutNotify(float input) { _value = Fit(input); }
        private float Fit(float v)
        {
            v = MathF.Max(MathF.Min(minValue, maxValue), MathF.Min(MathF.Max(minValue, maxValue), v));
            return wholeNumbers ? MathF.Round(v) : v;
        }
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = "";
        /// <summary>Whether the field is the EventSystem's selected object.</summary>
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }

    public class Dropdown : Selectable
    {
        public float alphaFadeSpeed { get; set; } = 0.15f;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour { }
}
