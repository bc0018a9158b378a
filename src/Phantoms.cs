/*
 * Schedules and delivers delayed extra "phantom" strikes that follow the local player's melee
 * hits. OnHit turns one qualifying hit into several Pending entries, each due at a later time. The
 * Player.Update postfix picks a target and shows a ghost shortly before each entry is due, then
 * removes the entry and calls Strike, which builds a marked HitData and delivers it. Chaining
 * strikes are remembered in a weak table keyed by their HitData, so Continue can queue the next
 * generation when that copy lands. Optional delegate hooks can add strikes, reshape hits, force
 * targets, scale the radius or replace the visuals.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class Phantoms
{
    /// <summary>
    /// Sentinel written into m_skillLevel, together with no skill and a zero skill raise, so Is can
    /// tell generated hits from ordinary ones.
    /// </summary>
    const float Marker = -314162.25f;
    /// <summary>
    /// Scheduled strikes, both waiting and already ghost-shown. Enqueue caps the list at
    /// MaxPending, and only the Tick postfix drains it; death and shutdown clear it.
    /// </summary>
    static readonly List<Pending> pending = new();
    /// <summary>
    /// Maps each delivered copy back to its Pending entry without keeping the HitData alive, so
    /// Continue can read its chain data.
    /// </summary>
    static readonly ConditionalWeakTable<HitData, Pending> copies = new();
    /// <summary>
    /// Scratch lists reused by Pick; their contents are only meaningful during a single Pick call.
    /// </summary>
    static readonly List<Character> near = new();
    static readonly List<Character> pool = new();
    /// <summary>
    /// Count of delivered strikes; Crits counts those whose crit factor differed from 1.
    /// </summary>
    public static int Made;
    public static int Crits;

    /// <summary>
    /// Stagger multiplier of the last strike built, set just before delivery.
    /// </summary>
    public static float LastStagger;
    const int MaxPending = 96;

    /// <summary>
    /// Optional hook that returns extra strikes to add on a hit; negative results count as zero.
    /// </summary>
    public static Func<Character, HitData, StatSet, int> Extra;

    public static Action<Character, HitData, HitData, int> Shape;

    /// <summary>
    /// Optional target chooser that receives the hostile pool, plus the original target if it is
    /// alive or null otherwise; returning null falls back to a random pick.
    /// </summary>
    public static Func<Character, Character, List<Character>, Character> Choose;

    /// <summary>
    /// Optional radius multiplier, clamped to 0.05–4 in Radius.
    /// </summary>
    public static Func<float> Reach;

    /// <summary>
    /// Optional ghost display; returning true suppresses the default PhantomGhosts.Show.
    /// </summary>
    public static Func<ItemDrop.ItemData, Character, Character, Character,
        float, bool> Ghost;

    /// <summary>
    /// When set and returning true, Strike skips the weapon hit effect and the WaveFx cue.
    /// </summary>
    public static Func<bool> OwnImpact;

    /// <summary>
    /// True only when all three marker fields match what Copy writes.
    /// </summary>
    public static bool Is(HitData hit)
        => hit != null && hit.m_skill == Skills.SkillType.None
                       && hit.m_skillRaiseAmount == 0f
                       && hit.m_skillLevel == Marker;

    /// <summary>
    /// Stagger and damage are scaled by the phantom tunables, so a stagger of 0.5 with
    /// phantom.stagger at 2 gives 1.0.
    /// </summary>
    public static HitData Copy(HitData.DamageTypes damage, Character attacker,
        Vector3 point, Vector3 direction, float stagger)
    {
        var h = new HitData
        {
            m_damage = damage, m_point = point, m_dir = direction,
            m_dodgeable = true, m_blockable = true, m_backstabBonus = 1f,
            m_staggerMultiplier = stagger * Tunables.Of("phantom.stagger"),
            m_skill = Skills.SkillType.None, m_skillRaiseAmount = 0f,
            m_skillLevel = Marker,
            m_hitType = HitData.HitType.PlayerHit,
        };
        h.m_damage.Modify(Tunables.Of("phantom.damage"));
        h.SetAttacker(attacker);
        return h;
    }

    public static void Continue(Character target, HitData hit)
    {
        // Only a marked copy built from a chaining entry continues, and the next generation reuses
        // that entry's damage, source and odds.
        if (!Is(hit) || !copies.TryGetValue(hit, out var src) || !src.Chain
            || !ChargedAttacks.ValidTarget(target, hit)) return;
        Enqueue(src.Attack, target, src.AttackId, src.Generation + 1, src.Damage, src.Source,
            src.Stagger, src.Chance, src.Decay, chain: true);
    }

    static void Enqueue(Attack attack, Character target, int attackId, int generation,
        HitData.DamageTypes damage, HitData source, float stagger, float chance,
        float decay, bool chain, int extra = 0)
    {
        // The expected count shrinks each generation: chance 1.5 with decay 0.5 gives 1.5 at
        // generation 1 and 0.75 at generation 2, and Count then rounds it randomly.
        int count = Count(chance * Mathf.Pow(decay, generation - 1)) + Mathf.Max(0, extra);
        // Strikes are spaced after an initial delay: with a delay of 0.3 and an interval of 0.2,
        // three strikes fall at +0.3, +0.5 and +0.7 seconds.
        float wait = Tunables.Of("phantom.delay");
        float gap = Tunables.Of("phantom.interval");
        // Строки тултипа с шансом в несколько раз выше 1 копят множество
        // призраков и ударов — потолок всё же есть.
        for (int i = 0; i < count && pending.Count < MaxPending; i++)
        {
            // Around records the position now, so the search can still be centred there if the
            // original target later dies.
            pending.Add(new Pending
            {
                Attack = attack, Near = target, Around = target.transform.position, AttackId = attackId,
                Generation = generation, Damage = damage,
                Source = source, Stagger = stagger, Chance = chance, Decay = decay,
                Chain = chain, When = Time.time + wait + gap * i,
            });
        }
    }

    /// <summary>
    /// Always gives the whole part, plus one more with probability equal to the fraction: 2.3 gives
    /// 2, or 3 about 30% of the time. The 0.0001 tolerance stops float error from losing a strike
    /// on values just under a whole number.
    /// </summary>
    public static int Count(float chance)
    {
        if (chance <= 0f) return 0;
        int made = Mathf.FloorToInt(chance + 0.0001f);
        float leftover = chance - made;
        if (leftover > 0.0001f && UnityEngine.Random.value < leftover) made++;
        return made;
    }

    public static void OnHit(Character target, HitData hit, StatSet s)
    {
        if (s == null || target == null || hit == null) return;
        if (!HitKinds.IsMeleeAttackHit(hit)) return;
        if (!ChargedAttacks.ValidTarget(target, hit)) return;
        var subjects = HitContext.Of(hit);
        float chance = s.Get(Stat.PhantomStrikeChance, subjects);
        // Zero chance still continues when Extra is set, because the hook may add strikes.
        if (chance <= 0f && Extra == null) return;
        var me = Player.m_localPlayer;
        // Falls back to the previous attack when none is current; the attack must belong to the
        // local player and have a weapon.
        var body = me?.m_currentAttack ?? me?.m_previousAttack;
        if (body == null || body.m_weapon == null || body.m_character != me) return;
        int added = 0;
        if (Extra != null) added = Mathf.Max(0, Extra(target, hit, s));
        if (chance <= 0f && added <= 0) return;
        bool chain = s.Get(Stat.PhantomStrikeChain, subjects) > 0f;
        // Decay is 1 without chaining; generation 1 ignores it either way, since decay to the
        // power 0 is 1.
        float decay = chain
            ? s.MulOf(Stat.ProcChainChancePct, Subjects.Of(Subject.PhantomStrike))
            : 1f;

        // Multipliers of 100 or more are replaced with the fixed Effects.StaggerShare.
        float stagger = hit.m_staggerMultiplier >= 100f
            ? Effects.StaggerShare : hit.m_staggerMultiplier;
        var won = CriticalHits.WeaponOf(hit);
        bool alt = CriticalHits.IsAlternative(hit);
        // The stagger increase is computed once plainly and once under the Phantom tag, and
        // stagger is rescaled by their ratio. For example, 1.2 plainly and 1.5 tagged multiplies
        // stagger by 1.25. The 0.01 floor keeps the divisor above zero.
        float bare = Mathf.Max(0.01f,
            1f + Effects.StaggerInc(won, s, alt, hit.m_damage));
        // The finally block restores the previous tag even if StaggerInc throws.
        HitTag prev = HitContext.Push(HitTag.Phantom);
        float fat;
        try
        {
            fat = 1f + Effects.StaggerInc(won, s, alt, hit.m_damage);
        }
        finally { HitContext.Pop(prev); }
        stagger *= Mathf.Max(0f, fat) / bare;
        var grade = hit.m_damage;
        float beat = CriticalHits.CritFactorOf(hit);
        // Divides out the source hit's crit factor so each phantom starts from base damage and
        // rolls its own crit in Strike; a factor of 2 halves the damage.
        if (beat > 0f && !Mathf.Approximately(beat, 1f)) grade.Modify(1f / beat);
        Enqueue(body, target, CriticalHits.AttackOf(hit), 1, grade, hit, stagger, chance,
            decay, chain, added);
    }

    /// <summary>
    /// Gathers hostile, non-teleporting characters within Radius of the living original target, or
    /// of its recorded position. Choose decides first, otherwise the pick is uniformly random;
    /// returns null when none qualify.
    /// </summary>
    static Character Pick(Character me, Pending p)
    {
        var around = p.Near != null && !p.Near.IsDead()
            ? p.Near.transform.position : p.Around;
        near.Clear(); pool.Clear();
        AreaReach.InRange(around, Radius(), near);
        foreach (var other in near)
            if (HitBuilder.Hostile(me, other) && !other.IsTeleporting()) pool.Add(other);
        if (pool.Count == 0) return null;
        if (Choose != null)
        {
            var forced = Choose(me, p.Near != null && !p.Near.IsDead() ? p.Near : null, pool);
            if (forced != null) return forced;
        }
        return pool[UnityEngine.Random.Range(0, pool.Count)];
    }

    /// <summary>
    /// Reports whether the target picked at ghost time is alive, hostile, not teleporting and still
    /// within Radius of the search centre.
    /// </summary>
    static bool Still(Character me, Pending p)
    {
        var target = p.Target;
        if (target == null || target.IsDead() || target.IsTeleporting()
            || !HitBuilder.Hostile(me, target)) return false;
        var around = p.Near != null && !p.Near.IsDead()
            ? p.Near.transform.position : p.Around;
        float radius = Radius();
        return (target.transform.position - around).sqrMagnitude <= radius * radius;
    }

    static float Radius()
    {
        float raw = Tunables.Of("phantom.radius");
        if (Reach != null) raw *= Mathf.Clamp(Reach(), 0.05f, 4f);
        return raw;
    }

    static void Strike(Pending p)
    {
        var body = p.Attack;
        var character = body?.m_character;
        if (character == null || character.IsDead() || body.m_weapon == null) return;
        // Keeps the ghost's target when it is still valid so the shown ghost and the real hit
        // agree; otherwise picks again.
        var target = Still(character, p) ? p.Target : Pick(character, p);
        if (target == null) return;

        var dir = target.GetCenterPoint() - character.GetCenterPoint();
        // The impact point is pulled back from the target's centre toward the attacker by its
        // radius, at most 0.6.
        var at = target.GetCenterPoint()
                 - dir.normalized * Mathf.Min(target.GetRadius(), 0.6f);
        var hit = Copy(p.Damage, character, at, dir.normalized, p.Stagger);
        float tcrit = CriticalHits.PhantomCrit(target, p.Source, Progress.Current?.Stats);
        // Any factor other than 1 counts as a crit and scales the damage.
        if (!Mathf.Approximately(tcrit, 1f)) { hit.m_damage.Modify(tcrit); Crits++; }
        LastStagger = hit.m_staggerMultiplier;
        // Registered before delivery so Continue can find this entry when the copy lands.
        copies.Add(hit, p);
        Shape?.Invoke(target, hit, p.Source, p.AttackId);
        if (OwnImpact == null || !OwnImpact())
        {
            body.m_weapon.m_shared.m_hitEffect.Create(at, Quaternion.identity,
                null, 1f, -1, character.GetZDOID());
            WaveFx.Play(WaveFx.Cue.Phantom, at, dir, 0.8f);
        }
        HitBuilder.Deliver(target, hit, HitTag.Phantom);
        Made++;
        Link.Count("mech.phantom", 1);
        Spread(p, character, target, tcrit);
    }

    static void ShowGhost(Pending q, Character me)
    {
        if (Ghost != null && Ghost(q.Attack.m_weapon, me, q.Target, q.Near, q.When)) return;
        PhantomGhosts.Show(q.Attack.m_weapon, me, q.Target, q.When);
    }

    /// <summary>
    /// True only for phantom copies whose HitFlags include bit 24.
    /// </summary>
    public static bool Builds(HitData hit)
        => Is(hit) && (HitFlags.Of(hit) & (1 << 24)) != 0;

    /// <summary>
    /// One scheduled strike: its origin, damage and chain odds, its due time, and the target picked
    /// when its ghost was shown.
    /// </summary>
    sealed class Pending
    {
        public Attack Attack;
        public Character Near;
        public Vector3 Around;
        public int AttackId;
        public int Generation;
        public HitData.DamageTypes Damage;
        public HitData Source;
        public float Chance;
        public float Decay;
        public float When;
        public float Stagger;
        public bool Chain;
        public bool Shown;   // призрак уже отщёлкнут.
        /// <summary>
        /// Set by Tick at ghost time; null until then or when no target was found.
        /// </summary>
        public Character Target;
    }

    [HarmonyPatch(typeof(Player), "Update")]
    static class Tick
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || pending.Count == 0) return;
            // Walks backwards so removing an entry does not shift the entries not yet visited.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                // Skips indexes left past the end if work inside the loop shortened the list.
                if (i >= pending.Count) continue;
                // About 0.16 seconds before a strike is due, its target is picked and its ghost
                // shown; Shown makes this happen once.
                if (!pending[i].Shown
                    && Time.time >= pending[i].When - 0.16f)
                {
                    var q = pending[i];
                    q.Shown = true;
                    try
                    {
                        var character = q.Attack?.m_character;
                        if (character != null && !character.IsDead() && q.Attack.m_weapon != null)
                        {
                            q.Target = Phantoms.Pick(character, q);
                            if (q.Target != null) Phantoms.ShowGhost(q, character);
                        }
                    }
                    catch (Exception exception) { Guard.Report("призрак фантомного удара", exception); }
                }
                if (Time.time < pending[i].When) continue;
                var p = pending[i];
                pending.RemoveAt(i);
                // The Phantom tag and the action override wrap only Strike and are restored in
                // finally, so later hits are untouched even if Strike throws.
                var prev = HitContext.Push(HitTag.Phantom);
                int prevAction = HitContext.ActionOverride;
                HitContext.ActionOverride = p.AttackId;
                try { Phantoms.Strike(p); }
                catch (Exception exception) { Guard.Report("фантомный удар", exception); }
                finally { HitContext.Pop(prev); HitContext.ActionOverride = prevAction; }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class Death
    {
        static void Prefix(Player __instance)
        {
            // Only the local player's death drops pending strikes.
            if (__instance == Player.m_localPlayer) pending.Clear();
        }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    static class ExitWorld
    {
        static void Prefix() => pending.Clear();
    }
}
