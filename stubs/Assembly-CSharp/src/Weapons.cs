// Stand-in for the game's weapon, item and projectile scripts (Assembly-CSharp is not available here).
using System.Collections.Generic;
using DG.Tweening;
using FishNet.Object;
using HeathenEngineering.PhysKit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Weapon.Fire spends ammo and plays the local kick, and each subclass then resolves its hit in the
/// same call from target fields set beforehand, with a changed shots count telling it the base shot
/// went off. HitTarget tells head, neck and body apart by collider name, scales the damage and
/// updates Settings. Every instantiated effect is added to spawned. The explosive classes only draw
/// fading lines, and the projectile only moves.
/// </summary>
public class Weapon : NetworkBehaviour
{
    public Camera cam;
    public LineRenderer bulletTrailLocal;
    public Transform shootPoint;
    public AudioSource audio;
    public AudioClip fireClip;
    public AudioClip headHitClip;
    public AudioClip bodyHitClip;
    public AudioClip deathClip;
    public GameObject headImpact;
    public GameObject bodyImpact;
    public GameObject genericBodyImpact;
    public GameObject bloodSplatter;
    public GameObject genericImpact;
    public GameObject ejectCaseVfx;
    public GameObject reloadEjectVfx;
    public GameObject muzzleFlash;
    public GameObject hitMarker;
    public bool instantComebackOnFire;
    public ItemBehaviour behaviour;
    public PlayerControls playerControls;
    public Vector3 recoil = new Vector3(2f, 0.5f, 0f);
    public float cameraLerpSpeed = 6f;
    public bool akAnim;
    public FirstPersonController playerController;
    public CameraShakeConstrains camAnimScript;
    public float duration = 0.1f;
    public float damage = 1f;
    public float headMultiplier = 2f;
    public float range = 100f;
    public int ammo = 10;
    public int maxAmmo = 10;
    public bool reloading;
    public float reloadTimer;
    public Vector3 restPosition;
    public bool climbing;
    public int shots;
    public List<GameObject> spawned = new List<GameObject>();

    public virtual void Awake()
    {
        Awake___UserLogic();
    }

    public virtual void Awake___UserLogic()
    {
        playerControls = new PlayerControls();
        behaviour = GetComponent<ItemBehaviour>();
        if (audio == null) audio = GetComponent<AudioSource>();
        restPosition = transform.localPosition;
    }

    public virtual void Update()
    {
        WeaponUpdate();
    }

    // The held weapon's ammo on the HUD.
    public void WeaponUpdate()
    {
        if (behaviour == null || behaviour.rootObject == null) return;
        playerController = behaviour.playerController;
        PauseManager pm = PauseManager.Instance;
        if (!IsOwner || pm == null) return;
        if (reloading && pm.rightGunAmmoReload != null) pm.rightGunAmmoReload.text = "Reloading " + Mathf.CeilToInt(reloadTimer).ToString();
        pm.ChangeAmmoText(ammo, maxAmmo, behaviour.rootObject != null && behaviour.transform.parent != null && behaviour.transform.parent.name.Contains("Left"));
    }

    // A shot from the owner: ammo, the kick, the case, then the server's shot.
    public virtual void Fire()
    {
        if (ammo <= 0 || reloading) return;
        ammo--;
        shots++;
        OnShoot();
        WeaponAnimation();
        if (akAnim) CameraRevolverAnimation(); else AltCameraRevolverAnimation();
    }

    public void OnShoot()
    {
        if (ejectCaseVfx != null) spawned.Add(Object.Instantiate(ejectCaseVfx, transform.position, transform.rotation));
        if (audio != null && fireClip != null) audio.PlayOneShot(fireClip);
    }

    // The viewmodel climbs with each shot unless it comes back at once.
    public void WeaponAnimation()
    {
        transform.DOKill(false);
        climbing = !instantComebackOnFire;
        transform.localPosition = restPosition + (climbing ? new Vector3(0f, 0.02f, -0.05f) : Vector3.zero);
        if (climbing) transform.DOLocalMove(restPosition, duration * 3f, false);
    }

