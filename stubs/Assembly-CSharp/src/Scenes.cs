// Stand-in for the game's scenes (the engine's scene files are not available): makes each scene's objects when it loads.
using TMPro;
using HeathenEngineering.DEMO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using UnityStandardAssets.Water;
using VLB;

public static class GameScenes
{
    private static bool installed;
    private static bool managersMade;
    // The weapons' effect prefabs (assets outside every scene), made once.
    private static GameObject flashPrefab, impactPrefab;
    private static GameObject hitMarkerPrefab, casePrefab, grenadePrefab;
    // Blood and body prefabs (the guns' hit blood, a player's death blood, ragdoll and parts) and the placement preview.
    private static GameObject headBlood, bodyBlood, splatter, deathBlood, ragdoll, bodyPart, preview;

    public static void Install()
    {
        if (installed) return;
        installed = true;
        StandIn.Driver.SceneBuilding += Build;
    }

    public static void Build(string scene)
    {
        if (scene == "MainMenu") MainMenu();
        else if (scene == "VictoryScene") Victory();
        else if (scene != "EmptyScene" && scene != "Lobby") Map();
    }

    // A new object under parent; inactive ones wake (Awake) only when set active, after their fields are set.
    private static GameObject Go(string name, Transform parent = null, bool active = true)
    {
        GameObject go = new GameObject(name);
        go.SetActive(active);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    private static T Add<T>(string name, Transform parent = null) where T : Component
    {
        return Go(name, parent).AddComponent<T>();
    }

    private static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        TextMeshProUGUI t = Add<TextMeshProUGUI>(name, parent);
        t.text = text;
        return t;
    }

    private static Canvas Canvas(string name, Transform parent = null)
    {
        Canvas canvas = Go(name, parent).AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        CanvasScaler scaler = canvas.gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        canvas.gameObject.AddComponent<GraphicRaycaster>();
        return canvas;
    }

    private static AudioClip Clip(string name)
    {
        // Every clip made here is 0.1 s long (4410 samples at 44100 Hz, one channel), and no
        // sample data is ever written into it.
        return AudioClip.Create(name, 4410, 1, 44100, false);
    }

