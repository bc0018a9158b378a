// Stand-in for the host game: Fire, fire that spreads over burnable things.
using UnityEngine;

public class Fire : MonoBehaviour
{
    private ZNetView m_nview;
    private GameObject m_roof;

    public void UpdateFire() { }
}
