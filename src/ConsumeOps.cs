using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using System.Runtime.CompilerServices;
using static PassiveTree.Progress;

namespace PassiveTree
{
    // what the tree's Consume stat does, per target kind.
    public static class ConsumeOps
    {
        public static int Consumed;       // debuffs consumed this session, for the diagnostic
        public static float LastLanded;   // the wound the last consumption put back

        // after the swing: corrosion and bleeding on the target may be used up by a qualifying strike of
        // the local player, read for the weapon's kind.
        public static void Hit(Character target, HitData hit, StatSet s)
        {
            // Only the local player's own hits take part. Any other attacker, or a missing target,
            // hit or stat set, leaves the hit untouched.
            if (!target || hit == null || s == null || hit.GetAttacker() != Player.m_localPlayer) return;
            Subject kind = Subjects.OfKind(WeaponAffixes.KindForSkill(hit.m_skill));

            // a spent command charge is added to the strike as the first element the tree grants it.
            if (UniqueOps.SpentCharge > 0f)
                foreach (var (type, subject) in new[] {
                    (DmgType.Spirit, Subject.Spirit), (DmgType.Fire, Subject.Fire),
                    (DmgType.Frost, Subject.Frost), (DmgType.Lightning, Subject.Lightning),
                    (DmgType.Poison, Subject.Poison) })
                    if (s.Get(Stat.CommandCharge, Subjects.Of(subject).Slotted()) > 0f)
                    {
                        // The charge is taken once. The first element in the list that has a
                        // Command Charge stat gets all of it, and the loop stops there even if
                        // nothing was owed.
                        float owed = UniqueOps.TakeSpentCharge();
                        if (owed <= 0f) break;
                        DamageModel.Set(ref hit.m_damage, type, DamageModel.Get(ref hit.m_damage, type) + owed);
                        break;
                    }

            // Crit-triggered Consume is added on top of hit-triggered Consume only when this hit
            // is a crit.
            bool crit = CriticalHits.CritOf(hit, out _);
            float Ask(Subjects sc) => s.Get(Stat.Consume, sc.On(Trigger.Hit))
                + (crit ? s.Get(Stat.Consume, sc.On(Trigger.Crit)) : 0f);

            // corrosion: fully built, it multiplies the strike and is used up
            var c = Subjects.Of(Subject.Corrosion); if (kind != Subject.None) c.Add(kind);
            // Require keeps only the Consume that names corrosion, alone or together with this
            // weapon kind.
            float bonus = Ask(c.Require(Subject.Corrosion, Subject.None));
            // Corrosion must be fully built, allowing for float error. A partial build gives no
            // bonus and is not used up.
            if (bonus > 0f && Corrosion.On(target) >= 0.999f)
            {
                // A bonus of 0.5 multiplies every damage part by 1.5.
                hit.m_damage.Modify(1f + bonus);
                Corrosion.Consume(target);
                Consumed++;
            }

            // bleeding: part of the consumed wounds is kept and added when the hit lands.
            var w = Subjects.Of(Subject.Bleeding); if (kind != Subject.None) w.Add(kind);
            float share = Ask(w.Require(Subject.Bleeding, Subject.None));
            if (share > 0f)
            {
                // The wounds are used up even if the later hit never lands.
                float taken = Combat.ConsumeWounds(target, Player.m_localPlayer);
                if (taken > 0f)
                {
                    pending.Remove(hit);    // two qualifying strikes in one swing land one thing, not both
                    // The share is stored, not the full amount: 40 wounds at a share of 0.25 keeps
                    // 10.
                    pending.Add(hit, new StrongBox<float>(taken * share));
                    Consumed++;
                }
            }
        }

        // each hit lands once, so the box comes out. Added to the largest of the hit's pierce, slash and blunt parts.
        public static float Land(HitData hit)
        {
            // A hit with no stored entry adds nothing, so calling this for any hit is harmless.
            if (hit == null || !pending.TryGetValue(hit, out var box)) return 0f;
            // Removing the entry first means a second call for the same hit adds nothing.
            pending.Remove(hit);
            float add = Mathf.Max(0f, box.Value);
            if (add <= 0f) return 0f;
            // On ties pierce wins over slash, and slash wins over blunt. For example, 10 pierce
            // and 10 slash puts the bonus on pierce.
            if (hit.m_damage.m_pierce >= hit.m_damage.m_slash && hit.m_damage.m_pierce >= hit.m_damage.m_blunt) hit.m_damage.m_pierce += add;
            else if (hit.m_damage.m_slash >= hit.m_damage.m_blunt) hit.m_damage.m_slash += add;
            else hit.m_damage.m_blunt += add;
            LastLanded = add;
            return add;
        }

        /// <summary>
        /// Weak keys let a hit that is dropped without landing free its entry along with the
        /// HitData.
        /// </summary>
        static readonly ConditionalWeakTable<HitData, StrongBox<float>> pending = new ConditionalWeakTable<HitData, StrongBox<float>>();
    }
}
