// Stand-in for the host game: RuneStone, a stone whose text can be read.
using UnityEngine;

public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Rune stone";
    public string m_text = "";

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
