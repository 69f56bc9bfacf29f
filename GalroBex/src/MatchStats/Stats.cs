/*
 * Keeps a per-match scoreboard by hooking a game's health, killer, round, score-reset and tab-list
 * methods through Harmony, and draws the results with TextMeshPro. Each health drop becomes a Hit
 * that waits in Waiting until a killer is reported on the same or the next frame, or until
 * Board.Update flushes it a frame later. Credit then turns the Hit into damage, deaths, kills,
 * trades, opening duels and last-stand flags on the per-player P records in All. Takes are bounded
 * by the round-spawn RPC, the round-end call and scene loads, and FinishTake must run before the
 * per-take fields are reset so that survivors and clutches are read from the old state. Board, a
 * hidden component that outlives scene loads, shows a round table after each round and a full
 * table after victory, while KillTag puts a kills, deaths and damage line under each name in the
 * tab list. Bind must run first, since it creates Board.Me and the On setting that most hooks
 * read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MatchStats
{
    // MONOLITH: a scoreboard. Kills, damage, trades and last stands are
    // counted as the match goes and shown between rounds and when it is
    // over.
    //
    // A kill is a player's health reaching zero with a killer on another
    // team; damage is the health dropping in between; a trade is killing,
    // within three seconds, the one who just killed a teammate; a last
    // stand is being the only one alive on a team against two or more.
    internal static class Stats
    {
        /// <summary>
        /// The enable switch read by the hit, killer, take, round-end and scene hooks and by
        /// KillTag; when off, counting stops but the records already kept stay until a reset.
        /// </summary>
        internal static ConfigEntry<bool> On;

        // ---------------------------------------------------------------
        // Counting

        internal sealed class P
        {
            /// <summary>
            /// Display name with rich-text tags stripped; Get fills it from the client instance,
            /// and Names refreshes it or gives a placeholder.
            /// </summary>
            public string Name = "";
            /// <summary>
            /// Read once, when the record is created; Playing falls back to it for the spectator
            /// check once the player's instance is gone.
            /// </summary>
            public ulong Steam;
            /// <summary>
            /// Match totals. OpenK and OpenD count the opening death of a take on each side; Multi
            /// goes up when a take's kills reach exactly two, so three kills in one take still add
            /// one; Clutch counts last stands on a team that still had someone alive at the end of
            /// the take.
            /// </summary>
            public int Kills, Deaths, Survived, OpenK, OpenD, Trades, Multi, Clutch;
            /// <summary>
            /// Damage in percent of the victim's full health, so 100 is one full health bar.
            /// </summary>
            public float Dmg;

            // the current take
            public int RoundKills;
            /// <summary>
            /// Cleared by a lethal hit and set back by FinishTake; the survivor and last-stand
            /// checks read it.
            /// </summary>
            public bool Alive = true;
            /// <summary>
            /// Set by the last-stand check in Credit; FinishTake turns it into a Clutch when the
            /// team still has someone alive.
            /// </summary>
            public bool LastAlive;
            /// <summary>
            /// Round figures for the between-round board; they are zeroed only when a scene loads
            /// (in Scene), not in FinishTake, so they cover everything since the last load.
            /// </summary>
            public int RK, RD;
            /// <summary>
            /// Zeroed together with RK and RD.
            /// </summary>
            public float RDmg;
        }

        /// <summary>
        /// Records keyed by player id, the key of ClientInstance.playerInstances; only MatchReset
        /// clears them.
        /// </summary>
        internal static readonly Dictionary<int, P> All = new Dictionary<int, P>();

        // Each character's health the last time it was set; a hit is the
        // drop from it, and a character seen for the first time starts
        // from full health.
        private static readonly Dictionary<int, float> Known = new Dictionary<int, float>();

        // The last attacker reported for each character, and the hits
        // still waiting for one: the killer can be set a frame after the
        // health drop it belongs to.
        private static readonly Dictionary<int, int> KillerOf = new Dictionary<int, int>();
        /// <summary>
        /// Filled only when a player id was found, so a transform that failed is looked up again
        /// next time.
        /// </summary>
        private static readonly Dictionary<int, int> IdOfKiller = new Dictionary<int, int>();    // instance id to player id
        /// <summary>
        /// Frame is the frame of the health drop, matched against a killer report up to one frame
        /// later; Ph is kept for the fallback killer read in Attacker.
        /// </summary>
        private struct Hit { public int Victim; public int Frame; public float Dmg; public bool Lethal; public PlayerHealth Ph; }
        /// <summary>
        /// Keyed by PlayerHealth instance id, so each character has at most one waiting hit.
        /// </summary>
        private static readonly Dictionary<int, Hit> Waiting = new Dictionary<int, Hit>();
        /// <summary>
        /// Scratch list of keys to remove after Flush's loop, since a Dictionary cannot change
        /// while it is enumerated.
        /// </summary>
        private static readonly List<int> Done = new List<int>();

        /// <summary>
        /// PlayerHealth instance id to player id; filled only on success and cleared on every scene
        /// load with the other instance-keyed maps.
        /// </summary>
        private static readonly Dictionary<int, int> IdOf = new Dictionary<int, int>();      // instance id to player id
        /// <summary>
        /// At is Time.time when the death was counted; Killer is -1 unless it was a kill on another
        /// team.
        /// </summary>
        private struct Death { public int Victim, Killer; public float At; }
        /// <summary>
        /// Kept in time order, so the trade search can walk back from the end and stop at the first
        /// entry older than three seconds.
        /// </summary>
        private static readonly List<Death> RoundDeaths = new List<Death>();
        /// <summary>
        /// Whether the opening death of the take has been counted; only the first lethal hit after
        /// a reset sets OpenK or OpenD.
        /// </summary>
        private static bool _firstDone;
        /// <summary>
        /// FinishTake counts survivors and clutches only when a take was actually started.
        /// </summary>
        private static bool _takeOn;
        /// <summary>
        /// Set by the victory scene; the next scene load then resets the match.
        /// </summary>
        private static bool _matchOver;
        /// <summary>
        /// Quiet logs only the first exception it gets.
        /// </summary>
        private static bool _said;

        // Spectators: their Steam ids ride in the lobby data, read back
        // at most once a frame, so they are left out of the counts and
        // the board.
        private static readonly HashSet<ulong> Spectators = new HashSet<ulong>();
        /// <summary>
        /// Frame of the last lobby read; -1 forces a read on the first check.
        /// </summary>
        private static int _specFrame = -1;
        /// <summary>
        /// The last raw lobby value; the spectator set is rebuilt only when it changes.
        /// </summary>
        private static string _specRaw = "";

        /// <summary>
        /// Must run once at load: it binds the setting, installs every patch and creates the Board
        /// component the hooks call into.
        /// </summary>
        internal static void Bind(ConfigFile c, Harmony h)
        {
            // The section, key and default of the config entry; the description is shown in the
            // config file.
            On = c.Bind("Match Stats", "Enabled", true,
                "Count kills, deaths, damage and more for every player; show them between rounds and after the match.");

            // The two PlayerHealth setters patched below are located by name with AccessTools.
            Type ph = typeof(PlayerHealth);
            // Postfix, so HealthPost sees the new health value after it is set.
            h.Patch(AccessTools.Method(ph, "sync___set_value_health"),
                postfix: new HarmonyMethod(typeof(Stats), "HealthPost"));
            // Postfix on the killer setter; it can fire a frame after the health drop it belongs
            // to.
            h.Patch(AccessTools.Method(ph, "sync___set_value_killer"),
                postfix: new HarmonyMethod(typeof(Stats), "KillerPost"));
            // The prefix runs before NextRoundCall, so the take is closed and the round board
            // built from the state before the game moves on; the postfix then fits the name
            // plates.
            h.Patch(AccessTools.Method(typeof(RoundManager), "NextRoundCall"),
                prefix: new HarmonyMethod(typeof(Stats), "RoundEnd"),
                postfix: new HarmonyMethod(typeof(Stats), "RoundNames"));
            // AccessTools.Method returns null when no such method exists; tab-list tags are then
            // skipped instead of throwing.
            MethodInfo names = AccessTools.Method(typeof(PlayerListItem), "SetPlayerValues");
            if (names != null)
                h.Patch(names, postfix: new HarmonyMethod(typeof(Stats), "TabTag"));

            // A take starts when the round's spawn reaches this client.
            MethodInfo spawn = AccessTools.GetDeclaredMethods(typeof(GameManager))
                .Find(m => m.Name.StartsWith("RpcLogic___ObserversRoundSpawn", StringComparison.Ordinal));
            // The first declared GameManager method whose name starts with the prefix is patched;
            // with none, takes start only from scene loads.
            if (spawn != null)
                h.Patch(spawn, prefix: new HarmonyMethod(typeof(Stats), "TakeStart"));

            // The score reset marks a new match.
            h.Patch(AccessTools.Method(typeof(ScoreManager), "ResetScores"),
                postfix: new HarmonyMethod(typeof(Stats), "MatchReset"));

            // Every scene load goes through Scene, which clears the instance-keyed caches and
            // opens or closes takes.
            SceneManager.sceneLoaded += (s, m) => Scene(s.name);

            // A holder object for Board, kept across scene loads.
            GameObject anchor = new GameObject("MONOLITH.Stats");
            UnityEngine.Object.DontDestroyOnLoad(anchor);
            // HideAndDontSave keeps the holder out of the hierarchy and out of saved scenes.
            anchor.hideFlags = HideFlags.HideAndDontSave;
            // Set before any hook can fire, since HealthPost and the round and scene hooks call
            // Board.Me.
            Board.Me = anchor.AddComponent<Board>();
            // Disabled so Update does not run until Show or Wait enables it.
            Board.Me.enabled = false;
        }

        /// <summary>
        /// Postfix on the health setter: turns a drop from the last known health into a Hit and
        /// holds it until a killer is known.
        /// </summary>
        private static void HealthPost(PlayerHealth __instance, float value)
        {
            try {
                // Exceptions in the body go to Quiet, so a failure does not reach the patched game
                // method.
                if (!On.Value || __instance == null) return;
                int key = __instance.GetInstanceID();
                // A full health of zero or less is treated as 100.
                float fh = __instance.fullHealth > 0f ? __instance.fullHealth : 100f;
                float before;
                // A character seen for the first time is assumed to be at full health.
                if (!Known.TryGetValue(key, out before)) before = fh;
                // Stored before any early return, so the next call always compares against this
                // value.
                Known[key] = value;
                // A character already at zero that stays at zero is not counted again, so one
                // death is one death.
                if (before <= 0f && value <= 0f) return;
                // Measured from the old health capped at full: before 120, full 100, new 70 gives
                // a drop of 30.
                float drop = Mathf.Min(before, fh) - value;
                if (drop <= 0.01f) return;      // healing
                // A character whose player cannot be found is not counted at all.
                int victim = Id(__instance);
                if (victim < 0) return;
                // The drop is also capped at what was left, then scaled to percent: full 150,
                // before 150, new 90 gives 60 × 100 / 150 = 40; full 100, before 40, new -20 gives
                // a drop of 60 capped to 40, and a lethal hit.
                Hit hit = new Hit { Victim = victim, Dmg = Mathf.Min(drop, Mathf.Min(before, fh)) * 100f / fh,
                                    Lethal = value <= 0f, Frame = Time.frameCount, Ph = __instance };

                // a fall into the void or the character's own doing is
                // credited to nobody
                if (__instance.fellVoid || __instance.suicide) { Credit(hit, -1); return; }

                // a newer drop credits the one still waiting and takes its place
                Hit old;
                // A second drop before the first one got its killer credits the first with
                // whatever attacker is known now.
                if (Waiting.TryGetValue(key, out old)) {
                    Credit(old, Attacker(key, old));
                }
                // The new hit takes the slot and waits for its own killer report.
                Waiting[key] = hit;
                // Makes sure Board.Update runs to flush the hit even when no board is shown.
                Board.Me.Wait();
            } catch (Exception e) { Quiet(e); }
        }

        /// <summary>
        /// Postfix on the killer setter: records the attacker and credits a hit from this frame or
        /// the one before.
        /// </summary>
        private static void KillerPost(PlayerHealth __instance, Transform value)
        {
            try {
                // A killer cleared to null is ignored, so the last attacker recorded stays.
                if (!On.Value || __instance == null || value == null) return;
                int key = __instance.GetInstanceID();
                // -1 when the transform has no PlayerHealth with a player behind it.
                int atk = IdOfTransform(value);
                // Kept for later hits as well, so a later drop without a fresh report is credited
                // to the last attacker recorded for this character.
                KillerOf[key] = atk;
                Hit h;
                // Only a hit from this frame or the previous one is matched; an older waiting hit
                // is left for Flush.
                if (Waiting.TryGetValue(key, out h) && h.Frame >= Time.frameCount - 1) {
                    Waiting.Remove(key);
                    Credit(h, atk);
                }
            } catch (Exception e) { Quiet(e); }
        }

        /// <summary>
        /// The last attacker reported through KillerPost for a character, or -1.
        /// </summary>
        private static int Attacker(int key)
        {
            int a;
            return KillerOf.TryGetValue(key, out a) ? a : -1;
        }

        // When no killer was reported, a lethal hit takes it from the
        // health component itself.
        private static int Attacker(int key, Hit h)
        {
            // The recorded attacker is preferred over the fallback below.
            int atk = Attacker(key);
            // The fallback applies only to a lethal hit, and only when no attacker was ever
            // recorded for this character since the caches were last cleared.
            if (atk < 0 && h.Lethal && h.Ph != null && h.Ph.sync___get_value_killer() != null)
                atk = IdOfTransform(h.Ph.sync___get_value_killer());
            return atk;
        }

        // Credits the waiting hits from earlier frames, or all of them.
        internal static void Flush(bool all = false)
        {
            // Board.Update calls this every frame while hits wait; FinishTake calls it with all
            // set.
            if (Waiting.Count == 0) return;
            foreach (KeyValuePair<int, Hit> pair in Waiting) {
                // Without all, hits from the current frame stay, giving the killer report its
                // chance.
                if (all || pair.Value.Frame < Time.frameCount) {
                    Credit(pair.Value, Attacker(pair.Key, pair.Value));
                    Done.Add(pair.Key);
                }
            }
            // Removal happens after the loop, through Done.
            foreach (int k in Done) Waiting.Remove(k);
            Done.Clear();
        }

        /// <summary>
        /// Books one hit; atk is a player id or -1 for nobody. Damage and kills count only across
        /// teams, while the victim's death counts in any case.
        /// </summary>
        private static void Credit(Hit h, int atk)
        {
            // Creates the victim's record if needed, so a death is counted even for a player not
            // seen before.
            P victim = Get(h.Victim);
            // Hitting oneself is treated like having no attacker.
            if (atk == h.Victim) atk = -1;          // suicide
            P hunter = atk >= 0 ? Get(atk) : null;

            // damage only counts against another team
            if (hunter != null && Team(atk) != Team(h.Victim)) {
                // Team falls back to the player id, so without teams every other player counts as
                // an opponent.
                hunter.Dmg += h.Dmg;
                hunter.RDmg += h.Dmg;
            }
            // A hit that leaves the victim alive ends here, after its damage.
            if (!h.Lethal) return;

            victim.Deaths++;
            victim.RD++;
            victim.Alive = false;
            // Scaled game time, the clock the three-second trade window is measured on.
            float now = Time.time;
            if (hunter != null && Team(atk) != Team(h.Victim)) {
                hunter.Kills++;
                hunter.RK++;
                hunter.RoundKills++;
                // Exactly two, so Multi counts takes with two or more kills once each.
                if (hunter.RoundKills == 2) hunter.Multi++;

                // a trade: the victim killed a teammate of the hunter
                // within the last three seconds
                for (int i = RoundDeaths.Count - 1; i >= 0; i--) {
                    // Newest deaths first.
                    Death x = RoundDeaths[i];
                    // Entries are in time order, so the first one older than three seconds ends
                    // the search.
                    if (now - x.At > 3f) break;
                    // For example, a teammate of the hunter killed by the victim at 10 s and the
                    // victim killed at 12 s is a trade; at 13.5 s it is not. The hunter's own
                    // earlier death does not count.
                    if (x.Killer == h.Victim && x.Victim != atk && Team(x.Victim) == Team(atk)) { hunter.Trades++; break; }
                }
                // The first kill of the take opens it for both sides.
                if (!_firstDone) {
                    _firstDone = true;
                    hunter.OpenK++;
                    victim.OpenD++;
                }
            } else if (!_firstDone) {
                _firstDone = true;                  // the first death of the take, with no killer
                // A death with no cross-team killer is still the take's opening death, charged
                // only to the victim.
                victim.OpenD++;
            }

            // Added after the trade search, so this death cannot trade itself; a teamkill is
            // stored with no killer.
            RoundDeaths.Add(new Death { Victim = h.Victim, Killer = hunter != null ? atk : -1, At = now });

            // a last stand: one left alive on the victim's team against
            // two or more
            int team = Team(h.Victim);
            // The victim is already marked dead, so alive counts only the teammates still
            // standing.
            int alive = 0, opp = 0;
            P stander = null;
            // Players on hand and not watching are counted, and the check runs after every death.
            // LastAlive, once set, stays on until the take ends.
            foreach (KeyValuePair<int, ClientInstance> c in ClientInstance.playerInstances)
                if (c.Value != null) Get(c.Key);
            // Example: three against three, with two of the victim's team down: alive is 1 and opp
            // is 3, so the remaining teammate is flagged.
            foreach (KeyValuePair<int, P> pair in All) {
                if (!pair.Value.Alive || !ClientInstance.playerInstances.ContainsKey(pair.Key) || !Playing(pair.Key)) continue;
                if (Team(pair.Key) == team) { alive++; stander = pair.Value; } else opp++;
            }
            // stander is the only living teammate found in the loop.
            if (alive == 1 && opp >= 2 && stander != null) stander.LastAlive = true;
        }

        // ---------------------------------------------------------------
        // Takes

        private static void TakeStart()
        {
            // Runs as a prefix on the round-spawn RPC when this client receives it.
            try {
                if (!On.Value) return;
                // The previous take is closed first, so its survivors are counted before Alive is
                // reset.
                FinishTake();
                // Opens the take, so FinishTake counts its survivors later.
                _takeOn = true;
            } catch (Exception e) { Quiet(e); }
        }

        private static void FinishTake()
        {
            // Waiting hits are booked into the take they belong to before the per-take state is
            // reset.
            Flush(true);                            // last hits
            // A take that had no deaths adds no Survived or Clutch.
            if (_takeOn && RoundDeaths.Count > 0) {
                // every player on hand gets a record, so the survivors
                // and last stands are counted
                foreach (KeyValuePair<int, ClientInstance> c in ClientInstance.playerInstances)
                    if (c.Value != null) Get(c.Key);
                foreach (KeyValuePair<int, P> pair in All) {
                    P p = pair.Value;
                    // Players who left or are watching get no survival or clutch credit, though
                    // their per-take fields are still reset below.
                    if (!ClientInstance.playerInstances.ContainsKey(pair.Key) || !Playing(pair.Key)) continue;
                    if (p.Alive) p.Survived++;
                    // TeamAlive is true when anyone on the team is alive, which after a last stand
                    // means the last player standing survived.
                    if (p.LastAlive && TeamAlive(Team(pair.Key))) p.Clutch++;
                }
            }
            // Resets every record, including those skipped above.
            foreach (KeyValuePair<int, P> pair in All) {
                P p = pair.Value;
                p.Alive = true;
                p.LastAlive = false;
                p.RoundKills = 0;
            }
            // The next death will be the next take's opening death.
            _firstDone = false;
            RoundDeaths.Clear();
            _takeOn = false;
        }

        /// <summary>
        /// Whether any present, non-spectating player on the team is still alive.
        /// </summary>
        private static bool TeamAlive(int team)
        {
            foreach (KeyValuePair<int, P> pair in All)
                if (pair.Value.Alive && Team(pair.Key) == team && ClientInstance.playerInstances.ContainsKey(pair.Key) && Playing(pair.Key)) return true;
            return false;
        }

        /// <summary>
        /// Prefix on NextRoundCall: closes the take and shows the round board.
        /// </summary>
        private static void RoundEnd()
        {
            try {
                if (!On.Value) return;
                // Closes the take before the board is built, so the board shows its results.
                FinishTake();
                // Refreshes names from the live instances before they are drawn.
                Names();
                // No board when nobody has been recorded.
                if (All.Count > 0) Board.Me.Show(false);
            } catch (Exception e) { Quiet(e); }
        }

        // ---------------------------------------------------------------
        // The tab list

        // The kill counts ride under the names in the tab list.
        private static readonly HashSet<PlayerListItem> Tagged = new HashSet<PlayerListItem>();

        /// <summary>
        /// Postfix on SetPlayerValues: fits the name and adds the stats line once per tab-list
        /// item.
        /// </summary>
        private static void TabTag(PlayerListItem __instance)
        {
            try {
                // Add returns false for an item already tagged, so each item is handled once until
                // Tagged is cleared by a scene load or a reset.
                if (__instance == null || !Tagged.Add(__instance)) return;
                // Only items inside a TabScreen, including an inactive one, are tagged.
                if (__instance.GetComponentInParent<TabScreen>(true) == null) return;

                Fit(__instance.PlayerNameText);

                // The tag follows the player by the item's PlayerIdNumber.
                KillTag.Put(__instance.PlayerNameText, __instance.PlayerIdNumber);
            } catch (Exception e) { Quiet(e); }
        }

        // Long names shrink to fit instead of wrapping.
        private static void Fit(TMP_Text t)
        {
            // Returns when auto-sizing is already on, so a second call keeps the first font size
            // as the maximum instead of a shrunken one.
            if (t == null || t.enableAutoSizing) return;
            float size = t.fontSize;
            t.enableWordWrapping = false;
            t.enableAutoSizing = true;
            t.fontSizeMax = size;
            // A 40-point name can shrink to 12; a 20-point one only to 8, the floor.
            t.fontSizeMin = Mathf.Max(8f, size * 0.3f);
            t.overflowMode = TextOverflowModes.Overflow;
        }

        /// <summary>
        /// Harmony field reference to RoundManager's private playerName text.
        /// </summary>
        private static readonly AccessTools.FieldRef<RoundManager, TextMeshProUGUI> RoundSelf =
            AccessTools.FieldRefAccess<RoundManager, TextMeshProUGUI>("playerName");
        /// <summary>
        /// The same for the enemyName array.
        /// </summary>
        private static readonly AccessTools.FieldRef<RoundManager, TextMeshProUGUI[]> RoundOthers =
            AccessTools.FieldRefAccess<RoundManager, TextMeshProUGUI[]>("enemyName");

        // The round's name plates get the same fit after each round.
        private static void RoundNames(RoundManager __instance)
        {
            // Postfix on NextRoundCall, after RoundEnd has shown the board.
            try {
                Fit(RoundSelf(__instance));
                TextMeshProUGUI[] o = RoundOthers(__instance);
                if (o != null) foreach (TextMeshProUGUI t in o) Fit(t);
                // Refreshes the record names after the round's plates are set.
                Names();
            } catch (Exception e) { Quiet(e); }
        }

        // A score reset starts a new match: the records go.
        private static void MatchReset()
        {
            // Lets the next victory board log the teams again.
            Board._teamsSaid = false;
            // All match totals go; _matchOver and _said are left as they are.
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

        // The victory scene shows the full board. Going to the main menu,
        // or any scene after a victory, ends the match; any other scene
        // starts a take.
        private static void Scene(string name)
        {
            // These maps are keyed by component instance ids and are dropped on every load.
            Known.Clear();
            KillerOf.Clear();
            IdOfKiller.Clear();
            Waiting.Clear();
            IdOf.Clear();
            Tagged.Clear();
            // Victory closes the take and shows the full board; it returns before Hide, so the
            // board stays up.
            if (name == "VictoryScene") {
                FinishTake();
                Names();
                _matchOver = true;
                if (On.Value && All.Count > 0) Board.Me.Show(true);
                return;
            }
            // Any other scene takes the board down.
            Board.Me.Hide();

            // The main menu, or the first load after a victory, starts a new match.
            if (name == "MainMenu" || _matchOver) {
                MatchReset();
                _matchOver = false;
            }

            // A game scene closes any open take and opens a new one.
            if (name != "MainMenu" && On.Value) {
                FinishTake();
                _takeOn = true;
                // Round columns start over at each scene load.
                foreach (KeyValuePair<int, P> pair in All) { pair.Value.RK = 0; pair.Value.RD = 0; pair.Value.RDmg = 0f; }
                // Builds the canvas early while RoundManager exists, so Make can take its font
                // from the round's name text.
                if (RoundManager.Instance != null && Board.Me != null) Board.Me.Prepare();
            }
        }

        // ---------------------------------------------------------------

        private static P Get(int id)
        {
            // Returns the record for a player id, creating it on first use.
            P p;
            if (!All.TryGetValue(id, out p)) {
                p = new P();
                All[id] = p;
                ClientInstance c;
                // Name and Steam id are read only when the record is created; Names refreshes the
                // name later.
                if (ClientInstance.playerInstances.TryGetValue(id, out c) && c != null) {
                    p.Name = Untag(c.PlayerName);
                    p.Steam = c.PlayerSteamID;
                }
            }
            return p;
        }

        // Names come from the instances as they are now; a player without
        // one keeps his last name or gets a numbered placeholder.
        private static void Names()
        {
            // Runs before each board and after each round.
            foreach (KeyValuePair<int, P> pair in All) {
                ClientInstance c;
                string n = ClientInstance.playerInstances.TryGetValue(pair.Key, out c) && c != null
                    ? Untag(c.PlayerName) : "";
                // A player with no instance and no stored name gets a placeholder: id 0 becomes
                // "player 1".
                if (n.Length > 0) pair.Value.Name = n;
                else if (pair.Value.Name.Length == 0) pair.Value.Name = "player " + (pair.Key + 1);
            }
        }

        // Rich-text tags are stripped from names, and a tag cut off at
        // the end as well.
        private static readonly Regex Tag = new Regex(
            "</?(?:#[0-9a-f]{3,8}|color(?:=[^<>]{1,20})?|b|i|u|s|size[^<>]{0,12}|alpha[^<>]{0,12}|mark[^<>]{0,20}"
            + "|font[^<>]{0,30}|sup|sub|noparse|br|cspace[^<>]{0,12}|mspace[^<>]{0,12}|voffset[^<>]{0,12}|rotate[^<>]{0,12}"
            + "|uppercase|lowercase|smallcaps|gradient[^<>]{0,40}|sprite[^<>]{0,40}|style[^<>]{0,20}|nobr|indent[^<>]{0,12}"
            + "|pos[^<>]{0,12}|line-height[^<>]{0,12}|width[^<>]{0,12}|margin[^<>]{0,12})>",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Catches an unfinished tag at the very end, such as "&lt;#ff" or "&lt;color=re".
        /// </summary>
        private static readonly Regex CutTag = new Regex("</?(?:#[0-9a-f]{0,8}|color[^<>]{0,20})$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Strips tags, then any cut-off tag at the end, then spaces:
        /// "&lt;color=red&gt;Ann&lt;/color&gt; &lt;#ff" becomes "Ann".
        /// </summary>
        internal static string Untag(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return CutTag.Replace(Tag.Replace(name, ""), "").Trim();
        }

        /// <summary>
        /// The player's team from ScoreManager, or the player id when there is none, so a player
        /// without a team is his own team.
        /// </summary>
        internal static int Team(int id)
        {
            int t;
            ScoreManager sm = ScoreManager.Instance;
            if (sm != null && sm.PlayerIdToTeamId.TryGetValue(id, out t)) return t;
            return id;
        }

        /// <summary>
        /// Player id behind a health component, or -1; cached by instance id only when found.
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
        /// Looks on the transform, then its children, then its parents for a PlayerHealth, and
        /// caches the player id only when found.
        /// </summary>
        private static int IdOfTransform(Transform t)
        {
            int key = t.GetInstanceID();
            int id;
            if (IdOfKiller.TryGetValue(key, out id)) return id;
            PlayerHealth h = t.GetComponent<PlayerHealth>() ?? t.GetComponentInChildren<PlayerHealth>() ?? t.GetComponentInParent<PlayerHealth>();
            id = h != null ? Id(h) : -1;
            if (id >= 0) IdOfKiller[key] = id;
            return id;
        }

        /// <summary>
        /// Logs only the first exception's message, as a warning; every later one is silent.
        /// </summary>
        private static void Quiet(Exception e)
        {
            if (_said) return;
            _said = true;
            if (MatchStatsPlugin.Log != null) MatchStatsPlugin.Log.LogWarning("Match stats: " + e.Message);
        }

        // Damage on the board, rounded to whole points.
        internal static string Num(float f)
        {
            // Mathf.RoundToInt rounds halves to the even number: 12.5 shows 12 and 13.5 shows 14.
            return Mathf.RoundToInt(f).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------
        // Who is playing, and who is only watching

        private static bool Playing(int id)
        {
            // An unknown or negative id is not playing.
            if (id < 0) return false;
            ClientInstance c;
            // The live instance's Steam id is preferred; the stored one is used only when the
            // instance is gone.
            if (ClientInstance.playerInstances.TryGetValue(id, out c) && c != null) return !Watching(c.PlayerSteamID);
            P p;
            return All.TryGetValue(id, out p) && !Watching(p.Steam);
        }

        /// <summary>
        /// Whether a Steam id is in the spectator list held in the lobby data.
        /// </summary>
        private static bool Watching(ulong steam)
        {
            // An id of zero is unknown and is never treated as a spectator.
            if (steam == 0) return false;
            // The lobby is read at most once per frame, however many players are checked.
            if (_specFrame != Time.frameCount) {
                _specFrame = Time.frameCount;
                string raw = "";
                try {
                    ulong lobby = SteamLobby.Instance != null ? SteamLobby.Instance.CurrentLobbyID : 0UL;
                    // Reads the lobby data entry under the key in the call; no lobby, or a failed
                    // read, leaves the list empty.
                    if (lobby != 0) raw = Steamworks.SteamMatchmaking.GetLobbyData(new Steamworks.CSteamID(lobby), "dorsth_t_spec") ?? "";
                } catch (Exception e) { Quiet(e); }
                // The set is rebuilt only when the raw text changes.
                if (raw != _specRaw) {
                    _specRaw = raw;
                    Spectators.Clear();
                    // Comma-separated Steam ids; parts that do not parse are skipped.
                    foreach (string s in raw.Split(','))
                    { ulong v; if (ulong.TryParse(s, out v)) Spectators.Add(v); }
                }
            }
            return Spectators.Contains(steam);
        }

        /// <summary>
        /// Playing records, grouped by team unless every player has a team of their own, then
        /// ordered by kills and then damage, both highest first.
        /// </summary>
        internal static List<KeyValuePair<int, P>> Sorted()
        {
            List<KeyValuePair<int, P>> l = new List<KeyValuePair<int, P>>();
            // Spectators are left out of the board.
            foreach (KeyValuePair<int, P> pair in All) if (Playing(pair.Key)) l.Add(pair);
            bool solo = Solo(l);
            l.Sort((a, b) => {
                // Teams are ordered by ascending team id.
                if (!solo && Team(a.Key) != Team(b.Key)) return Team(a.Key).CompareTo(Team(b.Key));
                if (b.Value.Kills != a.Value.Kills) return b.Value.Kills.CompareTo(a.Value.Kills);
                return b.Value.Dmg.CompareTo(a.Value.Dmg);
            });
            return l;
        }

        // No two players share a team: everybody for himself.
        internal static bool Solo(List<KeyValuePair<int, P>> l)
        {
            // True for an empty or one-player list too; any shared team makes it false.
            HashSet<int> teams = new HashSet<int>();
            foreach (KeyValuePair<int, P> pair in l) if (!teams.Add(Team(pair.Key))) return false;
            return true;
        }

        // ---------------------------------------------------------------
        // The board

        // The kill count that rides under a player's name in the tab list.
        internal sealed class KillTag : MonoBehaviour
        {
            /// <summary>
            /// Harmony field reference to the TabScreen's private mapText, whose colour the tags
            /// copy.
            /// </summary>
            private static readonly AccessTools.FieldRef<TabScreen, TextMeshProUGUI> MapText =
                AccessTools.FieldRefAccess<TabScreen, TextMeshProUGUI>("mapText");

            /// <summary>
            /// The name text the tag sits under; its size and bounds place the tag.
            /// </summary>
            private TMP_Text _name;
            private TextMeshProUGUI _t;
            /// <summary>
            /// -1 until Put sets it; LateUpdate blanks the tag while it is negative.
            /// </summary>
            private int _id = -1;
            /// <summary>
            /// Last figures drawn; -1 forces the text to be rebuilt.
            /// </summary>
            private int _k = -1, _d = -1, _dmg = -1;

            /// <summary>
            /// Shared by every tag, and overwritten by each Put with the tab screen's map text
            /// colour.
            /// </summary>
            private static Color _mint = new Color32(0xA8, 0xE6, 0xB4, 0xFF);

            /// <summary>
            /// Attaches a tag under a name text, or reuses the one there, and points it at a player
            /// id.
            /// </summary>
            internal static void Put(TMP_Text name, int id)
            {
                if (name == null) return;
                // the colour of the tab list's map name
                TabScreen sc = name.GetComponentInParent<TabScreen>(true);
                // Reads the field twice; when the screen or its text is missing, the colour from
                // before stays.
                if (sc != null && MapText(sc) != null) _mint = MapText(sc).color;
                // An existing tag, even an inactive one, is reused, so repeated calls do not stack
                // tags.
                KillTag t = name.GetComponentInChildren<KillTag>(true);
                if (t == null) {
                    GameObject go = new GameObject("MONOLITH kills");
                    // Parented without keeping world position, so it lives in the name text's
                    // local space.
                    go.transform.SetParent(name.transform, false);
                    t = go.AddComponent<KillTag>();
                    t._name = name;
                    TextMeshProUGUI x = t._t = go.AddComponent<TextMeshProUGUI>();
                    x.raycastTarget = false; x.enableWordWrapping = false;
                    // Rich text off, so the figures print exactly as built.
                    x.overflowMode = TextOverflowModes.Overflow; x.richText = false;
                    // Same font and material as the name, so the tag matches its look.
                    x.font = name.font;
                    x.fontSharedMaterial = name.fontSharedMaterial;
                    x.alignment = TextAlignmentOptions.BottomLeft;
                    RectTransform r = x.rectTransform;
                    // Pivot at the bottom-left corner, so LateUpdate places that corner at the
                    // point it computes.
                    r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.5f); r.pivot = Vector2.zero;
                    // A fixed 400 by 40 box; overflow and no wrapping let longer text run past it.
                    r.sizeDelta = new Vector2(400f, 40f);
                }
                t._id = id;
                // Forces LateUpdate to rewrite the text for the new player.
                t._k = t._d = t._dmg = -1;
            }

            // Kept up every frame while the player is listed; cleared
            // otherwise.
            private void LateUpdate()
            {
                // Runs only on a tag that Put finished building.
                if (_t == null) return;
                Dictionary<int, ClientInstance> inst = ClientInstance.playerInstances;
                // A player not present in the instances, or counting turned off, gets a blank tag.
                if (_id < 0 || _name == null || !Stats.On.Value || inst == null || !inst.ContainsKey(_id)) {
                    if (!string.IsNullOrEmpty(_t.text)) _t.text = "";
                    _k = _d = _dmg = -1;
                    return;
                }
                P p;
                // A player with no record yet shows zeros.
                Stats.All.TryGetValue(_id, out p);
                int k = p != null ? p.Kills : 0, d = p != null ? p.Deaths : 0;
                int dmg = p != null ? Mathf.RoundToInt(p.Dmg) : 0;
                // The string is rebuilt only when a figure changes.
                if (k != _k || d != _d || dmg != _dmg) {
                    _k = k; _d = d; _dmg = dmg;
                    _t.text = "kills " + k.ToString(CultureInfo.InvariantCulture)
                        + "   deaths " + d.ToString(CultureInfo.InvariantCulture)
                        + "   damage " + dmg.ToString(CultureInfo.InvariantCulture);
                }
                // Half the name's size, at least 16: a 40-point name gives 20, a 24-point name
                // gives 16.
                _t.fontSize = Mathf.Max(16f, _name.fontSize * 0.5f);
                _t.color = _mint;
                // under the drawn text when there is some, else placed by
                // the name's alignment
                Bounds b = _name.textBounds;
                Vector3 place;
                // When text is drawn, the tag's corner goes to the drawn text's left edge, at its
                // top edge plus a fifth of the tag's size: 3.2 units for a 16-point tag.
                if (!string.IsNullOrEmpty(_name.text) && b.size.x > 0f) place = new Vector3(b.min.x, b.max.y + _t.fontSize * 0.2f, 0f);
                else {
                    Rect rect = _name.rectTransform.rect;
                    float iw = _t.preferredWidth;
                    TMPro.HorizontalAlignmentOptions ah = _name.horizontalAlignment;
                    // The left edge follows the name's alignment: right-aligned, a 120-wide tag
                    // and a rect ending at 200 give 80.
                    float px = ah == TMPro.HorizontalAlignmentOptions.Right ? rect.xMax - iw
                        : (ah == TMPro.HorizontalAlignmentOptions.Center ? rect.center.x - iw * 0.5f : rect.xMin);
                    // Vertically, a bit below the middle of the name's rect.
                    place = new Vector3(px, rect.center.y - _t.fontSize * 0.35f, 0f);
                }
                Transform tf = _t.transform;
                // Moved only when off by more than 0.1 units, so it is not rewritten every frame.
                if ((tf.localPosition - place).sqrMagnitude > 0.01f) tf.localPosition = place;
            }
        }

        /// <summary>
        /// The scoreboard overlay. Show builds the rows, Update runs the flight, the search for the
        /// rematch sign and the timed hide, and it also flushes waiting hits.
        /// </summary>
        internal sealed class Board : MonoBehaviour
        {
            /// <summary>
            /// Time at which the round board hides; -1 until it is scheduled.
            /// </summary>
            private float _hideAt = -1f;
            internal static Board Me;
            /// <summary>
            /// True for the victory board, false for the round board.
            /// </summary>
            private bool _full;
            /// <summary>
            /// True while the component is enabled only to flush hits; Hide then leaves it running.
            /// </summary>
            private bool _waitOnly;
            /// <summary>
            /// Static so MatchReset can clear it; the victory board logs the teams once per match.
            /// </summary>
            internal static bool _teamsSaid;
            private GameObject _canvas;
            /// <summary>
            /// _root holds the rows; _back is the backdrop plate inside it.
            /// </summary>
            private RectTransform _root, _back;
            /// <summary>
            /// Pad is the plate's margin round the rows; Edge is the round board's distance from
            /// the screen corner.
            /// </summary>
            private const float Pad = 14f, Edge = 24f;
            private TMP_FontAsset _font;
            private Material _mat;
            /// <summary>
            /// Pool of cells reused between shows; extra ones are hidden.
            /// </summary>
            private readonly List<TextMeshProUGUI> _cells = new List<TextMeshProUGUI>();
            /// <summary>
            /// Space added to each figure column and round the plate.
            /// </summary>
            private const float Gap = 28f;
            /// <summary>
            /// The anchored position the full board flies to.
            /// </summary>
            private Vector2 _to;
            /// <summary>
            /// Length of the flight, in seconds.
            /// </summary>
            private const float Fly = 0.55f;
            /// <summary>
            /// Unscaled time the flight starts; -1 when there is none.
            /// </summary>
            private float _flyAt = -1f;

            /// <summary>
            /// Columns of the round board.
            /// </summary>
            private static readonly string[] RoundHead = { "player", "kills", "deaths", "damage" };
            private static readonly Color Mint = new Color32(180, 242, 180, 255);
            private static readonly Color White = new Color32(248, 248, 248, 255);
            /// <summary>
            /// Characters at which Shown splits a figure such as "2-1".
            /// </summary>
            private static readonly char[] Separators = { '-', '/' };

            // The victory board, stood in the room beside the rematch sign.
            private Canvas _cv;
            /// <summary>
            /// Disabled while the board stands in the room and enabled again by Flat.
            /// </summary>
            private CanvasScaler _sc;
            private Image _backImage;
            /// <summary>
            /// True while the canvas is in world space beside the sign.
            /// </summary>
            private bool _world;
            /// <summary>
            /// _worldUntil is the deadline for finding the sign; _lookAt is the next time to look.
            /// </summary>
            private float _worldUntil = -1f, _lookAt;
            /// <summary>
            /// Why the board stayed on the screen, logged once the search ends.
            /// </summary>
            private string _whyFlat;
            private const float Turn = 85f;     // the board's turn off the sign's front
            private const float Wide = 6.5f;   // its width, in sign widths
            private const float Clear = 4.6f;  // how far to the side, in sign widths
            private const float Out = 0.25f;   // and how far forward, in sign widths
            /// <summary>
            /// Scratch builder reused by Drawable.
            /// </summary>
            private readonly StringBuilder _sb = new StringBuilder();
            /// <summary>
            /// Monospace opening tag sized to a digit, or null when no width could be measured.
            /// </summary>
            private string _digit;
            /// <summary>
            /// Hidden text used only for measuring; created on first use.
            /// </summary>
            private TextMeshProUGUI _ruler;

            // The fps and ping counters are turned off while the board
            // shows; only those that were on are turned back on.
            private readonly List<Behaviour> _counters = new List<Behaviour>();

            /// <summary>
            /// Lays out a round board (full false) or the victory board (full true) from the
            /// current records and shows it.
            /// </summary>
            internal void Show(bool full)
            {
                _full = full;
                _waitOnly = false;
                _hideAt = -1f;
                // The canvas is built on first use.
                if (_canvas == null) Make();
                // Nothing is shown if the canvas could not be built.
                if (_root == null) return;
                // Starts flat even when the last board stood in the room.
                Flat();
                // The victory board gets ten seconds to find the rematch sign.
                _worldUntil = full ? Time.unscaledTime + 10f : -1f;
                // Cleared so that only this show's reason is logged.
                _whyFlat = null;

                LobbyController lc = LobbyController.Instance;
                // The local player's id, or -1 when unknown, in which case every row takes the foe
                // colour.
                int mine = lc != null && lc.LocalPlayerController != null
                    ? lc.LocalPlayerController.PlayerId : -1;
                // own team in the game's own name colour, the others in
                // the enemy's, with fallbacks
                Color own = new Color32(172, 188, 252, 255);
                Color foe = new Color32(232, 128, 104, 255);
                Color col;
                PauseManager pmen = PauseManager.Instance;
                // The PauseManager colour strings are read with or without a leading '#': "ff0000"
                // and "#ff0000" both give red.
                if (pmen != null && ColorUtility.TryParseHtmlString("#" + (pmen.selfNameLogColor ?? "").TrimStart('#'), out col)) own = col;
                if (pmen != null && ColorUtility.TryParseHtmlString("#" + (pmen.enemyNameLogColor ?? "").TrimStart('#'), out col)) foe = col;

                List<KeyValuePair<int, P>> list = Stats.Sorted();
                bool solo = Stats.Solo(list);
                // A one-on-one without teams gets the short board.
                bool two = solo && list.Count == 2;
                // The round board has 4 columns; the victory board has 5 for a duel, 7 without
                // teams and 9 with teams.
                string[] head = !full ? RoundHead
                    : two ? new[] { "player", "kills", "deaths", "damage", "takes won" }
                    : solo ? new[] { "player", "kills", "deaths", "damage", "first k-d", "2k", "takes won" }
                    : new[] { "player", "kills", "deaths", "damage", "first k-d", "trade", "2k", "clutch", "survived" };

                // the teams, logged once per match
                if (full && !_teamsSaid && MatchStatsPlugin.Log != null) {
                    // Set before logging, so the teams are logged once per match.
                    _teamsSaid = true;
                    StringBuilder sb = new StringBuilder("Match stats: teams");
                    foreach (KeyValuePair<int, P> pair in list)
                        sb.Append(", ").Append(Drawable(pair.Value.Name)).Append(" ").Append(Stats.Team(pair.Key));
                    // Each entry is the drawable name and the team number.
                    MatchStatsPlugin.Log.LogInfo(sb + (solo ? " (no teams)" : ""));
                }

                // Larger type and taller rows for the victory board.
                float size = full ? 22f : 20f;
                float h = full ? 32f : 22f;
                // The round board re-sorts the list by its own columns: round kills, then round
                // damage.
                if (!full) list.Sort((a, b) => {
                    if (!solo && Team(a.Key) != Team(b.Key)) return Team(a.Key).CompareTo(Team(b.Key));
                    if (b.Value.RK != a.Value.RK) return b.Value.RK.CompareTo(a.Value.RK);
                    return b.Value.RDmg.CompareTo(a.Value.RDmg);
                });

                List<string[]> rows = new List<string[]>();
                List<Color> colors = new List<Color>();
                // The header row takes the header colour for both name and figures.
                rows.Add(head); colors.Add(Mint);
                foreach (KeyValuePair<int, P> pair in list) {
                    P p = pair.Value;
                    string kd = p.Kills.ToString(CultureInfo.InvariantCulture);
                    string dd = p.Deaths.ToString(CultureInfo.InvariantCulture);
                    string dm = Num(p.Dmg);
                    string sv = p.Survived.ToString(CultureInfo.InvariantCulture);
                    // Opening kills and deaths as "2-1".
                    string fo = p.OpenK + "-" + p.OpenD;
                    rows.Add(!full ? new[] { Drawable(p.Name), p.RK.ToString(CultureInfo.InvariantCulture), p.RD.ToString(CultureInfo.InvariantCulture), Num(p.RDmg) }
                        : two ? new[] { Drawable(p.Name), kd, dd, dm, sv }
                        : solo ? new[] { Drawable(p.Name), kd, dd, dm, fo, p.Multi.ToString(CultureInfo.InvariantCulture), sv }
                        : new[] { Drawable(p.Name), kd, dd, dm, fo, p.Trades.ToString(CultureInfo.InvariantCulture), p.Multi.ToString(CultureInfo.InvariantCulture), p.Clutch.ToString(CultureInfo.InvariantCulture), sv });
                    // Rows on the local player's team take the own colour, all others the foe
                    // colour.
                    colors.Add(mine >= 0 && Stats.Team(pair.Key) == Team(mine) ? own : foe);
                }

                int cols = head.Length;
                int cell = 0;
                float[] w = new float[cols];
                // Activated before the cells are measured and laid out.
                _canvas.SetActive(true);

                // the width of a digit, as a monospace tag for the figures
                float dw = Measure("0", size);
                // With a digit 11 wide at size 22 the tag is "<mspace=0.5em>", so every digit
                // takes the same width.
                _digit = dw > 0f ? "<mspace=" + (dw / size).ToString("0.###", CultureInfo.InvariantCulture) + "em>" : null;
                // Each column's width is the widest of its entries: names by drawn width, figures
                // by preferred width with their monospace tags.
                for (int c = 0; c < cols; c++) {
                    float mw = 0f;
                    int len = 0;
                    for (int x = 0; x < rows.Count; x++) {
                        string[] v = rows[x];
                        if (c >= v.Length || v[c] == null) continue;
                        len = Math.Max(len, v[c].Length);
                        mw = Math.Max(mw, c == 0 ? Ink(v[c], size) : Measure(Shown(x, c, v[c]), size));
                    }
                    // a column measured too narrow for its characters gets
                    // an estimate instead
                    if (mw < len * size * 0.3f) mw = len * size * 0.6f;
                    // the name column is capped
                    if (c == 0) mw = Mathf.Min(mw, full ? 260f : 220f);
                    // Figure columns get Gap added; a column whose longest entry is "12" at size
                    // 22 and measured 5 wide falls below 13.2, is estimated at 26.4 and becomes
                    // 54.4.
                    w[c] = mw + (c > 0 ? Gap : 0f);
                }

                // Header and rows take cells from the pool in order; cell ends as the number used.
                for (int r = 0; r < rows.Count; r++)
                    Row(ref cell, r, rows[r], w, size, h, colors[r], r == 0 ? Mint : White);
                // Cells left over from a larger board are hidden.
                for (int c = cell; c < _cells.Count; c++) _cells[c].gameObject.SetActive(false);   // unused cells from the last
                float total = 0f;
                foreach (float x in w) total += x;
                // Rows are h plus 4 apart, without the gap after the last: four players at h 22
                // give 5 × 26 - 4 = 126.
                float bh = (list.Count + 1) * (h + 4f) - 4f;
                // The plate starts Pad up and to the left of the rows; adding Gap, twice Pad, to
                // its size leaves Pad on every side.
                _back.anchoredPosition = new Vector2(-Pad, Pad);
                _back.sizeDelta = new Vector2(total + Gap, bh + Gap);
                _root.sizeDelta = new Vector2(total, bh);
                // Reset, since a previous victory board may have scaled it down.
                _root.localScale = Vector3.one;
                if (full) {
                    // the full board flies up to the lower middle of the
                    // screen, scaled down to fit
                    _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 0.5f);
                    Rect c = ((RectTransform)_canvas.transform).rect;
                    // Scaled to at most 80% of the canvas width and 36% of its height: on 1920 by
                    // 1080 with a 1000 by 500 board, min(1, 1.536, 0.7776) gives 0.7776.
                    float fit = Mathf.Min(1f, c.width * 0.8f / (total + Gap), c.height * 0.36f / (bh + Gap));
                    _root.localScale = new Vector3(fit, fit, 1f);
                    // The target centre sits 22.5% of the height above the bottom: -297 on a
                    // 1080-high canvas.
                    _to = new Vector2(0f, -c.height * 0.5f + c.height * 0.225f);
                    // The flight starts half a second later.
                    _flyAt = Time.unscaledTime + 0.5f;
                    // Until then it waits 0.6 of the canvas height below its target, the same
                    // start Update computes.
                    _root.anchoredPosition = _to + new Vector2(0f, -c.height * 0.6f);
                } else {
                    _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0f, 1f);
                    // The round board hangs from the top-left corner, inset by Edge plus Pad.
                    _root.anchoredPosition = new Vector2(Edge + Pad, -Edge - Pad);
                    _flyAt = -1f;
                }
                // The fps and ping counters are hidden while the board shows.
                Counters(false);
                // Starts Update for the flight, the search and the timed hide.
                enabled = true;
            }

            // Back to a screen overlay.
            private void Flat()
            {
                // Turns the world-space setup back into a screen overlay with the screen plate
                // colour.
                _world = false;
                if (_cv != null) _cv.renderMode = RenderMode.ScreenSpaceOverlay;
                if (_sc != null) _sc.enabled = true;
                // The same colour Make gives the plate.
                if (_backImage != null) _backImage.color = new Color(0f, 0f, 0f, 0.45f);
            }

            // Stands the victory board in the room beside the rematch
            // sign, placed and sized from the sign's text; false, with the
            // reason, when there is none.
            private bool InRoom()
            {
                // The first VictoryMenu whose private restartGame flag is true is the rematch
                // sign.
                VictoryMenu root = null;
                foreach (VictoryMenu m in UnityEngine.Object.FindObjectsOfType<VictoryMenu>())
                    if (Traverse.Create(m).Field("restartGame").GetValue<bool>()) { root = m; break; }
                if (root == null) { _whyFlat = "no rematch sign"; return false; }
                // The sign's text is looked for under its private textObject, then anywhere under
                // the menu.
                GameObject to = Traverse.Create(root).Field("textObject").GetValue<GameObject>();
                TMP_Text t = to != null ? to.GetComponentInChildren<TMP_Text>() : null;
                if (t == null) t = root.GetComponentInChildren<TMP_Text>();
                // A text with no width gives no size to place by.
                if (t == null || t.bounds.size.x <= 0f) { _whyFlat = "rematch sign has no text"; return false; }
                Transform tr = t.transform;
                Bounds b = t.bounds;
                // the sign's size in the world, and its top left corner
                float sw = b.size.x * Mathf.Abs(tr.lossyScale.x);
                float sh = b.size.y * Mathf.Abs(tr.lossyScale.y);
                // The text's top-left corner, moved into world space.
                Vector3 top = tr.TransformPoint(new Vector3(b.min.x, b.max.y, b.center.z));

                // From here on the canvas lives in world space.
                _cv.renderMode = RenderMode.WorldSpace;
                _sc.enabled = false;
                if (_backImage != null) _backImage.color = new Color(0.05f, 0.06f, 0.07f, 0.6f);
                RectTransform trans = (RectTransform)_canvas.transform;
                // The canvas is sized to the plate, so scale and placement cover the whole board.
                trans.sizeDelta = _back.sizeDelta;
                // The board becomes Wide sign widths wide: a sign 2 wide and a plate 1000 wide
                // give 6.5 × 2 / 1000 = 0.013. The Max keeps the divisor at least 1.
                float scale = Wide * sw / Mathf.Max(1f, _back.sizeDelta.x);
                float bw = _back.sizeDelta.x * scale, bh = _back.sizeDelta.y * scale;
                trans.localScale = new Vector3(scale, scale, scale);
                // Turned 85 degrees about the sign's up axis.
                Quaternion rot = tr.rotation * Quaternion.Euler(0f, -Turn, 0f);
                // A point one sign height above the corner, Clear sign widths against the sign's
                // right and Out sign widths against its forward axis.
                Vector3 edge = top + tr.up * sh - tr.right * (Clear * sw) - tr.forward * (Out * sw);
                trans.rotation = rot;
                // The canvas centre is set half a board width back along the board's right and
                // half a height up, so that point becomes the board's lower right corner.
                trans.position = edge - rot * Vector3.right * (bw * 0.5f) + tr.up * (bh * 0.5f);
                _root.localScale = Vector3.one;
                // The rows sit at the canvas centre in world space.
                _to = Vector2.zero;
                _world = true;
                // The flight starts now, rising from below into place.
                _flyAt = Time.unscaledTime;
                if (MatchStatsPlugin.Log != null) MatchStatsPlugin.Log.LogInfo("Match stats: the victory board stands in the room.");
                return true;
            }

            // Figures are set monospaced, on either side of a separator.
            private string Shown(int r, int i, string v)
            {
                // The header, the name column and a board without a digit width are left as they
                // are.
                if (r == 0 || i == 0 || _digit == null) return v;
                int cut = v.IndexOfAny(Separators);
                // "12" becomes the monospace tag, 12, then the closing tag.
                if (cut < 0) return _digit + v + "</mspace>";
                // "2-1" gets each side wrapped on its own, with the separator between them outside
                // the tags.
                return _digit + v.Substring(0, cut) + "</mspace>" + v[cut] + _digit + v.Substring(cut + 1) + "</mspace>";
            }

            private void Row(ref int cell, int r, string[] v, float[] w, float size, float rowH, Color name, Color num)
            {
                // Row r starts r rows down: row 2 at a row height of 22 sits at -52.
                float y = -(r * (rowH + 4f));
                float x = 0f;
                for (int i = 0; i < v.Length && i < w.Length; i++) {
                    // Cells come from the pool, or are made when it runs out.
                    TextMeshProUGUI t = cell < _cells.Count ? _cells[cell] : NewCell();
                    cell++;
                    string s = v[i] ?? "";
                    // rich text only for the figures; names are auto-sized
                    // and cut with an ellipsis
                    t.richText = r > 0 && i > 0;
                    t.text = Shown(r, i, s);
                    t.color = i == 0 ? name : num;
                    // Only names shrink to fit, down to three quarters of the size.
                    t.enableAutoSizing = i == 0;
                    t.fontSizeMax = size;
                    t.fontSizeMin = size * 0.75f;
                    t.fontSize = size;
                    t.overflowMode = i == 0 ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
                    t.alignment = i == 0 ? TextAlignmentOptions.BaselineLeft : TextAlignmentOptions.BaselineRight;
                    // The name cell also gets the next gap; every cell is set 0.35 of the size
                    // lower.
                    Place(t.rectTransform, x, y - size * 0.35f, i == 0 ? w[i] + Gap : w[i], rowH);
                    t.gameObject.SetActive(true);
                    // Columns follow one another by their widths, gaps included.
                    x += w[i];
                }
            }

            // Keeps only the characters the font, or its fallbacks, can draw.
            private string Drawable(string name)
            {
                // Keeps whitespace and every character the font, or its fallbacks, has, then
                // trims; without a font the name is returned as it is.
                if (_font == null || string.IsNullOrEmpty(name)) return name;
                _sb.Length = 0;
                foreach (char c in name)
                    if (char.IsWhiteSpace(c) || _font.HasCharacter(c, true)) _sb.Append(c);
                return _sb.ToString().Trim();
            }

            // One scratch text, not shown, measures the widths.
            private float Measure(string text, float size)
            {
                // With no font or no text the width is 0, which makes Show estimate instead.
                if (_font == null || string.IsNullOrEmpty(text)) return 0f;
                if (_ruler == null) {
                    // NewCell adds the cell to the pool, so it is taken out again; Row never
                    // reuses or hides it, and it stays empty under the board.
                    _ruler = NewCell();
                    _cells.Remove(_ruler);
                    _ruler.text = "";
                    _ruler.richText = true;
                }
                _ruler.fontSize = size;
                // The preferred width of the text, rich-text tags applied.
                return _ruler.GetPreferredValues(text).x;
            }

            // The drawn width of a text, from the scratch text's bounds.
            private float Ink(string text, float size)
            {
                // Measure also makes sure the ruler exists, and returns 0 when there is no font.
                if (Measure(text, size) <= 0f) return 0f;
                _ruler.text = text;
                // Rebuilds the mesh now, so textBounds describe this text within the same frame.
                _ruler.ForceMeshUpdate();
                float w = _ruler.textBounds.size.x;
                // Emptied so the ruler draws nothing.
                _ruler.text = "";
                return w;
            }

            /// <summary>
            /// Builds the canvas ahead of the first board, while a font source is at hand.
            /// </summary>
            internal void Prepare() { if (_canvas == null) Make(); }

            /// <summary>
            /// Anchors and pivots at the top-left, so x and y are offsets from the board's top-left
            /// corner.
            /// </summary>
            private static void Place(RectTransform rt, float x, float y, float w, float h)
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, y);
                rt.sizeDelta = new Vector2(w, h);
            }

            private TextMeshProUGUI NewCell()
            {
                GameObject go = new GameObject("cell");
                // Placed after the plate under the board, so it draws over it.
                go.transform.SetParent(_root, false);
                TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
                t.raycastTarget = false;
                t.enableWordWrapping = false;
                t.overflowMode = TextOverflowModes.Overflow;
                t.richText = false;
                // Without a font the cell keeps TextMeshPro's default.
                if (_font != null) {
                    t.font = _font;
                    if (_mat != null) t.fontSharedMaterial = _mat;
                }
                _cells.Add(t);
                return t;
            }

            private void Make()
            {
                // Builds the canvas, the board, its plate and the font material; the canvas stays
                // hidden until Show.
                _canvas = new GameObject("MONOLITH.StatsBoard");
                // Kept across scene loads, like the holder object.
                UnityEngine.Object.DontDestroyOnLoad(_canvas);
                _canvas.hideFlags = HideFlags.HideAndDontSave;
                Canvas c = _canvas.AddComponent<Canvas>();
                _cv = c;
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order keeps the overlay above canvases with a lower one.
                c.sortingOrder = 400;
                // scaled with the screen, from 1920 by 1080
                CanvasScaler sc = _sc = _canvas.AddComponent<CanvasScaler>();
                sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                sc.referenceResolution = new Vector2(1920f, 1080f);
                // Scaled halfway between width and height from the 1920 by 1080 reference.
                sc.matchWidthOrHeight = 0.5f;

                GameObject board = new GameObject("board");
                board.transform.SetParent(_canvas.transform, false);
                _root = board.AddComponent<RectTransform>();

                // a plate behind the rows, sized when the board is laid out
                GameObject backdrop = new GameObject("backdrop");
                backdrop.transform.SetParent(_root, false);
                // The plate is the board's first child, so later cells draw over it.
                Image img = _backImage = backdrop.AddComponent<Image>();
                img.color = new Color(0f, 0f, 0f, 0.45f);
                img.raycastTarget = false;
                _back = img.rectTransform;
                _back.anchorMin = _back.anchorMax = _back.pivot = new Vector2(0f, 1f);

                // the font comes from the round's name text, or any text
                // in the scene, in a material of its own with a drop shadow
                try {
                    TMP_Text src = null;
                    if (RoundManager.Instance != null)
                        src = Traverse.Create(RoundManager.Instance).Field("playerName").GetValue() as TMP_Text;
                    if (src == null) src = UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();
                    if (src != null && src.font != null) {
                        _font = src.font;
                        // A copy of the source material, so the shadow does not touch the game's
                        // own texts.
                        _mat = new Material(src.fontSharedMaterial) { name = "MONOLITH stats shadow" };
                        // Turns on the underlay, a soft dark shadow down and to the right.
                        _mat.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                        _mat.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.45f));
                        _mat.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.25f);
                        _mat.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.25f);
                        _mat.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.2f);
                    }
                } catch (Exception e) { Stats.Quiet(e); }
                // Hidden until Show.
                _canvas.SetActive(false);
            }

            internal void Hide()
            {
                // Hides the board and hands the counters back.
                if (_canvas != null) _canvas.SetActive(false);
                Counters(true);
                // When hits are waiting, the component stays on so Update can still flush them.
                if (!_waitOnly) enabled = false;
            }

            private void Counters(bool back)
            {
                try {
                    if (back) {
                        // Only counters the board turned off are turned on again.
                        foreach (Behaviour b in _counters) if (b != null) b.enabled = true;
                        _counters.Clear();
                        return;
                    }
                    // Without a PauseManager nothing is hidden.
                    PauseManager m = PauseManager.Instance;
                    if (m == null) return;
                    foreach (Behaviour b in new Behaviour[] { m.minimalFpsText, m.minimalPingText })
                        if (b != null && b.enabled && !_counters.Contains(b)) { b.enabled = false; _counters.Add(b); }
                } catch (Exception e) { Stats.Quiet(e); }
            }

            // Keeps Update running until the waiting hits are credited.
            internal void Wait()
            {
                // Only needed while the component is off; a shown board already runs Update.
                if (!enabled) { _waitOnly = true; enabled = true; }
            }

            private void Update()
            {
                // waiting hits are credited from the next frame on
                if (Stats.Waiting.Count > 0) Stats.Flush();
                // While running only to flush, it switches itself off once nothing is waiting.
                if (_waitOnly) {
                    if (Stats.Waiting.Count == 0) { _waitOnly = false; enabled = false; }
                    return;
                }
                // The victory board looks for the rematch sign until it is placed or the ten
                // seconds run out.
                if (_full && !_world && Time.unscaledTime < _worldUntil && _root != null) {
                    // look for the rematch sign four times a second
                    if (Time.unscaledTime >= _lookAt) {
                        _lookAt = Time.unscaledTime + 0.25f;
                        try {
                            // Once placed, the search stops.
                            if (InRoom()) _worldUntil = -1f;
                        } catch (Exception e) { _worldUntil = -1f; Flat(); Stats.Quiet(e); }
                    }
                } else if (_full && !_world && _worldUntil > 0f) {
                    // Logged once, when the search runs out without placing the board.
                    if (MatchStatsPlugin.Log != null) MatchStatsPlugin.Log.LogInfo("Match stats: the victory board stays on the screen: " + (_whyFlat ?? "?"));
                    _worldUntil = -1f;
                }
                if (_full && _flyAt >= 0f && _root != null) {
                    // Flight progress from 0 to 1 over Fly seconds of unscaled time.
                    float a = Mathf.Clamp01((Time.unscaledTime - _flyAt) / Fly);
                    // Eases out: halfway through the time, a 0.5 gives 1 - 0.5³ = 0.875 of the
                    // way.
                    float s = 1f - Mathf.Pow(1f - a, 3f);
                    // The start is recomputed from the canvas height each frame.
                    Vector2 start = _to + new Vector2(0f, -((RectTransform)_canvas.transform).rect.height * 0.6f);
                    _root.anchoredPosition = Vector2.LerpUnclamped(start, _to, s);
                    // The flight ends at its target.
                    if (a >= 1f) _flyAt = -1f;
                }
                if (!_full) {
                    // between rounds: shown while the end-of-round screen
                    // is on, then for three more seconds
                    PauseManager pm = PauseManager.Instance;
                    // While the end-of-round screen is up, the hide is not scheduled.
                    if (pm != null && pm.onEndRoundScreen) { _hideAt = -1f; return; }
                    // Once the screen is gone, the board gets three more seconds.
                    if (_hideAt < 0f) { _hideAt = Time.unscaledTime + 3f; return; }
                    // Hide also hands the counters back and, unless hits are waiting, stops
                    // Update.
                    if (Time.unscaledTime >= _hideAt) Hide();
                }
            }
        }
    }
}
