// Stand-in for the host game: SnapToGround, which puts an object onto the ground once.
using UnityEngine;

public class SnapToGround : MonoBehaviour
{
    public float m_offset;
    public void Snap() { }
}
