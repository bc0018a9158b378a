using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class HitBuilder
{
    /// <summary>Attack's private ModifyDamage, looked up once.</summary>
    private static readonly MethodInfo modify = AccessTools.Method(typeof(Attack), "ModifyDamage", [typeof(HitData), typeof(float)]);

    /// <summary>Parity with Attack.GenerateHitData on the weapon we were handed - item quality and
    /// world level, backstab, stagger, the hit's status effect - plus rolled skill and the vanilla
    /// ModifyDamage pass, then ModifyAttack under the given tags.</summary>
    public static HitData Make(Attack a, Character victim, Vector3 point, Vector3 dir, float damageFactor, HitTag tags)
    {
        // The attacker is read as a Humanoid from the Attack, so only humanoid attackers reach
        // this path.
        Humanoid me = a.m_character;
        ItemDrop.ItemData.SharedData item = a.m_weapon.m_shared;
        float skill = me.GetRandomSkillFactor(item.m_skillType);
        HitData hit = new()
        {
            m_toolTier = (short)item.m_toolTier,
            m_skillLevel = me.GetSkillLevel(item.m_skillType),
            m_itemLevel = (short)a.m_weapon.m_quality,
            m_itemWorldLevel = (byte)a.m_weapon.m_worldLevel,
            m_pushForce = item.m_attackForce * skill * a.m_forceMultiplier,
            m_backstabBonus = item.m_backstabBonus,
            m_staggerMultiplier = a.m_staggerMultiplier,
            m_dodgeable = item.m_dodgeable,
            m_blockable = item.m_blockable,
            m_skill = item.m_skillType,
            m_skillRaiseAmount = 0f,
            m_point = point,
            m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : me.transform.forward,
            m_hitType = me is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
            m_ranged = false,
        };
        hit.m_damage.Add(a.m_weapon.GetDamage());
        // A chance of 1 or more skips the roll; otherwise one random draw decides whether the
        // packet carries the effect.
        hit.m_statusEffectHash = item.m_attackStatusEffect != null && (item.m_attackStatusEffectChance >= 1f || UnityEngine.Random.value < item.m_attackStatusEffectChance)
            ? item.m_attackStatusEffect.NameHash() : 0;
        hit.SetAttacker(me);
        hit.m_hitCollider = victim != null ? victim.GetComponent<Collider>() : null;
        // Attack's own damage pass runs before the caller's factor, so the factor scales the
        // already modified damage.
        modify?.Invoke(a, [hit, skill]);
        // The factor applies once, after the vanilla pass, and is skipped at exactly 1 to avoid a
        // needless pass.
        if (!Mathf.Approximately(damageFactor, 1f)) hit.m_damage.Modify(damageFactor);
        // The tags are ambient only for the ModifyAttack call; the finally restores the previous
        // set even on a throw.
        HitTag mine = HitContext.Push(tags);
        try { me.GetSEMan().ModifyAttack(item.m_skillType, ref hit); }
        finally { HitContext.Pop(mine); }
        return hit;
    }

    /// <summary>ModifyAttack for a packet the native attack code did not build, tagged with where
    /// the hit came from.</summary>
    // The item argument is always the weapon or hand the hit came from. Without it a
    // shaped weapon reads its effects from whatever the hand holds by the time the
    // hit lands - someone else's weapon entirely when this one was thrown.
    public static void Outgoing(Character me, Character victim, HitData hit, ItemDrop.ItemData item, HitTag tags = HitTag.None)
    {
        if (me == null || hit == null) return;
        // A packet without a collider gets the victim's root collider, else the first one among
        // its children.
        if (hit.m_hitCollider == null && victim != null)
        {
            Collider c = victim.GetComponent<Collider>();
            if (c == null) c = victim.GetComponentInChildren<Collider>();
            hit.m_hitCollider = c;
        }
        HitTag mine = HitContext.Push(tags);
        // No weapon argument reads whatever the hand happens to be holding.
        ItemDrop.ItemData was = WeaponAffixes.Override;
        if (item != null) WeaponAffixes.Override = item;
        try { me.GetSEMan().ModifyAttack(hit.m_skill, ref hit); }
        finally { HitContext.Pop(mine); WeaponAffixes.Override = was; }
    }

    /// Damage a victim with a built packet, under the given tags.
    public static void Deliver(Character victim, HitData hit, HitTag tags)
    {
        // Dead or missing victims and empty packets are dropped silently.
        if (victim == null || hit == null || victim.IsDead()) return;
        // A just-spawned entity can expose its visual root before its ZNetView Awake has
        // registered its network view. Character.Damage is an RPC entry point; calling it
        // in that window indexes IsValid's null ZDO.
        if (victim.m_nview == null || !victim.m_nview.IsValid()) return;
        HitTag mine = HitContext.Push(tags);
        try { victim.Damage(hit); }
        finally { HitContext.Pop(mine); }
    }

    /// A player is hostile only when both sides have PvP on; any other character is hostile when
    /// the world says so, or when a player faces something that can be aggravated.
    public static bool Hostile(Character me, Character c) =>
        c != null && c != me && !c.IsDead() && (c.IsPlayer()
            ? me.IsPlayer() && me.IsPVPEnabled() && c.IsPVPEnabled()
            : BaseAI.IsEnemy(me, c) || (c.GetBaseAI() != null && c.GetBaseAI().IsAggravatable() && me.IsPlayer()));
}

