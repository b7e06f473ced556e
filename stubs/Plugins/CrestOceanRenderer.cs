// Stand-in for Crest's ocean renderer (Crest.OceanRenderer): the ocean surface whose height is the
// sea level. Not a plugin; the host or a test adds it to a GameObject.
using UnityEngine;

namespace Crest
{
    public class OceanRenderer : MonoBehaviour
    {
        public static OceanRenderer Instance { get; private set; }

        public float SeaLevel => transform.position.y;

        void OnEnable()
        {
            Instance = this;
        }

        void OnDisable()
        {
            if (Instance == this)
                Instance = null;
        }
    }
}