    public void CameraRevolverAnimation()
    {
        if (camAnimScript == null) return;
        camAnimScript.baseSpeed = cameraLerpSpeed;
        camAnimScript.transform.localRotation *= Quaternion.Euler(-recoil.x, recoil.y, 0f);
    }

    public void AltCameraRevolverAnimation()
    {
        if (camAnimScript == null) return;
        camAnimScript.baseSpeed = cameraLerpSpeed;
        camAnimScript.transform.localRotation *= Quaternion.Euler(-recoil.x * 3f, recoil.y * 3f, 0f);
    }

    public void SpawnEffect(GameObject effect, Vector3 position)
    {
        if (effect != null) spawned.Add(Object.Instantiate(effect, position, Quaternion.identity));
    }

    public void SetLayerAllChildren(Transform root, int layer)
    {
        root.gameObject.layer = layer;
        foreach (Transform child in root) SetLayerAllChildren(child, layer);
    }

    public virtual void LocalSound(int index)
    {
        AudioClip clip = index == 0 ? headHitClip : index == 1 ? bodyHitClip : index == 2 ? deathClip : fireClip;
        if (audio != null && clip != null) audio.PlayOneShot(clip);
    }

    // A shot lands: on a player's head or body collider it hurts and counts (the neck counts as
    // body), anything else is the environment.
    protected void HitTarget(GameObject hit, Vector3 point, float amount)
    {
        PlayerHealth health = hit.GetComponentInParent<PlayerHealth>();
        if (health == null) { TriggerEnvironment(hit, point, Vector3.up); return; }
        if (health.isDead) return;
        bool head = hit.name == "Head_Col";
        bool neck = hit.name == "Neck_1_Col";
        Settings settings = Settings.Instance;
        if (head)
        {
            if (headImpact != null) spawned.Add(Object.Instantiate(headImpact, point, Quaternion.identity));
            LocalSound(0);
            if (settings != null) settings.IncreaseHeadshotsAmount();
        }
        else
        {
            if ((neck ? genericBodyImpact : bodyImpact) != null) spawned.Add(Object.Instantiate(neck ? genericBodyImpact : bodyImpact, point, Quaternion.identity));
            LocalSound(1);
            if (settings != null) settings.IncreaseBodyshotsAmount();
        }
        if (bloodSplatter != null) spawned.Add(Object.Instantiate(bloodSplatter, point, Quaternion.identity));
        ShowHitMarker(head);
        health.Damage(head ? amount * headMultiplier : amount, playerController != null ? playerController.transform : transform, false);
        if (health.sync___get_value_health() <= 0f)
        {
            LocalSound(2);
            if (settings != null) settings.IncreaseKillsAmount();
            if (playerController != null) playerController.KillShockWave();
        }
    }

    protected void ShowHitMarker(bool head)
    {
        PauseManager pm = PauseManager.Instance;
        if (hitMarker == null || pm == null || !IsOwner) return;
        GameObject marker = Object.Instantiate(hitMarker, pm.transform);
        if (head && marker.GetComponent<Graphic>() != null) marker.GetComponent<Graphic>().color = Color.red;
        marker.transform.DOPunchScale(Vector3.one * (head ? 3f : 1.2f), 0.2f, 10, 1f);
        Object.Destroy(marker, 0.3f);
    }

    // A shot into the world: props get a mark, a hat is shot off the head.
    public void TriggerEnvironment(GameObject obj, Vector3 hitPoint, Vector3 normal)
    {
        if (obj == null) return;
        if (obj.CompareTag("Hat")) obj.transform.SetParent(null, true);
        if (genericImpact != null) spawned.Add(Object.Instantiate(genericImpact, hitPoint, Quaternion.LookRotation(normal)));
    }

    // The trail from the muzzle to the hit.
    protected void Trail(Vector3 hitPoint, float life)
    {
        if (bulletTrailLocal == null || shootPoint == null) return;
        GameObject line = Object.Instantiate(bulletTrailLocal.gameObject, shootPoint.position, Quaternion.identity);
        LineRenderer lr = line.GetComponent<LineRenderer>();
        lr.positionCount = 2;
        lr.SetPosition(0, shootPoint.position);
        lr.SetPosition(1, hitPoint);
        spawned.Add(line);
        Object.Destroy(line, life);
    }

