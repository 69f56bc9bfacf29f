using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using BepInEx.Configuration;
using FishNet;
using FishNet.Object;
using UnityEngine.InputSystem;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System;
using ModMenu;

namespace GalroBex;

/// <summary>Silences noisy Unity engine console output: networking warnings thrown while nobody is online, and this game's stray numeric debug logs ("reload0"). Everything else passes through untouched.</summary>
internal sealed class QuietLog : ILogHandler
{
    /// <summary>Match on the first characters only, so a message is still dropped if the game appends data after the prefix.</summary>
    private static readonly string[] DroppedWarnings =
    {
        "Cannot complete action because server is not active",
        "Cannot complete operation as server when server is not active",
        "Cannot complete action because client is not active",
        "Cannot complete action because you are not the owner of this object",
        "Spawned NetworkObject was expected to exist but does not",
        "PlayOneShot was called with a null AudioClip",
        "Ownership cannot be given for object",
        "Can not play a disabled audio source",
        "NetworkAudioClips instance has not been assigned",
    };

    private readonly ILogHandler _next;

    private QuietLog(ILogHandler next)
    {
        _next = next;
    }

    internal static void Install()
    {
        var logger = UnityEngine.Debug.unityLogger;
        // Without this guard a second install would wrap the handler twice, and a null handler
        // would leave _next null.
        if (logger.logHandler == null || logger.logHandler is QuietLog)
            return;
        logger.logHandler = new QuietLog(logger.logHandler);
    }

    public void LogFormat(LogType logType, UnityEngine.Object context, string format, params object[] args)
    {
        // Only Warning and Log messages are ever filtered; errors, asserts and exceptions always
        // reach the next handler.
        if ((logType == LogType.Warning || logType == LogType.Log) && Drop(logType, format, args))
            return;
        _next.LogFormat(logType, context, format, args);
    }

    public void LogException(Exception exception, UnityEngine.Object context)
    {
        _next.LogException(exception, context);
    }

    private static bool Drop(LogType type, string format, object[] args)
    {
        // Debug.Log(message) reaches here as the format "{0}" with the message as the argument.
        string message = format == "{0}" && args != null && args.Length != 0 ? args[0] as string : format;
        if (string.IsNullOrEmpty(message))
            return false;

        if (type == LogType.Warning)
        {
            foreach (string warning in DroppedWarnings)
                if (message.StartsWith(warning, StringComparison.Ordinal))
                    return true;
            return false;
        }

        // Only short digit-only logs, optionally prefixed with "reload" ("reload0", "reload12").
        if (message.Length > 8)
            return false;
        // Substring(6) cuts off the six characters of "reload". With the 8-character cap,
        // "reload12" becomes "12" and is dropped, "reload123" is kept for its length, "reloadX" is
        // kept because X is not a digit, and "12345678" is dropped.
        string rest = message.StartsWith("reload", StringComparison.Ordinal) ? message.Substring(6) : message;
        // The message is not empty here, so rest is empty only for exactly "reload", which is
        // dropped.
        if (rest.Length == 0)
            return message == "reload";
        foreach (char c in rest)
            if (c < '0' || c > '9')
                return false;
        return true;
    }
}

