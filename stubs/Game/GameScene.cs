// Stand-in for the game: its shaders and the scene the host and the tests play in (sky, wind,
// weather with one region, three storms, rain, the player's boat and camera, land, saving).
using System.Collections.Generic;
using cakeslice;
using TFBGames;
using UnityEngine;

public static class GameShaders
{
    public static void Register()
    {
        Shader.Register("LitClouds", "_EmisColor", "_Color", "_MainTex");
        Shader.Register("LitCloudsNoFog", "_EmisColor", "_Color", "_MainTex");
        Shader.Register("Legacy Shaders/Particles/Alpha Blended", "_TintColor", "_MainTex");
        Shader.Register("Sprites/Default", "_Color", "_MainTex");
        Shader.Register("Particles/Priority Additive", "_TintColor", "_MainTex");
        Shader.Register("Skybox/Procedural", "_SunSize", "_SkyTint", "_Exposure");
        Shader.Register("Standard", "_Color", "_EmissionColor", "_MainTex");
        Shader.Register("Crest/Ocean", "_SkyBase", "_SkyTowardsSun", "_SkyAwayFromSun", "_SubSurfaceShallowCol",
            "_FoamWhiteColor", "_FoamBubbleColor", "_Specular");
    }
}

public class GameSceneOptions
{
    public Vector3 playerPosition = Vector3.zero;
    public float hour = 12f;
    public int day = 1;
    // The latitude at the world's origin (Globe.originLatitude).
    public float latitude = 30f;
}

public class GameScene
{
    public Transform Player;
    public Camera Camera;
    public Sun Sun;
    public Moon Moon;
    public Wind Wind;
    public Weather Weather;
    public Region Region;
    public WeatherStorms WeatherStorms;
    public WanderingStorm[] Storms;
    public Rain Rain;
    public FogEffectController FogEffect;
    public OceanColorBlender Ocean;
    public Compass Compass;
    public SaveLoadManager SaveLoad;

