using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace PassiveTree;

// - Aftershock and ground strike.
public static class Aftershock
{
    public static float LastRadius;
    public static float TestChance;

    /// <summary>
    /// Asked before a slam rolls; a claimer that answers true has taken the aftershock over.
    /// </summary>
    public static Func<Attack, StatSet, Vector3, bool> Claim;

    public static int Erupted, Repeated, LastStruck;
    public static string Last = "";
    public static string LastCharged = "";

    // A blow counts once, whatever it hits: the aftershock is one burst, and the later cleaves
    // of the arc are not new blows to roll again.
    static readonly List<int> spent = new();

    /// <summary>
    /// Id zero stands for no blow and is never marked spent.
    /// </summary>
    static bool Spent(int id) { return id != 0 && spent.Contains(id); }
    static void Spend(int id)
    {
        if (id == 0) return;
        spent.Add(id);
        // Only the last 64 blow ids are remembered; an older id could roll again.
        if (spent.Count > 64) spent.RemoveAt(0);
    }

    /// <summary>
    /// Bursts waiting for their time; drained by the local player's update.
    /// </summary>
    static readonly List<Pending> pending = new();
    static readonly Collider[] buffer = new Collider[96];

    // Pillars and the like carry health but no Character.
    static readonly Collider[] things = new Collider[128];

    sealed class Pending
    {
        public Attack Attack;
        public Vector3 At;
        public float When;
        public float Radius;
        public int AttackId;

        // A repeat burst is not rolled for: one blow answers with one repeat, at most.
        public bool Repeat;

        public float Factor = 1f;
        public bool Quake;

        // Whether this burst may roll a repeat at all.
        public bool Answers = true;
    }

    public static void Roll(Attack a, StatSet s, Vector3 at)
    {
        // A reverberation is one burst, singular: it cannot start another, and a hit with no
        // stats behind it rolls nothing either.
        if (s == null || (HitContext.Current & (HitTag.Aftershock | HitTag.Repeated)) != 0) return;
        if (Claim != null && Claim(a, s, at)) return;

        var chance = RollChance(a, s);

        Last = "slam roll: attack " + Series.CurrentAttack
               + ", chance " + chance.ToString("0.##")
               + ", spent " + Spent(Series.CurrentAttack);
        // The slam radius already carries the weapon's area bonus, so Grow adds only the
        // aftershock share.
        Initial(a, s, at, Series.CurrentAttack, chance, a.m_attackRayWidth, true);
    }

    /// <summary>The aftershock chance a slam rolls with.</summary>
    public static float RollChance(Attack a, StatSet s)
    {
        var chance = s.Get(Stat.AftershockChance)
                     + s.Get(Stat.AftershockChance, Subjects.Of(Subject.Slam).Slotted())
                     + TestChance;

        if (ChargedAttacks.Current != null)
        {
            var charged = Subjects.Fighting(WeaponAffixes.For(a));
            charged.Add(Subject.Attack);
            charged.Add(Subject.Slam);
            charged.Add(Subject.ChargedAttack);
            chance += s.Get(Stat.AftershockChance, charged.Require(Subject.ChargedAttack));
        }
        return chance;
    }

    /// <summary>A slam's radius grown by the aftershock's own share of area.</summary>
    public static float GrownRadius(Attack a, StatSet s, float baseRadius) { return baseRadius * Grow(a, s, true); }

    /// <summary>
    /// Queues a burst that is not rolled for: it erupts `delay` seconds from now, for `factor` of
    /// the blow's damage. A quake burst shows the quake's shock; `repeats` lets it roll a repeat.
    /// </summary>
    public static void Queue(Attack a, Vector3 at, float delay, float radius, float factor, bool quake, bool repeats)
    {
        if (a == null) return;
        LastRadius = radius;
        pending.Add(new Pending
        {
            Attack = a, At = at, When = Time.time + delay, Radius = radius, AttackId = Series.CurrentAttack,
            Factor = factor, Quake = quake, Answers = repeats
        });
    }

    // A hit that broke armour: nobody rolls twice on one blow, and the burst rises where the
    // target stood.
    public static void OnBrokenArmour(Character target, HitData hit, StatSet s)
    {
        if (s == null || target == null || hit == null || target.IsDead()) return;

        Last = "echo: source " + CriticalHits.SourceOf(hit) + ", tags " + (CriticalHits.TagsOf(hit) | HitContext.Current)
               + ", broken " + Corrosion.On(target).ToString("0.##")
               + ", attack " + CriticalHits.AttackOf(hit);

        if (CriticalHits.SourceOf(hit) != HitSource.Attack) return;
        if (((CriticalHits.TagsOf(hit) | HitContext.Current) & (HitTag.Aftershock | HitTag.Repeated))
            != 0) return;
        // Only a fully broken armour, at one or more, answers.
        if (Corrosion.On(target) < 1f) return;

        var id = CriticalHits.AttackOf(hit);
        if (Spent(id)) return;

        var subs = HitContext.Of(hit);
        subs.Add(Subject.Attack);

        subs.Add(Subject.VsArmourBroken);

        var chance = s.Get(Stat.AftershockChance, subs.Require(Subject.VsArmourBroken).On(Trigger.Hit));
        Last += ", chance " + chance.ToString("0.##");

        if (chance <= 0) return;

        // The burst is the local player's current or last attack.
        var charging = Player.m_localPlayer;
        var attack = charging?.m_currentAttack ?? charging?.m_previousAttack;
        if (attack == null || attack.m_weapon == null) return;

        Initial(attack, s, target.transform.position, id, chance,
            Mathf.Max(attack.m_attackRayWidth, Tunables.Of("slam.ground-radius")), false);
    }

