/*
 * Counts per-player combat statistics for a match and shows them on an overlay board between
 * rounds and after the match. Postfixes on the synced health and killer setters turn each health
 * drop into a Hit; a lethal hit is parked in Waiting until the killer is reported or a frame has
 * passed, and then Credit books damage, kills, deaths, trades, opening duels and clutch chances.
 * FinishTake closes a round ("take"): it counts Takes, Survived and Clutch, then resets the
 * per-round flags. It runs from the round-spawn prefix, the round-end prefix and the scene-load
 * handler. Match totals stay in All until ResetScores, the main menu or the scene after victory
 * clears them. KillTag prints a small line under each name on the tab screen, and Board draws a
 * table, either in a screen corner for one round or centred at victory, where it tries to stand in
 * the world beside the rematch sign.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using FishNet.Managing;
using FishNet.Object.Synchronizing;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace MatchStats
{
    /// <summary>
    /// All state is static, so the Harmony patches, the scene handler and the two MonoBehaviours
    /// below share the same dictionaries and flags.
    /// </summary>
    internal static class Stats
    {
        /// <summary>
        /// One player's numbers. Kills, Deaths, Dmg and the counters on the next line are match
        /// totals. RK, RD and RDmg restart at each gameplay scene load, and RoundKills, Alive and
        /// LastAlive restart at each take.
        /// </summary>
        internal sealed class P
        {
            /// <summary>
            /// Takes counts rounds the player took part in that had at least one death. Survived
            /// counts those rounds ended alive, OpenK/OpenD the first kill or death of a round,
            /// Trades kills on someone who killed a teammate within 3 seconds, Multi rounds
            /// reaching two kills, and Clutch rounds won after being the last one standing.
            /// </summary>
            public int Kills, Deaths, Takes, Survived, OpenK, OpenD, Trades, Multi, Clutch;
            /// <summary>
            /// Damage in percent of the victim's full health, so 100 equals one full health bar on
            /// any player.
            /// </summary>
            public float Dmg;
            /// <summary>
            /// Empty until Get or Names finds a name, and Names falls back to "player N" if none is
            /// ever found.
            /// </summary>
            public string Name = "";
            /// <summary>
            /// Cleared by a lethal hit and set back to true by FinishTake for every record.
            /// </summary>
            public bool Alive = true;
            public int RoundKills;
            /// <summary>
            /// Set when this player was the only one alive on their team facing two or more
            /// opponents. It becomes a Clutch only if their team still has someone alive when the
            /// take closes.
            /// </summary>
            public bool LastAlive;
            /// <summary>
            /// Per-scene kills and deaths shown on the round board, zeroed in Scene for a non-menu
            /// scene.
            /// </summary>
            public int RK, RD;
            public float RDmg;
        }

        /// <summary>
        /// Keyed by the player id used in ClientInstance.playerInstances. Only ids 0 to 3 count as
        /// playing for Takes and for the board.
        /// </summary>
        internal static readonly Dictionary<int, P> All = new Dictionary<int, P>();
        internal static ConfigEntry<bool> On;

        /// <summary>
        /// Last health value seen per PlayerHealth instance id, so each setter call is compared
        /// with the previous one. A missing entry counts as full health.
        /// </summary>
        private static readonly Dictionary<int, float> Known = new Dictionary<int, float>();
        /// <summary>
        /// Player id of the last killer reported for each PlayerHealth instance id. Non-lethal hits
        /// on that instance are also credited through it.
        /// </summary>
        private static readonly Dictionary<int, int> KillerOf = new Dictionary<int, int>();
        /// <summary>
        /// Cache from a killer Transform's instance id to a player id; only resolved ids are
        /// stored.
        /// </summary>
        private static readonly Dictionary<int, int> IdOfKiller = new Dictionary<int, int>();

        // The killer can land after the health drops, so a lethal hit waits a
        // frame and then looks at killer itself.
        private struct Hit
        {
            /// <summary>
            /// Player id of the one who lost health.
            /// </summary>
            public int Victim;
            /// <summary>
            /// Damage already normalised to percent of full health.
            /// </summary>
            public float Dmg;
            public bool Lethal;
            /// <summary>
            /// Time.frameCount when the drop happened, compared against the current frame in
            /// KillerPost and Flush.
            /// </summary>
            public int Frame;
            /// <summary>
            /// Kept so the victim's synced killer field can still be read when the hit is credited
            /// later.
            /// </summary>
            public PlayerHealth Ph;
        }

        /// <summary>
        /// At most one pending hit per PlayerHealth instance id; a newer hit on the same instance
        /// credits the older one first.
        /// </summary>
        private static readonly Dictionary<int, Hit> Waiting = new Dictionary<int, Hit>();
        /// <summary>
        /// Scratch list so Flush can remove entries after looping, since a Dictionary cannot be
        /// changed while it is being enumerated.
        /// </summary>
        private static readonly List<int> Done = new List<int>();
        /// <summary>
        /// PlayerHealth instance id to player id, filled lazily by Id.
        /// </summary>
        private static readonly Dictionary<int, int> IdOf = new Dictionary<int, int>();

        /// <summary>
        /// One death in the current take, with At taken from Time.time for the 3 second trade
        /// window.
        /// </summary>
        private struct Death { public int Victim, Killer; public float At; }
        private static readonly List<Death> RoundDeaths = new List<Death>();

        /// <summary>
        /// _firstDone marks that the opening duel of this take has been given out, _takeOn that a
        /// take is open, _matchOver that the victory scene was shown, and _said that Quiet has
        /// already logged once.
        /// </summary>
        private static bool _firstDone, _takeOn, _matchOver, _said;

        /// <summary>
        /// Tab screen rows that have already been given a KillTag. It is cleared on scene load and
        /// on match reset so rows are tagged again.
        /// </summary>
        private static readonly HashSet<PlayerListItem> Tagged = new HashSet<PlayerListItem>();
        /// <summary>
        /// Field accessors for RoundManager's private name texts, used by RoundNames to make long
        /// names fit.
        /// </summary>
        private static readonly AccessTools.FieldRef<RoundManager, TextMeshProUGUI> RoundSelf =
            AccessTools.FieldRefAccess<RoundManager, TextMeshProUGUI>("playerName");
        private static readonly AccessTools.FieldRef<RoundManager, TextMeshProUGUI[]> RoundOthers =
            AccessTools.FieldRefAccess<RoundManager, TextMeshProUGUI[]>("enemyName");

        // Rich text tags that can sit in a player's name.
        private static readonly System.Text.RegularExpressions.Regex Tag =
            new System.Text.RegularExpressions.Regex(@"</?(?:#[0-9a-f]{3,8}|color(?:=[^<>]{1,20})?|b|i|u|s|size[^<>]{0,12}|alpha[^<>]{0,12}|mark[^<>]{0,20}|font[^<>]{0,30}|sup|sub|noparse|br|cspace[^<>]{0,12}|mspace[^<>]{0,12}|voffset[^<>]{0,12}|rotate[^<>]{0,12}|uppercase|lowercase|smallcaps|gradient[^<>]{0,40}|sprite[^<>]{0,40}|style[^<>]{0,20}|nobr|indent[^<>]{0,12}|pos[^<>]{0,12}|line-height[^<>]{0,12}|width[^<>]{0,12}|margin[^<>]{0,12})>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // A text cut short can leave a tag with no > at all, "BOT#-1NetworkPlayer#1<#6DE4F8".
        private static readonly System.Text.RegularExpressions.Regex CutTag =
            new System.Text.RegularExpressions.Regex(@"</?(?:#[0-9a-f]{0,8}|color[^<>]{0,20})$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Creates the config switch, installs the patches and the scene hook, and builds the
        /// hidden host object with its Board. It has to run before any patched method fires,
        /// because the patches read On and call Board.Me.
        /// </summary>
        internal static void Bind(ConfigFile c, Harmony h)
        {
            // Every patch and the board check this value. When it is off, health and killer
            // changes are not recorded at all.
            On = c.Bind("Match Stats", "Enabled", true,
                "Count kills, deaths, damage and more for every player; show them between rounds and after the match.");

            // PlayerHealth is looked up by name, and its two synced setters are patched. The
            // postfixes therefore see each new health and killer value after it is stored.
            Type phType = AccessTools.TypeByName("PlayerHealth");
            h.Patch(AccessTools.Method(phType, "sync___set_value_health"),
                postfix: new HarmonyMethod(typeof(Stats), "HealthPost"));
            h.Patch(AccessTools.Method(phType, "sync___set_value_killer"),
                postfix: new HarmonyMethod(typeof(Stats), "KillerPost"));
            // The prefix shows the board for the round that just ended before the next one starts;
            // the postfix refits the round screen's names.
            h.Patch(AccessTools.Method(typeof(RoundManager), "NextRoundCall"),
                prefix: new HarmonyMethod(typeof(Stats), "RoundEnd"),
                postfix: new HarmonyMethod(typeof(Stats), "RoundNames"));
            // The tab list patch and the round-spawn patch are only installed when the method is
            // found, so a missing method leaves those features off instead of throwing.
            MethodInfo tab = AccessTools.Method(typeof(PlayerListItem), "SetPlayerValues");
            if (tab != null)
                h.Patch(tab, postfix: new HarmonyMethod(typeof(Stats), "TabTag"));
            // The RPC method's full name carries a suffix, so the first declared method whose name
            // starts with this prefix is taken.
            MethodInfo take = AccessTools.GetDeclaredMethods(typeof(GameManager))
                .Find(m => m.Name.StartsWith("RpcLogic___ObserversRoundSpawn", StringComparison.Ordinal));
            if (take != null)
                h.Patch(take, prefix: new HarmonyMethod(typeof(Stats), "TakeStart"));
            // A score reset wipes all match totals and caches.
            h.Patch(AccessTools.Method(typeof(ScoreManager), "ResetScores"),
                postfix: new HarmonyMethod(typeof(Stats), "MatchReset"));

            // Every scene load goes through Scene, which handles victory, the main menu and new
            // gameplay scenes.
            SceneManager.sceneLoaded += (s, m) => Scene(s.name);
            // The host object survives scene changes and is hidden from the hierarchy. Board
            // starts disabled, so its Update only runs once Show or Wait turns it on.
            GameObject go = new GameObject("MONOLITH.Stats");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            Board.Me = go.AddComponent<Board>();
            Board.Me.enabled = false;
        }

        // ---------- damage, keyed by PlayerHealth instance id ----------

        private static void HealthPost(PlayerHealth __instance, float value)
        {
            // Turns a health change into a Hit. Example: fullHealth 150, previous 150, new 90
            // gives a drop of 60 and Dmg 60*100/150 = 40. An overkill from 30 to -20 is capped at
            // the 30 that was left, giving Dmg 20 with Lethal set.
            try
            {
                if (!On.Value || __instance == null) return;
                int key = __instance.GetInstanceID();
                // A full health of zero or less falls back to 100, which also keeps the division
                // below from being by zero.
                float max = __instance.fullHealth > 0f ? __instance.fullHealth : 100f;
                float before;
                if (!Known.TryGetValue(key, out before)) before = max;
                Known[key] = value;
                // Repeated writes of zero or less to an already dead player add no second death.
                if (before <= 0f && value <= 0f) return;
                // The previous value is capped at full health so health above the maximum cannot
                // inflate damage. Heals and changes of 0.01 or less make no hit.
                float drop = Mathf.Min(before, max) - value;
                if (drop <= 0.01f) return;
                int v = Id(__instance);
                // Known has already taken the new value, so an unresolved victim still gets
                // correct drops on later calls.
                if (v < 0) return;
                Hit hit = new Hit { Victim = v, Dmg = Mathf.Min(drop, Mathf.Min(before, max)) * 100f / max,
                    Lethal = value <= 0f, Frame = Time.frameCount, Ph = __instance };
                // Falls into the void and suicides are booked at once with no attacker, so they
                // give a death but no kill or damage credit.
                if (__instance.fellVoid || __instance.suicide)
                {
                    Credit(hit, -1);
                    return;
                }
                Hit prev;
                // A hit still waiting on this instance is credited first with the best killer
                // known, so the new hit can take its slot.
                if (Waiting.TryGetValue(key, out prev)) Credit(prev, Attacker(key, prev));
                Waiting[key] = hit;
                // Keep the board's update running until the waiting hits are flushed.
                Board.Me.Wait();
            }
            catch (Exception e) { Quiet(e); }
        }

        private static void KillerPost(PlayerHealth __instance, Transform value)
        {
            // When the killer field is set, the killer's player id is stored for the victim. A hit
            // waiting on this victim from this frame or the previous one is then credited to that
            // killer straight away. Older waiting hits are left for Flush, and a null killer
            // changes nothing.
            try
            {
                if (!On.Value || __instance == null || value == null) return;
                int key = __instance.GetInstanceID();
                int k = IdOfTransform(value);
                KillerOf[key] = k;
                Hit h;
                if (Waiting.TryGetValue(key, out h) && h.Frame >= Time.frameCount - 1)
                {
                    Waiting.Remove(key);
                    Credit(h, k);
                }
            }
            catch (Exception e) { Quiet(e); }
        }

        /// <summary>
        /// Returns the stored killer for this instance, or -1 if none was reported.
        /// </summary>
        private static int Attacker(int key)
        {
            int k;
            return KillerOf.TryGetValue(key, out k) ? k : -1;
        }

        // The attacker has not reported a kill by the time it is needed, so the
        // killer is read from the victim instead.
        private static int Attacker(int key, Hit h)
        {
            // The stored killer comes first. For a lethal hit with nothing stored, the victim's
            // current killer field is resolved instead.
            int k = Attacker(key);
            if (k < 0 && h.Lethal && h.Ph != null && h.Ph.sync___get_value_killer() != null)
                k = IdOfTransform(h.Ph.sync___get_value_killer());
            return k;
        }

        /// <summary>
        /// Credits waiting hits from earlier frames, or all of them when all is true. Board.Update
        /// calls it each frame. Example: a hit from frame 100 that KillerPost never claimed is
        /// credited during frame 101 with whatever Attacker finds.
        /// </summary>
        internal static void Flush(bool all = false)
        {
            if (Waiting.Count == 0) return;
            foreach (KeyValuePair<int, Hit> w in Waiting)
                if (all || w.Value.Frame < Time.frameCount)
                {
                    Credit(w.Value, Attacker(w.Key, w.Value));
                    Done.Add(w.Key);
                }
            foreach (int key in Done) Waiting.Remove(key);
            Done.Clear();
        }

        // ---------- kills ----------

        private static void Credit(Hit h, int atk)
        {
            // Books one hit. Damage counts only against another team. A lethal hit adds a death
            // and can add a kill, 2k, trade and opening duel. It then checks whether the death
            // leaves a clutch situation. Hitting yourself is treated as having no attacker.
            P v = Get(h.Victim);
            if (atk == h.Victim) atk = -1;
            P a = atk >= 0 ? Get(atk) : null;

            // Team falls back to the player id, so without a team mapping every other player
            // counts as an opponent.
            if (a != null && Team(atk) != Team(h.Victim)) { a.Dmg += h.Dmg; a.RDmg += h.Dmg; }
            if (!h.Lethal) return;

            // A death is counted even when there is no attacker or the killer was a teammate.
            v.Deaths++; v.RD++;
            v.Alive = false;
            float now = Time.time;
            if (a != null && Team(atk) != Team(h.Victim))
            {
                a.Kills++; a.RK++;
                a.RoundKills++;
                // Checked against exactly 2, so a round of three or more kills still adds one to
                // Multi.
                if (a.RoundKills == 2) a.Multi++;

                // Walks this take's deaths from newest to oldest and stops at the first one more
                // than 3 seconds old. Example: at 10 s E kills B, then at 12 s B's teammate A
                // kills E; that death has Killer E and Victim B on A's team, so A gets a trade. At
                // 13.5 s the gap is 3.5 and the walk stops.
                for (int i = RoundDeaths.Count - 1; i >= 0; i--)
                {
                    Death d = RoundDeaths[i];
                    if (now - d.At > 3f) break;
                    // Excluding d.Victim != atk keeps a kill on your own killer from counting as a
                    // trade for yourself.
                    if (d.Killer == h.Victim && d.Victim != atk && Team(d.Victim) == Team(atk))
                    {
                        a.Trades++;
                        break;
                    }
                }
                // The first lethal hit of the take gives the opening kill and the opening death.
                if (!_firstDone)
                {
                    _firstDone = true;
                    a.OpenK++; v.OpenD++;
                }
            }
            else if (!_firstDone)
            {
                // A first death with no enemy credited still ends the opening duel, with only the
                // victim charged.
                _firstDone = true;
                v.OpenD++;
            }
            // Killer is -1 unless an enemy got the kill, so teammate and unknown kills never match
            // the trade check above.
            RoundDeaths.Add(new Death { Victim = h.Victim, Killer = a != null ? atk : -1, At = now });

            // Clutch: left standing against two or more alive on the other side.
            int ours = Team(h.Victim);
            // Counts alive, present players on the victim's team (mine) and on every other team
            // together (theirs).
            int mine = 0, theirs = 0; P last = null;
            // Players in the match who have not been hit yet are added so they count as alive.
            foreach (KeyValuePair<int, ClientInstance> ci in ClientInstance.playerInstances)
                if (ci.Value != null) Get(ci.Key);
            // Get above has already added present players who were never hit, so they count here
            // as alive.
            foreach (KeyValuePair<int, P> e in All)
            {
                // Players who have left are not counted.
                if (!e.Value.Alive || !ClientInstance.playerInstances.ContainsKey(e.Key)) continue;
                if (Team(e.Key) == ours) { mine++; last = e.Value; } else theirs++;
            }
            // Example: the victim's team had two alive and one just died, so mine is 1; two
            // opponents alive makes theirs 2. The survivor gets LastAlive, and the flag stays
            // until FinishTake.
            if (mine == 1 && theirs >= 2 && last != null) last.LastAlive = true;
        }

        // ---------- rounds ----------

        private static bool Playing(int id) { return id >= 0 && id < 4; }

        /// <summary>
        /// Prefix on the round-spawn RPC: closes the previous take, then opens a new one.
        /// </summary>
        private static void TakeStart()
        {
            try { if (On.Value) { FinishTake(); _takeOn = true; } }
            catch (Exception e) { Quiet(e); }
        }

        private static void FinishTake()
        {
            // Waiting lethal hits are booked first so Alive is final before survivors are counted.
            Flush(true);
            // Rounds are counted only when a take is open and someone died in it. Because
            // RoundDeaths is cleared below, a second call in a row finds it empty and counts
            // nothing. Example: RoundEnd counts the take, then TakeStart at the next spawn adds
            // nothing.
            if (_takeOn && RoundDeaths.Count > 0)
            {
                // Players who were in the round but neither hit nor died still count it.
                foreach (KeyValuePair<int, ClientInstance> ci in ClientInstance.playerInstances)
                    if (ci.Value != null) Get(ci.Key);
                foreach (KeyValuePair<int, P> e in All)
                {
                    P p = e.Value;
                    // Players who left, or whose id is outside 0 to 3, get no round counted.
                    if (!ClientInstance.playerInstances.ContainsKey(e.Key) || !Playing(e.Key)) continue;
                    p.Takes++;
                    if (p.Alive) p.Survived++;
                    // A clutch counts only if someone on that team is still alive when the take
                    // closes.
                    if (p.LastAlive && TeamAlive(Team(e.Key))) p.Clutch++;
                }
            }
            // Per-take flags are reset for every record, including players who left.
            foreach (KeyValuePair<int, P> e in All)
            {
                P p = e.Value;
                p.Alive = true;
                p.LastAlive = false;
                p.RoundKills = 0;
            }
            _firstDone = false;
            RoundDeaths.Clear();
            _takeOn = false;
        }

        /// <summary>
        /// True when any present player on the team is still alive.
        /// </summary>
        private static bool TeamAlive(int team)
        {
            foreach (KeyValuePair<int, P> e in All)
                if (e.Value.Alive && Team(e.Key) == team &&
                    ClientInstance.playerInstances.ContainsKey(e.Key)) return true;
            return false;
        }

        // The board for the round that just ended, before the next one starts.
        private static void RoundEnd()
        {
            // Prefix on NextRoundCall: closes the take, refreshes names and shows the round board
            // if anyone has numbers.
            try
            {
                if (!On.Value) return;
                FinishTake();
                Names();
                if (All.Count > 0) Board.Me.Show(false);
            }
            catch (Exception e) { Quiet(e); }
        }

        private static void MatchReset()
        {
            // Also called from Scene. It does not touch _matchOver or _said.
            All.Clear();
            Tagged.Clear();
            Known.Clear();
            KillerOf.Clear();
            IdOfKiller.Clear();
            Waiting.Clear();
            IdOf.Clear();
            RoundDeaths.Clear();
            _firstDone = false;
            _takeOn = false;
        }

        private static void Scene(string name)
        {
            // These caches are keyed by instance ids of the previous scene's objects, so they are
            // dropped on every load.
            Known.Clear();
            KillerOf.Clear();
            IdOfKiller.Clear();
            Waiting.Clear();
            IdOf.Clear();
            Tagged.Clear();
            // At victory the last take is closed and the full board is shown. _matchOver makes the
            // next scene load wipe the match.
            if (name == "VictoryScene")
            {
                FinishTake();
                Names();
                _matchOver = true;
                if (On.Value && All.Count > 0) Board.Me.Show(true);
                return;
            }
            Board.Me.Hide();
            // Leaving to the main menu, or loading any scene after victory, starts the next match
            // from zero.
            if (name == "MainMenu" || _matchOver)
            {
                MatchReset();
                _matchOver = false;
            }
            // A gameplay scene opens a take and zeroes the per-scene numbers the round board
            // shows. Prepare builds the canvas early when a RoundManager exists, so it can borrow
            // that font.
            if (name != "MainMenu" && On.Value)
            {
                FinishTake();
                _takeOn = true;
                foreach (KeyValuePair<int, P> e in All)
                {
                    e.Value.RK = 0;
                    e.Value.RD = 0;
                    e.Value.RDmg = 0f;
                }
                if (RoundManager.Instance != null && Board.Me != null) Board.Me.Prepare();
            }
        }

        // ---------- names ----------

        private static void TabTag(PlayerListItem __instance)
        {
            // Postfix on a tab list row: lets the name shrink to fit and, once per row, attaches a
            // KillTag when the row sits under a TabScreen. Put reuses an existing tag, so
            // re-tagging after a scene load only updates its id.
            try
            {
                if (__instance == null) return;
                Fit(__instance.PlayerNameText);

                // Each scoreboard entry gets its tag once.
                if (Tagged.Contains(__instance)) return;
                Tagged.Add(__instance);
                if (__instance.GetComponentInParent<TabScreen>(true) != null)
                    KillTag.Put(__instance.PlayerNameText, __instance.PlayerIdNumber);
            }
            catch (Exception e) { Quiet(e); }
        }

        // Monolith's own text, one long name would stick out past its panel.
        private static void Fit(TMP_Text t)
        {
            // Switches the text to auto-size between its old size and 30% of it, but not below 8.
            // Example: 36 gives a range of 10.8 to 36, and 20 gives 8 to 20. Text that is already
            // auto-sized is skipped, so repeated calls do not keep lowering the maximum.
            if (t == null || t.enableAutoSizing) return;
            float size = t.fontSize;
            t.enableWordWrapping = false;
            t.enableAutoSizing = true;
            t.fontSizeMax = size;
            t.fontSizeMin = Mathf.Max(8f, size * 0.3f);
            t.overflowMode = TextOverflowModes.Overflow;
        }

        /// <summary>
        /// Runs after NextRoundCall so the round screen's name texts exist, then fits each one and
        /// refreshes the stored names.
        /// </summary>
        private static void RoundNames(RoundManager __instance)
        {
            try
            {
                Fit(RoundSelf(__instance));
                TextMeshProUGUI[] others = RoundOthers(__instance);
                if (others != null) foreach (TextMeshProUGUI nm in others) Fit(nm);
                Names();
            }
            catch (Exception e) { Quiet(e); }
        }

        /// <summary>
        /// Creates a record on first use and takes the name from the player's ClientInstance when
        /// one is present. Otherwise the name stays empty until Names runs.
        /// </summary>
        private static P Get(int id)
        {
            P p;
            if (!All.TryGetValue(id, out p))
            {
                p = new P();
                All[id] = p;
                ClientInstance ci;
                if (ClientInstance.playerInstances.TryGetValue(id, out ci) && ci != null)
                    p.Name = Untag(ci.PlayerName);
            }
            return p;
        }

        /// <summary>
        /// Updates names from present players. A player who left keeps the last name, and a
        /// never-named one becomes "player N" counted from one. Example: id 2 becomes "player 3".
        /// </summary>
        private static void Names()
        {
            foreach (KeyValuePair<int, P> e in All)
            {
                ClientInstance ci;
                string name = ClientInstance.playerInstances.TryGetValue(e.Key, out ci) && ci != null
                    ? Untag(ci.PlayerName) : "";
                if (name.Length > 0) e.Value.Name = name;
                else if (e.Value.Name.Length == 0) e.Value.Name = "player " + (e.Key + 1).ToString();
            }
        }

        /// <summary>
        /// Removes complete rich text tags first and then a tag cut off at the end, then trims.
        /// Example: "&lt;b&gt;Sam&lt;/b&gt; " gives "Sam".
        /// </summary>
        internal static string Untag(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return CutTag.Replace(Tag.Replace(name, ""), "").Trim();
        }

        /// <summary>
        /// Without a ScoreManager entry, the player id serves as the team, so each player is on
        /// their own team.
        /// </summary>
        internal static int Team(int id)
        {
            int team;
            ScoreManager sm = ScoreManager.Instance;
            if (sm != null && sm.PlayerIdToTeamId.TryGetValue(id, out team)) return team;
            return id;
        }

        /// <summary>
        /// Reads the player id through playerValues.playerClient. Only ids of zero or more are
        /// cached, so a lookup made before the player is wired up is tried again later.
        /// </summary>
        private static int Id(PlayerHealth h)
        {
            int key = h.GetInstanceID();
            int id;
            if (IdOf.TryGetValue(key, out id)) return id;
            id = -1;
            if (h.playerValues != null && h.playerValues.playerClient != null)
                id = h.playerValues.playerClient.PlayerId;
            if (id >= 0) IdOf[key] = id;
            return id;
        }

        /// <summary>
        /// The PlayerHealth may be on the Transform, below it or above it, and the three are
        /// searched in that order.
        /// </summary>
        private static int IdOfTransform(Transform t)
        {
            int key = t.GetInstanceID();
            int id;
            if (IdOfKiller.TryGetValue(key, out id)) return id;
            PlayerHealth ph = t.GetComponent<PlayerHealth>() ?? t.GetComponentInChildren<PlayerHealth>() ?? t.GetComponentInParent<PlayerHealth>();
            id = ph != null ? Id(ph) : -1;
            if (id >= 0) IdOfKiller[key] = id;
            return id;
        }

        /// <summary>
        /// Logs only the first exception, and only its message. _said is never reset, so later
        /// errors anywhere in this class stay silent.
        /// </summary>
        private static void Quiet(Exception e)
        {
            if (_said) return;
            _said = true;
            if (MatchStatsPlugin.Log != null)
                MatchStatsPlugin.Log.LogWarning("Match stats: " + e.Message);
        }

        /// <summary>
        /// Mathf.RoundToInt rounds halves to the even neighbour, so 2.5 shows as 2 and 3.5 as 4.
        /// </summary>
        internal static string Num(float f) { return Mathf.RoundToInt(f).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Playing ids only (0 to 3), grouped by ascending team id, then most kills first, then
        /// most damage.
        /// </summary>
        internal static List<KeyValuePair<int, P>> Sorted()
        {
            List<KeyValuePair<int, P>> list = new List<KeyValuePair<int, P>>();
            foreach (KeyValuePair<int, P> e in All)
                if (Playing(e.Key)) list.Add(e);
            list.Sort((a, b) =>
            {
                if (Team(a.Key) != Team(b.Key)) return Team(a.Key).CompareTo(Team(b.Key));
                if (b.Value.Kills != a.Value.Kills) return b.Value.Kills.CompareTo(a.Value.Kills);
                return b.Value.Dmg.CompareTo(a.Value.Dmg);
            });
            return list;
        }

        // ---------- scoreboard line under each name ----------

        internal sealed class KillTag : MonoBehaviour
        {
            /// <summary>
            /// Accessor for the tab screen's map text, whose colour Put copies into _mint. _mint is
            /// static, so every tag takes the colour last copied.
            /// </summary>
            private static readonly AccessTools.FieldRef<TabScreen, TextMeshProUGUI> MapText =
                AccessTools.FieldRefAccess<TabScreen, TextMeshProUGUI>("mapText");
            private static Color _mint = new Color32(168, 230, 180, 255);

            /// <summary>
            /// _name is the text the line sits under. _k, _d and _dmg hold the values last written,
            /// and -1 forces the next LateUpdate to rewrite the text.
            /// </summary>
            private TMP_Text _name;
            private TextMeshProUGUI _t;
            private int _id = -1;
            private int _k = -1, _d = -1, _dmg = -1;

            /// <summary>
            /// Attaches, or finds, the stat line under a name text and points it at a player id.
            /// </summary>
            internal static void Put(TMP_Text name, int id)
            {
                if (name == null) return;
                try
                {
                    TabScreen tab = name.GetComponentInParent<TabScreen>(true);
                    if (tab != null && MapText(tab) != null) _mint = MapText(tab).color;
                }
                catch { }

                // An existing child tag is reused, so repeated calls for the same row never stack
                // lines.
                KillTag tag = name.GetComponentInChildren<KillTag>(true);
                if (tag == null)
                {
                    GameObject go = new GameObject("MONOLITH kills");
                    go.transform.SetParent(name.transform, false);
                    tag = go.AddComponent<KillTag>();
                    tag._name = name;
                    TextMeshProUGUI t = tag._t = go.AddComponent<TextMeshProUGUI>();
                    t.raycastTarget = false;
                    t.enableWordWrapping = false;
                    t.overflowMode = TextOverflowModes.Overflow;
                    t.richText = false;
                    t.font = name.font;
                    t.fontSharedMaterial = name.fontSharedMaterial;
                    t.alignment = TextAlignmentOptions.BottomLeft;
                    RectTransform rt = t.rectTransform;
                    // The anchor is at the name rect's centre and the pivot at the line's
                    // lower-left, so LateUpdate's localPosition places the line's corner relative
                    // to the name's centre.
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.pivot = Vector2.zero;
                    rt.sizeDelta = new Vector2(400f, 40f);
                }
                tag._id = id;
                // Resetting the cached values makes the next LateUpdate rewrite the text for the
                // new id.
                tag._k = tag._d = tag._dmg = -1;
            }

            /// <summary>
            /// Runs after the name has been laid out for the frame, so its text bounds are current.
            /// </summary>
            private void LateUpdate()
            {
                // The line is cleared when no id is set, the switch is off or the player is no
                // longer present.
                bool show = _id >= 0 && _name != null && On.Value && ClientInstance.playerInstances.ContainsKey(_id);
                if (!show)
                {
                    if (_t.text.Length > 0) _t.text = "";
                    _k = _d = _dmg = -1;
                    return;
                }
                P p;
                All.TryGetValue(_id, out p);
                int kills = p != null ? p.Kills : 0;
                int deaths = p != null ? p.Deaths : 0;
                int dmg = p != null ? Mathf.RoundToInt(p.Dmg) : 0;
                // The string is only rebuilt when one of the three numbers changes.
                if (kills != _k || deaths != _d || dmg != _dmg)
                {
                    _k = kills;
                    _d = deaths;
                    _dmg = dmg;
                    _t.text = "kills " + kills.ToString(CultureInfo.InvariantCulture) +
                        "   deaths " + deaths.ToString(CultureInfo.InvariantCulture) +
                        "   damage " + dmg.ToString(CultureInfo.InvariantCulture);
                }
                // Half the name's size, but never below 16.
                _t.fontSize = Mathf.Max(16f, _name.fontSize * 0.5f);
                _t.color = _mint;

                Bounds b = _name.textBounds;
                Vector3 at;
                // The line sits just above the top-left of the drawn glyphs, raised by 20% of its
                // own size. Example: at size 16 it sits 3.2 units above the top.
                if (_name.text.Length > 0 && b.size.x > 0f)
                    at = new Vector3(b.min.x, b.max.y + _t.fontSize * 0.2f, 0f);
                else
                {
                    // With no drawn text, the line is aligned inside the name rect following the
                    // name's horizontal alignment and lowered 35% of its size below the centre.
                    Rect r = _name.rectTransform.rect;
                    float w = _t.preferredWidth;
                    HorizontalAlignmentOptions al = _name.horizontalAlignment;
                    float x = al == HorizontalAlignmentOptions.Right ? r.xMax - w
                        : al == HorizontalAlignmentOptions.Center ? r.center.x - w * 0.5f
                        : r.xMin;
                    at = new Vector3(x, r.center.y - _t.fontSize * 0.35f, 0f);
                }
                Transform tr = _t.transform;
                // The line is only moved when it is off by more than 0.1 units, which avoids
                // rewriting the transform every frame.
                if ((tr.localPosition - at).sqrMagnitude > 0.01f) tr.localPosition = at;
            }
        }

        // ---------- the board ----------

        internal sealed class Board : MonoBehaviour
        {
            /// <summary>
            /// Assigned once in Bind. The patches and Scene call through it.
            /// </summary>
            internal static Board Me;

            /// <summary>
            /// Pad is the backdrop margin, Edge the inset from the screen corner, and Gap the extra
            /// width added to each number column.
            /// </summary>
            private const float Pad = 14f;
            private const float Edge = 24f;
            private const float Gap = 28f;
            /// <summary>
            /// Fly is the fly-in time in seconds. Turn, Wide, Clear and Out place the victory board
            /// in the room relative to the rematch sign, measured in sign widths and degrees.
            /// </summary>
            private const float Fly = 0.55f;
            private const float Turn = 85f;
            private const float Wide = 6.5f;
            private const float Clear = 2.6f;
            private const float Out = 0f;

            /// <summary>
            /// Column order matches the row arrays Show builds.
            /// </summary>
            private static readonly string[] FullHead = { "player", "kills", "deaths", "adr", "first k-d", "trade", "2k", "clutch", "survived" };
            private static readonly string[] RoundHead = { "player", "kills", "deaths", "damage" };
            private static readonly Color Mint = new Color32(180, 242, 180, 255);
            private static readonly Color White = new Color32(248, 248, 248, 255);
            /// <summary>
            /// Split points in values like "2-1" and "3/5", so each side gets its own fixed-width
            /// digits.
            /// </summary>
            private static readonly char[] Separators = { '-', '/' };

            private bool _full;
            /// <summary>
            /// True while the component is enabled only to flush waiting hits, with no board to
            /// show.
            /// </summary>
            private bool _waitOnly;
            private GameObject _canvas;
            private RectTransform _root;
            private RectTransform _back;
            private TMP_FontAsset _font;
            private Material _mat;
            private Vector2 _to;
            private Canvas _cv;
            private CanvasScaler _sc;
            private Image _backImage;
            /// <summary>
            /// _world marks the canvas as placed in the room. _whyFlat holds the reason it was not,
            /// for the log.
            /// </summary>
            private bool _world;
            private string _whyFlat;
            /// <summary>
            /// An mspace opening tag sized to the width of "0", or null when nothing could be
            /// measured.
            /// </summary>
            private string _digit;
            private TextMeshProUGUI _ruler;
            /// <summary>
            /// Unscaled times. -1 means not scheduled for _hideAt (round board hide), _flyAt (start
            /// of the fly-in) and _worldUntil (end of the window for placing the board in the
            /// room).
            /// </summary>
            private float _hideAt = -1f;
            private float _flyAt = -1f;
            private float _worldUntil = -1f;
            /// <summary>
            /// Pool of table cells reused across shows; cells not needed are deactivated rather
            /// than destroyed.
            /// </summary>
            private readonly List<TextMeshProUGUI> _cells = new List<TextMeshProUGUI>();
            private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder();
            /// <summary>
            /// Counters this board turned off, so Hide turns back on exactly those.
            /// </summary>
            private readonly List<Behaviour> _counters = new List<Behaviour>();

            /// <summary>
            /// Builds the whole table. Each show starts as a flat overlay, and a full board then
            /// gets 10 seconds for Update to move it into the room.
            /// </summary>
            internal void Show(bool full)
            {
                _full = full;
                _waitOnly = false;
                _hideAt = -1f;
                if (_canvas == null) Make();
                if (_root == null) return;
                Flat();
                _worldUntil = full ? Time.unscaledTime + 10f : -1f;
                _whyFlat = null;

                // The local player's id decides which rows get the own-team colour; any failure
                // leaves it at -1.
                int self = -1;
                try
                {
                    if (LobbyController.Instance != null && LobbyController.Instance.LocalPlayerController != null)
                        self = LobbyController.Instance.LocalPlayerController.PlayerId;
                }
                catch { }

                Color ours = new Color32(172, 188, 252, 255);
                Color theirs = new Color32(232, 128, 104, 255);
                try
                {
                    PauseManager pm = PauseManager.Instance;
                    Color parsed;
                    // The configured colours may come with or without "#", so one is stripped and
                    // one added. Example: "ff8800" and "#ff8800" both become "#ff8800".
                    if (pm != null && ColorUtility.TryParseHtmlString("#" + (pm.selfNameLogColor ?? "").TrimStart('#'), out parsed))
                        ours = parsed;
                    if (pm != null && ColorUtility.TryParseHtmlString("#" + (pm.enemyNameLogColor ?? "").TrimStart('#'), out parsed))
                        theirs = parsed;
                }
                catch { }

                string[] head = full ? FullHead : RoundHead;
                float size = full ? 22f : 20f;
                float rowH = full ? 32f : 22f;
                List<KeyValuePair<int, P>> players = Sorted();
                // The round board re-sorts by this scene's kills and damage instead of match
                // totals.
                if (!full)
                    players.Sort((a, b) =>
                    {
                        if (Team(a.Key) != Team(b.Key)) return Team(a.Key).CompareTo(Team(b.Key));
                        if (b.Value.RK != a.Value.RK) return b.Value.RK.CompareTo(a.Value.RK);
                        return b.Value.RDmg.CompareTo(a.Value.RDmg);
                    });

                List<string[]> rows = new List<string[]> { head };
                List<Color> colours = new List<Color> { Mint };
                foreach (KeyValuePair<int, P> e in players)
                {
                    P p = e.Value;
                    // ADR is damage over rounds played, with at least one round to avoid dividing
                    // by zero. Example: Dmg 350 over 4 takes is 87.5, which Num shows as 88.
                    int takes = Math.Max(1, p.Takes);
                    rows.Add(full
                        ? new[] { Drawable(p.Name), p.Kills.ToString(), p.Deaths.ToString(), Num(p.Dmg / takes),
                            p.OpenK + "-" + p.OpenD, p.Trades.ToString(), p.Multi.ToString(), p.Clutch.ToString(),
                            p.Survived + "/" + p.Takes }
                        : new[] { Drawable(p.Name), p.RK.ToString(), p.RD.ToString(), Num(p.RDmg) });
                    // When the local player is unknown, every row takes the other-team colour.
                    colours.Add(self >= 0 && Team(e.Key) == Team(self) ? ours : theirs);
                }

                int cols = head.Length;
                int cell = 0;
                float[] widths = new float[cols];
                // The canvas is activated before the ruler measures text.
                _canvas.SetActive(true);
                float zero = Measure("0", size);
                // Example: "0" 12 units wide at size 20 gives "<mspace=0.6em>".
                _digit = zero > 0f
                    ? "<mspace=" + (zero / size).ToString("0.###", CultureInfo.InvariantCulture) + "em>"
                    : null;
                // Each column takes its widest entry: the drawn width for names, the measured
                // width with digit tags for numbers. A width below 0.3 of the size per character
                // falls back to 0.6 per character. Example: "kills" at size 20 measured under 30
                // becomes 60.
                for (int col = 0; col < cols; col++)
                {
                    float widest = 0f;
                    int longest = 0;
                    for (int r = 0; r < rows.Count; r++)
                    {
                        string[] row = rows[r];
                        if (col >= row.Length || row[col] == null) continue;
                        longest = Math.Max(longest, row[col].Length);
                        widest = Math.Max(widest, col == 0 ? Ink(row[col], size) : Measure(Shown(r, col, row[col]), size));
                    }
                    if (widest < longest * size * 0.3f) widest = longest * size * 0.6f;
                    // The name column is capped, and longer names shrink or end in an ellipsis in
                    // Row.
                    if (col == 0) widest = Mathf.Min(widest, full ? 260f : 220f);
                    widths[col] = widest + (col > 0 ? Gap : 0f);
                }

                for (int r = 0; r < rows.Count; r++)
                    Row(ref cell, r, rows[r], widths, size, rowH, 0f, colours[r], r == 0 ? Mint : White);
                // Pool cells beyond this table's count are hidden, and the ruler is not in the
                // pool.
                for (int i = cell; i < _cells.Count; i++) _cells[i].gameObject.SetActive(false);

                float width = 0f;
                foreach (float w in widths) width += w;
                // Rows are rowH apart plus 4, minus the gap after the last row. Example: full
                // board with 4 players gives 5 * 36 - 4 = 176.
                float height = (players.Count + 1) * (rowH + 4f) - 4f;
                // The backdrop reaches Pad beyond the table on every side.
                _back.anchoredPosition = new Vector2(-Pad, Pad);
                _back.sizeDelta = new Vector2(width + Pad * 2f, height + Pad * 2f);
                _root.sizeDelta = new Vector2(width, height);
                _root.localScale = Vector3.one;

                if (full)
                {
                    // The victory board is centred and shrunk to fit within 80% of the screen
                    // width and 36% of its height, never enlarged. It then starts 60% of a screen
                    // height below its target and flies up after 0.5 seconds. Example: height 1080
                    // puts the target at -297.
                    _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 0.5f);
                    Rect area = ((RectTransform)_canvas.transform).rect;
                    float scale = Mathf.Min(1f, area.width * 0.8f / (width + Pad * 2f), area.height * 0.36f / (height + Pad * 2f));
                    _root.localScale = new Vector3(scale, scale, 1f);
                    _to = new Vector2(0f, -area.height * 0.5f + area.height * 0.225f);
                    _flyAt = Time.unscaledTime + 0.5f;
                    _root.anchoredPosition = _to + new Vector2(0f, -area.height * 0.6f);
                }
                else
                {
                    // The round board hangs from the top-left corner, inset by Edge plus Pad, with
                    // no animation.
                    _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0f, 1f);
                    _root.anchoredPosition = new Vector2(Edge + Pad, -(Edge + Pad));
                    _flyAt = -1f;
                }
                _canvas.SetActive(true);
                // Hides the fps and ping counters, then enables Update for hiding, flying and room
                // placement.
                Counters(false);
                enabled = true;
            }

            /// <summary>
            /// Returns the canvas to a scaled screen overlay with the lighter backdrop.
            /// </summary>
            private void Flat()
            {
                _world = false;
                if (_cv != null) _cv.renderMode = RenderMode.ScreenSpaceOverlay;
                if (_sc != null) _sc.enabled = true;
                if (_backImage != null) _backImage.color = new Color(0f, 0f, 0f, 0.45f);
            }

            // At victory the board stands in the room beside the rematch sign.
            private bool InRoom()
            {
                // Places the victory board in the world beside the rematch sign. It returns false,
                // with a reason in _whyFlat, when no VictoryMenu has restartGame set or the sign
                // has no visible text.
                VictoryMenu menu = null;
                foreach (VictoryMenu vm in FindObjectsOfType<VictoryMenu>())
                    if (Traverse.Create(vm).Field("restartGame").GetValue<bool>())
                    {
                        menu = vm;
                        break;
                    }
                if (menu == null)
                {
                    _whyFlat = "no rematch sign";
                    return false;
                }

                GameObject textObject = Traverse.Create(menu).Field("textObject").GetValue<GameObject>();
                TMP_Text sign = textObject != null ? textObject.GetComponentInChildren<TMP_Text>() : null;
                // Falls back to any text under the menu when textObject gives none.
                if (sign == null) sign = menu.GetComponentInChildren<TMP_Text>();
                if (sign == null || sign.bounds.size.x <= 0f)
                {
                    _whyFlat = "rematch sign has no text";
                    return false;
                }

                Transform st = sign.transform;
                Bounds b = sign.bounds;
                // The sign's world size is its local text bounds times the absolute lossy scale.
                float signW = b.size.x * Mathf.Abs(st.lossyScale.x);
                float signH = b.size.y * Mathf.Abs(st.lossyScale.y);
                // The world position of the sign text's top-left corner.
                Vector3 corner = st.TransformPoint(new Vector3(b.min.x, b.max.y, b.center.z));

                _cv.renderMode = RenderMode.WorldSpace;
                _sc.enabled = false;
                if (_backImage != null) _backImage.color = new Color(0.05f, 0.06f, 0.07f, 0.6f);

                RectTransform ct = (RectTransform)_canvas.transform;
                ct.sizeDelta = _back.sizeDelta;
                // The board is scaled to Wide times the sign's width. Example: a sign 2 units wide
                // and a 650-unit backdrop give a scale of 0.02 and a board 13 units wide.
                float scale = Wide * signW / Mathf.Max(1f, _back.sizeDelta.x);
                float worldW = _back.sizeDelta.x * scale;
                float worldH = _back.sizeDelta.y * scale;
                ct.localScale = new Vector3(scale, scale, scale);
                // The board is turned Turn degrees about the sign's up axis. Its reference point
                // is one sign height above the sign's top-left corner and Clear sign widths to its
                // left. Out is zero, so there is no shift along forward.
                Quaternion rot = st.rotation * Quaternion.Euler(0f, -Turn, 0f);
                Vector3 at = corner + st.up * signH - st.right * (Clear * signW) - st.forward * (Out * signW);
                ct.rotation = rot;
                // Shifts the canvas position half a board width along the turned right axis and
                // half a height up from the reference point.
                ct.position = at - rot * Vector3.right * (worldW * 0.5f) + st.up * (worldH * 0.5f);
                _root.localScale = Vector3.one;
                // In world space the board flies from below to the canvas centre, starting at
                // once.
                _to = Vector2.zero;
                _world = true;
                _flyAt = Time.unscaledTime;
                if (MatchStatsPlugin.Log != null)
                    MatchStatsPlugin.Log.LogInfo("Match stats: the victory board stands in the room.");
                return true;
            }

            // Digits in the number columns get a fixed width so they line up.
            private string Shown(int r, int i, string v)
            {
                // Header cells and names pass through unchanged. Numbers are wrapped in
                // fixed-width digit tags, and only the first separator stays outside the tags.
                // Example: "3-1" becomes tag, 3, close, "-", tag, 1, close.
                if (r == 0 || i == 0 || _digit == null) return v;
                int at = v.IndexOfAny(Separators);
                if (at < 0) return _digit + v + "</mspace>";
                return _digit + v.Substring(0, at) + "</mspace>" + v[at] + _digit + v.Substring(at + 1) + "</mspace>";
            }

            /// <summary>
            /// Lays out one row of cells from the pool, stepping down rowH plus 4 for each row and
            /// across by the column widths.
            /// </summary>
            private void Row(ref int cell, int r, string[] v, float[] w, float size, float rowH, float pad, Color name, Color num)
            {
                float y = -r * (rowH + 4f);
                float x = pad;
                for (int c = 0; c < v.Length && c < w.Length; c++)
                {
                    TextMeshProUGUI t = cell < _cells.Count ? _cells[cell] : NewCell();
                    cell++;
                    string text = v[c] ?? "";
                    // Rich text is only on for number cells in data rows, the only ones that carry
                    // mspace tags, so a tag typed into a name is shown as text.
                    t.richText = r > 0 && c > 0;
                    t.text = Shown(r, c, text);
                    t.color = c == 0 ? name : num;
                    // Names may shrink to 75% of the size before the ellipsis cuts them. Their
                    // cell is Gap wider because no gap was added to the name column.
                    t.enableAutoSizing = c == 0;
                    t.fontSizeMax = size;
                    t.fontSizeMin = size * 0.75f;
                    t.fontSize = size;
                    t.overflowMode = c == 0 ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
                    t.alignment = c == 0 ? TextAlignmentOptions.BaselineLeft : TextAlignmentOptions.BaselineRight;
                    Place(t.rectTransform, x, y - size * 0.35f, c == 0 ? w[c] + Gap : w[c], rowH);
                    t.gameObject.SetActive(true);
                    x += w[c];
                }
            }

            // Characters the font cannot draw are left out.
            private string Drawable(string name)
            {
                // Without a font, or for an empty name, the input is returned as is. Otherwise
                // each character the font lacks is dropped, whitespace is kept and the result is
                // trimmed.
                if (_font == null || string.IsNullOrEmpty(name)) return name;
                _sb.Length = 0;
                foreach (char ch in name)
                    if (char.IsWhiteSpace(ch) || _font.HasCharacter(ch, true, false)) _sb.Append(ch);
                return _sb.ToString().Trim();
            }

            /// <summary>
            /// Preferred width through a hidden ruler cell. The ruler is taken out of the pool so
            /// Row never reuses it and Show never hides it. Without a font it returns 0.
            /// </summary>
            private float Measure(string text, float size)
            {
                if (_font == null || string.IsNullOrEmpty(text)) return 0f;
                if (_ruler == null)
                {
                    _ruler = NewCell();
                    _cells.Remove(_ruler);
                    _ruler.text = "";
                    _ruler.richText = true;
                }
                _ruler.fontSize = size;
                return _ruler.GetPreferredValues(text).x;
            }

            /// <summary>
            /// Width of the glyphs actually drawn, found by building the ruler's mesh. The ruler is
            /// emptied afterwards.
            /// </summary>
            private float Ink(string text, float size)
            {
                if (Measure(text, size) <= 0f) return 0f;
                _ruler.text = text;
                _ruler.ForceMeshUpdate(false, false);
                float w = _ruler.textBounds.size.x;
                _ruler.text = "";
                return w;
            }

            /// <summary>
            /// Builds the canvas early, without showing anything.
            /// </summary>
            internal void Prepare()
            {
                if (_canvas == null) Make();
            }

            /// <summary>
            /// Top-left anchor and pivot, so x grows right and y grows down as a negative number.
            /// </summary>
            private static void Place(RectTransform rt, float x, float y, float w, float h)
            {
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, y);
                rt.sizeDelta = new Vector2(w, h);
            }

            /// <summary>
            /// New cells join the pool under the board, using the borrowed font and shadow material
            /// when there is one.
            /// </summary>
            private TextMeshProUGUI NewCell()
            {
                GameObject go = new GameObject("cell");
                go.transform.SetParent(_root, false);
                TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
                t.raycastTarget = false;
                t.enableWordWrapping = false;
                t.overflowMode = TextOverflowModes.Overflow;
                t.richText = false;
                if (_font != null)
                {
                    t.font = _font;
                    if (_mat != null) t.fontSharedMaterial = _mat;
                }
                _cells.Add(t);
                return t;
            }

            /// <summary>
            /// Builds an overlay canvas drawn above most UI. It scales from a 1920 by 1080
            /// reference, weighing width and height equally, and holds a board root with a
            /// translucent backdrop.
            /// </summary>
            private void Make()
            {
                _canvas = new GameObject("MONOLITH.StatsBoard");
                DontDestroyOnLoad(_canvas);
                _canvas.hideFlags = HideFlags.HideAndDontSave;
                _cv = _canvas.AddComponent<Canvas>();
                _cv.renderMode = RenderMode.ScreenSpaceOverlay;
                _cv.sortingOrder = 400;
                _sc = _canvas.AddComponent<CanvasScaler>();
                _sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                _sc.referenceResolution = new Vector2(1920f, 1080f);
                _sc.matchWidthOrHeight = 0.5f;

                GameObject board = new GameObject("board");
                board.transform.SetParent(_canvas.transform, false);
                _root = board.AddComponent<RectTransform>();

                GameObject backdrop = new GameObject("backdrop");
                backdrop.transform.SetParent(_root, false);
                _backImage = backdrop.AddComponent<Image>();
                _backImage.color = new Color(0f, 0f, 0f, 0.45f);
                _backImage.raycastTarget = false;
                _back = _backImage.rectTransform;
                _back.anchorMin = _back.anchorMax = _back.pivot = new Vector2(0f, 1f);

                // The game's own font, with a soft shadow underneath.
                try
                {
                    // The font comes from the round screen's name text when a RoundManager exists,
                    // otherwise from any TextMeshProUGUI. The material is a copy with an underlay
                    // for the shadow. If this fails, cells use the default font.
                    TMP_Text source = null;
                    if (RoundManager.Instance != null)
                        source = Traverse.Create(RoundManager.Instance).Field("playerName").GetValue() as TMP_Text;
                    if (source == null) source = FindObjectOfType<TextMeshProUGUI>();
                    if (source != null && source.font != null)
                    {
                        _font = source.font;
                        _mat = new Material(source.fontSharedMaterial) { name = "MONOLITH stats shadow" };
                        _mat.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                        _mat.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.45f));
                        _mat.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.25f);
                        _mat.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.25f);
                        _mat.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.2f);
                    }
                }
                catch { }
                // Starts inactive; Show turns it on.
                _canvas.SetActive(false);
            }

            /// <summary>
            /// Hides the canvas and restores the counters. The component stays on while hits are
            /// still waiting to be flushed.
            /// </summary>
            internal void Hide()
            {
                if (_canvas != null) _canvas.SetActive(false);
                Counters(true);
                if (!_waitOnly) enabled = false;
            }

            // The fps and ping counters are hidden while the board is up.
            private void Counters(bool back)
            {
                // With back set, re-enables the counters this board turned off and forgets them.
                // Otherwise it turns off the fps and ping counters that are on and records them,
                // so counters the player had off stay off.
                try
                {
                    if (back)
                    {
                        foreach (Behaviour b in _counters)
                            if (b != null) b.enabled = true;
                        _counters.Clear();
                        return;
                    }
                    PauseManager pm = PauseManager.Instance;
                    if (pm == null) return;
                    foreach (Behaviour b in new Behaviour[] { pm.minimalFpsText, pm.minimalPingText })
                        if (b != null && b.enabled && !_counters.Contains(b))
                        {
                            b.enabled = false;
                            _counters.Add(b);
                        }
                }
                catch (Exception e) { Quiet(e); }
            }

            /// <summary>
            /// Turns Update on only to flush waiting hits, and only when it is not already running
            /// for a board.
            /// </summary>
            internal void Wait()
            {
                if (!enabled)
                {
                    _waitOnly = true;
                    enabled = true;
                }
            }

            /// <summary>
            /// Flushes waiting hits every frame. In wait-only mode it turns itself off once none
            /// are left and skips the board logic.
            /// </summary>
            private void Update()
            {
                if (Waiting.Count > 0) Flush();
                if (_waitOnly)
                {
                    if (Waiting.Count == 0)
                    {
                        _waitOnly = false;
                        enabled = false;
                    }
                    return;
                }

                // During the 10 second window, placement in the room is tried each frame until it
                // succeeds. An exception ends the window and puts the board back on the screen.
                if (_full && !_world && Time.unscaledTime < _worldUntil && _root != null)
                {
                    try
                    {
                        if (InRoom()) _worldUntil = -1f;
                    }
                    catch (Exception e)
                    {
                        _worldUntil = -1f;
                        Flat();
                        Quiet(e);
                    }
                }
                else if (_full && !_world && _worldUntil > 0f)
                {
                    if (MatchStatsPlugin.Log != null)
                        MatchStatsPlugin.Log.LogInfo("Match stats: the victory board stays on the screen: " + (_whyFlat ?? "?"));
                    _worldUntil = -1f;
                }

                if (_full && _flyAt >= 0f && _root != null)
                {
                    // Cubic ease-out. Example: halfway through, at t 0.5, the board has covered 1
                    // - 0.125 = 0.875 of the way.
                    float t = Mathf.Clamp01((Time.unscaledTime - _flyAt) / Fly);
                    float eased = 1f - Mathf.Pow(1f - t, 3f);
                    Vector2 from = _to + new Vector2(0f, -((RectTransform)_canvas.transform).rect.height * 0.6f);
                    _root.anchoredPosition = Vector2.LerpUnclamped(from, _to, eased);
                    if (t >= 1f) _flyAt = -1f;
                }

                // The round board stays up while the end-round screen is shown. After that screen
                // closes, it hides 3 unscaled seconds later.
                if (!_full)
                {
                    PauseManager pm = PauseManager.Instance;
                    if (pm != null && pm.onEndRoundScreen)
                    {
                        _hideAt = -1f;
                        return;
                    }
                    if (_hideAt < 0f)
                    {
                        _hideAt = Time.unscaledTime + 3f;
                        return;
                    }
                    if (Time.unscaledTime >= _hideAt) Hide();
                }
            }
        }
    }
}
