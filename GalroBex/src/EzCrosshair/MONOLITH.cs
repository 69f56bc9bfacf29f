using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EzCrosshair
{
	[BepInPlugin(Guid, Name, Version)]
	[BepInDependency("kestrel.straftat.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
	public sealed class EzCrosshairPlugin : BaseUnityPlugin
	{
		public const string Guid    = "brarafen.straftat.ezcrosshair";  // unique id
		public const string Name    = "ezCrosshair";
		public const string Version = "1.3.9";                        // the version number

		internal const string ModMenuGuid = "kestrel.straftat.modmenu";

		internal static BepInEx.Logging.ManualLogSource Log;


		// THE CHOICES: set from the menu, kept in the file.

		internal static ConfigEntry<bool>   On;               // the crosshair, yes or no
		internal static ConfigEntry<string> Pick;             // which one: any PNG in Crosshairs

		internal static ConfigEntry<Color>  Tint;                    // its colour; white keeps the picture's own
		internal static ConfigEntry<bool>   HitOn;                   // Color: on a hit
		internal static ConfigEntry<Color>  HitTint;                 // Hit Color Value
		internal static ConfigEntry<float> Scale;             // 1 is its own size on 1080p

		internal static ConfigEntry<bool> ShowScoped;         // while scoped in, still shown

		internal static ConfigEntry<KeyCode> MenuKey;         // the key that opens it
		internal static ConfigEntry<string>  MenuSpot;        // where its window is


		private static Overlay _overlay;

		internal static void WarnOnce(string s)
		{
			// The count is checked before adding, so at most 32 distinct warnings are ever logged.
			if (Said.Count >= 32) return;       // never fill the log
			if (Said.Add(s)) Log.LogWarning(s);
		}

		// The built-in crosshairs.
		internal static readonly string[] Names =
		{
			"dot","square","circle","diamond","dark diamond","pinhole",
			"plus","outlined plus","chunky plus","cross","star","brackets",
		};

		private static readonly HashSet<string> Said = new HashSet<string>();


		// SETTING IT UP.
		private void Awake()
		{
			Log = Logger;

			// The plugin's own object stays out of the scene tree.
			gameObject.hideFlags = HideFlags.HideAndDontSave;

			// THE CHOICES: set from the menu, kept in the file.
			On    = Config.Bind("Crosshair", "Enabled", true,
				"Shows your crosshair instead of the game's.");

			// Pick's list of allowed values is built from Custom.All, so the folder must be read
			// first.
			Custom.Read();          // its own pictures, if any, before the menu lists them

			Pick  = Config.Bind<string>("Crosshair", "Crosshair",
				Array.IndexOf(Custom.All, Names[0]) >= 0 ? Names[0] : Custom.All[Custom.All.Length - 1],
				new ConfigDescription(
					"Which crosshair: every PNG in " + Custom.Folder + ". Add your own there.",
					new AcceptableValueList<string>(Custom.All)));

			Action fold = () =>
			{
				// Turning the crosshair off is stored as choosing "Default" with Enabled set back
				// to true, so off and the game's own crosshair are one state. Setting On here
				// raises SettingChanged again, but On is then true and nothing more happens.
				if (!On.Value) { Pick.Value = "Default"; On.Value = true; }
			};
			fold();
			On.SettingChanged += (_, __) => fold();

			Tint  = Config.Bind("Crosshair", "Color", Color.white,
				"Color of the crosshair. White keeps its own colors; the dark outline stays dark.");

			// THE COLOR ON A HIT.
			HitOn   = Config.Bind("Crosshair", "Hit Color", false,
				"The crosshair turns the hit color for a moment when you hit someone.");
			HitTint = Config.Bind("Crosshair", "Hit Color Value", new Color(1, 0.25f, 0.25f, 1),
				"The color the crosshair turns when you hit someone.");

			Scale = Config.Bind("Crosshair", "Scale", 1f,
				new ConfigDescription(
					"Size of the crosshair: 1 is its own size on a 1080p screen.",
					new AcceptableValueRange<float>(0f, 2f)));

			ShowScoped = Config.Bind("Crosshair", "Show While Scoped", false,
				"Keeps the crosshair on while you look through a scope.");

			// THE MENU: the key that opens it, and where its window is.
			MenuKey  = Config.Bind("Keys", "Menu", KeyCode.F2,
				"Opens the crosshair menu.");
			MenuSpot = Config.Bind("Keys", "Menu Window", "0,0",
				"Where the menu window is, from the middle of the screen. Drag its top bar to move it, double-click the bar to center it.");

			// HIDES THE GAME'S. WITHOUT THIS THE TWO WOULD BE DRAWN TOGETHER.
			try
			{
				var harm = new Harmony(Guid);
				harm.Patch(
					original: AccessTools.Method(typeof(Crosshair), "Update"),
					postfix:  new HarmonyMethod(typeof(EzCrosshairPlugin),
					                            nameof(GameCrosshairPostfix)));
			}
			catch (Exception e) { Log.LogError("Couldn't hide the game's crosshair: " + e); }


			// Any setting change makes the overlay redo its picture, colour and layout next frame.
			Config.SettingChanged += (_, e) => Overlay.Dirty = true;

			// THE CROSSHAIR ITSELF, on the plugin's own object.
			_overlay = gameObject.AddComponent<Overlay>();
		}

		// THE GAME'S OWN CROSSHAIR, HIDDEN WHILE ONE IS USED: made transparent,
		// and put back when the choice changes.
		private static bool _hidGame;

		internal static bool Ours => On.Value && Pick.Value != "Default";

		private static void GameCrosshairPostfix(Crosshair __instance)
		{
			UnityEngine.UI.Image im = __instance.image;
			if (im == null) return;
			CanvasRenderer cr = im.canvasRenderer;

			if (Ours)
			{
				_hidGame = true;
				// This postfix runs every frame; the alpha is written only when it differs.
				if (cr.GetAlpha() != 0f) cr.SetAlpha(0f);
			}
			else if (_hidGame)
			{
				_hidGame = false;
				// Alpha is restored only if it is still 0, and only after this code hid it, so an
				// alpha the game set itself is left alone.
				if (cr.GetAlpha() == 0f) cr.SetAlpha(1f);
			}
		}


		// STREPLAY REPLAYS, looked up by name at start, so a changed version of
		// theirs only turns this off.
		internal static bool Replay => _replay != null && _replay();

		private static Func<bool> _replay;

		private void Start()
		{
			// Without the replay plugin, Replay stays false.
			if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("1nf.streplay")) return;
			try
			{
				var player = AccessTools.TypeByName("Streplay.ReplayPlayer");
				var bind   = AccessTools.Method(AccessTools.TypeByName("Streplay.HudReplay"), "Bind");

				var active = AccessTools.PropertyGetter(player, "Active");
				// Func<bool> can only be bound without a target to a static getter, so a
				// non-static Active is rejected here.
				if (active == null || !active.IsStatic || bind == null)
					throw new Exception("its replay player is not built as expected");

				new Harmony("brarafen.straftat.ezcrosshair.replays").Patch(
					original: bind,
					postfix:  new HarmonyMethod(typeof(EzCrosshairPlugin),
					                            nameof(ReplayBound)));

				_replay = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), active);
				Log.LogInfo("STREPLAY replays show this crosshair.");
			}
			catch (Exception e)
			{
				Log.LogWarning("STREPLAY replays show the game's crosshair: " + e.Message);
			}
		}

		private static void ReplayBound()
		{
			try { _overlay.ForReplay(); }
			catch (Exception e) { WarnOnce("Replay crosshair: " + e.Message); }
		}
	}


	// ONE FOLDER OF ITS OWN: every PNG there is on the crosshair list.
	internal static class Custom
	{
		// THE BOUND ITS OWN PICTURES ARE SHRUNK TO.
		internal const int Largest = 256;

		// THE GAME'S OWN CROSSHAIR, SHOWN AGAIN.
		internal const string Game = "Default";

		// THE GAME'S OWN CROSSHAIR ALWAYS FIRST.
		private static string[] WithGame(IList<string> names)
		{
			List<string> all = new List<string> { Game };
			// "Default" is skipped so the game's own entry appears only once, at the front.
			foreach (string n in names) if (n != Game) all.Add(n);
			return all.ToArray();
		}

		// THE FOLDER ON DISK, AND THE PICTURES IN IT KEYED BY NAME.
		internal static string Folder =>
			Path.Combine(Paths.PluginPath, "MONOLITH", "Crosshairs");

		internal static readonly Dictionary<string, string> Files =
			new Dictionary<string, string>();

		private static string File(string name) => Path.Combine(Folder, name + ".png");


		// The LIST ON THE MENU: the game's own, the built-in ones found in the
		// folder, then the rest of the folder, or the built-in ones when the
		// folder could not be read.
		internal static string[] All = WithGame(EzCrosshairPlugin.Names);


		// READ THE FOLDER, MAKE IT IF IT IS NOT THERE. ONLY WHEN NONE OF THE
		// CROSSHAIRS IS THERE ARE ITS PICTURES WRITTEN OUT.
		internal static void Read()
		{
			try
			{
				Directory.CreateDirectory(Folder);
				// The pictures are written out only when none of the built-in names exists, so
				// deleting some of them keeps them deleted, while deleting all brings all back.
				if (!Array.Exists(EzCrosshairPlugin.Names,
				                  n => System.IO.File.Exists(File(n))))
				{
					foreach (string n in EzCrosshairPlugin.Names)
						System.IO.File.WriteAllBytes(File(n),
							Convert.FromBase64String(Images.Get(n)));
				}

				string[] files = Directory.GetFiles(Folder, "*.png");
				// Sorting makes the list order the same on every file system.
				Array.Sort(files, StringComparer.OrdinalIgnoreCase);

				foreach (string f in files)
				{
					string n = Path.GetFileNameWithoutExtension(f);
					// A file named only ".png" has an empty name and is left out.
					if (n.Length > 0) Files[n] = f;
				}

				// ITS BUILT-IN PICTURES FIRST, in their own order with whatever was
				// added after them.
				var built = new List<string>();
				foreach (string n in EzCrosshairPlugin.Names)
					if (Files.ContainsKey(n)) built.Add(n);

				int added = 0;
				foreach (string f in files)
				{
					string n = Path.GetFileNameWithoutExtension(f);
					if (n.Length > 0 && !built.Contains(n))
					{
						built.Add(n);
						added++;
					}
				}
				// An empty folder keeps the built-in list.
				if (built.Count > 0) All = WithGame(built);
				EzCrosshairPlugin.Log.LogInfo(built.Count + " crosshairs in "
					+ Folder + (added > 0 ? " (" + added + " of your own)." : "."));
			}
			catch (Exception e)
			{
				EzCrosshairPlugin.Log.LogWarning(
					"The crosshair folder was not read, the built-in ones are used: " + e.Message);
			}
		}

		// A PICTURE SHRUNK TO FIT THE BOUND: each new pixel is the alpha-weighted
		// average of the source pixels it covers.
		internal static Texture2D Shrunk(Texture2D big)
		{
			int width = big.width, height = big.height;
			float ratio = (float)Largest / Mathf.Max(width, height);
			int bw = Mathf.Max(1, Mathf.RoundToInt(width  * ratio));
			int bh = Mathf.Max(1, Mathf.RoundToInt(height * ratio));

			Color32[] src = big.GetPixels32();
			Color32[] dst = new Color32[bw * bh];

			for (int y = 0; y < bh; y++)
			{
				int y0 = y * height / bh, y1 = (y + 1) * height / bh;
				for (int x = 0; x < bw; x++)
				{
					// Integer division splits the source into blocks. For 1024x512, ratio 0.25
					// gives 256x128, and each block covers 4x4 source pixels. Shrunk is only
					// called when the picture is bigger than the bound, so width >= bw and no
					// block is empty.
					int x0 = x * width / bw, x1 = (x + 1) * width / bw;

					long r = 0, g = 0, b = 0, lw = 0;

					for (int sy = y0; sy < y1; sy++)
						for (int sx = x0; sx < x1; sx++)
						{
							Color32 p = src[sy * width + sx];
							// Colour is weighted by alpha so transparent pixels add nothing and
							// edges don't darken. The new alpha is the block's mean alpha. A long
							// sum cannot overflow, since each term is at most 255*255.
							r += p.r * p.a;
							g += p.g * p.a;
							b += p.b * p.a;
							lw += p.a;
						}

					// A fully transparent block keeps the default all-zero pixel.
					if (lw > 0)
						dst[y * bw + x] = new Color32(
							(byte)(r / lw),
							(byte)(g / lw),
							(byte)(b / lw),
							(byte)(lw / ((x1 - x0) * (y1 - y0))));
				}
			}

			Texture2D small = new Texture2D(bw, bh, TextureFormat.RGBA32, false);
			small.wrapMode = TextureWrapMode.Clamp;
			small.name     = big.name;
			small.SetPixels32(dst);
			small.Apply();

			// The input texture is destroyed; callers must use only the returned one.
			UnityEngine.Object.Destroy(big);
			return small;
		}
	}


	// THE PICTURES THE CROSSHAIR IS BUILT FROM: each made ONCE, the first time
	// it is asked for.
	internal static class Pictures
	{
		private static readonly Dictionary<string, Texture2D> Loaded =
			new Dictionary<string, Texture2D>();

		// THE NAMED ONE, OR null: the overlay then stops showing.
		public static Texture2D Get(string name)
		{
			if (Loaded.TryGetValue(name, out Texture2D t)) return t;

			t = null;
			try
			{
				string txt = Images.Get(name);

				// A file in the folder wins over the built-in picture of the same name.
				if (Custom.Files.TryGetValue(name, out string own))
				{
					Texture2D made = new Texture2D(2, 2, TextureFormat.RGBA32, false);
					made.wrapMode = TextureWrapMode.Clamp;
					made.name     = "ezCrosshair " + name;
					t             = made;

					// LoadImage resizes the 2x2 placeholder to the file's own size.
					if (!ImageConversion.LoadImage(t, File.ReadAllBytes(own)))
					{
						EzCrosshairPlugin.Log.LogWarning(
							"Crosshair " + name + " not used: not a picture this can read.");
						UnityEngine.Object.Destroy(t);
						t = null;
					}
					else
					{
						// A PICTURE BIGGER THAN THE BOUND IS SHRUNK TO IT.
						bool big = t.width > Custom.Largest
							|| t.height > Custom.Largest;
						if (big) t = Custom.Shrunk(t);

						// Pictures at their own size keep hard pixels; shrunk ones are smoothed.
						t.filterMode = big ? FilterMode.Bilinear : FilterMode.Point;
						UnityEngine.Object.DontDestroyOnLoad(t);
					}

					// An unreadable file is cached as null, so it is not read again until restart.
					Loaded[name] = t;        // a name not made turns the overlay off for good
					return t;
				}

				if (txt != null)
				{
					Texture2D made = new Texture2D(2, 2, TextureFormat.RGBA32, false);
					made.wrapMode = TextureWrapMode.Clamp;
					made.name     = "ezCrosshair " + name;
					t             = made;

					if (!ImageConversion.LoadImage(t, Convert.FromBase64String(txt)))
					{
						UnityEngine.Object.Destroy(t);
						t = null;
					}
					else
					{
						t.filterMode = FilterMode.Point;
						UnityEngine.Object.DontDestroyOnLoad(t);
					}
				}
				else EzCrosshairPlugin.Log.LogWarning("No crosshair called " + name);
			}
			catch (Exception e)
			{
				EzCrosshairPlugin.Log.LogError("Couldn't load crosshair " + name + ": " + e.Message);
			}

			// A NAME THAT COULD NOT BE MADE IS REMEMBERED AS null, so it is not
			// tried AGAIN on every frame.
			Loaded[name] = t;
			return t;
		}
	}


	// THE CROSSHAIR ITSELF: one RawImage on its own overlay canvas, sorted to the
	// game's crosshair canvas and sized in screen pixels.
	internal sealed class Overlay : MonoBehaviour
	{
		// Set when anything it shows may have changed.
		internal static bool Dirty = true;

		private GameObject _root;
		private Canvas     _canvas;
		private UnityEngine.UI.RawImage _image;

		private string _shown;                   // the picture on it now
		private float  _scale = -1f;             // the scale it was laid out at
		private int    _screenW, _screenH;       // the screen size it was laid out for
		private bool   _showing;
		private bool   _flash;                   // the hit colour is shown
		private int    _tick;                    // frames, to redraw every 16th
		private bool   _replay;                  // a replay is playing

		private void Make()
		{
			_root = new GameObject("ezCrosshair");
			DontDestroyOnLoad(_root);

			_canvas = _root.AddComponent<Canvas>();
			_canvas.renderMode    = RenderMode.ScreenSpaceOverlay;
			// Pixel-perfect keeps the picture on whole screen pixels.
			_canvas.pixelPerfect  = true;
			// Its sorting is then set to the game's crosshair canvas when drawn.
			_canvas.sortingOrder  = 1;

			var go = new GameObject("Crosshair", typeof(RectTransform));
			go.transform.SetParent(_root.transform, false);

			_image = go.AddComponent<UnityEngine.UI.RawImage>();
			_image.raycastTarget = false;     // It never stops a click.

			// Anchored and pivoted at the bottom left corner.
			var rt = _image.rectTransform;
			// With anchor and pivot at the bottom left, anchoredPosition counts from the screen's
			// bottom-left corner.
			rt.anchorMin = rt.anchorMax = Vector2.zero;
			rt.pivot     = Vector2.zero;

			_image.enabled = false;
			_shown = null;
		}

		internal void ForReplay()
		{
			// Clearing the flag lets the immediate pass below run in full instead of returning
			// early.
			_replay = false;
			LateUpdate();               // ASK NOW, not when THIS script runs next
		}

		private void LateUpdate()
		{
			if (EzCrosshairPlugin.Replay)
			{
				// During a replay only the first pass does any work; later frames return here
				// until ForReplay clears the flag, so the layout stays as that pass left it.
				if (_replay) return;
				_replay = true;
			}
			else if (_replay)
			{
				_replay = false;
				// Forces the next comparison to hide the image if it should no longer show once
				// the replay ends.
				_showing = true;
				Dirty = true;
			}

			Hits.Watch();

			bool wanted = _replay || ShouldShow();

			// NOTHING MADE YET, AND NOTHING TO SHOW: this costs nothing until it can be.
			if (_image == null)
			{
				// Nothing is created until the crosshair is first wanted.
				if (!wanted) return;
				Make();
				// False, so the check below enables the image and marks it dirty.
				_showing = false;
			}

			if (wanted != _showing)
			{
				_showing = wanted;
				_image.enabled = wanted;
				if (wanted) Dirty = true;
			}
			if (!wanted) return;

			// THE COLOUR ON A HIT, when it is on.
			bool h = Hits.Flashing();
			if (h != _flash)
			{
				_flash = h;
				Dirty = true;
			}

			// THE PICTURE, ITS SIZE AND ITS COLOUR, EVERY 16th TIME, and on any change.
			if ((++_tick & 15) == 0) Dirty = true;
			if (!Dirty) return;
			Dirty = false;

			// THE CANVAS SORTED WITH THE GAME'S OWN.
			var gc = Crosshair.Instance.image.canvas;
			// Takes the sorting order of the game crosshair's root canvas, or 0 without one.
			int order = gc != null ? gc.rootCanvas.sortingOrder : 0;
			if (_canvas.sortingOrder != order)
				_canvas.sortingOrder = order;

			Texture2D tex = Pictures.Get(EzCrosshairPlugin.Pick.Value);
			if (tex == null)
			{
				_image.enabled = false;
				_showing = false;
				return;
			}

			if (_image.texture != tex) _image.texture = tex;

			// THE HIT COLOUR RATHER THAN ITS OWN ON A HIT, WHEN SO.
			Color want = h ? EzCrosshairPlugin.HitTint.Value
			               : EzCrosshairPlugin.Tint.Value;
			if (_image.color != want) _image.color = want;

			// Its own size on this window, rounded to whole screen pixels.
			float scale = Mathf.Clamp(EzCrosshairPlugin.Scale.Value, 0f, 2f);
			// The layout is recomputed only when the picture, the scale or the screen size
			// changes.
			if (_shown != EzCrosshairPlugin.Pick.Value
			    || scale != _scale
			    || Screen.width != _screenW || Screen.height != _screenH)
			{
				_shown   = EzCrosshairPlugin.Pick.Value;
				_scale   = scale;
				_screenW = Screen.width;
				_screenH = Screen.height;

				Vector2Int s = ScreenSize(tex, scale);
				int w = s.x, h2 = s.y;

				var rt = _image.rectTransform;
				// A zero scale factor would divide by zero; 1 is used instead.
				float f = _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;

				// Its EXACT SIZE IN SCREEN PIXELS, in canvas units.
				rt.sizeDelta = new Vector2(w, h2) / f;

				// Its bottom left corner, centred and floored to a whole pixel.
				rt.anchoredPosition = new Vector2(
					Mathf.Floor((Screen.width  - w) / 2f),
					Mathf.Floor((Screen.height - h2) / 2f)) / f;
			}
		}

		// A CROSSHAIR'S EXACT SIZE IN SCREEN PIXELS: ITS OWN ON A 1080p WINDOW,
		// scaled by the screen height, rounded to whole pixels.
		public static Vector2Int ScreenSize(Texture2D tex, float scale)
		{
			// A 64-pixel picture at scale 1 on a 1440-high screen: f = 1.333, 85.3, rounded to 85.
			// Scale 0 gives size 0.
			float f = scale * Screen.height / 1080f;
			return new Vector2Int(Mathf.RoundToInt(tex.width  * f),
			                      Mathf.RoundToInt(tex.height * f));
		}

		private static bool ShouldShow() => WhyHidden() == null;

		// The reason ours cannot show right now, or null when it can.
		private static string WhyHidden()
		{
			if (!EzCrosshairPlugin.Ours) return "turned off";

			Crosshair ch = Crosshair.Instance;

			if (ch == null || ch.image == null) return "no game crosshair yet";
			if (!ch.isActiveAndEnabled) return "the game's crosshair is switched off";
			if (ch.player == null) return "no player";
			if (ch.image.canvas == null || !ch.image.canvas.isActiveAndEnabled)
				return "the game's HUD is switched off";

			if (InMainMenu()) return "main menu";

			// Any camera tagged main hides the crosshair here.
			if (Camera.main != null) return "dead or watching";

			// Scoped counts only when the game itself has switched to its invisible crosshair
			// sprite.
			if (ch.canScopeAim && ch.aimCrosshair != null
			    && ch.player.isAiming
			    && ch.image.sprite == ch.invisibleCrosshair
			    && !EzCrosshairPlugin.ShowScoped.Value)
				return "scoped";

			return null;
		}

		public static bool InMainMenu()
		{
			// The scene event is hooked on the first call; the current scene is read once, then
			// tracked.
			if (!_sceneHooked)
			{
				_sceneHooked = true;
				_mainMenu = UnityEngine.SceneManagement.SceneManager
					.GetActiveScene().name == "MainMenu";
				UnityEngine.SceneManagement.SceneManager.activeSceneChanged += (_, to) =>
					_mainMenu = to.name == "MainMenu";
			}
			return _mainMenu;
		}
		private static bool _sceneHooked;
		private static bool _mainMenu;
	}


	// ON A HIT: the crosshair can change to another colour for a moment when
	// you've hit someone.
	internal static class Hits
	{
		private static readonly Type[] Holders = {
			typeof(Weapon),
			typeof(PredictedProjectile),
			typeof(ProximityMine),
			typeof(ShrapnelBallistic)
		};

		/// <summary>
		/// Below any time, so nothing flashes before the first hit.
		/// </summary>
		private static float _until = -1f;

		// Hit marker names, in Unity's "(Clone)" shape.
		private static readonly HashSet<string> MarkerNames = new HashSet<string>();

		// Children known not to be hit markers, cleared on every scene load.
		private static readonly HashSet<string> NotMarkers = new HashSet<string>();

		// When the marker names were last read.
		private static float _namesAt = -100f;

		private static bool _hooked;
		private static int  _lastId;

		// A hit shows up as a new hit marker copy under the pause manager.
		public static void Watch()
		{
			if (!EzCrosshairPlugin.HitOn.Value) return;

			try
			{
				PauseManager pm = PauseManager.Instance;
				if (pm == null) return;

				Transform p = pm.transform;
				int n = p.childCount;
				if (n == 0) return;

				// ONLY THE LAST ONE, and only once.
				Transform last = p.GetChild(n - 1);

				// Only the newest child is looked at, and only once per instance, so two markers
				// made in one frame count as one hit.
				int id = last.GetInstanceID();
				if (id == _lastId) return;
				_lastId = id;

				string nm = last.name;
				if (!nm.EndsWith("(Clone)", StringComparison.Ordinal)) return;

				if (!_hooked)
				{
					// The scene hook is added once, on the first clone seen.
					_hooked = true;
					UnityEngine.SceneManagement.SceneManager.sceneLoaded +=
						(sc, m) => { NotMarkers.Clear(); };
				}

				// An unknown name means reading the names again, at most every
				// half second.
				if (!MarkerNames.Contains(nm))
				{
					// An unknown name triggers a rescan at most every half second, because it
					// scans every loaded object of four types. A name that arrives in between is
					// skipped for good, since its id is already stored.
					if (NotMarkers.Contains(nm)
					    || Time.unscaledTime - _namesAt <= 0.5f) return;
					_namesAt = Time.unscaledTime;

					ReadNames();
					// Remembered as not a marker until the next scene load clears the set.
					if (!MarkerNames.Contains(nm)) { NotMarkers.Add(nm); return; }
				}

				// A new hit restarts the 0.2-second flash.
				_until = Time.unscaledTime + Flash;
			}
			catch (Exception e) { EzCrosshairPlugin.WarnOnce("Hit color: " + e.Message); }
		}

		// THE MARKERS THEY HAVE BEEN GIVEN RIGHT NOW, read from the four
		// classes, in Unity's "(Clone)" shape.
		private static void ReadNames()
		{
			foreach (Type t in Holders)
			{
				System.Reflection.FieldInfo f = t.GetField("hitMarker",
					System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				if (f == null) continue;

				// FindObjectsOfTypeAll also returns prefabs, not only scene objects, so a weapon's
				// marker is found before it is fired.
				UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(t);
				for (int i = 0; i < all.Length; i++)
				{
					UnityEngine.Object v = all[i];
					UnityEngine.GameObject marker = v != null ? f.GetValue(v) as UnityEngine.GameObject : null;
					// Instantiate names copies "<name>(Clone)", which matches the children under
					// the pause manager.
					if (marker != null) MarkerNames.Add(marker.name + "(Clone)");
				}
			}
		}

		/// <summary>
		/// Unscaled time, so pausing or slow motion doesn't stretch the flash.
		/// </summary>
		public static bool Flashing() =>
			EzCrosshairPlugin.HitOn.Value && Time.unscaledTime < _until;

		private const float Flash = 0.2f;             // seconds the hit color lasts
	}
}
