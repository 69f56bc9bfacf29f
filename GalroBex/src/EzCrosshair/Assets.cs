using System;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EzCrosshair
{
    // The crosshair pictures, before they are turned into textures.
    internal static class Images
    {
        /// <summary>
        /// Returns a bundled picture as base64 PNG text, or null for any name not listed here,
        /// including the player's own files.
        /// </summary>
        public static string Get(string name)
        {
            switch (name)
            {
                case "brackets":          return "iVBORw0KGgoAAAANSUhEUgAAACAAAAAWCAYAAAChWZ5EAAAC/ElEQVR4nLWWT0gUYRjGfzO7C1ObNSGJ0KGFDIz8R1fbDkmwtBl0EUWCBVEPeti7UHvZ+wZKRkiCRRp0qG1gICyoDhIEq6symeKIBQNabZAx4Z/tsN+us+um4toDw8x88/H8nnn5vpkXsnIh4UHiEOXxeCTAnT+IhGubIzvgsE5ajJ84jABerzcLcueCrJPGI5ggkniQBFwKhUI1DQ0NfiA5PDz8LpFIlBSitr7W3X6r/TJwPjmZfPt45PEMsJVlyoDMOhKZakj+Jn9Xa6j1Tll5WcvZc2dPlkQHesI9x9Vy9WZrqPW2/4q/SwznmLJzcjQWbQs2B1uAilLBWekv9OxlRaA50BKNRducz/MCNAWaLgn4G2BMi2s/Sg4Q178DT4VnhWDsDBCNRRuBRgAtro31dPbMlArPKtwZntHj+lNx2yhYQGZlbgFHVUWtrzxWWWNMG4vLS8tz9ob9UwTccpopbsW1G8zesDfz7rFlIGV9tT6Zhrno8/lqVEWtBz4Cv3MVCF4PNpDZFUuAecCX3U2m8JYECyhYA9mJkUhkT7fYYKzX+GIYhmUYsQex3r3mC0+zcLxYgCVx7KrA9UAvUAVUBZoDewb4l6+7yMT9SRFn+8AOQPEKnBHHrtKf6/3APDCvv9T798Eq6lusAr5IJMJe6yDcEe6ng/2Agdwa8BWO5yqgvdQSQFqk3DHxEOQT3mnBAjIVkAE7ZacmrV/WdHVN9YWFxYWLilv5AGBv2GtOl8J9vg8dATh1+tRFX7XvjLVqzaTs1BTwB3AhAsiAPGFM3LNS1qaVsvShkaE6RVG8B3pXp9x4Bx4O1Jmrpm6umpsTxsSgALsAV94iHNfH3wMLwFWgO9gcLJkvPLqF54Jg5JQXoC/c90SLa69Kpjp07ca13LUW1171hfueOJ9n/gWOhuT1+Ov7K99WZoGpuc9za5SowbuDf9pD7c9GH43OJhPJt2T+LWkyn33RgbmQUPL6wUNpyVRVldlux3Jb3uPySFDYf/6/prRQefC/qb//SibWbnQAAAAASUVORK5CYII=";
                case "chunky plus":       return "iVBORw0KGgoAAAANSUhEUgAAAAoAAAAKCAYAAACNMs+9AAAAPUlEQVR4nMXOOwoAIAwE0Vnvf+e18IMhKFppFcjwomwDIKkN+ck2ZbPMNRCk5UII38UhpaDLn/84sVNzLVbxsxQK66rOnQAAAABJRU5ErkJggg==";
                case "circle":            return "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAYAAADED76LAAABhWlDQ1BJQ0MgUHJvZmlsZQAAeJx9kT1Iw0AcxV9TtaIVBTuIOmSoThZERRylikWwUNoKrTqYXPohNGlIUlwcBdeCgx+LVQcXZ10dXAVB8APEydFJ0UVK/F9SaBHjwXE/3t173L0DhFqJqWbbOKBqlpGMRcVMdkUMvKIbfejAEESJmXo8tZCG5/i6h4+vdxGe5X3uz9Gj5EwG+ETiWaYbFvE68fSmpXPeJw6xoqQQnxOPGXRB4keuyy6/cS44LPDMkJFOzhGHiMVCC8stzIqGSjxFHFZUjfKFjMsK5y3OaqnCGvfkLwzmtOUU12kOI4ZFxJGACBkVbKAECxFaNVJMJGk/6uEfdPwJcsnk2gAjxzzKUCE5fvA/+N2tmZ+ccJOCUaD9xbY/RoDALlCv2vb3sW3XTwD/M3ClNf3lGjDzSXq1qYWPgN5t4OK6qcl7wOUOMPCkS4bkSH6aQj4PvJ/RN2WB/luga9XtrbGP0wcgTV0t3QAHh8BogbLXPN7d2drbv2ca/f0AcCJypllzgSYAAABaSURBVHichY/RCcAgDESfDuMqQpw1ncCZLLhA+tEobSj0wUG4HCEHNwVQYLoO9/ZyABY0VkgBq7XaQkRWSPGTFvHAzPyQgQ7QWtvmY+4AJaV0xifdezX5rHkBA+Q5eLIiGpIAAAAASUVORK5CYII=";
                case "cross":             return "iVBORw0KGgoAAAANSUhEUgAAAAwAAAAMCAYAAABWdVznAAAAPElEQVR4nGP8//8/AxYAE2REl2DCphofoL0GFhziGG5H1oDua3TFKPJkOQmn9dhsxGXDf3SnkO0k2msAAAv8CBv+J3ZPAAAAAElFTkSuQmCC";
                case "dark diamond":      return "iVBORw0KGgoAAAANSUhEUgAAAAoAAAAKCAYAAACNMs+9AAABhGlDQ1BJQ0MgUHJvZmlsZQAAeJx9kT1Iw0AcxV9TRSkVBwuKOGRonexiRRxLFYtgobQVWnUwufQLmjQkKS6OgmvBwY/FqoOLs64OroIg+AHi6uKk6CIl/i8ptIjx4Lgf7+497t4BQqvGVLMvDqiaZWSSCTFfWBUHXhFAEKOIICYxU09lF3PwHF/38PH1LsqzvM/9OYaUoskAn0gcZ7phEW8Qz25aOud94hCrSArxOfGUQRckfuS67PIb57LDAs8MGbnMPHGIWCz3sNzDrGKoxDPEYUXVKF/Iu6xw3uKs1hqsc0/+wmBRW8lyneYEklhCCmmIkNFAFTVYiNKqkWIiQ/sJD/+440+TSyZXFYwcC6hDheT4wf/gd7dmKTbtJgUTQP+LbX9EgIFdoN207e9j226fAP5n4Err+ustYO6T9GZXCx8Bw9vAxXVXk/eAyx1g7EmXDMmR/DSFUgl4P6NvKgAjt0Bgze2ts4/TByBHXS3fAAeHwGSZstc93j3Y29u/Zzr9/QAHc3LiC+VReAAAAJNJREFUeJyNkDsOAjEMRMdQI9hF3jsgcQMQNbegpsqF01CCQpcWPQoShLIpGMmN5/lr+hGwkrSXlCXdzeyhVsAABCCVCMCmB52B6O7Z3TMQgQuwrpCX6ghkSXzSVDgAk4ATkNz9C9UonRNwWEh6zRaeaylg+mP0UPccgWvnmCPg7eVj5z3b6lsDu6RdefjNzJ7VewNyVrX/e0ljMwAAAABJRU5ErkJggg==";
                case "diamond":           return "iVBORw0KGgoAAAANSUhEUgAAAAoAAAAKCAYAAACNMs+9AAAAcklEQVR4nJWQywnEMAxEX1KH+9hCUohRGSlt+8hpzgYfjFEuMqxDWJIBgdA89FuYlYBP5F/gmFx3H1AGakQGUnhTpx1okoqkArSopV8oA83MuofMrAecB7wBVVLxi6JzBbaVF3o8+vExf98zmOVmjduHn8G4YXw9M5RzAAAAAElFTkSuQmCC";
                case "dot":               return "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAYAAADED76LAAAAZklEQVR4nIXPwQnDQAxE0bfuIBe3YNy4dotwMc41GFyCcogCJiHkg0CMhmHUMhO01mbcvDjxyEzKsGLgqBmYy2zGiIg9i4jYr6YFR35QScvkD1MV2nrv97dY+1Y3v0qu0C5pX2/CE/ZiPhIntsABAAAAAElFTkSuQmCC";
                case "outlined plus":     return "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAVklEQVR4nN2SMQ7AMAgDz1X//2V3qLqkOKXKFm8IdIITIsdDrWromACwjT1yfgA62QBw8radUs4J8JfpFEnrJ4jJCc9mUvlDwO0gddc/sZMNAFlvU+IFejsTGMmz0YEAAAAASUVORK5CYII=";
                case "pinhole":           return "iVBORw0KGgoAAAANSUhEUgAAAAoAAAAKCAYAAACNMs+9AAAAbklEQVR4nJWQUQ3DMAwFT9NQhEB4mI0RpBCKJSD82IyG+5NMnaK22knvy6cn27BSRm5pQI60W8nM0swu5Qaku6eklJTuvshlNknKiaRzc3k9LT15Ax9gi4i91vod9N6JCIBtOP8d8yM/SefjlocfG0M/Yk1SZxgAAAAASUVORK5CYII=";
                case "plus":              return "iVBORw0KGgoAAAANSUhEUgAAAAoAAAAKCAYAAACNMs+9AAAAK0lEQVR4nGP8//8/AxqACTAiCzKhq8IFqK+QhQHhJnSAIk6SiYxoYoPN1wC5RgcU0AuUbwAAAABJRU5ErkJggg==";
                case "square":            return "iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAYAAACp8Z5+AAAAFklEQVR4nGP8////fwYkwMSABggLAAAGXQQE3kxYjAAAAABJRU5ErkJggg==";
                case "star":              return "iVBORw0KGgoAAAANSUhEUgAAAAoAAAAKCAYAAACNMs+9AAAAUklEQVR4nI2QUQrAMAxCdWfs7tjC7vj204yRpaNCQFRQYkAJIfgtHinUFnw/KEBAAzpf9OnJFCMr5OrfoCWdkkbhj+k5Nsb1tO/xcvW14PLuw29t+lWwzaChlAAAAABJRU5ErkJggg==";
                default:                  return null;
            }
        }
    }

    /// <summary>
    /// Soft dependency: this loads after the mod menu when it is installed, and runs without it.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class EzCrosshairPlugin : BaseUnityPlugin
    {
        public const string Guid = "brarafen.straftat.ezcrosshair";
        public const string Name = "ezCrosshair";
        public const string Version = "1.2.5";

        internal const string ModMenuGuid = "kestrel.straftat.modmenu";
        internal static ManualLogSource Log;

        // The first one is what a fresh install uses.
        internal static readonly string[] Names =
            { "dot", "square", "circle", "diamond", "dark diamond", "pinhole", "plus", "outlined plus", "chunky plus", "cross", "star", "brackets" };

        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<string> Pick;
        internal static ConfigEntry<Color> Tint;
        internal static ConfigEntry<bool> HitOn;
        internal static ConfigEntry<Color> HitTint;
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<bool> ShowScoped;
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<string> MenuSpot;

        static bool _hidGame;

        void Awake()
        {
            Log = Logger; Log.LogInfo(Name + " " + Version + " loaded. Brarafen was here.");
            gameObject.hideFlags = HideFlags.HideAndDontSave; // keeps the game from destroying it

            On = Config.Bind("Crosshair", "Enabled", true, "Shows your crosshair instead of the game's.");
            // This must run before Pick is bound, because Pick's default and its accepted list
            // come from Custom.All.
            Custom.Read(Config);
            // The default is "dot" when its file was found, otherwise the first name found.
            // Custom.All is never empty here.
            Pick = Config.Bind("Crosshair", "Crosshair", System.Array.IndexOf(Custom.All, Names[0]) >= 0 ? Names[0] : Custom.All[0],
                new ConfigDescription(
                    "Which crosshair: every PNG in " + Custom.Folder + ". Add your own there.",
                    new AcceptableValueList<string>(Custom.All)));
            Tint  = Config.Bind("Crosshair", "Color", Color.white, "Color of the crosshair. White keeps its own colors; the dark outline stays dark.");
            HitOn = Config.Bind("Crosshair", "Hit Color", false, "The crosshair turns the hit color for a moment when you hit someone.");
            HitTint = Config.Bind("Crosshair", "Hit Color Value", new Color(1f, 0.25f, 0.25f, 1f), "The color the crosshair turns when you hit someone.");
            // The range is 0 to 2, and Overlay clamps again in case the file holds something
            // outside it.
            Scale = Config.Bind("Crosshair", "Scale", 1f,
                new ConfigDescription("Size of the crosshair: 1 is its own size on a 1080p screen.",
                    new AcceptableValueRange<float>(0f, 2f)));
            ShowScoped = Config.Bind("Crosshair", "Show While Scoped", false, "Keeps the crosshair on while you look through a scope.");
            MenuKey = Config.Bind("Keys", "Menu", KeyCode.F2, "Opens the crosshair menu.");
            // Stored as "x,y" text.
            MenuSpot = Config.Bind("Keys", "Menu Window", "0,0", "Where the menu window is, from the middle of the screen. Drag its top bar to move it, double-click the bar to center it.");

            try
            {
                var harmony = new Harmony(Guid);
                // If the game's Crosshair has no Update or the patch fails, the error is logged
                // and the mod keeps running. The game's crosshair then stays visible under this
                // one.
                harmony.Patch(AccessTools.Method(typeof(Crosshair), "Update"),
                    postfix: new HarmonyMethod(typeof(EzCrosshairPlugin), nameof(GameCrosshairPostfix)));
            }
            catch (Exception e) { Log.LogError("Couldn't hide the game's crosshair: " + e); }

            // Any change to any setting in this config makes the overlay redo its picture, tint
            // and size on its next shown frame.
            Config.SettingChanged += (sender, e) => Overlay.Dirty = true;
            gameObject.AddComponent<Overlay>();
        }

        // Right after the game's crosshair has run its Update: its picture is made
        // invisible while the mod's crosshair is on, and shown again when it is turned off.
        static void GameCrosshairPostfix(Crosshair __instance)
        {
            var image = __instance.image;
            if (image == null) return;
            var renderer = image.canvasRenderer;

            if (On.Value)
            {
                // This records that the mod hid the game's picture, so turning the mod off
                // restores only what it took away.
                _hidGame = true;
                // Alpha is written only when it differs, so the renderer is not touched every
                // frame.
                if (renderer.GetAlpha() != 0f) renderer.SetAlpha(0f);
            }
            else if (_hidGame)
            {
                _hidGame = false;
                // With the flag cleared, later frames with the mod off leave the game's alpha
                // alone.
                if (renderer.GetAlpha() == 0f) renderer.SetAlpha(1f);
            }
        }
    }

    internal static class Custom
    {
        internal static string Folder
        {
            get { return Path.Combine(Paths.PluginPath, "MONOLITH", "Crosshairs"); }
        }

        internal static readonly Dictionary<string, string> Files = new Dictionary<string, string>();
        /// <summary>
        /// This starts as the bundled names and is replaced only when the folder gives at least one
        /// name.
        /// </summary>
        internal static string[] All = EzCrosshairPlugin.Names;
        /// <summary>
        /// The largest width or height accepted from a file in the folder, in pixels.
        /// </summary>
        internal const int Largest = 256;

        // The folder is made if it isn't there, and the crosshairs that come with MONOLITH
        // are written into it, their names keep their spaces. They are written once and
        // never again, so a change to the folder is the player's to keep.
        internal static void Read(BepInEx.Configuration.ConfigFile config)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // The flag lives in the config itself, so deleting the config file writes any
                // missing bundled pictures again.
                var written = config.Bind("Internal", "Crosshair Files Written", false, "Set once the crosshairs that come with MONOLITH have been written to its Crosshairs folder.");
                if (!written.Value)
                {
                    foreach (var name in EzCrosshairPlugin.Names)
                    {
                        var file = Path.Combine(Folder, name + ".png");
                        // A file already there is kept, never overwritten. Every name in Names has
                        // bundled bytes.
                        if (!File.Exists(file)) File.WriteAllBytes(file, Convert.FromBase64String(Images.Get(name)));
                    }
                    // This is set only after every write succeeded. A failure leaves it false, so
                    // the next start tries again.
                    written.Value = true;
                }

                var files = Directory.GetFiles(Folder, "*.png");
                // Sorted ignoring case, so the player's own crosshairs are listed alphabetically.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (var f in files)
                {
                    var name = Path.GetFileNameWithoutExtension(f);
                    if (name.Length > 0) Files[name] = f;
                }

                var names = new List<string>();
                // Bundled names come first, in their own order, and only those whose file is still
                // in the folder.
                foreach (var n in EzCrosshairPlugin.Names) if (Files.ContainsKey(n)) names.Add(n);
                var extra = 0;
                foreach (var f in files)
                {
                    var name = Path.GetFileNameWithoutExtension(f);
                    // Compared case-sensitively, so a bundled name saved with other capitals
                    // counts as one of the player's own.
                    if (name.Length > 0 && !names.Contains(name)) { names.Add(name); extra++; }
                }
                // A folder with no PNG keeps the bundled list, and Pictures then draws from the
                // bundled bytes.
                if (names.Count > 0) All = names.ToArray();
                EzCrosshairPlugin.Log.LogInfo(names.Count + " crosshairs in " + Folder
                    + (extra > 0 ? " (" + extra + " of your own)." : "."));
            }
            catch (Exception e)
            {
                // On failure All keeps the list it had, and Files may be only partly filled.
                EzCrosshairPlugin.Log.LogWarning("The crosshair folder was not read, the built-in ones are used: " + e.Message);
            }
        }
    }

    // The crosshairs as textures.
    internal static class Pictures
    {
        /// <summary>
        /// Cached by name, including null. A picture that failed is not tried again, and edits to a
        /// file on disk are not picked up, until the game restarts.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Loaded = new Dictionary<string, Texture2D>();

        public static Texture2D Get(string name)
        {
            if (Loaded.TryGetValue(name, out var tex)) return tex;
            tex = null;

            try
            {
                var bytes = Images.Get(name);
                string file;
                // A file in the folder wins over bundled bytes of the same name.
                if (Custom.Files.TryGetValue(name, out file))
                {
                    // From the Crosshairs folder, exact size: any size a decoder accepts,
                    // but not an oversized surface from a doctored file.
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "ezCrosshair " + name };
                    // The size is checked after decoding. A rejected file is cached as null and
                    // does not fall back to the bundled picture.
                    if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(file)) || tex.width > Custom.Largest || tex.height > Custom.Largest)
                    {
                        EzCrosshairPlugin.Log.LogWarning("Crosshair " + name + " not used: not a picture this can read, or larger than " + Custom.Largest + " pixels.");
                        UnityEngine.Object.Destroy(tex);
                        tex = null;
                    }
                    else { tex.filterMode = FilterMode.Point; UnityEngine.Object.DontDestroyOnLoad(tex); }
                    Loaded[name] = tex; return tex;
                }
                if (bytes != null)
                {
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "ezCrosshair " + name };
                    // Used when the folder has no file of this name, for instance when it could
                    // not be read.
                    if (!ImageConversion.LoadImage(tex, Convert.FromBase64String(bytes))) { UnityEngine.Object.Destroy(tex); tex = null; }
                    else { tex.filterMode = FilterMode.Point; UnityEngine.Object.DontDestroyOnLoad(tex); }
                }
                else EzCrosshairPlugin.Log.LogWarning("No crosshair called " + name);
            }
            catch (Exception e) { EzCrosshairPlugin.Log.LogError("Couldn't load crosshair " + name + ": " + e.Message); }

            // Also reached after an exception, so the null is cached.
            Loaded[name] = tex; return tex;
        }
    }
}
