// Stand-in for the host game: CamShaker, which shakes the camera when its effect plays.
using UnityEngine;

public class CamShaker : MonoBehaviour
{
    public float m_strength = 1f;
    public float m_range = 50f;
    public float m_delay;
    public bool m_continous;
    public float m_continousDuration;
}
