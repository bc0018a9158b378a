using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Удар серией - базовая атака выходит в виде очереди дополнительных
/// ударов, а не одним ударом.
/// </summary>
public static class Strikes
{
    static readonly List<Queue> queues = new();
    static readonly List<Character> near = new();

    /// <summary>Для свода в дереве: сколько ударов доставлено всего.</summary>
    public static int Made;

    /// <summary>
    /// Атака, чей двойной крит пришёл раньше, чем её серия встала в очередь.
    /// Ключ - номер атаки.
    /// </summary>
    static int pendingDouble;

    static StatSet S => Progress.Current?.Stats;

    /// <summary>
    /// Серия только у вертикального замаха.
    /// </summary>
    public static bool IsStrikeSwing(Attack.AttackType t) => t == Attack.AttackType.Vertical;

    static bool Eligible(Attack a) => a != null
                                      && a.m_character == Player.m_localPlayer
                                      && !Slams.IsSlam(a)
                                      && IsStrikeSwing(a.m_attackType)
                                      && CombatCategories.For(a) == CombatCategory.Melee
                                      // Жезлы к серии не относятся.
                                      && WeaponAffixes.For(a).Kind != WeaponKind.Scepters
                                      // Свой удар эху - не начинает новой серии.
                                      && !Echoes.Claims(a);

    /// <summary>
    /// Двойной крит серии: удваивает число ударов её очереди один раз.
    /// <paramref name="attackId"/> - номер атаки; если её серии ещё нет,
    /// запоминаем его до появления серии.
    /// </summary>
    public static void Critical(HitData hit, int attackId, HitTag tags)
    {
        // Only strike and strike-copy hits with a nonzero attack id can double.
        if ((tags & (HitTag.Strike | HitTag.StrikeCopy)) == 0 || attackId == 0)
            return;
        var reserve = S;
        if (reserve == null || !reserve.Has(Stat.StrikeCritDouble))
            return;
        // When Smite takes the critical, the series is not doubled.
        if (Smite.Critical(attackId))
            return;

        foreach (var existing in queues)
            if (existing.AttackId == attackId && !existing.Doubled)
            {
                existing.Total = Doubled(existing.Total, ref existing.Doubled);
                WaveFx.Play(WaveFx.Cue.StrikeContact, hit.m_point, Vector3.up, 1.3f);
                return;
            }

        // Серия этого выстрела возникнет позже. Запоминаем -
        // серия этой же атаки возьмёт свой удар целым.
        pendingDouble = attackId;
    }

    /// <summary>
    /// Забрать отложенный двойной крит этой атаки. Разовый: второго двойного
    /// крита в серии не бывает.
    /// </summary>
    internal static bool TakeCritical(int attackId)
    {
        if (attackId == 0 || pendingDouble != attackId)
            return false;
        pendingDouble = 0;
        return true;
    }

    /// <summary>
    /// Doubles at most once per flag: 3 becomes 6, and a later call still returns 6.
    /// </summary>
    public static int Doubled(int total, ref bool doubled)
    {
        if (doubled)
            return total;
        doubled = true;
        return total * 2;
    }

    /// <summary>Поставить новую серию на этот выстрел, если у предмета есть.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    static class Swing
    {
        /// <summary>
        /// Runs early so the Strike tag is on the context before other patches see the swing.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static void Prefix(Attack __instance, out HitTag __state)
        {
            // Серия - выстрел; ее удары помечаются уже в OnAttackTrigger серии.
            __state = HitContext.Current;
            if (Eligible(__instance))
                HitContext.Push(HitTag.Strike);
        }

        [HarmonyPriority(Priority.Low)]
        static void Postfix(Attack __instance)
        {
            if (!Eligible(__instance))
                return;

            var set = Strikes.S;
            if (set == null)
                return;

            var subject = HitContext.Of(WeaponAffixes.For(__instance), HitSource.Attack,
                SecondaryAttacks.Secondary(__instance), tags: HitTag.Strike);
            // Extra strikes come on top of the base swing. With zero or fewer, no series starts.
            var extra = Discrete.Count(set.Get(Stat.ExtraStrikes, subject));
            if (extra <= 0)
                return;

            // Враги, задетые этим взмахом: первый - опорная цель серии.
            Character first = null;
            var hit = new HashSet<Character>();
            foreach (var c in Blasts.Struck)
                if (c != null && HitBuilder.Hostile(__instance.m_character, c))
                {
                    hit.Add(c);
                    if (first == null) first = c;
                }
            // A swing that hits no hostile character starts no series.
            if (first == null)
                return;

            var attackId = Series.CurrentAttack;

            // Одна связка - две очереди были бы двойным уроном.
            foreach (var existing in queues)
                if (existing.AttackId == attackId && existing.Attack == __instance)
                    return;

            queues.Add(new Queue
            {
                Attack = __instance,
                AttackId = attackId,
                Total = extra,
                Focus = set.Has(Stat.StrikeFocusFire),
                First = first,
                Hit = hit,
                Next = Time.time + Tunables.Of("strike.interval")
            });
        }

        static void Finalizer(HitTag __state) => HitContext.Pop(__state);
    }

