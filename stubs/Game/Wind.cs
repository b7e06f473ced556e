// Stand-in for the game: the wind (a base wind rolled every 20-45 s, a storm ramp on top, gusts
// every 2-6 s that the current wind eases toward).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Wind : MonoBehaviour
{
    public static Wind instance;
    public static Vector3 currentWind;
    public static Vector3 currentBaseWind;
    private Vector3 currentWindTarget;
    private Vector3 currentGustTarget;
    private float windTimer;
    private float gustTimer;
    // The storm wind ramps from 0 at this distance from the storm's centre...
    private float stormWindStart = 9000f;
    // ...to its full 26 here.
    private float stormWindEnd = 2000f;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        SetNewWindTarget();
        SetNewGustTarget();
        // A loaded game starts with the wind already blowing.
        currentWind = currentGustTarget;
    }

    private void Update()
    {
        windTimer -= Time.deltaTime;
        if (windTimer <= 0f)
        {
            SetNewWindTarget();
        }
        gustTimer -= Time.deltaTime;
        if (gustTimer <= 0f)
        {
            SetNewGustTarget();
        }
        currentWind = Vector3.MoveTowards(currentWind, currentGustTarget, 2f * Time.deltaTime);
    }

    // Other plugins rewrite this method's IL (the one InverseLerp on the storm distance and the
    // one 40 cap), so its shape is kept plain. NoInlining: Harmony patches it and .NET may inline.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetNewWindTarget()
    {
        Vector3 direction = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
        currentBaseWind = direction * Random.Range(8f, 16f);
        Vector3 target = currentBaseWind;
        WanderingStorm storm = WeatherStorms.instance != null ? WeatherStorms.instance.GetCurrentStorm() : null;
        if (storm != null && storm.active)
        {
            float stormLerp = Mathf.InverseLerp(stormWindStart, stormWindEnd, WeatherStorms.currentStormDistance);
            target += currentBaseWind.normalized * 26f * stormLerp;
            target = Vector3.ClampMagnitude(target, 40f);
        }
        currentWindTarget = target;
        windTimer = Random.Range(20f, 45f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetNewGustTarget()
    {
        currentGustTarget = currentWindTarget * Random.Range(0.8f, 1.2f);
        gustTimer = Random.Range(2f, 6f);
    }
}