    protected void Flash(GameObject flash)
    {
        if (flash != null && shootPoint != null) spawned.Add(Object.Instantiate(flash, shootPoint.position, shootPoint.rotation, shootPoint));
    }
}

// The shot of the raycast guns: the target in front of the muzzle, else a miss at range.
public class RaycastWeapon : Weapon
{
    public GameObject target;

    public override void Fire()
    {
        int before = shots;
        base.Fire();
        if (shots != before) ShootServer();
    }

    public virtual void ShootServer()
    {
    }

    protected Vector3 Aim(GameObject at)
    {
        return at != null ? at.transform.position : transform.position + transform.forward * range;
    }

    protected void Impact(Vector3 hitPoint)
    {
        if (target == null && genericImpact != null) spawned.Add(Object.Instantiate(genericImpact, hitPoint, Quaternion.identity));
    }
}

public class Gun : RaycastWeapon
{
    public override void ShootServer()
    {
        Vector3 point = Aim(target);
        if (target != null) HitTarget(target, point, damage);
        RpcLogic___ObserversFX_3418526413(point);
        RpcLogic___SpawnBulletTrail_2169532170(shootPoint != null ? shootPoint.position : transform.position, point);
    }

    public void RpcLogic___ObserversFX_3418526413(Vector3 hitPoint) { RpcLogic___ShootObserversEffect_3165417226(); RpcLogic___SpawnVFX_1873458361(hitPoint); }
    public void RpcLogic___SpawnVFX_1873458361(Vector3 hitPoint) { Impact(hitPoint); }
    public void RpcLogic___ShootObserversEffect_3165417226() { Flash(muzzleFlash); }
    public void RpcLogic___SpawnBulletTrail_2169532170(Vector3 start, Vector3 hitPoint) { Trail(hitPoint, 0.4f); }
}

public class Shotgun : RaycastWeapon
{
    public GameObject[] targets = new GameObject[0];
    public int pellets = 8;

    public override void ShootServer()
    {
        for (int i = 0; i < pellets; i++)
        {
            GameObject hit = i < targets.Length ? targets[i] : null;
            Vector3 point = hit != null ? hit.transform.position : transform.position + (transform.forward + transform.right * (i - pellets / 2) * 0.02f) * range;
            if (hit != null) HitTarget(hit, point, damage / pellets);
            RpcLogic___SpawnBulletTrail_3031734917(point);
        }
        RpcLogic___ObserversFX_1109734560(Aim(null));
    }

    public void RpcLogic___ObserversFX_1109734560(Vector3 hitPoint) { RpcLogic___ShootObserversEffect_2708217290(); RpcLogic___SpawnVFX_2203840137(hitPoint); }
    public void RpcLogic___SpawnVFX_2203840137(Vector3 hitPoint) { Impact(hitPoint); }
    public void RpcLogic___ShootObserversEffect_2708217290() { Flash(muzzleFlash); }
    public void RpcLogic___SpawnBulletTrail_3031734917(Vector3 hitPoint) { Trail(hitPoint, 0.4f); }
}

public class BeamGun : RaycastWeapon
{
    public GameObject muzzleFlash2;

    public override void ShootServer()
    {
        Vector3 point = Aim(target);
        if (target != null) HitTarget(target, point, damage);
        RpcLogic___ObserversFX_2925416245(point);
        RpcLogic___SpawnBulletTrail_1510532218(point);
    }

    public void RpcLogic___ObserversFX_2925416245(Vector3 hitPoint) { RpcLogic___ShootObserversEffect_4140163521(); RpcLogic___SpawnVFX_3402391763(hitPoint); }
    public void RpcLogic___SpawnVFX_3402391763(Vector3 hitPoint) { Impact(hitPoint); }
    public void RpcLogic___ShootObserversEffect_4140163521() { Flash(muzzleFlash); Flash(muzzleFlash2); }
    public void RpcLogic___SpawnBulletTrail_1510532218(Vector3 hitPoint) { Trail(hitPoint, 1.2f); }
}

