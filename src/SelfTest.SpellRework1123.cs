/*
 * Runs one coroutine self-test of the gem system in two phases, reporting failures through Ac and
 * a closing summary line. The first phase makes catalogue and board checks with no waiting. The
 * second phase equips a weapon for each scenario, installs a test board, waits for the scheme to
 * rebuild, spawns foes and casts or runs the gem. It then compares hit counters and foe health
 * before and after. Player input, the combat lock, the test aim and the spawned foes are shared
 * state that is changed for the run and undone in the finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator SpellRework1123Step(Player p)
        {
            ErrStart();
            // acBad is reset here so the summary at the end counts only the failures from this
            // step; a check that passes leaves it at zero.
            acBad = 0;
            Clear(p);
            Rows(new Mod(Stat.MaxEitrFlat, 600f, false), new Mod(Stat.MaxStaminaFlat, 500f, false));
            p.SetGodMode(true);
            PinSkillRoll();
            yield return ToArena(p);
            yield return GbOpenGround(p);

            List<Character> foes = new List<Character>();
            PlayerController pc = p.GetComponent<PlayerController>();
            // Player input is turned off so it cannot move or turn the player while the test aims
            // and casts; the finally block turns it back on.
            if (pc != null) pc.enabled = false;
            try
            {
                GemPlayer.CombatLockOff = true;
                // at is the fixed cell (0,0). lin is its first neighbour and is the support slot
                // in checks 5 and 7. First() throws if the cell has no neighbours.
                Cell at = GbAt(0, 0), lin = GemBoard.Neighbours(at).First();

                // 1. Barbed Mantle is hidden and out of the drops
                GemDef mirror = GemCatalog.Find("mirror");
                Ac(mirror != null && mirror.Hidden && mirror.NotInDrops, "Barbed Mantle is out: no drops, no cutting (a copy already owned keeps working)");

                // 2. Echoing Shaft is in the catalogue, a support of projectiles
                GemDef echo = GemCatalog.Find("echo");
                // A support must also not be a spell, so an echo that is flagged as a spell fails
                // even if its role and accepted tags are right.
                Ac(echo != null && echo.Role == Role.Support && (echo.Accepts & Tag.Projectile) != 0 && !echo.IsSpell,
                    $"Echoing Shaft is a support of projectiles ({(echo == null ? (Role?)null : echo.Role)})");

                // 3. The block trigger takes both death effects
                GemDef act = GemCatalog.Find("activate-block");
                string feedActB = GemBoard.WhyNotFeed(act, GemCatalog.Find("effect-death-fire"));
                string feedActX = GemBoard.WhyNotFeed(act, GemCatalog.Find("effect-death-bleed"));
                // WhyNotFeed gives null when the feed is allowed, so both must be null; any reason
                // text appears in the log in place of "ok".
                Ac(feedActB == null && feedActX == null, "Flame of the Fallen and Blood Legacy take any meta gem (a block trigger: " + (feedActB ?? "ok") + " / " + (feedActX ?? "ok") + ")");

                // 4. Through the Ranks: two copies beside one spell link one
                //    and idle the other
                List<Cell> v = GemBoard.Neighbours(at).Take(2).ToList();
                // With fewer than two neighbours this check is skipped and no Ac call is made, so
                // it neither passes nor fails.
                if (v.Count == 2)
                {
                    Scheme s = GemBoard.Resolve(GbBoard((at.Id, "ice-shards"), (v[0].Id, "pierce"), (v[1].Id, "pierce")),
                        99f, 400f, 0f, -1f);
                    Node n = s.Nodes[at.Id];
                    // One support on Ice Shards and an idle second slot pass. If both copies
                    // linked, the count would be 2 and the check would fail.
                    Ac(n.Supports.Count(x => x.Def.Id == "pierce") == 1 && s.Nodes[v[1].Id].State == NodeState.Idle,
                        $"two Through the Ranks beside Ice Shards: one links ({n.Supports.Count}), the other idles ({string.Join("; ", s.Nodes[v[1].Id].Why)})");
                }

                // 5. Echoing Shaft beside Ice Shards: the shards' hits are struck
                //    again by shafts
                ItemDrop.ItemData staff = Give(p, "StaffIceShards");
                yield return Wield(p, staff, 4f);
                // Setting the board alone is not enough. The cached scheme is invalidated, the
                // runtime is notified and the alt attacks are refreshed, and then the wait lets
                // the rebuild land before Scheme.Hand is read.
                GemPlayer.TestSet(GbBoard((at.Id, "ice-shards"), (lin.Id, "echo")));
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                Node hand = GemPlayer.Scheme.Hand;
                Ac(hand != null && hand.Def.Id == "ice-shards" && hand.Mods.EchoShare > 0f,
                    $"the echo supports Ice Shards beside it (share {(hand != null ? hand.Mods.EchoShare : 0f):0.##})");
                Character echoNear = SpawnFoe(p, foes, 5f, 0f);
                Character echoFar = SpawnFoe(p, foes, 7f, 1.5f);
                yield return W(0.5f);
                if (echoNear != null)
                {
                    int shafts = SpellGems.ShaftHits;
                    // Both foes' health is summed and a missing far foe counts as 0, so damage to
                    // either foe lowers the total.
                    float before = echoNear.GetHealth() + (echoFar != null ? echoFar.GetHealth() : 0f);
                    ((Character)p).AddEitr(9999f);
                    SpellGems.TestAim = echoNear;
                    SpAim(p, echoNear);
                    // A failed cast is only logged here. The check below still fails because the
                    // counters and health do not change.
                    if (!SpellGems.TestCast(p)) Line("  ! could not cast ice-shards: " + SpellGems.WhyNot(p, out _));
                    yield return W(0.25f);
                    yield return Shot("echo-support", 0.05f);
                    yield return W(ArenaFlat);
                    float after = (echoNear != null ? echoNear.GetHealth() : 0f) + (echoFar != null ? echoFar.GetHealth() : 0f);
                    Ac(SpellGems.ShaftHits > shafts && after < before,
                        $"the shards' hits were struck again by shafts: {SpellGems.ShaftHits - shafts} shafts, foes {before:0} -> {after:0}");
                }
                // The foes are cleared and the wait follows so this scenario's foes are gone
                // before the next scenario spawns its own.
                ClearFoes(foes);
                yield return W(ArenaBumpsMax);

                // 6. Blood Legacy: no corpse, no cast; a corpse near the aim bursts
                ItemDrop.ItemData knife = Give(p, "KnifeCopper");
                yield return Wield(p, knife, 4f);
                GemPlayer.TestSet(GbBoard((at.Id, "effect-death-bleed")));
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                Character bleedFoe = SpawnFoe(p, foes, 5f, 0f);
                yield return W(0.5f);
                if (bleedFoe != null)
                {
                    ((Character)p).AddEitr(9999f);
                    SpellGems.TestAim = bleedFoe;
                    SpAim(p, bleedFoe);
                    // This reason is read before any corpse is recorded, so a non-null value here
                    // is the expected refusal; the read after Noted must be null.
                    string noCorpse = SpellGems.WhyNot(p, out _);
                    // A corpse is recorded ArenaFlat units to the right of the foe, near the aim,
                    // between the two WhyNot reads.
                    SpellGems.Noted(bleedFoe.transform.position + Vector3.right * ArenaFlat, 400f, false, 60f, 0);
                    string withCorpse = SpellGems.WhyNot(p, out _);
                    float before = bleedFoe.GetHealth();
                    int bursts = SpellGems.Bursts;
                    if (!SpellGems.TestCast(p)) Line("  ! could not cast effect-death-bleed: " + SpellGems.WhyNot(p, out _));
                    yield return W(0.5f);
                    yield return Shot("blood-legacy-corpse", 0.05f);
                    yield return W(0.4f);
                    Ac(noCorpse != null && withCorpse == null && SpellGems.Bursts > bursts && bleedFoe.GetHealth() < before,
                        $"Blood Legacy: no corpse, no cast ({noCorpse}); a corpse near the aim burst ({SpellGems.Bursts - bursts}): foe {before:0} -> {bleedFoe.GetHealth():0}");
                }
                ClearFoes(foes);
                yield return W(ArenaBumpsMax);

                // 7. Flame of the Fallen beside the block trigger: it waits with
                //    no corpse and runs with one
                ItemDrop.ItemData torch = Give(p, "Torch");
                yield return Wield(p, torch, 4f);
                GemPlayer.TestSet(GbBoard((at.Id, "activate-block"), (lin.Id, "effect-death-fire")));
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                yield return W(ArenaBumpsMax);
                Character blockFoe = SpawnFoe(p, foes, 4f, 0f);
                yield return W(0.5f);
                Node flame = GemPlayer.Scheme.Nodes.Values.FirstOrDefault(x => x.Def.Id == "effect-death-fire");
                if (blockFoe != null && flame != null)
                {
                    GemEvent ev = new GemEvent { Kind = TriggerEvent.Block, Target = blockFoe, Pos = blockFoe.GetCenterPoint(), Weapon = torch };
                    // CanRun is asked the same question twice, first with no corpse and then after
                    // one is noted, to show that the corpse alone flips the answer.
                    bool runsBare = SpellGems.CanRun(flame, ev, p);
                    SpellGems.Noted(blockFoe.transform.position + Vector3.left * ArenaFlat, 600f, false, 0f, 0);
                    bool runsCorpse = SpellGems.CanRun(flame, ev, p);
                    float before = blockFoe.GetHealth();
                    // Running the node directly with a built block event does the work of a real
                    // block, so no blocking input is needed.
                    SpellGems.Run(flame, ev, p, true);
                    yield return W(0.6f);
                    yield return Shot("flame-fallen-block", 0.05f);
                    yield return W(ArenaBumpsMax);
                    Ac(!runsBare & runsCorpse && blockFoe.GetHealth() < before,
                        $"Flame of the Fallen from a block: waits with no corpse ({runsBare}), runs with one ({runsCorpse}): foe {before:0} -> {blockFoe.GetHealth():0}");
                }
                else
                {
                    // Unlike checks 5 and 6, a missing foe or node here is counted as a failure.
                    Ac(false, "Flame of the Fallen beside the block trigger: no node or foe");
                }
                ClearFoes(foes);
            }
            finally
            {
                // This cleanup runs whether the step finishes or throws. It removes the foes and
                // restores the combat lock, the test aim and player input.
                EndFoes(p, foes);
                GemPlayer.CombatLockOff = false;
                SpellGems.TestAim = null;
                if (pc != null) pc.enabled = true;
            }
            // For example, acBad 2 prints "2 FAIL(s)". The error text comes from ErrStop, which
            // closes the capture opened by ErrStart.
            Line("  spellrework1123: " + (acBad == 0 ? "OK" : acBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
