// Stand-in for the game's player scripts (Assembly-CSharp is not available here): movement, pickup, health, dress, arms.
using System.Collections.Generic;
using DG.Tweening;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.PostProcessing;

/// <summary>
/// Runs an owner-controlled first-person player. The owner's Update reads mouse look, taunt keys
/// and vaults, then ApplyFinalMovements applies gravity and velocity and lands the player at height
/// zero, or on a collider hit, which also restores the double jump. PlayerPickup parents items to a
/// hand, PlayerHealth allows one death, which leaves blood, parts or a ragdoll wearing
/// PlayerSetup's material, and PlayerManager freezes movement for three seconds before a round.
/// InputManager's Awake must run first, because Jump and Drop are subscribed only if
/// InputManager.inputActions already exists.
/// </summary>
public class FirstPersonController : NetworkBehaviour
{
    public bool canMove = true;
    public bool isAiming;
    public bool isScoped;
    public bool isGrounded = true;
    public bool isSliding;
    public bool isWallRunning;
    public bool isSprinting;
    public PlayerPickup playerPickupScript;
    public Camera playerCamera;
    public PostProcessVolume volume;
    public ColorGrading colorGrading;
    public TextMeshProUGUI speedometer;
    public AudioSource audio;
    public AudioClip[] taunts = new AudioClip[10];
    public GameObject[] vfx = new GameObject[0];
    public float slideResetTimer;
    public float slideResetTime = 1.5f;
    public float distToRunFov = 15f;
    public float distToSlideFov = 12f;
    public float distToRunSlideFov = 15f;
    public float tiltAmount = 2f;
    public float slideTiltAmount = 6f;
    public float rotationAmount = 1.5f;
    public float wallSlideLean;
    public float rotationX;
    public float rotationZ;
    public Vector2 mouseDelta;
    private Vector3 lastMouse;
    private bool hasMouse;
    public float baseFov = 90f;
    public float jumpForce = 8f;
    public float gravity = 20f;
    public float highFallSpeed = 18f;
    public Vector3 velocity;
    public Vector3 moveInput;
    public float lastFallSpeed;
    public int lastTaunt = -1;
    public byte[] lastVoice;
    public int spawnedVfx;
    public bool wallAhead;
    public bool canDoubleJump;

    private void Awake()
    {
        Awake___UserLogic();
    }

    public virtual void Awake___UserLogic()
    {
        playerPickupScript = GetComponent<PlayerPickup>();
        if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>();
        if (audio == null) audio = GetComponent<AudioSource>();
        if (volume == null) volume = GetComponentInChildren<PostProcessVolume>();
        if (volume != null && volume.profile != null) volume.profile.TryGetSettings(out colorGrading);
        if (InputManager.inputActions != null) InputManager.inputActions.Player.Jump.performed += Jump;
    }

    private void Start()
    {
        if (IsOwner && Settings.Instance != null) Settings.Instance.localPlayer = this;
    }

    private void OnDestroy()
    {
        if (InputManager.inputActions != null) InputManager.inputActions.Player.Jump.performed -= Jump;
    }

    private void Update()
    {
        if (!IsOwner) return;
        if (slideResetTimer > 0f) slideResetTimer -= Time.deltaTime;
        if (colorGrading != null && colorGrading.saturation.value < 0f) colorGrading.saturation.value = Mathf.Min(0f, colorGrading.saturation.value + 100f * Time.deltaTime);
        if (canMove)
        {
            HandleCameraController();
            HandleTaunt();
            CheckForVault();
        }
        ApplyFinalMovements();
        if (speedometer != null) speedometer.text = Mathf.RoundToInt(new Vector2(velocity.x, velocity.z).magnitude).ToString();
    }