/// <summary>What is in effect delivering the outgoing damage about to be announced. Set around
/// every secondary swing and derived hit, and read by everything that fires on it.</summary>
public static class HitContext
{
    [ThreadStatic] private static HitTag current;

    [ThreadStatic] public static int ActionOverride;

    /// <summary>The code path currently involved.</summary>
    public static HitTag Current => current;

    public static HitTag Push(HitTag t)
    {
        HitTag was = current;
        // Push ORs the bits into the ambient set, so a nested push keeps the outer tags; Pop with
        // the returned value undoes exactly this push.
        current |= t;
        return was;
    }

    public static HitTag Replace(HitTag t)
    {
        HitTag was = current;
        // Unlike Push, Replace drops every outer tag until Pop.
        current = t;
        return was;
    }

    public static void Pop(HitTag was) => current = was;

    /// <summary>Replaces origin tags while preserving ownership (Primary/Secondary).</summary>
    public static HitTag Derive(HitTag t)
    {
        HitTag was = current;
        // Ownership bits outside OriginMask survive; every origin bit is replaced by t.
        current = (current & ~HitTag.OriginMask) | t;
        return was;
    }

    public static HitSource SourceOf(WeaponProfile p, HitTag tags) =>
        p.Combat == CombatCategory.Spell
            ? HitSource.Spell
            : (tags & HitTag.Gem) != 0 ? HitSource.Secondary : HitSource.Attack;

    public const HitTag StrikeTags = HitTag.Strike | HitTag.StrikeCopy;
    public const HitTag BornTags = HitTag.Aftershock | HitTag.Spore | HitTag.Created
        | HitTag.Transferred | HitTag.Repeated | HitTag.Phantom | HitTag.Spectral
        | HitTag.Resonance | HitTag.Gem;
    /// A weapon's own projectile carries several bits, but an explosion launched from it
    /// is not itself a mine or an executing chained second.
    public const HitTag BlastCarried = HitTag.Mine | HitTag.ChainSecond;

    /// <summary>Ownership first, then the systems the tags name.</summary>
    public static Subjects Of(WeaponProfile p, HitSource source, bool secondary, bool projectile, bool charged, HitTag tags)
    {
        Subjects s = Subjects.Fighting(p);
        if (source == HitSource.Attack)
        {
            s.Add(Subject.Attack);
            s.Add(secondary ? Subject.Secondary : Subject.PrimaryAttack);
        }
        else if (source == HitSource.Spell) s.Add(Subject.Cast);
        if (projectile) s.Add(Subject.Projectile);
        if ((tags & HitTag.FirstLoadedShot) != 0) s.Add(Subject.FirstLoadedShot);
        if ((tags & HitTag.LastLoadedShot) != 0) s.Add(Subject.LastLoadedShot);
        if (charged) s.Add(Subject.ChargedAttack);
        if ((tags & HitTag.Slam) != 0) s.Add(Subject.Slam);
        if ((tags & HitTag.Aftershock) != 0) s.Add(Subject.Aftershock);
        if ((tags & HitTag.Repeated) != 0) s.Add(Subject.Repeated);
        if ((tags & HitTag.Phantom) != 0) s.Add(Subject.PhantomStrike);
        if ((tags & (HitTag.Strike | HitTag.StrikeCopy)) != 0) s.Add(Subject.Strike);
        if ((tags & HitTag.Area) != 0) s.Add(Subject.Area);
        AddSystems(ref s, tags);
        return s;
    }

    /// <summary>Construct/Echo/Mines join an attack or spell context; misc is deliberately absent.</summary>
    public static void AddSystems(ref Subjects s, HitTag tags)
    {
        if ((tags & (HitTag.Created | HitTag.LivingSteel)) != 0) s.Add(Subject.Construct);
        if ((tags & HitTag.Echo) != 0) s.Add(Subject.EchoStrike);
        if ((tags & HitTag.Mine) != 0) s.Add(Subject.Mines);
        if ((tags & HitTag.ChainSecond) != 0) s.Add(Subject.ChainSecond);
        if ((tags & HitTag.AmmoSwitched) != 0) s.Add(Subject.AmmoSwitched);
        if ((tags & HitTag.AmmoRepeated) != 0) s.Add(Subject.AmmoRepeated);
    }

    /// <summary>Like Except, keeping only the slots that name a damage type when typed is set,
    /// and only those that do not otherwise.</summary>
    public static Subjects ExceptTyped(Subjects ctx, bool typed, params Subjects[] covered)
    {
        return ctx.Slotted().Where(overs =>
        {
            bool one = false;
            foreach (Subject s in overs) if (SubjectGroups.Of(s) == SubjectGroup.DamageType) { one = true; break; }
            // A slot is kept only when its having a damage-type subject matches typed.
            if (one != typed) return false;
            // A slot fitted in full by any covered set is dropped.
            foreach (Subjects c in covered) if (c.FitsAll(overs)) return false;
            return true;
        });
    }

