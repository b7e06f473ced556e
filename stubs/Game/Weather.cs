// Stand-in for the game: weather (Weather applies the current WeatherSet each frame, blended for
// the time of day), weather sets and palettes, regions, and the volumetric fog sets.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Weather : MonoBehaviour
{
    public static Weather instance;
    public Region currentRegion;
    public ParticleSystem lowerClouds;
    public ParticleSystem upperClouds;
    private WeatherSet currentSet;
    private OceanColorPalette finalPalette;
    private OceanColorPalette nightPalette;
    // The scene's skybox, rewritten each frame from the palettes' sky materials.
    private Material sky;

    private void Awake()
    {
        instance = this;
        sky = RenderSettings.skybox;
        nightPalette = new OceanColorPalette
        {
            ambientColor = new Color(0.08f, 0.09f, 0.14f),
            fog = new Color(0.05f, 0.06f, 0.1f),
            oceanSpecular = 0.2f,
            scatteringColor = new Color(0.02f, 0.04f, 0.08f),
            sunColor = new Color(0.2f, 0.25f, 0.4f),
            surfaceColor = new Color(0.03f, 0.05f, 0.09f),
            temperature = -10f,
            tint = 0f,
            waterColor = new Color(0.01f, 0.03f, 0.06f)
        };
    }

    public void ChangeWeather(WeatherSet set)
    {
        currentSet = set;
    }

    // The final palette is blended here; ApplyWeather then puts it into the world.
    private void Update()
    {
        Camera view = Camera.main;
        if (view != null)
        {
            Vector3 eye = view.transform.position;
            transform.position = new Vector3(eye.x, 0f, eye.z);
        }
        if (currentSet == null)
        {
            return;
        }
        float dawn = Sun.sun != null ? Sun.sun.GetDawnLerp() : 0f;
        float night = Sun.sun != null ? Sun.sun.GetNightLerp() : 0f;
        finalPalette = OceanColorPalette.Lerp(OceanColorPalette.Lerp(currentSet.dayPalette, currentSet.dawnPalette, dawn), nightPalette, night);
        Material daySky = currentSet.dayPalette.skyMaterial;
        Material dawnSky = currentSet.dawnPalette.skyMaterial;
        if (sky != null && daySky != null && dawnSky != null)
        {
            sky.SetColor("_SkyTint", Color.Lerp(daySky.GetColor("_SkyTint"), dawnSky.GetColor("_SkyTint"), dawn));
            sky.SetFloat("_Exposure", Mathf.Lerp(daySky.GetFloat("_Exposure"), dawnSky.GetFloat("_Exposure"), dawn) * (1f - 0.8f * night));
            sky.SetFloat("_SunSize", Mathf.Lerp(daySky.GetFloat("_SunSize"), dawnSky.GetFloat("_SunSize"), dawn));
        }
        finalPalette.skyMaterial = sky;
        ApplyWeather();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyWeather()
    {
        RenderSettings.fogColor = finalPalette.fog;
        RenderSettings.fogDensity = currentSet.fogDensity;
        RenderSettings.ambientLight = finalPalette.ambientColor;
        if (finalPalette.skyMaterial != null)
        {
            RenderSettings.skybox = finalPalette.skyMaterial;
        }
        if (RenderSettings.sun != null)
        {
            RenderSettings.sun.color = finalPalette.sunColor;
        }
        GameState.rainIntensity = currentSet.rain;
        if (currentSet.particles != null)
        {
            SetRate(lowerClouds, currentSet.particles.cloudDensity);
            SetRate(upperClouds, currentSet.particles.cloudDensity * 0.5f);
            if (lowerClouds != null)
            {
                ParticleSystem.MainModule main = lowerClouds.main;
                main.startColor = currentSet.particles.cloudColor;
            }
        }
        if (OceanColorBlender.instance != null)
        {
            OceanColorBlender.instance.ApplyPalette(finalPalette);
        }
    }

    internal static void SetRate(ParticleSystem particles, float rate)
    {
        if (particles != null)
        {
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = rate;
        }
    }
}

public class WeatherSet
{
    public OceanColorPalette dayPalette;
    public OceanColorPalette dawnPalette;
    public WeatherParticles particles = new WeatherParticles();
    public float fogDensity;
    public float rain;

    public static void BlendSets(ref WeatherSet target, WeatherSet a, WeatherSet b, float lerp)
    {
        // Read before writing: the target may be one of the sources.
        Color cloudColor = Color.Lerp(a.particles.cloudColor, b.particles.cloudColor, lerp);
        float cloudDensity = Mathf.Lerp(a.particles.cloudDensity, b.particles.cloudDensity, lerp);
        if (target == null)
        {
            target = new WeatherSet();
        }
        target.dayPalette = OceanColorPalette.Lerp(a.dayPalette, b.dayPalette, lerp);
        target.dawnPalette = OceanColorPalette.Lerp(a.dawnPalette, b.dawnPalette, lerp);
        target.fogDensity = Mathf.Lerp(a.fogDensity, b.fogDensity, lerp);
        target.rain = Mathf.Lerp(a.rain, b.rain, lerp);
        // The target keeps its own particles, never a source's shared ones.
        if (target.particles == null || (target != a && target.particles == a.particles) || (target != b && target.particles == b.particles))
        {
            target.particles = new WeatherParticles();
        }
        target.particles.cloudColor = cloudColor;
        target.particles.cloudDensity = cloudDensity;
    }

    // The flag is the game's; the stand-in ignores it.
    public static void CopyFrom(ref WeatherSet target, WeatherSet source, bool unused)
    {
        BlendSets(ref target, source, source, 0f);
    }
}

public class WeatherParticles
{
    public Color cloudColor = Color.white;
    public float cloudDensity;
}

public struct OceanColorPalette
{
    public Color ambientColor;
    public Color fog;
    public float oceanSpecular;
    public Color scatteringColor;
    public Material skyMaterial;
    public Color sunColor;
    public Color surfaceColor;
    public float temperature;
    public float tint;
    public Color waterColor;

    // Materials cannot be blended: the nearer one is taken.
    public static OceanColorPalette Lerp(OceanColorPalette a, OceanColorPalette b, float t)
    {
        return new OceanColorPalette
        {
            ambientColor = Color.Lerp(a.ambientColor, b.ambientColor, t),
            fog = Color.Lerp(a.fog, b.fog, t),
            oceanSpecular = Mathf.Lerp(a.oceanSpecular, b.oceanSpecular, t),
            scatteringColor = Color.Lerp(a.scatteringColor, b.scatteringColor, t),
            skyMaterial = t < 0.5f ? a.skyMaterial : b.skyMaterial,
            sunColor = Color.Lerp(a.sunColor, b.sunColor, t),
            surfaceColor = Color.Lerp(a.surfaceColor, b.surfaceColor, t),
            temperature = Mathf.Lerp(a.temperature, b.temperature, t),
            tint = Mathf.Lerp(a.tint, b.tint, t),
            waterColor = Color.Lerp(a.waterColor, b.waterColor, t)
        };
    }
}

public enum PortRegion
{
    alankh
}

// Its area is the BoxCollider on its GameObject.
public class Region : MonoBehaviour
{
    public PortRegion portRegion;
    public float stormRange = 5000f;
    public WeatherSet clearWeather;
    public WeatherSet cloudyWeather;
    public WeatherSet rainWeather;
    public WeatherSet stormWeather;
    public VolufogSet clearVolufog;
    public VolufogSet cloudyVolufog;
    public VolufogSet rainVolufog;
    public VolufogSet stormVolufog;
}

// The region whose area holds the player's boat becomes the weather's region.
public class RegionBlender : MonoBehaviour
{
    public static RegionBlender instance;
    private Region targetRegion;

    private void Awake()
    {
        instance = this;
        Locate();
    }

    private void Update()
    {
        Locate();
    }

    private void Locate()
    {
        Transform boat = GameState.currentBoat;
        if (boat == null)
        {
            return;
        }
        foreach (Region region in FindObjectsOfType<Region>())
        {
            Collider area = region.GetComponent<Collider>();
            if (area != null && area.bounds.Contains(boat.position))
            {
                targetRegion = region;
                break;
            }
        }
        if (targetRegion != null && Weather.instance != null)
        {
            Weather.instance.currentRegion = targetRegion;
        }
    }
}

public class VolufogSet
{
    public float density;
    public Color color = Color.white;

    public static void LerpSets(ref VolufogSet target, VolufogSet a, VolufogSet b, float t)
    {
        if (target == null)
        {
            target = new VolufogSet();
        }
        target.density = Mathf.Lerp(a.density, b.density, t);
        target.color = Color.Lerp(a.color, b.color, t);
    }
}

public class VolufogManager : MonoBehaviour
{
    public static VolufogManager instance;
    public VolufogSet current = new VolufogSet();

    private void Awake()
    {
        instance = this;
    }

    public void ApplySet(VolufogSet set)
    {
        VolufogSet.LerpSets(ref current, set, set, 0f);
    }
}
