// Stand-in for the host game: Teleport, a dungeon entrance or exit that moves the player to its target.
using UnityEngine;

public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    public Teleport m_targetPoint;

    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => "";
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