    // Mouse look: the mouse's movement in counts times the sensitivity times K (0.1 degrees);
    // hip fire uses mouseSensitivity (or, with toggleTwoAxis, horizontal/vertical), aiming
    // mouseAimSensitivity, scoped mouseAimScopeSensitivity. Then the lean: strafing tilts the
    // camera, a slide tilts it more, turning rolls it a little.
    public void HandleCameraController()
    {
        Vector3 mouse = Input.mousePosition;
        mouseDelta = hasMouse ? new Vector2(mouse.x - lastMouse.x, mouse.y - lastMouse.y) : Vector2.zero;
        lastMouse = mouse;
        hasMouse = true;
        Settings s = Settings.Instance;
        float sx = 1f, sy = 1f;
        if (s != null)
        {
            sx = sy = isAiming ? (isScoped ? s.mouseAimScopeSensitivity : s.mouseAimSensitivity) : s.mouseSensitivity;
            if (!isAiming && s.toggleTwoAxis) { sx = s.horizontalSensitivity; sy = s.verticalSensitivity; }
        }
        transform.Rotate(0f, mouseDelta.x * sx * 0.1f, 0f);
        rotationX = Mathf.Clamp(rotationX - mouseDelta.y * sy * 0.1f, -90f, 90f);
        float strafe = moveInput.x * (isSliding ? slideTiltAmount : tiltAmount);
        rotationZ = -strafe - Mathf.Clamp(mouseDelta.x * 0.1f, -1f, 1f) * rotationAmount + wallSlideLean;
        if (playerCamera != null)
        {
            playerCamera.transform.localRotation = Quaternion.Euler(rotationX, 0f, rotationZ);
            float extra = isSliding ? (isSprinting ? distToRunSlideFov : distToSlideFov) : isSprinting ? distToRunFov : 0f;
            playerCamera.fieldOfView = (s != null ? s.normalFovValue : baseFov) + extra;
        }
    }

    // The number keys 1-0 (and the keypad's) play the taunts.
    public void HandleTaunt()
    {
        if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) Taunt(0);
        if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) Taunt(1);
        if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) Taunt(2);
        if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4)) Taunt(3);
        if (Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.Keypad5)) Taunt(4);
        if (Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Keypad6)) Taunt(5);
        if (Input.GetKeyDown(KeyCode.Alpha7) || Input.GetKeyDown(KeyCode.Keypad7)) Taunt(6);
        if (Input.GetKeyDown(KeyCode.Alpha8) || Input.GetKeyDown(KeyCode.Keypad8)) Taunt(7);
        if (Input.GetKeyDown(KeyCode.Alpha9) || Input.GetKeyDown(KeyCode.Keypad9)) Taunt(8);
        if (Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Keypad0)) Taunt(9);
    }

    private void Taunt(int index)
    {
        // Taunt calls the RPC body directly, so in this stub the clip plays only on this machine,
        // while a FishNet observers RPC also runs on the other clients observing the player.
        RpcLogic___AboubiPlayObservers_3316948804(index);
    }

    // A slide on the ground when the last one's cooldown is over; it ends by StopSlide and restarts the cooldown.
    public void Slide()
    {
        if (isGrounded && slideResetTimer <= 0f) isSliding = true;
    }

    public void StopSlide()
    {
        if (!isSliding) return;
        isSliding = false;
        slideResetTimer = slideResetTime;
    }

    public void Jump(InputAction.CallbackContext ctx)
    {
        if (!canMove) return;
        Transform cam = playerCamera != null ? playerCamera.transform : transform;
        if (isGrounded && isSliding)
        {
            velocity.y = jumpForce * 1.1f;
            cam.DOPunchRotation(new Vector3(-4f, 0f, 0f), 0.4f, 8, 1f);
        }
        else if (isGrounded)
        {
            velocity.y = jumpForce;
            cam.DOPunchRotation(new Vector3(-3f, 0f, 0f), 0.4f, 8, 1f);
        }
        else if (isWallRunning)
        {
            velocity.y = jumpForce;
            velocity += -transform.right * wallSlideLean;
            cam.DOPunchRotation(new Vector3(-3f, 0f, 4f), 0.4f, 8, 1f);
        }
        else if (canDoubleJump)
        {
            velocity.y = jumpForce * 0.9f;
            canDoubleJump = false;
            cam.DOPunchRotation(new Vector3(-2f, 0f, 0f), 0.3f, 8, 1f);
        }
        else
        {
            return;
        }
        isGrounded = false;
    }

    // Lands on anything below: a hard landing shakes the camera.
    private void OnControllerColliderHit(ControllerColliderHit hit)
    {
        if (isGrounded || velocity.y > 0f) return;
        Transform cam = playerCamera != null ? playerCamera.transform : transform;
        if (velocity.y < -highFallSpeed) cam.DOPunchRotation(new Vector3(6f, 0f, 0f), 0.5f, 8, 1f);
        else cam.DOPunchRotation(new Vector3(2f, 0f, 0f), 0.3f, 8, 1f);
        Land();
    }

    public void ApplyFinalMovements()
    {
        if (!isGrounded) velocity.y -= gravity * Time.deltaTime;
        transform.position += velocity * Time.deltaTime;
        if (!isGrounded && transform.position.y <= 0f && velocity.y <= 0f)
        {
            Vector3 p = transform.position;
            transform.position = new Vector3(p.x, 0f, p.z);
            Transform cam = playerCamera != null ? playerCamera.transform : transform;
            if (velocity.y >= -highFallSpeed)
            {
                cam.DOPunchRotation(new Vector3(3f, 0f, 0f), 0.3f, 8, 1f);
            }
            else
            {
                cam.DOLocalRotate(new Vector3(10f, 0f, 0f), 0.2f, RotateMode.Fast);
                cam.DOPunchRotation(new Vector3(8f, 0f, 0f), 0.6f, 8, 1f);
            }
            Land();
        }
    }

    private void Land()
    {
        lastFallSpeed = -velocity.y;
        velocity.y = 0f;
        isGrounded = true;
        canDoubleJump = true;
    }

    public void CheckForVault()
    {
        if (isGrounded || moveInput.z <= 0f || velocity.y > 0f) return;
        if (!wallAhead) return;
        velocity.y = jumpForce * 0.8f;
        (playerCamera != null ? playerCamera.transform : transform).DOPunchRotation(new Vector3(-5f, 0f, 0f), 0.4f, 8, 1f);
    }

    // A kill: the screen loses its colour for a moment.
    public void KillShockWave()
    {
        if (colorGrading != null) colorGrading.saturation.value = -100f;
    }

    public void RpcLogic___PlayVoiceChatObservers_3345084894(byte[] voiceData)
    {
        lastVoice = voiceData;
    }

    public void RpcLogic___AboubiPlayObservers_3316948804(int index)
    {
        lastTaunt = index;
        if (audio != null && index >= 0 && index < taunts.Length && taunts[index] != null) audio.PlayOneShot(taunts[index]);
    }

    public void RpcLogic___SpawnVFXObservers_1925383474(int index, Vector3 position, Quaternion rotation)
    {
        if (index < 0 || index >= vfx.Length || vfx[index] == null) return;
        Object.Instantiate(vfx[index], position, rotation);
        spawnedVfx++;
    }
}

