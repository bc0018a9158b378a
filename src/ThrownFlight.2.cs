using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

public sealed partial class ThrownFlight : MonoBehaviour
{

    /// <summary>
    /// Sets up a flight for one throw; range is ttl times launch speed, at least 1, for example 2 s
    /// at 25 m/s gives 50 m.
    /// </summary>
    public void Initialize(Projectile p, Player owner, ItemDrop.ItemData weapon,
        HitData hit, bool impact, bool kill)
    {
        Projectile = p; Owner = owner; sourceItem = weapon;
        // The item that comes back is a single, unequipped copy of the weapon.
        if (weapon != null) { item = weapon.Clone(); item.m_stack = 1; item.m_equipped = false; }
        original = hit.Clone(); State = new ThrownReturnState(impact, kill);
        previous = p.transform.position; speed = Mathf.Max(10f, p.GetVelocity().magnitude);
        range = Mathf.Max(1f, p.m_ttl * p.GetVelocity().magnitude); ttlLeft = p.m_ttl;
        // With no slot lease, Settle and OnDestroy return the item by adding or dropping this
        // copy.
        reserved = weapon != null && ThrownSlots.Reserve(owner, weapon, this);
        if (weapon != null && !reserved)
            Plugin.Log?.LogWarning("[Throw] the thrown item's slot was not reserved: "
                + weapon.m_shared.m_name);
        pierce = ProjectileMods.Rolled(Progress.Current?.Stats, Stat.ProjectilePierce,
            Stat.ProjectilePierceChance, WeaponKind.None);
        ProjMods projectile = GetComponent<ProjMods>();
        // Piercing is counted here, so the projectile's own pierce is switched off to avoid
        // counting it twice.
        if (projectile != null) projectile.Pierce = 0;
    }
}
