// Stand-in for the host game: HoverText, a fixed hover text on an object.
using UnityEngine;

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";
    public string GetHoverText() => Localization.instance.Localize(m_text);
    public string GetHoverName() => Localization.instance.Localize(m_text);
}
