using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using FishNet.Object;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace Monolith {
  // On your screen only: whose outfit and hat somebody else sees instead of their own,
  // and the colors of the game's own outlines.
  internal static class Players {
    // Forced outfits and hats, the outline colors shared with the game's own settings, and
    // the two lobby options remembered between launches.
    internal static ConfigEntry<string> EnemyOutfit;
    /// <summary>
    /// Values are names as listed by Outfits() and Hats(), matched exactly; an unknown name leaves
    /// the player as they are.
    /// </summary>
    internal static ConfigEntry<string> TeamOutfit, EnemyHat, TeamHat;
    internal static ConfigEntry<Color> EnemyOutline;
    internal static ConfigEntry<Color> TeamOutline;
    internal static ConfigEntry<bool> HostOutlines, HostFriendlyFire;

    private const string TeamKey = "TeamOutlineColor";
    private const string EnemyKey = "EnemyOutlineColor";

    internal static void Bind(ConfigFile c) {
      EnemyOutfit = c.Bind("Players", "Enemy Outfit", "",
        "Every enemy in this outfit, on your screen only. Empty: their own. From the next round.");
      EnemyHat = c.Bind("Players", "Enemy Hat", "",
        "Every enemy with this hat, on your screen only. Empty: their own. From the next round.");
      TeamOutfit = c.Bind("Players", "Team Outfit", "",
        "Every teammate in this outfit, on your screen only. Empty: their own. From the next round.");
      TeamHat = c.Bind("Players", "Team Hat", "",
        "Every teammate with this hat, on your screen only. Empty: their own. From the next round.");
      EnemyOutline = c.Bind("Players", "Enemy Outline Color", Color.red,
        "The outline around enemies, in lobbies that have enemy outlines on. The game's own setting: the same here and in the game's settings. From the next round.");
      TeamOutline = c.Bind("Players", "Team Outline Color", new Color(0.5803921f, 0.6666667f, 1f, 1f),
        "The outline around teammates. The game's own setting: the same here and in the game's settings. From the next round.");
      // Whatever the game already has is the start; whatever is set in either place from
      // here on is written to both.
      try {
        // Read before the change handlers are added below, so the first read is never written back
        // to the game.
        FromGame(TeamOutline, TeamKey);
        FromGame(EnemyOutline, EnemyKey);
        OutlineHandler.TeamColor = TeamOutline.Value;
        OutlineHandler.EnemyColor = EnemyOutline.Value;
      } catch (Exception e) { BundlePlugin.Log.LogInfo("Players: the game's outline colors could not be read: " + e.Message); }
      TeamOutline.SettingChanged += (s, e) => ToGame(true);
      EnemyOutline.SettingChanged += (s, e) => ToGame(false);
      // The game's two lobby options, remembered here between launches and written into the
      // lobby window's checkboxes.
      HostOutlines = Box.Remember(c.Bind("Players", "Enemy Outlines In My Lobbies", false,
        "The game's lobby option for enemy outlines, remembered between launches. It counts in lobbies you host; in somebody else's lobby the host decides."),
        l => l.enemyOutlineToggle);
      HostFriendlyFire = Box.Remember(c.Bind("Players", "Friendly Fire In My Lobbies", true,
        "The game's lobby option for friendly fire, remembered between launches. It counts in lobbies you host; in somebody else's lobby the host decides."),
        l => l.friendlyFireToggle);
    }

    // After the lobby window starts, the remembered options are written into its checkboxes.
    static void LobbyMade(SteamLobby __instance) { Box.SetAll(__instance); }

    // The game's own settings hold a color as a hex string under its own keys. Where it
    // differs from the one here, the game's wins.
    private static void FromGame(ConfigEntry<Color> entry, string key) {
      if (!PlayerPrefs.HasKey(key)) return;
      Color c;
      // The game stores the hex without '#'. A value that does not parse keeps the setting here.
      if (!ColorUtility.TryParseHtmlString("#" + PlayerPrefs.GetString(key), out c)) return;
      // Compared as 8-bit RGBA hex, so float noise within one step is no change: 0.5803921 and
      // 0.5804 both round to 148.
      if (ColorUtility.ToHtmlStringRGBA(c) == ColorUtility.ToHtmlStringRGBA(entry.Value)) return;
      // Stops ToGame from writing the value straight back to the game.
      _fromGame = true;
      try { entry.Value = c; } finally { _fromGame = false; }
    }

    static bool _fromGame;

    // What is set here goes to the game's live outlines, to its own settings, and to the
    // color inputs of its settings screens.
    private static void ToGame(bool team) {
      if (_fromGame) return;
      try {
        Color c = team ? TeamOutline.Value : EnemyOutline.Value;
        if (team) OutlineHandler.TeamColor = c;
        else OutlineHandler.EnemyColor = c;
        PlayerPrefs.SetString(team ? TeamKey : EnemyKey, ColorUtility.ToHtmlStringRGBA(c));
        // Saved at once, so the color persists even if the game ends without saving its settings.
        PlayerPrefs.Save();
        // The settings screen's color input is given the new color and started again so it
        // shows it.
        var ui = team ? TeamUi : EnemyUi;
        if (ui == null) return;
        // FindObjectsOfTypeAll also returns loaded assets that are in no scene; those are skipped
        // below.
        foreach (var h in Resources.FindObjectsOfTypeAll<OutlineHandler>()) {
          if (h == null || !h.gameObject.scene.IsValid()) continue; // not in a scene
          var cis = ui.GetValue(h) as ColorInputSetting;
          if (cis == null) continue;
          cis.color = c;
          // Start is run only to redraw the input; a failure there does not stop the other inputs.
          try { cis.Start(); } catch {}
        }
      } catch (Exception e) { BundlePlugin.Log.LogInfo("Players: the outline color was not passed to the game: " + e.Message); }
    }

    static readonly FieldInfo TeamUi = AccessTools.Field(typeof(OutlineHandler), "teamOutline");
    static readonly FieldInfo EnemyUi = AccessTools.Field(typeof(OutlineHandler), "enemyOutline");

    // After the game saves an outline color from its own settings screen, the setting here
    // follows.
    private static void SavedInGame(Color __0, System.Reflection.MethodBase __originalMethod) {
      try {
        // One postfix serves both save methods; the method name tells which color. Any other name
        // counts as enemy.
        var entry = __originalMethod.Name == "SaveTeamOutline" ? TeamOutline : EnemyOutline;
        if (ColorUtility.ToHtmlStringRGBA(__0) == ColorUtility.ToHtmlStringRGBA(entry.Value)) return;
        _fromGame = true;
        try { entry.Value = __0; } finally { _fromGame = false; }
      } catch {}
    }

    internal static void Install(Harmony h) {
      // Deaths, so a drawn hat falls off with its player.
      var health = AccessTools.Method(typeof(PlayerHealth), "sync___set_value_health");
      // Looked up by name because the prefix is private.
      if (health != null) h.Patch(health, prefix: new HarmonyMethod(typeof(Players).GetMethod("Died", BindingFlags.Static | BindingFlags.NonPublic)));
      var mat = typeof(Players).GetMethod("MatTr", BindingFlags.Static | BindingFlags.NonPublic); // transpilers must be static
      var dress = typeof(Players).GetMethod("Dressed", BindingFlags.Static | BindingFlags.NonPublic);
      var saved = typeof(Players).GetMethod("SavedInGame", BindingFlags.Static | BindingFlags.NonPublic);
      // The game's two save methods for outline colors, so a color set in its own settings
      // shows here.
      foreach (var name in new[] { "SaveTeamOutline", "SaveEnemyOutline" }) {
        var set = AccessTools.Method(typeof(OutlineHandler), name);
        if (set != null) h.Patch(set, postfix: new HarmonyMethod(saved));
        else BundlePlugin.Log.LogInfo("Players: " + name + " was not found; a color set in the game's own settings shows here after a restart.");
      }
      var lobbyUp = AccessTools.Method(typeof(SteamLobby), "Start");
      if (lobbyUp != null) h.Patch(lobbyUp, postfix: new HarmonyMethod(typeof(Players).GetMethod("LobbyMade", BindingFlags.Static | BindingFlags.NonPublic)));
      else BundlePlugin.Log.LogInfo("Players: the lobby window's start was not found; the outline switch is not remembered.");
      // Matched by prefix because the generated RpcLogic name carries a suffix; the first declared
      // match is taken.
      var setup = Find(typeof(PlayerSetup), "RpcLogic___ChangeDress_");
      var kill = Find(typeof(PlayerHealth), "RpcLogic___ExplodeForAll_");
      if (setup == null) {
        BundlePlugin.Log.LogWarning("Players: the game's dress routine was not found (game update?). Forced outfits and hats are off.");
        return;
      }
      h.Patch(setup, transpiler: new HarmonyMethod(mat), postfix: new HarmonyMethod(dress));
      // The transpiler runs during Patch, so _hits already holds the dress routine's count here.
      int afterSetup = _hits;
      if (kill != null) h.Patch(kill, transpiler: new HarmonyMethod(mat));
      // The dress routine reads the outfit three times and the body routine once; other
      // counts point to a game update.
      if (afterSetup != 3 || _hits != 4) BundlePlugin.Log.LogInfo("Players: outfit read in " + afterSetup + " places of the dress routine (3 expected) and " + (_hits - afterSetup) + " of the body routine (1 expected).");
    }

    private static MethodInfo Find(Type t, string start) {
      foreach (var m in AccessTools.GetDeclaredMethods(t))
        if (m.Name.StartsWith(start, StringComparison.Ordinal)) return m;
      return null;
    }

    // Every place Mat is read becomes a call to the answer instead. Which outfit that is is
    // worked out once per call: which player this is, and which side it is on.
    private static int _hits;
    private static IEnumerable<CodeInstruction> MatTr(IEnumerable<CodeInstruction> ins) {
      var get = AccessTools.Method(typeof(PlayerSetup), "sync___get_value_mat");
      var mine = AccessTools.Method(typeof(Players), nameof(Mat));
      foreach (var i in ins) {
        // The getter takes the PlayerSetup and returns an int, as Mat does as a static, so the
        // stack is unchanged; the callvirt becomes a call.
        if (get != null && i.Calls(get)) { i.opcode = OpCodes.Call; i.operand = mine; _hits++; }
        yield return i;
      }
    }

    private static int Side(PlayerSetup ps) {
      // 0 leaves the player as the game made them: always for your own player, and whenever the
      // team cannot be told.
      if (ps == null || ps.IsOwner) return 0; // mine
      LobbyController lc = LobbyController.Instance;
      ScoreManager sm = ScoreManager.Instance;
      if (lc == null || sm == null || lc.LocalPlayerController == null) return 0;
      PlayerValues pv = ps.GetComponent<PlayerValues>();
      if (pv == null || pv.playerClient == null) return 0;
      // 2 for an enemy, 1 for a teammate.
      return sm.GetTeamId(pv.playerClient.PlayerId) != sm.GetTeamId(lc.LocalPlayerController.PlayerId) ? 2 : 1;
    }

    internal static int Mat(PlayerSetup ps) {
      // Read first so that any failure below falls back to the player's own outfit.
      int real = ps.mat;
      try {
        int side = Side(ps);
        if (side == 0) return real;
        string want = side == 2 ? EnemyOutfit.Value : TeamOutfit.Value;
        if (string.IsNullOrEmpty(want)) return real;
        // The index in Outfits() is the index in the game's mats array, since both are built in
        // the same order.
        int i = Array.IndexOf(Outfits(), want);
        return i < 0 ? real : i; // an outfit the game does not have
      } catch { return real; }
    }

    // The outfits and hats the game has, taken from its own data, and read again whenever
    // the game's cosmetics manager is a different one.
    private static string[] _outfits = new string[0], _hats = new string[0];
    private static Sprite[] _outfitPics = new Sprite[0], _hatPics = new Sprite[0];
    static CosmeticsManager _from;
    static readonly FieldInfo SuitEntries = AccessTools.Field(typeof(CosmeticsManager), "suitsChildren");
    static readonly FieldInfo HatEntries = AccessTools.Field(typeof(CosmeticsManager), "hatsChildren");

    // Each with its own name from the data, where there is one: "M_In_Uniform_00", says
    // most of nothing. Where the data has none, the name follows its own pattern below.
    private static void Names() {
      var cm = CosmeticsManager.Instance;
      // Read again only when the manager instance changes; the same one returns the cached lists.
      if (cm == null || ReferenceEquals(cm, _from)) return;
      try {
        var m = cm.mats; var ht = cm.hats;
        // Without hats the lists from before are kept and the read is tried again on the next
        // call.
        if (m == null || ht == null || ht.Length == 0) return;
        // The entries beside arrays: the clothing's own sprite for the wardrobe, and the name that may be set there.
        var suits = SuitEntries != null ? SuitEntries.GetValue(cm) as CosmeticInstance[] : null;
        var hts = HatEntries != null ? HatEntries.GetValue(cm) as CosmeticInstance[] : null;
        var outfitNames = new string[m.Length]; var outfitPics = new Sprite[m.Length];
        // The array being filled is passed with count i, so each name is checked only against the
        // ones before it.
        for (int i = 0; i < m.Length; i++) { var e = suits != null && i < suits.Length ? suits[i] : null; outfitNames[i] = Named(e, m[i] != null ? m[i].name : "outfit " + i, outfitNames, i); outfitPics[i] = e != null ? e.sprite : null; }
        var hatNames = new string[ht.Length]; var hatPics = new Sprite[ht.Length];
        for (int i = 0; i < ht.Length; i++) { var e = hts != null && i < hts.Length ? hts[i] : null; hatNames[i] = Named(e, ht[i] != null ? ht[i].name : "no hat", hatNames, i); hatPics[i] = e != null ? e.sprite : null; }
        // The lists are replaced together once all are built; _from is set last, so a failure
        // leaves the next call to retry.
        _outfits = outfitNames; _hats = hatNames; _outfitPics = outfitPics; _hatPics = hatPics; _from = cm;
      } catch (Exception e) { BundlePlugin.Log.LogInfo("Players: the game's outfits could not be read: " + e.Message); }
    }

    // The name the data gives, or failing that the object's own name tidied; where two
    // come out the same, told apart by a number.
    private static string Named(CosmeticInstance ui, string fallback, string[] taken, int count) {
      string name = ui != null && !string.IsNullOrEmpty(ui.cosmeticName) ? ui.cosmeticName.Trim() : Plain(fallback);
      // Where tidying leaves nothing, the raw object name is used.
      if (name.Length == 0) name = fallback;
      string made = name; int next = 2;
      // Three entries all named "Cap" become "Cap", "Cap 2" and "Cap 3".
      while (Array.IndexOf(taken, made, 0, count) >= 0) { made = name + " " + next; next++; }
      return made;
    }

    // "M_Copper_Suit_Update_00" into "Copper Suit Update": prefixes, a trailing _00, and
    // underlines where the game writes spaces. The rest is its own.
    private static string Plain(string name) {
      string s = name.Replace("(Clone)", "").Trim();
      // Only the first matching prefix is removed, and only when something is left after it.
      foreach (var p in new[] { "M_", "SM_", "P_", "Hat_" }) if (s.StartsWith(p, StringComparison.OrdinalIgnoreCase) && s.Length > p.Length) { s = s.Substring(p.Length); break; }
      // Only "_00" is trimmed; "_01" and the like stay in the name.
      if (s.EndsWith("_00", StringComparison.Ordinal) && s.Length > 3) s = s.Substring(0, s.Length - 3);
      return s.Replace('_', ' ').Trim();
    }

    internal static string[] Outfits() { Names(); return _outfits; }
    internal static string[] Hats() { Names(); return _hats; }

    // The thumbnail the game's own data has with the same name, or none.
    internal static Sprite Picture(bool hat, string name) {
      if (string.IsNullOrEmpty(name)) return null;
      Names();
      int i = Array.IndexOf(hat ? _hats : _outfits, name);
      var all = hat ? _hatPics : _outfitPics;
      return i < 0 || i >= all.Length ? null : all[i];
    }

    // Other players get the forced hat: where they wear one, it is hidden and the other is
    // put in its place; where they wear none, the other is put on the hat spot. Your own
    // dress is left as the game made it.
    private static void Dressed(PlayerSetup __instance, Transform ___hatToWearPosition, Vector3 __2) {
      try {
        int side = Side(__instance);
        if (side == 0) return;
        string want = side == 2 ? EnemyHat.Value : TeamHat.Value;
        if (string.IsNullOrEmpty(want)) return;
        int i = Array.IndexOf(Hats(), want);
        if (i < 0) return;
        var hat = CosmeticsManager.Instance.hats[i];
        if (hat == null) return;
        GameObject old = __instance.hat, put;
        if (old == null) {
          if (___hatToWearPosition == null) return; // no spot for it to wear
          // Where the player has no hat, the copy is parented to the hat spot and follows it.
          put = UnityEngine.Object.Instantiate(hat, ___hatToWearPosition.position, Quaternion.identity, ___hatToWearPosition);
          put.AddComponent<HatPosition>().reference = ___hatToWearPosition;
          // The dress routine's third argument gives the way the hat faces.
          put.transform.forward = __2;
          // Keyed by the PlayerHealth's instance id, which is what Died looks up.
          var hk = __instance.GetComponent<PlayerHealth>() ?? __instance.GetComponentInParent<PlayerHealth>() ?? __instance.GetComponentInChildren<PlayerHealth>();
          if (hk != null) { var k = put.AddComponent<Knock>(); k.Key = hk.GetInstanceID(); Knock.On[k.Key] = k; }
        } else {
          // A copy's name begins with its source's name (Unity adds "(Clone)"), so a matching name
          // means the same hat.
          if (old.name.StartsWith(hat.name, StringComparison.Ordinal)) return; // already wearing it
          // The player's own hat is hidden, not removed, so the game's object stays as the game
          // expects.
          foreach (var r in old.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
          put = UnityEngine.Object.Instantiate(hat, old.transform.position, old.transform.rotation, old.transform);
          var s = hat.transform.localScale; var os = old.transform.localScale;
          // Divided by the parent's scale so the copy keeps the hat's own size: a hat at 1 under a
          // parent at 2 gets 0.5. An axis at 0 is left as it is.
          put.transform.localScale = new Vector3(os.x != 0 ? s.x / os.x : s.x, os.y != 0 ? s.y / os.y : s.y, os.z != 0 ? s.z / os.z : s.z);
        }
        put.name = "MonolithHat";
        put.tag = "Untagged"; put.layer = 18;
        // The copy keeps none of the hat's own scripts, only the ones put on it here.
        foreach (var m in put.GetComponentsInChildren<MonoBehaviour>(true))
          if (!(m is HatPosition) && !(m is Knock)) { m.enabled = false; UnityEngine.Object.Destroy(m); }
        // Nor its colliders and bodies: it is only drawn.
        foreach (var c in put.GetComponentsInChildren<Collider>(true)) { c.enabled = false; UnityEngine.Object.Destroy(c); }
        // A Rigidbody cannot be disabled, only destroyed.
        foreach (var p in put.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(p);
        // Shown even where the hat it was copied from is inactive.
        put.SetActive(true);
      } catch (Exception e) { BundlePlugin.Log.LogInfo("Players: a hat was left as it was: " + e.Message); }
    }

    // A hat drawn on your screen on a player without one of their own: when that player dies,
    // the drawn one is knocked off along the kill direction.
    internal sealed class Knock : MonoBehaviour {
      /// <summary>
      /// One drawn hat per player; a later hat on the same player replaces the entry.
      /// </summary>
      internal static readonly Dictionary<int, Knock> On = new Dictionary<int, Knock>();
      internal int Key;
      /// <summary>
      /// Removes the entry only if it is still this one, so a newer hat under the same key stays.
      /// </summary>
      void OnDestroy() { Knock k; if (On.TryGetValue(Key, out k) && ReferenceEquals(k, this)) On.Remove(Key); }
      internal void Off(Vector3 dir) {
        // Taken out of the table first, so a second death cannot knock the same hat off twice.
        On.Remove(Key);
        // A direction shorter than 0.1 counts as none, and the hat falls backwards instead.
        if (dir.sqrMagnitude < 0.01f) dir = -transform.forward;
        var follow = GetComponent<HatPosition>();
        if (follow != null) UnityEngine.Object.Destroy(follow);
        // Detached while keeping its place in the world, so it no longer follows the player.
        transform.SetParent(null, true);
        var body = gameObject.AddComponent<Rigidbody>();
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.AddForce(dir.normalized * 10f, ForceMode.Impulse);
        body.AddTorque(Vector3.Cross(Vector3.up, dir) * 40f, ForceMode.Impulse);
        // The hat is gone 2 seconds after it falls.
        UnityEngine.Object.Destroy(gameObject, 2f);
      }
    }

    // Before a player's health drops from above zero to zero or below, their drawn hat is
    // knocked off.
    private static void Died(PlayerHealth __instance, float value) {
      // Acts only on the step from above zero to zero or below; a value that stays at or below
      // zero does nothing.
      if (Knock.On.Count == 0 || value > 0 || __instance == null || __instance.sync___get_value_health() <= 0) return;
      Knock k;
      if (!Knock.On.TryGetValue(__instance.GetInstanceID(), out k) || k == null) return; // no drawn hat on this player
      try { k.Off(__instance.sync___get_value_lastKillDirection()); }
      catch (Exception e) { BundlePlugin.Log.LogInfo("Players: a drawn hat stayed on: " + e.Message); }
    }

    // One of the game's lobby checkboxes, remembered in a setting here. The lobby window's
    // start writes the setting into the checkbox, a change of the setting is written into the
    // open lobby's checkbox, and ticking the checkbox changes the setting. In a running game
    // the checkbox is set with its notification, elsewhere without.
    class Box {
      ConfigEntry<bool> _entry; Func<SteamLobby, Toggle> _of;
      int _id; bool _fromGame, _fromHere;
      readonly UnityEngine.Events.UnityAction<bool> _ticked;
      Box(ConfigEntry<bool> entry, Func<SteamLobby, Toggle> of) {
        _entry = entry; _of = of;
        // _fromHere skips changes this class made itself; _fromGame keeps the setting's change
        // handler from writing back into the checkbox.
        _ticked = on => { if (_fromHere || _entry.Value == on) return; _fromGame = true; try { _entry.Value = on; } finally { _fromGame = false; } };
        // Uses whichever lobby is current at the time of the change; with none, Set does nothing.
        entry.SettingChanged += (s, e) => { if (!_fromGame) Set(SteamLobby.Instance); };
      }
      internal static ConfigEntry<bool> Remember(ConfigEntry<bool> entry, Func<SteamLobby, Toggle> of) {
        All.Add(new Box(entry, of)); return entry;
      }
      internal static void SetAll(SteamLobby lobby) { for (int i = 0; i < All.Count; i++) All[i].Set(lobby); }
      void Set(SteamLobby lobby) {
        try {
          Toggle t = lobby != null ? _of(lobby) : null;
          if (t == null) return;
          // The listener is added once for each checkbox instance, so a new lobby window's
          // checkbox gets its own.
          if (t.GetInstanceID() != _id) { _id = t.GetInstanceID(); t.onValueChanged.AddListener(_ticked); }
          bool host = _entry.Value;
          if (t.isOn == host) return;
          _fromHere = true;
          try {
            // Where the notification fires, the listener still makes no change, because _fromHere
            // is set.
            if (GameManager.Instance != null) t.isOn = host; else t.SetIsOnWithoutNotify(host);
          } finally { _fromHere = false; }
        } catch (Exception e) { BundlePlugin.Log.LogInfo("Players: the lobby option " + _entry.Definition.Key + " was not set: " + e.Message); }
      }
      /// <summary>
      /// Filled in the order Remember is called, which is the order SetAll writes in.
      /// </summary>
      static readonly List<Box> All = new List<Box>();
    }
  }
}
