using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree.Loot;

// The tags an item carries, worked out from the item itself, the same way for ours and everyone else's.
public sealed class ItemTags
{
    /// <summary>
    /// Tags are only added while building or in WithDefence; once returned from Of the set is never
    /// changed, which is what lets the memo hand the same object to every caller.
    /// </summary>
    private readonly HashSet<string> set = new HashSet<string>();

    public bool Has(string tag) => set.Contains(tag);
    public IEnumerable<string> All => set;
    public override string ToString()
    {
        // Sorted ordinally so the text is the same for the same tags whatever order the hash set
        // keeps them in.
        var l = new List<string>(set);
        l.Sort(StringComparer.Ordinal);

        return string.Join(" ", l.ToArray());
    }

    private static readonly HashSet<string> known = new HashSet<string>
    {
        "weapon", "armour", "shield", "tool", "torch", "trinket", "utility", "quiver",
        "slot.helmet", "slot.chest", "slot.legs", "slot.cape",
        "one_handed", "two_handed", "paired", "shooting", "magical", "throwing",
        "melee", "ranged", "spell",
        "can_parry", "can_block", "can_reload", "can_cast",
        "can_alt_attack",
        "uses.stamina", "uses.eitr", "uses.health",
        "damage.blunt", "damage.slash", "damage.pierce", "damage.physical",
        "damage.fire", "damage.frost", "damage.lightning", "damage.elemental", "damage.poison", "damage.spirit",
        // the defence base of an item that has one
        "def.armour", "def.evasion", "def.rune_shield",
        "builds", "fishing",
        "shield.tower", "shield.buckler", "shield.round",
        "jewel", "jewel.str", "jewel.dex", "jewel.int", "jewel.str-dex", "jewel.dex-int", "jewel.str-int",
        "belt", "ring", "jewellery",
        "durable",
        "summon", "ballista", "ward",
        "finder", "demister",
        // a carried light: a torch that does no damage
        "light",
    };

    // Memoised on the shared data: one object per item, the game keeps them for the run, so do we.
    // Weakly, so nothing is kept alive here for ever.
    private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemTags> bySharedData = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemTags>();

    private static readonly (Subject kind, string tag)[] DamageTags =
    {
        (Subject.Blunt,      "damage.blunt"),
        (Subject.Slashing,   "damage.slash"),
        (Subject.Piercing,   "damage.pierce"),
        (Subject.Physical,   "damage.physical"),
        (Subject.Fire,       "damage.fire"),
        (Subject.Frost,      "damage.frost"),
        (Subject.Lightning,  "damage.lightning"),
        (Subject.Elemental,  "damage.elemental"),
        (Subject.Poison,     "damage.poison"),
        (Subject.Spirit,     "damage.spirit"),
    };

    public static bool Known(string tag)
    {
        if (known.Contains(tag)) return true;
        // A specific kind is any WeaponKind but None: kind.<kind> is a tag a trait may ask for.
        return tag.StartsWith("kind.", StringComparison.Ordinal)
            && System.Enum.TryParse(tag.Substring(5), false, out WeaponKind k) && k != WeaponKind.None;
    }

    public static ItemTags Of(ItemDrop.ItemData item)
    {
        // Null item or missing shared data yields an empty tag set, not null, so callers can
        // always call Has.
        if (item?.m_shared == null) return new ItemTags();
        // An item with a stand-in defence base gets a fresh answer that is neither read from the memo
        // nor left in it.
        bool pretended = item.m_customData != null && item.m_customData.ContainsKey("pov.defence.base");
        if (!pretended && bySharedData.TryGetValue(item.m_shared, out var memo)) return memo;

        var t = Build(item);
        if (!pretended)
        {
            // Add throws if the key is already present; a concurrent or re-entrant Of for the same
            // shared data may have stored its own result between the lookup and here, and either
            // answer is equal.
            try { bySharedData.Add(item.m_shared, t); }
            catch (ArgumentException) { }   // another caller stored it first
        }
        return t;
    }

    // A utility: a utility-slot item that isn't a belt, ring or quiver, or a torch that gives no damage.
    public static bool IsUtility(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item?.m_shared;
        if (s == null) return false;
        // A torch is a utility only as a carried light; one that deals any damage is a weapon-like
        // torch and is excluded.
        if (s.m_itemType == ItemDrop.ItemData.ItemType.Torch) return CarriedLight(s);

        return s.m_itemType == ItemDrop.ItemData.ItemType.Utility
            && !Belts.Is(item) && !Rings.Is(item) && !Quivers.Is(item);
    }