    // Call after EngineLoop.Reset(). Components that find their parts in Awake are added after them.
    public static GameScene Build(GameSceneOptions options = null)
    {
        options = options ?? new GameSceneOptions();
        GameShaders.Register();
        // Static state outlives the objects a reset destroys.
        GameState.playing = false;
        GameState.day = options.day;
        GameState.distanceToLand = 1000000f;
        GameState.modData = new Dictionary<string, string>();
        GameState.rainIntensity = 0f;
        Wind.currentWind = Vector3.zero;
        Wind.currentBaseWind = Vector3.zero;
        WeatherStorms.currentStormDistance = 100000000f;
        WeatherStorms.totemAttraction = 0f;
        SwimEffects.isUnderwater = false;
        Globe.originLatitude = options.latitude;
        GameScene scene = new GameScene();

        GameObject sunObject = new GameObject("Sun");
        Light sunLight = sunObject.AddComponent<Light>();
        sunLight.type = LightType.Directional;
        sunLight.shadowStrength = 0.9f;
        RenderSettings.sun = sunLight;
        scene.Sun = sunObject.AddComponent<Sun>();
        scene.Sun.globalTime = options.hour;
        RenderSettings.skybox = Sky("Skybox", new Color(0.5f, 0.55f, 0.6f), 1.3f);
        Material daySky = Sky("Day Sky", new Color(0.5f, 0.55f, 0.6f), 1.3f);
        Material dawnSky = Sky("Dawn Sky", new Color(0.75f, 0.45f, 0.35f), 1f);

        GameObject moonObject = new GameObject("Moon");
        Mesh(moonObject, Mat("Standard", "Moon", new Color(0.9f, 0.9f, 0.85f)));
        Light moonlight = Child("Moonlight", moonObject.transform, Vector3.zero).AddComponent<Light>();
        moonlight.type = LightType.Directional;
        moonlight.shadowStrength = 0.6f;
        scene.Moon = moonObject.AddComponent<Moon>();
        scene.Moon.moonlightWorld = moonlight;
        GameObject starsObject = new GameObject("Stars");
        Mesh(starsObject, Mat("Sprites/Default", "Stars", Color.white));
        starsObject.AddComponent<Stars>();
        GameObject rainbowObject = new GameObject("Rainbow");
        foreach (string part in new[] { "Main Rainbow", "Double Rainbow", "Rainbow Glow" })
        {
            Mesh(Child(part, rainbowObject.transform, Vector3.zero), Mat("Sprites/Default", part, new Color(1f, 1f, 1f, 0f)));
        }
        rainbowObject.AddComponent<Rainbow>();

        Transform world = new GameObject("Shifting World").transform;
        Refs.shiftingWorld = world;

        GameObject boat = new GameObject("Player Boat");
        boat.transform.position = options.playerPosition;
        boat.AddComponent<BoatRefs>();
        scene.Player = boat.transform;
        GameState.currentBoat = boat.transform;
        GameObject eye = Child("Main Camera", boat.transform, new Vector3(0f, 4f, -2f));
        eye.tag = "MainCamera";
        scene.Camera = eye.AddComponent<Camera>();
        scene.Camera.farClipPlane = 30000f;
        eye.AddComponent<AudioListener>();
        eye.AddComponent<SwimEffects>();
        eye.AddComponent<OutlineEffect>();
        Refs.observerMirror = eye.transform;
        GameObject hull = Child("Hull", boat.transform, Vector3.zero);
        Mesh(hull, Mat("Standard", "Hull", new Color(0.45f, 0.3f, 0.2f)));
        hull.AddComponent<Outline>();
        // The cabin, which rain and snow stay out of.
        Child("Cabin", boat.transform, new Vector3(0f, 2f, 0f)).AddComponent<BoxCollider>().size = new Vector3(3f, 2.5f, 5f);
        scene.Compass = Child("Compass", boat.transform, new Vector3(0f, 1f, 1f)).AddComponent<Compass>();
        Child("Chronometer", boat.transform, new Vector3(0.5f, 1f, 1f)).AddComponent<ChronometerTime>();
        GameObject clock = Child("Clock", boat.transform, new Vector3(-0.5f, 1f, 1f));
        Child("Hour Hand", clock.transform, Vector3.zero);
        Child("Minute Hand", clock.transform, Vector3.zero);
        clock.AddComponent<ShipItemClock>();

        scene.Wind = new GameObject("Wind").AddComponent<Wind>();

        GameObject regionObject = new GameObject("Region");
        regionObject.AddComponent<BoxCollider>().size = new Vector3(400000f, 20000f, 400000f);
        Region region = scene.Region = regionObject.AddComponent<Region>();
        region.portRegion = PortRegion.alankh;
        region.clearWeather = Set(0.002f, 0f, 20f, 0f, daySky, dawnSky);
        region.cloudyWeather = Set(0.004f, 0f, 60f, 0.35f, daySky, dawnSky);
        region.rainWeather = Set(0.008f, 0.5f, 120f, 0.7f, daySky, dawnSky);
        region.stormWeather = Set(0.015f, 1f, 200f, 1f, daySky, dawnSky);
        region.clearVolufog = new VolufogSet { density = 0f, color = new Color(0.8f, 0.85f, 0.9f) };
        region.cloudyVolufog = new VolufogSet { density = 0.2f, color = new Color(0.7f, 0.72f, 0.75f) };
        region.rainVolufog = new VolufogSet { density = 0.5f, color = new Color(0.55f, 0.57f, 0.6f) };
        region.stormVolufog = new VolufogSet { density = 0.85f, color = new Color(0.4f, 0.42f, 0.45f) };
        GameObject weatherObject = new GameObject("Weather");
        Material skyCloud = Mat("LitClouds", "Sky Clouds", Color.white);
        ParticleSystem lower = Particles("Lower Clouds", weatherObject.transform, new Vector3(0f, 900f, 0f), skyCloud, 400, 40f, 60f, 15000f);
        ParticleSystem upper = Particles("Upper Clouds", weatherObject.transform, new Vector3(0f, 2500f, 0f), skyCloud, 300, 40f, 60f, 20000f);
        scene.Weather = weatherObject.AddComponent<Weather>();
        scene.Weather.currentRegion = region;
        scene.Weather.lowerClouds = lower;
        scene.Weather.upperClouds = upper;
        scene.Weather.ChangeWeather(region.clearWeather);
        new GameObject("Region Blender").AddComponent<RegionBlender>();
        new GameObject("Volufog Manager").AddComponent<VolufogManager>();

        GameObject fog = Child("Fog Effects", eye.transform, Vector3.zero);
        Material mist = Mat("Legacy Shaders/Particles/Alpha Blended", "Floating Mist", Color.white, "_TintColor");
        mist.mainTexture = new Texture2D(64, 64) { name = "floating mist" };
        scene.FogEffect = fog.AddComponent<FogEffectController>();
        scene.FogEffect.fogParticles = Particles("Floating Mist", fog.transform, Vector3.zero, mist, 200, 6f, 10f, 300f);
        GameObject horizon = Child("Horizon Fog", eye.transform, Vector3.zero);
        horizon.transform.localScale = new Vector3(1f, 1f, 10f);
        horizon.AddComponent<HorizonFog>();
        GameObject ocean = new GameObject("Ocean");
        Mesh(ocean, new Material(Shader.Find("Crest/Ocean")) { name = "Ocean" });
        scene.Ocean = ocean.AddComponent<OceanColorBlender>();

        GameObject stormsObject = new GameObject("Weather Storms");
        Vector3[] spots = { new Vector3(22000f, 0f, 12000f), new Vector3(-21000f, 0f, 16000f), new Vector3(4000f, 0f, -27000f) };
        AudioClip[] close = { Thunder("Close Thunder", 0.9f) };
        AudioClip[] far = { Thunder("Far Thunder", 0.4f) };
        Material stormCloud = Mat("LitClouds", "Storm Cloud", new Color(0.45f, 0.47f, 0.5f));
        stormCloud.SetColor("_EmisColor", new Color(0.2f, 0.2f, 0.22f));
        Material boltMaterial = Mat("Particles/Priority Additive", "Lightning", Color.white, "_TintColor");
        scene.Storms = new WanderingStorm[spots.Length];
        for (int i = 0; i < spots.Length; i++)
        {
            GameObject storm = Child("Storm " + (i + 1), stormsObject.transform, spots[i]);
            ParticleSystem clouds = Particles("Lower Clouds", storm.transform, new Vector3(0f, 950f, 0f), stormCloud, 300, 20f, 30f, 2500f);
            ParticleSystem.MainModule cloudMain = clouds.main;
            cloudMain.startSize = new ParticleSystem.MinMaxCurve(1500f, 3000f);
            Weather.SetRate(clouds, 10f);
            GameObject bolt = Child("Lightning", storm.transform, new Vector3(0f, 600f, 0f));
            Light flash = bolt.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.range = 3000f;
            flash.enabled = false;
            ParticleSystem boltParticles = AddParticles(bolt, boltMaterial, 1, 0.3f, 0.3f, 0f);
            Weather.SetRate(boltParticles, 5f);
            ParticleSystem.MainModule boltMain = boltParticles.main;
            boltMain.playOnAwake = false;
            for (int s = 0; s < 2; s++)
            {
                AudioSource thunder = bolt.AddComponent<AudioSource>();
                thunder.playOnAwake = false;
                thunder.spatialBlend = 1f;
                thunder.maxDistance = 20000f;
            }
            WanderingStormLightning lightning = bolt.AddComponent<WanderingStormLightning>();
            lightning.closeThunders = close;
            lightning.farThunders = far;
            scene.Storms[i] = storm.AddComponent<WanderingStorm>();
        }
        scene.WeatherStorms = stormsObject.AddComponent<WeatherStorms>();

        GameObject rainObject = new GameObject("Rain");
        Material drops = Mat("Legacy Shaders/Particles/Alpha Blended", "Rain", new Color(0.8f, 0.9f, 1f, 0.5f), "_TintColor");
        ParticleSystem rain = Falling(Particles("Rain", rainObject.transform, new Vector3(0f, 40f, 0f), drops, 4000, 1.5f, 2f, 40f));
        ParticleSystem outer = Falling(Particles("Outer Rain", rainObject.transform, new Vector3(0f, 50f, 0f), drops, 6000, 2f, 2.5f, 120f));
        outer.gameObject.AddComponent<LitParticles>();
        AudioSource rainSound = outer.gameObject.AddComponent<AudioSource>();
        rainSound.loop = true;
        rainSound.volume = 0f;
        ParticleSystem splash = Particles("Splash", rainObject.transform, new Vector3(0f, -4f, 0f), drops, 1000, 0.3f, 0.5f, 40f);
        scene.Rain = rainObject.AddComponent<Rain>();
        scene.Rain.rain = rain;
        scene.Rain.outerRain = outer;
        scene.Rain.splash = splash;

        Child("Island North", world, new Vector3(0f, 0f, 60000f)).AddComponent<Island>().radius = 3000f;
        Child("Island West", world, new Vector3(-90000f, 0f, -40000f)).AddComponent<Island>().radius = 4000f;
        new GameObject("Island Distance Tracker").AddComponent<IslandDistanceTracker>();
        scene.SaveLoad = new GameObject("Save Load Manager").AddComponent<SaveLoadManager>();
        GameState.playing = true;
        return scene;
    }

