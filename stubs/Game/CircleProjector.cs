// Stand-in for the host game: CircleProjector, the ring of markers that shows a station's or ward's range.
using UnityEngine;

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
}
