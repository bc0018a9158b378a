// Stand-in for the host game: StaticPhysics, which settles dropped objects onto the ground.
using UnityEngine;

public class StaticPhysics : MonoBehaviour
{
    public void SUpdate() { }
}