    /// <summary>Доставка очереди.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static class Tick
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || queues.Count == 0)
                return;

            // Walks backwards so that RemoveAt does not skip the next queue.
            for (var i = queues.Count - 1; i >= 0; i--)
            {
                var q = queues[i];
                if (q.Done >= q.Total)
                {
                    queues.RemoveAt(i);
                    continue;
                }
                // Delivers at most one strike per queue each frame, spaced by strike.interval.
                if (Time.time < q.Next)
                    continue;

                q.Next = Time.time + Tunables.Of("strike.interval");

                var tag = HitContext.Push(HitTag.StrikeCopy);
                HitContext.ActionOverride = q.AttackId;
                try
                {
                    Step(q);
                }
                catch (System.Exception ex)
                {
                    Guard.Report("страйк", ex);
                    // A failing step ends its queue so the same error does not repeat every frame.
                    q.Done = q.Total;
                }
                finally
                {
                    HitContext.Pop(tag);
                    // Reset after each step, so the override only covers hits made inside Step.
                    HitContext.ActionOverride = 0;
                }
            }
        }
    }

    /// <summary>При выходе из мира очередь и отложенный крит сбрасываются.</summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    static class ExitWorld
    {
        static void Prefix()
        {
            queues.Clear();
            pendingDouble = 0;
        }
    }

    sealed class Queue
    {
        public Attack Attack;
        public Character First;
        public float Next;

        /// <summary>Атака, чьи удары растянуты: ключ для знаков уязвимости.</summary>
        public int AttackId;
        /// <summary>
        /// Done counts delivered strikes, and the queue is removed once Done reaches Total. Setting
        /// Done to Total ends it early.
        /// </summary>
        public int Total, Done;

        /// <summary>
        /// Число ударов серии уже удвоено двойным критом.
        /// </summary>
        public bool Doubled;
        public bool Focus;

        /// <summary>
        /// Targets already struck. Seeded with the swing's own hits, so non-focus strikes go to new
        /// enemies.
        /// </summary>
        public HashSet<Character> Hit = new();
    }

    static void Step(Queue q)
    {
        var me = q.Attack?.m_character;
        if (me == null || me.IsDead() || q.Attack.m_weapon == null)
        {
            q.Done = q.Total;
            return;
        }

        // Отложенный двойной крит этой атаки забирается первым же шагом серии.
        if (pendingDouble == q.AttackId && !q.Doubled && (S?.Has(Stat.StrikeCritDouble) ?? false))
        {
            q.Total = Doubled(q.Total, ref q.Doubled);
            pendingDouble = 0;
        }

        Character target;
        var scale = 1f;
        if (q.Focus)
        {
            target = q.First;
            // Focus fire stays on the first target and ends the whole series once that target is
            // dead, no longer hostile or out of reach.
            if (target == null || target.IsDead() || !HitBuilder.Hostile(me, target) || Far(me, target))
            {
                q.Done = q.Total;
                return;
            }
            scale = Tunables.Of("strike.focus-damage");
        }
        else
        {
            target = Pick(me, q);
            if (target == null)
            {
                q.Done = q.Total;
                return;
            }
        }

        q.Hit.Add(target);

        var shooter = me.GetCenterPoint();
        var dir = target.GetCenterPoint() - shooter;
        // Точка удара - на поверхности цели со стороны атакующего.
        var far = Mathf.Min(target.GetRadius(), 0.6f);
        var point = target.GetCenterPoint() - dir.normalized * far;

        var hit = HitBuilder.Make(q.Attack, target, point, dir, scale, HitTag.StrikeCopy);

        q.Attack.m_weapon.m_shared.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, me.GetZDOID());
        WaveFx.Play(WaveFx.Cue.StrikeContact, point, dir, 0.7f);

        // Hit effects are spawned before delivery, so they show even if the hit is absorbed.
        HitBuilder.Deliver(target, hit, HitTag.StrikeCopy);

        q.Done++;
        Made++;
    }

    static bool Far(Character me, Character c) =>
        Vector3.Distance(me.transform.position, c.transform.position) > Tunables.Of("strike.reach") + c.GetRadius();

    static Character Pick(Character me, Queue q)
    {
        near.Clear();
        // Рядом с уже побывавшей целью, а без неё - рядом с атакующим.
        var anchor = q.First != null ? q.First.transform.position : me.transform.position;
        AreaReach.InRange(anchor, Tunables.Of("strike.radius"), near);

        Character best = null;
        var bestD = float.MaxValue;
        foreach (var c in near)
        {
            // Skips targets already hit, non-hostile ones, and ones beyond reach from the
            // attacker, even when they are inside the search radius.
            if (q.Hit.Contains(c) || !HitBuilder.Hostile(me, c) || Far(me, c))
                continue;
            // Closest to the anchor wins. Squared distance keeps the same order without a square
            // root.
            var d = (c.transform.position - anchor).sqrMagnitude;
            if (d < bestD)
            {
                bestD = d;
                best = c;
            }
        }

        return best;
    }

}
