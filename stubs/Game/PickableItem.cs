// Stand-in for the host game: PickableItem, a random item lying in a dungeon to be picked up.
using UnityEngine;

public class PickableItem : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void RPC_Pick(long sender) { }
}
