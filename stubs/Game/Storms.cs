// Stand-in for the game: the wandering storms, their lightning, and the storm weather
// (WeatherStorms picks the closest active storm and blends the region's weather by its distance).
using System.Runtime.CompilerServices;
using UnityEngine;

public class WeatherStorms : MonoBehaviour
{
    public static WeatherStorms instance;
    public static float currentStormDistance = 100000000f;
    public static float totemAttraction;
    public VolufogSet volufogSet;
    private WanderingStorm[] storms;
    private Transform player;
    private WanderingStorm currentStorm;
    private WeatherSet blendedSet;
    private float cloudyBorder = 0.66f;
    private float rainBorder = 0.33f;
    private float currentStormRange;

    internal Transform Player => player;

    // The storms are this object's children, made before it.
    private void Awake()
    {
        instance = this;
        storms = GetComponentsInChildren<WanderingStorm>(true);
        player = GameState.currentBoat;
        blendedSet = new WeatherSet();
        volufogSet = new VolufogSet();
    }

    private void Update()
    {
        if (player == null)
        {
            player = GameState.currentBoat;
        }
        Region region = Weather.instance != null ? Weather.instance.currentRegion : null;
        currentStormRange = region != null ? region.stormRange : 0f;
        FindClosestStorm();
        ApplyStorm();
    }

    public WanderingStorm GetCurrentStorm()
    {
        return currentStorm;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindClosestStorm()
    {
        WanderingStorm best = null;
        float bestDistance = float.MaxValue;
        for (int i = 0; storms != null && player != null && i < storms.Length; i++)
        {
            if (storms[i] == null || !storms[i].active)
            {
                continue;
            }
            float distance = Vector3.Distance(player.position, storms[i].transform.position);
            if (distance < bestDistance)
            {
                best = storms[i];
                bestDistance = distance;
            }
        }
        if (best != null)
        {
            currentStorm = best;
        }
        currentStormDistance = best != null ? bestDistance : 100000000f;
    }

    // The measure is 0 at the storm's radius and 1 a storm range beyond it: clear weather from 1,
    // cloudy by the cloudy border, rain by the rain border, full storm at 0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyStorm()
    {
        Weather weather = Weather.instance;
        Region region = weather != null ? weather.currentRegion : null;
        if (region == null)
        {
            return;
        }
        float measure = 1f;
        if (currentStorm != null && currentStorm.active)
        {
            measure = (currentStormDistance - currentStorm.GetRadius()) / Mathf.Max(0.0001f, currentStormRange);
        }
        VolufogSet fogFrom = region.clearVolufog;
        VolufogSet fogTo = region.clearVolufog;
        float share = 0f;
        if (measure >= 1f)
        {
            WeatherSet.CopyFrom(ref blendedSet, region.clearWeather, false);
        }
        else if (measure > cloudyBorder)
        {
            share = Mathf.InverseLerp(1f, cloudyBorder, measure);
            WeatherSet.BlendSets(ref blendedSet, region.clearWeather, region.cloudyWeather, share);
            fogTo = region.cloudyVolufog;
        }
        else if (measure > rainBorder)
        {
            share = Mathf.InverseLerp(cloudyBorder, rainBorder, measure);
            WeatherSet.BlendSets(ref blendedSet, region.cloudyWeather, region.rainWeather, share);
            fogFrom = region.cloudyVolufog;
            fogTo = region.rainVolufog;
        }
        else
        {
            share = Mathf.InverseLerp(rainBorder, 0f, measure);
            WeatherSet.BlendSets(ref blendedSet, region.rainWeather, region.stormWeather, share);
            fogFrom = region.rainVolufog;
            fogTo = region.stormVolufog;
        }
        if (fogFrom != null && fogTo != null)
        {
            VolufogSet.LerpSets(ref volufogSet, fogFrom, fogTo, share);
            if (VolufogManager.instance != null)
            {
                VolufogManager.instance.ApplySet(volufogSet);
            }
        }
        weather.ChangeWeather(blendedSet);
    }
}

public class WanderingStorm : MonoBehaviour
{
    public bool active = true;
    public float totemMult = 1f;
    private ParticleSystem bottomParticles;
    private float particleDistance = 20000f;
    private float radius = 2000f;
    // The share of the wind the storm drifts with.
    private float driftShare = 0.5f;