    private static GameObject Child(string name, Transform parent, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    private static Material Mat(string shader, string name, Color color, string colorProperty = "_Color")
    {
        Material material = new Material(Shader.Find(shader)) { name = name };
        material.SetColor(colorProperty, color);
        return material;
    }

    private static Material Sky(string name, Color tint, float exposure)
    {
        Material sky = new Material(Shader.Find("Skybox/Procedural")) { name = name };
        sky.SetFloat("_SunSize", 0.04f);
        sky.SetColor("_SkyTint", tint);
        sky.SetFloat("_Exposure", exposure);
        return sky;
    }

    private static Renderer Mesh(GameObject owner, Material material)
    {
        MeshRenderer renderer = owner.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    private static ParticleSystem Particles(string name, Transform parent, Vector3 localPosition, Material material,
        int maxParticles, float minLife, float maxLife, float radius)
    {
        return AddParticles(Child(name, parent, localPosition), material, maxParticles, minLife, maxLife, radius);
    }

    // Emits nothing until someone sets its rate.
    private static ParticleSystem AddParticles(GameObject owner, Material material, int maxParticles, float minLife, float maxLife, float radius)
    {
        ParticleSystem particles = owner.AddComponent<ParticleSystem>();
        ParticleSystemRenderer renderer = owner.GetComponent<ParticleSystemRenderer>();
        if (renderer == null)
        {
            renderer = owner.AddComponent<ParticleSystemRenderer>();
        }
        renderer.sharedMaterial = material;
        ParticleSystem.MainModule main = particles.main;
        main.maxParticles = maxParticles;
        main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.radius = radius;
        Weather.SetRate(particles, 0f);
        return particles;
    }

    private static ParticleSystem Falling(ParticleSystem particles)
    {
        ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.y = new ParticleSystem.MinMaxCurve(-25f);
        return particles;
    }

    // A second of decaying noise.
    private static AudioClip Thunder(string name, float loudness)
    {
        AudioClip clip = AudioClip.Create(name, 44100, 1, 44100, false);
        float[] samples = new float[44100];
        System.Random noise = new System.Random(name.Length);
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] = loudness * (float)(noise.NextDouble() * 2.0 - 1.0) * (1f - i / (float)samples.Length);
        }
        clip.SetData(samples, 0);
        return clip;
    }