    // A charge that lands aftershocks around the enemy it hit.
    public static void OnCharged(Character target, HitData hit, StatSet s)
    {
        if (hit != null)
            LastCharged = "hit: charged " + (CriticalHits.ChargeOf(hit) != null)
                          + ", source " + CriticalHits.SourceOf(hit)
                          + ", tags " + CriticalHits.TagsOf(hit)
                          + ", attack " + CriticalHits.AttackOf(hit)
                          + ", spent " + Spent(CriticalHits.AttackOf(hit));

        if (s == null || target == null || hit == null || target.IsDead() || CriticalHits.ChargeOf(hit) == null) return;
        if (CriticalHits.SourceOf(hit) != HitSource.Attack) return;

        if (((CriticalHits.TagsOf(hit) | HitContext.Current)
             & (HitTag.Aftershock | HitTag.Repeated | HitTag.Echo)) != 0) return;

        // A second attack never sets off a charged burst.
        if (((CriticalHits.TagsOf(hit) | HitContext.Current) & HitTag.SecondAttack) != 0) return;

        var id = CriticalHits.AttackOf(hit);
        if (Spent(id)) return;

        var subs = HitContext.Of(hit);
        subs.Add(Subject.Attack);

        var chance = s.Get(Stat.AftershockChance, subs.Require(Subject.ChargedAttack));
        LastCharged += ", chance " + chance;

        if (chance <= 0) return;

        var me = Player.m_localPlayer;
        var attack = me?.m_currentAttack ?? me?.m_previousAttack;
        if (attack == null || attack.m_weapon == null) return;
        // A chance may yield several bursts; they are queued one delay apart, the first after one
        // delay.
        var count = Phantoms.Count(chance);

        if (count <= 0) return;
        // The blow is spent only once at least one burst is certain.
        Spend(id);

        var radius = Mathf.Max(attack.m_attackRayWidth, Tunables.Of("slam.ground-radius"))
            * Grow(attack, s, false);
        LastRadius = radius;
        var delay = Tunables.Of("aftershock.delay");
        for (var n = 0; n < count; n++)
            pending.Add(new Pending
            {
                Attack = attack, At = target.transform.position,
                When = Time.time + delay * (n + 1), Radius = radius, AttackId = id
            });
    }

    static void Initial(Attack a, StatSet s, Vector3 at, int attackId, float chance,
        float baseRadius, bool grown)
    {
        if (a == null || chance <= 0 || Spent(attackId)) return;
        // A chance at or above one always succeeds; the blow is spent only after a roll succeeds.
        if (UnityEngine.Random.value >= Mathf.Clamp01(chance)) return;
        Spend(attackId);

        var radius = baseRadius * Grow(a, s, grown);
        LastRadius = radius;
        pending.Add(new Pending
        {
            Attack = a, At = at, When = Time.time + Tunables.Of("aftershock.delay"), Radius = radius,
            AttackId = attackId
        });
    }

    static float Grow(Attack a, StatSet s, bool grown)
    {
        if (s == null) return 1f;

        // With grown, the attack's width already carries the weapon's own area, so only the
        // aftershock's share is added.
        var mine = Subjects.Fighting(WeaponAffixes.For(a));
        mine.Add(Subject.Attack);

        if (Slams.IsSlam(a)) mine.Add(Subject.Slam);
        if (a?.m_character != null && SecondaryAttacks.IsCurrent(a.m_character)) mine.Add(Subject.AltAttack);

        var flavour = mine;
        flavour.Add(Subject.Aftershock);

        var factor = Blasts.AreaFactor(s, flavour);

        if (!grown) return factor;

        // Dividing by the weapon-only factor keeps its share from counting twice: factors of 1.5
        // with the aftershock and 1.2 without give 1.25. The divisor is floored at 0.1.
        return factor / Mathf.Max(0.1f, Blasts.AreaFactor(s, mine));
    }

