// Stand-in for the host game: MistEmitter, a source of Mistlands mist.
using UnityEngine;

public class MistEmitter : MonoBehaviour
{
    public float m_interval = 1f;
    public float m_totalRadius = 30f;
}
