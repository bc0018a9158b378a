/*
 * Runs one coroutine step of the self-test in three groups, in order, in the arena. First it
 * checks brands on pickaxes and the projectile section of item tooltips. Then it checks refund,
 * switch and drop costs of a craft-tree mastery option, changing the player's craft progress and
 * restoring it in a finally block. Last it makes treasures, deletes their maps, and discards,
 * sweeps and re-rolls chests, yielding waits so the game can spawn and remove objects. Every check
 * goes through Ac, which counts failures in acBad, and the step ends by printing that tally with
 * ErrStop's error report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using Random = System.Random;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // t2286: a brand raises a pickaxe's combat damage and leaves its mining
        // power alone; an old level-only tag reads as a full brand; a tool's
        // tooltip has no projectile section.
        // t2292: a craft mastery notable refunds its option with its node, and
        // dropping the option alone pays the option's price.
        // t2287: deleting traced maps, discarding and sweeping their chests,
        // and making new treasures where deleted ones were.
        private static IEnumerator Misc1113Step(Player p)
        {
            // acBad is reset here so the closing summary counts only this step's failures;
            // ErrStart pairs with ErrStop on the last line.
            ErrStart();
            acBad = 0;
            // Clear and Rows run again at the end, so the step starts and finishes the same way.
            Clear(p);
            Rows();
            // ToArena is yielded, so nothing below runs until it has finished.
            yield return ToArena(p);

            p.SetGodMode(true);
            var inv = p.GetInventory();
            // GiveRaw can return null, so a missing prefab turns into a failed check rather than
            // an exception.
            var pick = GiveRaw(p, "PickaxeBlackMetal");
            if (pick == null) Ac(false, "t2286 no black metal pickaxe");
            else
            {
                // ClassOf is called a second time only to build the message; AgNone stands in for
                // a null class there.
                Ac(PassiveTree.Loot.ItemAscension.ClassOf(pick.m_shared, pick.m_dropPrefab.name) != null,
                    "t2286 a pickaxe has an ascension class: " + (PassiveTree.Loot.ItemAscension.ClassOf(pick.m_shared, pick.m_dropPrefab.name) ?? AgNone));
                // The same GetDamage arguments are used before and after Apply, so the two
                // readings compare like with like.
                var sb = pick.GetDamage(1, 0f);
                var power0 = PassiveTree.Loot.ItemAscension.CombatDamage(sb);
                bool ok = PassiveTree.Loot.ItemAscension.Apply("PT_BrandFader", pick, out var why);
                var sa = pick.GetDamage(1, 0f);
                var power1 = PassiveTree.Loot.ItemAscension.CombatDamage(sa);
                // On success the message shows the brand's result text; on failure it shows the
                // reason that Apply returned.
                string brand = ok ? PassiveTree.Loot.ItemAscension.Result(pick, power0) : why;
                // The threshold is 1.39 while the message says x1.40, which leaves room for float
                // rounding: with power0 100, power1 must reach 139. The property pattern also
                // fails when Of returns null.
                Ac(ok && power1 >= power0 * 1.39f && PassiveTree.Loot.ItemAscension.Of(pick) is { LevelOnly: false },
                    $"t2286 Brand of the Last Flame on a black metal pickaxe: damage {power0:0.#} -> {power1:0.#} (at least x1.40), level only {PassiveTree.Loot.ItemAscension.Of(pick)?.LevelOnly}, «{(brand ?? "").Replace('\n', ' ')}»");
                // Only m_pickaxe is compared, with Mathf.Approximately, so any float drift in
                // mining power is tolerated while combat damage may rise.
                Ac(Mathf.Approximately(sa.m_pickaxe, sb.m_pickaxe), $"t2286 mining power stays (a tool's tier and power are not combat damage): {sb.m_pickaxe:0.#} -> {sa.m_pickaxe:0.#}");
                // Each test item is removed once checked, so later checks never see it in the
                // inventory.
                inv.RemoveItem(pick);
            }

            // An old level-only brand tag on an iron pickaxe must read as a
            // full brand and raise its damage.
            var oldPick = GiveRaw(p, "PickaxeIron");
            if (oldPick != null)
            {
                var power0 = PassiveTree.Loot.ItemAscension.CombatDamage(oldPick.GetDamage(1, 0f));
                // ??= creates the dictionary when it is missing, so the indexer below cannot throw
                // on null.
                oldPick.m_customData ??= new Dictionary<string, string>();
                // The tag has three bar-separated fields, the last being the biome's integer value
                // written in the invariant culture so that no culture-specific formatting enters
                // it.
                oldPick.m_customData["pt.ascend"] = "2|PT_BrandFader|" + ((int)Heightmap.Biome.DeepNorth).ToString(CultureInfo.InvariantCulture);
                var meta = PassiveTree.Loot.ItemAscension.Of(oldPick);
                var power1 = PassiveTree.Loot.ItemAscension.CombatDamage(oldPick.GetDamage(1, 0f));
                // All four conditions must hold: a tag is read, it is not level-only, its biome is
                // DeepNorth, and damage rose by more than 0.5.
                Ac(meta != null && !meta.LevelOnly && meta.Biome == Heightmap.Biome.DeepNorth && power1 > power0 + 0.5f,
                    $"t2286 an old level-only branded iron pickaxe: level only {meta?.LevelOnly}, land {meta?.Biome}, damage {power0:0.#} -> {power1:0.#}");
                inv.RemoveItem(oldPick);
            }

            var axe = GiveRaw(p, "BattleaxeCrystal");
            if (axe != null)
            {
                // This Preview result is only logged with Line and never passed to Ac, so it
                // cannot fail the step.
                PassiveTree.Loot.ItemAscension.Preview("PT_BrandModer", axe, out var after, out _, out _);
                Line($"  info t2286 crystal battleaxe under Mother's Brand: {PassiveTree.Loot.ItemAscension.CombatDamage(axe.GetDamage(1, 0f)):0.#} -> {after:0.#} (12.11.2026: 168.4)");
                inv.RemoveItem(axe);
            }

            // The tooltip: no projectile section on a tool, while the shots'
            // one is kept, and the pickaxe's own lines logged.
            var projLoc = L.Id("ui.item.projectile", "PROJECTILE");
            var tool = GiveRaw(p, "PickaxeBlackMetal");
            if (tool != null)
            {
                var secsTool = ItemTooltip.SectionProbe(tool);
                Line("  info t2286 pickaxe tooltip lines (block: line): " + string.Join(" / ", ItemTooltip.RawLinesProbe(tool).ToArray()));
                // The pickaxe must fail both tests, having no titled section and HasProjectile
                // false.
                Ac(!secsTool.Contains(projLoc) && !ItemTooltip.HasProjectile(tool),
                    "t2286 a pickaxe's tooltip has no «" + projLoc + "» section: sections " + string.Join(AgComma, secsTool.ToArray()));
                inv.RemoveItem(tool);
            }
            var shot = GiveRaw(p, "StaffFireball");
            if (shot != null)
            {
                var secs = ItemTooltip.SectionProbe(shot);
                // For the staff only HasProjectile is asserted; whether the section appears is
                // reported in the message but does not fail.
                Ac(ItemTooltip.HasProjectile(shot),
                    "t2286 a fire staff still shoots a projectile (its tooltip section: " + (secs.Contains(projLoc) ? "shown" : "none - the game wrote no projectile block") + ")");
                inv.RemoveItem(shot);
            }

            // The mastery's refund covers its option too.
            var discard = Progress.Current?.Craft;
            if (!CraftTree.Loaded) CraftTree.Load();
            // This picks the first search node that is TwoStep and also present in Nodes;
            // FirstOrDefault gives null when none qualifies.
            var master = CraftTree.SearchNodes.Where(kv => Progress.TwoStep(kv.Value) && CraftTree.Nodes.ContainsKey(kv.Key))
                .Select(kv => kv.Key).FirstOrDefault();
            if (discard == null || master == null) Line("  info t2292 no craft progress or no mastery notable in the craft tree (" + (discard == null ? "no progress" : AgNone) + ") - skipped");
            else
            {
                var node = CraftTree.SearchNodes[master];
                // Copies are taken before any change, so the finally block can restore Taken and
                // Choice whatever the checks did.
                var takens = new HashSet<string>(discard.Taken);
                var choice = new Dictionary<string, string>(discard.Choice);
                bool wasDebug = CraftProgress.DebugInfinite;
                var wasPay = Progress.PayWith;
                // try/finally ensures the debug wallet, payment mode and progress are restored
                // even if a check throws partway.
                try
                {
                    // With the debug wallet on, BuyOption and the cost queries run without needing
                    // coins.
                    CraftProgress.DebugInfinite = true;
                    Progress.PayWith = Progress.RespecPay.Coins;
                    // The notable is marked taken with no option chosen, so the loop below starts
                    // from an unbought state.
                    discard.Taken.Add(master); discard.Choice.Remove(master);
                    int optIdx = -1;
                    // Options are tried in order and the first successful buy stops the loop; if
                    // none succeeds, optIdx stays -1 and the check fails.
                    for (int i = 0; i < node.Options.Count && optIdx < 0; i++)
                        if (discard.BuyOption(master, i)) optIdx = i;
                    int refund = discard.RefundCost(new[] { master });
                    // The expected refund is node plus option, e.g. node 3 and option 2 give 5.
                    int whole = Progress.NodeCost(node) + Progress.OptionCost;
                    Ac(optIdx >= 0 && discard.HasBoughtOption(master) && refund == whole,
                        $"t2292 craft mastery notable {master} with its option: refunding it whole costs {refund} (node {Progress.NodeCost(node)} + option {Progress.OptionCost} = {whole})");
                    Ac(CraftProgress.SwitchCost(node) == Progress.OptionCost,
                        $"t2292 switching its option costs {CraftProgress.SwitchCost(node)} (the option's price {Progress.OptionCost}, as in the main tree)");

                    // The debug wallet off: dropping the option alone takes
                    // only the option's coins from the purse.
                    CraftProgress.DebugInfinite = false;
                    // OptionCost + 5 coins let the drop be paid with 5 to spare; when the price is
                    // 0 nothing is added and the expected payment is 0.
                    if (Progress.OptionCost > 0) inv.AddItem("Coins", Progress.OptionCost + 5, 1, 0, 0L, "", false, false);
                    int before = inv.CountItems("$item_coins", -1, true);
                    bool did = discard.DropOption(master);
                    // The payment is measured as the drop in coin count, not read from DropOption.
                    int paid = before - inv.CountItems("$item_coins", -1, true);
                    Ac(did && paid == Progress.OptionCost && !discard.HasBoughtOption(master),
                        $"t2292 dropping the option alone: done {did}, paid {paid} (expected {Progress.OptionCost})");
                }
                finally
                {
                    // Clear then UnionWith restores the set in place, keeping the same object that
                    // discard holds.
                    discard.Taken.Clear(); discard.Taken.UnionWith(takens);
                    discard.Choice.Clear();
                    foreach (var c in choice) discard.Choice[c.Key] = c.Value;
                    CraftProgress.DebugInfinite = wasDebug;
                    Progress.PayWith = wasPay;
                    int t = inv.CountItems("$item_coins", -1, true);
                    // Every coin is removed, including any the player held before the step.
                    if (t > 0) inv.RemoveItem("$item_coins", t, -1, true);
                }
            }

            Vector3 fw = Fw(p);
            // Map A's spot is 7 m ahead, placed on the ground.
            Vector3 m1 = Ground(p.transform.position + fw * 7f);
            // TickCount as unsigned hex, padded to six digits, makes the ids differ from run to
            // run; the suffixes a to d keep each treasure's id distinct.
            string tag = "t2287" + ((uint)Environment.TickCount).ToString("x6");
            var recA = TreasureMaps.ServerMakeAt(tag + "a", m1, new Random(2287), null);
            // The cross product of forward and up is a horizontal sideways direction, so B lies 70
            // m to the side of A.
            var recB = TreasureMaps.ServerMakeAt(tag + "b", Ground(m1 + Vector3.Cross(fw, Vector3.up) * 70f), new Random(2288), null);
            yield return W(0.5f);
            Ac(recA != null && TreasureMaps.CacheZdo(recA) != null && recB != null && TreasureMaps.CacheZdo(recB) != null,
                "t2287 two treasures made with their chests: " + recA?.Id + AgComma + recB?.Id);
            if (recA != null && recB != null)
            {
                var dA = TreasureMaps.ItemFor(recA);
                inv.AddItem(dA);
                var dB = TreasureMaps.ItemFor(recB);
                inv.AddItem(dB);
                // This second copy of B is never marked, so it stays in the bag after the trash.
                var orphan = TreasureMaps.ItemFor(recB);
                inv.AddItem(orphan);
                InventoryGui.instance.Show(null, 1);
                yield return W(0.8f);

                // open trash mode, mark map A and one of map B's copies.
                TrashMode.Press();
                yield return W(0.2f);
                TrashMode.Toggle(dA);
                TrashMode.Toggle(dB);
                TrashMode.Accept();
                yield return W(1.5f);

                // map A is forgotten, its chest gone; map B stays buried, its
                // chest kept, since another copy is still in the bag.
                var sA = TreasureMaps.Get(recA.Id);
                var sB = TreasureMaps.Get(recB.Id);
                // Both the chest's world record (CacheZdo) and its loaded object
                // (TreasureMapCache.Of) must be gone for map A.
                Ac(sA != null && sA.State == 8 && TreasureMaps.CacheZdo(sA) == null
                    && TreasureMapCache.Of(recA.Id) == null,
                    $"t2287 the deleted map's treasure is forgotten (state {sA?.State}) and its chest gone (record {TreasureMaps.CacheZdo(sA) != null}, loaded {TreasureMapCache.Of(recA.Id) != null})");
                Ac(sB != null && sB.State == 1 && TreasureMaps.CacheZdo(sB) != null && inv.ContainsItem(orphan),
                    $"t2287 a deleted copy with another copy still in the bag: treasure {sB?.State} (buried), chest kept {TreasureMaps.CacheZdo(sB) != null}");

                // the server discards B's chest.
                InventoryGui.instance.Hide();
                // 0L is passed as the second argument to ServerDiscard, which returns success plus
                // a reason string.
                bool discarded = TreasureMaps.ServerDiscard(recB.Id, 0L, out var discardWhy);
                yield return W(1.5f);
                Ac(discarded && TreasureMaps.CacheZdo(TreasureMaps.Get(recB.Id)) == null,
                    $"t2287 the server's discard of an orphan chest: {discarded} {discardWhy ?? ""}");
                // A repeated discard of the same id must return false, so the discard cannot apply
                // twice.
                Ac(!TreasureMaps.ServerDiscard(recB.Id, 0L, out var againWhy), "t2287 a second discard changes nothing: " + againWhy);
                if (inv.ContainsItem(orphan)) inv.RemoveItem(orphan);
                yield return W(0.5f);

                // a new treasure where a deleted one was. Its chest answers for its
                // place alone, so the deleted one's chest does not belong in the list.
                bool near = TreasureMaps.NearOtherTreasure(recA.Pos, null, out var nearWhat);
                // This passes when nothing is near, or when the blocking list names neither
                // deleted treasure.
                Ac(!near || (!nearWhat.Contains(recA.Id) && !nearWhat.Contains(recB.Id)),
                    "t2287 the deleted maps' places are free for a new treasure: " + (near ? nearWhat : "free"));
                var recC = TreasureMaps.ServerMakeAt(tag + "c", recA.Pos, new Random(2289), null);
                var dC = TreasureMaps.ItemFor(recC);
                inv.AddItem(dC);
                yield return W(1f);
                // This collects the map id of every loaded chest within 500 m of C; exactly one,
                // C's own, is expected.
                var chestsNear = TreasureMapCache.All.Where(c => (c.transform.position - recC.Pos).magnitude < 500f)
                    .Select(c => c.MapId).ToList();
                Ac(chestsNear.Count == 1 && chestsNear[0] == recC.Id && TreasureMapCache.MapIn(p, recC.Id) != null,
                    "t2287 a new map at the old place: chests there " + string.Join(AgComma, chestsNear.ToArray()) + " (only " + recC.Id + "), its bearer may open it");

                // the separation from a shut chest: within the tunable gap a
                // place is taken, past it free again.
                float apart = Mathf.Max(
                    8f, Tunables.Of("tmap.apart"));
                bool nearShut = TreasureMaps.NearOtherTreasure(recC.Pos + Vector3.right * (apart * 0.6f), null, out var shutWhat);
                bool farShut = !TreasureMaps.NearOtherTreasure(recC.Pos + Vector3.right * (apart + 5f), null, out _);
                Ac(nearShut && farShut, $"a new treasure keeps {Mathf.RoundToInt(apart)} m from a shut chest (owner 09.12.2026): {apart * 0.6f:0} m off - {shutWhat ?? "free"}, {apart + 5f:0} m off - {(farShut ? "free" : "blocked")}");

                // a chest without its world record is swept.
                var recD = TreasureMaps.ServerMakeAt(tag + "d", Ground(recA.Pos + fw * 30f), new Random(2290), null);
                // Removing the world key leaves D's chest with no record, which is what the sweep
                // must find.
                WorldKeys.Remove("pov_tmap_" + recD.Id);
                TreasureMaps.SweepAgain();
                // Sweeping must clear at least one chest, and D's chest must be among them.
                int swept = TreasureMaps.SweepDead();
                yield return W(1f);
                Ac(swept >= 1 && TreasureMaps.CacheZdo(recD) == null, $"t2287 a chest with no record is swept: {swept} cleared, chest left {TreasureMaps.CacheZdo(recD) != null}");

                // The same roll after a deletion makes a new treasure, not the
                // discarded one.
                var traced = TreasureMaps.Make(20, p.transform.position, new Random(22871), "weapons");
                yield return W(0.5f);
                string trId = TreasureMaps.IdOf(traced);
                TreasureMaps.ServerDiscard(trId, 0L, out _);
                var chart = TreasureMaps.Make(20, p.transform.position, new Random(22871), "weapons");
                yield return W(0.5f);
                string chartId = TreasureMaps.IdOf(chart);
                var rec2 = TreasureMaps.Get(chartId);
                bool colours = trId != null && chartId != null && trId != chartId && (rec2 == null || rec2.State != 8);
                Ac(colours, "t2287 the same roll after a deletion: " + trId + " -> " + chartId + ", state " + (rec2?.State.ToString() ?? "pending") + " (not discarded)");

                // cleanup.
                TreasureMaps.ServerDiscard(chartId, 0L, out _);
                TreasureMaps.ServerDiscard(recC.Id, 0L, out _);
                if (inv.ContainsItem(dC)) inv.RemoveItem(dC);
            }

            Clear(p);
            Rows();
            // The summary prints OK or the failure count from acBad, followed by the errors that
            // ErrStop collected.
            Line("  misc1113: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