    static void Erupt(Pending p)
    {
        var a = p.Attack;
        var me = a?.m_character;
        // A burst whose attacker died or lost the weapon fizzles silently.
        if (me == null || me.IsDead() || a.m_weapon == null) return;

        Erupted++;
        if (p.Repeat) Repeated++;
        PassiveTree.Link.Count(p.Repeat ? "mech.aftershock.repeat" : "mech.aftershock");

        // A replay must not roll again, and a repeat not even once.
        var tags = p.Repeat ? HitTag.Aftershock | HitTag.Repeated : HitTag.Aftershock;

        try { WaveFx.Area(p.Quake ? WaveFx.Cue.QuakeShock : WaveFx.Cue.Aftershock, p.At, Vector3.up, p.Radius); }
        catch (Exception e) { Guard.Report("эффект афтершока", e); }

        var n = Physics.OverlapSphereNonAlloc(p.At, p.Radius, buffer, Attack.m_attackMaskCharacters,
            QueryTriggerInteraction.UseGlobal);
        var seen = new HashSet<Character>();

        void Strike(Character u)
        {
            // Each character is struck at most once per burst, even if it is found by both sphere
            // queries.
            if (u == null || !seen.Add(u) || !HitBuilder.Hostile(me, u) || !AreaReach.Reaches(p.At, u, null)) return;
            if (a.m_weapon.m_shared.m_dodgeable && u.IsDodgeInvincible()) return;

            // Pulled from the burst's centre rather than from the attacker.
            var dir = u.transform.position - p.At;
            dir.y = 0;
            MovementOps.PullFrom(p.At);
            HitData h;
            try { h = HitBuilder.Make(a, u, u.GetCenterPoint(), dir, p.Factor, tags); }
            finally { MovementOps.PullFromAttacker(); }
            HitBuilder.Deliver(u, h, tags);
            LastStruck++;
        }

        LastStruck = 0;
        for (var i = 0; i < n; i++)
            Strike(buffer[i] != null ? Projectile.FindHitObject(buffer[i])?.GetComponent<Character>() : null);

        // A foe outside the character layer is not missed, and nor is a structure, which has
        // health but no Character to hold it.
        var things2 = Physics.OverlapSphereNonAlloc(p.At, p.Radius, things, Attack.m_attackMask, QueryTriggerInteraction.UseGlobal);

        // Several colliders make one structure, and each structure is struck once, at its own
        // nearest point.
        var struck = new HashSet<GameObject>();

        for (var i = 0; i < things2; i++)
        {
            var root = things[i] != null ? Projectile.FindHitObject(things[i]) : null;
            if (root == null || root == me.gameObject || !struck.Add(root)) continue;

            var c = root.GetComponent<Character>();
            if (c != null) { Strike(c); continue; }
            // Building pieces are never damaged by an aftershock.
            if (root.GetComponent<WearNTear>() != null) { continue; }

            // An object whose network view is no longer valid is left alone.
            var nv = root.GetComponent<ZNetView>();
            if (nv != null && !nv.IsValid()) { continue; }

            var dmg = root.GetComponent<IDestructible>();
            if (dmg == null) continue;

            // ClosestPoint needs a convex collider, so a concave mesh answers with its bounds
            // instead.
            var point = things[i] is MeshCollider { convex: false }
                ? things[i].ClosestPointOnBounds(p.At)
                : things[i].ClosestPoint(p.At);

            var dir = point - p.At;
            dir.y = 0;
            var h = HitBuilder.Make(a, null, point, dir, p.Factor, tags);
            h.m_hitCollider = things[i];

            var was = HitContext.Push(tags);
            try { dmg.Damage(h); }
            finally { HitContext.Pop(was); }
        }

        CreatedTargets.HitArea(me as Player, p.At, p.Radius, tags);

        // A repeat never queues another repeat.
        if (p.Repeat || !p.Answers) return;
        var stats = Progress.Current?.Stats;
        var repeatSubjects = Subjects.Of(Subject.Aftershock);
        repeatSubjects.AddAll(Subjects.Fighting(WeaponAffixes.For(a)));
        var repeat = stats == null ? 0f
            : stats.Get(Stat.RepeatChance, repeatSubjects);

        if (repeat <= 0 || UnityEngine.Random.value >= Mathf.Clamp01(repeat)) return;

        pending.Add(new Pending
        {
            Attack = a, At = p.At, Radius = p.Radius, AttackId = p.AttackId, Repeat = true,
            Factor = p.Factor, Quake = p.Quake,
            When = Time.time + Tunables.Of("aftershock.delay")
        });
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static class Tick
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || pending.Count == 0) return;

            // Iterated in place: erupting may queue a repeat of its own.
            for (var i = pending.Count - 1; i >= 0; i--)
            {
                // Guards against the list having shrunk during the loop.
                if (i >= pending.Count || Time.time < pending[i].When) continue;
                var p = pending[i];
                pending.RemoveAt(i);
                var was = HitContext.Push(p.Repeat ? HitTag.Aftershock | HitTag.Repeated : HitTag.Aftershock);

                var attack = HitContext.ActionOverride;
                // Hits made during the burst are credited to the blow that queued it; the previous
                // override is restored afterwards.
                HitContext.ActionOverride = p.AttackId;
                try { Erupt(p); }
                catch (Exception e) { Guard.Report("афтершок", e); }
                finally { HitContext.Pop(was); HitContext.ActionOverride = attack; }
            }
        }
    }

    // Nothing queued in one world erupts in the next.
    [HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    static class ExitWorld
    {
        static void Prefix()
        {
            pending.Clear();
            spent.Clear();
        }
    }
}
