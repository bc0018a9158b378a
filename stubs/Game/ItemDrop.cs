// Stand-in for the host game: ItemDrop (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    /// <summary>
    /// Interact does nothing and returns false in this stub; in the game, interacting with a
    /// dropped item picks it up.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt) { return false; }
    public float m_spawnTime;
    /// <summary>
    /// Save is empty here; the game's ItemDrop writes its item data to the networked object so
    /// others and later loads see it.
    /// </summary>
    public void Save() { }
    public bool RequestOwn() { return false; }
    public void SetStack(int stack) { m_itemData.m_stack = stack; }
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public bool IsPiece() { return false; }
    public void Awake() { s_instances.Add(this); }
    private void Start() { }
    /// <summary>A copy of the item, with the stack given, lies in the world as its drop prefab.</summary>
    public static ItemDrop DropItem(ItemDrop.ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        go.SetActive(true);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
    /// <summary>
    /// Pickup is empty in this stub, so no item moves into the character's inventory and the drop
    /// stays in the world.
    /// </summary>
    public void Pickup(Humanoid character) { }
    public static void OnCreateNew(GameObject go, bool dropped = false) { }
    public static void OnCreateNew(ItemDrop item, bool dropped = false) { }
    public void Load() { }
    public bool RemoveOne() { return false; }
    public string GetHoverText() { return default; }
    public string GetHoverName() { return default; }
    public bool CanPickup(bool autoPickupDelay) { return default; }

    public class ItemData
    {
        public void UpdateTooltip() { }
        public bool m_cheated;
        public GameObject m_prefab;
        public float GetAttackStamina() { return m_shared.m_attack != null ? m_shared.m_attack.m_attackStamina : 0f; }
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24, Trophie = 25, OreContainer = 26 }
        public enum AnimationState { Unarmed, OneHanded, Knives, DualAxes }
        public enum AiTarget { Enemy }

        public class SharedData
        {
        public Attack m_backstabAttack;
        public string m_dlc = "";
        public SharedData Clone() { return (SharedData)MemberwiseClone(); }
        public EffectList m_blockEffect = new EffectList();
        public EffectList m_hitEffect = new EffectList();
        public EffectList m_hitTerrainEffect = new EffectList();
        public short m_hitVariant;
        public bool m_aiPrioritized;
        public bool m_aiWhenWalking = true;
        public float m_aiMaxHealthPercentage = 1f;
        public float m_aiMinHealthPercentage;
        public float m_useDurabilityDrain = 1f;
        public float m_maxAdrenaline;
            public string m_name = "";
            public string m_description = "";
            public string m_subtitle = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_durabilityDrain = 1f;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_armor = 10f;
            public float m_armorPerLevel = 1f;
            public Material m_armorMaterial;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_perfectBlockAdrenaline;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public bool m_tamedOnly;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public bool m_projectileToolTip = true;
            public PieceTable m_buildPieces;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public StatusEffect m_fullAdrenalineSE;
            public string m_setName = "";
            public int m_setSize;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiWhenFlying = true;
            public AiTarget m_aiTargetType;
            public GameObject m_attachOverride;
            public EffectList m_triggerEffect = new EffectList();
            public GameObject m_prefab;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public float m_lastAttackTime;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable() { return m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Misc && m_shared.m_itemType != ItemType.Trophy; }
        public bool IsWeapon() { return m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch; }
        public bool IsTwoHanded() { return m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow; }
        public bool HavePrimaryAttack() { return m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation); }
        public float GetDurabilityPercentage() { float max = GetMaxDurability(); return max > 0f ? Mathf.Clamp01(m_durability / max) : 1f; }
        public float GetNonStackedWeight() { return m_shared.m_weight; }
        public float GetMaxDurability() { return GetMaxDurability(m_quality); }
        public HitData.DamageTypes GetDamage() { return GetDamage(m_quality, m_worldLevel); }
        public float GetArmor() { return GetArmor(m_quality, m_worldLevel); }
        public float GetBaseBlockPower() { return GetBaseBlockPower(m_quality); }
        public float GetDeflectionForce() { return GetDeflectionForce(m_quality); }
        public float GetWeight() { return GetWeight(-1); }

        public HitData.DamageTypes GetDamage(int quality, float worldLevel = 0f)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }
        public float GetWeight(int stackOverride = -1) { return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack); }
        public float GetMaxDurability(int quality) { return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel; }
        public float GetArmor(int quality, float worldLevel) { return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel; }
        public float GetBlockPower(float skillFactor) { return GetBlockPower(m_quality, skillFactor); }
        /// <summary>
        /// The skillFactor argument is ignored in this stub, so the result is the base block power
        /// for the quality; the game's version raises block power with the blocker's skill factor.
        /// </summary>
        public float GetBlockPower(int quality, float skillFactor) { return GetBaseBlockPower(quality); }
        public bool HaveSecondaryAttack() { return m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation); }
        /// <summary>
        /// The static tooltip builder returns an empty string here, unlike the game, which composes
        /// the item's description and stat lines.
        /// </summary>
        public static string GetTooltip(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showItemName = false) { return ""; }
        public string GetTooltip(int stackOverride = -1) { return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride); }
        public float GetDrawStaminaDrain() { return default; }
        public void AddBlockTooltip() { }
        public bool IsSameType(ItemDrop.ItemData other) { return other != null && m_shared.m_name == other.m_shared.m_name; }
        public float GetWeaponLoadingTime() { return default; }
        public float GetDrawEitrDrain() { return default; }
        public void Save() { }
        public static int Load(ZPackage pkg, ItemDrop.ItemData itemData, Version.Item version) { return default; }
        public Sprite GetIcon() { return m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null; }
        public float GetBaseBlockPower(int quality) { return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel; }
        public float GetDeflectionForce(int quality) { return m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel; }
    }
}
