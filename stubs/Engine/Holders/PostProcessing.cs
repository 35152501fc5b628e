// Stand-in for the Unity engine (not the engine): the post-processing stack's profile and models as
// holders of their settings (value-type settings, copied in and out as with the real stack), and the
// profiler recorder API with no profiler behind it. No image effect is applied.
using System;

namespace UnityEngine.PostProcessing
{
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }

    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
        /// <summary>
        /// Reset is empty for every model here, so it restores no settings; in the post-processing
        /// stack each model's Reset puts that model's settings back to their defaults.
        /// </summary>
        public virtual void Reset() { }
    }

    public class PostProcessingProfile : ScriptableObject
    {
        public FogModel fog = new FogModel();
        public DepthOfFieldModel depthOfField = new DepthOfFieldModel();
        public BloomModel bloom = new BloomModel();
        public ColorGradingModel colorGrading = new ColorGradingModel();
        public VignetteModel vignette = new VignetteModel();
    }

    public class FogModel : PostProcessingModel
    {
        public struct Settings { public bool excludeSkybox { get; set; } }
        public Settings settings { get; set; }
    }

    public class DepthOfFieldModel : PostProcessingModel
    {
        public enum KernelSize { Small, Medium, Large, VeryLarge }

        public struct Settings
        {
            public float focusDistance { get; set; }
            public float aperture { get; set; }
            public float focalLength { get; set; }
            public bool useCameraFov { get; set; }
            public KernelSize kernelSize { get; set; }
        }

        public Settings settings { get; set; } = new Settings { focusDistance = 10f, aperture = 5.6f, focalLength = 50f, kernelSize = KernelSize.Medium };
    }

    public class BloomModel : PostProcessingModel
    {
        public struct BloomSettings
        {
            public float intensity { get; set; }
            public float threshold { get; set; }
            public float softKnee { get; set; }
            public float radius { get; set; }
        }

        public struct Settings { public BloomSettings bloom { get; set; } }

        public Settings settings { get; set; } = new Settings { bloom = new BloomSettings { intensity = 0.5f, threshold = 1.1f, softKnee = 0.5f, radius = 4f } };
    }

    public class ColorGradingModel : PostProcessingModel
    {
        public struct BasicSettings
        {
            public float postExposure { get; set; }
            public float temperature { get; set; }
            public float tint { get; set; }
            public float hueShift { get; set; }
            public float saturation { get; set; }
            public float contrast { get; set; }
        }

        public struct Settings { public BasicSettings basic { get; set; } }

        public Settings settings { get; set; } = new Settings { basic = new BasicSettings { saturation = 1f, contrast = 1f } };
    }

    public class VignetteModel : PostProcessingModel
    {
        public struct Settings
        {
            public float intensity { get; set; }
            public float smoothness { get; set; }
        }

        public Settings settings { get; set; } = new Settings { intensity = 0.45f, smoothness = 0.2f };
    }
}

namespace Unity.Profiling
{
    public enum ProfilerRecorderOptions { None = 0, Default = 24 }

    public readonly struct ProfilerCategory
    {
        readonly string name;
        ProfilerCategory(string name) { this.name = name; }
        public string Name => name;
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
    }

    /// <summary>There is no profiler: a recorder is valid, reads 0 and counts nothing.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        bool valid;

        /// <summary>
        /// StartNew ignores the category, stat name, capacity and options, so any stat name gives a
        /// valid recorder; in Unity a name with no matching marker or counter gives a recorder
        /// whose Valid is false.
        /// </summary>
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder { valid = true };

        public bool Valid => valid;
        public long LastValue => 0;
        public long CurrentValue => 0;
        public void Dispose() => valid = false;
    }
}
