// Stand-in for the game: the sky (Sun and its clock, Moon, TFBGames.Stars, TFBGames.Rainbow).
using UnityEngine;

public class Sun : MonoBehaviour
{
    public static Sun sun;
    public float globalTime = 12f;
    public float hoursPerSecond = 1f / 60f;
    private Light sunLight;

    public float localTime => globalTime;

    private void Awake()
    {
        sun = this;
        sunLight = GetComponent<Light>();
    }

    private void Update()
    {
        globalTime += Time.deltaTime * hoursPerSecond;
        while (globalTime >= 24f)
        {
            globalTime -= 24f;
            GameState.day++;
        }
        // Rises in the east at 6:00, overhead at 12:00, sets at 18:00.
        transform.rotation = Quaternion.Euler((globalTime - 6f) * 15f, -90f, 0f);
        if (sunLight != null)
        {
            sunLight.intensity = 1.1f * (1f - GetNightLerp());
        }
    }

    // 1 at 6:00 and 18:00, 0 from an hour and a half either side.
    public float GetDawnLerp()
    {
        float away = Mathf.Min(Mathf.Abs(globalTime - 6f), Mathf.Abs(globalTime - 18f));
        return Mathf.Clamp01(1f - away / 1.5f);
    }

    // 1 from 20:00 to 4:00, 0 from 6:00 to 18:00.
    public float GetNightLerp()
    {
        if (globalTime <= 4f || globalTime >= 20f)
        {
            return 1f;
        }
        if (globalTime < 6f)
        {
            return Mathf.InverseLerp(6f, 4f, globalTime);
        }
        return globalTime > 18f ? Mathf.InverseLerp(18f, 20f, globalTime) : 0f;
    }
}

public class Moon : MonoBehaviour
{
    public static Moon instance;
    public Light moonlightWorld;
    private Renderer renderer;

    private void Awake()
    {
        instance = this;
        renderer = GetComponent<Renderer>();
    }

    private void Update()
    {
        float night = Sun.sun != null ? Sun.sun.GetNightLerp() : 0f;
        if (renderer != null)
        {
            renderer.material.SetColor("_EmissionColor", Color.white * night);
        }
        if (moonlightWorld != null)
        {
            moonlightWorld.intensity = 0.3f * night;
            if (Sun.sun != null)
            {
                moonlightWorld.transform.rotation = Quaternion.LookRotation(-Sun.sun.transform.forward);
            }
        }
    }
}

namespace TFBGames
{
    public class Stars : MonoBehaviour
    {
        private Renderer renderer;

        private void Awake()
        {
            renderer = GetComponent<Renderer>();
        }

        private void Update()
        {
            if (renderer == null)
            {
                return;
            }
            Color color = renderer.material.color;
            color.a = Sun.sun != null ? Sun.sun.GetNightLerp() : 0f;
            renderer.material.color = color;
        }
    }

    // Shows in light rain (intensity between 0 and 0.5) by day, strongest at 0.25.
    public class Rainbow : MonoBehaviour
    {
        private Renderer mainRainbow;
        private Renderer doubleRainbow;
        private Renderer rainbowGlow;

        private void Awake()
        {
            mainRainbow = Part("Main Rainbow");
            doubleRainbow = Part("Double Rainbow");
            rainbowGlow = Part("Rainbow Glow");
        }

        private Renderer Part(string name)
        {
            Transform child = transform.Find(name);
            return child != null ? child.GetComponent<Renderer>() : null;
        }

        private void Update()
        {
            float rain = GameState.rainIntensity;
            float day = Sun.sun != null ? 1f - Sun.sun.GetNightLerp() : 1f;
            float show = rain > 0f && rain < 0.5f ? Mathf.Sin(rain / 0.5f * Mathf.PI) * day : 0f;
            SetAlpha(mainRainbow, show);
            SetAlpha(doubleRainbow, show * 0.5f);
            SetAlpha(rainbowGlow, show * 0.3f);
        }

        private static void SetAlpha(Renderer renderer, float alpha)
        {
            if (renderer == null)
            {
                return;
            }
            Color color = renderer.material.color;
            color.a = alpha;
            renderer.material.color = color;
        }
    }
}
