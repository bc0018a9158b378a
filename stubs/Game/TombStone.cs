// Stand-in for the host game: TombStone, the grave holding a dead player's items.
using UnityEngine;

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "$piece_tombstone";
    public ZNetView m_nview;
    public Container m_container;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Start() { }
    public void UpdateDespawn() { }
    /// <summary>
    /// Always true; the game checks the player's free inventory slots and carry weight.
    /// </summary>
    public bool EasyFitInInventory(Player player) => true;
    public void Setup(string ownerName, long ownerUID) { }
    public void OnTakeAllSuccess() { }
    public string GetHoverText() => m_text;
    public string GetHoverName() => m_text;
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
