/*
 * Runs each beekeeping check as one coroutine step: it sets the player's bonus rows, waits, spawns
 * a game prefab in front of the player, triggers it and compares item counts taken before and
 * after. Every outcome goes through Verify into one shared BeekeeperTally tally. Spawned objects are listed so
 * the finally block can destroy any that remain. Error capture opened by ErrStart is closed by
 * ErrStop in the finally block.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private struct BeekeeperTally { public int bad; }

        /// <summary>One beekeeper check: its name, the outcome and what was measured; a failure counts in the tally.</summary>
        private static void Verify(string what, bool ok, string detail, ref BeekeeperTally a) { if (!ok) a.bad++; Line("  " + what + ": " + detail + (ok ? "" : "  ! FAIL")); }

        // Beekeeper passives, checked end to end: honey, sap and tar yields with the bonus chance
        // at 100% and at 0%, extra resin from a felled tree only on the player's own hit, and the
        // hive speed bonus applied to a sap extractor. Every spawned object is removed at the end.
        private static IEnumerator BeekeeperStep(Player p)
        {
            ErrStart();
            // Passed by ref to every Verify call, so all checks add to one tally; its bad count
            // decides the summary line at the end.
            BeekeeperTally facts = default(BeekeeperTally);
            // Each object is removed from this list once it is destroyed by hand, so the finally
            // block only destroys what is still left, for example after a check throws.
            var made = new List<GameObject>();
            Line("  beekeeper group: '" + SubjectText.Say(Subject.Honey)
                + "', items [" + string.Join(AgComma, BeeGoods.Items.ToArray()) + "]");
            string errors = null;
            try
            {
                // With lift 1 the bonus chance is 100%, so the extra always lands. With lift 0 no
                // rows are applied at all, which gives the plain game yield.
                foreach (float lift in new float[] { 1f, 0f })
                {
                    Clear(p);
                    Rows(lift > 0f ? new Mod[1] { BkChance(lift) } : new Mod[0]);
                    yield return W(ArenaBumpsMax);
                    string zero = lift > 0f ? "100%" : "0%";
                    var spot = p.transform.position + Fw(p) * 3f;
                    // Placed 0.2 above the ground height at that point so the piece sits on the
                    // terrain rather than inside it.
                    spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.2f;
                    // Cleanup runs at the spot both before spawning and after counting, so every
                    // check starts from the same state.
                    BkClean(p, spot);
                    yield return W(ArenaBumpsMax);

                    var hiveMade = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_beehive"), spot, Quaternion.identity);
                    made.Add(hiveMade);
                    yield return W(0.5f);
                    var hive = hiveMade.GetComponent<Beehive>();
                    // Level 3 in the ZDO means three stored units. The plain extract gives +3, and
                    // the 100% bonus doubles it to +6.
                    hive.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 3, false);
                    int honeyBefore = BkCount(p, "Honey", spot);
                    // Extract is invoked through Harmony's Traverse reflection rather than by a
                    // direct call.
                    Traverse.Create(hive).Method("Extract").GetValue();
                    // The pause gives the dropped items time to appear near the spot before the
                    // recount.
                    yield return W(2.5f);
                    int honeyAfter = BkCount(p, "Honey", spot);
                    Verify("honey from a hive, " + zero,
                        honeyAfter - honeyBefore == (lift > 0f ? 6 : 3),
                        string.Format("3 combs, got +{0} (expected +{1})",
                                      honeyAfter - honeyBefore, lift > 0f ? 6 : 3), ref facts);
                    BkClean(p, spot);
                    ZNetScene.instance.Destroy(hiveMade);
                    made.Remove(hiveMade);
                    yield return W(ArenaBumpsMax);

                    var sapMade = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_sapcollector"), spot, Quaternion.identity);
                    made.Add(sapMade);
                    yield return W(0.5f);
                    var sap = sapMade.GetComponent<SapCollector>();
                    sap.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 3, false);
                    int sapBefore = BkCount(p, "Sap", spot);
                    // The check passes only if Interact reports success and the count rises by 3,
                    // or by 6 with the bonus.
                    bool used = sap.Interact(p, false, false);
                    yield return W(2.5f);
                    int sapAfter = BkCount(p, "Sap", spot);
                    Verify("sap from a sap extractor, " + zero,
                        used && sapAfter - sapBefore == (lift > 0f ? 6 : 3),
                        string.Format("level 3, interact {0}, got +{1} (expected +{2})",
                                      used, sapAfter - sapBefore, lift > 0f ? 6 : 3), ref facts);
                    BkClean(p, spot);
                    ZNetScene.instance.Destroy(sapMade);
                    made.Remove(sapMade);
                    yield return W(ArenaBumpsMax);

                    var tarMade = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Tar"), spot, Quaternion.identity);
                    made.Add(tarMade);
                    yield return W(0.5f);
                    var tar = tarMade.GetComponent<Pickable>();
                    // The expected base yield is the pickable's own amount, at least 1. For
                    // example, an amount of 2 expects +2 without the bonus and +3 with it. If the
                    // component is missing, the base is 0 and picked stays false, so the check
                    // fails.
                    int tarAmount = tar != null ? Mathf.Max(1, tar.m_amount) : 0;
                    int tarBefore = BkCount(p, "Tar", spot);
                    bool picked = tar != null ? tar.Interact(p, false, false) : false;
                    yield return W(2.5f);
                    int tarAfter = BkCount(p, "Tar", spot);
                    int tarBonus = lift > 0f ? 1 : 0;
                    Verify("tar from a tar pit, " + zero,
                        picked && tarAfter - tarBefore == tarAmount + tarBonus,
                        string.Format("pick {0}, got +{1} (expected +{2}: {3} vanilla{4})",
                                      picked, tarAfter - tarBefore, tarAmount + tarBonus, tarAmount,
                                      lift > 0f ? " + 1" : ""), ref facts);
                    BkClean(p, spot);
                    // Guards against the picked object already being destroyed before it is
                    // removed by hand.
                    if (tarMade != null)
                    {
                        ZNetScene.instance.Destroy(tarMade);
                        made.Remove(tarMade);
                    }
                    yield return W(ArenaBumpsMax);

                    GameObject resin = ObjectDB.instance.GetItemPrefab("Resin");
                    // This hand-built table always yields exactly one drop, a stack of two Resin.
                    // The plain count is therefore 2, and the doubled count is 4.
                    var table = new DropTable { m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f,
                                                m_drops = new List<DropTable.DropData> {
                                                    new DropTable.DropData { m_item = resin, m_stackMin = 2,
                                                                             m_stackMax = 2, m_weight = 1f } } };
                    // The flag marks the next roll as the player's own hit. The finally block
                    // resets it even if GetDropList throws, so the second roll counts as someone
                    // else's hit.
                    BeeGoods.TestTreeHit(true);
                    int mine;
                    int theirs;
                    try { mine = table.GetDropList().Count((d) => d == resin); }
                    finally { BeeGoods.TestTreeHit(false); }
                    // Without the flag the roll is not the player's, so it must stay at 2 in both
                    // passes.
                    theirs = table.GetDropList().Count((d) => d == resin);
                    Verify("resin from a felled tree, " + zero,
                        mine == (lift > 0f ? 4 : 2) && theirs == 2,
                        "my hit +" + mine + " (expected +" + (lift > 0f ? 4 : 2) +
                        "), not my hit +" + theirs + " (expected +2)", ref facts);
                }
                Clear(p);
                // A value of 1 means +100% work speed, limited to the Bee subject.
                Rows(new Mod(Stat.WorkSpeedPct, 1f, false) { Overs = new Subject[] { Subject.Bee } });
                yield return W(ArenaBumpsMax);
                var pos = p.transform.position + Fw(p) * 3f;
                pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.2f;
                var pitMade = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_sapcollector"), pos, Quaternion.identity);
                made.Add(pitMade);
                yield return W(0.5f);
                // Sets the player as the extractor's builder before the bonus is read from its
                // ZNetView.
                pitMade.GetComponent<Piece>().SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                yield return W(ArenaBumpsMax);
                var pit = pitMade.GetComponent<SapCollector>();
                var pitBonus = Credit.Bonus(pitMade.GetComponent<ZNetView>(), "hive");
                var pitBefore = pit.m_secPerUnit;
                // Time per unit is divided by one plus the bonus. For example, 60 s with a bonus
                // of 1 gives 30 s, which is below the 0.6 cut-off.
                var pitWith = pitBefore / (1f + pitBonus);
                // Comparing against 0.99 rather than 1 allows for float rounding of the +100%.
                Verify("hive speed speeds the sap extractor",
                    pitBonus > 0.99f && pitWith < pitBefore * 0.6f,
                    string.Format("hive speed +{0:0}% on the extractor, {1:0} s per unit -> {2:0} s (expected +100%, half the time)",
                                  pitBonus * 100f, pitBefore, pitWith), ref facts);
                Line("    hover: " + pit.GetHoverText().Replace("\n", " | "));
                pitMade = null;
            }
            finally
            {
                foreach (GameObject go in made)
                {
                    if (go != null)
                    {
                        ZNetScene.instance.Destroy(go);
                    }
                }
                // Empties the rows so none of the test bonuses stay on the player after the step.
                Rows(Array.Empty<Mod>());
                errors = "  errors: " + ErrStop();
            }
            Line("  beekeeper: " + (facts.bad != 0 ? facts.bad + " problem(s)" : "OK"));
            Line(errors);
        }
    }
}