/// Shot methods that compare a hit collider's name against "Head_Col" and also mention "Neck_1_Col" get that head comparison swapped for one that accepts the neck too.
internal static class NeckHits
{
    internal static void Install()
    {
        MethodInfo streq = AccessTools.Method(typeof(string), "op_Equality", new[] { typeof(string), typeof(string) });
        HarmonyMethod transpile = new HarmonyMethod(AccessTools.Method(typeof(NeckHits), nameof(Transpiler)));
        int n = 0;
        // Every class in the game assembly that descends from Weapon.
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Weapon).Assembly))
            if (typeof(Weapon).IsAssignableFrom(type))
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
                    if (!method.IsAbstract && method.GetMethodBody() is not null)
                    {
                        List<CodeInstruction> code;
                        // Methods whose body cannot be read are skipped instead of failing the
                        // whole install.
                        try { code = PatchProcessor.GetOriginalInstructions(method); }
                        catch { continue; }
                        bool mentionsNeck = false, comparesHead = false;
                        for (int j = 0; j < code.Count; j++)
                        {
                            if (code[j].opcode != OpCodes.Ldstr)
                                continue;
                            string s = code[j].operand as string;
                            if (s == "Neck_1_Col")
                                mentionsNeck = true;
                            else if (s == "Head_Col" && j + 1 < code.Count && code[j + 1].Calls(streq))
                                comparesHead = true;
                        }
                        // A method is patched only if it mentions the neck name somewhere and also
                        // tests "Head_Col" with ==.
                        if (!mentionsNeck || !comparesHead)
                            continue;
                        GalroBexPlugin.Harmony.Patch(method, transpiler: transpile);
                        n++;
                    }
        GalroBexPlugin.Note($"Neck hitmarkers: {n} shot methods");
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo streq = AccessTools.Method(typeof(string), "op_Equality", new[] { typeof(string), typeof(string) });
        MethodInfo check = AccessTools.Method(typeof(NeckHits), nameof(HeadOrNeck));
        var code = new List<CodeInstruction>(instructions);
        for (int i = 0; i + 1 < code.Count; i++)
            // Each equality test against "Head_Col" is replaced by a call that also accepts the neck.
            if (code[i].opcode == OpCodes.Ldstr && (string)code[i].operand == "Head_Col" && code[i + 1].Calls(streq))
                code[i + 1] = new CodeInstruction(OpCodes.Call, check) { labels = code[i + 1].labels, blocks = code[i + 1].blocks };
        return code;
    }

    /// The head test, extended so that a neck hit also counts as a head hit.
    public static bool HeadOrNeck(string name, string head)
    {
        // Every rewritten call passes "Head_Col" as head. The extra check keeps the result plain
        // equality for any other value.
        return name == head || (head == "Head_Col" && name == "Neck_1_Col");
    }
}

/// Trail options: hide your own or other players' trails, tint them, and draw each trail as a straight line from the muzzle to the hit with the chosen width and opacity. A dark tint on a glowing trail switches it to a plain sprite copy of its material.
internal static class BulletTrails
{
    private struct Last { public Vector3 From; public Vector3 End; public LineRenderer Line; }

    /// The trails drawn this frame, per firing weapon.
    private static readonly Dictionary<int, Last> LastTrail = new Dictionary<int, Last>();
    private static int _trailFrame = -1;

    private static Func<bool> _mvrHides;

