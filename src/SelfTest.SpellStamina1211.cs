/*
 * Runs a coroutine check in the arena that gives the player large stamina and eitr pools, equips
 * two staves and casts Fireball, Comet and Arc, recording each spell's price. It then checks that
 * a press with zero stamina is refused without spending eitr or adding a hand cast, and that an
 * Arc fired by a hit trigger costs no stamina. Shared counters on SpellGems and DropSpells are
 * read before each action and compared afterward as differences. The finally block restores the
 * board, the player controller and the combat lock even when a step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static System.Collections.IEnumerator SpellStamina1211Step(Player p)
        {
            ErrStart();
            // The summary at the end reports acBad as the failure count, so it is reset before any
            // check runs.
            acBad = 0;
            // These flat maximums give room for the run of priced casts that comes before the
            // deliberate zero-stamina press.
            Mod[] baseRows = { new Mod(Stat.MaxStaminaFlat, 500f, false), new Mod(Stat.MaxEitrFlat, 600f, false) };
            Clear(p);
            Rows(baseRows);
            p.SetGodMode(true);
            PinSkillRoll();
            yield return ToArena(p);

            // The board is captured before any Slot or Move call so the finally block can restore
            // it, or fall back to a fresh board when it is null.
            string savedBoard = GemPlayer.Raw;
            var foes = new List<Character>();
            PlayerController controller = p.GetComponent<PlayerController>();
            // Input is disabled so the player controller cannot start or cancel attacks during
            // scripted presses; it is re-enabled in the finally block.
            if (controller != null) controller.enabled = false;
            Cell c0 = GbAt(0, 0);
            Cell c1 = GbAt(1, 0);
            try
            {
                // This is set inside the try so the finally block always clears it.
                GemPlayer.CombatLockOff = true;
                ItemDrop.ItemData staffFire = Give(p, "StaffFireball");
                ItemDrop.ItemData staffLightning = Give(p, "StaffLightning");
                yield return W(ArenaBumpsMax);

                Character foe = GbFoe(p, 7f, 0f);
                foes.Add(foe);
                yield return W(0.5f);

                var prices = new Dictionary<string, float>();
                yield return Slot();
                yield return Wield(p, staffFire, 4f);
                // A non-null result is treated as a failure message and is only logged below,
                // without stopping the step.
                string moved = GemPlayer.Move("home:spell-fireball@" + ItemGrants.UidOf(staffFire), c0.Id);
                // Invalidate, SchemeChanged and Refresh run in this order after every board
                // change, and the finally block repeats the same sequence.
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                if (moved != null) Line("  ! Fireball onto the board: " + moved);
                Ac(StaffSpells.Is(staffFire.m_shared.m_attack),
                    "the Staff of Embers casts Fireball (" + AltAttacks.MadeBy(staffFire.m_shared.m_attack)?.Id + ")");
                // The final flag marks a hand cast through the secondary attack, which the IsHand
                // checks confirm for Comet and Arc, as opposed to the staff's own primary attack.
                yield return PressSpell(p, foe, prices, "Fireball", staffFire, false);
                yield return LandSpell(p, foe, prices, "Fireball", staffFire, false);

                yield return Slot((c0.Id, "spell-comet"));
                yield return Wield(p, staffFire, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                Ac(SpellGems.IsHand(staffFire.m_shared.m_secondaryAttack), "Comet is the fire staff's hand cast");
                yield return PressSpell(p, foe, prices, "Comet", staffFire, true);
                yield return LandSpell(p, foe, prices, "Comet", staffFire, true);

                yield return Slot((c0.Id, "spell-arc"));
                yield return Wield(p, staffLightning, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                Ac(SpellGems.IsHand(staffLightning.m_shared.m_secondaryAttack), "Arc is the lightning staff's hand cast");
                yield return PressSpell(p, foe, prices, "Arc", staffLightning, true);
                yield return LandSpell(p, foe, prices, "Arc", staffLightning, true);

                Line($"  prices: Fireball {Pr(prices, "Fireball"):0.##}, Comet {Pr(prices, "Comet"):0.##}, "
                   + $"Arc {Pr(prices, "Arc"):0.##}; staves' attacks: embers {AttackPrice(staffFire):0.##}, "
                   + $"lightning {AttackPrice(staffLightning):0.##}");
                // This waits up to 4 s for the player to go idle so the last cast cannot overlap
                // the refusal test.
                yield return SpWait(() => Idle(p), 4f);
                yield return W(ArenaFlat);

                // The foe may have died from the casts, so a new one is spawned and added to foes,
                // and the finally block kills it too.
                if (foe == null || foe.IsDead())
                {
                    foe = GbFoe(p, 7f, 0f);
                    foes.Add(foe);
                    yield return W(0.5f);
                }
                SpellGems.TestAim = foe;
                SpAim(p, foe);
                // Eitr is filled and all stamina is drained, so a refused press shows as an eitr
                // drop of almost zero.
                p.AddEitr(9999f);
                p.UseStamina(p.GetStamina());
                yield return null;

                // -- a press with no stamina is refused
                int skipped = SpellGems.NoStamina, wasted = SpellGems.HandCasts;
                float eitr0 = p.GetEitr();
                // held must come back false; a true return means an attack started despite zero
                // stamina.
                bool held = p.StartAttack(foe, true);
                Line($"  no-stamina press: in attack {p.InAttack()}, stamina {p.GetStamina():0.#}, "
                   + $"refused {SpellGems.Refused}, why {SpellGems.WhyNot(p, out GemEvent _) ?? "-"}");
                yield return W(0.6f);
                Ac(!held && SpellGems.NoStamina == skipped + 1
                   && SpellGems.HandCasts == wasted
                   && eitr0 - p.GetEitr() < 0.5f,
                    $"no stamina: Arc refused ({!held}, "
                    + $"«{L.Id("gem.spell.no-stamina", "Not enough stamina")}» +{SpellGems.NoStamina - skipped}), "
                    + $"casts +{SpellGems.HandCasts - wasted}, eitr {eitr0 - p.GetEitr():0.#}");

                // -- a triggered Arc carries no stamina cost
                yield return Slot((c0.Id, "activate-hit"), (c1.Id, "spell-arc"));
                // This node holds the activate-hit gem, and its meta energy is filled below so the
                // first hit triggers the Arc.
                Node sps1211 = GemPlayer.Scheme.Nodes[c0.Id];
                p.AddStamina(9999f);
                p.AddEitr(9999f);
                yield return W(ArenaBumpsMax);
                // Stamina is sampled after the refill, and a drop under 0.5 counts as no cost.
                float spentBefore = p.GetStamina();
                int preBumps = DropSpells.ArcHits;
                if (foe == null || foe.IsDead())
                {
                    foe = GbFoe(p, 7f, 0f);
                    foes.Add(foe);
                    yield return W(0.5f);
                }
                MetaEnergy.Set(sps1211, MetaEnergy.Full(sps1211));
                // The hit event is fired directly rather than swung, so no player attack spends
                // stamina and any drop would come from the triggered Arc.
                GemRuntime.Fire(MeHit(p, foe, staffLightning, 829000));
                yield return W(0.6f);
                Ac(DropSpells.ArcHits > preBumps
                   && spentBefore - p.GetStamina() < 0.5f,
                    $"a triggered Arc pays no stamina: struck +{DropSpells.ArcHits - preBumps}, "
                    + $"stamina {spentBefore - p.GetStamina():0.##}");
            }
            finally
            {
                SpellGems.TestAim = null;
                if (controller != null) controller.enabled = true;
                GbKill(foes.ToArray());
                // A board captured as null is replaced with a fresh one instead of being parsed.
                if (savedBoard != null) GemPlayer.TestSet(BoardState.Parse(savedBoard));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
                GemPlayer.CombatLockOff = false;
            }

            // This runs after the finally block and undoes the base rows so later steps start
            // without the added stamina and eitr.
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  spellstamina1211: " + (acBad == 0 ? "OK" : acBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
