/*
 * Restyles the game's hit markers by attaching a postfix to DOTween's DOPunchScale that acts only
 * when the punched transform is a direct child of the PauseManager's transform. For such a marker
 * the postfix can hide it, swap the punch for a fixed hold-then-fade, recolor it, reshape it
 * through GapKept and re-issue the punch scaled by a pop factor. A flag stops the re-issued punch
 * from being handled a second time. Colors are not written at once: markers are queued and painted
 * in one pass just before canvases render. A PrepareClock component watches a shared deadline and
 * runs Prepare, which walks weapon and projectile marker objects ahead of the first hit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using DG.Tweening;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GalroBex
{
    internal static class Hitmarkers
    {
        internal static void Install()
        {
            // Targets the five-argument DOPunchScale(Transform, Vector3, float, int, float)
            // overload, with PunchPostfix as the method GameHook attaches and Needed passed along.
            GameHook.Add(typeof(ShortcutExtensions), "DOPunchScale",
                new Type[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(int), typeof(float) },
                typeof(Hitmarkers), null, "PunchPostfix", Needed);

            GalroBexPlugin.HitmarkerWidth.SettingChanged += (sender, args) => GameHook.RefreshAll();
            // For the four shape settings, each change moves _prepareAt to 0.3 seconds ahead, so a
            // burst of edits keeps pushing the deadline and Prepare runs once after the edits
            // stop.
            ConfigEntryBase[] fixedAt = { GalroBexPlugin.HitmarkerWidth, GalroBexPlugin.HitmarkerLength, GalroBexPlugin.HitmarkerGap, GalroBexPlugin.HitmarkerEnds };
            foreach (ConfigEntryBase entry in fixedAt)
            {
                // The handler sits on the whole ConfigFile and fires for every setting in it, so
                // it checks the changed setting by reference; each lambda captures its own loop
                // `entry`.
                entry.ConfigFile.SettingChanged += (object sender, SettingChangedEventArgs args) =>
                {
                    if (ReferenceEquals(args.ChangedSetting, entry))
                    {
                        _prepareAt = Time.unscaledTime + 0.3f;
                    }
                };
            }
            // PrepareClock is the component that acts on _prepareAt and on GapKept's pending
            // drops.
            Host.Add<PrepareClock>();

            // These settings only ask GameHook to refresh; they do not move the Prepare deadline.
            GalroBexPlugin.HitmarkerPop.SettingChanged += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.StaticHitmarkers.SettingChanged += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.HeadPopLikeBody.SettingChanged += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.HideHitmarkers.SettingChanged += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.HitmarkerGap.SettingChanged += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.HitmarkerLength.SettingChanged += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.HitmarkerEnds.SettingChanged += (sender, args) => GameHook.RefreshAll();
            GalroBexPlugin.BodyshotColor.Changed += GameHook.RefreshAll;
            GalroBexPlugin.HeadshotColor.Changed += GameHook.RefreshAll;
            GalroBexPlugin.ShotgunHitmarkerColor.Changed += GameHook.RefreshAll;
        }

        private static bool Needed()
        {
            return true;
        }

        /// <summary>
        /// Runs each frame: it first drops old GapKept entries when any are pending, then runs
        /// Prepare once after the deadline has passed.
        /// </summary>
        private sealed class PrepareClock : MonoBehaviour
        {
            private void Update()
            {
                if (GapKept.AnyDoomed)
                {
                    GapKept.DropOld();
                }
                if (_prepareAt < 0f || Time.unscaledTime < _prepareAt)
                {
                    return;
                }
                // The deadline is cleared before Prepare runs, so a Prepare that throws is logged
                // once and is not retried every frame.
                _prepareAt = -1f;
                try
                {
                    Prepare();
                }
                catch (Exception e)
                {
                    GalroBexPlugin.LogErrorOnce(e, "Update");
                }
            }
        }

        /// <summary>
        /// Sets the deadline to the current time, so Prepare runs on the next PrepareClock Update.
        /// </summary>
        internal static void PrepareSoon()
        {
            _prepareAt = Time.unscaledTime;
        }

        /// <summary>
        /// A transform counts as a hit marker when its direct parent is the PauseManager instance's
        /// transform; it is false for null or when no PauseManager exists.
        /// </summary>
        internal static bool IsHitmarker(Transform t)
        {
            if (t == null)
            {
                return false;
            }
            PauseManager p = PauseManager.Instance;
            return p != null && t.parent == p.transform;
        }

        /// <summary>
        /// Colors queued by PunchPostfix and applied by Paint, which then empties the list.
        /// </summary>
        private static readonly List<Marker> Waiting = new List<Marker>();

        private struct Marker
        {
            public Graphic Graphic;
            public ColorSetting Color;
        }

        /// <summary>
        /// Tracks whether PaintNow is subscribed, so a burst of hits subscribes it only once.
        /// </summary>
        private static bool _listening;
        /// <summary>
        /// Unscaled time after which PrepareClock runs Prepare; -1 means nothing is pending.
        /// </summary>
        private static float _prepareAt = -1f;
        /// <summary>
        /// Set while PunchPostfix issues its own DOPunchScale, so the nested postfix call returns
        /// at once instead of recursing.
        /// </summary>
        private static bool _repunching;
        private static GameObject _common;
        /// <summary>
        /// While no common marker has been found, Common rescans at most once every 5 seconds of
        /// unscaled time.
        /// </summary>
        private static float _commonScanAt = -999f;

        /// <summary>
        /// Reflected private "hitMarker" fields on projectile types; AccessTools.Field gives null
        /// when a field is absent, and Prepare skips those entries.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> ProjectileMarkers = new Dictionary<Type, FieldInfo>
        {
            { typeof(PredictedProjectile), AccessTools.Field(typeof(PredictedProjectile), "hitMarker") },
            { typeof(ShrapnelBallistic), AccessTools.Field(typeof(ShrapnelBallistic), "hitMarker") },
            { typeof(ProximityMine), AccessTools.Field(typeof(ProximityMine), "hitMarker") }
        };

        /// <summary>
        /// Used instead of the punch when Still is set: the marker stays fully visible for 0.2 s,
        /// fades linearly over 0.1 s, then its GameObject is destroyed. At age 0.25 the alpha is 1
        /// - 0.05/0.1 = 0.5. It uses scaled Time.time.
        /// </summary>
        private sealed class FadeOut : MonoBehaviour
        {
            private const float Hold = 0.2f;

            private const float Fade = 0.1f;

            private float born;

            private CanvasRenderer cr;

            private void Awake()
            {
                born = Time.time;
                cr = GetComponent<CanvasRenderer>();
            }

            private void Update()
            {
                float age = Time.time - born;
                if (age >= (Hold + Fade))
                {
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }
                if (age > Hold && cr != null)
                {
                    cr.SetAlpha(1f - (age - Hold) / Fade);
                }
            }
        }

        /// <summary>
        /// Order matters: hide and still handling run first, then color choice, sprite matching,
        /// reshaping, re-punching, and finally queueing the color.
        /// </summary>
        private static void PunchPostfix(Transform target, Vector3 punch, float duration, int vibrato, float elasticity, object __result)
        {
            try
            {
                if (_repunching || !IsHitmarker(target))
                {
                    return;
                }
                if (Hidden)
                {
                    Tween hide = __result as Tween;
                    if (hide != null)
                    {
                        hide.Kill();
                    }
                    target.gameObject.SetActive(false);
                    return;
                }
                // Still kills the live tween and adds FadeOut at most once, but the color and
                // shape steps below still run.
                if (Still)
                {
                    Tween live = __result as Tween;
                    if (live != null)
                    {
                        live.Kill();
                    }
                    if (target.GetComponent<FadeOut>() == null)
                    {
                        target.gameObject.AddComponent<FadeOut>();
                    }
                }
                // A punch with x above 2 takes HeadshotColor; otherwise a dark marker takes
                // ShotgunHitmarkerColor and any other marker BodyshotColor.
                bool bullseye = punch.x > 2f;
                bool dark = IsDarkMarker(target);
                ColorSetting color = bullseye ? GalroBexPlugin.HeadshotColor : (dark ? GalroBexPlugin.ShotgunHitmarkerColor : GalroBexPlugin.BodyshotColor);

                bool threat = bullseye && dark;
                // Dark markers are moved onto the common marker's sprite when Still is set, on a
                // dark head hit, or on a non-head hit with a custom color.
                if (dark && (Still || threat || (!bullseye && !color.IsDefault)))
                {
                    MatchCommon(target);
                }

                float pop = Pop;
                // With HeadPopLikeBody, a head punch is divided by 2.5, so a punch x of 2.5
                // becomes 1.0.
                bool descend = bullseye && GalroBexPlugin.HeadPopLikeBody.Value;
                if (descend)
                {
                    punch /= 2.5f;
                }

                // The marker's width in screen pixels is sizeDelta.x times localScale.x, converted
                // by ScreenPx against its parent; any pop factor returned by GapKept multiplies
                // pop.
                if (Resized())
                {
                    Image image = target.GetComponent<Image>();
                    GapKept.Made made = (image != null && image.sprite != null)
                        ? GapKept.Apply(image, Width, Gap, Length, ScreenPx(target.parent, ((RectTransform)target).sizeDelta.x * target.localScale.x))
                        : null;
                    if (made != null)
                    {
                        pop *= made.Pop;
                    }
                }

                // Re-punches when pop differs from 1 by more than 0.01 or the head punch was
                // reduced. Still markers are skipped because their tween is already gone. Example:
                // a punch of (3,3,3) with descend and Pop 0.5 becomes (0.6,0.6,0.6).
                if (((Mathf.Abs(pop - 1f) > 0.01f) || descend) && !Still)
                {
                    Tween poor = __result as Tween;
                    if (poor != null)
                    {
                        poor.Kill();
                    }
                    // The finally block resets the flag even if DOPunchScale throws, so later
                    // punches are not ignored.
                    _repunching = true;
                    try
                    {
                        target.DOPunchScale(punch * pop, duration, vibrato, elasticity);
                    }
                    finally
                    {
                        _repunching = false;
                    }
                }

                // Default colors are left as the game drew them, except on a dark head hit, which
                // is always recolored.
                if (color.IsDefault && !threat)
                {
                    return;
                }
                Graphic g = target.GetComponent<Graphic>();
                if (g == null)
                {
                    return;
                }
                Waiting.Add(new Marker { Graphic = g, Color = color });
                if (!_listening)
                {
                    Canvas.preWillRenderCanvases += PaintNow;
                    _listening = true;
                }
            }
            catch (Exception e)
            {
                GalroBexPlugin.LogErrorOnce(e, "PunchPostfix");
            }
        }

        /// <summary>
        /// Picks the hitMarker object referenced by the most distinct weapon names, with "(Clone)"
        /// stripped and the name trimmed, so copies of one weapon count once. On a tie, the first
        /// entry reaching the highest count wins. The result is cached until Unity reports the
        /// object destroyed.
        /// </summary>
        internal static GameObject Common()
        {
            if (_common != null || Time.unscaledTime - _commonScanAt < 5f)
            {
                return _common;
            }
            _commonScanAt = Time.unscaledTime;
            Dictionary<GameObject, HashSet<string>> owners = new Dictionary<GameObject, HashSet<string>>();
            foreach (Weapon w in Found.Of<Weapon>())
            {
                if (w == null || w.hitMarker == null)
                {
                    continue;
                }
                HashSet<string> names;
                if (!owners.TryGetValue(w.hitMarker, out names))
                {
                    owners[w.hitMarker] = names = new HashSet<string>();
                }
                names.Add(w.gameObject.name.Replace("(Clone)", "").Trim());
            }
            int most = 0;
            foreach (KeyValuePair<GameObject, HashSet<string>> o in owners)
            {
                if (o.Value.Count > most)
                {
                    most = o.Value.Count;
                    _common = o.Key;
                }
            }
            return _common;
        }

        /// <summary>
        /// Markers sharing the common sprite are never dark. Other markers are dark when the
        /// sprite's line color sums below 0.9; for example (0.2,0.2,0.2) sums to 0.6 and counts as
        /// dark.
        /// </summary>
        private static bool IsDarkMarker(Transform marker)
        {
            GameObject common = Common();
            if (common == null)
            {
                return false;
            }
            Image mi = marker.GetComponent<Image>();
            Image ci = common.GetComponent<Image>();
            if (mi == null || ci == null || mi.sprite == null || mi.sprite == ci.sprite)
            {
                return false;
            }
            Color c = GapKept.LineColor(mi.sprite);
            return c.r + c.g + c.b < 0.9f;
        }

        /// <summary>
        /// Gives the marker the common marker's sprite, image type, aspect setting, size and scale,
        /// and does nothing when sprite, size and scale already match.
        /// </summary>
        private static void MatchCommon(Transform marker)
        {
            GameObject common = Common();
            if (common == null)
            {
                return;
            }
            Image mi = marker.GetComponent<Image>();
            Image ci = common.GetComponent<Image>();
            RectTransform mr = marker as RectTransform;
            RectTransform cr = common.transform as RectTransform;
            if (mi == null || ci == null || mr == null || cr == null)
            {
                return;
            }
            if (mi.sprite == ci.sprite && mr.sizeDelta == cr.sizeDelta && marker.localScale == common.transform.localScale)
            {
                return;
            }
            // Both line colors are read before the sprite is replaced. Each tint channel is scaled
            // by own line over common line, so own 0.3, common 0.9 and tint 1 give 0.333. When the
            // common channel is at most 0.01, the tint is multiplied by the own channel instead.
            Color mineLine = GapKept.LineColor(mi.sprite);
            Color otherLine = GapKept.LineColor(ci.sprite);
            Color k = mi.color;
            k.r *= otherLine.r > 0.01f ? mineLine.r / otherLine.r : mineLine.r;
            k.g *= otherLine.g > 0.01f ? mineLine.g / otherLine.g : mineLine.g;
            k.b *= otherLine.b > 0.01f ? mineLine.b / otherLine.b : mineLine.b;
            mi.color = k;
            mi.sprite = ci.sprite;
            mi.type = ci.type;
            mi.preserveAspect = ci.preserveAspect;
            mr.sizeDelta = cr.sizeDelta;
            marker.localScale = common.transform.localScale;
        }

        /// <summary>
        /// Gathers marker objects from weapons and from projectile fields and returns how many
        /// GapKept.Get calls gave a result. It returns 0 when hidden.
        /// </summary>
        internal static int Prepare()
        {
            if (!Needed() || Hidden)
            {
                return 0;
            }
            bool resized = Resized();
            float gap = Gap;
            // Called so the common marker is found before the first hit; the result is not needed
            // here.
            Common();
            HashSet<GameObject> owners = new HashSet<GameObject>();
            foreach (Weapon w in Found.Of<Weapon>())
            {
                if (w != null && w.hitMarker != null)
                {
                    owners.Add(w.hitMarker);
                }
            }
            foreach (KeyValuePair<Type, FieldInfo> entry in ProjectileMarkers)
            {
                if (entry.Value == null)
                {
                    continue;
                }
                // MonoBehaviour types are listed through Found.Of, and other types through
                // Resources.FindObjectsOfTypeAll.
                System.Collections.IEnumerable instances = typeof(MonoBehaviour).IsAssignableFrom(entry.Key)
                    ? (System.Collections.IEnumerable)Found.Of(entry.Key)
                    : Resources.FindObjectsOfTypeAll(entry.Key);
                foreach (UnityEngine.Object instance in instances)
                {
                    GameObject marker = null;
                    try
                    {
                        // A failing field read on one instance leaves marker null and the scan
                        // moves on.
                        marker = entry.Value.GetValue(instance) as GameObject;
                    }
                    catch
                    {
                    }
                    if (marker != null)
                    {
                        owners.Add(marker);
                    }
                }
            }
            PauseManager palette = PauseManager.Instance;

            HashSet<long> made = new HashSet<long>();
            int baked = 0;
            foreach (GameObject owner in owners)
            {
                Image image = owner.GetComponent<Image>();
                RectTransform rt = owner.transform as RectTransform;
                if (image == null || image.sprite == null || rt == null)
                {
                    continue;
                }
                // Pixels are measured against the PauseManager transform, the same parent that
                // IsHitmarker requires of live markers.
                float px = ScreenPx(palette != null ? palette.transform : null, rt.sizeDelta.x * owner.transform.localScale.x);
                // Markers are counted once per pair of sprite and rounded pixel width; sprite id 5
                // with 64 px gives (5 << 16) ^ 64 = 327744.
                long key = ((long)image.sprite.GetInstanceID() << 16) ^ Mathf.RoundToInt(px);
                if (!made.Add(key))
                {
                    continue;
                }
                // Called for every distinct marker, whether or not resizing is on; its return
                // value is unused.
                GapKept.LineColor(image.sprite);
                if (resized && GapKept.Get(image.sprite, Width, gap, Length, px) != null)
                {
                    baked++;
                }
            }
            return baked;
        }

        /// <summary>
        /// Last good pixels-per-unit ratio, used when a measurement fails or falls out of range.
        /// </summary>
        private static float _lastPx;

        internal static bool Hidden
        {
            get
            {
                return GalroBexPlugin.HideHitmarkers.Value;
            }
        }

        /// <summary>
        /// Measures the screen distance between the parent's origin and a point `units` along its
        /// local x. It uses no camera for overlay canvases and the root canvas camera otherwise.
        /// Results from 4 up to 4000 px are kept: 75 px for 50 units stores 1.5, so a later failed
        /// call with 40 units returns 60. Without a stored ratio, a 2160-pixel-high screen gives 2
        /// px per unit.
        /// </summary>
        internal static float ScreenPx(Transform parent, float units)
        {
            float per = 0f;
            try
            {
                if (parent != null)
                {
                    Canvas canvas = parent.GetComponentInParent<Canvas>();
                    Canvas root = canvas != null ? canvas.rootCanvas : null;
                    Camera cam = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
                    Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, parent.TransformPoint(Vector3.zero));
                    Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, parent.TransformPoint(new Vector3(units, 0f, 0f)));
                    per = Vector2.Distance(a, b);
                }
            }
            catch
            {
                per = 0f;
            }
            if (per >= 4f && per < 4000f)
            {
                _lastPx = per / Mathf.Max(units, 0.01f);
                return per;
            }
            return (_lastPx > 0f ? _lastPx : Screen.height / 1080f) * units;
        }

        /// <summary>
        /// Clamped to 0–3. Pop, Length and Width below are clamped to 0.1–1, 0.1–3 and 0.2–3.
        /// </summary>
        internal static float Gap
        {
            get
            {
                return Mathf.Clamp(GalroBexPlugin.HitmarkerGap.Value, 0f, 3f);
            }
        }

        private static float Pop
        {
            get
            {
                return Mathf.Clamp(GalroBexPlugin.HitmarkerPop.Value, 0.1f, 1f);
            }
        }

        internal static bool Still
        {
            get
            {
                return GalroBexPlugin.StaticHitmarkers.Value;
            }
        }

        internal static float Length
        {
            get
            {
                return Mathf.Clamp(GalroBexPlugin.HitmarkerLength.Value, 0.1f, 3f);
            }
        }

        internal static float Width
        {
            get
            {
                return Mathf.Clamp(GalroBexPlugin.HitmarkerWidth.Value, 0.2f, 3f);
            }
        }

        /// <summary>
        /// True when ends are not Off or any clamped size setting differs from 1 by more than
        /// 0.001. A gap of 1.0005 therefore counts as unchanged.
        /// </summary>
        internal static bool Resized()
        {
            return GalroBexPlugin.HitmarkerEnds.Value != GalroBexPlugin.CrosshairEnds.Off
                || Mathf.Abs(Length - 1f) > 0.001f || Mathf.Abs(Width - 1f) > 0.001f || Mathf.Abs(Gap - 1f) > 0.001f;
        }

        /// <summary>
        /// Kept in one field so the same delegate instance is added and later removed.
        /// </summary>
        private static readonly Canvas.WillRenderCanvases PaintNow = Paint;

        /// <summary>
        /// Applies each queued color but keeps the graphic's own alpha as a factor: a wanted alpha
        /// of 0.5 over a current 0.8 gives 0.4. Destroyed graphics are skipped. The finally block
        /// empties the queue and unsubscribes, so each punch is painted in one render pass only.
        /// </summary>
        private static void Paint()
        {
            try
            {
                foreach (Marker entry in Waiting)
                {
                    if (entry.Graphic == null)
                    {
                        continue;
                    }
                    Color want = entry.Color.Color;
                    entry.Graphic.color = new Color(want.r, want.g, want.b, want.a * entry.Graphic.color.a);
                }
            }
            catch (Exception e)
            {
                GalroBexPlugin.LogErrorOnce(e, "Paint");
            }
            finally
            {
                Waiting.Clear();
                Canvas.preWillRenderCanvases -= PaintNow;
                _listening = false;
            }
        }
    }
}