public class PlayerPickup : NetworkBehaviour
{
    public GameObject objInHand;
    public GameObject objInLeftHand;
    public Transform rightHand;
    public Transform leftHand;
    public float grabDistance = 3f;
    public ItemBehaviour focused;
    public GameObject dropped;
    public GameObject interactTarget;

    private void Awake()
    {
        if (InputManager.inputActions != null) InputManager.inputActions.Player.Drop.performed += HandleDrop;
    }

    private void OnDestroy()
    {
        if (InputManager.inputActions != null) InputManager.inputActions.Player.Drop.performed -= HandleDrop;
    }

    private void Update()
    {
        if (!IsOwner) return;
        HandleInteractionCheck();
        HandleInteractEnvironment();
    }

    // Drops the held item (the right hand first), which lands loose in the world.
    public void HandleDrop(InputAction.CallbackContext ctx)
    {
        GameObject item = objInHand != null ? objInHand : objInLeftHand;
        if (item == null) return;
        if (item == objInHand) objInHand = null; else objInLeftHand = null;
        item.transform.SetParent(null, true);
        ItemBehaviour b = item.GetComponent<ItemBehaviour>();
        if (b != null) { b.rootObject = null; b.playerController = null; }
        Weapon weapon = item.GetComponent<Weapon>();
        if (weapon != null) weapon.SetLayerAllChildren(item.transform, 0);
        dropped = item;
    }

    // Looks for an item in front and shows the grab prompt for it.
    public void HandleInteractionCheck()
    {
        focused = null;
        foreach (ItemBehaviour item in Object.FindObjectsOfType<ItemBehaviour>())
        {
            if (item.rootObject != null || Vector3.Distance(item.transform.position, transform.position) > grabDistance) continue;
            focused = item;
            break;
        }
        PauseManager pm = PauseManager.Instance;
        if (pm == null || pm.grabPopup == null) return;
        pm.grabPopup.gameObject.SetActive(focused != null);
        if (focused != null) pm.grabPopup.text = "Pick up [" + focused.weaponName + "] [E]";
        if (focused != null) focused.OnFocus();
    }

