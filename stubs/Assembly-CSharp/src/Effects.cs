// Stand-in for the game's effect, world and sound scripts, its Standard Assets and VLB types (Assembly-CSharp is not available here).
using UnityEngine;

// Fades its light out, then removes (or only switches off) the effect.
public class CFX_LightIntensityFade : MonoBehaviour
{
    public float duration = 1f;
    public float delay;
    public float finalIntensity;
    public bool autodestruct = true;
    private float baseIntensity;
    private float p_lifetime;
    private Light light;

    private void Awake()
    {
        light = GetComponent<Light>();
        if (light != null) baseIntensity = light.intensity;
    }

    private void OnEnable()
    {
        p_lifetime = 0f;
        if (light != null) light.intensity = baseIntensity;
    }

    private void Update()
    {
        p_lifetime += Time.deltaTime;
        if (p_lifetime < delay || light == null) return;
        float t = Mathf.Clamp01((p_lifetime - delay) / duration);
        light.intensity = Mathf.Lerp(baseIntensity, finalIntensity, t);
        if (t >= 1f && autodestruct) Object.Destroy(gameObject);
    }
}

// Removes the effect (or only switches it off) once its particles are done.
public class CFX_AutoDestructShuriken : MonoBehaviour
{
    public bool OnlyDeactivate;
    public float lifetime = 2f;
    private float age;

    private void OnEnable()
    {
        age = 0f;
    }

    /// <summary>
    /// Here the effect goes after a fixed lifetime of game time, whether or not its particles still
    /// play; the library script instead waits until its particle system is no longer alive.
    /// </summary>
    private void Update()
    {
        age += Time.deltaTime;
        if (age < lifetime) return;
        if (OnlyDeactivate) gameObject.SetActive(false);
        else Object.Destroy(gameObject);
    }
}

public class CFX_AutoStopLoopedEffect : MonoBehaviour
{
    public float effectDuration = 2.5f;
    private float remaining;

    private void OnEnable()
    {
        remaining = effectDuration;
    }

    private void Update()
    {
        if (remaining <= 0f) return;
        remaining -= Time.deltaTime;
        if (remaining > 0f) return;
        ParticleSystem ps = GetComponent<ParticleSystem>();
        if (ps != null) ps.Stop();
    }
}

// A flame's light that flickers.
public class WFX_LightFlicker : MonoBehaviour
{
    public float time = 0.05f;
    public float timer;
    public bool flickering;
    private Light light;

    private void Start()
    {
        light = GetComponent<Light>();
        flickering = true;
        timer = time;
    }

    private void Update()
    {
        if (!flickering || light == null) return;
        timer -= Time.deltaTime;
        if (timer > 0f) return;
        timer = time;
        light.enabled = !light.enabled;
    }
}

// A pane of glass: a shot shatters it, with a sound, and it is gone.
public class ShatterableGlass : MonoBehaviour
{
    public AudioSource SoundEmitter;
    public bool ShatterButNotBreak;
    public bool shattered;
    public Vector2 lastHitUV;

    public void Shatter(Vector2 hitUV, Vector3 direction)
    {
        if (shattered) return;
        shattered = true;
        lastHitUV = hitUV;
        if (SoundEmitter != null) SoundEmitter.Play();
        if (ShatterButNotBreak) return;
        Renderer r = GetComponent<Renderer>();
        if (r != null) r.enabled = false;
        Collider c = GetComponent<Collider>();
        if (c != null) c.enabled = false;
    }
}

// A piece of the map that a hit knocks loose.
public class DetachableObject : MonoBehaviour
{
    public bool detached;

    public void Detach()
    {
        if (detached) return;
        detached = true;
        transform.SetParent(null, true);
        if (GetComponent<Rigidbody>() == null) gameObject.AddComponent<Rigidbody>();
    }
}

public class Pot : MonoBehaviour
{
    public GameObject brokenPot;
    public bool dead;

    public void Die()
    {
        if (dead) return;
        dead = true;
        if (brokenPot != null) Object.Instantiate(brokenPot, transform.position, transform.rotation);
        gameObject.SetActive(false);
    }
}

public class Wobble : MonoBehaviour
{
    public float amount = 0.05f;
    private float t;

    private void Update()
    {
        t += Time.deltaTime;
        transform.localScale = Vector3.one * (1f + Mathf.Sin(t * 3f) * amount);
    }
}