public class ChargeGun : RaycastWeapon
{
    public float charge;

    public override void ShootServer()
    {
        Vector3 point = Aim(target);
        if (target != null) HitTarget(target, point, damage * (1f + charge));
        charge = 0f;
        RpcLogic___ObserversFX_1660281563(point);
    }

    public void RpcLogic___ObserversFX_1660281563(Vector3 hitPoint) { Flash(muzzleFlash); RpcLogic___SpawnVFX_2775452650(hitPoint); Trail(hitPoint, 0.4f); }
    public void RpcLogic___SpawnVFX_2775452650(Vector3 hitPoint) { Impact(hitPoint); }
}

public class Minigun : RaycastWeapon
{
    public float spin;

    public override void ShootServer()
    {
        spin = Mathf.Min(1f, spin + 0.1f);
        Vector3 point = Aim(target);
        if (target != null) HitTarget(target, point, damage * spin);
        RpcLogic___ObserversFX_2446107361(point);
    }

    public void RpcLogic___ObserversFX_2446107361(Vector3 hitPoint) { Flash(muzzleFlash); RpcLogic___SpawnVFX_1339620846(hitPoint); Trail(hitPoint, 0.4f); }
    public void RpcLogic___SpawnVFX_1339620846(Vector3 hitPoint) { Impact(hitPoint); }
}

public class LargeRaycastGun : RaycastWeapon
{
    public GameObject[] boxTargets = new GameObject[0];

    public override void ShootServer()
    {
        ShootServerBox();
    }

    // A wide shot: everything inside the box is hit.
    public void ShootServerBox()
    {
        foreach (GameObject hit in boxTargets) if (hit != null) HitTarget(hit, hit.transform.position, damage);
        RpcLogic___ObserversFX_3729540154(Aim(null));
    }

    public void RpcLogic___ObserversFX_3729540154(Vector3 hitPoint) { Flash(muzzleFlash); RpcLogic___SpawnVFX_1012648975(hitPoint); }
    public void RpcLogic___SpawnVFX_1012648975(Vector3 hitPoint) { Impact(hitPoint); }
}

public class DualLauncher : Weapon
{
    public bool grenadeOpen;
    public ParticleSystem grenadeSmoke;
    public GameObject douilleGrenade;
    public GameObject grenadePrefab;

    public override void Update()
    {
        base.Update();
        if (grenadeSmoke != null) grenadeSmoke.gameObject.SetActive(grenadeOpen);
        if (grenadeOpen && douilleGrenade != null && !douilleGrenade.activeSelf) douilleGrenade.SetActive(true);
    }

    public override void Fire()
    {
        int before = shots;
        base.Fire();
        if (shots == before || grenadePrefab == null) return;
        spawned.Add(Object.Instantiate(grenadePrefab, shootPoint != null ? shootPoint.position : transform.position, transform.rotation));
        grenadeOpen = true;
    }
}

public class MeleeWeapon : Weapon
{
    public float fireTimer;
    public float fireRate = 0.5f;
    public GameObject target;
    public GameObject swingVfx;

    public override void Update()
    {
        base.Update();
        if (fireTimer > 0f) fireTimer -= Time.deltaTime;
    }

    // A swing, when the last one is over.
    public override void Fire()
    {
        if (fireTimer > 0f) return;
        fireTimer = fireRate;
        shots++;
        WeaponAnimation();
        HitServer();
        RpcLogic___ShootObserversEffect_1424815052();
    }

    public void HitServer()
    {
        if (target == null) return;
        HitTarget(target, target.transform.position, damage);
        RpcLogic___SpawnVFX_2582163905(target.transform.position);
    }

    public override void LocalSound(int index)
    {
        AudioClip clip = index == 0 ? headHitClip : index == 1 ? bodyHitClip : deathClip;
        if (audio != null && clip != null) audio.PlayOneShot(clip, 0.8f);
    }