    // Shows the prompt of a door or button in reach.
    public void HandleInteractEnvironment()
    {
        PauseManager pm = PauseManager.Instance;
        if (pm == null || pm.interactPopup == null) return;
        bool near = interactTarget != null && Vector3.Distance(interactTarget.transform.position, transform.position) <= grabDistance;
        pm.interactPopup.gameObject.SetActive(near);
        if (near) pm.interactPopup.text = "Interact [E]";
    }

    public void PickUp(ItemBehaviour item, bool left)
    {
        if (left) objInLeftHand = item.gameObject; else objInHand = item.gameObject;
        item.transform.SetParent(left ? leftHand : rightHand, false);
        item.rootObject = gameObject;
        item.playerController = GetComponent<FirstPersonController>();
        // The owner's weapon is drawn by the weapon camera, which draws only the held-weapon layer.
        Weapon weapon = item.GetComponent<Weapon>();
        if (IsOwner && weapon != null) weapon.SetLayerAllChildren(item.transform, LayerMask.NameToLayer("HeldWeapon"));
    }
}

public class PlayerValues : NetworkBehaviour
{
    public ClientInstance playerClient;
}

public class PlayerHealth : NetworkBehaviour
{
    public float fullHealth = 4f;
    private float health = 4f;
    private Transform killer;
    private Vector3 lastKillDirection;
    public bool fellVoid;
    public bool suicide;
    public bool isDead;
    public PlayerValues playerValues;
    public bool spawnedRagdoll;
    public GameObject[] bodyParts = new GameObject[0];
    public GameObject bloodFX;
    public GameObject ragdollPrefab;
    public GameObject hatObject;
    public KillCam killCamScript;
    public List<GameObject> spawned = new List<GameObject>();

    private void Awake()
    {
        playerValues = GetComponent<PlayerValues>();
        health = fullHealth;
    }

    public float sync___get_value_health() { return health; }

    public void sync___set_value_health(float value, bool asServer)
    {
        // The asServer flag is ignored and the value is only assigned locally, so unlike a FishNet
        // SyncVar nothing reaches other clients; the same holds for the killer and mat setters.
        health = value;
    }

    public Transform sync___get_value_killer() { return killer; }

    public void sync___set_value_killer(Transform value, bool asServer)
    {
        killer = value;
        if (value != null) lastKillDirection = (transform.position - value.position).normalized;
    }

    public Vector3 sync___get_value_lastKillDirection() { return lastKillDirection; }

    // Takes damage from an attacker; the hit code of the weapons calls it.
    public void Damage(float amount, Transform attacker, bool explode)
    {
        if (isDead) return;
        sync___set_value_killer(attacker, true);
        sync___set_value_health(health - amount, true);
        if (health <= 0f) RpcLogic___ExplodeForAll_2155216424(explode, lastKillDirection);
    }

    private void Update()
    {
        if (transform.position.y < -50f && !isDead) { fellVoid = true; sync___set_value_health(0f, true); RpcLogic___ExplodeForAll_2155216424(false, Vector3.down); }
        PauseManager pm = PauseManager.Instance;
        if (!IsOwner || pm == null) return;
        if (pm.minimalistHealthText != null) pm.minimalistHealthText.text = Mathf.CeilToInt(health).ToString() + "/" + fullHealth.ToString();
    }

