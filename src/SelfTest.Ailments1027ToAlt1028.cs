/*
 * Runs two coroutine self-test steps that compare the mod's ailment and alternative-attack
 * behaviour against fixed expectations and log every outcome. Each step brackets its work with
 * ErrStart and ErrStop, and counts failures on a fresh Board through Expect. Stat rows are set
 * with Rows and then waited on with W before anything reads them. The ailment step checks pure
 * arithmetic first, then live stat readings, and finally a spawned troll. The alternative-attack
 * step gives weapons, toggles the MasterySlam1 row on and off, and watches the sledge's secondary
 * attack follow it.
 */
using HarmonyLib;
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
        /// Yields waits, so it must run as a coroutine; the Player supplies the stats that the
        /// multipliers and ailment preparations read.
        /// </summary>
        private static IEnumerator Ailments1027Step(Player p)
        {
            ErrStart();
            var b = new Board();

            b.bad = 0;

            // the shock: 20 % at 100 % effect, +50 % effect is 30 %, no lightning is no shock, 50 % is the cap
            var pureA = ShockAilment.Potency(1f, 0f, 1f);
            var pureB = ShockAilment.Potency(1f, 0.5f, 1f);

            Expect(Close(pureA, 0.2f, 0.00005f), $"shock base: {pureA * 100f:0.###}% (expected 20%)", ref b);
            Expect(Close(pureB, ArenaBumpsMax, 0.00005f), $"shock +50% effect: {pureB * 100f:0.###}% (expected 30%)", ref b);
            var no = ShockAilment.Potency(0f, 0f, 1f);
            var cap = ShockAilment.Potency(1000f, 2f, 1f);

            Expect(no == 0f, $"no lightning - no shock: {no * 100f:0.###}%", ref b);
            Expect(Close(cap, 0.5f, 0.0001f), $"capped at 50%: +200% effect -> {cap * 100f:0.#}%", ref b);
            var bumps = new List<ShockAilment.Claim>();
            // Add returns whether the claim was kept: the 10%/5 s claim is stored because it
            // outlasts the stronger one, while the 10%/2 s claim is refused because it is both
            // weaker and shorter.
            var stored = ShockAilment.Add(bumps, new ShockAilment.Claim { Owner = 1, Potency = ArenaBumpsMax, Until = 3f }, 0f);
            var weak = ShockAilment.Add(bumps, new ShockAilment.Claim { Owner = 2, Potency = 0.1f, Until = 5f }, 0f);
            var shorter = ShockAilment.Add(bumps, new ShockAilment.Claim { Owner = 2, Potency = 0.1f, Until = 2f }, 0f);
            // At 1 s the strongest live claim is expected to be owner 1's, still running until 3
            // s.
            var bi = ShockAilment.Strongest(bumps, 1f);

            Expect(stored && weak && !shorter && bi >= 0 && Close(bumps[bi].Potency, ArenaBumpsMax, 0.00001f) &&
                Close(bumps[bi].Until, 3f, 0.00001f), $"strong 30%/3 s, weak 10%/5 s waits, weaker-and-shorter refused: acting {ShockAilment.Acting(bumps, 1f) * 100f:0}% until {(bi >= 0 ? bumps[bi].Until : 0f):0.#} s, refused {!shorter}", ref b);
            // The strong claim ends at 3 s, so at 4 s only the 10% one acts, and past its 5 s end
            // nothing acts.
            Expect(Close(ShockAilment.Acting(bumps, 4f), 0.1f, 0.00001f) &&
                ShockAilment.Acting(bumps, 6f) == 0f, $"after the strong one runs out the weak one acts ({ShockAilment.Acting(bumps, 4f) * 100f:0}% at 4 s), nothing at 6 s", ref b);

            // damage over time: a general bonus counts for everything, a fire-only bonus only for fire
            Rows(new Mod(Stat.DamageOverTimeMultiplier, 0.20f) { Form = Form.Flat },
                new Mod(Stat.DamageOverTimeMultiplier, 0.15f) { Form = Form.Flat, Overs = new[] { Subject.Fire } });
            // Lets the new rows take effect before the multipliers are read.
            yield return W(0.5f);
            var dotFire = DotMultiplier.Of(p, Subject.Fire);
            var dotPoison = DotMultiplier.Of(p, Subject.Poison);
            var dotStatsFile = DotMultiplier.Of(Progress.Current.Stats, DmgType.Fire, Subject.None);

            // Fire gets both flat bonuses (1 + 0.20 + 0.15 = 1.35), while poison gets only the
            // general 0.20; reading through the player and reading through the stats are expected
            // to agree.
            Expect(Close(dotFire, 1.35f, 0.001f) && Close(dotStatsFile, 1.35f, 0.001f) &&
                Close(dotPoison, ArenaFlat, 0.001f), $"DoT multiplier: fire ×{dotFire:0.###} (shared reader ×{dotStatsFile:0.###}), poison ×{dotPoison:0.###} (expected 1.35 / 1.35 / 1.2)", ref b);
            DamagingAilments.Prepare(Subject.Burning, null, p, 100f, null, out var burnDps, out var burnDuration); // 100 fire hit

            // The expected burn rate is worked in the message: 100 × 25% × 1.35 = 33.75 per
            // second.
            Expect(Close(burnDps, 33.75f, 0.01f) && Close(burnDuration, 4f, 0.01f), $"burning from a 100 fire hit: {burnDps:0.##}/s for {burnDuration:0.##} s (expected 33.75/s for 4 s: 25% × DoT ×1.35)", ref b);
            DamagingAilments.Prepare(Subject.Poisoning, null, p, 100f, null, out var poisDps, out var poisDuration); // 100 poison hit

            Expect(Close(poisDps, 18f, 0.01f) && Close(poisDuration, 4f, 0.01f), $"poison from a 100 poison hit: {poisDps:0.##}/s for {poisDuration:0.##} s (expected 18/s for 4 s)", ref b);
            DamagingAilments.Prepare(Subject.Bleeding, null, p, 100f, null, out var bleedDps, out var bleedDuration); // 100 slash hit

            Expect(Close(bleedDps, 24f, 0.01f) && Close(bleedDuration, 4f, 0.01f), $"bleeding from a 100 slash hit: {bleedDps:0.##}/s for {bleedDuration:0.##} s (expected 24/s for 4 s)", ref b);
            // Empties the rows so the next burn is measured with no multiplier, as a reference.
            Rows(Array.Empty<Mod>());
            yield return W(ArenaBumpsMax);
            DamagingAilments.Prepare(Subject.Burning, null, p, 100f, null, out var plain, out _); // the reference, no rows

            Expect(Close(plain, 25f, 0.01f), $"without rows burning is 25% of the reference per second: {plain:0.##}/s", ref b);

            // the stacking rule: several can, with a cap
            var stack = new List<DamagingAilments.Packet>();

            // Fills attacker 1 up to the cap of three poison stacks at 10/s each.
            for (var i = 0; i < 3; i++)
                DamagingAilments.Place(stack, Pkt(1, Subject.Poisoning, 10f), 3);

            var four = DamagingAilments.Place(stack, Pkt(1, Subject.Poisoning, 5f), 3); // weaker and over the cap -> refused
            var oven = DamagingAilments.Place(stack, Pkt(1, Subject.Poisoning, 20f), 3); // stronger and over the cap -> replaces the weakest
            var other = DamagingAilments.Place(stack, Pkt(2, Subject.Poisoning, 7f), 3); // another attacker has its own

            // Counts only attacker 1's packets, since the cap applies per attacker.
            var indories = stack.FindAll(x => x.FromId == 1).Count;

            // Expected end state: attacker 1 holds 10, 10 and 20 (the 5/s packet refused, the 20/s
            // one replacing a 10/s one), plus attacker 2's own 7/s packet, which makes 4 packets
            // in all.
            Expect(indories == 3 && four == null && oven != null && stack.Exists(x => x.FromId == 1 && x.Dps == 20f) &&
                stack.Count == 4, $"poison: 3 stacks per attacker ({indories}), weaker 4th refused {four == null}, stronger 4th replaced the weakest {oven != null}, another attacker separate (total {stack.Count})", ref b);

            // and burning one at a time per attacker
            var burns = new List<DamagingAilments.Packet>();

            // The strong burn is given only 1 s left, so the check can see that a weaker burn did
            // not reset that time.
            DamagingAilments.Place(burns, Pkt(1, Subject.Burning, 30f, 1f), 1);
            var weakFire = DamagingAilments.Place(burns, Pkt(1, Subject.Burning, 10f), 1); // weaker and over the cap -> refused
            DamagingAilments.Place(burns, Pkt(2, Subject.Burning, 10f), 1); // again a different attacker

            Expect(weakFire == null && burns.Count == 2 && Close(burns[0].Left, 1f, 0.00001f) && burns[0].Dps == 30f, $"burning: weaker from the same attacker does not refresh the strong one (left {burns[0].Left:0.#} s), another attacker burns independently ({burns.Count} burns)", ref b);

            // the damage arrives in pieces: whatever the tick rate, the same damage per second is the same damage in total
            foreach (var tick in new[] { 0.1f, 0.2f, 0.5f, 0.37f })
            {
                // The same packet rate is run at several tick lengths; 0.37 s does not divide the
                // lifetime evenly, so the last step is a partial one.
                var burn = Pkt(1, Subject.Burning, 33.75f);
                var total = 0f;
                // Bounds the loop at 1000 steps, so a packet whose Left never reaches zero cannot
                // stall the coroutine.
                var guard = 0;

                while (burn.Left > 0f && guard++ < 1000)
                {
                    DamagingAilments.Accrue(burn, tick, 1f);
                    // Owed is collected and then zeroed, so each tick's damage is counted exactly
                    // once.
                    total += burn.Owed;
                    burn.Owed = 0f;
                }

                Expect(Close(total, 135f, 0.01f), $"tick {tick:0.##} s: total {total:0.###} (expected 135 = 33.75/s × 4 s)", ref b);
            }

            // shock: spawn a troll 6 m ahead and shock it
            var at = GroundAt(p.transform.position + Fw(p) * 6f);

            // The troll is kept on the Board; a failed spawn leaves it null, and that case is
            // reported below.
            b.troll = Mob(p, "Troll", at);
            yield return W(1f);
            if (b.troll != null)
            {
                var ai = b.troll.GetComponent<MonsterAI>();

                // With MonsterAI disabled the troll does not act while the before and after
                // measurements are taken.
                if (ai != null) ai.enabled = false;
                // A ref accessor to Character's private stagger field, handed to Health so it can
                // read stagger build-up.
                var stagger = AccessTools.FieldRefAccess<Character, float>("m_staggerDamage");
                // The flag picks which measurement Health takes: false is hit damage and stagger,
                // used by the health and stagger checks; true is the damage-over-time reading,
                // used by the tick check.
                var before = Health(false, ref b, stagger);
                var beforeB = Health(true, ref b, stagger);
                var applied = ShockAilment.Apply(b.troll, p, ArenaBumpsMax, 10f);
                var acting = ShockAilment.Current(b.troll);
                var after = Health(false, ref b, stagger);
                var afterB = Health(true, ref b, stagger);
                // Each factor falls back to 0 when the value before is 0, so the Close check fails
                // instead of dividing by zero.
                var healthFactor = before.part > 0f ? after.part / before.part : 0f;
                var staggerFactor = before.stagger > 0f ? after.stagger / before.stagger : 0f;
                var dotFactor = beforeB.part > 0f ? afterB.part / beforeB.part : 0f;

                Expect(applied && Close(acting, ArenaBumpsMax, 0.0001f), $"shock 30% applied to a troll: took {applied}, acting {acting * 100f:0.#}%", ref b);
                Expect(Close(healthFactor, 1.3f, LumClipMax), $"shocked: hit health damage ×{healthFactor:0.###} (expected ×1.3): {before.part:0.##} -> {after.part:0.##}", ref b);
                // Stagger is expected to rise once by 1.3; if it were also raised through the
                // already boosted damage, it would come out at 1.3 × 1.3 = 1.69.
                Expect(Close(staggerFactor, 1.3f, LumClipMax), $"shocked: stagger build-up ×{staggerFactor:0.###} (expected ×1.3, not ×1.69): {before.stagger:0.##} -> {after.stagger:0.##}", ref b);
                Expect(Close(dotFactor, 1.3f, LumClipMax), $"shocked: a damage-over-time tick ×{dotFactor:0.###} (expected ×1.3)", ref b);

                // a weaker one, with a shorter duration, does not refresh it
                var weakShock = ShockAilment.Apply(b.troll, p, 0.10f, 1f);

                Expect(weakShock == false && Close(ShockAilment.Current(b.troll), ArenaBumpsMax, 0.0001f), $"a weaker, shorter shock is refused (took {weakShock}), the 30% one still acts", ref b);
                // The shock is cleared before the troll is destroyed through ZNetScene.
                ShockAilment.Clear(b.troll);
                ZNetScene.instance.Destroy(b.troll.gameObject);
            }
            else Expect(false, "no troll to shock", ref b);

            Line("  ailments1027: " + (b.bad == 0 ? "OK" : $"{b.bad} problem(s)"));
            // ErrStop ends the error capture that began with ErrStart and reports what was caught
            // in between.
            Line("  errors: " + ErrStop());
        }
        /// <summary>
        /// Checks that the MasterySlam1 row grants the alternative attack and that the game's own
        /// values come back once the row is removed.
        /// </summary>
        private static IEnumerator Alt1028Step(Player p)
        {
            ErrStart();
            var b = new Board();

            b.bad = 0;
            // Clears the player before giving the two weapons, so the checks see only what this
            // step placed.
            Clear(p);
            var sledge = Give(p, "SledgeIron");
            // Falls back to Battleaxe when THSwordKrom cannot be given; the result can still be
            // null, which is why the sword check below is guarded.
            var sword = Give(p, "THSwordKrom") ?? Give(p, "Battleaxe");

            Rows();
            yield return W(0.5f);

            // without the mastery the game's values stand, and the count says so
            var before0 = Progress.Current.Stats;

            // Baseline log taken before the mastery, showing the applied count and the game's own
            // secondary attacks.
            Line($"  without: applied {AltAttacks.Applied}, sledge alt {sledge.HaveSecondaryAttack()} ({sledge.m_shared.m_secondaryAttack?.m_attackAnimation}), sword alt {sword?.m_shared.m_secondaryAttack?.m_attackAnimation}");
            Rows(new Mod(Stat.MasterySlam1, 1f));
            yield return W(0.5f);

            // with it the sledge's optional attack becomes the alternative blow
            var st = Progress.Current.Stats;
            // Effective reports which attack the stats would assign to the sledge; it is logged
            // for diagnosis and not checked.
            var eff = AltAttacks.Effective(sledge, st);

            Line($"  stats has MasterySlam1 {st.Has(Stat.MasterySlam1)}; Effective(sledge) {eff?.m_attackAnimation} {eff?.m_attackType} by {AltAttacks.NameOf(eff)}; applied {AltAttacks.Applied}");

            // NameOf giving a non-null name marks the secondary attack as one supplied by
            // AltAttacks rather than by the game.
            Expect(sledge.HaveSecondaryAttack() && AltAttacks.NameOf(sledge.m_shared.m_secondaryAttack) != null,
                $"with the mastery the sledge carries the slam: alt {sledge.HaveSecondaryAttack()}, {sledge.m_shared.m_secondaryAttack?.m_attackType}, by {AltAttacks.NameOf(sledge.m_shared.m_secondaryAttack)}", ref b);

            if (sword != null) Expect(AltAttacks.NameOf(sword.m_shared.m_secondaryAttack) != null, $"{sword.m_shared.m_name} carries the slam: {sword.m_shared.m_secondaryAttack?.m_attackType} by {AltAttacks.NameOf(sword.m_shared.m_secondaryAttack)}", ref b);

            // and taking it away restores the game's value again
            AltAttacks.Refresh();
            yield return W(0.2f);
            Line($"  after a direct Refresh(): applied {AltAttacks.Applied}, sledge alt {sledge.HaveSecondaryAttack()}");
            Rows();
            yield return W(0.5f);
            // After the rows are emptied, the sledge is expected to lose its secondary attack and
            // the applied count to fall to 0.
            Expect(!sledge.HaveSecondaryAttack() && AltAttacks.Applied == 0, $"without the mastery again: sledge alt {sledge.HaveSecondaryAttack()}, applied {AltAttacks.Applied}", ref b);
            Line("  alt1028: " + (b.bad == 0 ? "OK" : $"{b.bad} problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
