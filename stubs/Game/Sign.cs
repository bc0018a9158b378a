// Stand-in for the host game: Sign, a piece that shows a line of text.
using UnityEngine;

public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public string m_name = "sign";
    public string m_defaultText = "Sign";
    private string m_text = "";

    public string GetText() => m_text;
    public void SetText(string text) => m_text = text;
    public string GetHoverText() => m_text;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