    // The death: blood on the body, then either the body parts fly apart or a ragdoll in the
    // player's outfit is left for the kill camera.
    public void RpcLogic___ExplodeForAll_2155216424(bool explode, Vector3 direction)
    {
        if (spawnedRagdoll) return;
        spawnedRagdoll = true;
        isDead = true;
        // The local player's death: its client lets go of the player, and the kill cam watches the others.
        if (IsOwner)
        {
            PlayerManager spawner = playerValues != null && playerValues.playerClient != null ? playerValues.playerClient.PlayerSpawner : null;
            if (spawner != null) spawner.player = null;
            if (killCamScript != null) killCamScript.enabled = killCamScript.GetComponent<Camera>().enabled = true;
        }
        if (bloodFX != null) spawned.Add(Object.Instantiate(bloodFX, transform.position, Quaternion.identity, transform));
        if (hatObject != null) Hat(hatObject);
        if (explode)
        {
            foreach (GameObject part in bodyParts)
                if (part != null) spawned.Add(Object.Instantiate(part, transform.position, transform.rotation));
            return;
        }
        GameObject body = ragdollPrefab != null ? Object.Instantiate(ragdollPrefab, transform.position, transform.rotation) : new GameObject("Ragdoll");
        PlayerSetup setup = GetComponent<PlayerSetup>();
        CosmeticsManager cm = CosmeticsManager.Instance;
        if (setup != null && cm != null && cm.mats != null)
        {
            int mat = setup.sync___get_value_mat();
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
                if (mat >= 0 && mat < cm.mats.Length) r.sharedMaterial = cm.mats[mat];
        }
        spawned.Add(body);
        if (killCamScript != null && !IsOwner)
        {
            killCamScript.ragdoll = body.transform;
            killCamScript.firstPosition = body.transform.position - direction * 3f;
            killCamScript.triggerLookAtBody = true;
        }
    }

    // The hat falls off the head.
    public void Hat(GameObject obj)
    {
        if (obj == null) return;
        obj.transform.SetParent(null, true);
        hatObject = null;
    }
}

public class PlayerSetup : NetworkBehaviour
{
    public int mat;
    public int hatIndex = -1;
    public GameObject hat;
    public Transform hatToWearPosition;
    public Camera[] cameras = new Camera[0];
    public LayerMask highMask;
    public GameObject[] fpArms = new GameObject[0];
    public Renderer[] bodyRenderers = new Renderer[0];
    public string dressName;

    private void Start()
    {
        // FishNet calls OnStartClient itself when the object starts on a client; in this stub it
        // is a plain method run once from Start.
        OnStartClient();
    }

    public void OnStartClient()
    {
        bool mine = IsOwner;
        foreach (Camera c in cameras) if (c != null) c.enabled = mine;
        foreach (GameObject arm in fpArms) if (arm != null) arm.SetActive(mine);
    }

    public int sync___get_value_mat() { return mat; }

    public void sync___set_value_mat(int value, bool asServer) { mat = value; }

    // Puts on the outfit (body, arms, name) and the hat, facing hatDirection.
    public void RpcLogic___ChangeDress_2383453543(int newMat, int newHat, Vector3 hatDirection)
    {
        sync___set_value_mat(newMat, true);
        hatIndex = newHat;
        CosmeticsManager cm = CosmeticsManager.Instance;
        if (cm == null || cm.mats == null) return;
        if (sync___get_value_mat() < cm.mats.Length)
            foreach (Renderer r in bodyRenderers) if (r != null) r.sharedMaterial = cm.mats[sync___get_value_mat()];
        dressName = cm.mats.Length > 0 ? cm.mats[Mathf.Clamp(sync___get_value_mat(), 0, cm.mats.Length - 1)].name : null;
        if (hat != null) { Object.Destroy(hat); hat = null; }
        if (cm.hats == null || newHat < 0 || newHat >= cm.hats.Length || cm.hats[newHat] == null || hatToWearPosition == null) return;
        hat = Object.Instantiate(cm.hats[newHat], hatToWearPosition.position, Quaternion.identity, hatToWearPosition);
        hat.transform.forward = hatDirection;
        PlayerHealth health = GetComponent<PlayerHealth>();
        if (health != null) health.hatObject = hat;
    }
}

public class PlayerManager : NetworkBehaviour
{
    public FirstPersonController player;
    public bool waitingForRound;

    // The countdown before a round: the player cannot move until it ends.
    public void WaitForRoundStartCoroutineStart()
    {
        StartCoroutine(WaitForRoundStart());
    }

    private System.Collections.IEnumerator WaitForRoundStart()
    {
        waitingForRound = true;
        if (player != null) player.canMove = false;
        yield return new WaitForSeconds(3f);
        waitingForRound = false;
        if (player != null) player.canMove = true;
        PauseManager.RoundStarted();
    }
}