public class DF_SkyRotation : MonoBehaviour
{
    public float speed = 1f;
    public float rotation;

    private void Update()
    {
        rotation = (rotation + speed * Time.deltaTime) % 360f;
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public AudioSource _effectsSource;
    public AudioSource _musicSource;
    public AudioSource _ambientSource;
    public float menuMusicVolume = 1f;

    private void Awake()
    {
        Instance = this;
    }

    public void PlaySound(AudioClip clip)
    {
        if (_effectsSource != null && clip != null) _effectsSource.PlayOneShot(clip);
    }
}

// Keeps an effect's sound at the effects volume.
public class SetEffectVolume : MonoBehaviour
{
    public AudioSource source;
    public AudioSource audio;

    private void Awake()
    {
        if (audio == null) audio = GetComponent<AudioSource>();
        if (source == null && SoundManager.Instance != null) source = SoundManager.Instance._effectsSource;
    }

    private void Update()
    {
        if (source != null && audio != null) audio.volume = source.volume;
    }
}

// Keeps a player's sound at the effects volume.
public class SetPlayerVolume : MonoBehaviour
{
    public AudioSource source;
    public AudioSource audio;

    private void Awake()
    {
        if (audio == null) audio = GetComponent<AudioSource>();
        if (source == null && SoundManager.Instance != null) source = SoundManager.Instance._effectsSource;
    }

    private void Update()
    {
        if (source != null && audio != null) audio.volume = source.volume;
    }
}

namespace UnityStandardAssets.Water
{
    public class Water : MonoBehaviour
    {
        public enum WaterMode { Simple = 0, Reflective = 1, Refractive = 2 }

        public WaterMode waterMode = WaterMode.Refractive;
        public int renderedFrames;

        private void Update()
        {
            if (waterMode != WaterMode.Simple) renderedFrames++;
        }
    }

    public class WaterBasic : MonoBehaviour
    {
        public float waveOffset;

        /// <summary>
        /// Here only a field advances; the Standard Assets script writes a wave offset into its
        /// renderer's material each frame.
        /// </summary>
        private void Update()
        {
            waveOffset = (waveOffset + Time.deltaTime * 0.1f) % 1f;
        }
    }

    public class PlanarReflection : MonoBehaviour
    {
        public int reflections;

        /// <summary>
        /// Here calls are only counted and both arguments are ignored; in Unity's Standard Assets
        /// this method renders the planar reflection for the given camera.
        /// </summary>
        public void WaterTileBeingRendered(Transform tr, Camera currentCam)
        {
            reflections++;
        }
    }
}

namespace UnityStandardAssets.Effects
{
    // A fire's light: flickers and moves about while burning.
    public class FireLight : MonoBehaviour
    {
        private float m_Rnd;
        private bool m_Burning = true;
        private Light m_Light;

        private void Start()
        {
            // Here the seed comes from the instance id and the light moves on sine curves, so
            // every run repeats exactly; the Standard Assets script seeds with Random.value and
            // uses Perlin noise.
            m_Rnd = GetInstanceID() % 100;
            m_Light = GetComponent<Light>();
        }

        private void Update()
        {
            if (!m_Burning || m_Light == null) return;
            m_Light.intensity = 1f + Mathf.Sin((m_Rnd + Time.time) * 10f) * 0.5f;
            transform.localPosition = Vector3.up + new Vector3(Mathf.Sin(m_Rnd + Time.time * 3f) * 0.1f, 0f, 0f);
        }
    }
}

namespace VLB
{
    public enum NoiseMode { Disabled, WorldSpace, LocalSpace }

    public class VolumetricLightBeam : MonoBehaviour
    {
        public NoiseMode noiseMode = NoiseMode.WorldSpace;
        public bool noiseVelocityUseGlobal = true;
        public Vector3 noiseVelocityLocal = new Vector3(0.07f, 0.18f, 0.05f);
        public Vector3 appliedNoiseVelocity;
        public int propertyUpdates;

        public void UpdateAfterManualPropertyChange()
        {
            appliedNoiseVelocity = noiseVelocityUseGlobal ? new Vector3(0.07f, 0.18f, 0.05f) : noiseVelocityLocal;
            propertyUpdates++;
        }
    }

    public class VolumetricDustParticles : MonoBehaviour
    {
        public float density = 5f;
    }
}