    // Whether a torch is a light or something you burn with: whether there's anything to be got for swinging it.
    private static bool CarriedLight(ItemDrop.ItemData.SharedData s) => s.m_damages.GetTotalDamage() <= 0f;

    private static ItemTags Build(ItemDrop.ItemData item)
    {
        var t  = new ItemTags();
        ItemDrop.ItemData.SharedData s = item.m_shared;
        var    type = s.m_itemType;
        // Shields, torches and tools are kept out of the weapon tags even when the weapon test
        // passes, so they never gain melee, damage or handedness tags.
        bool   weapon = CraftAttributes.IsWeapon(s) && type != ItemDrop.ItemData.ItemType.Shield && type != ItemDrop.ItemData.ItemType.Torch
                       && type != ItemDrop.ItemData.ItemType.Tool;   // a hammer that builds is a tool, not a weapon

        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Shield:        Add("shield");      break;
            case ItemDrop.ItemData.ItemType.Torch:         Add(CarriedLight(s) ? "light" : "torch"); break;
            case ItemDrop.ItemData.ItemType.Tool:          Add("tool");     break;
            case ItemDrop.ItemData.ItemType.Trinket:       Add("trinket");  break;
            case ItemDrop.ItemData.ItemType.Helmet:        Add("armour");   Add("slot.helmet");  break;
            case ItemDrop.ItemData.ItemType.Chest:         Add("armour");   Add("slot.chest");   break;
            case ItemDrop.ItemData.ItemType.Legs:          Add("armour");   Add("slot.legs");    break;
            case ItemDrop.ItemData.ItemType.Shoulder:      Add("armour");   Add("slot.cape");    break;
        }
        if (IsUtility(item))
        {
            Add("utility");
            StatusEffect e = s.m_equipStatusEffect;
            if (e is SE_Finder)    Add("finder");
            if (e is SE_Demister)  Add("demister");
        }
        if (Quivers.Is(item)) Add("quiver");
        if (Belts.Is(item))    Add("belt");
        if ((StarterStaves.IsSummonStaff(item) || Rings.IsSummonRing(item))) Add("summon");
        if (Ballista.IsHammer(item)) Add("ballista");
        if (Rings.Is(item))    Add("ring");
        if (Jewellery.Is(item)) Add("jewellery");
        string fits = Jewels.BaseOf(item);
        if (fits != null) { Add("jewel"); Add("jewel." + fits); }
        if (s.m_useDurability && !Resurrection.Is(item)) Add("durable");
        if (s.m_buildPieces != null) Add("builds");
        if (ProjectileMods.IsFishingRod(s)) Add("fishing");
        if (weapon)
        {
            Add("weapon");

            // The alternate attack counts only when it names an animation; a present attack with
            // an empty animation is treated as none.
            if (!string.IsNullOrEmpty(AltAttacks.Own(s)?.m_attackAnimation)) Add("can_alt_attack");

            // Bows, crossbows and any attack that fires a projectile count as projectile weapons,
            // which decides the profile and keeps block and parry off them below.
            bool projectile = type == ItemDrop.ItemData.ItemType.Bow
                              || s.m_skillType == Skills.SkillType.Crossbows
                              || ProjectileMods.IsProjectileAttack(s.m_attack);
            WeaponProfile kind = WeaponAffixes.For(item, projectile);
            if (kind.Kind != WeaponKind.None) Add("kind." + kind.Kind);
            if ((kind.Groups & WeaponGroup.OneHanded)  != 0) Add("one_handed");
            if ((kind.Groups & WeaponGroup.TwoHanded)  != 0) Add("two_handed");
            if ((kind.Groups & WeaponGroup.Paired)     != 0) Add("paired");
            if ((kind.Groups & WeaponGroup.Shooting)   != 0) Add("shooting");
            if ((kind.Groups & WeaponGroup.Magical)    != 0) Add("magical");
            if ((kind.Groups & WeaponGroup.Throwing)   != 0) Add("throwing");
            // Exactly one of ranged, spell or melee is always added; any category other than
            // Ranged or Spell falls to melee.
            Add(kind.Combat == CombatCategory.Ranged ? "ranged" : kind.Combat == CombatCategory.Spell ? "spell" : "melee");

            // Which damage classes the weapon's hits fall in.
            Subjects dmg = Subjects.TypesOn(s.m_damages);
            foreach ((Subject kind2, string tag) in DamageTags)
                if (dmg.Fits(kind2)) Add(tag);

            Attack a = s.m_attack;
            if (a != null)
            {
                if (a.m_requiresReload) Add("can_reload");
                if (a.m_attackStamina > 0) Add("uses.stamina");
                // Spending eitr is what makes a weapon castable, so the two tags always come
                // together.
                if (a.m_attackEitr > 0)    { Add("uses.eitr");    Add("can_cast"); }
                if (a.m_attackHealth > 0 || a.m_attackHealthPercentage > 0) Add("uses.health");
            }
            if (s.m_blockPower > 0f && !projectile) Add("can_block");
            // A timed block bonus of 1 leaves a parry no stronger than a block, so only values
            // above 1 count as parrying.
            if (s.m_timedBlockBonus > 1f && !projectile) Add("can_parry");

            if (Ward(s)) Add("ward");
        }

