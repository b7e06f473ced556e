// Stand-in for the Mariners HUD plugin (com.alsatra.sailwind.marinershud): an overlay with the
// boat's heading, the clock and the latitude, snapped each frame.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MarinersHud
{
    [BepInPlugin("com.alsatra.sailwind.marinershud", "Mariners HUD", "1.0.0")]
    public class MarinersHudPlugin : BaseUnityPlugin
    {
        ConfigEntry<bool> _preferLocalTimeConfig;
        float _snapHeadingDeg;
        string _snapTimeText = "--:--";
        bool _snapTimeValid;
        float _navLat;
        bool _navLatFresh;
        bool _navLonFresh;

        void Awake()
        {
            _preferLocalTimeConfig = Config.Bind("Clock", "Prefer Local Time", false, "Show the local solar time instead of the global time.");
        }

        void Update()
        {
            UpdateNavigation();
        }

        // Not inlined into Update, so that a patch on it takes effect whenever it is applied.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateNavigation()
        {
            Transform boat = GameState.currentBoat;
            if (boat != null)
            {
                Vector3 forward = boat.forward;
                _snapHeadingDeg = Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f);
                _navLat = Globe.LatitudeOf(boat.position);
                _navLatFresh = true;
                _navLonFresh = true;
            }

            _snapTimeValid = Sun.sun != null;
            if (_snapTimeValid)
                _snapTimeText = FormatGameTime(_preferLocalTimeConfig.Value ? Sun.sun.localTime : Sun.sun.globalTime);
        }

        static string FormatGameTime(float hours)
        {
            float wrapped = Mathf.Repeat(hours, 24f);
            int hour = Mathf.FloorToInt(wrapped);
            int minute = Mathf.FloorToInt((wrapped - hour) * 60f);
            return hour.ToString("00") + ":" + minute.ToString("00");
        }

        void OnGUI()
        {
            GUILayout.Label("Heading " + Mathf.Repeat(Mathf.Round(_snapHeadingDeg), 360f).ToString("000") + "°");
            GUILayout.Label("Time " + _snapTimeText);
            GUILayout.Label(_navLatFresh && _navLonFresh ? "Lat " + _navLat.ToString("0.00") : "Lat --");
        }
    }
}
