using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

public sealed class ThrownFlight : MonoBehaviour
{
    private readonly HashSet<int> pierced = new HashSet<int>();
    private bool handedOff;
    private ItemDrop.ItemData item;
    private ItemDrop.ItemData sourceItem;
    private bool reserved;
    private HitData original;
    private Vector3 previous;
    private float range;
    private float travelled;
    private float speed;
    private float wait;
    private float returnTime;
    private float ttlLeft;
    private Character victim;
    private ZDOID victimId;
    private long victimOwner;
    private bool inHit;
    private bool gotResult;
    private bool killed;
    private int pierce;
    private bool piercing;

    /// <summary>
    /// Moves a live throw from a projectile that spawned a child onto that child; the source flight
    /// gives up its item, its slot lease and its lifecycle, and the source object is destroyed.
    /// </summary>
    public static void HandOff(Projectile src, Projectile child)
    {
        ThrownFlight flight = src != null ? src.GetComponent<ThrownFlight>() : null;
        // Only the owning client hands off, and only once; a throw that is already settled or on
        // its way back stays where it is.
        if (flight == null || child == null || flight.handedOff || !flight.Authority ||
            flight.State == null || flight.State.Phase == ThrownPhase.Settled ||
            flight.State.Phase == ThrownPhase.Returning)
            return;
        ThrownFlight child2 = child.gameObject.AddComponent<ThrownFlight>();
        child2.Projectile = child;
        child2.Owner = flight.Owner;
        // The child starts as a fresh flight that keeps the impact and kill return options.
        child2.State = new ThrownReturnState(flight.State.OnImpact, flight.State.OnKill);
        child2.item = flight.item;
        child2.sourceItem = flight.sourceItem;
        child2.reserved = flight.reserved;
        child2.original = flight.original;
        child2.previous = child.transform.position;
        child2.speed = Mathf.Max(10f, child.GetVelocity().magnitude);
        child2.ttlLeft = child.m_ttl;
        child2.range = Mathf.Max(1f, child.m_ttl * child.GetVelocity().magnitude);
        // The slot lease now points at the child, so finishing or releasing it goes through the
        // child.
        if (child2.reserved) ThrownSlots.Rebind(child2.sourceItem, child2);
        // The child must not drop or respawn the item itself; the item comes back only through
        // Settle.
        child.m_spawnItem = null;
        child.m_respawnItemOnHit = false;
        child.m_spawnOnTtl = false;
        ThrownWeapons.DropNoItem(child);
        child.m_hideOnHit = null;
        child.m_stopEmittersOnHit = false;
        child.m_stayAfterHitStatic = child.m_stayAfterHitDynamic = true;
        child.m_attachToRigidBody = child.m_attachToClosestBone = false;
        // Lets the child stay 30 s after a hit, long enough for the return phase, which also gives
        // up at 30 s.
        child.m_stayTTL = 30f;
        flight.handedOff = true;
        // Cleared before the source is destroyed, so its OnDestroy neither releases the lease nor
        // drops a second item.
        flight.reserved = false;
        flight.item = null;
        flight.sourceItem = null;
        // Move the lifecycle exactly once. The original projectile must not run
        // its own hit/return logic.
        flight.State.TrySettle();
        if (ZNetScene.instance != null)
            ZNetScene.instance.Destroy(src.gameObject);
    }

    public Projectile Projectile { get; private set; }
    public Player Owner { get; private set; }
    public ThrownReturnState State { get; private set; }
    public bool Authority => Projectile != null && Projectile.m_nview != null &&
        Projectile.m_nview.IsValid() && Projectile.m_nview.IsOwner();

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

    public bool AlreadyPierced(GameObject go)
    {
        return go != null && pierced.Contains(go.GetInstanceID());
    }

    /// <summary>
    /// Called before each character hit; stores who was hit and who owns them, so that a later
    /// HitResult can be matched.
    /// </summary>
    public void BeforeHit(Character target)
    {
        victim = target;
        victimId = target != null ? target.GetZDOID() : ZDOID.None;
        victimOwner = target?.m_nview?.GetZDO()?.GetOwner() ?? 0L;
        inHit = true; gotResult = killed = false;
        // A pierce charge is used up and the target is remembered, so the same object is not
        // pierced twice.
        piercing = target != null && pierce > 0;
        if (piercing)
        {
            pierce--;
            pierced.Add(target.gameObject.GetInstanceID());
        }
        ProjMods projectile = GetComponent<ProjMods>();
        if (projectile != null) projectile.Handled = piercing;
        State.WaitForHit();
        wait = 0f;
    }