        if (s.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            // Shields get block and parry from the same thresholds as weapons, with no projectile
            // exclusion since they never enter the weapon branch.
            if (s.m_blockPower > 0f)        Add("can_block");
            if (s.m_timedBlockBonus > 1f)   Add("can_parry");
            // Any shield kind other than buckler or tower is tagged round, so every shield gets
            // exactly one size tag.
            Add(EquipmentDefences.ShieldKindOf(item) switch
            {
                ShieldKind.Buckler  => "shield.buckler",
                ShieldKind.Tower    => "shield.tower",
                _                   => "shield.round",
            });
        }
        // Added last and through AddDefence so the def. tags are the one part WithDefence can
        // strip and replace.
        if (EquipmentDefences.HasBase(item)) t.AddDefence(EquipmentDefences.Kind(item));
        return t;

        void Add(string name) => t.set.Add(name);
    }

    // A ward: an attack that does no damage of its own and whose area effect puts a shield status on.
    private static bool Ward(ItemDrop.ItemData.SharedData s)
    {
        if (s.m_damages.GetTotalDamage() > 0f) return false;                  // hurts
        Attack a = s.m_attack;
        if (a == null) return false;
        GameObject p = a.m_attackProjectile;
        // With no projectile, only an attack of type None can be a ward.
        if (p == null) return a.m_attackType == Attack.AttackType.None;
        Projectile pr = p.GetComponent<Projectile>();
        if (pr != null && pr.m_damage.GetTotalDamage() > 0f) return false;    // hurts
        Aoe area = p.GetComponent<Aoe>();
        // A projectile without an area effect cannot apply the shield status, so it is not a ward.
        if (area == null || area.m_damage.GetTotalDamage() > 0f) return false;// the blast, if there is one, hurts
        if (!string.IsNullOrEmpty(area.m_statusEffect)
            && ObjectDB.instance?.GetStatusEffect(area.m_statusEffect.GetStableHashCode()) is SE_Shield)
            return true;
        return false;
    }

    private void AddDefence(DefenceBase kind)
    {
        // Combined bases add both of their tags; an unlisted value adds none.
        switch (kind)
        {
            case DefenceBase.Armour:            set.Add("def.armour");                                  break;
            case DefenceBase.Evasion:           set.Add("def.evasion");                                 break;
            case DefenceBase.RuneShield:        set.Add("def.rune_shield");                             break;
            case DefenceBase.ArmourEvasion:     set.Add("def.armour");   set.Add("def.evasion");        break;
            case DefenceBase.ArmourRuneShield:  set.Add("def.armour");   set.Add("def.rune_shield");    break;
            case DefenceBase.EvasionRuneShield: set.Add("def.evasion");  set.Add("def.rune_shield");    break;
        }
    }

    // The same tags with the defence base swapped for another.
    public ItemTags WithDefence(DefenceBase kind)
    {
        var t = new ItemTags();
        // Every def. tag is dropped, not just the old base's, so a combined base is fully
        // replaced.
        foreach (string tag in set)
            if (!tag.StartsWith("def.", StringComparison.Ordinal)) t.set.Add(tag);
        t.AddDefence(kind);
        return t;
    }
}
