// Stand-in for the game's menu, HUD and settings scripts (Assembly-CSharp is not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance;
    public static event Action OnRoundStarted;
    public bool pause;
    public bool chatting;
    public bool inMainMenu;
    public bool inVictoryMenu;
    public bool onStartRoundScreen;
    public bool onEndRoundScreen;
    public GameObject pauseMenu;
    public AudioSource audio;
    public AudioClip genericMenuClip;
    public AudioClip pressMenuClip;
    public TextMeshProUGUI grabPopup;
    public TextMeshProUGUI interactPopup;
    public GameObject minimalistUi;
    public TextMeshProUGUI minimalistHealthText;
    public TextMeshProUGUI minimalFpsText;
    public TextMeshProUGUI minimalPingText;
    public TextMeshProUGUI rightGunAmmo;
    public TextMeshProUGUI leftGunAmmo;
    public TextMeshProUGUI rightGunAmmoReload;
    public TextMeshProUGUI leftGunAmmoReload;
    public TextMeshProUGUI logText;
    public Image crosshairImage;
    public string selfNameLogColor = "#FFD36D";
    public string enemyNameLogColor = "#FF4040";
    public List<string> log = new List<string>();

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        inMainMenu = SceneManager.GetActiveScene().name == "MainMenu";
        inVictoryMenu = SceneManager.GetActiveScene().name == "VictoryScene";
        if (Input.GetKeyDown(KeyCode.Escape) && !chatting) Menu();
        bool minimal = Settings.Instance != null && Settings.Instance.minimalistUi;
        if (minimalistUi != null) minimalistUi.SetActive(minimal && !inMainMenu);
        if (crosshairImage != null) crosshairImage.enabled = !pause && !inMainMenu && SceneManager.GetActiveScene().name != "Lobby";
    }

    // Escape: the pause menu opens or closes.
    public void Menu()
    {
        if (inMainMenu) return;
        pause = !pause;
        if (pauseMenu != null) pauseMenu.SetActive(pause);
        PlayMenuClip(pressMenuClip);
    }

    public void PlayMenuClip(AudioClip clip)
    {
        if (audio != null && clip != null) audio.PlayOneShot(clip);
    }

    // A line in the match log (joins, kills, chat).
    public void WriteLog(string text)
    {
        log.Add(text);
        if (logText != null) logText.text = string.Join("\n", log);
    }

    public void ChangeAmmoText(int ammo, int maxAmmo, bool left)
    {
        TextMeshProUGUI shown = left ? leftGunAmmo : rightGunAmmo;
        TextMeshProUGUI reload = left ? leftGunAmmoReload : rightGunAmmoReload;
        if (shown != null) shown.text = ammo.ToString();
        if (reload != null) reload.text = ammo > 0 ? "" : "R";
        if (minimalistUi != null && minimalistUi.activeSelf && shown != null) shown.text = ammo.ToString() + "/" + maxAmmo.ToString();
    }

    internal static void RoundStarted()
    {
        if (Instance != null) Instance.onStartRoundScreen = false;
        OnRoundStarted?.Invoke();
    }
}

public class Settings : MonoBehaviour
{
    public static Settings Instance;
    public FirstPersonController localPlayer;
    public bool targetFpsToggle;
    public int targetFps = 144;
    public float normalFovValue = 90f;
    public float brightness = 1f;
    public float damageIntensity = 1f;
    public int qualitySetting = 2;
    public bool reduceVFX;
    public bool motionBlur = true;
    public bool minimalistUi;
    public bool showSpeedometer;
    public bool inGameMusic = true;
    public bool enableFixedCrosshair;
    public bool disableCrosshair;
    public bool sprintToggle;
    public bool aimToggle;
    public bool leanToggle;
    public bool crouchToggle;
    public bool reverseSprintBind;
    public bool inverseFireBinding;
    public bool toggleTwoAxis;
    public float mouseSensitivity = 1f;
    public float mouseAimSensitivity = 1f;
    public float mouseAimScopeSensitivity = 1f;
    public float horizontalSensitivity = 1f;
    public float verticalSensitivity = 1f;
    public int bodyshots;
    public int headshots;
    public int kills;
    public bool inGame;

    private void Awake()
    {
        Instance = this;
        normalFovValue = PlayerPrefs.GetFloat("fovValue", normalFovValue);
        SetQualityLevelDropdown(PlayerPrefs.GetInt("qualitySetting", qualitySetting));
        minimalistUi = PlayerPrefs.GetInt("minimalistUi", 0) == 1;
    }

    private void Update()
    {
        inGame = SceneManager.GetActiveScene().name != "MainMenu" && SceneManager.GetActiveScene().name != "Lobby";
        Application.targetFrameRate = targetFpsToggle ? targetFps : -1;
    }

