/*
 * Tags spell weapons with a caster profile and filters modifier rolls against it. Apply resolves
 * the item's prefab id, mapping a unique back to its donor base. ApplyBase then emits tags through
 * the caller's add callback: always caster.profile, then element, area or projectile tags taken
 * from the staff spell that lists the id, or from the weapon's damage types when no spell does.
 * Fits and FitsRandomDamage later check each candidate modifier against those tags. The typed
 * table, built once in the static constructor, links each typed modifier id to the element whose
 * tag it needs.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot;

// Caster profile: a spell weapon carries the elements of its spell or its damage,
// and typed gem levels, damage rows and DoT multipliers only roll for those
// elements. Blood magic weapons and ward spells count as physical, with area
// and projectile tags where the spell has them.
static class CasterProfiles
{
    // Typed spell and character modifiers. Only this subset belongs
    // to the caster profile; everything else is melee or damage of its own kind.
    static readonly Dictionary<string, string> typed = new ();

    /// <summary>
    /// Builds three ids per element, so for fire the table gains weapon.gem-level-fire,
    /// tree.damagepct-fire.w and weapon.fire-dot-multiplier, all mapping to fire. Area and
    /// projectile gem levels map to tags that ApplyBase emits only in its blood magic and ward
    /// branch.
    /// </summary>
    static CasterProfiles()
    {
        foreach (var e in new[] { "fire", "frost", "lightning", "physical", "poison", "spirit" })
        {
            typed["weapon.gem-level-" + e] = e;
            typed["tree.damagepct-" + e + ".w"] = e;
            typed["weapon." + e + "-dot-multiplier"] = e;
        }
        typed["weapon.gem-level-area"] = "area";
        typed["weapon.gem-level-projectile"] = "projectile";
    }

    // Adds profile tags. A staff takes its tags from its spell; another weapon
    // from its damage types.
    public static void Apply(ItemDrop.ItemData item, WeaponKind kind, Action<string> add)
    {
        // Unique items (5.9.4): a renamed shared prefab donates its base's profile.
        string id = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        // When Find returns null, or the unique has no donor, the id stays as it is.
        if (id != null) id = UniqueGear.Find(id)?.Donor ?? id;
        ApplyBase(id, kind, item.m_shared.m_damages, add);
    }

    // Profile of a base weapon, by its drop prefab id.
    internal static void ApplyBase(string id, WeaponKind kind, HitData.DamageTypes damage, Action<string> add)
    {
        // Every item passing through here is marked as a caster, even one that ends up with no
        // element tag, so Fits filters it.
        add("caster.profile");
        if (id == "PT_SceptrePious") { add("caster.fire"); add("caster.lightning"); return; } // one spell, two elements
        // Only the first spell whose Staves list holds the id decides. Every branch inside
        // returns, so later spells and the damage-type fallback are never consulted once a match
        // is found.
        foreach (var s in Gems.StaffSpells.All)
            if (Array.IndexOf(s.Staves, id) < 0)
                continue;
            else
            {
                if (s.Shape == Gems.StaffSpells.Shape.Summon || s.Shape == Gems.StaffSpells.Shape.Beam)
                    return; // summoning and beam get no element tags
                // Blood magic wins over the spell's own elements: a blood magic staff casting a
                // fire spell still gets only caster.physical, plus area or projectile from the
                // spell's tags.
                if (kind == WeaponKind.BloodMagic || s.Shape == Gems.StaffSpells.Shape.Ward)
                {
                    add("caster.physical");
                    if ((s.Tags & Gems.Tag.Area) != 0) add("caster.area");
                    if ((s.Tags & Gems.Tag.Projectile) != 0) add("caster.projectile");
                    return;
                }
                // Elemental spells: the spell's tags name the elements.
                if ((s.Tags & Gems.Tag.Fire) != 0) add("caster.fire");
                if ((s.Tags & Gems.Tag.Cold) != 0) add("caster.frost");
                if ((s.Tags & Gems.Tag.Lightning) != 0) add("caster.lightning");
                if ((s.Tags & Gems.Tag.Poison) != 0) add("caster.poison");
                return;
            }
        // Reached only when no spell lists the id.
        if (kind == WeaponKind.BloodMagic)
        {
            add("caster.physical");
            return;
        }
        // Other weapons: the damage types name the profile.
        if (damage.m_fire > 0f) add("caster.fire");
        if (damage.m_frost > 0f) add("caster.frost");
        if (damage.m_lightning > 0f) add("caster.lightning");
        if (damage.m_poison > 0f) add("caster.poison");
        if (damage.m_spirit > 0f) add("caster.spirit");
    }

    // Fits at roll time: typed gem levels are worthless outside the matching profile,
    // and other gem levels are kept out of the caster profile.
    public static bool Fits(string id, ItemTags tags)
    {
        // Items without the profile accept everything. On a profiled item a typed id passes only
        // when the item carries its element tag, so weapon.gem-level-frost fails on a fire-only
        // staff. Any other gem-level id is refused except the minion one, and every remaining id
        // passes.
        if (!tags.Has("caster.profile")) return true;
        if (typed.TryGetValue(id, out var e)) return tags.Has("caster." + e);
        return !id.StartsWith("weapon.gem-level-", StringComparison.Ordinal)
            || id == "weapon.gem-level-minion"; // the minion grooves are element-free: every caster should roll them
    }

    // Damage affixes: an affix with DamagePct or DamageOverTimeMultiplier mods over
    // an element is suppressed in the caster profile if that element is not its own.
    internal static bool FitsRandomDamage(LootCatalog.AffixDef def, ItemTags tags)
    {
        // Weapon-targeted affixes always pass here. For the rest, one element over a DamagePct or
        // DamageOverTimeMultiplier mod that the item lacks vetoes the whole affix; subjects
        // outside the six listed are ignored.
        if (!tags.Has("caster.profile") || def.Target == LootCatalog.Target.Local) return true;
        foreach (var m in def.Mods)
        {
            if (m.Stat != Stat.DamagePct && m.Stat != Stat.DamageOverTimeMultiplier) continue;
            // A shape's Overs take precedence when the list is non-empty; otherwise the mod's own
            // Overs are used, and a mod with neither is skipped.
            var overs = m.HasShape && m.Shape.Overs is { Length: > 0 } ? m.Shape.Overs : m.Overs;
            if (overs == null) continue;
            foreach (var v in overs)
            {
                var e = v switch
                {
                    Subject.Fire => "caster.fire",
                    Subject.Frost => "caster.frost",
                    Subject.Lightning => "caster.lightning",
                    Subject.Poison => "caster.poison",
                    Subject.Spirit => "caster.spirit",
                    Subject.Physical => "caster.physical",
                    _ => null
                };
                if (e != null && !tags.Has(e)) return false;
            }
        }
        return true;
    }

    // The gem is a physical spell vector: rolls of physical damage over it a normal thing.
    public static bool PhysicalSpellRow(string id, ItemTags tags)
        => tags.Has("caster.physical") && typed.TryGetValue(id, out var e) && e == "physical";
}
