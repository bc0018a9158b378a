// Stand-in for the host game: Vine, a climbing plant that grows in steps.
using UnityEngine;

public class Vine : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_growTime = 200f;
    public float m_growTimePerBranch = 200f;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void Grow() { }
    public void UpdateGrow() { }
}
