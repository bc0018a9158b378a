// Stand-in for the host game: Fireplace, a fire, torch or hearth that burns fuel.
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public float m_fuelUsageRate = 1f;
    public bool m_canRefill = true;
    public float m_coverCheckOffset = 0.5f;
    public string m_name = "Fire";
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_playerBaseObject;
    public ZNetView m_nview;
    private bool m_wet;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void UpdateFireplace() { }
    public void CheckWet() { }
    /// <summary>
    /// Always false here; the game checks wet weather without cover and the water depth.
    /// </summary>
    public static bool IsInWet(GameObject go, bool checkCover = true) => false;
    public bool IsBurning() => m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
    public void RPC_AddFuel(long sender) { }
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