    public void SetQualityLevelDropdown(int index)
    {
        qualitySetting = index;
        QualitySettings.SetQualityLevel(index, true);
        PlayerPrefs.SetInt("qualitySetting", index);
    }

    public void IncreaseBodyshotsAmount() { bodyshots++; PlayerPrefs.SetInt("bodyshots", bodyshots); }

    public void IncreaseHeadshotsAmount() { headshots++; PlayerPrefs.SetInt("headshots", headshots); }

    public void IncreaseKillsAmount() { kills++; PlayerPrefs.SetInt("kills", kills); }
}

// The small counters: FPS or ping, or the ammo of one hand.
public class HUD : MonoBehaviour
{
    public bool fpsDisplay;
    public bool pingDisplay;
    public bool ammoRight;
    public bool ammoLeft;
    public TMP_Text text;
    public PauseManager pauseManager;
    public int ping;

    private void Awake()
    {
        if (text == null) text = GetComponent<TMP_Text>();
        pauseManager = PauseManager.Instance;
    }

    private void Update()
    {
        if (text == null) return;
        if (fpsDisplay) text.text = Mathf.RoundToInt(1f / Mathf.Max(Time.unscaledDeltaTime, 0.0001f)) + " FPS";
        else if (pingDisplay) text.text = ping + " ms";
        else if (ammoRight && pauseManager != null && pauseManager.rightGunAmmo != null) text.text = pauseManager.rightGunAmmo.text;
        else if (ammoLeft && pauseManager != null && pauseManager.leftGunAmmo != null) text.text = pauseManager.leftGunAmmo.text;
    }
}

public class Crosshair : MonoBehaviour
{
    public static Crosshair Instance;
    public Image image;
    public FirstPersonController player;
    public bool canScopeAim;
    public Sprite normalCrosshair;
    public Sprite aimCrosshair;
    public Sprite invisibleCrosshair;

    private void Awake()
    {
        Instance = this;
        if (image == null) image = GetComponent<Image>();
    }

    // Shown in play, hidden in menus or while disabled in the settings; a scoped aim swaps the sprite.
    private void Update()
    {
        if (image == null) return;
        if (player == null && Settings.Instance != null) player = Settings.Instance.localPlayer;
        bool menu = SceneManager.GetActiveScene().name == "MainMenu" || SceneManager.GetActiveScene().name == "Lobby";
        bool off = Settings.Instance != null && Settings.Instance.disableCrosshair;
        image.enabled = !menu && !off && player != null;
        image.sprite = player != null && player.isAiming && canScopeAim ? invisibleCrosshair : normalCrosshair;
    }
}

// The health figure: beats while low, changes colour with each change.
public class HealthTween : MonoBehaviour
{
    public TMP_Text text;
    public Color firstColor = Color.white;
    public Color lastColor = Color.red;
    public float health = 4f;
    public float beat;

    private void Update()
    {
        if (text == null) return;
        text.text = Mathf.Ceil(health / 4f * 100f).ToString();
        if (health > 1f) return;
        beat += Time.deltaTime * 6f;
        transform.localScale = Vector3.one * (1f + Mathf.Abs(Mathf.Sin(beat)) * 0.1f);
    }

    public void ChangeState(float newHealth)
    {
        health = newHealth;
        if (text != null) text.color = Color.Lerp(firstColor, lastColor, 1f - health / 4f);
        transform.DOPunchScale(Vector3.one * 0.2f, 0.3f, 10, 1f);
    }
}

// The HUD slides up into view when the round starts.
public class HUDTween : MonoBehaviour
{
    public Transform hudUp;
    public Transform hudDown;
    public bool trigger;
    public ClientInstance clientScript;

    private void Update()
    {
        if (trigger || PauseManager.Instance == null || !PauseManager.Instance.onStartRoundScreen) return;
        trigger = true;
        MoveUp();
    }

    public void MoveUp()
    {
        if (hudUp != null) transform.DOMove(hudUp.position, 0.5f, false);
    }
}

public class ButtonSizeTween : MonoBehaviour
{
    public Vector3 initScale;
    public bool scaleTextOnly;
    public bool parentScale;
    public TextMeshProUGUI textChild;
    public float hoverScale = 1.1f;

    private void Awake()
    {
        initScale = transform.localScale;
    }

    private Transform Scaled => scaleTextOnly && textChild != null ? textChild.transform : parentScale && transform.parent != null ? transform.parent : transform;

    public void OnPointerEnter() { Scaled.DOScale(initScale * hoverScale, 0.15f); }

    public void OnPointerExit() { Scaled.DOScale(initScale, 0.15f); }

