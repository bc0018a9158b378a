/*
 * An in-game self-test coroutine set that spawns real creatures near the player, sends hits and
 * reads back what arrived, reporting each check through C1027 with a message. The wild test sends
 * one 100-slash hit from a spawned attacker and compares the damage seen under a Priority.Last
 * prefix on Character.RPC_Damage with 100 × EnemyDifficulty.DamageFactor. The slam test builds
 * ordinary and slammed hits through C1027Build, changes the active mods with Rows between checks,
 * and then swings a live Ground Strike at a dummy. The evasion test searches for a blow whose
 * scaled and unscaled stamina costs differ and checks that the cost paid matches the scaled one.
 * It then confirms that hits dropped by a Priority.First prefix cause no evasions, while the same
 * hits without it do. The static fields c1027Target, c1027Seen, c1027Marker and c1027WallMark are
 * set before the hits, and every Harmony patch is removed in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static System.Collections.IEnumerator C1027Wild(Player p)
        {
            var at = p.transform.forward;
            Character broom = null;
            string came = null;
            // Prefixes are tried in order and missing ones are skipped; came records the last name
            // tried, and a failed spawn moves on to the next prefix.
            string[] raised = { "Charred_Melee", "Fenring", "Draugr" };
            for (int i = 0; i < raised.Length; i++)
            {
                if (ZNetScene.instance.GetPrefab(raised[i]) == null) continue;
                broom = RcSpawn(raised[i], p.transform.position + at * 8f, at);
                came = raised[i];
                if (broom != null) break;
            }
            var bush = RcSpawn("Greydwarf", p.transform.position + at * 10f, -at);
            // Whichever of the two did spawn is destroyed before the early exit, so a half-built
            // setup leaves no creature behind.
            if (broom == null || bush == null)
            {
                C1027(false, "wild attacker or target not spawned");
                if (broom != null) ZNetScene.instance.Destroy(broom.gameObject);
                if (bush != null) ZNetScene.instance.Destroy(bush.gameObject);
                yield break;
            }
            Calm(new List<Character> { broom, bush });
            // Max health is raised before health; 100000 keeps the target alive under a 100-slash
            // hit at any plausible factor, so later hits still reach RPC_Damage.
            bush.SetMaxHealth(100000f);
            bush.SetHealth(100000f);

            // Priority.Last makes this prefix run after every other prefix on RPC_Damage, so what
            // it records is the damage after the mod's own changes.
            var harmony = new Harmony("pov.selftest.c1027wild");
            harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1027Rpc)) { priority = Priority.Last });

            var seen = 0f;
            try
            {
                yield return W(0.5f);

                // The target is set and the list cleared before the hit is sent, so c1027Seen
                // holds only hits that arrive during this window.
                c1027Target = bush;
                c1027Seen.Clear();
                // The same value goes into c1027Marker and into the hit's m_backstabBonus, so this
                // hit can be matched by that field.
                c1027Marker = 3.4567f;
                var hit = new HitData();
                hit.m_backstabBonus = c1027Marker;
                hit.m_point = bush.GetCenterPoint();
                hit.m_dir = at;
                hit.m_hitType = HitData.HitType.EnemyHit;
                hit.m_damage.m_slash = 100f;
                hit.SetAttacker(broom);
                bush.Damage(hit);

                yield return W(ArenaBumpsMax);

                // All recorded hits are summed, so one scaled hit of 150 and a split into 75 + 75
                // both give seen = 150.
                foreach (var seenHit in c1027Seen) seen += seenHit.GetTotalDamage();
            }
            finally
            {
                // The finally block runs when the iterator finishes or is disposed, so the patch
                // and the static target never outlive the test.
                harmony.UnpatchSelf();
                c1027Target = null;
                c1027Marker = 0f;
            }

            // A factor of 1.0 leaves the blow untouched, which would prove nothing.
            var factor = EnemyDifficulty.DamageFactor(broom);
            // The factor must exceed 1.01, or an unscaled hit would also pass; for a factor of
            // 1.5, seen must be within 150 × LumClipMax of 150.
            C1027(factor > 1.01f && Mathf.Abs(seen - 100f * factor) <= 100f * factor * LumClipMax,
                $"wild {came} hit is scaled by its difficulty: {100f:0} -> {seen:0.##} (DamageFactor {factor:0.###}, must be > 1 to prove the scaling)");
            ZNetScene.instance.Destroy(broom.gameObject);
            ZNetScene.instance.Destroy(bush.gameObject);
        }

        /// <summary>C-1027: ground slam self-tests.</summary>
        private static System.Collections.IEnumerator C1027Slam(Player p)
        {
            // The setup is cleared first and the CritNoBonus row is kept in every mod set below,
            // so each built hit differs only in the slam flag, the damage types and the one extra
            // row.
            Clear(p);
            var test = new Mod(Stat.CritNoBonus, 1f, false);
            Mod[] rows = { test };

            ItemDrop.ItemData atgeir = null;
            string tried = null;
            // Atgeirs are tried in order; tried names the weapon the later messages report.
            string[] made = { "AtgeirIron", "AtgeirBronze", "AtgeirBlackmetal" };
            for (int i = 0; i < made.Length; i++)
            {
                if (ZNetScene.instance.GetPrefab(made[i]) == null) continue;
                atgeir = GiveRaw(p, made[i]);
                tried = made[i];
                if (atgeir != null) break;
            }
            if (atgeir == null)
            {
                C1027(false, "no atgeir prefab to test with");
                yield break;
            }
            yield return Wield(p, atgeir, 4f);

            // The dummy may be null; the live check is then skipped, and the finally block guards
            // its destroy.
            var dummy = C1027Dummy(p, 2f);
            try
            {
                Rows(rows);
                yield return W(ArenaBumpsMax);

                // If the build leaves these types unchanged, expected is 20 + 0.5 × (30 + 40) =
                // 55, which the check accepts within 3%, that is 53.35 to 56.65. Fire must stay
                // within 1% of the ordinary hit.
                var types = new HitData.DamageTypes { m_blunt = 20f, m_slash = 30f, m_pierce = 40f, m_fire = 50f };
                var ordinary = C1027Build(p, atgeir, dummy, false, types);
                var slammed = C1027Build(p, atgeir, dummy, true, types);

                // The 0.5 is fixed here, while the message prints the slam.cutting-to-blunt knob
                // beside it.
                var expected = ordinary.m_damage.m_blunt + 0.5f * (ordinary.m_damage.m_slash + ordinary.m_damage.m_pierce);
                C1027(slammed.m_damage.m_slash == 0f && slammed.m_damage.m_pierce == 0f,
                    $"slam deals no slashing/piercing: slash {slammed.m_damage.m_slash:0.##}, pierce {slammed.m_damage.m_pierce:0.##}");
                C1027(expected > 0f && Mathf.Abs(slammed.m_damage.m_blunt - expected) <= expected * 0.03f,
                    $"slam blunt = blunt + 50% of slashing and piercing: {slammed.m_damage.m_blunt:0.##} (expected {expected:0.##}, knob {Tunables.Of("slam.cutting-to-blunt"):0.##})");
                C1027(ordinary.m_damage.m_fire > 0f && Mathf.Abs(slammed.m_damage.m_fire - ordinary.m_damage.m_fire) <= ordinary.m_damage.m_fire * 0.01f,
                    $"slam fire in full: {slammed.m_damage.m_fire:0.##} vs ordinary {ordinary.m_damage.m_fire:0.##}");

                // A pierce-only slam has no blunt of its own, so a nonzero blunt shows that the
                // folded pierce was added rather than dropped.
                var pierceOnly = C1027Build(p, atgeir, dummy, true, new HitData.DamageTypes { m_pierce = 40f });
                C1027(pierceOnly.m_damage.GetTotalDamage() > 0f && pierceOnly.m_damage.m_blunt > 0f,
                    $"pierce-only slam is not zero: blunt {pierceOnly.m_damage.m_blunt:0.##}, total {pierceOnly.m_damage.GetTotalDamage():0.##}");

                // With 100% blunt to fire, all three physical types must end at zero and fire must
                // rise above the plain slam, so the blunt folded in from cutting damage is
                // converted too.
                rows = new[] { test,
                    new Mod(Stat.Conversion, 1f, false) { Overs = new[] { Subject.Blunt, Subject.Fire } } };
                Rows(rows);
                yield return W(ArenaBumpsMax);
                var gained = C1027Build(p, atgeir, dummy, true, types);
                C1027(gained.m_damage.m_blunt == 0f && gained.m_damage.m_slash == 0f && gained.m_damage.m_pierce == 0f
                        && gained.m_damage.m_fire > slammed.m_damage.m_fire,
                    $"100% blunt -> fire on a slam: blunt {gained.m_damage.m_blunt:0.##}, fire {gained.m_damage.m_fire:0.##} (folded part converts too)");

                // With 100% slashing to blunt, blunt must exceed the plain slam's, so the full
                // slash is counted rather than only the folded half.
                rows = new[] { test,
                    new Mod(Stat.Conversion, 1f, false) { Overs = new[] { Subject.Slashing, Subject.Blunt } } };
                Rows(rows);
                yield return W(ArenaBumpsMax);
                var regained = C1027Build(p, atgeir, dummy, true, types);
                C1027(regained.m_damage.m_blunt > slammed.m_damage.m_blunt && regained.m_damage.m_slash == 0f,
                    $"100% slashing -> blunt on a slam keeps the whole slash: blunt {slammed.m_damage.m_blunt:0.##} -> {regained.m_damage.m_blunt:0.##}");

                // MasterySlam1 should make the atgeir's effective alt attack Ground Strike, and
                // its preview must show blunt only.
                rows = new[] { test, new Mod(Stat.MasterySlam1, 1f, false) };
                Rows(rows);
                yield return W(0.5f);
                var atk = AltAttacks.Effective(atgeir, Progress.Current.Stats);
                C1027(atk != null && GroundStrike.Is(atk), tried + " carries Ground Strike: " + (atk == null ? AgNone : atk.m_attackType + " " + atk.m_attackAnimation));
                var preview = Preview.Typed(atgeir, Progress.Current.Stats, atk);
                C1027(preview.m_blunt > 0f && preview.m_slash == 0f && preview.m_pierce == 0f,
                    $"Ground Strike preview: blunt {preview.m_blunt:0.##}, slash {preview.m_slash:0.##}, pierce {preview.m_pierce:0.##}");

                if (dummy != null)
                {
                    Face(p, dummy, true);
                    var before = dummy.GetHealth();
                    // Stamina is topped up so the live attack is not refused for lack of it.
                    p.AddStamina(999f);
                    c1027Target = dummy;
                    c1027Seen.Clear();
                    var probe = C1027Probe("pov.selftest.c1027slam");
                    bool started;
                    // C# forbids yield return inside a try that has a catch, so the probe is
                    // removed here only if StartAttack throws, and then in the finally after the
                    // yield, which also runs when the coroutine is stopped during the wait.
                    try { started = p.StartAttack(null, true); }
                    catch { probe.UnpatchSelf(); throw; }

                    try { yield return W(3f); }
                    finally
                    {
                        probe.UnpatchSelf();
                        c1027Target = null;
                    }

                    float seenBlunt = 0f, seenCutPierce = 0f;
                    foreach (var seenHit in c1027Seen)
                    {
                        seenBlunt += seenHit.m_blunt;
                        seenCutPierce += seenHit.m_slash + seenHit.m_pierce;
                    }
                    // The check needs every condition at once: the attack started, a hit arrived,
                    // there was blunt and no slash or pierce, and the dummy lost health.
                    C1027(started && c1027Seen.Count > 0 && seenBlunt > 0f && seenCutPierce == 0f
                        && dummy.GetHealth() < before,
                        $"live Ground Strike with {tried}: started {started}, hits {c1027Seen.Count}, blunt {seenBlunt:0.##}, slash+pierce {seenCutPierce:0.##}, HP {before:0}->{dummy.GetHealth():0}");
                }
            }
            finally
            {
                // The dummy is destroyed and the mods are reset to an empty set even if a check or
                // yield fails.
                if (dummy != null) ZNetScene.instance.Destroy(dummy.gameObject);
                Clear(p);
                Rows(Array.Empty<Mod>());
            }
        }

        /// <summary>C-1027: the evasion cost against a wild attacker follows the scaled blow, and a
        /// hit dropped by a patch at Priority.First is never evaded.</summary>
        private static System.Collections.IEnumerator C1027EvadeOrder(Player p)
        {
            // A flat 1e6 EvasionRatingPct is applied and god mode is turned on, so hits get evaded
            // and the player survives the repeated blows.
            SelfTest.Clear(p);
            var guard = new Mod[] { new Mod(Stat.EvasionRatingPct, 1e6f, false) { Form = Form.Flat } };
            SelfTest.Rows(guard);
            p.SetGodMode(true);
            yield return SelfTest.W(0.4f);

            var at = p.transform.forward;
            var stats = Progress.Current.Stats;
            Character broom = null;
            string came = null;
            foreach (var name in new[] { "Charred_Melee", "Fenring", "Draugr" })
            {
                if (ZNetScene.instance.GetPrefab(name) == null) continue;
                broom = SelfTest.RcSpawn(name, p.transform.position + at * 3f, -at);
                came = name;
                if (broom != null) break;
            }
            if (broom == null)
            {
                SelfTest.C1027(false, "no wild attacker");
            }
            else
            {
                SelfTest.Calm(new List<Character> { broom });
                SelfTest.C1027NoAi(broom);
                yield return SelfTest.W(0.4f);

                // Look for a blow whose scaled cost differs from the unscaled one and is affordable.
                var factor = EnemyDifficulty.DamageFactor(broom);
                // blow stays 0 until a match is found, which also ends the loop.
                float blow = 0f, paid = 0f, unscaled = 0f;
                // hurt grows from 1 by × 1.25 while it is at most 4000, so at most 38 sizes are
                // tried. A size is chosen when the costs differ by more than max(0.5, 10% of the
                // raw cost), so a raw cost of 10 needs a gap above 1, and the scaled cost is below
                // max stamina.
                for (float hurt = 1f; hurt <= 4000f && blow == 0f; hurt *= 1.25f)
                {
                    // The scaled hit is built with zero damage, then given slash = hurt and passed
                    // through ScaleCombat. The raw hit gets hurt directly, so the two forecasts
                    // differ only by the factor.
                    var raw = SelfTest.C1027Plain(p, broom, 0f, 0f);
                    raw.m_damage.m_slash = hurt;
                    raw.m_damage = EnemyDifficulty.ScaleCombat(raw.m_damage, factor);
                    var scaledCost = Evasion.StaminaCost(p, stats, EvasionForecast.HealthDamage(p, raw, broom, stats));
                    var rawCost = Evasion.StaminaCost(p, stats, EvasionForecast.HealthDamage(p, SelfTest.C1027Plain(p, broom, hurt, 0f), broom, stats));
                    if (Mathf.Abs(scaledCost - rawCost) > Mathf.Max(0.5f, rawCost * 0.1f)
                        && scaledCost < p.GetMaxStamina())
                    {
                        blow = hurt; paid = scaledCost; unscaled = rawCost;
                    }
                }
                if (blow == 0f)
                {
                    SelfTest.C1027(false, $"no blow found where the scaled cost differs from the unscaled (factor {factor:0.##})");
                }
                else
                {
                    // Up to 30 tries with stamina refilled each time; an evasion is detected by a
                    // change in the IncomingHit.Evaded counter.
                    var landed = false;
                    for (var tries = 0; tries < 30 && !landed; tries++)
                    {
                        p.AddStamina(999f);
                        yield return SelfTest.W(0.05f);
                        var evadedBefore = IncomingHit.Evaded;
                        // The unscaled blow is sent, so matching the scaled forecast shows that
                        // scaling was applied on the way in.
                        p.Damage(SelfTest.C1027Plain(p, broom, blow, 0f));
                        yield return SelfTest.W(0.1f);
                        if (IncomingHit.Evaded != evadedBefore)
                        {
                            landed = true;
                            // The paid cost must match the scaled forecast within max(0.05, paid ×
                            // LumClipMax), with a factor above 1.01 so the two forecasts are
                            // distinguishable.
                            SelfTest.C1027(factor > 1.01f && Mathf.Abs(Evasion.LastCost - paid) <= Mathf.Max(0.05f, paid * SelfTest.LumClipMax),
                                $"evasion cost against {came} (DamageFactor {factor:0.##}), blow {blow:0.#}: paid {Evasion.LastCost:0.##}, scaled forecast {paid:0.##}, unscaled would be {unscaled:0.##}");
                        }
                        else if (tries % 6 == 5)
                        {
                            // After every sixth failed try (tries 5, 11, 17, 23 and 29), this
                            // waits the evasion.decay-reset time plus 0.2 before trying again.
                            yield return SelfTest.W(Tunables.Of("evasion.decay-reset") + 0.2f);
                        }
                    }
                    if (!landed) SelfTest.C1027(false, "no hit was evaded in 30 tries");
                }
                ZNetScene.instance.Destroy(broom.gameObject);
            }

            var knocker = SelfTest.RcSpawn("Greydwarf", p.transform.position + at * 3f, -at);
            // The early exit resets the mods itself, since it returns before the finally block
            // below exists.
            if (knocker == null) { SelfTest.C1027(false, "no greydwarf"); SelfTest.Rows(Array.Empty<Mod>()); yield break; }
            SelfTest.Calm(new List<Character> { knocker });
            SelfTest.C1027NoAi(knocker);
            yield return SelfTest.W(ArenaBumpsMax);

            // Priority.First makes the wall prefix run before every other prefix on RPC_Damage.
            var wall = new Harmony("pov.selftest.c1027wall");
            wall.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1027Wall)) { priority = Priority.First });
            try
            {
                // Walled hits carry this mark and control hits carry 0, so only the first batch is
                // matched by the wall.
                SelfTest.c1027WallMark = 7.6543f;
                // Waiting out evasion.decay-reset before each batch gives both batches the same
                // starting state.
                yield return SelfTest.W(Tunables.Of("evasion.decay-reset") + 0.2f);
                var befor = Evasion.Total;
                var stam = p.GetStamina();
                for (var tries = 0; tries < 8; tries++)
                {
                    p.Damage(SelfTest.C1027Plain(p, knocker, 20f, SelfTest.c1027WallMark));
                    yield return SelfTest.W(0.05f);
                }
                // fell counts evasions during the walled batch and must be 0.
                var fell = Evasion.Total - befor;
                yield return SelfTest.W(Tunables.Of("evasion.decay-reset") + 0.2f);

                // The same hits with no wall must be evaded, or the drop proves nothing.
                var controlBefore = Evasion.Total;
                // The control batch repeats the 8 hits unmarked, with stamina topped up before
                // each, and must produce at least one evasion for the zero above to mean anything.
                for (var tries = 0; tries < 8; tries++)
                {
                    p.AddStamina(999f);
                    p.Damage(SelfTest.C1027Plain(p, knocker, 20f, 0f));
                    yield return SelfTest.W(0.05f);
                }

                SelfTest.C1027(fell == 0,
                    $"8 hits dropped by a wall at Priority.First: evasions {fell}, stamina {stam:0}->{p.GetStamina():0}");
                SelfTest.C1027(Evasion.Total > controlBefore,
                    $"control: the same hits without the wall are evaded: {Evasion.Total - controlBefore} of 8");
            }
            finally
            {
                // Cleanup runs even if a yield or check throws: the patch is removed, the mark
                // cleared, the knocker destroyed and the mods emptied.
                wall.UnpatchSelf();
                SelfTest.c1027WallMark = 0f;
                if (knocker != null) ZNetScene.instance.Destroy(knocker.gameObject);
                SelfTest.Rows(Array.Empty<Mod>());
            }
        }
    }
}
