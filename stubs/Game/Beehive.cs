// Stand-in for the host game: Beehive, which fills with honey over time.
using UnityEngine;

/// <summary>
/// Honey never builds up here because UpdateBees and Extract are empty, and every biome passes
/// CheckBiome, unlike the game's.
/// </summary>
public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Beehive";
    public int m_maxHoney = 4;
    public Transform m_spawnPoint;
    public ItemDrop m_honeyItem;
    public EffectList m_spawnEffect = new EffectList();
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void UpdateBees() { }
    public bool CheckBiome() => true;
    public int GetHoneyLevel() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
    public void Extract() { }
    public void RPC_Extract(long caller) { }
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
