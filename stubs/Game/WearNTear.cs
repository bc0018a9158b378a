// Stand-in for the host game: WearNTear, a building piece's health, support and damage.
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public GameObject m_new;
    public int m_minToolTier;
    public bool m_snowDamageImmune;
    public bool m_ashDamageImmune;
    public bool m_ashDamageResist;
    public bool m_burnable = true;
    public bool m_supports = true;
    public bool m_triggerPrivateArea = true;
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = 100f;
    public bool m_noSupportWear = true;
    public bool m_noRoofWear = true;
    public MaterialType m_materialType;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();
    public float m_lastRepair;
    public Piece m_piece;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        s_allInstances.Add(this);
    }

    public void OnDestroy() => s_allInstances.Remove(this);
    public static List<WearNTear> GetAllInstances() => s_allInstances;

    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public void Damage(HitData hit) { }
    public void RPC_Damage(long sender, HitData hit) { }
    public bool ApplyDamage(float damage, HitData hitData = null) => false;
    public bool Repair() => false;
    public void RPC_Repair(long sender) { }
    public void Remove(bool repair = false) => ZNetScene.instance?.Destroy(gameObject);
    public void Destroy(HitData hitData = null, bool blockDrop = false) => Remove();
    /// <summary>
    /// Fixed answers, never wet and always roofed, so weather never wears a piece; the game tests
    /// rain and roof cover.
    /// </summary>
    public bool IsWet() => false;
    public bool HaveRoof() => true;
    public void RoofCheck() { }
    public void UpdateWear(float time) { }
    /// <summary>
    /// Gives the same values for every m_materialType; the game returns different support and loss
    /// values for each material.
    /// </summary>
    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        maxSupport = 100f;
        minSupport = 10f;
        horizontalLoss = 0f;
        verticalLoss = 0f;
    }
}