    internal static void Install()
    {
        int n = 0;
        // Every weapon's trail-spawning rpc, found at runtime.
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Weapon).Assembly))
            if (typeof(Weapon).IsAssignableFrom(type))
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
                    if (method.Name.StartsWith("RpcLogic___SpawnBulletTrail_", StringComparison.Ordinal))
                    {
                        GameHook.Add(type, method.Name, null, typeof(BulletTrails), "SkipPrefix", null, AnyHidden, 800, -1, null);
                        GameHook.Add(type, method.Name, null, typeof(BulletTrails), "TintPrefix", null, () => !GalroBexPlugin.BulletTrailColor.IsDefault && !AllHidden(), -1, -1, null);
                        GameHook.Add(type, method.Name, null, typeof(BulletTrails), "StraightPrefix", null, () => !AllHidden(), 200, -1, null);
                        n++;
                    }
        // Failing loudly here shows that no trail method matched, rather than letting the trail
        // options silently do nothing.
        if (n == 0)
            throw new MissingMethodException("Weapon", "SpawnBulletTrail");
        GalroBexPlugin.OnChange(GalroBexPlugin.HideMyTrails, () => { });
        GalroBexPlugin.OnChange(GalroBexPlugin.HideOthersTrails, () => { });
        // A changed tint repaints the trails already known at once.
        GalroBexPlugin.BulletTrailColor.Changed += () => { GameHook.RefreshAll(); Repaint(); };
    }

    private static bool AnyHidden()
    {
        return GalroBexPlugin.HideMyTrails.Value || GalroBexPlugin.HideOthersTrails.Value;
    }

    private static bool AllHidden()
    {
        return GalroBexPlugin.HideMyTrails.Value && GalroBexPlugin.HideOthersTrails.Value;
    }

    /// One trail prefab, indexed by its instance ID, with its original colours and material captured once.
    private sealed class Own
    {
        public LineRenderer Line;
        public LineFade Fade;
        public Color Start, End, FadeColor;
        public Material Mat;
        public bool Glow;
    }

    private static readonly Dictionary<int, Own> Trails = new Dictionary<int, Own>();

    private static bool SkipPrefix(Weapon __instance)
    {
        if (__instance == null)
            return true;
        // True lets the original run. False hides the trail, using the own-trail setting for the
        // owner's weapon and the other-trails setting for everyone else's.
        return !(__instance.IsOwner ? GalroBexPlugin.HideMyTrails.Value : GalroBexPlugin.HideOthersTrails.Value);
    }

    /// Whether Minimal Viewmodels is installed with its Hide Bullet Trails setting on; read once by reflection.
    private static bool MvrHides()
    {
        if (_mvrHides == null)
        {
            _mvrHides = () => false;
            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("kestrel.straftat.minimalviewmodels", out var mvr) && mvr.Instance != null)
                {
                    var prop = AccessTools.Property(mvr.Instance.GetType(), "HideBulletTrails");
                    if (prop != null && prop.GetValue(null, null) is ConfigEntry<bool> hide)
                        _mvrHides = () => hide.Value;
                }
            }
            catch (Exception e)
            {
                GalroBexPlugin.Log.LogWarning("Couldn't read Minimal Viewmodels' Hide Bullet Trails: " + e.Message);
            }
        }
        return _mvrHides();
    }

    /// Replaces the game's trail with a straight copy of the trail prefab from the muzzle to the hit point, scaled by the width and opacity settings and destroyed after a short time.
    private static bool StraightPrefix(Weapon __instance, Vector3 hitPoint)
    {
        try
        {
            if (__instance == null || __instance.bulletTrailLocal == null || __instance.shootPoint == null)
                return true;
            // Returning false skips the game's trail. A hidden trail is therefore neither drawn by
            // the game nor by this method. Your own trail is also hidden when the other plugin's
            // setting is on.
            if (!SkipPrefix(__instance) || (__instance.IsOwner && MvrHides()))
                return false;

            Vector3 muzzle = __instance.shootPoint.position;
            int key = __instance.GetInstanceID();
            // The dictionary is emptied on the first trail of each new frame, so trails are merged
            // only within the same frame.
            if (_trailFrame != Time.frameCount)
            {
                LastTrail.Clear();
                _trailFrame = Time.frameCount;
            }
            // A line destroyed by its timer compares equal to null, and then a new one is drawn.
            if (LastTrail.TryGetValue(key, out Last last) && last.Line != null)
            {
                Vector3 previous = last.End - last.From;
                Vector3 current = hitPoint - last.From;
                // Within one frame, other guns reuse the trail already drawn; a shotgun pellet reuses it only when it reaches further in nearly the same direction.
                if (__instance is not Shotgun || (current.sqrMagnitude > previous.sqrMagnitude && Vector3.Angle(previous, current) < 3f))
                {
                    // Deeper along the same line: keep the line reaching the deepest of the pellets so far.
                    if (current.sqrMagnitude > previous.sqrMagnitude)
                    {
                        last.Line.SetPosition(1, hitPoint);
                        last.End = hitPoint;
                    }
                    // Last is a struct, so the value from TryGetValue is a copy and must be
                    // written back for the new End to stick.
                    LastTrail[key] = last;
                    return false;
                }
            }

            var line = UnityEngine.Object.Instantiate(__instance.bulletTrailLocal.gameObject, muzzle, Quaternion.identity);
            var lr = line.GetComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.SetPosition(0, muzzle);
            lr.SetPosition(1, hitPoint);
            // A width of 5 becomes 3, and an opacity of 0.05 becomes 0.1. Opacity can only lower
            // alpha, and values at 1 leave the copy unchanged.
            float widthScale = Mathf.Clamp(GalroBexPlugin.TrailWidth.Value, 0.2f, 3f);
            float opacityScale = Mathf.Clamp(GalroBexPlugin.TrailOpacity.Value, 0.1f, 1f);
            if (Mathf.Abs(widthScale - 1f) > 0.001f)
                lr.widthMultiplier *= widthScale;
            if (opacityScale < 0.999f)
            {
                Color start = lr.startColor;
                Color end = lr.endColor;
                start.a *= opacityScale;
                end.a *= opacityScale;
                lr.startColor = start;
                lr.endColor = end;
                var fade = line.GetComponent<LineFade>();
                if (fade != null)
                {
                    Color c = fade.color;
                    c.a *= opacityScale;
                    fade.color = c;
                }
            }
            // Nothing else removes the copy. It lives 1.2 s for a BeamGun and 0.4 s for other
            // weapons.
            UnityEngine.Object.Destroy(line, __instance is BeamGun ? 1.2f : 0.4f);
            LastTrail[key] = new Last { From = muzzle, End = hitPoint, Line = lr };
            return false;

        }
        catch (Exception e)
        {
            GalroBexPlugin.LogErrorOnce(e, "StraightPrefix");
        }
        // After an error the game draws its own trail.
        return true;
    }

    /// Plain sprite copies of glowing trail materials, one per original material.
    private static readonly Dictionary<Material, Material> Plains = new Dictionary<Material, Material>();

    /// A plain sprite-shader copy of a glowing material with its texture, or null when there is no such shader.
    private static Material Plain(Material glow)
    {
        if (glow == null)
            return null;
        // A cached material that was destroyed compares equal to null and is rebuilt.
        if (Plains.TryGetValue(glow, out Material cached) && cached != null)
            return cached;
        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        if (shader == null)
            return null;
        cached = new Material(shader) { name = glow.name + " (GalroBex)" };
        cached.mainTexture = glow.mainTexture;
        UnityEngine.Object.DontDestroyOnLoad(cached);
        Plains[glow] = cached;
        return cached;
    }

    /// A trail's material glows if it blends over what is behind it (an additive blend).
    private static bool Adds(Material m)
    {
        if (m == null)
            return false;
        // A destination blend of 1 (BlendMode.One) adds the trail's colour to what is behind it.
        if (m.HasProperty("_DstBlend") && Mathf.RoundToInt(m.GetFloat("_DstBlend")) == 1)
            return true;
        string shader = m.shader != null ? m.shader.name : "";
        return shader.IndexOf("Add", StringComparison.OrdinalIgnoreCase) >= 0 || shader.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0;
    }


    /// Before the trail spawns: captures the trail prefab's original look once and paints it with the chosen tint.
    private static void TintPrefix(Weapon __instance)
    {
        try
        {
            LineRenderer lr = null;
            if (__instance != null && __instance.bulletTrailLocal != null)
                lr = __instance.bulletTrailLocal;
            if (lr == null)
                return;
            // The key is the prefab's LineRenderer, so weapons sharing one trail prefab share one
            // entry.
            int key = lr.GetInstanceID();
            // The original colours are captured only on first sight, so each later tint starts
            // from them and not from a colour already tinted.
            if (!Trails.TryGetValue(key, out Own own))
            {
                var fade = lr.GetComponent<LineFade>();
                Material material = lr.sharedMaterial;
                Trails[key] = own = new Own
                {
                    Line = lr,
                    Fade = fade,
                    Start = lr.startColor,
                    End = lr.endColor,
                    FadeColor = fade != null ? fade.color : Color.white,
                    Mat = material,
                    Glow = Adds(material),
                };
                GalroBexPlugin.Note("Bullet trail of " + __instance.gameObject.name.Replace("(Clone)", "").Trim() + ": " + (material != null && material.shader != null ? material.shader.name : "no material") + (own.Glow ? " (glow)" : ""));
            }
            Paint(own);
        }
        catch (Exception e)
        {
            GalroBexPlugin.LogErrorOnce(e, "TintPrefix");
        }
    }

    private static void Paint(Own own)
    {
        if (own.Line == null)
            return;
        var cs = GalroBexPlugin.BulletTrailColor;
        bool def = cs.IsDefault;
        own.Line.startColor = def ? own.Start : cs.Like(own.Start);
        own.Line.endColor = def ? own.End : cs.Like(own.End);
        if (own.Fade != null)
            own.Fade.color = def ? own.FadeColor : cs.Like(own.FadeColor);
        // A dark chosen colour on a glowing trail uses the plain copy of its material; everything else keeps the original material.
        Color c = cs.Color;
        // The brightest channel decides darkness, so (0.4, 0.2, 0.1) counts as dark. With additive
        // blending a dark colour adds little light.
        Material mat = own.Glow && !def && Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.5f ? Plain(own.Mat) : null;
        // When no plain shader exists, the original material stays.
        own.Line.sharedMaterial = mat != null ? mat : own.Mat;
    }

    /// A changed tint re-reads every trail already known straight away.
    private static void Repaint()
    {
        // Keys are removed after the loop, because changing a Dictionary while enumerating it
        // throws.
        var dead = new List<int>();
        foreach (var kv in Trails)
        {
            if (kv.Value.Line == null)
                dead.Add(kv.Key);
            else
                Paint(kv.Value);
        }
        foreach (int k in dead)
            Trails.Remove(k);
        // Once the tint is reset the game's own colours hold, with nothing cached.
        if (GalroBexPlugin.BulletTrailColor.IsDefault)
            Trails.Clear();
    }
}
