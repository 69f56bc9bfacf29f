using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using DG.Tweening;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GalroBex {

    internal static class Hitmarkers {
        internal static bool Hidden => GalroBexPlugin.HideHitmarkers.Value;

        struct Marker {
            public Graphic  Graphic;
            public ColorSetting Color;
        }
        private static readonly List<Marker> Waiting = new List<Marker>();
        private static bool _listening;

        internal static void Install() {
            GameHook.Add(typeof(ShortcutExtensions), "DOPunchScale", new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(int), typeof(float) },
                typeof(Hitmarkers), null, nameof(PunchPostfix), () => true);

            /* Changing a knob redoes the ones already on screen, because the scaling
             * is made once when a marker is built. */
            GalroBexPlugin.HitmarkerWidth.SettingChanged  += (sender, args) => GameHook.RefreshAll();

            /* Rebuilding costs a sprite search and a handful of image instances, so
             * the live knobs wait for the last tick rather than paying it per step. */
            ConfigEntryBase[] knobs = { GalroBexPlugin.HitmarkerWidth, GalroBexPlugin.HitmarkerLength, GalroBexPlugin.HitmarkerGap, GalroBexPlugin.HitmarkerEnds };
            foreach (ConfigEntryBase knob in knobs) {
                knob.ConfigFile.SettingChanged += (sender, args) => {
                    // SettingChanged on the config file fires for every entry in it, so only this
                    // knob's own change counts. Each change pushes the deadline 0.3 s past the
                    // latest tick, so dragging a slider prepares once, after it stops.
                    if (ReferenceEquals(args.ChangedSetting, knob)) _prepareAt = Time.unscaledTime + 0.3f;
                };
            }
            Host.Add<PrepareClock>();
            GalroBexPlugin.HitmarkerPop.SettingChanged      += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.HeadPopLikeBody.SettingChanged   += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.HideHitmarkers.SettingChanged    += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.HitmarkerGap.SettingChanged      += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.HitmarkerLength.SettingChanged   += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.HitmarkerEnds.SettingChanged     += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.BodyshotColor.Changed            += GameHook.RefreshAll;
            GalroBexPlugin.HeadshotColor.Changed            += GameHook.RefreshAll;
        }

        /* The recolour is applied just before the canvases render, so it lands after
         * the game has set the marker's colour for the frame. */
        private static readonly Canvas.WillRenderCanvases PaintNow = Paint;

        private static void PaintSoon(Graphic graphic, ColorSetting color) {
            Waiting.Add(new Marker { Graphic = graphic, Color = color });
            // Only one subscription at a time; a second one would run Paint twice in a frame.
            if (_listening) return;

            // The stored delegate is added so the later removal matches it.
            Canvas.preWillRenderCanvases += PaintNow;
            _listening = true;
        }

        internal static void PrepareSoon() {
            // Due now: the next PrepareClock update runs Prepare.
            _prepareAt = Time.unscaledTime;
        }

        /* DOPunchScale runs for every punched transform, not only hitmarkers; only a
         * child of the pause manager counts as one here. */
        internal static bool IsHitmarker(Transform t) {
            if (t == null) return false;
            PauseManager pm = PauseManager.Instance;
            // Only a direct child counts; deeper descendants do not.
            return pm != null && t.parent == pm.transform;
        }

        private static void PunchPostfix(Transform target, Vector3 punch, float duration, int vibrato, float elasticity, object __result) {
            try {
                // Re-punching below calls DOPunchScale again, which runs this postfix again; the
                // flag makes that inner call pass through untouched instead of scaling or
                // re-punching a second time.
                if (_repunching || !IsHitmarker(target)) return;

                if (Hidden) {
                    Tween dead = __result as Tween;
                    if (dead != null) dead.Kill();
                    target.gameObject.SetActive(false);
                    return;
                }

                if (Still) {
                    Tween t = __result as Tween;
                    if (t != null) t.Kill();
                    // Added only once per marker.
                    if (target.GetComponent<FadeOut>() == null) target.gameObject.AddComponent<FadeOut>();
                }

                // A punch wider than 2 on x is taken as a head hit.
                bool isHead = punch.x > 2f;
                bool dark = IsDarkMarker(target);              /* dark replaces the whole tint */
                ColorSetting want = isHead ? GalroBexPlugin.HeadshotColor : GalroBexPlugin.BodyshotColor;
                // A dark marker is reshaped to the common marker before resizing, so the sizing
                // works from the common sprite.
                if (dark) MatchCommon(target);

                float pop = Pop;
                bool headShrunk = isHead && GalroBexPlugin.HeadPopLikeBody.Value;
                // With HeadShrink at 2.5, a punch of 3 on x becomes 1.2.
                if (headShrunk) punch /= HeadShrink;
                if (Resized()) {
                    var img = target.GetComponent<Image>();
                    GapKept.Made used = img != null && img.sprite != null
                        ? GapKept.Apply(img, Width, Gap, Length, ScreenPx(target.parent, ((RectTransform)target).sizeDelta.x * target.localScale.x))
                        : null;
                    if (used != null) pop *= used.Pop;
                }

                // A pop within 1% of full is left to the game's own tween. Otherwise that tween is
                // killed first so two punches don't fight over the scale. When Still, the tween is
                // already gone and FadeOut handles the marker.
                if ((Mathf.Abs(pop - 1f) > 0.01f || headShrunk) && !Still) {
                    Tween killMe = __result as Tween;
                    if (killMe != null) killMe.Kill();

                    _repunching = true;
                    // The finally clears the flag even if the call throws, so later punches are
                    // not all skipped.
                    try { target.DOPunchScale(punch * pop, duration, vibrato, elasticity); }
                    finally { _repunching = false; }
                }

                Graphic graphic = target.GetComponent<Graphic>();
                /* The color section is switched off and no custom marker - nothing here
                 * touches the colour. */
                if (graphic == null || (want.IsDefault && !dark)) return;

                PaintSoon(graphic, want);
            } catch (Exception reason) {
                GalroBexPlugin.LogErrorOnce(reason, "PunchPostfix");
            }
        }

        /* The marker the game builds with no customisation, which every custom one is
         * rebuilt to match: the one the most differently named weapons point at.
         * Rescanned at most every 5 seconds until one is found. */
        internal static GameObject Common() {
            // Once a marker is found it is returned for good. While none is found, a scan runs at
            // most every 5 seconds, and the starting time of -999 lets the first call scan at
            // once.
            if (_common != null || Time.unscaledTime - _commonScanAt < 5f) return _common;
            _commonScanAt = Time.unscaledTime;

            var names = new Dictionary<GameObject, HashSet<string>>();
            foreach (MonoBehaviour behaviour in Found.Of(typeof(Weapon))) {
                var weapon = (Weapon)behaviour;
                if (weapon == null || weapon.hitMarker == null) continue;
                if (!names.TryGetValue(weapon.hitMarker, out var set)) names[weapon.hitMarker] = set = new HashSet<string>();
                // "(Clone)" is stripped so spawned copies of one weapon count as a single name.
                set.Add(weapon.gameObject.name.Replace("(Clone)", "").Trim());
            }

            int most = 0;
            // Strict greater-than keeps the first of tied markers, in dictionary order.
            foreach (var pair in names) if (pair.Value.Count > most) { most = pair.Value.Count; _common = pair.Key; }
            return _common;
        }

        /* The dark marker replaces the whole tint rather than stacking one on top:
         * tinting its dark line too turns it into a solid near-black bar. */
        private static bool IsDarkMarker(Transform marker) {
            GameObject common = Common();
            if (common == null) return false;
            var img   = marker.GetComponent<Image>();
            var shape = common.GetComponent<Image>();
            // A marker already using the common sprite is the stock one and never counts as dark.
            if (img == null || shape == null || img.sprite == null || img.sprite == shape.sprite) return false;
            Color line = GapKept.LineColor(img.sprite);
            // A line colour of 0.25 in each channel sums to 0.75, so it counts as dark.
            return line.r + line.g + line.b < 0.9f;
        }

        /* Copies the common marker's shape onto one marker: sprite, image type,
         * aspect, size and scale. */
        private static void MatchCommon(Transform marker) {
            GameObject common = Common();
            if (common == null) return;
            Image     img   = marker.GetComponent<Image>();
            Image     shape = common.GetComponent<Image>();
            RectTransform rect  = marker as RectTransform;
            RectTransform model = common.transform as RectTransform;
            if (img == null || shape == null || rect == null || model == null) return;

            // Returns early when the marker already matches, so the copies below are skipped on
            // repeat hits.
            if (img.sprite == shape.sprite && rect.sizeDelta == model.sizeDelta && marker.localScale == common.transform.localScale) return;
            img.sprite          = shape.sprite;
            img.type            = shape.type;
            img.preserveAspect  = shape.preserveAspect;
            rect.sizeDelta      = model.sizeDelta;
            marker.localScale   = common.transform.localScale;
        }

        private static GameObject _common;
        private static float _commonScanAt = -999f;
        private static bool _repunching;
        /// <summary>
        /// -1 means no prepare is pending.
        /// </summary>
        private static float _prepareAt = -1f;

        /* Builds the resized sprites for every known marker ahead of the first hit,
         * and returns how many were made or found ready. */
        internal static int Prepare() {
            if (Hidden) return 0;    /* nothing to size, and sizing would un-hide them */
            bool on = Resized();
            float gap = Gap;
            Common();

            var found = new HashSet<GameObject>();
            foreach (MonoBehaviour b in Found.Of(typeof(Weapon))) {
                var weapon = (Weapon)b;
                if (weapon != null && weapon.hitMarker != null) found.Add(weapon.hitMarker);
            }
            /* Projectiles carry their own marker reference; behaviours are found the
             * usual way, anything else through all loaded objects. */
            foreach (var kind in ProjectileMarkers) {
                if (kind.Value == null) continue;
                bool isBehaviour = typeof(MonoBehaviour).IsAssignableFrom(kind.Key);
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only
                // scene objects.
                IEnumerable all = isBehaviour ? (IEnumerable)Found.Of(kind.Key) : Resources.FindObjectsOfTypeAll(kind.Key);
                foreach (Object holder in all) {
                    GameObject marker = null;
                    // A failed read is logged once and that holder is skipped.
                    try { marker = kind.Value.GetValue(holder) as GameObject; }
                    catch (Exception reason) { GalroBexPlugin.LogErrorOnce(reason, "Prepare"); }
                    if (marker != null) found.Add(marker);
                }
            }

            /* One per sprite and on-screen size - two weapons can share a sprite and
             * differ in size. */
            PauseManager pm = PauseManager.Instance;
            var seen = new HashSet<long>();
            int n = 0;
            foreach (GameObject hm in found) {
                var img = hm.GetComponent<Image>();
                var rect = hm.transform as RectTransform;
                if (img == null || img.sprite == null || rect == null) continue;
                // Without a pause manager, ScreenPx falls back to the stored ratio or the screen
                // height.
                float needSize = ScreenPx(pm != null ? pm.transform : null, rect.sizeDelta.x * hm.transform.localScale.x);
                // The sprite id sits above bit 16 and the size rounded to whole pixels fills the
                // low bits, so sizes within half a pixel of each other share one entry.
                if (!seen.Add(((long)img.sprite.GetInstanceID() << 16) ^ Mathf.RoundToInt(needSize))) continue;
                GapKept.LineColor(img.sprite);
                // Nothing is counted when the size settings are stock.
                if (on && GapKept.Get(img.sprite, Width, gap, Length, needSize) != null) n++;
            }
            return n;
        }

        private const float HeadShrink = 2.5f;

        /* How many real pixels a marker's own size spans right now - read from layout
         * rather than inferred from the resolution.
         *
         * Kept across a bad reading: the last good pixels-per-unit ratio is reused. */
        internal static float ScreenPx(Transform parent, float units) {
            float px = 0f;
            try {
                if (parent != null) {
                    var canvas = parent.GetComponentInParent<Canvas>();
                    Canvas root = canvas != null ? canvas.rootCanvas : null;
                    /* An overlay canvas has no camera; others project through their own. */
                    Camera cam = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
                    Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, parent.TransformPoint(Vector3.zero));
                    Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, parent.TransformPoint(new Vector3(units, 0f, 0f)));
                    px = Vector2.Distance(a, b);
                }
            } catch { px = 0f; }

            // Readings under 4 or from 4000 pixels up are not trusted. A good one also sets the
            // ratio: 150 px over 100 units stores 1.5.
            if (px >= 4f && px < 4000f) {
                // The floor on units keeps the ratio from dividing by zero.
                _lastPx = px / Mathf.Max(units, 0.01f);
                return px;
            }
            /* Before any good reading, fall back to the screen height against 1080. */
            return (_lastPx > 0f ? _lastPx : Screen.height / 1080f) * units;
        }

        /* Factors default to 1 and are clamped. */
        internal static float Width => Mathf.Clamp(GalroBexPlugin.HitmarkerWidth.Value, WidthLow, HitmarkerMax);
        internal static float Length => Mathf.Clamp(GalroBexPlugin.HitmarkerLength.Value, LineLow, HitmarkerMax);
        internal static float Gap => Mathf.Clamp(GalroBexPlugin.HitmarkerGap.Value, 0f, HitmarkerMax);
        /* How much of the animated size the punch keeps. */
        private static float Pop => Mathf.Clamp01(GalroBexPlugin.HitmarkerPop.Value);
        internal static bool  Still => Pop <= 0f;     /* nothing to animate at all */
        private const float HitmarkerMax = 3f;
        /* A marker can thin, but not disappear entirely. */
        private const float WidthLow = 0.2f;
        private const float LineLow = 0.1f;

        /* True when the size setting asks for anything other than the stock marker. */
        internal static bool Resized() => GalroBexPlugin.HitmarkerEnds.Value != GalroBexPlugin.LineEnds.Default || Mathf.Abs(Length - 1f) > 0.001f || Mathf.Abs(Width - 1f) > 0.001f || Mathf.Abs(Gap - 1f) > 0.001f;

        /* For a marker shown without its pop: holds it, fades it out, then removes it. */
        private sealed class FadeOut : MonoBehaviour {
            private const float Hold = 0.20f;
            private const float Fade = 0.10f;
            private float born;
            private CanvasRenderer cr;

            private void Awake() { born = Time.time; cr = GetComponent<CanvasRenderer>(); }

            private void Update() {
                // Time.time is scaled, so the hold and fade stretch with the game's time scale.
                float age = Time.time - born;
                if (age >= Hold + Fade) {
                    // Removes the whole marker object, not just this component.
                    Destroy(gameObject);
                    return;
                }
                // Alpha falls from 1 to 0 over 0.1 s after a 0.2 s hold; at age 0.25 it is 0.5.
                if (age > Hold && cr != null) cr.SetAlpha(1f - (age - Hold) / Fade);
            }
        }

        private static readonly Dictionary<Type, FieldInfo> ProjectileMarkers = new Dictionary<Type, FieldInfo> {
            { typeof(PredictedProjectile), AccessTools.Field(typeof(PredictedProjectile), "hitMarker") },
            { typeof(ShrapnelBallistic),   AccessTools.Field(typeof(ShrapnelBallistic),   "hitMarker") },
            { typeof(ProximityMine),       AccessTools.Field(typeof(ProximityMine),       "hitMarker") },
        };

        private static void Paint() {
            try {
                /* The marker's current alpha is kept; only the colour is replaced. */
                foreach (Marker mark in Waiting) {
                    if (mark.Graphic == null) continue;
                    Color want = mark.Color.Color;
                    // A colour alpha of 0.8 on a marker currently at 0.5 gives 0.4.
                    mark.Graphic.color = new Color(want.r, want.g, want.b, want.a * mark.Graphic.color.a);
                }
            } catch (Exception reason) {
                GalroBexPlugin.LogErrorOnce(reason, "Paint");
            } finally {
                // Runs even after an error: the queue empties and the handler detaches, so Paint
                // runs once per frame that has queued markers.
                Waiting.Clear();
                Canvas.preWillRenderCanvases -= PaintNow;
                _listening = false;
            }
        }

        private static float _lastPx;

        /* Drops old sprite copies and runs a delayed Prepare once the knobs settle. */
        private sealed class PrepareClock : MonoBehaviour {
            private void Update() {
                // Old copies are dropped every frame, whether or not a prepare is due.
                if (GapKept.AnyDoomed) GapKept.DropOld();
                if (_prepareAt < 0f || Time.unscaledTime < _prepareAt) return;
                // Cleared before running, so a throwing Prepare is not retried every frame.
                _prepareAt = -1f;
                try { Prepare(); }
                catch (Exception reason) { GalroBexPlugin.LogErrorOnce(reason, "Update"); }
            }
        }

    }
}
