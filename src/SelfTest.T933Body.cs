/*
 * Runs a series of in-game passive-tree checks on one player, logging a "without" reading and then
 * a "with" reading for each. The checks cover healing effect, overheal into fortification, food
 * health into shield, stamina debt and second wind when blocking, oil effect, duration and apply
 * speed, oil on a staff, and inverted wet penalties. Each pass sets its tree rows with Rows, waits
 * for stats to settle, acts on the player and records the result. The position, direction, foe and
 * sword are shared between sections, so the sections must run in this order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Each section runs the false pass before the true pass, so every "without" figure is
        /// taken before the matching "with" figure.
        /// </summary>
        static IEnumerator Co(Player p)
        {
            // Starting from a cleared player and an empty Rows call gives the first section a
            // baseline free of earlier tests.
            Clear(p);
            Rows();
            yield return W(0.3f);
            // side and at are captured once, so the foe is placed 1.8 units along the same
            // direction for both blocking sections.
            Vector3 side = Fw(p);
            Vector3 at = p.transform.position;
            List<string> healing = new List<string>();
            foreach (bool o in new[] { false, true })
            {
                // The loop value is copied into a local before the yields, and every later reading
                // depends on that local.
                bool heal = o;
                // Both passes also turn MasteryHealth1 off, so HealingEffectPct is the only
                // difference between them.
                Rows(heal ? new Mod(Stat.HealingEffectPct, 1f) : Off(Stat.MasteryHealth1), Off(Stat.MasteryHealth1));
                yield return W(0.3f);
                // The expected gain is 20 × max(0, 1 + gift): a gift of 1 gives 40, a gift of 0
                // gives 20, and a gift of -1.5 clamps to 0.
                float gift = Progress.Current.Stats.Get(Stat.HealingEffectPct, Subjects.Of(Subject.Healing));
                // Dropping health to 20% of max leaves room for the full 20 heal to show.
                p.SetHealth(p.GetMaxHealth() * 0.2f);
                // One frame passes before health is read, so the value set here has taken effect.
                yield return null;
                float was = p.GetHealth();
                p.Heal(20f);
                yield return null;
                healing.Add((heal ? "with" : "without") + " +" + F(p.GetHealth() - was, "0.#") + " (healing effect read " + F(gift * 100f, "0") + "%, expected +" + F(20f * Mathf.Max(0f, 1f + gift), "0.#") + ")");
            }
            Line("  t933 healing effect: a 20 heal gave " + string.Join(AgComma, healing) + " (expected with = without + 20 from HealingEffectPct=1; 20/40 if the tree adds nothing)");
            List<string> fort = new List<string>();
            foreach (bool o in new[] { false, true })
            {
                bool withIt = o;
                // Both passes carry the same restore-5-fortification-on-kill event, so
                // MasteryHealth1 is the only variable.
                Rows(withIt ? new Mod(Stat.MasteryHealth1, 1f) : Off(Stat.MasteryHealth1), Ev(Stat.Restore, 5f, Trigger.Kill, Subject.OfFortification));
                yield return W(0.3f);
                // At full health, the whole 30 heal is overheal.
                p.SetHealth(p.GetMaxHealth());
                yield return null;
                // Spending the current fortification amount empties the pool, so any increase
                // comes from this heal.
                NewResources.SpendFortification(NewResources.Fortification);
                float before = NewResources.Fortification;
                p.Heal(30f);
                yield return null;
                fort.Add((withIt ? "with" : "without") + ": fortification " + F(before, "0.#") + " -> " + F(NewResources.Fortification, "0.#"));
                yield return W(0.2f);
            }
            // The expected gain is min(30 × share, FortMax). For example, a share of 0.5 with a
            // limit of 10 gives min(15, 10) = 10.
            Line("  t933 overheal -> fortification: limit " + F(NewResources.FortMax, "0") + ", 30 heal at full health: " + string.Join("; ", fort) + " (expected without +0, with +" + F(Mathf.Min(30f * Tunables.Of("overheal.fort-share"), NewResources.FortMax), "0.#") + " = 30 x " + F(Tunables.Of("overheal.fort-share")) + " up to the limit " + F(NewResources.FortMax, "0.#") + "; the heal itself may be scaled by the tree's healing effect)");
            Rows();
            yield return W(0.2f);
            // The meat is eaten once, before either pass. If Give returns null, nothing is eaten
            // and both readings lack food health.
            ItemDrop.ItemData meat = Give(p, "CookedMeat");
            if (meat != null) p.EatFood(meat);
            yield return W(1f);
            List<string> food = new List<string>();
            foreach (bool o in new[] { false, true })
            {
                bool withIt = o;
                // Only MasteryFed2 changes between passes, so max health and shield max should
                // trade the food's health between them.
                Rows(withIt ? new Mod(Stat.MasteryFed2, 1f) : Off(Stat.MasteryFed2));
                yield return W(ArenaFlat);
                food.Add((withIt ? "with" : "without") + ": max health " + F(p.GetMaxHealth(), "0.#") + ", shield from food " + F(ResourceOps.FoodShield, "0.#") + ", shield max " + F(EnergyShield.Max, "0.#"));
            }
            Line("  t933 food health -> rune shield: " + string.Join("; ", food) + " (expected with: " + F(Tunables.Of("fed.shield-share") * 100f, "0") + "% of the food's health moves from max health to shield max)");
            Clear(p);
            ItemDrop.ItemData buckler = Give(p, "ShieldBronzeBuckler");
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            // The sword is wielded before the buckler, so the shield is in hand when the blocks
            // are taken.
            yield return Wield(p, sword, 4f);
            yield return Wield(p, buckler, 4f);
            yield return W(0.5f);
            Character foe = Mob(p, "Boar", at + side * 1.8f);
            List<Character> target = new List<Character> { foe };
            // The foe sits in a one-item list because Tough, Hold and Gone all take the list. Gone
            // releases it after the parry section.
            Tough(target);
            yield return W(1f);
            Hold(target);
            List<string> debt = new List<string>();
            foreach (bool o in new[] { false, true })
            {
                bool withIt = o;
                Rows(withIt ? new Mod(Stat.MasteryStamina1, 1f) : Off(Stat.MasteryStamina1), Off(Stat.MasteryStamina2));
                if (withIt)
                {
                    // With the mastery on, the wait runs past debt.cooldown plus 0.2 s, so that
                    // cooldown has run out before the hit.
                    yield return new WaitForSeconds(Tunables.Of("debt.cooldown") + 0.2f);
                }
                else
                {
                    yield return W(0.3f);
                }
                // The player and foe are put back and the player faces the foe on every pass,
                // because the previous hit may have moved them.
                Move(p, at);
                PutAt(foe, at + side * 1.8f);
                Look(p, foe.transform.position);
                p.SetHealth(p.GetMaxHealth());
                yield return null;
                // All stamina is spent, so the block's cost cannot be paid from stamina. Health
                // then drops by the missing amount × debt.health-per-stamina.
                p.UseStamina(p.GetStamina());
                float before = p.GetHealth();
                float drain = p.m_blockStaminaDrain;
                // The blocking flags are set by hand around a single Damage call. A block timer of
                // 1 s is well past a fresh block, unlike the 0.05 used in the parry test, and
                // m_blocking is reset right after the hit.
                p.m_blocking = true;
                p.m_blockTimer = 1f;
                p.Damage(BlockableHit(p, foe));
                p.m_blocking = false;
                debt.Add((withIt ? "with" : "without") + ": health " + F(before, "0") + " -> " + F(p.GetHealth(), "0") + ", stamina now " + F(p.GetStamina(), "0.#") + " (block drain " + F(drain, "0.#") + ")");
                yield return W(0.3f);
            }
            Line("  t933 stamina debt on block: " + string.Join("; ", debt) + " (expected with: health drops by the missing stamina x" + F(Tunables.Of("debt.health-per-stamina")) + " and the block holds; without: no health paid)");
            List<string> wind = new List<string>();
            foreach (bool o in new[] { false, true })
            {
                bool withIt = o;
                // Both passes grant 100 flat eitr and a 20-stamina restore on parry, so only
                // MasteryStamina2 differs between them.
                Rows(withIt ? new Mod(Stat.MasteryStamina2, 1f) : Off(Stat.MasteryStamina2), Off(Stat.MasteryStamina1), new Mod(Stat.MaxEitrFlat, 100f), Ev(Stat.Restore, 20f, Trigger.Parry, Subject.OfStamina));
                yield return W(0.5f);
                Move(p, at);
                PutAt(foe, at + side * 1.8f);
                Look(p, foe.transform.position);
                float deadline = 0f;
                // Waits at most 3 s, in 0.1 s steps, for any attack, dodge or stagger left over
                // from the last pass to end.
                while (deadline < 3f && (p.InAttack() || p.InDodge() || p.IsStaggering())) { yield return W(0.1f); deadline += 0.1f; }
                // Topping up stamina and then spending half fixes the starting point at half of
                // max, leaving room for the parry's 20. Emptying eitr makes any eitr gain show
                // from zero.
                p.AddStamina(999f);
                p.UseStamina(p.GetMaxStamina() * 0.5f);
                p.UseEitr(p.GetMaxEitr());
                yield return null;
                float stamBefore = p.GetStamina();
                float eitrBefore = p.GetEitr();
                p.m_blocking = true;
                // A timer of 0.05 s sets up the hit as a fresh block, which is meant to count as a
                // parry. The parry flag in the log reports whether a parry event fired within the
                // last 0.1 s.
                p.m_blockTimer = 0.05f;
                bool blocking = p.IsBlocking();
                p.Damage(BlockableHit(p, foe));
                p.m_blocking = false;
                wind.Add((withIt ? "with" : "without") + ": stamina " + F(stamBefore, "0.#") + " -> " + F(p.GetStamina(), "0.#") + ", eitr " + F(eitrBefore, "0.#") + " -> " + F(p.GetEitr(), "0.#") + " [max eitr " + F(p.GetMaxEitr(), "0") + ", blocking " + blocking + ", parry " + (Events.Since(Trigger.Parry) < 0.1f) + "]");
                yield return W(0.5f);
            }
            Line("  t933 second wind on parry (parry restores 20 stamina here): " + string.Join("; ", wind) + " (expected with: the stamina the parry gave is taken back and given as eitr x" + F(Tunables.Of("breath.eitr-per-stamina")) + ")");
            Gone(target);
            Clear(p);
            Rows();
            yield return W(0.3f);
            sword = Give(p, "SwordIron");
            if (sword != null) p.EquipItem(sword);
            ItemDrop.ItemData bottles = Give(p, "PT_OilFire");
            if (bottles != null) bottles.m_stack = 5;
            yield return W(0.5f);
            List<string> whittling = new List<string>();
            float baseline = 0f;
            foreach (bool o in new[] { false, true })
            {
                bool withIt = o;
                // The three oil modifiers are set only on the with pass. The without pass calls
                // Rows with no modifiers.
                if (withIt) Rows(new Mod(Stat.AppliedOilEffectPct, 1f), new Mod(Stat.AppliedOilDurationPct, 1f), new Mod(Stat.OilApplySpeedPct, 1f));
                else Rows();
                yield return W(0.4f);
                // Removing the stored "pt.oil" entry clears the oil from the previous pass before
                // a new one is applied.
                if (sword?.m_customData != null) sword.m_customData.Remove("pt.oil");
                ItemDrop.ItemData bottle = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_OilFire");
                if (bottle == null)
                {
                    whittling.Add("no bottle");
                    continue;
                }
                float start = Time.time;
                float got = -1f;
                p.UseItem(p.GetInventory(), bottle, false);
                // Polls every frame for up to 8 s until an oil id appears. got stays at -1 if none
                // appears.
                while (Time.time - start < 8f)
                {
                    if (Oils.On(sword).id != null) { got = Time.time - start; break; }
                    yield return null;
                }
                float amount = Oils.Amount(sword);
                // The baseline is stored on the without pass, which runs first, so the expected
                // "fire x2" line quotes the unmodified amount.
                if (!withIt) baseline = amount;
                whittling.Add((withIt ? "with" : "without") + ": applied in " + F(got, "0.0") + " s (ApplyTime " + F(Oils.ApplyTime, "0.0") + "), lasts " + F(Oils.Left(sword), "0") + " s, adds " + F(amount, "0.#") + " fire");
                yield return W(0.5f);
            }
            // The duration ratio is Local(1) / Local(0), with the divisor floored at 0.001 so a
            // zero base cannot divide by zero.
            Line("  t933 oil effect/duration/apply speed: " + string.Join("; ", whittling) + " (expected with: apply time /2 (" + F(1.5f, "0.0") + " s), duration x" + F(EffectDuration.Local(1f) / Mathf.Max(0.001f, EffectDuration.Local(0f)), "0.##") + " of " + F(180f * EffectDuration.Local(0f), "0") + " s, fire x2 of " + F(baseline, "0.#") + ")");
            Clear(p);
            Rows(Off(Stat.MasteryOils3), new Mod(Stat.MaxEitrFlat, 100f));
            yield return W(0.3f);
            ItemDrop.ItemData staff = Give(p, "StaffFireball");
            if (staff != null) p.EquipItem(staff);
            ItemDrop.ItemData flask = Give(p, "PT_OilFire");
            yield return W(0.5f);
            // Takes is checked with MasteryOils3 off and then on, and the staff's eitr cost is
            // read before the oil goes on, so the cost after oiling can be compared.
            bool plain = Oils.Takes(staff, out _);
            Rows(new Mod(Stat.MasteryOils3, 1f), new Mod(Stat.MaxEitrFlat, 100f));
            yield return W(0.4f);
            bool took = Oils.Takes(staff, out _);
            float eitrWas = staff.m_shared.m_attack.GetAttackEitr(p, staff);
            if (flask != null)
            {
                p.UseItem(p.GetInventory(), flask, false);
                // Waits up to 8 s for the flask's oil to appear on the staff.
                float since = Time.time;
                while (Time.time - since < 8f && Oils.On(staff).id == null) yield return null;
            }
            Line("  t933 oil on staff: takes oil without " + plain + ", with " + took + "; oiled " + (Oils.On(staff).id != null) + ", fireball eitr " + F(eitrWas, "0.#") + " -> " + F(staff.m_shared.m_attack.GetAttackEitr(p, staff), "0.#") + " (expected False, True, oiled, eitr x" + F(Tunables.Of("oil.staff-eitr")) + ")");
            Clear(p);
            List<string> reed = new List<string>();
            foreach (bool o in new[] { false, true })
            {
                bool withIt = o;
                Rows(withIt ? new Mod(Stat.InvertWetResourcePenalties, 1f) : Off(Stat.InvertWetResourcePenalties));
                yield return W(0.3f);
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                // If adding Wet does not return an SE_Stats, the existing Wet effect is fetched
                // instead. wet stays null only when neither call returns one.
                SE_Stats wet = p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true) as SE_Stats;
                if (wet == null) wet = p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectWet) as SE_Stats;
                yield return null;
                // Each multiplier starts at 1 and passes through Wet alone, so the logged value is
                // Wet's own factor. For example, 0.85 without is expected to become 1.15 with.
                float reg = 1f;
                float stam = 1f;
                float eitr = 1f;
                if (wet != null) { wet.ModifyHealthRegen(ref reg); wet.ModifyStaminaRegen(ref stam); wet.ModifyEitrRegen(ref eitr); }
                reed.Add((withIt ? "with" : "without") + ": wet " + (wet != null) + ", health regen x" + F(reg, "0.###") + ", stamina regen x" + F(stam, "0.###") + ", eitr regen x" + F(eitr, "0.###"));
                // Wet is removed at the end of each pass, so the next pass starts dry.
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            }
            Line("  t933 Blessing of Damp: " + string.Join("; ", reed) + " (expected with: every multiplier below 1 without becomes as much above 1, e.g. 0.85 -> 1.15)");
            // The closing Rows call with no modifiers leaves no test rows active after the run.
            Rows();
        }
    }
}
