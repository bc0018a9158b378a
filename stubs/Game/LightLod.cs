// Stand-in for the host game: LightLod, which fades a light with distance.
using UnityEngine;

public class LightLod : MonoBehaviour
{
    public bool m_lightLod = true;
    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;
    public float m_shadowDistance = 20f;
}
