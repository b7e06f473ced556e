// Stand-in for Veltevex's Navigation Suite plugin (com.dalberix.sailwind.navsuite): a compass and
// a binnacle on the player's boat whose cards point north.
using BepInEx;
using UnityEngine;

namespace VeltevexNavTools
{
    [BepInPlugin("com.dalberix.sailwind.navsuite", "Veltevex's Navigation Suite", "1.0.0")]
    public class NavigationSuitePlugin : BaseUnityPlugin
    {
        Transform fittedBoat;

        // Checked every frame, so the instruments are fitted when a boat appears after loading.
        void Update()
        {
            Transform boat = GameState.currentBoat;
            if (boat == null || boat == fittedBoat)
                return;
            fittedBoat = boat;
            Fit<CompassPhysics>(boat, "Veltevex Compass", "Card", out Transform card).compassCardTransform = card;
            Fit<BinnaclePhysics>(boat, "Veltevex Binnacle", "Face", out Transform face).compassFace = face;
        }

        static T Fit<T>(Transform boat, string name, string part, out Transform dial) where T : Component
        {
            GameObject instrument = new GameObject(name);
            instrument.transform.SetParent(boat, false);
            dial = new GameObject(part).transform;
            dial.SetParent(instrument.transform, false);
            return instrument.AddComponent<T>();
        }
    }

    public class CompassPhysics : MonoBehaviour
    {
        public Transform compassCardTransform;

        // The card floats free, so it keeps pointing at world north whatever the boat does.
        void LateUpdate()
        {
            if (compassCardTransform != null)
                compassCardTransform.rotation = Quaternion.Euler(0f, 0f, 0f);
        }
    }

    public class BinnaclePhysics : MonoBehaviour
    {
        public Transform compassFace;

        // The face sits in a gimbal that tilts with the hull, so only the boat's yaw is cancelled.
        void LateUpdate()
        {
            if (compassFace != null && compassFace.parent != null)
                compassFace.localRotation = Quaternion.Euler(0f, -compassFace.parent.eulerAngles.y, 0f);
        }
    }
}