    /// <summary>Concrete damage plus Elemental or Physical.</summary>
    public static void AddType(ref Subjects s, DmgType t)
    {
        s.Add(DamageModel.SubjectOf(t));
        if (DamageModel.IsElemental(t)) s.Add(Subject.Elemental);
        if (DamageModel.IsPhysical(t)) s.Add(Subject.Physical);
    }

    /// <summary>Overwrites the masked bits of the ambient tags.</summary>
    public static void Set(HitTag mask, HitTag bits) => current = (current & ~mask) | (bits & mask);

    /// <summary>The subjects of a packet being built: a spell casts, an attack whose tags (Gem
    /// aside) name no derived copy attacks, anything else has no source.</summary>
    public static Subjects Building(WeaponProfile p, bool secondary, bool projectile, bool charged, HitTag tags)
    {
        HitSource source = p.Combat == CombatCategory.Spell ? HitSource.Spell
            : HitKinds.AttackTags(tags & ~HitTag.Gem, projectile) ? HitSource.Attack : HitSource.None;
        return Of(p, source, secondary, projectile, charged, tags);
    }

    /// <summary>The subjects of a packet, read from what the hit itself carries.</summary>
    public static Subjects Of(HitData hit) => Of(CriticalHits.WeaponOf(hit), CriticalHits.SourceOf(hit),
                                                CriticalHits.IsAlternative(hit), CriticalHits.IsProjectile(hit),
                                                CriticalHits.ChargeOf(hit) != null, CriticalHits.TagsOf(hit));

    /// <summary>The slots of a context that none of the covered sets fits.</summary>
    public static Subjects Except(Subjects ctx, params Subjects[] covered) =>
        ctx.Slotted().Where(overs => { foreach (Subjects c in covered) if (c.FitsAll(overs)) return false; return true; });
}

/// <summary>Which kind of hit a packet is.</summary>
public static class HitKinds
{
    public static bool IsDirect(HitData hit) =>
        hit != null && hit.m_hitType <= HitData.HitType.PlayerHit
        && (hit.HaveAttacker() || hit.m_hitType != HitData.HitType.Undefined);

    /// <summary>True for an attack's own packet and always false for every derived/repeated/phantom
    /// copy, including their explosions. This is the authority for copy-specific percentages.</summary>
    public static bool IsAttackHit(HitData hit)
    {
        // Bleed ticks are excluded first, before any per-hit lookup.
        if (!IsDirect(hit) || Combat.BleedTick || CriticalHits.SourceOf(hit) != HitSource.Attack) return false;
        if (Phantoms.Is(hit) || Combat.Echo.Is(hit) || Combat.Thorns.IsHit(hit) || AllyLinks.IsTransferred(hit)
            || ThrownWeapons.IsReturnDamage(hit) || ChargedAttacks.IsSplash(hit) || Knockback.IsPush(hit)) return false;
        // Ambient tags join the packet's own, so a copy built under a pushed context is rejected
        // even when its packet carries no tag.
        return AttackTags(CriticalHits.TagsOf(hit) | HitContext.Current,CriticalHits.IsProjectile(hit));
    }

    /// <summary>Damage the weapon itself delivered - Attack or Spell, not a copy.</summary>
    public static bool IsWeaponHit(HitData hit)
    {
        // Differs from IsAttackHit only in allowing Spell as well as Attack sources.
        if (!IsDirect(hit) || Combat.BleedTick || CriticalHits.SourceOf(hit) == HitSource.None) return false;
        if (Phantoms.Is(hit) || Combat.Echo.Is(hit) || Combat.Thorns.IsHit(hit) || AllyLinks.IsTransferred(hit)
            || ThrownWeapons.IsReturnDamage(hit) || ChargedAttacks.IsSplash(hit) || Knockback.IsPush(hit)) return false;
        return AttackTags(CriticalHits.TagsOf(hit) | HitContext.Current,CriticalHits.IsProjectile(hit));
    }

    /// No derived-copy tag, and a blast only on a projectile.
    public static bool AttackTags(HitTag tags, bool projectile) =>
        (tags & (HitTag.Aftershock | HitTag.Spore | HitTag.Created
            | HitTag.Transferred | HitTag.Repeated | HitTag.Phantom | HitTag.Spectral
            | HitTag.Resonance | HitTag.Gem)) == 0
        && ((tags & HitTag.Blast) == 0 || projectile);

    /// <summary>An attack's own melee blow and nothing of what came after it: no projectile,
    /// no blast, no slam.</summary>
    public static bool IsMeleeAttackHit(HitData hit)
    {
        if (!IsAttackHit(hit) || hit.m_ranged || CriticalHits.IsProjectile(hit)) return false;
        if (CriticalHits.WeaponOf(hit).Combat != CombatCategory.Melee) return false;
        return ((CriticalHits.TagsOf(hit) | HitContext.Current) & (HitTag.Blast | HitTag.Slam)) == 0;
    }
}
