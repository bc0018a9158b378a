/*
 * Runs an in-game coroutine check over three features: ascension branding and tooltips on tools,
 * the refund and option prices of a two-step craft-tree notable, and the cleanup of treasure-map
 * records and chests when maps are deleted or orphaned. Each section sets up state on the live
 * player and yields for timed waits so the world and UI can settle. It then hands each condition
 * and a message to Ac. The craft section snapshots the player's craft progress and two global
 * payment settings and restores them in a finally block. The treasure sections discard most of the
 * records they create.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // ------------------------------------------------------------------
        // CHECK: TEST misc1113 - ascension and tooltip of tools, craft
        // refunds, deleted treasure maps.
        // ------------------------------------------------------------------
        public static IEnumerator Check_misc1113(Player p)
        {
            // ================================================================
            // Test 2286: brand on a tool - a pickaxe's mining power is not
            // combat damage, and its tooltip says so.
            // ================================================================
            ErrStart();
            // Zeroed so the summary printed at the end reports only what happens during this
            // check.
            acBad = 0;
            Clear(p);
            Rows();
            // Yielded so the arena setup completes before any item is handed out.
            yield return ToArena(p);

            // God mode is switched on here and is not switched off anywhere in this method.
            p.SetGodMode(true);
            Inventory inv286 = p.GetInventory();

            // a black metal pickaxe: no projectile, but an ascension class
            ItemDrop.ItemData pico = GiveRaw(p, "PickaxeBlackMetal");
            // A missing black metal pickaxe is reported as a failure, while the iron pickaxe,
            // battleaxe and staff sections below simply skip when their item is null.
            if (pico == null)
                Ac(false, "t2286 no black metal pickaxe");
            else
            {
                // ClassOf takes the shared item data plus the drop prefab name; a null class
                // appears as AgNone in the message.
                Ac(PassiveTree.Loot.ItemAscension.ClassOf(pico.m_shared, pico.m_dropPrefab.name) != null,
                    "t2286 a pickaxe has an ascension class: " + (PassiveTree.Loot.ItemAscension.ClassOf(pico.m_shared, pico.m_dropPrefab.name) ?? AgNone));

                // GetDamage(1, 0f) is sampled with the same arguments before and after Apply, so
                // the two CombatDamage sums differ only by the brand.
                HitData.DamageTypes dt286a = pico.GetDamage(1, 0f);
                float pikOn = PassiveTree.Loot.ItemAscension.CombatDamage(dt286a);
                bool push286 = PassiveTree.Loot.ItemAscension.Apply("PT_BrandFader", pico, out string reason286);
                HitData.DamageTypes dt286b = pico.GetDamage(1, 0f);
                float pikOff = PassiveTree.Loot.ItemAscension.CombatDamage(dt286b);
                string res286 = push286 ? PassiveTree.Loot.ItemAscension.Result(pico, pikOn) : reason286;
                // The brand must raise combat damage by roughly 1.4x, with 1.39 leaving room for
                // rounding: 50 before needs at least 69.5 after. LevelOnly must be exactly false,
                // so a null result from Of fails because null == false is false.
                Ac(push286 && pikOff >= pikOn * 1.39f && PassiveTree.Loot.ItemAscension.Of(pico)?.LevelOnly == false,
                    $"t2286 Brand of the Last Flame on a black metal pickaxe: damage {pikOn:0.#} -> {pikOff:0.#} (at least x1.40), level only {PassiveTree.Loot.ItemAscension.Of(pico)?.LevelOnly}, «{(res286 ?? "").Replace('\n', ' ')}»");
                // Mining power is compared on its own: it must stay unchanged even though
                // CombatDamage went up.
                Ac(Mathf.Approximately(dt286b.m_pickaxe, dt286a.m_pickaxe),
                    $"t2286 mining power stays (a tool's tier and power are not combat damage): {dt286a.m_pickaxe:0.#} -> {dt286b.m_pickaxe:0.#}");
                inv286.RemoveItem(pico);
            }

            // an iron pickaxe carrying an old brand record of the deep north:
            // its combat branding follows it
            ItemDrop.ItemData oldPico = GiveRaw(p, "PickaxeIron");
            if (oldPico != null)
            {
                float pikBefore = PassiveTree.Loot.ItemAscension.CombatDamage(oldPico.GetDamage(1, 0f));
                oldPico.m_customData ??= new Dictionary<string, string>();
                // Writes a raw pt.ascend record by hand: a leading 2, the brand id and the
                // DeepNorth biome as an integer formatted with the invariant culture.
                oldPico.m_customData["pt.ascend"] = "2|PT_BrandFader|" + ((int)Heightmap.Biome.DeepNorth).ToString(CultureInfo.InvariantCulture);
                PassiveTree.Loot.ItemAscension.Data d286 = PassiveTree.Loot.ItemAscension.Of(oldPico);
                // Damage is read again right after the write, with no call to Apply, so any rise
                // comes from the stored record alone.
                float pikNow = PassiveTree.Loot.ItemAscension.CombatDamage(oldPico.GetDamage(1, 0f));
                // LevelOnly only has to be not true, so null passes, while the damage must exceed
                // the earlier value by more than 0.5.
                Ac(d286 != null && d286.LevelOnly != true && d286.Biome == Heightmap.Biome.DeepNorth && pikNow > pikBefore + 0.5f,
                    $"t2286 an old level-only branded iron pickaxe: level only {d286?.LevelOnly}, land {d286?.Biome}, damage {pikBefore:0.#} -> {pikNow:0.#}");
                inv286.RemoveItem(oldPico);
            }

            // a crystal battleaxe: its damage against the previewed branded damage
            ItemDrop.ItemData axe286 = GiveRaw(p, "BattleaxeCrystal");
            if (axe286 != null)
            {
                // Preview yields the branded damage without applying the brand; the two discarded
                // outputs are not used here.
                PassiveTree.Loot.ItemAscension.Preview("PT_BrandModer", axe286, out float axeOn, out _, out _);
                float axeOff = PassiveTree.Loot.ItemAscension.CombatDamage(axe286.GetDamage(1, 0f));
                // Only logged, never checked, so any before and after values pass.
                Line($"  info t2286 crystal battleaxe under Mother's Brand: {axeOff:0.#} -> {axeOn:0.#} (12.11.2026: 168.4)");
                inv286.RemoveItem(axe286);
            }

            // tooltip: a pickaxe gets no projectile section, a projectile
            // weapon still does
            string proj286 = L.Id("ui.item.projectile", "PROJECTILE");
            ItemDrop.ItemData pico2 = GiveRaw(p, "PickaxeBlackMetal");
            if (pico2 != null)
            {
                List<string> sections = PassiveTree.UI.ItemTooltip.SectionProbe(pico2);
                Line("  info t2286 pickaxe tooltip lines (block: line): " + string.Join(" / ", PassiveTree.UI.ItemTooltip.RawLinesProbe(pico2).ToArray()));
                // Both the rendered section list and HasProjectile must agree that the pickaxe has
                // no projectile.
                Ac(!sections.Contains(proj286) && !PassiveTree.UI.ItemTooltip.HasProjectile(pico2),
                    $"t2286 a pickaxe's tooltip has no «{proj286}» section: sections " + string.Join(AgComma, sections.ToArray()));
                inv286.RemoveItem(pico2);
            }
            ItemDrop.ItemData staff286 = GiveRaw(p, "StaffFireball");
            if (staff286 != null)
            {
                List<string> sections = PassiveTree.UI.ItemTooltip.SectionProbe(staff286);
                // For the staff only HasProjectile is checked; whether the section title was
                // rendered is merely reported in the message.
                Ac(PassiveTree.UI.ItemTooltip.HasProjectile(staff286),
                    "t2286 a fire staff still shoots a projectile (its tooltip section: " + (sections.Contains(proj286) ? "shown" : "none - the game wrote no projectile block") + ")");
                inv286.RemoveItem(staff286);
            }

            // ================================================================
            // Test 2292: a refund pays for the whole craft mastery notable -
            // node and option
            // ================================================================
            CraftProgress craft292 = Progress.Current?.Craft;
            // Loads the craft tree on demand so SearchNodes and Nodes are filled before the query
            // below.
            if (!CraftTree.Loaded) CraftTree.Load();
            // Picks the first search node that Progress.TwoStep accepts and that also exists in
            // Nodes; when none match, FirstOrDefault gives null and the section is skipped.
            string masteryId292 = (from kv in CraftTree.SearchNodes
                                   where Progress.TwoStep(kv.Value) && CraftTree.Nodes.ContainsKey(kv.Key)
                                   select kv.Key).FirstOrDefault();
            if (craft292 == null || masteryId292 == null)
                Line("  info t2292 no craft progress or no mastery notable in the craft tree (" +
                    (craft292 == null ? "no progress" : AgNone) + ") - skipped");
            else
            {
                Node m292 = CraftTree.SearchNodes[masteryId292];
                // These copies of Taken and Choice, along with the previous DebugInfinite and
                // PayWith values, are put back in the finally block.
                HashSet<string> keepTaken292 = new HashSet<string>(craft292.Taken);
                var keepChoice292 = new Dictionary<string, string>(craft292.Choice);
                bool prevInf292 = CraftProgress.DebugInfinite;
                var prevPay292 = Progress.PayWith;
                try
                {
                    // Stays on while the notable is forced into Taken and an option is bought, and
                    // is switched off before the coin-paid drop below.
                    CraftProgress.DebugInfinite = true;
                    Progress.PayWith = Progress.RespecPay.Coins;
                    // The notable is added to Taken directly and any stored choice removed, so
                    // BuyOption starts from an unchosen state.
                    craft292.Taken.Add(masteryId292);
                    craft292.Choice.Remove(masteryId292);
                    int pick292 = -1;
                    // Tries option indices in order and stops at the first one BuyOption accepts;
                    // pick292 stays -1 if none succeed, which fails the check below.
                    for (int i292 = 0; i292 < m292.Options.Count && pick292 < 0; i292++)
                        if (craft292.BuyOption(masteryId292, i292)) pick292 = i292;
                    int paid292 = craft292.RefundCost(new[] { masteryId292 });
                    // The expected refund is the node cost plus one option cost: a node cost of 3
                    // and an option cost of 1 must give a RefundCost of 4.
                    int full292 = Progress.NodeCost(m292) + Progress.OptionCost;
                    Ac(pick292 >= 0 && craft292.HasBoughtOption(masteryId292) && paid292 == full292,
                        $"t2292 craft mastery notable {masteryId292} with its option: refunding it whole costs {paid292} (node {Progress.NodeCost(m292)} + option {Progress.OptionCost} = {full292})");
                    Ac(CraftProgress.SwitchCost(m292) == Progress.OptionCost,
                        $"t2292 switching its option costs {CraftProgress.SwitchCost(m292)} (the option's price {Progress.OptionCost}, as in the main tree)");

                    // dropping the option alone pays the option; the notable stays
                    CraftProgress.DebugInfinite = false;
                    // Adds OptionCost + 5 coins, so the drop can be paid even from an empty bag.
                    if (Progress.OptionCost > 0) inv286.AddItem("Coins", Progress.OptionCost + 5, 1, 0, 0L, "");
                    int coins292 = inv286.CountItems("$item_coins");
                    bool dropOk292 = craft292.DropOption(masteryId292);
                    // Coins before minus coins after: 7 before and 5 after gives 2, which must
                    // equal OptionCost.
                    int back292 = coins292 - inv286.CountItems("$item_coins");
                    Ac(dropOk292 && back292 == Progress.OptionCost && !craft292.HasBoughtOption(masteryId292),
                        $"t2292 dropping the option alone: done {dropOk292}, paid {back292} (expected {Progress.OptionCost})");
                }
                finally
                {
                    // Cleared and refilled rather than replaced, so craft292 keeps the same set
                    // and dictionary instances.
                    craft292.Taken.Clear();
                    craft292.Taken.UnionWith(keepTaken292);
                    craft292.Choice.Clear();
                    foreach (var kv in keepChoice292) craft292.Choice[kv.Key] = kv.Value;
                    CraftProgress.DebugInfinite = prevInf292;
                    Progress.PayWith = prevPay292;
                    // All coins in the inventory are removed here, not just the ones this section
                    // added.
                    int only292 = inv286.CountItems("$item_coins");
                    if (only292 > 0) inv286.RemoveItem("$item_coins", only292);
                }
            }

            // ================================================================
            // Test 2287: a deleted treasure's chest becomes an ordinary chest -
            // the record is forgotten with the map, the place is free again, a
            // chest without a record is no cache
            // ================================================================
            Vector3 fw287 = Fw(p);
            Vector3 treAt287 = Ground(p.transform.position + fw287 * 7f);
            // The tick count as unsigned hex keeps record ids distinct between runs; the suffixes
            // a to d tell this section's four treasures apart.
            string stamp287 = "t2287" + ((uint)Environment.TickCount).ToString("x6");
            // Fixed seeds make each treasure's roll repeatable between runs.
            PassiveTree.Encounters.TreasureMaps.Record treRec = PassiveTree.Encounters.TreasureMaps.ServerMakeAt(stamp287 + "a", treAt287, new System.Random(2287));
            // The second treasure sits 70 m to the side of the first, along the horizontal
            // direction perpendicular to the player's forward.
            PassiveTree.Encounters.TreasureMaps.Record treOther = PassiveTree.Encounters.TreasureMaps.ServerMakeAt(stamp287 + "b", Ground(treAt287 + Vector3.Cross(fw287, Vector3.up) * 70f), new System.Random(2288));
            yield return W(0.5f);
            Ac(treRec != null && PassiveTree.Encounters.TreasureMaps.CacheZdo(treRec) != null &&
                treOther != null && PassiveTree.Encounters.TreasureMaps.CacheZdo(treOther) != null,
                "t2287 two treasures made with their chests: " + treRec?.Id + AgComma + treOther?.Id);

            if (treRec != null && treOther != null)
            {
                // the map and one of the two copies go to the trash
                ItemDrop.ItemData rule287i = PassiveTree.Encounters.TreasureMaps.ItemFor(treRec);
                // One map item for treRec and two separate items for treOther, so trashing one
                // copy still leaves another copy of the same record in the bag.
                inv286.AddItem(rule287i);
                ItemDrop.ItemData copy287i = PassiveTree.Encounters.TreasureMaps.ItemFor(treOther);
                inv286.AddItem(copy287i);
                ItemDrop.ItemData copy287iB = PassiveTree.Encounters.TreasureMaps.ItemFor(treOther);
                inv286.AddItem(copy287iB);
                // The inventory is shown before trash mode is pressed and items are toggled.
                InventoryGui.instance.Show(null, 1);
                yield return W(0.8f);
                PassiveTree.UI.TrashMode.Press();
                yield return W(0.2f);
                PassiveTree.UI.TrashMode.Toggle(rule287i);
                PassiveTree.UI.TrashMode.Toggle(copy287i);
                // Accept trashes the two toggled items: treRec's only map and one of treOther's
                // two copies.
                PassiveTree.UI.TrashMode.Accept();
                yield return W(1.5f);
                PassiveTree.Encounters.TreasureMaps.Record t1 = PassiveTree.Encounters.TreasureMaps.Get(treRec.Id),
                    t2 = PassiveTree.Encounters.TreasureMaps.Get(treOther.Id);
                // The record must still exist with State 8, with no chest data and no loaded cache
                // for its id.
                Ac(t1 != null && t1.State == 8 && PassiveTree.Encounters.TreasureMaps.CacheZdo(t1) == null &&
                    PassiveTree.Encounters.TreasureMapCache.Of(treRec.Id) == null,
                    $"t2287 the deleted map's treasure is forgotten (state {t1?.State}) and its chest gone (record {PassiveTree.Encounters.TreasureMaps.CacheZdo(t1) != null}, loaded {PassiveTree.Encounters.TreasureMapCache.Of(treRec.Id) != null})");
                // treOther must stay at State 1 with its chest kept, because copy287iB is still in
                // the bag.
                Ac(t2 != null && t2.State == 1 && PassiveTree.Encounters.TreasureMaps.CacheZdo(t2) != null && inv286.ContainsItem(copy287iB),
                    $"t2287 a deleted copy with another copy still in the bag: treasure {t2?.State} (buried), chest kept {PassiveTree.Encounters.TreasureMaps.CacheZdo(t2) != null}");
                InventoryGui.instance.Hide();
                // an orphan chest (its map gone, its bag somewhere else) is
                // deleted by the server alone
                bool orphan287 = PassiveTree.Encounters.TreasureMaps.ServerDiscard(treOther.Id, 0L, out string why287);
                yield return W(1.5f);
                Ac(orphan287 && PassiveTree.Encounters.TreasureMaps.CacheZdo(PassiveTree.Encounters.TreasureMaps.Get(treOther.Id)) == null,
                    $"t2287 the server's discard of an orphan chest: {orphan287} {why287 ?? ""}");
                // A repeat discard of the same id must return false.
                Ac(!PassiveTree.Encounters.TreasureMaps.ServerDiscard(treOther.Id, 0L, out string again287), "t2287 a second discard changes nothing: " + again287);
                if (inv286.ContainsItem(copy287iB)) inv286.RemoveItem(copy287iB);

                // the place is free again, but a shut chest keeps away from a
                // new treasure too
                yield return W(0.5f);
                // Neither old record may be reported as near; the check also passes when nothing
                // at all is near.
                bool close287 = PassiveTree.Encounters.TreasureMaps.NearOtherTreasure(treRec.Pos, null, out string near287);
                Ac(!close287 || (!near287.Contains(treRec.Id) && !near287.Contains(treOther.Id)),
                    "t2287 the deleted maps' places are free for a new treasure: " + (close287 ? near287 : "free"));
                // The new treasure is placed at exactly treRec's old position.
                PassiveTree.Encounters.TreasureMaps.Record treNew287 = PassiveTree.Encounters.TreasureMaps.ServerMakeAt(stamp287 + "c", treRec.Pos, new System.Random(2289));
                ItemDrop.ItemData newMap287 = PassiveTree.Encounters.TreasureMaps.ItemFor(treNew287);
                inv286.AddItem(newMap287);
                yield return W(1.0f);
                // Gathers the map ids of every known cache that has a map id and is not in the
                // Empty state; only the new treasure may be among them.
                List<string> chests287 = PassiveTree.Encounters.TreasureMapCache.All
                    .Where(c287 => !string.IsNullOrEmpty(c287.MapId) && c287.StateNow != PassiveTree.Encounters.TreasureMapCache.Empty)
                    .Select(c287 => c287.MapId).ToList();
                Ac(chests287.Count == 1 && chests287[0] == treNew287.Id &&
                    PassiveTree.Encounters.TreasureMapCache.MapIn(p, treNew287.Id) != null,
                    "t2287 a new map at the old place: chests there " + string.Join(AgComma, chests287.ToArray()) + " (only " + treNew287.Id + "), its bearer may open it");
                // A point 80 m off the new treasure must still count as near; the message reports
                // the spacing as the larger of 60 and tmap.apart.
                Ac(PassiveTree.Encounters.TreasureMaps.NearOtherTreasure(treNew287.Pos + Vector3.right * 80f, null, out string nearOpen287),
                    $"t2287 a new treasure keeps away from a shut chest ({Mathf.RoundToInt(Mathf.Max(60f, Tunables.Of("tmap.apart")))} m): 80 m off - {(nearOpen287 ?? "free")}");

                // a chest with no record at all (a legacy orphan) is swept too
                PassiveTree.Encounters.TreasureMaps.Record treFree287 = PassiveTree.Encounters.TreasureMaps.ServerMakeAt(stamp287 + "d", Ground(treRec.Pos + fw287 * 30f), new System.Random(2290));
                // Removing this world key leaves the new chest with no record, the case the sweep
                // is checked against.
                WorldKeys.Remove("pov_tmap_" + treFree287.Id);
                // SweepAgain is called before SweepDead, whose count must then include at least
                // this chest.
                PassiveTree.Encounters.TreasureMaps.SweepAgain();
                int swept287 = PassiveTree.Encounters.TreasureMaps.SweepDead();
                yield return W(1.0f);
                Ac(swept287 >= 1 && PassiveTree.Encounters.TreasureMaps.CacheZdo(treFree287) == null,
                    $"t2287 a chest with no record is swept: {swept287} cleared, chest left {PassiveTree.Encounters.TreasureMaps.CacheZdo(treFree287) != null}");

                // ============================================================
                // the same scroll roll after its treasure was deleted gets a
                // new id, not the discarded one
                // ============================================================
                ItemDrop.ItemData scrNew = PassiveTree.Encounters.TreasureMaps.Make(20, p.transform.position, new System.Random(22871), "weapons");
                yield return W(0.5f);
                string scrNewId = PassiveTree.Encounters.TreasureMaps.IdOf(scrNew);
                PassiveTree.Encounters.TreasureMaps.ServerDiscard(scrNewId, 0L, out _);
                ItemDrop.ItemData scrNew2 = PassiveTree.Encounters.TreasureMaps.Make(20, p.transform.position, new System.Random(22871), "weapons");
                yield return W(0.5f);
                string scrNewId2 = PassiveTree.Encounters.TreasureMaps.IdOf(scrNew2);
                PassiveTree.Encounters.TreasureMaps.Record scrNewRec = PassiveTree.Encounters.TreasureMaps.Get(scrNewId2);
                // The second id must not be in State 8; a record not found yet is accepted and
                // reported as pending.
                Ac(scrNewId != null && scrNewId2 != null && scrNewId != scrNewId2 && (scrNewRec == null || scrNewRec.State != 8),
                    $"t2287 the same roll after a deletion: {scrNewId} -> {scrNewId2}, state {(scrNewRec != null ? scrNewRec.State.ToString() : "pending")} (not discarded)");
                // The scroll treasure and the new treasure from this section are discarded before
                // the final cleanup.
                PassiveTree.Encounters.TreasureMaps.ServerDiscard(scrNewId2, 0L, out _);
                PassiveTree.Encounters.TreasureMaps.ServerDiscard(treNew287.Id, 0L, out _);
                if (inv286.ContainsItem(newMap287)) inv286.RemoveItem(newMap287);
            }

            Clear(p);
            Rows();
            // Prints OK while acBad is still zero, otherwise the failure count, followed by the
            // ErrStop text.
            Line("  misc1113: " + (acBad == 0 ? "OK" : acBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