    private static Sprite Sprite(string name)
    {
        // Every sprite made here covers a 16 x 16 texture whose pixels are never set, pivoted at
        // its centre.
        Sprite s = UnityEngine.Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    // ---- MainMenu: the managers kept across scenes (made once), the menu and the settings screen ----
    private static void MainMenu()
    {
        if (!managersMade)
        {
            managersMade = true;
            Managers();
        }
        // Back in the main menu the match is over: its clients go, at once, so that a map loaded next makes its own.
        foreach (ClientInstance c in Object.FindObjectsOfType<ClientInstance>(true)) Object.DestroyImmediate(c.gameObject);
        Add<EventSystem>("EventSystem");
        Add<Camera>("Main Camera").tag = "MainCamera";
        Add<Light>("Directional Light").type = LightType.Directional;
        Add<MenuAnimation>("MenuModel");

        Canvas canvas = Canvas("MainMenuCanvas");
        // The menu's text on the left of the screen (an overlay canvas: world units are screen pixels).
        Text("TrainingGroundText", canvas.transform, "Training Ground").transform.position = new Vector3(300f, 640f, 0f);
        foreach (string label in new[] { "Play", "Settings", "Quit" })
        {
            Button b = Add<Button>(label + "Button", canvas.transform);
            ButtonSizeTween tween = b.gameObject.AddComponent<ButtonSizeTween>();
            tween.textChild = Text("Text", b.transform, label);
        }
        Add<ModelButtonTween>("TrainingGroundModel");
        Add<WindowPositionTween>("Window", canvas.transform);
        TMP_InputField chat = Add<TMP_InputField>("ChatInput", canvas.transform);
        chat.gameObject.AddComponent<MatchChat>().inputField = chat;
        Add<LobbyChatUILogic>("LobbyChat", canvas.transform);
        Settings(canvas.transform);

        OutlineHandler outline = Add<OutlineHandler>("OutlineHandler", canvas.transform);
        outline.teamOutline = ColorInput("TeamOutlineColor", outline.transform);
        outline.enemyOutline = ColorInput("EnemyOutlineColor", outline.transform);
    }

    private static ColorInputSetting ColorInput(string key, Transform parent)
    {
        ColorInputSetting c = Add<ColorInputSetting>(key, parent);
        c.key = key;
        c.preview = Add<Image>("Preview", c.transform);
        return c;
    }

    // The settings screen: one row per control, a TMP label and the control (TrueSens reads the rows).
    private static void Settings(Transform parent)
    {
        GameObject screen = Go("SettingsMenu", parent, false);
        screen.AddComponent<RectTransform>().position = new Vector3(960f, 800f, 0f);
        DisplayLoadValues d = screen.AddComponent<DisplayLoadValues>();
        d.fovSlider = Slider(screen.transform, "FOV", 60f, 120f, 90f);
        d.sensitivitySlider = Slider(screen.transform, "Sensitivity", 0.01f, 10f, 1f);
        d.aimSensitivitySlider = Slider(screen.transform, "Aim sensitivity", 0.01f, 10f, 1f);
        d.scopeSensitivitySlider = Slider(screen.transform, "Scope sensitivity", 0.01f, 10f, 1f);
        d.twoAxisToggle = Toggle(screen.transform, "Two-axis sensitivity");
        d.horizontalSensitivitySlider = Slider(screen.transform, "Horizontal sensitivity", 0.01f, 10f, 1f);
        d.verticalSensitivitySlider = Slider(screen.transform, "Vertical sensitivity", 0.01f, 10f, 1f);
        d.minimalistToggle = Toggle(screen.transform, "Minimalist UI");
        screen.SetActive(true);
    }

    private static Slider Slider(Transform parent, string label, float min, float max, float value)
    {
        Transform row = Row(parent, label);
        Text("Label", row, label);
        Slider s = Ui<Slider>("Slider", row);
        s.minValue = min;
        s.maxValue = max;
        s.SetValueWithoutNotify(value);
        Text("Value", row, value.ToString("0.00"));
        return s;
    }

    private static Toggle Toggle(Transform parent, string label)
    {
        Transform row = Row(parent, label);
        Text("Label", row, label);
        // as Unity's default toggle: a Background image (the box) with a Checkmark image (the tick) in it
        Toggle t = Ui<Toggle>("Toggle", row);
        t.targetGraphic = Add<Image>("Background", t.transform);
        t.graphic = Add<Image>("Checkmark", t.targetGraphic.transform);
        return t;
    }

    // A settings row (a UI object), 40 pixels below the one before it.
    private static Transform Row(Transform parent, string label)
    {
        Transform row = Go(label + " Row", parent).AddComponent<RectTransform>();
        row.localPosition = new Vector3(0f, -40f * (parent.childCount - 1), 0f);
        return row;
    }

    // A UI control with its RectTransform, the size of a settings row's control.
    private static T Ui<T>(string name, Transform parent) where T : Component
    {
        T c = Add<T>(name, parent);
        c.gameObject.AddComponent<RectTransform>().sizeDelta = new Vector2(160f, 20f);
        return c;
    }

    private static void Managers()
    {
        GameObject root = Go("Managers");
        Object.DontDestroyOnLoad(root);
        Transform t = root.transform;
        Add<InputManager>("InputManager", t);
        Add<global::Settings>("Settings", t);
        Add<FishNet.Managing.NetworkManager>("NetworkManager", t);
        // The outfit preview doll, drawn by its own camera into the menus.
        GameObject host = Go("HostGameCamera");
        Object.DontDestroyOnLoad(host);
        host.AddComponent<Camera>().enabled = false;
        GameObject doll = Go("Preview", host.transform);
        doll.AddComponent<Animator>();
        doll.AddComponent<AboubiPreview>();
        Add<SkinnedMeshRenderer>("Body", doll.transform).updateWhenOffscreen = true;

        SoundManager sound = Add<SoundManager>("SoundManager", t);
        sound._effectsSource = sound.gameObject.AddComponent<AudioSource>();
        sound._musicSource = sound.gameObject.AddComponent<AudioSource>();
        sound._ambientSource = sound.gameObject.AddComponent<AudioSource>();
        SetMenuMusicVolume music = sound.gameObject.AddComponent<SetMenuMusicVolume>();
        music.source = sound._musicSource;

        SteamLobby steamLobby = Add<SteamLobby>("SteamLobby", t);
        steamLobby.enemyOutlineToggle = Add<Toggle>("EnemyOutlineToggle", steamLobby.transform);
        steamLobby.friendlyFireToggle = Add<Toggle>("FriendlyFireToggle", steamLobby.transform);
        LobbyController lobby = Add<LobbyController>("LobbyController", t);
        lobby.playerListContent = Go("PlayerList", lobby.transform).transform;
        lobby.tabScreen = Go("TabScreen", lobby.transform, false).AddComponent<TabScreen>().transform;   // shown while Tab is held
        Add<PlayerNameGradientManager>("PlayerNameGradientManager", t);
        Add<SceneLoader>("SceneLoader", t);
        Add<GameManager>("GameManager", t);
        Add<ScoreManager>("ScoreManager", t);
        Add<RoundManager>("RoundManager", t);

        CosmeticsManager cosmetics = Add<CosmeticsManager>("CosmeticsManager", t);
        Shader shader = Shader.Find("Standard");
        cosmetics.mats = new[] { new Material(shader) { name = "Default suit" }, new Material(shader) { name = "Red suit" }, new Material(shader) { name = "Blue suit" } };
        GameObject hats = Go("Hats", cosmetics.transform, false);
        cosmetics.hats = new[] { Go("Cap", hats.transform), Go("Top hat", hats.transform) };
        foreach (GameObject hat in cosmetics.hats) { hat.AddComponent<MeshRenderer>(); hat.tag = "Hat"; }
        cosmetics.suitsChildren = new CosmeticInstance[cosmetics.mats.Length];
        for (int i = 0; i < cosmetics.mats.Length; i++) cosmetics.suitsChildren[i] = Cosmetic(cosmetics.transform, cosmetics.mats[i].name);
        cosmetics.hatsChildren = new CosmeticInstance[cosmetics.hats.Length];
        for (int i = 0; i < cosmetics.hats.Length; i++) cosmetics.hatsChildren[i] = Cosmetic(cosmetics.transform, cosmetics.hats[i].name);

        MapsManager maps = Add<MapsManager>("MapsManager", t);
        maps.activePlaylistText = Text("ActivePlaylist", maps.transform, "");
        maps.currentPlaylistText = Text("CurrentPlaylist", maps.transform, "");
        flashPrefab = Effect("MuzzleFlash", "Flash");
        flashPrefab.AddComponent<Light>();
        flashPrefab.AddComponent<CFX_LightIntensityFade>();
        impactPrefab = Effect("GenericImpact", "Impact");
        Effect("Sparks", "Sparks").transform.SetParent(impactPrefab.transform, false);
        Effect("Smoke", "Smoke").transform.SetParent(impactPrefab.transform, false);
        ProgressManager progress = Add<ProgressManager>("ProgressManager", t);

        // The pause menu and the HUD that the pause manager drives.
        GameObject pmGo = Go("PauseManager", t, false);
        PauseManager pm = pmGo.AddComponent<PauseManager>();
        Transform c = Canvas("PauseCanvas", pmGo.transform).transform;
        pm.audio = pmGo.AddComponent<AudioSource>();
        pm.genericMenuClip = Clip("menu");
        pm.pressMenuClip = Clip("press");
        pm.pauseMenu = Go("PauseMenu", c, false);
        Text("Title", pm.pauseMenu.transform, "Paused");
        pm.grabPopup = Prompt("GrabPopup", c);
        pm.grabPopup.gameObject.SetActive(false);
        pm.interactPopup = Prompt("InteractPopup", c);
        pm.interactPopup.gameObject.SetActive(false);
        pm.rightGunAmmo = Text("RightGunAmmo", c, "");
        pm.leftGunAmmo = Text("LeftGunAmmo", c, "");
        pm.rightGunAmmoReload = Text("RightGunAmmoReload", c, "");
        pm.leftGunAmmoReload = Text("LeftGunAmmoReload", c, "");
        pm.logText = Text("Log", c, "");
        pm.minimalistUi = Go("MinimalistUI", c, false);
        Transform min = pm.minimalistUi.transform;
        pm.minimalistHealthText = Text("Health", min, "4/4");
        pm.minimalFpsText = Text("FPS", min, "");
        pm.minimalPingText = Text("Ping", min, "");
        pm.crosshairImage = Add<Image>("CrosshairImage", c);
        progress.levelText = Text("Level", pm.pauseMenu.transform, "");
        progress.xpText = Text("Xp", pm.pauseMenu.transform, "");
        pm.inMainMenu = true;
        pmGo.SetActive(true);
    }

    // A prompt: white text with the game's orange outline.
    private static TextMeshProUGUI Prompt(string name, Transform parent)
    {
        TextMeshProUGUI t = Text(name, parent, "");
        t.fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Prompt Outline" };
        t.fontSharedMaterial.SetColor(ShaderUtilities.ID_OutlineColor, new Color32(255, 141, 0, 255));
        t.fontSharedMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.2f);
        return t;
    }

