/*
 * Runs three gem-scope scenarios on a test player and checks the results. It captures the saved
 * board first, lays out gems for each scenario and reads nodes back through itk, then compares
 * each node's itm result over chip sets against a base times itl factor. Each scenario then makes
 * a real attack against arena foes and compares the attack's scope with the hit's scope. Scenario
 * A is Cyclone, B is Ground Strike, and C is Fireball on the staff. A finally block runs on every
 * exit, including the early yield breaks: it kills leftover foes, clears the rows, restores the
 * captured board and clears the player. A one-line OK or failure count is logged at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    // The gem scope checks:
    //
    //   Cyclone with Wide Echo, and Leap Slam beside it: each gem's work over
    //     the chips carries its own level and supports only, and a real spin
    //     is Cyclone's work, its last hit too.
    //   Ground Strike with Deep Wound, and Leap Slam: the same, and a real
    //     slam is Ground Strike's work.
    //   The open (the sheet, the tooltips) still does every row's work.
    //
    //   And with the Kindling Staff's Fireball moved onto the board beside
    //     Hallowed Ground and Wide Echo: Fireball's work is its own level
    //     alone, Hallowed Ground keeps its level and the Echo, and the open
    //     does both.  A real cast is Fireball's work, its hit too.
    public static partial class SelfTest
    {
        /// <summary>
        /// A coroutine, so every yield return waits for the inner routine or delay before the next
        /// step runs.
        /// </summary>
        private static IEnumerator GemScope1204Step(Player p)
        {
            SelfTest.byh scene = new SelfTest.byh();
            scene.p = p;
            SelfTest.ErrStart();
            // The failure count is zeroed here and read for the summary line at the end, so it
            // counts only this test's failed checks.
            SelfTest.acBad = 0;
            // Stamina and eitr rows give headroom for the real attacks, which also top up stamina
            // and eitr just before striking.
            Mod stamina = new Mod(Stat.MaxStaminaFlat, 500f, false);
            Mod eitr = new Mod(Stat.MaxEitrFlat, 300f, false);
            Mod gemLevel = new Mod(Stat.GemLevel, 9f, false)
            {
                Form = Form.Flat
            };
            Mod giantLeap = new Mod(Stat.GiantLeap, 1f, false)
            {
                Overs = new Subject[] { Subject.Clubs }
            };
            // Clear runs before Rows so the test starts from an empty player, and the same Clear
            // runs again in the finally block.
            SelfTest.Clear(scene.p);
            SelfTest.Rows(new Mod[] { stamina, eitr, gemLevel, giantLeap });
            scene.p.SetGodMode(true);
            yield return SelfTest.ToArena(scene.p);

            // The saved board is read before any layout is changed, so the finally block can put
            // it back; a null value leads to a fresh board there instead.
            string raw = PassiveTree.Gems.GemPlayer.Raw;
            // Declared outside the try so the finally block can still kill foes left by an early
            // exit.
            List<Character> foes = new List<Character>();
            try
            {
                SelfTest.byi gems = new SelfTest.byi();
                gems.leap = PassiveTree.Gems.GemCatalog.Find("granted-leap-slam");
                gems.wide = PassiveTree.Gems.GemCatalog.Find("wide");
                gems.deep = PassiveTree.Gems.GemCatalog.Find("buildup");
                PassiveTree.Gems.GemDef fireball = PassiveTree.Gems.GemCatalog.Find("spell-fireball");
                PassiveTree.Gems.GemDef hallowed = PassiveTree.Gems.GemCatalog.Find("tech-hallowed-ground");
                bool found = gems.leap != null && gems.wide != null && gems.deep != null && fireball != null && hallowed != null;
                SelfTest.Ac(found, "the gems are in the catalogue");
                // With a gem missing, yield break still runs the finally block, so the player and
                // board are restored.
                if (!found)
                {
                    yield break;
                }

                PassiveTree.Gems.Cell center = SelfTest.GbAt(0, 0);
                PassiveTree.Gems.Cell east = SelfTest.GbAt(1, 0);
                PassiveTree.Gems.Cell west = SelfTest.GbAt(-1, 0);
                PassiveTree.Gems.Cell northEast = SelfTest.GbAt(1, -1);
                // Every later layout places gems by these cell ids, so a missing cell ends the
                // test rather than failing later.
                if (center == null || east == null || west == null || northEast == null)
                {
                    SelfTest.Ac(false, "board cells (0,0) (1,0) (-1,0) (1,-1)");
                    yield break;
                }

                // Cyclone goes in the centre and Wide Echo east of it. acgu then puts Leap Slam on
                // the west cell, so the test wants Leap Slam to have no supports.
                yield return SelfTest.ito(SelfTest.GbBoard(new (string, string)[] { (center.Id, "tech-cyclone"), (east.Id, "wide") }));
                yield return gems.acgu(west);
                PassiveTree.Gems.Node cyclone = SelfTest.itk("tech-cyclone");
                PassiveTree.Gems.Node leap = SelfTest.itk("granted-leap-slam");
                // The set-up check wants Cyclone at rank exactly 10 with a support matching acgv.
                // It also wants Leap Slam working with an empty Supports.
                bool spinSetUp = cyclone != null && cyclone.Works && cyclone.Rank == 10 && cyclone.Supports.Any(gems.acgv) && leap != null && leap.Works && !leap.Supports.Any();
                SelfTest.Ac(spinSetUp, string.Format("A set-up: Cyclone works {0} at level {1} (want 10) with Wide Echo {2}; Leap Slam works {3}", new object[] { cyclone?.Works, cyclone?.Rank, cyclone?.Supports.Any(gems.acgw), leap?.Works }));
                // Only nulls stop the test here; a failed set-up with both nodes present still
                // goes on to the later checks.
                if (cyclone == null || leap == null)
                {
                    yield break;
                }

                Subject[] cycloneChips = cyclone.Def.Chips;
                Subject[] leapChips = leap.Def.Chips;
                float cycloneOwn = SelfTest.itl(cyclone);
                float leapOwn = SelfTest.itl(leap);
                float cycloneBase = SelfTest.itm(null, cycloneChips, false);
                float leapBase = SelfTest.itm(null, leapChips, false);
                // Own must exceed 1.05, or base times own would equal base and the scope checks
                // could not tell the cases apart. For example, with base 1.2 and own 1.5 the check
                // wants 1.8.
                SelfTest.Ac(cycloneOwn > 1.05f && SelfTest.itn(SelfTest.itm(cyclone, cycloneChips, false), cycloneBase * cycloneOwn), string.Format("Cyclone's own work over its chips: ×{0:0.000} (want ×{1:0.000}: no gem's ×{2:0.000}, its own ×{3:0.000})", new object[] { SelfTest.itm(cyclone, cycloneChips, false), cycloneBase * cycloneOwn, cycloneBase, cycloneOwn }));
                // Leap Slam over Cyclone's chips must come back at the base alone, with none of
                // Cyclone's factor.
                SelfTest.Ac(SelfTest.itn(SelfTest.itm(leap, cycloneChips, false), cycloneBase), string.Format("Leap Slam's work over Cyclone's chips: ×{0:0.000} (want ×{1:0.000} - Cyclone's level and Wide Echo stay Cyclone's)", SelfTest.itm(leap, cycloneChips, false), cycloneBase));
                SelfTest.Ac(SelfTest.itn(SelfTest.itm(cyclone, leapChips, false), leapBase) && SelfTest.itn(SelfTest.itm(leap, leapChips, false), leapBase * leapOwn), string.Format("over Leap Slam's chips: Cyclone's work ×{0:0.000} (want ×{1:0.000}), Leap Slam's ×{2:0.000} (want ×{3:0.000})", new object[] { SelfTest.itm(cyclone, leapChips, false), leapBase, SelfTest.itm(leap, leapChips, false), leapBase * leapOwn }));
                // A null node with the open flag set must give the base times Cyclone's factor,
                // the same as Cyclone's own work.
                SelfTest.Ac(SelfTest.itn(SelfTest.itm(null, cycloneChips, true), cycloneBase * cycloneOwn), string.Format("open (the sheet, the tooltips): ×{0:0.000} over Cyclone's chips (want ×{1:0.000})", SelfTest.itm(null, cycloneChips, true), cycloneBase * cycloneOwn));

                ItemDrop.ItemData atgeir = SelfTest.Give(scene.p, "AtgeirIron");
                yield return SelfTest.Wield(scene.p, atgeir, 4f);
                AltAttacks.Refresh();
                yield return SelfTest.W(0.2f);
                // Y is zeroed and the vector normalized so the foe direction is level and of unit
                // length before it is turned 45 degrees about the up axis.
                Vector3 forward = scene.p.transform.forward;
                forward.y = 0f;
                forward.Normalize();
                foes.Add(SelfTest.ArFoe(scene.p, Quaternion.AngleAxis(45f, Vector3.up) * forward, 2.2f));
                yield return SelfTest.W(0.6f);
                // The last impact is reset to 0 so the value read after the spin can only come
                // from this attack.
                PassiveTree.Gems.GemScope.LastImpact = 0;
                scene.p.AddStamina(1000f);
                // TestHold stays set through both waits, so the reading at 112 falls inside the
                // spin. The finally block clears it as well.
                Cyclone.TestHold = true;
                scene.p.StartAttack(null, false);
                yield return SelfTest.W(ArenaBumpsMax);
                // With no current attack the scope reads 0, which fails the check as long as
                // Cyclone's chip is not 0.
                int spinScope = (scene.p.m_currentAttack == null ? 0 : PassiveTree.Gems.GemScope.OfAttack(scene.p.m_currentAttack));
                yield return SelfTest.W(1.6f);
                Cyclone.TestHold = false;
                int spinHit = PassiveTree.Gems.GemScope.LastImpact;
                yield return scene.acgt();
                // Both the attack's scope and its last impact must equal Cyclone's chip, cast to
                // int to match the int values OfAttack and LastImpact give.
                SelfTest.Ac(spinScope == (int)PassiveTree.Gems.GemScope.Chip(cyclone) && spinHit == spinScope, string.Concat(new string[] { "a real spin: the attack is ", SelfTest.itp(spinScope), "'s work, its last hit ", SelfTest.itp(spinHit), "'s (want tech-cyclone both)" }));
                foreach (Character foe in foes)
                {
                    SelfTest.GbKill(new Character[] { foe });
                }
                // The list is cleared after each kill pass so the finally block does not kill the
                // same foes twice.
                foes.Clear();

                // Scenario B reuses the same cells with Ground Strike in the centre and Deep Wound
                // east, and acgu again places Leap Slam west.
                yield return SelfTest.ito(SelfTest.GbBoard(new (string, string)[] { (center.Id, "tech-ground-strike"), (east.Id, "buildup") }));
                yield return gems.acgu(west);
                PassiveTree.Gems.Node groundStrike = SelfTest.itk("tech-ground-strike");
                // Leap Slam is looked up again because the board was rebuilt, so the node from
                // scenario A is not reused.
                leap = SelfTest.itk("granted-leap-slam");
                bool slamSetUp = groundStrike != null && groundStrike.Works && groundStrike.Supports.Any(gems.acgx) && leap != null && leap.Works && !leap.Supports.Any();
                SelfTest.Ac(slamSetUp, string.Format("B set-up: Ground Strike works {0} at level {1} with Deep Wound {2}; Leap Slam works {3} at level {4}", new object[] { groundStrike?.Works, groundStrike?.Rank, groundStrike?.Supports.Any(gems.acgy), leap?.Works, leap?.Rank }));
                if (groundStrike == null || leap == null)
                {
                    yield break;
                }

                Subject[] strikeChips = groundStrike.Def.Chips;
                leapChips = leap.Def.Chips;
                float strikeOwn = SelfTest.itl(groundStrike);
                leapOwn = SelfTest.itl(leap);
                leapBase = SelfTest.itm(null, leapChips, false);
                float strikeBase = SelfTest.itm(null, strikeChips, false);
                // Both factors must clear 1.05 here, because the checks below multiply each one in
                // or leave it out.
                SelfTest.Ac(strikeOwn > 1.05f && leapOwn > 1.05f, string.Format("both have rows of their own: Ground Strike ×{0:0.000}, Leap Slam ×{1:0.000}", strikeOwn, leapOwn));
                SelfTest.Ac(SelfTest.itn(SelfTest.itm(groundStrike, strikeChips, false), strikeBase * strikeOwn), string.Format("Ground Strike's work over its chips: ×{0:0.000} (want ×{1:0.000})", SelfTest.itm(groundStrike, strikeChips, false), strikeBase * strikeOwn));
                SelfTest.Ac(SelfTest.itn(SelfTest.itm(leap, leapChips, false), leapBase * leapOwn), string.Format("Leap Slam's work over its chips: ×{0:0.000} (want ×{1:0.000} - no Ground Strike level, no Deep Wound)", SelfTest.itm(leap, leapChips, false), leapBase * leapOwn));
                // Ground Strike over Leap Slam's chips wants the Leap base times Ground Strike's
                // factor. For example, base 1.1 and factor 1.3 give 1.43.
                SelfTest.Ac(SelfTest.itn(SelfTest.itm(groundStrike, leapChips, false), leapBase * strikeOwn), string.Format("Ground Strike's work over Leap Slam's chips: ×{0:0.000} (want ×{1:0.000} - no Leap Slam level)", SelfTest.itm(groundStrike, leapChips, false), leapBase * strikeOwn));
                // The open view wants both factors. Continuing the example with Leap's factor 1.2,
                // 1.1 × 1.3 × 1.2 gives 1.716.
                SelfTest.Ac(SelfTest.itn(SelfTest.itm(null, leapChips, true), leapBase * strikeOwn * leapOwn), string.Format("open over Leap Slam's chips: ×{0:0.000} (want ×{1:0.000}: both, as before the rule)", SelfTest.itm(null, leapChips, true), leapBase * strikeOwn * leapOwn));

                ItemDrop.ItemData club = SelfTest.Give(scene.p, "Club");
                yield return SelfTest.Wield(scene.p, club, 4f);
                AltAttacks.Refresh();
                yield return SelfTest.W(0.2f);
                foes.Add(SelfTest.GbFoe(scene.p, 1.8f, 0f));
                yield return SelfTest.W(0.6f);
                PassiveTree.Gems.GemScope.LastImpact = 0;
                scene.p.AddStamina(1000f);
                scene.p.StartAttack(null, false);
                // The scope is read after a 0.1 s wait, while the slam is still the current
                // attack.
                yield return SelfTest.W(0.1f);
                int slamScope = (scene.p.m_currentAttack == null ? 0 : PassiveTree.Gems.GemScope.OfAttack(scene.p.m_currentAttack));
                yield return SelfTest.W(1.6f);
                int slamHit = PassiveTree.Gems.GemScope.LastImpact;
                yield return scene.acgt();
                SelfTest.Ac(slamScope == (int)PassiveTree.Gems.GemScope.Chip(groundStrike) && slamHit == slamScope, string.Concat(new string[] { "a real slam: the attack is ", SelfTest.itp(slamScope), "'s work, its hit ", SelfTest.itp(slamHit), "'s (want tech-ground-strike both)" }));
                foreach (Character character in foes)
                {
                    SelfTest.GbKill(new Character[] { character });
                }
                foes.Clear();

                // From here the rows are only stamina, eitr and gem level; the giantLeap row is
                // dropped for scenario C.
                SelfTest.Rows(new Mod[] { stamina, eitr, gemLevel });
                yield return SelfTest.W(ArenaBumpsMax);
                // A fresh board with every cell unlocked holds Hallowed Ground east and Wide Echo
                // north-east. The centre and west cells are left empty, and Fireball is moved onto
                // the west cell below.
                PassiveTree.Gems.BoardState boardState = PassiveTree.Gems.BoardState.Fresh();
                PassiveTree.Gems.Cell[] cellArray = PassiveTree.Gems.GemBoard.Cells;
                for (int index = 0; index < cellArray.Length; index++)
                {
                    boardState.Unlocked.Add(cellArray[index].Id);
                }
                boardState.Cells[east.Id] = new PassiveTree.Gems.GemInstance()
                {
                    Def = hallowed,
                    Iid = PassiveTree.Gems.GemInstance.NewIid(),
                    Rank = 1,
                    Rev = 3
                };
                boardState.Cells[northEast.Id] = new PassiveTree.Gems.GemInstance()
                {
                    Def = gems.wide,
                    Iid = PassiveTree.Gems.GemInstance.NewIid(),
                    Rank = 1,
                    Rev = 3
                };
                yield return SelfTest.ito(boardState);
                // Forget runs before the staff is given, and the staff's uid is read from
                // ItemGrants when Fireball is moved.
                PassiveTree.Gems.ItemGrants.Forget();
                ItemDrop.ItemData staff = SelfTest.Give(scene.p, "PT_StaffKindling");
                yield return SelfTest.W(0.4f);
                // Give can return null here; the test then records a failure and stops, and the
                // finally block still restores the board.
                if (staff == null)
                {
                    SelfTest.Ac(false, "the staff");
                    yield break;
                }
                yield return SelfTest.Wield(scene.p, staff, 4f);
                yield return SelfTest.W(0.4f);
                // The source key is "home:" then the gem id, "@" and the staff's uid. A null
                // return means the move worked, and the message prints "ok" in that case.
                string moved = PassiveTree.Gems.GemPlayer.Move(string.Concat("home:", fireball.Id, "@", PassiveTree.Gems.ItemGrants.UidOf(staff)), west.Id);
                yield return SelfTest.W(ArenaBumpsMax);
                // Invalidate has a wait on each side so the move settles first and the rebuilt
                // nodes are in place before itk reads them.
                PassiveTree.Gems.GemPlayer.Invalidate();
                yield return SelfTest.W(ArenaBumpsMax);
                PassiveTree.Gems.Node fireballNode = SelfTest.itk(fireball.Id);
                PassiveTree.Gems.Node hallowedNode = SelfTest.itk(hallowed.Id);
                // Both spells must be ByHand and working. Only Hallowed Ground may have a support
                // matching acgz, and Fireball must have none.
                bool castSetUp = moved == null && fireballNode != null && fireballNode.Works && PassiveTree.Gems.GemTechniques.ByHand(fireballNode) && hallowedNode != null && hallowedNode.Works && PassiveTree.Gems.GemTechniques.ByHand(hallowedNode) && hallowedNode.Supports.Any(gems.acgz) && !fireballNode.Supports.Any();
                SelfTest.Ac(castSetUp, string.Format("C set-up: Fireball onto the board {0} works {1} by hand {2} (level {3}), Hallowed Ground works {4} by hand {5} (level {6}) with Wide Echo {7}", new object[] { moved ?? "ok", fireballNode?.Works, PassiveTree.Gems.GemTechniques.ByHand(fireballNode), fireballNode?.Rank, hallowedNode?.Works, PassiveTree.Gems.GemTechniques.ByHand(hallowedNode), hallowedNode?.Rank, hallowedNode?.Supports.Any(gems.acha) }));
                if (fireballNode == null || hallowedNode == null)
                {
                    yield break;
                }

                // Distinct keeps a chip shared by both spells once, so chips A,B and B,C give
                // A,B,C and no chip is counted twice in the base.
                Subject[] bothChips = fireballNode.Def.Chips.Concat(hallowedNode.Def.Chips).Distinct().ToArray();
                float fireballOwn = SelfTest.itl(fireballNode);
                float hallowedOwn = SelfTest.itl(hallowedNode);
                float bothBase = SelfTest.itm(null, bothChips, false);
                SelfTest.Ac(fireballOwn > 1.05f && hallowedOwn > 1.05f, string.Format("both have rows of their own: Fireball ×{0:0.000}, Hallowed Ground ×{1:0.000}", fireballOwn, hallowedOwn));
                SelfTest.Ac(SelfTest.itn(SelfTest.itm(fireballNode, bothChips, false), bothBase * fireballOwn), string.Format("Fireball's work: ×{0:0.000} (want ×{1:0.000} - its own level only, no Hallowed Ground's level, no Wide Echo)", SelfTest.itm(fireballNode, bothChips, false), bothBase * fireballOwn));
                SelfTest.Ac(SelfTest.itn(SelfTest.itm(hallowedNode, bothChips, false), bothBase * hallowedOwn), string.Format("Hallowed Ground's work: ×{0:0.000} (want ×{1:0.000} - its level and Wide Echo, no Fireball's)", SelfTest.itm(hallowedNode, bothChips, false), bothBase * hallowedOwn));
                // The open view must multiply both spells' factors over the shared chip set. Each
                // spell's own work multiplies only its own factor.
                SelfTest.Ac(SelfTest.itn(SelfTest.itm(null, bothChips, true), bothBase * fireballOwn * hallowedOwn), string.Format("open over both spells' chips: ×{0:0.000} (want ×{1:0.000}: both, as before the rule)", SelfTest.itm(null, bothChips, true), bothBase * fireballOwn * hallowedOwn));

                foes.Add(SelfTest.GbFoe(scene.p, 4f, 0f));
                yield return SelfTest.W(0.6f);
                PassiveTree.Gems.GemScope.LastImpact = 0;
                // Adds 300 eitr before the cast, the same amount as the eitr row, so the spell can
                // be paid for.
                scene.p.AddEitr(300f);
                scene.p.StartAttack(null, false);
                yield return SelfTest.W(0.1f);
                int castScope = (scene.p.m_currentAttack == null ? 0 : PassiveTree.Gems.GemScope.OfAttack(scene.p.m_currentAttack));
                float time = Time.time;
                // A fireball hit can land later than a melee one, so the loop waits frame by frame
                // until an impact is recorded. It gives up after 3 s, and then the hit stays 0.
                while (PassiveTree.Gems.GemScope.LastImpact == 0 && Time.time - time < 3f)
                {
                    yield return null;
                }
                int castHit = PassiveTree.Gems.GemScope.LastImpact;
                yield return scene.acgt();
                // Both the cast's scope and its hit must equal Fireball's chip.
                SelfTest.Ac(castScope == (int)PassiveTree.Gems.GemScope.Chip(fireballNode) && castHit == castScope, string.Concat(new string[] { "a real cast: the attack is ", SelfTest.itp(castScope), "'s work, its hit ", SelfTest.itp(castHit), "'s (want spell-fireball both)" }));
            }
            finally
            {
                // Cleared again in case the test left during scenario A while it was still set.
                Cyclone.TestHold = false;
                foreach (Character foe in foes)
                {
                    SelfTest.GbKill(new Character[] { foe });
                }
                // An empty set removes every test row, including any left by an early exit.
                SelfTest.Rows(Array.Empty<Mod>());
                if (raw != null)
                {
                    // Puts back the board captured at the start, so the player's own layout
                    // survives the test.
                    PassiveTree.Gems.GemPlayer.TestSet(PassiveTree.Gems.BoardState.Parse(raw));
                }
                else
                {
                    PassiveTree.Gems.GemPlayer.TestSet(PassiveTree.Gems.BoardState.Fresh());
                }
                // After the board is set back, Invalidate and SchemeChanged run before Clear, in
                // that order.
                PassiveTree.Gems.GemPlayer.Invalidate();
                PassiveTree.Gems.GemRuntime.SchemeChanged();
                SelfTest.Clear(scene.p);
            }
            string str = "  gemscope1204: ";
            // Reports "OK" only when no check failed, otherwise the count. The errors gathered
            // since ErrStart are appended.
            string str1 = (SelfTest.acBad != 0 ? string.Concat(SelfTest.acBad.ToString(), " FAIL(s)") : "OK");
            SelfTest.Line(string.Concat(str, str1, "; errors: ", SelfTest.ErrStop()));
        }
    }
}