    public void RpcLogic___ShootObserversEffect_1424815052() { Flash(swingVfx); }
    public void RpcLogic___SpawnVFX_2582163905(Vector3 hitPoint) { if (bodyImpact != null) spawned.Add(Object.Instantiate(bodyImpact, hitPoint, Quaternion.identity)); }
}

public class Taser : Weapon
{
    public GameObject target;

    public override void Fire()
    {
        int before = shots;
        base.Fire();
        if (shots == before || target == null) return;
        HitTarget(target, target.transform.position, damage);
        RpcLogic___SpawnVFX_3953285318(target.transform.position);
    }

    public void RpcLogic___SpawnVFX_3953285318(Vector3 hitPoint) { if (bodyImpact != null) spawned.Add(Object.Instantiate(bodyImpact, hitPoint, Quaternion.identity)); }
}

public class RepulsiveGun : Weapon
{
    public GameObject target;
    public float force = 20f;

    public override void Fire()
    {
        int before = shots;
        base.Fire();
        if (shots == before || target == null) return;
        FirstPersonController other = target.GetComponentInParent<FirstPersonController>();
        if (other != null) other.velocity += transform.forward * force;
        RpcLogic___SpawnVFX_1280545101(target.transform.position);
    }

    public void RpcLogic___SpawnVFX_1280545101(Vector3 hitPoint) { if (genericImpact != null) spawned.Add(Object.Instantiate(genericImpact, hitPoint, Quaternion.identity)); }
}

// The blade's collider: what it touches during a swing is hit.
public class MeleeChildCollision : MonoBehaviour
{
    public MeleeWeapon weaponScript;

    private void OnCollisionEnter(Collision collision)
    {
        if (weaponScript == null || weaponScript.fireTimer <= 0f) return;
        weaponScript.target = collision.gameObject;
        weaponScript.HitServer();
    }
}

public class ItemBehaviour : NetworkBehaviour
{
    public string weaponName;
    public GameObject rootObject;
    public FirstPersonController playerController;
    public bool dispenserStart;
    public Tween groundMov;
    public List<Material> hoveredObjectMat = new List<Material>();
    public ParticleSystem smokeTrail;
    public string shownName;
    public bool focused;

    // A loose item bobs up and down where it lies.
    private void Start()
    {
        if (string.IsNullOrEmpty(weaponName)) weaponName = gameObject.name;
        if (dispenserStart || transform.parent != null) return;
        groundMov = transform.DOLocalMove(transform.localPosition + Vector3.up / 4f, 1f, false).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo);
    }

    private void Update()
    {
        if (rootObject != null && groundMov != null) { groundMov.Kill(false); groundMov = null; }
        if (smokeTrail != null) smokeTrail.gameObject.SetActive(rootObject == null);
        shownName = focused ? gameObject.name : null;
        focused = false;
    }

    // Looked at by a player: the outline shows.
    public void OnFocus()
    {
        focused = true;
        foreach (Material m in hoveredObjectMat) if (m != null) m.SetFloat(Shader.PropertyToID("_OutlineWidth"), 1f);
    }
}

public class LineFade : MonoBehaviour
{
    public Color color = Color.white;
    public float speed = 5f;
    public bool decreaseInSize;
    private LineRenderer line;

    private void Start()
    {
        line = GetComponent<LineRenderer>();
    }

    private void Update()
    {
        color.a -= Time.deltaTime * speed / 6.5f;
        if (line == null) return;
        line.startColor = color;
        line.endColor = color;
        if (decreaseInSize) line.widthMultiplier = Mathf.Max(0f, line.widthMultiplier - Time.deltaTime * speed * 0.1f);
    }
}

public class EjectedCaseScript : MonoBehaviour
{
    public AudioSource source;
    public AudioClip[] clips = new AudioClip[0];
    public bool landed;

    private void Awake()
    {
        source = GetComponent<AudioSource>();
    }

    private void OnParticleCollision(GameObject other)
    {
        landed = true;
        if (source != null && clips.Length > 0) source.PlayOneShot(clips[0]);
    }
}

public class DamageZone : MonoBehaviour
{
    public float damage = 1f;
}