    // An effect prefab: particles that end themselves.
    private static GameObject Effect(string name, string material)
    {
        GameObject go = StandIn.Driver.Prefab(name);
        go.AddComponent<ParticleSystem>();
        go.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = material };
        go.AddComponent<CFX_AutoDestructShuriken>();
        return go;
    }

    private static CosmeticInstance Cosmetic(Transform parent, string name)
    {
        CosmeticInstance c = Add<CosmeticInstance>(name, parent);
        c.cosmeticName = name;
        c.sprite = Sprite(name);
        return c;
    }

    // ---- A map: the local player with arms, cameras and a gun, another player, the HUD and the world ----
    private static void Map()
    {
        Add<Light>("Directional Light").type = LightType.Directional;
        PostProcessVolume global = Add<PostProcessVolume>("Global Volume");
        global.sharedProfile = new PostProcessProfile();
        global.sharedProfile.settings.AddRange(new PostProcessEffectSettings[] { new Bloom(), new Vignette(), new ColorGrading() });

        KillCam killCam = Add<KillCam>("KillCam");
        // The kill cam's camera is the map's MainCamera: on (Camera.main) only while the local player is dead or watching.
        killCam.gameObject.AddComponent<Camera>().enabled = false;
        killCam.tag = "MainCamera";
        killCam.enabled = false;

        // The HUD: FPS and ping counters, the health, the speedometer (the local player's), the crosshair.
        Transform h = Canvas("HUD").transform;
        FirstPersonController local = Player("Player", true, new Vector3(0f, 0f, 0f), killCam, Text("Speedometer", h, "0"));
        FirstPersonController enemy = Player("Enemy", false, new Vector3(0f, 0f, 10f), killCam);
        Launcher(enemy.GetComponent<PlayerPickup>());
        Join("Player", 0, StandIn.Steam.SteamId);
        Join("Enemy", 1, StandIn.Steam.SteamId + 1);
        killCam.spectateText = Text("SpectateText", h, "");
        Counter("FPS", h, "FPS");
        Counter("Ping", h, "PING");
        Add<FpsCounter>("FpsCounter", h);
        Counter("AmmoRight", h, "AMMO");
        Text("Health", h, "100").gameObject.AddComponent<HealthTween>().text = h.Find("Health").GetComponent<TMP_Text>();
        TabScreen tab = Add<TabScreen>("TabScreen", h);
        tab.mapText = Text("MapName", tab.transform, "");
        GameObject crossGo = Go("Crosshair", h, false);
        crossGo.AddComponent<Image>();
        Crosshair cross = crossGo.AddComponent<Crosshair>();
        cross.normalCrosshair = Sprite("crosshair");
        cross.aimCrosshair = Sprite("aim crosshair");
        cross.invisibleCrosshair = Sprite("invisible crosshair");
        crossGo.SetActive(true);

        // The world: rain with its sound (and other particles), glass, a loose chunk, a pot, water, a light beam, a fire.
        GameObject rain = Go("HeavyRain");
        rain.AddComponent<ParticleSystem>();
        rain.AddComponent<ParticleSystemRenderer>();
        rain.AddComponent<AudioSource>().loop = true;
        foreach (string name in new[] { "Drizzle", "Rainbow", "Terrain Dust" }) Add<ParticleSystem>(name);
        GameObject glass = Go("Window Glass");
        glass.AddComponent<MeshRenderer>();
        glass.AddComponent<BoxCollider>();
        glass.AddComponent<ShatterableGlass>().SoundEmitter = glass.AddComponent<AudioSource>();
        GameObject building = Go("Building");
        building.AddComponent<MeshRenderer>();
        GameObject chunk = Go("Chunk", building.transform);
        chunk.AddComponent<MeshRenderer>();
        chunk.AddComponent<DetachableObject>();
        GameObject pot = Go("Pot");
        pot.AddComponent<MeshRenderer>();
        pot.AddComponent<Pot>().brokenPot = Go("BrokenPot", pot.transform, false);
        GameObject water = Go("Water");
        water.AddComponent<MeshRenderer>();
        water.AddComponent<Water>();
        water.AddComponent<WaterBasic>();
        water.AddComponent<PlanarReflection>();
        Add<VolumetricLightBeam>("Light Beam").gameObject.AddComponent<Light>().type = LightType.Spot;
        Add<Light>("Fire").gameObject.AddComponent<UnityStandardAssets.Effects.FireLight>();
        Add<DF_SkyRotation>("Sky");
        Add<Wobble>("Lamp").gameObject.AddComponent<MeshRenderer>();
        Add<Animator>("Fan");
        Material waves = new Material(Shader.Find("FX/Water")) { name = "Water" };
        waves.SetFloat(Shader.PropertyToID("_WaveSpeed"), 0.5f);
        water.GetComponent<MeshRenderer>().sharedMaterial = waves;
        Material wall = new Material(Shader.Find("Standard")) { name = "Wall" };
        wall.mainTexture = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "Wall" };
        wall.SetFloat(Shader.PropertyToID("_Glossiness"), 0.5f);
        building.GetComponent<MeshRenderer>().sharedMaterial = wall;
        Add<MeshRenderer>("God Rays").sharedMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { name = "Rays", renderQueue = 3000 };

        // Two spawn points; a gun lying on the ground and a door beside it, out of reach of the player's start.
        Go("Spawn 1").transform.position = new Vector3(0f, 0f, -5f);
        Go("Spawn 2").transform.position = new Vector3(0f, 0f, 15f);
        Weapon(null, "Pistol", new Vector3(4f, 0f, 0f));
        GameObject door = Go("Door");
        door.transform.position = new Vector3(4f, 0f, 2f);
        local.GetComponent<PlayerPickup>().interactTarget = door;
    }

    // A HUD counter beside its label, in a holder that wakes once both are in it (as a scene file loads them).
    private static void Counter(string name, Transform parent, string label)
    {
        GameObject holder = Go(name + "Display", parent, false);
        Text(name + "Label", holder.transform, label);
        HUD counter = Text(name, holder.transform, "").gameObject.AddComponent<HUD>();
        counter.fpsDisplay = name == "FPS";
        counter.pingDisplay = name == "Ping";
        counter.ammoRight = name == "AmmoRight";
        holder.SetActive(true);
    }

    private static FirstPersonController Player(string name, bool owner, Vector3 position, KillCam killCam, TextMeshProUGUI speedometer = null)
    {
        GameObject go = Go(name, null, false);
        go.tag = "Player";
        go.transform.position = position;
        go.AddComponent<AudioSource>();
        FishNet.Object.NetworkObject net = go.AddComponent<FishNet.Object.NetworkObject>();
        if (owner && FishNet.InstanceFinder.NetworkManager != null) FishNet.InstanceFinder.NetworkManager.ClientManager.Connection.Objects.Add(net);
        PlayerValues values = go.AddComponent<PlayerValues>();
        PlayerPickup pickup = go.AddComponent<PlayerPickup>();
        PlayerHealth health = go.AddComponent<PlayerHealth>();
        PlayerSetup setup = go.AddComponent<PlayerSetup>();
        FirstPersonController fpc = go.AddComponent<FirstPersonController>();
        values.IsOwner = pickup.IsOwner = health.IsOwner = setup.IsOwner = fpc.IsOwner = owner;
        health.killCamScript = killCam;
        if (deathBlood == null) BodyPrefabs();
        health.bloodFX = deathBlood;
        health.ragdollPrefab = ragdoll;
        health.bodyParts = new[] { bodyPart };
        WeaponHandSpawner spawner = go.AddComponent<WeaponHandSpawner>();
        spawner.IsOwner = owner;
        spawner.previewPrefab = preview;
        go.AddComponent<Animator>();
        Canvas tag = Canvas("NameTag", go.transform);
        tag.renderMode = RenderMode.WorldSpace;
        tag.gameObject.AddComponent<VisualInfo>().IsOwner = owner;
        Text("Name", tag.transform, name);
        Add<SkinnedMeshRenderer>("Body", go.transform);
        setup.bodyRenderers = new Renderer[] { go.transform.Find("Body").GetComponent<Renderer>() };
        Go("Head_Col", go.transform).AddComponent<BoxCollider>();
        Go("Neck_1_Col", go.transform).AddComponent<BoxCollider>();
        setup.hatToWearPosition = Go("HatPosition", go.transform).transform;

        // The player's camera (untagged: the game's MainCamera is the kill cam), under it the bob point with the arms and the weapon camera.
        Camera cam = Add<Camera>("PlayerCamera", go.transform);
        cam.renderingPath = RenderingPath.DeferredShading;
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        if (owner) cam.gameObject.AddComponent<AudioListener>();
        cam.gameObject.AddComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing;
        cam.gameObject.AddComponent<CameraEffect>();
        cam.gameObject.AddComponent<CameraShakeConstrains>();
        PostProcessVolume volume = cam.gameObject.AddComponent<PostProcessVolume>();
        volume.sharedProfile = new PostProcessProfile();
        volume.sharedProfile.settings.Add(new ColorGrading());
        Transform bob = Go("BobPosition", cam.transform).transform;
        Transform armsRoot = Go("FPArms", bob).transform;
        armsRoot.gameObject.AddComponent<FPArms>().enabled = owner; // only the local player's arms are drawn and moved
        GameObject arms = Go("Arms", armsRoot);
        arms.AddComponent<SkinnedMeshRenderer>();
        pickup.rightHand = Go("RightHand", armsRoot).transform;
        pickup.leftHand = Go("LeftHand", armsRoot).transform;
        Camera weaponCam = Add<Camera>("WeaponCam", cam.transform);
        weaponCam.gameObject.AddComponent<PostProcessLayer>();
        setup.cameras = new[] { cam, weaponCam };
        setup.fpArms = new[] { arms };
        setup.highMask = ~0;
        fpc.speedometer = speedometer;
        go.SetActive(true);

        Weapon gun = Weapon(pickup, "Pistol", position);
        gun.cam = cam;
        gun.camAnimScript = cam.GetComponent<CameraShakeConstrains>();
        gun.IsOwner = gun.behaviour.IsOwner = owner;
        return fpc;
    }

    // A player joining the match, as the network spawns one: its client (kept until the match ends, as the lobby's are)
    // with name, Steam id and team, and its PlayerManager with the map's player of that name or a new player on the map.
    // A client already in the match gets its player on the new map.
    public static ClientInstance Join(string name, int team, ulong steam)
    {
        GameObject body = GameObject.Find(name);
        PlayerValues values = body != null ? body.GetComponent<PlayerValues>() : null;
        if (values == null)
            values = Player(name, false, new Vector3(3f * Object.FindObjectsOfType<PlayerValues>().Length, 0f, 5f), Object.FindObjectOfType<KillCam>(true)).GetComponent<PlayerValues>();
        ClientInstance[] others = Object.FindObjectsOfType<ClientInstance>(true);
        ClientInstance c = System.Array.Find(others, o => o.PlayerName == name);
        if (c == null)
        {
            GameObject go = Go("Client " + name, null, false);
            Object.DontDestroyOnLoad(go);
            go.AddComponent<PlayerManager>().IsOwner = values.IsOwner;
            c = go.AddComponent<ClientInstance>();
            c.PlayerName = name;
            while (System.Array.Exists(others, o => o.PlayerId == c.PlayerId)) c.PlayerId++;
            c.IsOwner = values.IsOwner;
            go.SetActive(true);
        }
        c.PlayerSteamID = steam;
        c.PlayerSpawner.player = values.GetComponent<FirstPersonController>();
        ScoreManager.Instance.PlayerIdToTeamId[c.PlayerId] = team;
        values.playerClient = c;
        return c;
    }

    // A knife (a melee weapon, which the map has none of lying about) with its own sounds, picked up into pickup's left hand.
    public static MeleeWeapon Knife(PlayerPickup pickup)
    {
        GameObject go = Go("Knife", null, false);
        go.AddComponent<AudioSource>();
        ItemBehaviour item = go.AddComponent<ItemBehaviour>();
        MeleeWeapon knife = go.AddComponent<MeleeWeapon>();
        knife.headHitClip = Clip("knife head hit");
        knife.bodyHitClip = Clip("knife body hit");
        knife.deathClip = Clip("knife death");
        knife.IsOwner = item.IsOwner = pickup.IsOwner;
        go.SetActive(true);
        pickup.PickUp(item, true);
        return knife;
    }

    // A grenade launcher in pickup's left hand, with its trick-shot arc; its grenades fly, then go off and throw shrapnel lines.
    public static DualLauncher Launcher(PlayerPickup pickup)
    {
        GameObject go = Go("Launcher", null, false);
        go.AddComponent<MeshRenderer>();
        ItemBehaviour item = go.AddComponent<ItemBehaviour>();
        item.weaponName = "Dual Launcher";
        DualLauncher launcher = go.AddComponent<DualLauncher>();
        launcher.shootPoint = Go("ShootPoint", go.transform).transform;
        if (grenadePrefab == null)
        {
            grenadePrefab = StandIn.Driver.Prefab("Grenade");
            PredictedProjectile flight = grenadePrefab.AddComponent<PredictedProjectile>();
            flight.bloodVfx = flight.headBloodVfx = bodyBlood;
            flight.bloodSplatter = splatter;
            grenadePrefab.AddComponent<ShrapnelBallistic>();
        }
        launcher.grenadePrefab = grenadePrefab;
        TrickShotLine arc = Add<TrickShotLine>("TrickShotLine", go.transform);
        arc.trickShot = arc.gameObject.AddComponent<HeathenEngineering.PhysKit.TrickShot>();
        arc.lineRenderer = arc.gameObject.AddComponent<LineRenderer>();
        launcher.IsOwner = item.IsOwner = pickup.IsOwner;
        go.SetActive(true);
        pickup.PickUp(item, true);
        return launcher;
    }

    // The death's blood, the ragdoll and a body part (each with renderer, collider, rigidbody), the guns' hit blood, and
    // the placement preview (its model on the weapon camera's layer).
    private static void BodyPrefabs()
    {
        deathBlood = Effect("DeathBlood", "Blood");
        headBlood = Effect("HeadBlood", "Blood");
        bodyBlood = Effect("BodyBlood", "Blood");
        splatter = StandIn.Driver.Prefab("BloodSplatter");
        splatter.AddComponent<MeshRenderer>();
        splatter.AddComponent<ch.sycoforge.Decal.EasyDecal>();   // the stain a hit leaves on the wall behind
        ragdoll = StandIn.Driver.Prefab("Ragdoll");
        bodyPart = StandIn.Driver.Prefab("BodyPart");
        foreach (GameObject body in new[] { Go("Hips", ragdoll.transform), bodyPart })
        {
            body.AddComponent<SkinnedMeshRenderer>();
            body.AddComponent<BoxCollider>();
            body.AddComponent<Rigidbody>();
        }
        preview = StandIn.Driver.Prefab("PlacementPreview");
        GameObject model = Go("Model", preview.transform);
        model.AddComponent<MeshRenderer>();
        model.layer = LayerMask.NameToLayer("HeldWeapon");
    }

    // A gun (held by pickup's right hand, or loose in the world) with its muzzle, trail and hit marker.
    private static Weapon Weapon(PlayerPickup pickup, string name, Vector3 position)
    {
        GameObject go = Go(name, null, false);
        go.transform.position = position;
        go.AddComponent<MeshRenderer>();
        go.AddComponent<AudioSource>();
        go.AddComponent<SetEffectVolume>();
        ItemBehaviour item = go.AddComponent<ItemBehaviour>();
        item.weaponName = name;
        Material outline = new Material(Shader.Find("Custom/Outline")) { name = "Outline" };
        outline.SetColor(Shader.PropertyToID("_Color_Outline"), new Color32(255, 209, 109, 255));
        item.hoveredObjectMat.Add(outline);
        item.smokeTrail = Go("SmokeTrail", go.transform).AddComponent<ParticleSystem>();
        Gun gun = go.AddComponent<Gun>();
        gun.shootPoint = Go("ShootPoint", go.transform).transform;
        gun.shootPoint.localPosition = new Vector3(0f, 0.05f, 0.3f);
        GameObject trail = StandIn.Driver.Prefab("BulletTrail");
        gun.bulletTrailLocal = trail.AddComponent<LineRenderer>();
        gun.bulletTrailLocal.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        trail.AddComponent<LineFade>();
        gun.hitMarker = hitMarkerPrefab != null ? hitMarkerPrefab : (hitMarkerPrefab = HitMarker());
        gun.ejectCaseVfx = casePrefab != null ? casePrefab : (casePrefab = StandIn.Driver.Prefab("BulletCase"));
        if (casePrefab.GetComponent<EjectedCaseScript>() == null)
        {
            casePrefab.AddComponent<AudioSource>();
            casePrefab.AddComponent<EjectedCaseScript>().clips = new[] { Clip("case") };
        }
        gun.muzzleFlash = flashPrefab;
        gun.genericImpact = impactPrefab;
        if (headBlood == null) BodyPrefabs();
        gun.headImpact = headBlood;
        gun.bodyImpact = gun.genericBodyImpact = bodyBlood;
        gun.bloodSplatter = splatter;
        gun.fireClip = Clip("fire");
        gun.fireClip.UnloadAudioData();
        gun.headHitClip = Clip("head hit");
        gun.bodyHitClip = Clip("body hit");
        gun.deathClip = Clip("death");
        go.SetActive(true);
        if (pickup != null) pickup.PickUp(item, false);
        return gun;
    }

    // The hit marker prefab: a 32 x 32 picture of four white diagonal lines around an empty middle (not readable, as
    // the game's pictures are).
    private static GameObject HitMarker()
    {
        Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "hitmarker" };
        Color32[] px = new Color32[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                float dx = Mathf.Abs(x + 0.5f - 16f), dy = Mathf.Abs(y + 0.5f - 16f), r = (dx + dy) / 2f;
                px[y * 32 + x] = Mathf.Abs(dx - dy) < 1.5f && r > 5f && r < 13f ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
            }
        tex.SetPixels32(px);
        tex.Apply(false, true);
        GameObject go = StandIn.Driver.Prefab("HitMarker");
        Image image = go.AddComponent<Image>();
        image.sprite = UnityEngine.Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
        image.sprite.name = "hitmarker";
        image.rectTransform.sizeDelta = new Vector2(32f, 32f);
        return go;
    }

    // ---- VictoryScene: the room with the rematch sign ----
    private static void Victory()
    {
        Add<Camera>("Main Camera").tag = "MainCamera";
        Add<Light>("Directional Light").type = LightType.Directional;
        Canvas canvas = Canvas("VictoryCanvas");
        canvas.renderMode = RenderMode.WorldSpace;
        GameObject sign = Go("RematchSign", canvas.transform, false);
        VictoryMenu rematch = sign.AddComponent<VictoryMenu>();
        rematch.restartGame = true;
        rematch.textObject = Text("Text", sign.transform, "Rematch").gameObject;
        sign.SetActive(true);
        VictoryMenu leave = Add<VictoryMenu>("LeaveSign", canvas.transform);
        leave.textObject = Text("Text", leave.transform, "Main menu").gameObject;
        Add<LobbyChatUILogic>("LobbyChat", canvas.transform);
    }
}
