// Stand-in for the host game: Door, opened and closed by use.
using UnityEngine;

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    /// <summary>
    /// Always false here, unlike the game, where use toggles the door.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