    public bool IsWaitingFor(Character c)
    {
        return State.Phase == ThrownPhase.WaitingForHit && victim == c;
    }

    public void RememberImpactDamage(HitData hit)
    {
        original.m_damage = hit.m_damage;
    }

    /// <summary>
    /// Runs after the hit. Piercing goes on flying; otherwise an impact return wins, then a kill
    /// result that has arrived, then settling.
    /// </summary>
    public void AfterHit()
    {
        if (handedOff) return;
        if (!inHit || !Authority) return;
        inHit = false;
        if (piercing) { Pierce(); return; }

        // A hit that did not land and brought no result is not a kill; the
        // throw goes on as an ordinary flight.
        if (!Projectile.m_didHit && !gotResult)
        {
            State = new ThrownReturnState(State.OnImpact, State.OnKill);
            victim = null;
            return;
        }
        if (State.TryReturn(ThrownTrigger.Impact)) { StartReturn(); return; }
        if (gotResult) { ApplyResult(); return; }
        // With a victim and the kill option, settling waits for HitResult or for the 3 s timeout
        // in Step.
        if (victim == null || !State.OnKill) Settle(false);
    }

    /// <summary>
    /// Only a result from the victim's owner, for the victim being waited on, is taken.
    /// </summary>
    public void HitResult(long sender, ZDOID target, bool result)
    {
        if (!Authority || State.Phase != ThrownPhase.WaitingForHit ||
            target != victimId || sender != victimOwner) return;
        gotResult = true; killed = result;
        // If the result comes in during the hit, AfterHit applies it.
        if (!inHit) ApplyResult();
    }

    private void ApplyResult()
    {
        if (killed && State.TryReturn(ThrownTrigger.Kill)) StartReturn();
        else Settle(false);
    }

    /// <summary>
    /// Resets the hit state and pushes the projectile 0.4 m along its heading, so it clears the
    /// body it just passed through.
    /// </summary>
    private void Pierce()
    {
        piercing = false;
        State = new ThrownReturnState(State.OnImpact, State.OnKill);
        victim = null; victimId = ZDOID.None; gotResult = killed = false;
        Projectile p = Projectile;
        p.m_didHit = false;
        p.m_attachParent = null;
        p.m_hitMidFlight = false;
        // The projectile gets at least 0.5 s more to fly.
        p.m_ttl = Mathf.Max(ttlLeft, 0.5f);
        Vector3 heading = p.m_vel.sqrMagnitude > 0.01f ? p.m_vel.normalized : transform.forward;
        transform.position += heading * 0.4f;
        previous = transform.position;
    }

    /// <summary>
    /// The return flight has no gravity or drag; Step then moves it by hand toward the owner.
    /// </summary>
    private void StartReturn()
    {
        Projectile.m_didHit = false; Projectile.m_attachParent = null;
        Projectile.m_gravity = Projectile.m_drag = 0f; Projectile.m_hitMidFlight = false;
        Projectile.m_ttl = 30f;
    }

