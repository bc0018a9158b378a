// Stand-in for the Unity engine: Graphics, ScreenCapture, QualitySettings, SystemInfo, Profiler, AssetBundle, LOD groups and other small engine types (they do nothing).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ColorSpace { Uninitialized = -1, Gamma, Linear }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum LODFadeMode { None, CrossFade, SpeedTree }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum ForceFieldShape { Sphere, Hemisphere, Cylinder, Box }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        public static void Blit(Texture source, Material mat, int pass = -1) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        public static void CopyTexture(Texture src, Texture dst) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
        public static void CaptureScreenshot(string filename, int superSize) { }
        /// <summary>
        /// This stub returns a blank texture of screen size, whereas Unity's texture holds the
        /// rendered frame.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
        /// <summary>
        /// This stub ignores superSize, whereas Unity multiplies the texture's size by it.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture(int superSize) => CaptureScreenshotAsTexture();
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static int pixelLightCount { get; set; } = 4;
        public static int globalTextureMipmapLimit { get; set; }
        public static bool streamingMipmapsActive { get; set; }
        public static float streamingMipmapsMemoryBudget { get; set; } = 512f;
        public static int streamingMipmapsMaxLevelReduction { get; set; } = 2;
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static string[] names => new[] { "Default" };
        public static int vSyncCount { get; set; }
        /// <summary>
        /// The level is always 0 and SetQualityLevel does nothing here, unlike Unity, which
        /// switches to the given index.
        /// </summary>
        public static int GetQualityLevel() => 0;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.OpenGLCore; // draws nothing
        public static bool supportsAsyncGPUReadback => false;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static string deviceUniqueIdentifier => "stand-in";
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int systemMemorySize => 8192;
        public static int graphicsMemorySize => 1024;
        public static int processorCount => Environment.ProcessorCount;
    }

    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        /// <summary>
        /// This stub always returns null and reads no file, whereas Unity loads the bundle from
        /// disk and returns null only when loading fails.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => null;
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        /// <summary>
        /// Nothing in this stub ever adds to s_loaded, so this list is always empty, unlike Unity,
        /// which lists every bundle currently loaded.
        /// </summary>
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_loaded.ToArray();
        public T LoadAsset<T>(string name) where T : Object => null;
        public Object LoadAsset(string name) => null;
        public Object LoadAsset(string name, Type type) => null;
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
        public Object[] LoadAssetWithSubAssets(string name) => new Object[0];
        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object => new T[0];
        public string[] GetAllAssetNames() => new string[0];
        public bool Contains(string name) => false;
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
    }

    public class LODGroup : Component
    {
        LOD[] m_lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public int lodCount => m_lods.Length;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) { m_lods = (LOD[])(lods ?? new LOD[0]).Clone(); }
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
    }
    public class FixedJoint : Joint { }
    public class HingeJoint : Joint { }
    public class SpringJoint : Joint { public float spring { get; set; } public float damper { get; set; } }
    public class CharacterJoint : Joint { }
    public class ConfigurableJoint : Joint { }

    public sealed class LensFlare : Behaviour
    {
        public float brightness { get; set; } = 1f;
        public float fadeSpeed { get; set; } = 3f;
        public Color color { get; set; } = Color.white;
        public Object flare { get; set; }
    }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public class ParticleSystemForceField : Behaviour
    {
        public ForceFieldShape shape { get; set; }
        public float startRange { get; set; }
        public float endRange { get; set; } = 1f;
        public float length { get; set; }
        public float gravityFocus { get; set; }
        public ParticleSystem.MinMaxCurve gravity { get; set; }
        public ParticleSystem.MinMaxCurve directionX { get; set; }
        public ParticleSystem.MinMaxCurve directionY { get; set; }
        public ParticleSystem.MinMaxCurve directionZ { get; set; }
        public ParticleSystem.MinMaxCurve drag { get; set; }
        public ParticleSystem.MinMaxCurve rotationSpeed { get; set; }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// All three calls report the managed heap size from GC.GetTotalMemory, whereas Unity
        /// reports its own allocated, reserved and Mono heap figures separately.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)] public sealed class PreserveAttribute : Attribute { }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        /// <summary>
        /// The outer and inner UVs are fixed at the full texture and the padding at zero, whatever
        /// the sprite, unlike Unity, which reads them from the sprite.
        /// </summary>
        public static Vector4 GetOuterUV(Sprite sprite) => new Vector4(0, 0, 1, 1);
        public static Vector4 GetInnerUV(Sprite sprite) => new Vector4(0, 0, 1, 1);
        public static Vector4 GetPadding(Sprite sprite) => Vector4.zero;
    }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        public int spriteCount => 0;
        public Sprite GetSprite(string name) => null;
        public int GetSprites(Sprite[] sprites) => 0;
    }
}

namespace UnityEngine.Animations
{
    public enum Axis { None = 0, X = 1, Y = 2, Z = 4 }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4105, RASTER = 4101, SDF = 4134, SDF8 = 8230, SDF16 = 16422, SDF32 = 32806, SDFAA_HINTED = 4169, SDFAA = 4165 }
}

namespace UnityEngine.Rendering
{
    public struct SphericalHarmonicsL2 { }
    public struct LocalKeywordSpace { public string[] keywordNames => new string[0]; public int keywordCount => 0; }
}

namespace UnityEngine
{
    public struct Plane
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public Plane(Vector3 inNormal, float d) { normal = inNormal.normalized; distance = d; }
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
        public bool GetSide(Vector3 point) => GetDistanceToPoint(point) > 0f;
        public bool Raycast(Ray ray, out float enter)
        {
            float a = Vector3.Dot(ray.direction, normal), n = -Vector3.Dot(ray.origin, normal) - distance;
            if (Mathf.Approximately(a, 0f)) { enter = 0f; return false; }
            enter = n / a; return enter > 0f;
        }
    }

    public static class GeometryUtility
    {
        /// <summary>
        /// This stub gives six default planes with zero normals instead of the camera's frustum,
        /// and TestPlanesAABB is always false, so every bounds counts as outside, unlike Unity.
        /// </summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera) => new Plane[6];
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) => false;
        public static Bounds CalculateBounds(Vector3[] positions, Matrix4x4 transform)
        {
            if (positions.Length == 0) return default;
            var b = new Bounds(transform.MultiplyPoint3x4(positions[0]), Vector3.zero);
            foreach (var p in positions) b.Encapsulate(transform.MultiplyPoint3x4(p));
            return b;
        }
    }
}
