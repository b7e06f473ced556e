// Stand-in for the game: its global state and shared references (GameState, Refs, SwimEffects,
// BoatRefs, Globe).
using System.Collections.Generic;
using UnityEngine;

public static class GameState
{
    public static bool playing;
    public static int day;
    // 1e6 means not measured yet.
    public static float distanceToLand = 1000000f;
    public static Transform currentBoat;
    public static Dictionary<string, string> modData = new Dictionary<string, string>();
    public static float rainIntensity;
}

public static class Refs
{
    public static Transform observerMirror;
    public static Transform shiftingWorld;
}

// On the camera: underwater while the camera is below sea level (y = 0).
public class SwimEffects : MonoBehaviour
{
    public static bool isUnderwater;

    private void Update()
    {
        isUnderwater = transform.position.y < 0f;
    }
}

public class BoatRefs : MonoBehaviour
{
}

// The world is flat: latitude grows northward (+z) by one degree every 9000 units.
public static class Globe
{
    public const float UnitsPerDegree = 9000f;
    public static float originLatitude = 30f;

    public static float LatitudeOf(Vector3 worldPosition)
    {
        return originLatitude + worldPosition.z / UnitsPerDegree;
    }
}
