// Stand-in for the game: weather effects (floating mist, horizon fog, rain, lit particles, the
// ocean colour blender).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.PostProcessing;

public class FogEffectController : MonoBehaviour
{
    public static FogEffectController instance;
    public float currentFogFromRegion;
    public ParticleSystem fogParticles;
    public Color noFogColor = new Color(0.8f, 0.85f, 0.9f, 0f);

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        VolufogManager fog = VolufogManager.instance;
        currentFogFromRegion = fog != null && fog.current != null ? Mathf.Clamp01(fog.current.density) : 0f;
        if (fogParticles != null)
        {
            ParticleSystem.MainModule main = fogParticles.main;
            main.startColor = Color.Lerp(noFogColor, RenderSettings.fogColor, currentFogFromRegion);
            Weather.SetRate(fogParticles, 40f * currentFogFromRegion);
        }
    }
}

// The fog wall at the horizon: drawn nearer (smaller z scale) the denser the fog.
public class HorizonFog : MonoBehaviour
{
    public float minScale = 2f;
    private float maxScale = 10f;

    private void LateUpdate()
    {
        Vector3 scale = transform.localScale;
        scale.z = Mathf.Lerp(maxScale, minScale, Mathf.InverseLerp(0.002f, 0.015f, RenderSettings.fogDensity));
        transform.localScale = scale;
    }
}

// The rain around the camera: its rain, outer rain and splash systems emit by the rain intensity.
public class Rain : MonoBehaviour
{
    public ParticleSystem rain;
    public ParticleSystem outerRain;
    public ParticleSystem splash;

    private void Update()
    {
        float intensity = GameState.rainIntensity;
        Weather.SetRate(rain, intensity * 2000f);
        Weather.SetRate(outerRain, intensity * 3000f);
        Weather.SetRate(splash, intensity * 1000f);
        AudioSource sound = outerRain != null ? outerRain.GetComponent<AudioSource>() : null;
        if (sound != null)
        {
            sound.volume = Mathf.Clamp01(intensity);
        }
        Camera view = Camera.main;
        if (view != null)
        {
            transform.position = view.transform.position;
        }
    }
}

// Tints a particle system's shared material by the scene's ambient light.
public class LitParticles : MonoBehaviour
{
    private void LateUpdate()
    {
        Renderer particles = GetComponent<ParticleSystemRenderer>();
        Material material = particles != null ? particles.sharedMaterial : null;
        if (material != null && material.HasProperty("_TintColor"))
        {
            Color tint = RenderSettings.ambientLight;
            tint.a = material.GetColor("_TintColor").a;
            material.SetColor("_TintColor", tint);
        }
    }
}

// Puts a palette into the ocean material and the colour grading.
public class OceanColorBlender : MonoBehaviour
{
    public static OceanColorBlender instance;
    public PostProcessingProfile pp;
    private Material crestMaterial;

    // The ocean's renderer, made before this component, holds the Crest material.
    private void Awake()
    {
        instance = this;
        if (pp == null)
        {
            pp = new PostProcessingProfile();
        }
        Renderer ocean = GetComponent<Renderer>();
        crestMaterial = ocean != null && ocean.sharedMaterial != null ? ocean.sharedMaterial : new Material(Shader.Find("Crest/Ocean"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPalette(OceanColorPalette palette)
    {
        if (crestMaterial != null)
        {
            crestMaterial.SetColor("_SkyBase", palette.waterColor);
            crestMaterial.SetColor("_SkyTowardsSun", Color.Lerp(palette.waterColor, palette.sunColor, 0.3f));
            crestMaterial.SetColor("_SkyAwayFromSun", palette.waterColor * 0.8f);
            crestMaterial.SetColor("_SubSurfaceShallowCol", palette.scatteringColor);
            crestMaterial.SetColor("_FoamWhiteColor", Color.Lerp(Color.white, palette.surfaceColor, 0.2f));
            crestMaterial.SetColor("_FoamBubbleColor", palette.surfaceColor);
            crestMaterial.SetFloat("_Specular", palette.oceanSpecular);
        }
        if (pp != null)
        {
            ColorGradingModel.Settings settings = pp.colorGrading.settings;
            settings.basic.temperature = palette.temperature;
            settings.basic.tint = palette.tint;
            pp.colorGrading.settings = settings;
        }
    }
}
