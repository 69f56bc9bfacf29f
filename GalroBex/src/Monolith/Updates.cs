/*
 * Asks Thunderstore once at start-up for the package's latest version and, when it is higher than
 * the built-in one, shows a small IMGUI notice on the main menu. Start works out from the plugin's
 * path which mod manager installed it, then runs the Ask coroutine on the host; Ask fetches and
 * parses the version and only then adds a Notice component to the host. Notice checks again on
 * each scene change and places itself beside the menu's text. It stacks with other notices through
 * a height list kept in app-domain data, and hides while anything is in the shared menu set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
namespace Monolith
{
    /// A small notice, once per game, when MONOLITH's newer than what
    /// you have - shown only while nothing else has the screen.
    internal static class Updates
    {
        private const string Package = "Brarafen/MONOLITH";
        private const string Api =
            "https://thunderstore.io/api/experimental/package/Brarafen/MONOLITH/";
        private const string Page =
            "https://thunderstore.io/c/straftat/p/Brarafen/MONOLITH/";
        /// <summary>
        /// Key this mod uses in both shared collections; its sorted position among other keys in
        /// Heights decides where this notice stacks.
        /// </summary>
        private const string Me = "MONOLITH";
        /// <summary>
        /// Compared with the fetched number through System.Version, so it must stay a dotted
        /// numeric string that Version can parse.
        /// </summary>
        private const string Have = "2.9.5";

        /// <summary>
        /// Set only when the reply matches the pattern; while null, Newer is false and no notice
        /// appears.
        /// </summary>
        private static string _latest;
        /// <summary>
        /// Null when the path shows neither a known manager nor a profiles folder; the notice then
        /// turns into a clickable store link instead of an instruction.
        /// </summary>
        private static string _manager;      // manager that owns us
        /// <summary>
        /// Mod key mapped to the vertical space that mod's notice takes; sorted by key, so each
        /// notice knows which ones sit above it.
        /// </summary>
        private static readonly SortedList<string, float> Heights =
            Kept<SortedList<string, float>>("brarafen.update.notices");
        /// <summary>
        /// Keys of menus that are open; any entry at all hides the notice.
        /// </summary>
        private static readonly HashSet<string> Menus =
            Kept<HashSet<string>>("brarafen.menus.open");
        internal static void Start(MonoBehaviour host)
        {
            // Worked out before the request starts, so it is ready by the time Notice builds its
            // text.
            _manager = Manager(typeof(BundlePlugin).Assembly.Location);
            host.StartCoroutine(Ask(host));
        }

        /// Shared state lives in the app domain's data, so every loaded
        /// copy of this type sees the same object.
        private static T Kept<T>(string name) where T : class, new()
        {
            // The collection types come from the system libraries, so copies loaded from different
            // assemblies still share them; a slot holding some other type reads as null here and
            // is replaced.
            var got = AppDomain.CurrentDomain.GetData(name) as T;
            if (got == null) AppDomain.CurrentDomain.SetData(name,
                got = new T());
            return got;
        }

        /// A menu we've drawn is covering the corner - show nothing.
        internal static void Covers(bool open)
        {
            // HashSet ignores a repeated Add and a Remove of a missing key, so repeated calls with
            // the same value change nothing.
            if (open) Menus.Add(Me);
            else Menus.Remove(Me);
        }

        // Which mod manager installed us, judged by the plugin's path.
        private static string Manager(string path)
        {
            // Forward slashes become backslashes and everything is lower-cased, so the checks
            // match either separator and any casing; e.g. "C:/Mods/R2ModMan/x.dll" becomes
            // "c:\mods\r2modman\x.dll" and gives "r2modman".
            string p = (path ?? "").Replace('/', '\\').ToLowerInvariant();
            if (p.Contains("r2modman")) return "r2modman";
            if (p.Contains("thunderstore mod manager")) return "Thunderstore Mod Manager";
            if (p.Contains("gale") && p.Contains("\\profiles\\")) return "Gale";
            // Any other profiles folder gets the generic wording; with no profiles folder at all,
            // the result is null.
            return p.Contains("\\profiles\\") ? "your mod manager" : null;
        }

        private static IEnumerator Ask(MonoBehaviour host)
        {
            using (var req = UnityWebRequest.Get(Api))
            {
                // The timeout is in seconds.
                req.timeout = 10;
                yield return req.SendWebRequest();
                // On failure the reason is logged and the coroutine ends, so no notice is ever
                // added this run.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    BundlePlugin.Log.LogInfo("Updates: Thunderstore did not answer: " + req.error);
                    yield break;
                }
                // Takes the three-part version_number inside the "latest" object; [^{}]*? keeps
                // the match from crossing into a nested object. E.g.
                // "latest":{"version_number":"3.0.1"} gives "3.0.1".
                var m = Regex.Match(req.downloadHandler.text,
                    "\"latest\"\\s*:\\s*\\{[^{}]*?\"version_number\"\\s*:\\s*\"(\\d+\\.\\d+\\.\\d+)\"");
                if (m.Success) _latest = m.Groups[1].Value;
            }
            if (!Newer) yield break;
            BundlePlugin.Log.LogMessage("MONOLITH " + _latest + " is out (you have " + Have + ").");
            // Added only after a newer version is confirmed; Notice's Awake runs at once and
            // decides whether to show.
            host.gameObject.AddComponent<Notice>();
        }

        private static bool Newer
        {
            // Version compares each part as a number: "2.10.0" beats "2.9.5", where a plain string
            // comparison would not.
            get { return _latest != null && new Version(_latest) > new Version(Have); }
        }

        private sealed class Notice : MonoBehaviour
        {
            /// <summary>
            /// Static, so a notice closed with the X stays closed across scene changes for the rest
            /// of the run.
            /// </summary>
            private static bool _closed;                       // per run
            private GUIContent _close = new GUIContent("x");

            private static readonly Color Link = new Color32(180, 246, 183, 255);
            private static readonly Color Note = new Color32(173, 179, 172, 255);
            /// <summary>
            /// Translucent fill drawn behind the notice while the pointer is over it.
            /// </summary>
            private static readonly Color Lit = new Color(.71f, .96f, .72f, .16f);

            private GUIStyle _big, _link, _small, _x, _xLit;
            private GUIContent _head, _go, _note;
            private Vector2 _headSize, _goSize, _noteSize, _closeSize;
            private TMP_Text _box;                         // the main menu box
            private int _looks;
            /// <summary>
            /// Unscaled time before which the next search for the menu text may not start.
            /// </summary>
            private float _lookAt;
            private bool _over, _down;
            private bool _overX, _downX;
            /// <summary>
            /// Key for the cached styles and sizes: screen height times two plus one for Russian,
            /// so 1080 in English gives 2160 and in Russian 2161; -1 forces the first build.
            /// </summary>
            private int _madeFor = -1;

            private void Awake()
            {
                // Checks again on every scene change, so the notice comes back on a return to
                // MainMenu.
                SceneManager.activeSceneChanged += (a, b) => Check();
                Check();
            }

            private void Check()
            {
                // Resets the search count so the new scene gets fresh tries; a destroyed _box
                // compares equal to null, which lets the search run again.
                _looks = 0;
                // Setting enabled to false stops OnGUI and runs OnDisable.
                enabled = !_closed && Newer &&
                    SceneManager.GetActiveScene().name == "MainMenu";
            }

            private void OnDisable()
            {
                // Dropping this key lets the notices below it move up into the gap.
                Heights.Remove(Me);
                _over = _down = _overX = _downX = false;
            }

            /// Where the notice goes: beside the menu's "Training Ground"
            /// text once it is found, or a fixed spot after five tries.
            private bool Corner(float k, out Vector2 at)
            {
                // Fallback spot at 1080-pixel scale; on a 720-pixel screen k is about 0.667,
                // giving roughly (252, 235).
                at = new Vector2(378 * k, 352 * k);
                // At most five searches, two seconds apart, on unscaled time so a paused timescale
                // cannot stall them.
                if (_box == null && _looks < 5 && Time.unscaledTime >= _lookAt)
                {
                    ++_looks;        // a few tries, two seconds apart
                    _lookAt = Time.unscaledTime + 2f;
                    // FindObjectsOfTypeAll also returns inactive objects and assets; the scene
                    // check keeps only objects that live in a scene.
                    foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                        if (t.text == "Training Ground" &&
                            t.gameObject.scene.IsValid()) { _box = t; break; }
                }
                // While searching it reports not ready, so nothing is drawn; after five misses it
                // falls back to the fixed spot.
                if (_box == null) return _looks >= 5;
                var canvas = _box.canvas;
                var lines = _box.textBounds;
                if (!_box.isActiveAndEnabled || canvas == null || lines.size.x < 1)
                    return false;
                // The window draws in world space with a camera on it:
                // where its corner is on screen is not fixed.
                Camera ui = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                          ? null : canvas.worldCamera;
                // The screen points count y upward from the bottom while GUI counts downward,
                // hence Screen.height minus the midpoint below.
                var lo = RectTransformUtility.WorldToScreenPoint(ui,
                    _box.transform.TransformPoint(lines.min));
                var hi = RectTransformUtility.WorldToScreenPoint(ui,
                    _box.transform.TransformPoint(lines.max));
                float scale = canvas.rootCanvas.scaleFactor;
                // Sits 20 canvas-scaled pixels left of where the text starts and 167 below its
                // vertical centre.
                at = new Vector2(lo.x - 20 * scale,
                    Screen.height - (lo.y + hi.y) * 0.5f + 167 * scale);
                return true;
            }

            private void OnGUI()
            {
                // Scaled to a 1080-pixel-high screen.
                float k = Screen.height / 1080f;
                Vector2 at;
                // Hidden while any menu is registered or no position is ready; clearing the height
                // lets notices below close the gap.
                if (Menus.Count > 0 || !Corner(k, out at))
                {
                    Heights.Remove(Me);
                    _over = _down = _overX = _downX = false;
                    return;
                }
                // Styles, texts and measured sizes are rebuilt only when the screen height or the
                // language changes.
                if (_madeFor != Screen.height * 2 + (Lang.Ru ? 1 : 0))
                {
                    _madeFor = Screen.height * 2 + (Lang.Ru ? 1 : 0);
                    _big = new GUIStyle(GUI.skin.label);
                    _big.fontSize = Mathf.RoundToInt(20 * k);
                    _big.fontStyle = FontStyle.BoldAndItalic;
                    _big.alignment = TextAnchor.UpperLeft;
                    _big.richText = false;
                    _big.wordWrap = false;
                    _big.padding = new RectOffset();
                    _big.margin = new RectOffset();
                    _big.normal.textColor = Color.white;
                    _link = new GUIStyle(_big);
                    _link.normal.textColor = Link;
                    _small = new GUIStyle(_big);
                    _small.fontSize = Mathf.RoundToInt(15 * k);
                    _small.fontStyle = FontStyle.Italic;
                    _small.normal.textColor = Note;
                    _x = new GUIStyle(_big);
                    _x.fontStyle = FontStyle.Bold;
                    _x.normal.textColor = Note;
                    _xLit = new GUIStyle(_x);
                    _xLit.normal.textColor = Color.white;

                    _head = new GUIContent("MONOLITH " + _latest + Lang.T(" is out"));
                    _go = new GUIContent(_manager != null
                        ? Lang.T("Update it in ") + Lang.T(_manager)
                        : Lang.T("Click to get it on Thunderstore"));
                    _note = new GUIContent(
                        Lang.T("(close the game before you install)"));
                    _headSize = _big.CalcSize(_head);
                    _goSize = _big.CalcSize(_go);
                    _noteSize = _small.CalcSize(_note);
                    _closeSize = _x.CalcSize(_close);
                }
                // Spacings are scaled and rounded to whole pixels; the underline never gets
                // thinner than one pixel.
                float gap = Mathf.Round(3 * k);
                float pad = Mathf.Round(4 * k);
                float lit = Mathf.Round(6 * k);
                float line = Mathf.Max(1, Mathf.Round(2 * k));

                float h = _headSize.y + gap + _goSize.y + pad + _noteSize.y;
                // Notices stack below those ahead of this one in the list
                Heights[Me] = h + Mathf.Round(24 * k);
                float yo = 0;
                // Sums the heights of every key sorted before this one; e.g. with keys "A" at 80
                // and "B" at 60 ahead of it, this notice drops by 140.
                for (int i = Heights.IndexOfKey(Me) - 1; i >= 0; --i)
                    yo += Heights.Values[i];

                // Width is the widest of the three text lines.
                var box = new Rect(Mathf.Round(at.x), Mathf.Round(at.y + yo),
                                   Mathf.Max(_headSize.x, Mathf.Max(_goSize.x,
                                       _noteSize.x)),
                                   h);
                var xRect = new Rect(box.xMax + 2 * lit, box.y,
                                     _closeSize.x, _closeSize.y);
                // One highlight area covering both the text and the X, with a lit-sized margin all
                // round.
                var litRect = new Rect(box.x - lit, box.y - lit,
                                    xRect.xMax - box.x + 2 * lit, box.height + 2 * lit);

                Event e = Event.current;
                // The X's hit area is padded by the same margin, so it is easier to hit than the
                // glyph itself.
                bool xhit = new Rect(xRect.x - lit, xRect.y - lit,
                    xRect.width + 2 * lit, xRect.height + 2 * lit).Contains(e.mousePosition);
                // The body can be clicked only in link mode, and a point over the X never counts
                // as the body.
                bool hit = !xhit && _manager == null && litRect.Contains(e.mousePosition);   // the X is outside it
                if (e.type == EventType.MouseDown)
                {
                    // A click counts only when the left button goes down and comes up on the same
                    // target.
                    _down = hit && e.button == 0;
                    _downX = xhit && e.button == 0;
                }
                else if (e.type == EventType.MouseUp)
                {
                    bool was = _down && hit && e.button == 0;
                    bool xwas = _downX && xhit && e.button == 0;
                    _down = _downX = false;
                    if (was)
                    {
                        // Consuming the event and returning skips drawing for this event.
                        e.Use();
                        // Out to the browser
                        Application.OpenURL(Page);
                        return;
                    }
                    if (xwas)
                    {
                        e.Use();
                        // OnDisable runs once enabled is false, clearing this notice's height.
                        _closed = true;
                        enabled = false;
                        return;
                    }
                }
                // Hover state and drawing change only on Repaint, so layout and input passes leave
                // them alone.
                if (e.type != EventType.Repaint) return;
                if (hit != _over || xhit != _overX)
                {
                    // The sound plays only on entry from outside both targets; moving from the
                    // body to the X stays silent.
                    bool entered = (hit || xhit) && !_over && !_overX;
                    _over = hit; _overX = xhit;
                    // Focused only - a tick against a window behind the
                    // game doesn't belong.
                    PauseManager p = PauseManager.Instance;
                    if (entered && p != null && Application.isFocused)
                        try { p.PlayMenuClip(p.genericMenuClip); }
                        catch (Exception) { }
                }
                var oldColor = GUI.color;
                if (hit || xhit)
                {
                    GUI.color = Lit;
                    GUI.DrawTexture(litRect, Texture2D.whiteTexture);
                    GUI.color = oldColor;
                }
                // The X turns white while hovered.
                GUI.Label(xRect, _close, xhit ? _xLit : _x);

                GUI.Label(new Rect(box.x, box.y,
                                   _headSize.x, _headSize.y), _head, _big);
                var go = new Rect(box.x, box.y + _headSize.y + gap,
                                  _goSize.x, _goSize.y);
                GUI.Label(go, _go,
                    _manager != null ? _big : _link);
                if (_manager == null)
                {
                    GUI.color = Link;
                    // Link mode only: an underline along the bottom of the link line, in the link
                    // colour.
                    GUI.DrawTexture(new Rect(go.x, go.yMax - line,
                                             go.width, line), Texture2D.whiteTexture);
                    GUI.color = oldColor;
                }
                GUI.Label(new Rect(box.x, go.yMax + pad,
                                   _noteSize.x, _noteSize.y), _note, _small);
            }
        }
    }
}
