// Stand-in for the Unity engine: AudioSettings (no audio device; it answers a fixed output rate).
namespace UnityEngine
{
    public sealed class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }
}
