// Stand-in for the host game: EffectList (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>
    /// Creates nothing and returns an empty array here; the game instantiates each enabled effect
    /// prefab and returns them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default) { return new GameObject[0]; }
    public bool HasEffects() { return m_effectPrefabs != null && m_effectPrefabs.Length > 0; }

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }
}
