// Stand-in for the Unity engine: UnityEngine.Rendering enums and GPU readback (nothing rendered), and Unity.Collections.NativeArray.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21, Metal = 16 }

    public struct AsyncGPUReadbackRequest
    {
        public bool hasError => true;
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct => new Unity.Collections.NativeArray<T>(0);
    }

    public static class AsyncGPUReadback
    {
        /// <summary>
        /// The callback runs at once with a request that reports an error and holds no data, while
        /// Unity runs it in a later frame once the GPU copy is done.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback) { callback?.Invoke(default); return default; }
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) { callback?.Invoke(default); return default; }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly T[] m_Items;
        public NativeArray(int length) { m_Items = new T[length]; }
        public int Length => m_Items?.Length ?? 0;
        public T this[int index] { get => m_Items[index]; set => m_Items[index] = value; }
        public void CopyTo(T[] array) => Array.Copy(m_Items ?? new T[0], array, Length);
    }
}
