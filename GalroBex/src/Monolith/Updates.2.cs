using System.Collections;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Monolith
{
    /// <summary>Asks Thunderstore for the newest MONOLITH, and if there is a newer one than
    /// this copy, writes it into the game log and puts a line near the bottom of the main menu.</summary>
    internal static class Updates
    {
        const string Package = "Brarafen/MONOLITH";
        const string Api = "https://thunderstore.io/api/experimental/package/" + Package + "/";
        const string Page = "https://thunderstore.io/c/straftat/p/" + Package + "/";
        const string Me = "MONOLITH";

        static string _latest;
        /// <summary>The mod manager this copy was installed with, or null when the path
        /// shows none.</summary>
        static string _manager;

        /// <summary>How far the notice sits above the bottom of the screen, in line heights.</summary>
        const float Spot = 1.6f;

        internal static void Start(MonoBehaviour host)
        {
            _manager = Manager(typeof(BundlePlugin).Assembly.Location);
            host.StartCoroutine(Ask(host));
        }

        static bool Newer
        {
            // 1.1.9 is this copy's version, and the log line in Ask repeats it, so both must
            // change together. The comparison goes part by part: 1.2.0 > 1.1.10 > 1.1.9.
            get { return _latest != null && new System.Version(_latest) > new System.Version("1.1.9"); }
        }

        /// <summary>Every profile lives under profiles in the same place in every client, and
        /// MONOLITH lives under it.</summary>
        static string Manager(string path)
        {
            // Lowercased with backslashes only, so one test covers either separator and any
            // casing; a null path gives null.
            string p = (path ?? "").Replace('/', '\\').ToLowerInvariant();
            if (p.Contains("r2modman")) return "r2modman";
            if (p.Contains("thunderstore mod manager")) return "Thunderstore Mod Manager";
            // "gale" alone could match an unrelated folder name, so a profiles folder is required
            // as well.
            if (p.Contains("gale") && p.Contains("\\profiles\\")) return "Gale";
            return p.Contains("\\profiles\\") ? Lang.T("your mod manager") : null;
        }

        static IEnumerator Ask(MonoBehaviour host)
        {
            using (UnityWebRequest req = UnityWebRequest.Get(Api))
            {
                req.timeout = 10;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    BundlePlugin.Log.LogInfo("Updates: Thunderstore did not answer: " + req.error);
                    yield break;
                }
                // Only the version inside the "latest" object is taken. [^{}] stops at any nested
                // brace, so version_number must come before any inner object. No match leaves
                // _latest null, and no notice appears.
                Match m = Regex.Match(req.downloadHandler.text,
                    "\"latest\"\\s*:\\s*\\{[^{}]*?\"version_number\"\\s*:\\s*\"(\\d+\\.\\d+\\.\\d+)\"");
                if (m.Success) _latest = m.Groups[1].Value;
            }
            if (!Newer) yield break;

            BundlePlugin.Log.LogMessage(Me + " " + _latest + " is out (you have 1.1.9).");
            host.gameObject.AddComponent<Notice>();
        }

        /// <summary>One line near the bottom of the main menu, drawn in OnGUI. When no mod
        /// manager was found, clicking it opens the Thunderstore page.</summary>
        sealed class Notice : MonoBehaviour
        {
            GUIStyle _st;
            string _line;

            void Awake()
            {
                SceneManager.activeSceneChanged += delegate { Check(); };
                Check();
            }

            void Check()
            {
                // A disabled component gets no OnGUI calls, so this keeps the line on the main
                // menu only.
                enabled = Updates.Newer && SceneManager.GetActiveScene().name == "MainMenu";
            }

            void OnGUI()
            {
                // Built on the first draw and kept, in the language that was set at that moment.
                if (_line == null)
                    _line = _manager != null
                        ? Me + " " + _latest + Lang.T(" is out. Close the game, then update it in ") + _manager + "."
                        : Me + " " + _latest + Lang.T(" is out. Click to get it on Thunderstore, and close the game before you install it.");
                if (_st == null)
                {
                    // GUI.skin is only usable inside OnGUI, so the style is created here. At a
                    // height of 1080 the font size is 22; it is not recomputed if the resolution
                    // changes.
                    _st = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = Mathf.RoundToInt(Screen.height / 50f),
                        alignment = TextAnchor.MiddleCenter,
                        fontStyle = FontStyle.Italic,
                        richText = false,
                    };
                    _st.normal.textColor = _manager != null
                        ? new Color(0.85f, 0.85f, 0.85f)   // not clickable
                        : new Color(0.62f, 0.95f, 0.75f);
                }

                // At 1080p, h = 44 and the line's top sits at 1080 − 70.4 = 1009.6.
                float h = _st.fontSize * 2f;
                Rect area = new Rect(0f, Screen.height - h * Spot, Screen.width, h);
                GUI.Label(area, _line, _st);
                if (_manager == null && Event.current.type == EventType.MouseDown && area.Contains(Event.current.mousePosition))
                {
                    // Marks the click as used, so nothing else drawn in OnGUI reacts to it.
                    Event.current.Use();
                    Application.OpenURL(Page);
                }
            }
        }
    }
}
