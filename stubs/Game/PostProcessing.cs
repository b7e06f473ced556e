// Stand-in for the post-processing stack (v1) the game ships: only the colour grading's white
// balance that the ocean colour blender writes.
namespace UnityEngine.PostProcessing
{
    public class PostProcessingProfile
    {
        public ColorGradingModel colorGrading = new ColorGradingModel();
    }

    public class ColorGradingModel
    {
        public struct BasicSettings
        {
            public float temperature;
            public float tint;
        }

        public struct Settings
        {
            public BasicSettings basic;
        }

        public Settings settings { get; set; }
    }
}