    // The weather sets grow greyer with overcast (0 clear .. 1 storm); the dawn palette is warmer.
    private static WeatherSet Set(float fogDensity, float rain, float clouds, float overcast, Material daySky, Material dawnSky)
    {
        WeatherSet set = new WeatherSet { fogDensity = fogDensity, rain = rain };
        set.particles.cloudDensity = clouds;
        set.particles.cloudColor = Color.Lerp(Color.white, new Color(0.35f, 0.37f, 0.4f), overcast);
        set.dayPalette = new OceanColorPalette
        {
            ambientColor = Color.Lerp(new Color(0.75f, 0.8f, 0.9f), new Color(0.45f, 0.47f, 0.5f), overcast),
            fog = Color.Lerp(new Color(0.7f, 0.8f, 0.9f), new Color(0.45f, 0.47f, 0.5f), overcast),
            oceanSpecular = Mathf.Lerp(0.9f, 0.3f, overcast),
            scatteringColor = Color.Lerp(new Color(0.1f, 0.5f, 0.55f), new Color(0.15f, 0.22f, 0.25f), overcast),
            skyMaterial = daySky,
            sunColor = Color.Lerp(new Color(1f, 0.96f, 0.88f), new Color(0.6f, 0.62f, 0.65f), overcast),
            surfaceColor = Color.Lerp(new Color(0.08f, 0.35f, 0.5f), new Color(0.15f, 0.2f, 0.24f), overcast),
            temperature = Mathf.Lerp(8f, -6f, overcast),
            tint = Mathf.Lerp(0f, 4f, overcast),
            waterColor = Color.Lerp(new Color(0.04f, 0.25f, 0.4f), new Color(0.1f, 0.14f, 0.18f), overcast)
        };
        OceanColorPalette dawn = set.dayPalette;
        dawn.fog = Color.Lerp(dawn.fog, new Color(0.9f, 0.6f, 0.45f), 0.5f);
        dawn.sunColor = new Color(1f, 0.6f, 0.35f);
        dawn.ambientColor = Color.Lerp(dawn.ambientColor, new Color(0.7f, 0.5f, 0.4f), 0.5f);
        dawn.temperature += 15f;
        dawn.skyMaterial = dawnSky;
        set.dawnPalette = dawn;
        return set;
    }
}
