// Stand-in for the host game: ItemStand, a stand or wall mount that shows one item.
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public string m_name = "";
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public bool HaveAttachment() => false;
    public void DropItem() { }
}