    // The lower cloud layer is the child "Lower Clouds", made before this component.
    private void Awake()
    {
        Transform clouds = transform.Find("Lower Clouds");
        bottomParticles = clouds != null ? clouds.GetComponent<ParticleSystem>() : null;
    }

    public float GetRadius()
    {
        return radius;
    }

    // A storm wakes wherever the current region has weather.
    private void UpdateActiveInRegion()
    {
        active = Weather.instance != null && Weather.instance.currentRegion != null;
    }

    // Other plugins rewrite this method's IL (the one UpdateActiveInRegion call, the one 44000
    // reset range and the one `offset * 1.75f` landing), so its shape is kept plain.
    private void Update()
    {
        UpdateActiveInRegion();
        transform.position += Wind.currentWind * driftShare * Time.deltaTime;
        Transform player = WeatherStorms.instance != null ? WeatherStorms.instance.Player : null;
        if (player == null)
        {
            return;
        }
        Vector3 away = transform.position - player.position;
        away.y = 0f;
        if (WeatherStorms.totemAttraction != 0f && away.sqrMagnitude > 1f)
        {
            transform.position += away.normalized * WeatherStorms.totemAttraction * totemMult * Time.deltaTime;
        }
        // A storm left far behind jumps ahead of the player: to 0.75 x the distance beyond.
        Vector3 offset = player.position - transform.position;
        if (offset.magnitude > 44000f)
        {
            transform.position += offset * 1.75f;
        }
        if (bottomParticles != null)
        {
            Renderer clouds = bottomParticles.GetComponent<ParticleSystemRenderer>();
            if (clouds != null)
            {
                clouds.enabled = active && Vector3.Distance(player.position, transform.position) < particleDistance;
            }
        }
    }
}

// On the child "Lightning" of a storm, with a Light, a ParticleSystem (the bolt) and two
// AudioSources.
public class WanderingStormLightning : MonoBehaviour
{
    public AudioClip[] closeThunders;
    public AudioClip[] farThunders;
    private float cooldown = 5f;
    private Light lightningLight;
    private ParticleSystem lightningParticles;
    private float intensity = 8f;
    private float lightTimer;
    private AudioSource audio1;
    private AudioSource audio2;

    private void Awake()
    {
        lightningLight = GetComponent<Light>();
        lightningParticles = GetComponent<ParticleSystem>();
        AudioSource[] sources = GetComponents<AudioSource>();
        audio1 = sources.Length > 0 ? sources[0] : null;
        audio2 = sources.Length > 1 ? sources[1] : null;
    }

    private void Update()
    {
        WanderingStorm storm = GetComponentInParent<WanderingStorm>();
        if (storm != null && storm.active)
        {
            cooldown -= Time.deltaTime;
            if (cooldown <= 0f)
            {
                LightningStrike();
            }
        }
        lightTimer += Time.deltaTime;
        if (lightningLight != null && lightningLight.enabled)
        {
            lightningLight.intensity = Mathf.Lerp(intensity, 0f, lightTimer / 0.3f);
            if (lightTimer >= 0.3f)
            {
                lightningLight.enabled = false;
                if (lightningParticles != null)
                {
                    lightningParticles.Stop();
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LightningStrike()
    {
        cooldown = Random.Range(10f, 30f);
        Vector2 spot = Random.insideUnitCircle * 1500f;
        transform.localPosition = new Vector3(spot.x, 600f, spot.y);
        if (lightningLight != null)
        {
            lightningLight.enabled = true;
            lightningLight.intensity = intensity;
        }
        lightTimer = 0f;
        if (lightningParticles != null)
        {
            lightningParticles.Play();
        }
        if (Refs.observerMirror == null || audio1 == null)
        {
            return;
        }
        // Thunder arrives at the speed of sound.
        float distance = Vector3.Distance(transform.position, Refs.observerMirror.position);
        AudioClip[] clips = distance < 1600f ? closeThunders : farThunders;
        if (clips != null && clips.Length > 0)
        {
            // A second source keeps the previous thunder rolling.
            AudioSource source = audio1.isPlaying && audio2 != null ? audio2 : audio1;
            source.clip = clips[Random.Range(0, clips.Length)];
            source.PlayDelayed(distance / 340f);
        }
    }
}
