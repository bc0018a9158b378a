// Stand-in for the host game's asset references (namespace SoftReferenceableAssets): a reference that holds its asset.
using System;

namespace SoftReferenceableAssets
{
    /// <summary>
    /// These asset references only hold the asset they were given. IsValid and IsLoaded test that
    /// asset rather than its ID, and Load and Release do nothing.
    /// </summary>
    public struct AssetID : IEquatable<AssetID>
    {
        public uint m_u32_0;
        public uint m_u32_1;
        public uint m_u32_2;
        public uint m_u32_3;

        public bool IsValid => m_u32_0 != 0u || m_u32_1 != 0u || m_u32_2 != 0u || m_u32_3 != 0u;
        public bool Equals(AssetID other) => m_u32_0 == other.m_u32_0 && m_u32_1 == other.m_u32_1 && m_u32_2 == other.m_u32_2 && m_u32_3 == other.m_u32_3;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => (int)(m_u32_0 ^ m_u32_1 ^ m_u32_2 ^ m_u32_3);
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        private T m_asset;

        public SoftReference(T asset)
        {
            m_assetID = default;
            m_asset = asset;
        }

        public bool IsValid => m_asset != null;
        public bool IsLoaded => m_asset != null;
        public T Asset => m_asset;
        public string Name => m_asset != null ? m_asset.name : "";
        public void Load() { }
        public void Release() { }
    }
}
