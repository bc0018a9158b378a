// Stand-in for the host game: Feast, a placed meal that several players eat from.
using UnityEngine;

public class Feast : MonoBehaviour, Hoverable, Interactable
{
    public ItemDrop m_foodItem;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void RPC_EatConfirmation(long sender) { }
    public string GetHoverText() => m_foodItem != null ? m_foodItem.name : "";
    public string GetHoverName() => GetHoverText();
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