    public void OnSelect() { Scaled.DOScale(initScale * hoverScale, 0.15f); }

    public void OnDeselect() { Scaled.DOScale(initScale, 0.15f); }
}

public class ModelButtonTween : MonoBehaviour
{
    public Vector3 initialPosition;

    private void Awake()
    {
        initialPosition = transform.localPosition;
    }

    public void Hover() { transform.DOLocalMove(initialPosition + Vector3.up * 0.1f, 0.2f, false); }

    public void Leave() { transform.DOLocalMove(initialPosition, 0.2f, false); }

    public void Press() { transform.DOLocalMove(initialPosition - Vector3.up * 0.05f, 0.1f, false); }

    public void Release() { transform.DOLocalMove(initialPosition, 0.1f, false); }
}

public class ScaleTweenLoop : MonoBehaviour
{
    public bool loopOnStart = true;
    public Tween loop;

    private void Start()
    {
        if (loopOnStart) loop = transform.DOScale(transform.localScale * 1.05f, 0.8f).SetLoops(-1, LoopType.Yoyo);
    }

    public void TempTween()
    {
        transform.DOPunchScale(Vector3.one * 0.1f, 0.3f, 10, 1f);
    }
}

public class AlphaYoyo : MonoBehaviour
{
    public TextMeshProUGUI text;
    public Color initialColor = Color.white;
    public float speed = 2f;

    private void Update()
    {
        if (text == null) return;
        Color c = initialColor;
        c.a = Mathf.PingPong(Time.time * speed, 1f);
        text.color = c;
    }
}

public class AboubiPreview : MonoBehaviour
{
    private void Update()
    {
        transform.Rotate(0f, 30f * Time.deltaTime, 0f);
    }
}

public class AboubiPreviewLobby : MonoBehaviour
{
    public bool isRunning;

    private void Update()
    {
        if (isRunning) transform.Rotate(0f, 30f * Time.deltaTime, 0f);
    }
}

public class MenuAnimation : MonoBehaviour
{
    private void Update()
    {
        transform.localPosition += new Vector3(0f, Mathf.Sin(Time.time) * 0.001f, 0f);
    }
}

public class Rotate : MonoBehaviour
{
    public Vector3 speed = new Vector3(0f, 20f, 0f);

    private void Update()
    {
        transform.Rotate(speed * Time.deltaTime);
    }
}

public class MenuHUDTween : MonoBehaviour
{
    public Vector3 shownPosition;
    public Vector3 hiddenPosition;
    public bool shown;

    public void ChangeState() { if (shown) SetDisabled(); else SetEnabled(); }

    public void SetEnabled() { shown = true; transform.DOLocalMove(shownPosition, 0.3f, false); }

    public void SetDisabled() { shown = false; transform.DOLocalMove(hiddenPosition, 0.3f, false); }
}

public class MoveUIObject : MonoBehaviour
{
    public Vector3 firstPosition;
    public Vector3 secondPosition;
    public bool second;

    public void ChangeState() { ChooseState(!second); }

    public void ChooseState(bool toSecond)
    {
        second = toSecond;
        transform.DOLocalMove(second ? secondPosition : firstPosition, 0.3f, false);
    }
}

public class WindowPositionTween : MonoBehaviour
{
    public Vector3 openPosition;
    public Vector3 closedPosition;
    public bool open;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && open) { open = false; transform.DOLocalMove(closedPosition, 0.3f, false); }
    }
}

// The match chat: Enter opens it, Enter again sends.
public class MatchChat : MonoBehaviour
{
    public TMP_InputField inputField;
    public List<string> sent = new List<string>();

    private void Update()
    {
        PauseManager pm = PauseManager.Instance;
        if (pm == null || !Input.GetKeyDown(KeyCode.Return)) return;
        if (!pm.chatting) { pm.chatting = true; return; }
        pm.chatting = false;
        if (inputField == null || string.IsNullOrEmpty(inputField.text)) return;
        sent.Add(inputField.text);
        pm.WriteLog(inputField.text);
        inputField.text = "";
    }
}

// A settings panel: its controls show the saved values.
public class DisplayLoadValues : MonoBehaviour
{
    public Slider fovSlider;
    public Slider sensitivitySlider;
    public Slider aimSensitivitySlider;
    public Slider scopeSensitivitySlider;
    public Slider horizontalSensitivitySlider;
    public Slider verticalSensitivitySlider;
    public Toggle twoAxisToggle;
    public Toggle minimalistToggle;
    public int loads;

    private void OnEnable()
    {
        StartCoroutine(LoadValues());
    }

