// Stand-in for the Unity engine: TextAsset and StaticBatchingUtility.
namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset() { }
        public TextAsset(string text) { this.text = text ?? ""; }
        public string text { get; } = "";
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    public static class StaticBatchingUtility
    {
        /// <summary>
        /// Empty here; Unity merges these objects' meshes for static batching.
        /// </summary>
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot) { }
    }
}
