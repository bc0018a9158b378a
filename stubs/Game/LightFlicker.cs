// Stand-in for the host game: LightFlicker, which makes a light flicker.
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    public float m_fadeInDuration = 0.2f;
}
