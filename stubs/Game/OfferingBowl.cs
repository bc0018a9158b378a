// Stand-in for the host game: OfferingBowl, the altar where a boss is summoned.
using System.Text;
using UnityEngine;

public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Offering bowl";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public Transform m_itemSpawnPoint;
    public float m_spawnBossDelay = 5f;
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_spawnBossDoneffects = new EffectList();
    public Humanoid m_interactUser;
    public ZNetView m_nview;
    public Vector3 m_bossSpawnPoint;
    public string m_usedAltarText = "";
    public ItemDrop.ItemData m_usedSpawnItem;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    /// <summary>
    /// In this stub, offering an item does nothing and returns false; the game takes the boss items
    /// and summons the boss.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool SpawnBoss(Vector3 spawnPoint) => false;
    public void DelayedSpawnBoss() { }
    public Vector3 GetSpawnPosition() => m_bossSpawnPoint;
    public void RPC_RemoveBossSpawnInventoryItems(long sender) { }
}
