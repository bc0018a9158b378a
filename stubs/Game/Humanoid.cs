// Stand-in for the host game: Humanoid (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    public List<ItemDrop.ItemData> GetEquipment()
    {
    List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
    foreach (ItemDrop.ItemData i in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }) if (i != null) list.Add(i);
    return list;
    }
    public bool IsWeaponLoaded() { return false; }
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true) { }
    public ItemDrop.ItemData m_hiddenLeftHandItem;
    public void SetAnimationState(ItemDrop.ItemData.AnimationState state) { }
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    public EffectList m_critHitEffects = new EffectList();
    public virtual bool IsEncumbered() { return false; }
    /// <summary>
    /// This stub aims straight along the character's forward axis. The game takes the aim from the
    /// character's look direction.
    /// </summary>
    public Vector3 GetAimDir(Vector3 fromPoint) { return transform.forward; }
    /// <summary>
    /// This stub always allows teleporting. The game refuses while the inventory holds an item that
    /// cannot be teleported, unless ignoreItems is set.
    /// </summary>
    public bool IsTeleportable(bool ignoreItems = false) { return true; }
    public float m_blockStaminaDrain = 10f;
    public float m_perfectBlockStaminaDrain;
    public int m_seed;
    public GameObject GetVisual() { return m_visual; }
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public Attack m_currentAttack;
    public Attack m_previousAttack;
    public bool m_currentAttackIsSecondary;
    public float m_blockTimer;
    public float m_attackDrawTime;
    public VisEquipment m_visEquipment;
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetAmmoItem() { return m_ammoItem; }
    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }
    public ItemDrop.ItemData GetLeftItem() { return m_leftItem; }
    public GameObject GetHoverObject() { return null; }
    public float GetRandomSkillFactor(Skills.SkillType skill) { return 1f; }
    /// <summary>
    /// This stub always gives 0. The game reads the character's trained level in that skill.
    /// </summary>
    public float GetSkillLevel(Skills.SkillType skill) { return 0f; }
    public override float GetSkillFactor(Skills.SkillType skill) { Skills s = GetSkills(); return s != null ? s.GetSkillFactor(skill) : 0f; }
    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 1, bool autoequip = true) { return null; }
    public void SetupEquipment() { }
    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend) { }
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false) { return false; }
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true) { return false; }
    public bool IsDrawingBow() { return false; }
    public override bool BlockAttack(HitData hit, Character attacker) { return default; }
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { return default; }
    public ItemDrop.ItemData GetCurrentBlocker() { return default; }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { }
    public override bool StartAttack(Character target, bool secondaryAttack) { return default; }
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true) { return default; }
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount) { return default; }
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) { }
    public void DoInteractAnimation(GameObject obj) { }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return default; }
    public void UnequipAllItems() { }
    public override void CustomFixedUpdate(float dt) { }
    public void UpdateEquipment(float dt) { }
    public override bool IsBlocking() { return m_blocking; }
    public float GetAttackSpeedFactorMovement() { return default; }
    public float GetAttackSpeedFactorRotation() { return default; }
    public bool CheckRun(Vector3 moveDir) { return default; }
    public void OnAttackTrigger() { }
    public float GetEquipmentWeight() { return default; }
    public void UpdateEquipmentStatusEffects() { }
    public void SetupAnimationState() { }
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt) { }
    public float GetAttackDrawPercentage() { return default; }
    public ItemDrop.ItemData GetCurrentWeapon() { return default; }
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) { }

    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }
}
