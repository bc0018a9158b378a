// Stand-in for the host game: StaticTarget, a building that creatures may attack.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
}
