// Stand-in for the game: the boat's instruments (compass, chronometer, clock) and the
// distance-to-land tracker with its islands.
using System.Runtime.CompilerServices;
using UnityEngine;

// The needle turns toward north and keeps only the Euler axes its lock allows.
public class Compass : MonoBehaviour
{
    private Vector3 northAngles = Vector3.zero;
    private Vector3 lockAxis = new Vector3(0f, 1f, 0f);
    private float magnetism = 4f;

    private void FixedUpdate()
    {
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(northAngles), Time.deltaTime * magnetism);
        Vector3 angles = transform.localEulerAngles;
        transform.localEulerAngles = new Vector3(angles.x * lockAxis.x, angles.y * lockAxis.y, angles.z * lockAxis.z);
    }
}

// The chronometer's dial: one turn every 12 hours.
public class ChronometerTime : MonoBehaviour
{
    private void Update()
    {
        if (Sun.sun != null)
        {
            transform.localRotation = Quaternion.Euler(0f, 0f, -Sun.sun.globalTime * 30f);
        }
    }
}

// The hands are its children "Hour Hand" and "Minute Hand", made before this component.
public class ShipItemClock : MonoBehaviour
{
    private Transform hourHand;
    private Transform minuteHand;

    private void Awake()
    {
        hourHand = transform.Find("Hour Hand");
        minuteHand = transform.Find("Minute Hand");
    }

    private void LateUpdate()
    {
        ExtraLateUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ExtraLateUpdate()
    {
        if (Sun.sun == null || hourHand == null || minuteHand == null)
        {
            return;
        }
        float time = Sun.sun.globalTime;
        hourHand.localEulerAngles = new Vector3(time * 30f + 90f, -90f, 90f);
        minuteHand.localEulerAngles = new Vector3(time * 360f + 90f, -90f, 90f);
    }
}

// Measures the distance to land in cycles: a 2 s cooldown, one frame to start a cycle, the next
// frame to measure.
public class IslandDistanceTracker : MonoBehaviour
{
    private float cooldownTimer;
    private bool updating;

    private void Update()
    {
        if (cooldownTimer > 0f)
        {
            cooldownTimer -= Time.deltaTime;
            updating = false;
        }
        else if (!updating)
        {
            updating = true;
        }
        else
        {
            GameState.distanceToLand = Measure();
            updating = false;
            cooldownTimer = 2f;
        }
    }

    // Horizontal distance from the player's boat to the nearest island's shore.
    private static float Measure()
    {
        Transform boat = GameState.currentBoat;
        float best = 1000000f;
        if (boat == null)
        {
            return best;
        }
        foreach (Island island in FindObjectsOfType<Island>())
        {
            Vector3 away = island.transform.position - boat.position;
            away.y = 0f;
            best = Mathf.Min(best, Mathf.Max(0f, away.magnitude - island.radius));
        }
        return best;
    }
}

// Stand-in only: marks land for the distance tracker.
public class Island : MonoBehaviour
{
    public float radius = 2000f;
}