public class FPArms : MonoBehaviour
{
    public Vector3 jumpOffset = new Vector3(0f, -0.05f, 0f);
    public Vector3 fallOffset = new Vector3(0f, 0.08f, 0f);
    public float bobScale = 0.5f;
    public float crouchBobScale = 0.3f;
    public float sprintBobScale = 1f;
    public float aimBobScale = 0.1f;
    public float idleScale = 0.2f;
    public float maxRotationAmount = 4f;
    public FirstPersonController player;
    public Vector3 startPosition;
    public float bobTimer;
    public Vector3 bobOffset;
    public float swayRotation;

    private void Start()
    {
        player = GetComponentInParent<FirstPersonController>();
        startPosition = transform.localPosition;
    }

    // Bob while walking, a little breathing while idle, sway when turning, offsets when jumping and falling.
    private void Update()
    {
        bool moving = player != null && player.moveInput.sqrMagnitude > 0f;
        float scale = player == null ? idleScale : player.isAiming ? aimBobScale : player.isSprinting ? sprintBobScale : player.isSliding ? crouchBobScale : bobScale;
        bobTimer += Time.deltaTime * (moving ? 10f : 2f);
        float y = Mathf.Sin(bobTimer) * (moving ? scale : idleScale) * 0.02f + 0.004f;
        float x = Mathf.Cos(bobTimer * 0.5f) * scale * 0.01f + 0.002f;
        bobOffset = new Vector3(x, y, 0f);
        if (player != null && !player.isGrounded) bobOffset += player.velocity.y > 0f ? jumpOffset : fallOffset;
        swayRotation = Mathf.Clamp(-(player != null ? player.mouseDelta.x * 0.1f : 0f) * maxRotationAmount, -maxRotationAmount, maxRotationAmount);
        transform.localPosition = startPosition + bobOffset;
        transform.localRotation = Quaternion.Euler(0f, swayRotation, swayRotation * 0.5f);
    }
}

public class KillCam : MonoBehaviour
{
    public Transform ragdoll;
    public Vector3 firstPosition;
    public bool triggerLookAtBody;
    public int spectatePlayerId;
    public Transform enemy;
    public Transform killer;
    public TextMeshProUGUI spectateText;
    public TextMeshProUGUI killerText;
    public TextMeshProUGUI distanceText;
    public TextMeshProUGUI weaponText;
    public TextMeshProUGUI keyText;
    public Vector3 offset = new Vector3(0f, 2f, -3f);

    // Watches the body first, then the other players one after another (click for the next).
    private void Update()
    {
        if (triggerLookAtBody && ragdoll != null)
        {
            transform.DOMove(firstPosition, 0.5f, false);
            transform.DOLookAt(ragdoll.position, 0.3f);
            triggerLookAtBody = false;
            return;
        }
        GameObject[] players = GameObject.FindGameObjectsWithTag("Player");
        if (players.Length == 0) return;
        if (Input.GetKeyDown(KeyCode.Mouse0)) spectatePlayerId = (spectatePlayerId + 1) % players.Length;
        enemy = players[spectatePlayerId].transform;
        transform.position = players[spectatePlayerId].transform.position + offset;
        transform.rotation = Quaternion.LookRotation(players[spectatePlayerId].transform.position - transform.position);
        if (spectateText != null) spectateText.text = "Spectating " + enemy.name;
        if (killerText != null && killer != null) killerText.text = "Killed by " + killer.name + "!";
        if (distanceText != null && killer != null) distanceText.text = string.Format("{0:0.0} m", Vector3.Distance(killer.position, transform.position));
        if (weaponText != null && killer != null) weaponText.text = "with " + killer.gameObject.name;
        if (keyText != null) keyText.text = "[" + KeyCode.Mouse0.ToString() + "]";
    }
}

public class CameraEffect : MonoBehaviour
{
    public Material material;
    public float damage;
    public float suppression;
    public float recoverSpeed = 1f;

    private void Awake()
    {
        if (material == null) material = new Material(Shader.Find("Hidden/CameraEffect"));
    }

    public void TakeHit()
    {
        damage = 1f;
        material.SetFloat(Shader.PropertyToID("_Damage"), damage);
    }

    public void TrigSup()
    {
        suppression = 1f;
        material.SetFloat(Shader.PropertyToID("_Suppression"), suppression);
    }

    private void Update()
    {
        damage = Mathf.Max(0f, damage - Time.deltaTime * recoverSpeed);
        suppression = Mathf.Max(0f, suppression - Time.deltaTime * recoverSpeed);
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        material.SetFloat(Shader.PropertyToID("_Damage"), damage);
        material.SetFloat(Shader.PropertyToID("_Suppression"), suppression);
    }
}

