// Stand-in for the Unity engine: Camera, Light, RenderSettings (they keep what is set; nothing is drawn).
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    [System.Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns any Camera found and ignores tags; Unity returns the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        public static Camera current => main;
        public static Camera[] allCameras => FindObjectsOfType<Camera>();
        public static int allCamerasCount => allCameras.Length;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float orthographicSize { get; set; } = 5f;
        public bool orthographic { get; set; }
        public float aspect { get; set; } = 16f / 9f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect { get; set; } = new Rect(0, 0, Screen.width, Screen.height);
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        Matrix4x4? m_worldToCamera;
        public Matrix4x4 worldToCameraMatrix { get => m_worldToCamera ?? transform.worldToLocalMatrix; set => m_worldToCamera = value; }
        public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// Always zero here; Unity projects the world point to pixel coordinates, with depth in z.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => Vector3.zero;
        public enum MonoOrStereoscopicEye { Left, Right, Mono }
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => RenderingPath.Forward;
        public bool useOcclusionCulling { get; set; } = true;
        public Matrix4x4 nonJitteredProjectionMatrix { get; set; } = Matrix4x4.identity;
        public void ResetProjectionMatrix() { projectionMatrix = Matrix4x4.identity; }
        /// <summary>
        /// Returns the current projection unchanged and ignores clipPlane; Unity builds an oblique
        /// near-plane projection from it.
        /// </summary>
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane) => projectionMatrix;
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners) { for (int i = 0; i < outCorners.Length; i++) outCorners[i] = Vector3.zero; }
        public Vector3 WorldToViewportPoint(Vector3 position) => Vector3.zero;
        /// <summary>
        /// Both ignore the input and return the camera position; Unity maps the point through the
        /// camera's projection.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position) => transform.position;
        public Vector3 ViewportToWorldPoint(Vector3 position) => transform.position;
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / Screen.width, position.y / Screen.height, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * Screen.width, position.y * Screen.height, position.z);
        /// <summary>
        /// Both ignore the point and cast straight along the camera's forward; Unity aims the ray
        /// through that point.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 pos) => new Ray(transform.position, transform.forward);
        public Ray ViewportPointToRay(Vector3 pos) => new Ray(transform.position, transform.forward);
        public void Render() { }
        public void CopyFrom(Camera other) { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
    }

    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public static class GL
    {
        public static bool invertCulling { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientLight { get; set; } = Color.gray;
        public static Color ambientSkyColor { get; set; } = Color.gray;
        public static Color ambientEquatorColor { get; set; } = Color.gray;
        public static Color ambientGroundColor { get; set; } = Color.gray;
        public static float ambientIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Rendering.SphericalHarmonicsL2 ambientProbe { get; set; }
    }
}
