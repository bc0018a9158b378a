// The self-test for Fan of Knives (with its branches) and Wide Echo (on Cyclone), plus the
// adrenaline of primary and additional arrows.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// Fan of Knives and its branches on the copper knife, Wide Echo on the polearm's Cyclone,
        /// and the adrenaline calls of a primary and an additional arrow.
        private static IEnumerator FanSupports1206Step(Player p)
        {
            // The scope keeps the player and every foe spawned during the step, so the finally
            // block can remove whatever is left even when a check fails partway through.
            ArenaScope arena = new ArenaScope();
            arena.p = p;
            // ErrStart pairs with ErrStop in the closing report, and acBad is reset here so the
            // reported FAIL count covers only this step.
            SelfTest.ErrStart();
            acBad = 0;
            // These two pool mods go into every Rows call below, so stamina and eitr stay raised
            // while the other mods are swapped in and out.
            Mod maxStamina = new Mod(Stat.MaxStaminaFlat, 800f, false);
            Mod maxEitr = new Mod(Stat.MaxEitrFlat, 200f, false);
            Clear(p);
            Rows(maxStamina, maxEitr);
            p.SetGodMode(true);
            yield return ToArena(p);
            PinSkillRoll();
            // The board is saved as its raw form so the finally block can restore it, and a null
            // value restores a fresh board instead.
            string board = GemPlayer.Raw;
            arena.foes = new List<Character>();
            // The controller is turned off for the whole run and turned back on in finally, but
            // only if the component was found.
            PlayerController hold = p.GetComponent<PlayerController>();
            if (hold != null) hold.enabled = false;
            try
            {
                // A clear direction for the throws: nothing solid within 16 m at either height.
                FanRun run = new FanRun();
                run.Arena = arena;
                run.fwd = run.Arena.Forward();
                // Sixteen steps of 22.5° cover a full circle. The first direction with nothing
                // solid within 16 m at both the ArenaFlat and ArenaBumpsMax heights is kept. If
                // every direction is blocked, fwd stays the arena's forward.
                for (int k = 0; k < 16; k++)
                {
                    Vector3 d = Quaternion.AngleAxis(22.5f * k, Vector3.up) * run.Arena.Forward();
                    if (!Physics.Raycast(p.transform.position + Vector3.up * ArenaFlat, d, 16f, RecallThrow.Solids)
                        && !Physics.Raycast(p.transform.position + Vector3.up * ArenaBumpsMax, d, 16f, RecallThrow.Solids))
                    {
                        run.fwd = d;
                        break;
                    }
                }
                run.anchor = p.transform.position;

                // The copper knife: Fan of Knives alone, then with each branch.
                ItemDrop.ItemData knife = Give(p, "KnifeCopper");
                yield return Wield(p, knife, 4f);
                // All tally counters start at zero before the first throw, and each check below
                // reads them through run.Tally().
                run.n = 0;
                run.pierceMin = 0;
                run.chainMin = 0;
                run.links = 0;
                run.bursts = 0;
                run.shafts = 0;
                run.carried = 0;
                yield return SetBoard((0, 0, "tech-fan-of-knives"));
                Ac(AltAttacks.MadeBy(knife.m_shared.m_secondaryAttack) == SkillVolleys.FanProvider, "Fan of Knives is the knife's alternative attack");
                yield return run.Throw();
                // The count from Fan of Knives alone is the baseline that the branch and tree
                // checks measure against.
                int alone = run.n;
                // The tunable is rounded to a whole knife, for example 7.6 becomes 8. The bare fan
                // must throw at least that many knives and show no pierce, chain, burst or shaft.
                int expected = Mathf.RoundToInt(Tunables.Of("fanknives.count"));
                Ac(alone >= expected && run.pierceMin == 0 && run.chainMin == 0 && run.bursts == 0 && run.shafts == 0,
                    "alone: " + run.Tally());

                yield return SetBoard((0, 0, "tech-fan-of-knives"), (1, 0, "extra-projectile"));
                yield return run.Throw();
                // Branching must add exactly the gem's "extra" value on top of the baseline,
                // neither more nor fewer.
                Ac(run.n == alone + GemCount("extra-projectile", "extra"),
                    $"Branching: {run.Tally()} (want {alone} + {GemCount("extra-projectile", "extra")} knives)");

                yield return SetBoard((0, 0, "tech-fan-of-knives"), (1, 0, "pierce"));
                yield return run.Throw();
                Ac(run.pierceMin >= GemCount("pierce", "extra"),
                    $"Through the Ranks: {run.Tally()} (want pierce {GemCount("pierce", "extra")} on every knife)");

                yield return SetBoard((0, 0, "tech-fan-of-knives"), (1, 0, "chain"));
                yield return run.Throw();
                Ac(run.chainMin >= GemCount("chain", "extra") && run.links > 0,
                    $"Leap: {run.Tally()} (want chain {GemCount("chain", "extra")} on every knife, chains flown)");

                yield return SetBoard((0, 0, "tech-fan-of-knives"), (1, 0, "ailment-burst"));
                yield return run.Throw();
                // carried == n requires every thrown knife to carry the support, and bursts > 0
                // requires at least one of them to have struck.
                Ac(run.carried == run.n && run.bursts > 0,
                    "Shrapnel Burst: " + run.Tally() + " (every knife carries it, bursts where they strike)");

                yield return SetBoard((0, 0, "tech-fan-of-knives"), (1, 0, "echo"));
                yield return run.Throw();
                Ac(run.carried == run.n && run.shafts > 0,
                    "Echoing Shaft: " + run.Tally() + " (every knife carries it, a shaft strikes the hit foe)");

                // The board goes back to the bare fan, so the next throws measure only the tree
                // mods given through Rows.
                yield return SetBoard((0, 0, "tech-fan-of-knives"));

                // Projectile flight through the tree's own mods: «+1 projectile» and «+1 chain».
                Rows(maxStamina, maxEitr,
                     new Mod(Stat.ExtraProjectiles, 1f, false) { Form = Form.Flat },
                     new Mod(Stat.ProjectileChain, 1f, false) { Form = Form.Flat });
                // A short pause comes between changing the rows and throwing; the same pause
                // follows each Rows change below.
                yield return W(0.4f);
                yield return run.Throw();
                Ac(run.n == alone + 1 && run.chainMin >= 1 && run.links > 0,
                    $"tree «+1 projectile», «+1 chain»: {run.Tally()} (want {alone + 1} knives, chain 1)");

                Rows(maxStamina, maxEitr,
                     new Mod(Stat.AdditionalProjectileChance, 1f, false) { Form = Form.Flat },
                     new Mod(Stat.ProjectileChainChance, 1f, false) { Form = Form.Flat });
                yield return W(0.4f);
                yield return run.Throw();
                // A chance of 1 means 100%, so the extra knife and the chain are expected on this
                // throw just as with the flat mods.
                Ac(run.n == alone + 1 && run.chainMin >= 1,
                    $"tree «100% chance of a projectile / a chain»: {run.Tally()} (want {alone + 1} knives, chain 1)");

                // «when throwing» +100% chance of a projectile, «+1 chain with projectiles»: reported only.
                Mod chanceT = new Mod(Stat.AdditionalProjectileChance, 1f, false) { Form = Form.Flat };
                // These mods apply only over Throwing and over Projectile. Their result is printed
                // through Line and never checked with Ac.
                chanceT.Overs = new[] { Subject.Throwing };
                Mod chainT = new Mod(Stat.ProjectileChain, 1f, false) { Form = Form.Flat };
                chainT.Overs = new[] { Subject.Projectile };
                Rows(maxStamina, maxEitr, chanceT, chainT);
                yield return W(0.4f);
                yield return run.Throw();
                Line("  (info) «when throwing» +100% chance, «+1 chain with projectiles»: " + run.Tally());
                // The rows go back to the pools alone before the polearm checks.
                Rows(maxStamina, maxEitr);
                yield return W(ArenaBumpsMax);

                // Wide Echo: the polearm's Cyclone spins a wider area with it than alone.
                ItemDrop.ItemData spear = Give(p, "AtgeirIron");
                yield return Wield(p, spear, 4f);
                yield return SetBoard((0, 0, "tech-cyclone"));
                Ac(Cyclone.Is(spear.m_shared.m_attack), "Cyclone is the polearm's attack");
                yield return run.Settle();

                // The returned value is printed as the area multiplier, and the out value is
                // printed as the radius in metres.
                float radius = ReadCycloneArea(out float reach);
                yield return SetBoard((0, 0, "tech-cyclone"), (1, 0, "wide"));
                Scheme live = GemPlayer.Scheme;
                // The null-conditional makes a missing live scheme fail the link check instead of
                // throwing.
                Node cycloneNode = live?.Nodes.Values.FirstOrDefault(node => node.Key == "tech-cyclone");
                Ac(cycloneNode != null && cycloneNode.Supports.Any(s => s.Key == "wide"), "Wide Echo is linked to Cyclone");
                yield return run.Settle();

                float radiusFan = ReadCycloneArea(out float reachFan);
                // f is the gem's "area" value at level 1.
                float f = GemCatalog.Value(GemCatalog.Find("wide"), "area", 1);
                // The check needs radiusFan ≥ radius × (1 + f × LumShare) − 0.001. For example,
                // with radius 1.2 and f 0.25 that is 1.2 × (1 + 0.25 × LumShare) − 0.001. The
                // reach must also exceed reach × ArenaFlat, while the message shows radius × (1 +
                // f) for comparison.
                Ac(radius > 0f && radiusFan >= radius * (1f + f * LumShare) - 0.001f && reachFan > reach * ArenaFlat,
                    string.Format("Cyclone's spin area: alone ×{0:0.###} (radius {1:0.##} m), with Wide Echo ×{2:0.###} (radius {3:0.##} m; want ≈ ×{4:0.###})",
                        radius, reach, radiusFan, reachFan, radius * (1f + f)));

                // Adrenaline: a primary arrow generates it, an additional one (suppressed) does not.
                ItemDrop.ItemData bow = GiveRaw(p, "Bow");
                ItemDrop.ItemData arrow = GiveRaw(p, "ArrowWood");
                // Any missing link in the chain gives null, which fails the check and skips both
                // cases.
                GameObject arrowProj = arrow?.m_shared?.m_attack?.m_attackProjectile;
                Ac(bow != null && arrowProj != null, "adrenaline check has a regular bow and arrow");
                if (bow != null && arrowProj != null)
                {
                    // Case false is a primary arrow; case true is one marked as additional through
                    // Suppress.
                    bool[] inherit = { false, true };
                    for (int k = 0; k < inherit.Length; k++)
                    {
                        bool inheritCase = inherit[k];
                        Character target = run.Arena.SpawnFoe(run.fwd, 5f, 0f);
                        yield return W(0.15f);
                        // A failed spawn is recorded as a failed check, and the loop goes on to
                        // the next case.
                        if (target == null)
                        {
                            Ac(false, "adrenaline target spawned");
                            continue;
                        }
                        // The hit carries 1000 blunt damage and a stagger multiplier of 1000, and
                        // the player is set as its attacker.
                        HitData hit = new HitData { m_skill = Skills.SkillType.Bows, m_skillRaiseAmount = 1f, m_staggerMultiplier = 1000f };
                        hit.m_damage.m_blunt = 1000f;
                        hit.SetAttacker(p);
                        // The arrow is placed 1 m short of the target's centre, facing along fwd,
                        // and OnHit is then called directly rather than waiting for it to fly.
                        GameObject projObject = UnityEngine.Object.Instantiate(arrowProj, target.GetCenterPoint() - run.fwd, Quaternion.LookRotation(run.fwd));
                        Projectile proj = projObject.GetComponent<Projectile>();
                        proj.Setup(p, run.fwd * 20f, 0f, hit, bow, arrow);
                        // A positive adrenaline value is set, so a primary arrow has something to
                        // grant.
                        proj.m_adrenaline = 2f;
                        if (inheritCase) ProjectileAdrenaline.Suppress(proj);
                        // The list is emptied right before the hit, so its count holds only calls
                        // made from this point on.
                        adrenCalls.Clear();
                        proj.OnHit(target.m_collider, target.GetCenterPoint(), false, -run.fwd);
                        yield return W(ArenaBumpsMax);
                        // The primary case passes with at least one call, and the additional case
                        // passes only with none.
                        bool ok = !inheritCase ? adrenCalls.Count > 0 : adrenCalls.Count == 0;
                        Ac(ok, string.Format("{0} projectile: {1} positive adrenaline calls, target health {2:0}",
                            inheritCase ? "additional" : "primary", adrenCalls.Count, target.GetHealth()));
                        // The arrow object is destroyed only if it still exists and its network
                        // view is valid.
                        if (projObject != null && proj.m_nview != null && proj.m_nview.IsValid())
                            ZNetScene.instance.Destroy(projObject);
                        run.Arena.ClearFoes();
                    }
                }
            }
            finally
            {
                // The finally block runs when the iterator ends or is disposed, so these resets
                // also follow a coroutine stopped early.
                Cyclone.TestHold = false;
                arena.ClearFoes();
                Rows();
                if (hold != null) hold.enabled = true;
                if (board != null) GemPlayer.TestSet(BoardState.Parse(board));
                else GemPlayer.TestSet(BoardState.Fresh());
                // After the board is restored, the cached state is invalidated and a scheme change
                // is announced.
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                Clear(p);
            }

            // The report shows OK or the number of failed checks, followed by the errors collected
            // since ErrStart.
            Line("  fansupports1206: " + (acBad != 0 ? $"{acBad} FAIL(s)" : "OK") + "; errors: " + SelfTest.ErrStop());
        }
    }
}
