// Stand-in for the host game: ClutterSystem, the grass and small plants drawn around the camera.
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_distance = 40f;

    public void ClearAll() { }
}
