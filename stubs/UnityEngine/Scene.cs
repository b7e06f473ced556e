// Stand-in for the Unity engine: Camera, Light, colliders, RenderSettings and QualitySettings. Nothing is
// drawn or lit; every setting is stored and given back.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        // Cameras in creation order, for Camera.main and the render stage of EngineLoop.Step.
        internal static readonly List<Camera> s_All = new List<Camera>();

        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        public Camera()
        {
            s_All.Add(this);
        }

        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;

        public static Camera main
        {
            get
            {
                foreach (Camera c in s_All)
                {
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        internal override void Released()
        {
            base.Released();
            s_All.Remove(this);
        }
    }

    public enum LightType
    {
        Directional = 1,
        Point = 2
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public class Collider : Component
    {
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Axis-aligned around the box's centre, sized by the object's scale.
        public override Bounds bounds
        {
            get
            {
                Vector3 s = Vector3.Scale(size, transform.lossyScale);
                return new Bounds(transform.TransformPoint(center), new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }
    }

    public static class RenderSettings
    {
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static Color ambientLight { get; set; }

        static RenderSettings()
        {
            Reset();
        }

        // Unity's defaults for a new scene.
        internal static void Reset()
        {
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f;
            skybox = null;
            sun = null;
            ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
        }
    }

    public enum ColorSpace
    {
        Gamma = 0,
        Linear = 1
    }

    public static class QualitySettings
    {
        // Settable here (a player setting in Unity) so a host or test can pick the colour space.
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;
    }
}
