// Stand-in for the host game: Bed, where a player sleeps and spawns.
using UnityEngine;

/// <summary>
/// A bed here never counts as the local player's, and using it does nothing, unlike the game's.
/// </summary>
public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public string GetHoverText() => "$piece_bed";
    public string GetHoverName() => "$piece_bed";
    public bool Interact(Humanoid human, bool repeat, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public long GetOwner() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    public bool IsMine() => false;
}
