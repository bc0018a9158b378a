// Stand-in for the host game: TeleportWorld, a portal joined to another by its tag.
using UnityEngine;

/// <summary>
/// This portal stub stores its tag but never has or finds a target, and Teleport does nothing.
/// </summary>
public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public Color m_colorUnconnected = Color.white;
    public Color m_colorTargetfound = Color.white;
    public Renderer m_model;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void Teleport(Player player) { }
    public bool HaveTarget() => false;
    public bool TargetFound() => false;
    public string GetText() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";
    public void SetText(string text) => m_nview?.GetZDO()?.Set(ZDOVars.s_tag, text);
    public string GetHoverText() => GetText();
    public string GetHoverName() => "Teleport";
    public bool Interact(Humanoid human, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