public class CameraShakeConstrains : MonoBehaviour
{
    public float baseSpeed = 3f;
    public bool rotateBack = true;

    private void Update()
    {
        if (rotateBack) transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.identity, baseSpeed * Time.deltaTime);
    }
}

public class VisualInfo : NetworkBehaviour
{
}

public class WeaponHandSpawner : NetworkBehaviour
{
    public Transform previewObject;
    public GameObject previewPrefab;

    private void Update()
    {
        if (IsOwner) HandlePlacement();
    }

    // Shows where a weapon would be put down.
    public void HandlePlacement()
    {
        if (previewObject == null && previewPrefab != null) previewObject = Object.Instantiate(previewPrefab).transform;
        if (previewObject != null) previewObject.position = transform.position + transform.forward * 2f;
    }
}

public class HatPosition : MonoBehaviour
{
    public Transform reference;

    private void LateUpdate()
    {
        if (reference == null) return;
        transform.position = reference.position;
        transform.rotation = reference.rotation;
    }
}

public class CosmeticInstance : MonoBehaviour
{
    public string cosmeticName;
    public Sprite sprite;
}

public class CosmeticsManager : MonoBehaviour
{
    public static CosmeticsManager Instance;
    public Material[] mats = new Material[0];
    public GameObject[] hats = new GameObject[0];
    public GameObject[] cigs = new GameObject[0];
    public CosmeticInstance[] suitsChildren = new CosmeticInstance[0];
    public CosmeticInstance[] hatsChildren = new CosmeticInstance[0];

    private void Awake()
    {
        Instance = this;
    }
}

public class InputManager : MonoBehaviour
{
    public static PlayerControls inputActions;

    private void Awake()
    {
        if (inputActions == null) inputActions = new PlayerControls();
        // The player's own bindings, kept in PlayerPrefs under map, action and binding index.
        foreach (InputAction a in inputActions.asset)
            for (int i = 0; i < a.bindings.Count; i++)
                if (PlayerPrefs.GetString(a.actionMap + a.name + i, "").Length > 0) a.ApplyBindingOverride(i, PlayerPrefs.GetString(a.actionMap + a.name + i));
        inputActions.Enable();
    }
}

// The game's generated input class: one "Player" map.
public class PlayerControls : System.IDisposable
{
    public InputActionAsset asset { get; }
    private readonly InputActionMap m_Player;

    public PlayerControls()
    {
        // Unity's Input System generates a class that loads its asset from stored JSON; this stub
        // builds the map and its default bindings in code instead.
        asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.name = "PlayerControls";
        m_Player = new InputActionMap("Player");
        m_Player.AddAction("Jump", InputActionType.Button, "<Keyboard>/space");
        m_Player.AddAction("Drop", InputActionType.Button, "<Keyboard>/g");
        m_Player.AddAction("ChangeWeapon", InputActionType.Button, "<Mouse>/scroll");
        m_Player.AddAction("Fire", InputActionType.Button, "<Mouse>/leftButton");
        m_Player.AddAction("Interact", InputActionType.Button, "<Keyboard>/e");
        asset.AddActionMap(m_Player);
    }

    public PlayerActions Player => new PlayerActions(this);

    public void Enable() { asset.Enable(); }

    public void Disable() { asset.Disable(); }

    public void Dispose() { Object.Destroy(asset); }

    public struct PlayerActions
    {
        private readonly PlayerControls m_Wrapper;
        public PlayerActions(PlayerControls wrapper) { m_Wrapper = wrapper; }
        /// <summary>
        /// Each property looks the action up by name on every access instead of caching it in a
        /// field as the generated struct does, though the same InputAction object comes back each
        /// time.
        /// </summary>
        public InputAction Jump => m_Wrapper.m_Player.FindAction("Jump");
        public InputAction Drop => m_Wrapper.m_Player.FindAction("Drop");
        public InputAction ChangeWeapon => m_Wrapper.m_Player.FindAction("ChangeWeapon");
        public InputAction Fire => m_Wrapper.m_Player.FindAction("Fire");
        public InputAction Interact => m_Wrapper.m_Player.FindAction("Interact");
    }
}