    /// <summary>
    /// Runs every frame on the owning client. Returns true only while the throw is still traveling
    /// normally.
    /// </summary>
    public bool Step(float dt)
    {
        if (State == null || State.Phase == ThrownPhase.Settled) return false;
        // If the owner dies or is not the local player, the throw settles without catching.
        if (Owner == null || Owner.IsDead() || Owner != Player.m_localPlayer)
        { Settle(false); return false; }

        if (State.Phase == ThrownPhase.WaitingForHit)
        {
            wait += dt;
            if (wait >= 3f) Settle(false);
            return false;
        }

        if (State.Phase == ThrownPhase.Traveling)
        {
            ttlLeft = Projectile.m_ttl;
            travelled += Vector3.Distance(previous, transform.position);
            previous = transform.position;
            // Travel ends when the distance flown reaches range or the ttl would run out this
            // frame.
            if (travelled < range && Projectile.m_ttl > dt) return true;
            if (State.TryReturn(ThrownTrigger.Range)) StartReturn();
            else { Settle(false); return false; }
        }

        returnTime += dt;
        if (returnTime >= 30f) { Settle(false); return false; }
        Vector3 start = transform.position;
        Vector3 target = Vector3.MoveTowards(start, Owner.GetCenterPoint(), speed * dt);
        // Sweeps the path of this frame's move so that fast returns do not pass through targets.
        Collider[] hits = Physics.OverlapCapsule(start, target,
            Mathf.Max(0.15f, Projectile.m_rayRadius), Projectile.s_rayMaskSolids);
        foreach (Collider c in hits)
        {
            Character creature = Projectile.FindHitObject(c)?.GetComponent<Character>();
            if (creature == null || creature == Owner || creature.IsDead() ||
                creature.IsTamed() || !Projectile.IsValidTarget(creature) ||
                !State.HitOnReturn(creature.GetInstanceID())) continue;
            HitData hit = original.Clone();
            // A return hit reuses the stored impact damage, scaled down, with no chop or pickaxe
            // damage and no skill gain.
            hit.m_damage.Modify(ThrownReturnState.DamageFraction);
            hit.m_damage.m_chop = hit.m_damage.m_pickaxe = 0f;
            hit.m_point = c.ClosestPoint(target); hit.m_hitCollider = c;
            hit.m_dir = (target - start).normalized; hit.m_ranged = true;
            hit.m_backstabBonus = 1f; hit.m_skillRaiseAmount = 0f;
            hit.SetAttacker(Owner);
            ThrownWeapons.MarkReturnDamage(hit);
            creature.Damage(hit);
            Projectile.m_hitEffects?.Create(hit.m_point, Quaternion.identity, null, 1f, -1, creature.GetZDOID());
        }
        Projectile.m_vel = (target - start) / Mathf.Max(dt, 0.001f);
        transform.position = target;
        if (Projectile.m_vel.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.LookRotation(Projectile.m_vel);
        // Caught once it comes within 0.4 m of the owner's center.
        if (Vector3.Distance(target, Owner.GetCenterPoint()) <= 0.4f) Settle(true);
        return false;
    }

    public bool CatchHome()
    {
        if (State == null || State.Phase == ThrownPhase.Settled || !Authority) return false;
        Settle(true);
        return true;
    }

    /// <summary>
    /// Runs at most once, guarded by TrySettle. A leased slot is finished through ThrownSlots;
    /// otherwise the copy is added back on a catch or dropped on the ground, unless the weapon is
    /// still in the inventory.
    /// </summary>
    private void Settle(bool catchItem)
    {
        if (!State.TrySettle()) return;
        ItemDrop.ItemData restore = item; item = null;
        if (sourceItem != null)
            Plugin.Log?.LogInfo($"[Throw] settle {sourceItem.m_shared.m_name}: caught {catchItem}, slot lease {reserved}");
        if (reserved)
        {
            ThrownSlots.Finish(Owner, sourceItem, catchItem, transform.position, transform.rotation);
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        if (restore != null && sourceItem != null)
        {
            bool alreadyInInventory = Owner != null && Owner.GetInventory().ContainsItem(sourceItem);
            if (!alreadyInInventory &&
                !(catchItem && Owner != null && Owner.GetInventory().AddItem(restore)))
                ItemDrop.DropItem(restore, 1, transform.position, transform.rotation);
        }
        ZNetScene.instance.Destroy(gameObject);
    }

    public void CancelForSaveOrDeath()
    {
        if (State == null || !State.TrySettle()) return;
        ThrownSlots.Release(sourceItem);
        item = null;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>
    /// On an unplanned destroy a lease is released; without a lease the copy is dropped so the item
    /// is not lost.
    /// </summary>
    private void OnDestroy()
    {
        if (reserved)
        {
            ThrownSlots.Release(sourceItem);
            item = null;
            return;
        }
        if (State == null || item == null || sourceItem == null || !Authority || !State.TrySettle()) return;
        bool alreadyInInventory = Owner != null && Owner.GetInventory().ContainsItem(sourceItem);
        if (!alreadyInInventory)
        {
            ItemDrop.DropItem(item, 1, transform.position, transform.rotation);
            item = null;
        }
    }
}
