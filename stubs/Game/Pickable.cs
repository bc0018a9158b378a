// Stand-in for the host game: Pickable, something picked by hand (berries, mushrooms, stones, flax).
using System;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public EffectList m_bonusEffect = new EffectList();
    public bool m_useInteractAnimation;
    public bool m_tarPreventsPicking;
    public int m_enabled = 1;
    public ZNetView m_nview;
    public bool m_picked;
    private bool m_pickedLocal;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public string GetHoverText() => m_itemPrefab != null ? m_itemPrefab.name : m_overrideName;
    public string GetHoverName() => GetHoverText();
    /// <summary>
    /// Interact picks nothing and returns false in this stub; the game sends a pick request that
    /// drops the item and marks the pickable as picked.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool CanBePicked() => !m_picked;
    public bool GetPicked() => m_picked;
    public void SetPicked(bool picked) => m_picked = picked;
    public bool ShouldRespawn() => m_respawnTimeMinutes > 0f;
    public void RPC_Pick(long sender, int bonus) { }
    public void Drop(GameObject prefab, int offset, int stack) { }
}