    public IEnumerator LoadValues()
    {
        yield return null;
        loads++;
        Settings s = Settings.Instance;
        if (fovSlider != null) fovSlider.SetValueWithoutNotify(PlayerPrefs.GetFloat("fovValue", 90f));
        if (sensitivitySlider != null) sensitivitySlider.SetValueWithoutNotify(PlayerPrefs.GetFloat("mouseSensitivity", s != null ? s.mouseSensitivity : 1f));
        if (aimSensitivitySlider != null) aimSensitivitySlider.SetValueWithoutNotify(PlayerPrefs.GetFloat("mouseAimSensitivity", s != null ? s.mouseAimSensitivity : 1f));
        if (scopeSensitivitySlider != null) scopeSensitivitySlider.SetValueWithoutNotify(PlayerPrefs.GetFloat("mouseAimScopeSensitivity", s != null ? s.mouseAimScopeSensitivity : 1f));
        if (horizontalSensitivitySlider != null) horizontalSensitivitySlider.SetValueWithoutNotify(PlayerPrefs.GetFloat("mouseXSensitivity", s != null ? s.horizontalSensitivity : 1f));
        if (verticalSensitivitySlider != null) verticalSensitivitySlider.SetValueWithoutNotify(PlayerPrefs.GetFloat("mouseYSensitivity", s != null ? s.verticalSensitivity : 1f));
        if (twoAxisToggle != null) twoAxisToggle.SetIsOnWithoutNotify(s != null && s.toggleTwoAxis);
        if (minimalistToggle != null) minimalistToggle.SetIsOnWithoutNotify(PlayerPrefs.GetInt("minimalistUi", 0) == 1);
    }
}

public class ColorInputSetting : MonoBehaviour
{
    public Color color = Color.white;
    public string key;
    public Image preview;

    public void Start()
    {
        if (!string.IsNullOrEmpty(key) && PlayerPrefs.HasKey(key)) ColorUtility.TryParseHtmlString("#" + PlayerPrefs.GetString(key), out color);
        if (preview != null) preview.color = color;
    }
}

public class OutlineHandler : MonoBehaviour
{
    public static Color TeamColor = Color.blue;
    public static Color EnemyColor = Color.red;
    public ColorInputSetting teamOutline;
    public ColorInputSetting enemyOutline;

    public void SaveTeamOutline(Color color)
    {
        TeamColor = color;
        PlayerPrefs.SetString("TeamOutlineColor", ColorUtility.ToHtmlStringRGBA(color));
    }

    public void SaveEnemyOutline(Color color)
    {
        EnemyColor = color;
        PlayerPrefs.SetString("EnemyOutlineColor", ColorUtility.ToHtmlStringRGBA(color));
    }
}

public class FpsCounter : MonoBehaviour
{
    public float fps;

    private void Update()
    {
        fps = 1f / Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
    }

    private void OnGUI()
    {
        GUI.Label(new Rect(5f, 5f, 100f, 20f), Mathf.RoundToInt(fps) + " FPS");
    }
}

public class SetMenuMusicVolume : MonoBehaviour
{
    public AudioSource source;

    private void Update()
    {
        UpdateMusic();
    }

    // The menu music plays in the menus, and in play only when in-game music is on.
    public void UpdateMusic()
    {
        if (source == null) return;
        bool menu = SceneManager.GetActiveScene().name == "MainMenu" || SceneManager.GetActiveScene().name == "Lobby";
        bool music = menu || (Settings.Instance != null && Settings.Instance.inGameMusic);
        source.volume = music && SoundManager.Instance != null ? SoundManager.Instance.menuMusicVolume : 0f;
    }
}

public class SceneLoader : MonoBehaviour
{
    public string lastScene;
    public int changes;

    private void Update()
    {
        if (SceneManager.GetActiveScene().name == lastScene) return;
        lastScene = SceneManager.GetActiveScene().name;
        changes++;
    }
}

public class ProgressManager : MonoBehaviour
{
    public TextMeshProUGUI levelText;
    public TextMeshProUGUI xpText;
    public int level = 1;
    public int xp;
    public long totalXp;

    private void Update()
    {
        HandleUIUpdate();
    }

    public void HandleUIUpdate()
    {
        if (levelText != null) levelText.text = "LVL " + level.ToString();
        if (xpText != null) xpText.text = xp.ToString() + " / " + (level * 100).ToString() + " (" + totalXp.ToString() + ")";
    }
}

public class VictoryMenu : MonoBehaviour
{
    public bool restartGame;
    public GameObject textObject;
}

// The tab list of players, with the map name.
public class TabScreen : MonoBehaviour
{
    public TextMeshProUGUI mapText;

    private void Update()
    {
        if (mapText == null) return;
        if (mapText.text != SceneManager.GetActiveScene().name) mapText.text = SceneManager.GetActiveScene().name;
    }
}
