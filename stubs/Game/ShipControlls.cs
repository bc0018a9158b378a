// Stand-in for the host game: ShipControlls, the rudder a player holds to steer.
using UnityEngine;

public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public Ship m_ship;
    public ZNetView m_nview;

    public long GetUser() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;
    public bool HaveValidUser() => GetUser() != 0L;
    public string GetHoverText() => "$piece_ship_steer";
    public string GetHoverName() => "$piece_ship_steer";
    public bool Interact(Humanoid character, bool repeat, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
