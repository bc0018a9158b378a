// Stand-in for the Unity engine: UnityEngine.SceneManagement (one active scene), UnityEngine.Audio (mixer groups), and the post-processing stack's profile models (values kept).
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        /// <summary>
        /// Every scene is named main and reports valid here, while Unity gives the loaded scene its
        /// own name.
        /// </summary>
        public string name => "main";
        public bool IsValid() => true;
        public GameObject[] GetRootGameObjects() => Object.s_all.OfType<GameObject>().Where(g => Object.Alive(g) && g.transform.parent == null).ToArray();
    }
    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.PostProcessing
{
    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
    }
    public class BloomModel : PostProcessingModel
    {
        [Serializable] public struct BloomSettings { public float intensity, threshold, softKnee; }
        [Serializable] public struct Settings { public BloomSettings bloom; }
        public Settings settings { get; set; }
    }
    public class ColorGradingModel : PostProcessingModel
    {
        [Serializable] public struct BasicSettings { public float temperature, tint, saturation, contrast; }
        [Serializable] public struct ChannelMixerSettings { public Vector3 red, green, blue; }
        [Serializable] public struct Settings { public BasicSettings basic; public ChannelMixerSettings channelMixer; }
        public Settings settings { get; set; }
    }
    public class VignetteModel : PostProcessingModel
    {
        [Serializable] public struct Settings { public float intensity, smoothness; }
        public Settings settings { get; set; }
    }
    public class EyeAdaptationModel : PostProcessingModel { }
    public class AntialiasingModel : PostProcessingModel { }
    public class PostProcessingProfile : ScriptableObject
    {
        public BloomModel bloom = new BloomModel();
        public ColorGradingModel colorGrading = new ColorGradingModel();
        public VignetteModel vignette = new VignetteModel();
        public EyeAdaptationModel eyeAdaptation = new EyeAdaptationModel();
        public AntialiasingModel antialiasing = new AntialiasingModel();
    }
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }
}