// Explosion scripts: fragment lines drawn from the blast, fading out.
public class Explosive : MonoBehaviour
{
    public GameObject bloodSplatter;
    public GameObject hitMarker;
    public List<GameObject> lines = new List<GameObject>();
}

public class ShrapnelBallistic : Explosive
{
    public float fuse = 1f;

    private void Awake()
    {
        if (bloodSplatter != null) bloodSplatter.SetActive(false);
    }

    // Goes off when its fuse ends: fragment lines all around.
    private System.Collections.IEnumerator Start()
    {
        yield return new WaitForSeconds(fuse);
        for (int i = 0; i < 8; i++) RenderObject(Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward, 3f);
    }

    public void RenderObject(Vector3 direction, float length)
    {
        GameObject go = new GameObject("Shrapnel");
        go.transform.position = transform.position;
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        line.positionCount = 2;
        line.SetPosition(0, transform.position);
        line.SetPosition(1, transform.position + direction * length);
        go.AddComponent<LineFade>();
        lines.Add(go);
        Object.Destroy(go, 2.5f);
    }
}

public class PhysicsGrenade : Explosive
{
    public GameObject explosionVfx;
    public bool exploded;

    public void RenderObject(Vector3 direction, float length)
    {
        GameObject go = new GameObject("Shrapnel");
        go.transform.position = transform.position;
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        line.positionCount = 2;
        line.SetPosition(0, transform.position);
        line.SetPosition(1, transform.position + direction * length);
        go.AddComponent<LineFade>().speed = 2.6f;
        lines.Add(go);
        Object.Destroy(go, 2.5f);
    }

    public void RpcLogic___HandleExplosion_3146291226(Vector3 position)
    {
        exploded = true;
        if (explosionVfx != null) Object.Instantiate(explosionVfx, position, Quaternion.identity);
        if (bloodSplatter != null) Object.Instantiate(bloodSplatter, position, Quaternion.identity);
        for (int i = 0; i < 8; i++) RenderObject(Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward, 3f);
    }
}

public class Claymore : Explosive
{
    public void RenderObject(Vector3 direction, float length)
    {
        GameObject go = new GameObject("Shrapnel");
        go.transform.position = transform.position;
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        line.positionCount = 2;
        line.SetPosition(0, transform.position);
        line.SetPosition(1, transform.position + direction * length);
        lines.Add(go);
        Object.Destroy(go, 2.5f);
    }
}

public class PredictedProjectile : MonoBehaviour
{
    public GameObject bloodVfx;
    public GameObject headBloodVfx;
    public GameObject bloodSplatter;
    public GameObject hitMarker;
    public Vector3 velocity;

    private void Awake()
    {
        if (velocity == Vector3.zero) velocity = transform.forward * 40f;
    }

    private void Update()
    {
        transform.position += velocity * Time.deltaTime;
    }
}

public class ProximityMine : Explosive
{
}

public class Obus : Explosive
{
}

public class HandGrenade : Explosive
{
}

public class HandGrenadeTwo : Explosive
{
}

public class Bubble : MonoBehaviour
{
}

public class BumpBullet : MonoBehaviour
{
}

public class RebondBalle : MonoBehaviour
{
}

public class PhysicsProp : MonoBehaviour
{
    public GameObject bloodImpact;

    private void Start()
    {
        if (bloodImpact != null) bloodImpact.SetActive(false);
    }
}

// The launcher arc drawn from the arc library's prediction.
public class TrickShotLine : MonoBehaviour
{
    public TrickShot trickShot;
    public LineRenderer lineRenderer;
    public bool continuousRun = true;

    private void LateUpdate()
    {
        if (trickShot == null || lineRenderer == null) return;
        if (continuousRun) trickShot.Predict();
        List<Vector3> points = new List<Vector3>();
        if (trickShot.prediction != null)
            foreach (BallisticPath path in trickShot.prediction)
                if (path.steps != null)
                    foreach (Step step in path.steps) points.Add(step.position);
        lineRenderer.positionCount = points.Count;
        lineRenderer.SetPositions(points.ToArray());
    }
}
