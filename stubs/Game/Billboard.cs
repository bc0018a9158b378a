// Stand-in for the host game: Billboard, which turns an object to face the camera.
using UnityEngine;

public class Billboard : MonoBehaviour
{
    public bool m_vertical = true;
    public bool m_invert;
}
