/*
 * Two coroutine test steps that print one OK or FAIL line per check and a closing summary, both
 * wrapped in ErrStart and ErrStop. The first rolls the implicits of each jewel base and compares
 * the rolled rows, the tooltip and the attribute gain once the jewel is socketed. It then checks
 * the level stored on unique drops and the level shown for white crafted gear. The second gives a
 * ring fixed item-rarity and gold-found affixes and measures how much kill rarity and gold bonus
 * rise, along with Goblin coin drops, world chest coins, kill reward lists and encounter coins.
 * Each step yields a wait after a stat recompute before it reads the stats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Utils;
using PassiveTree.Encounters;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Every implicit of every jewel base, rolled on a given jewel: the rows in range, one tooltip
        // line each, and the socketed jewel's attribute gain equal to the rolled values. Then a unique
        // drop stores its level and shows it on the tooltip, and white crafted gear shows its item level
        private static IEnumerator JewelImplicitsStep(Player p)
        {
            ErrStart();
            int bad = 0;
            // Every failed check adds to bad, which picks between OK and the problem count in the
            // summary line.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  OK   " : "  FAIL ") + what);
            }
            var prog = Progress.Current;
            // Taking the socket node with the lowest Id means every run tests the same socket.
            var socket = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).FirstOrDefault();
            if (prog == null || socket == null) { Check(false, "no progress or no socket"); yield break; }
            // Whether the socket was already allocated is kept here, so the end of the loop
            // removes it only if this step added it.
            bool had = prog.Allocated.Contains(socket.Id);
            prog.Allocated.Add(socket.Id);
            foreach (var jewel in Jewels.Bases)
            {
                var j = Give(p, jewel.Id);
                if (j == null) { Check(false, jewel.Id + ": no item"); continue; }
                // The seed comes from the base's Id, so each base rolls the same values on every
                // pass within a run.
                Implicits.Roll(j, new System.Random(jewel.Id.GetHashCode()), false);
                var rows = Implicits.Rows(j);
                // Val sums the rolled values of all rows with that id and gives 0 for an implicit
                // the jewel lacks, so the expected gain in that attribute is zero.
                float Val(string id) => rows.Where(r => r.Def.Id == id).Sum(r => r.Rolled);
                var tip = PassiveTree.UI.ItemTooltip.ImplicitProbe(j);
                prog.RecomputeStats();
                yield return W(0.2f);
                // These are the baseline attributes, read while the jewel is still only in the
                // inventory.
                var s = prog.Stats;
                float str = s.Get(Stat.AttrStrength), dex = s.Get(Stat.AttrDexterity), intel = s.Get(Stat.AttrIntelligence);
                Jewels.Gem gem = Jewels.Gem.Of(j);
                // The item leaves the inventory before its gem is placed, so the jewel is not both
                // carried and socketed.
                p.GetInventory().RemoveItem(j);
                Jewels.Place(p, socket.Id, gem, true);
                prog.RecomputeStats();
                yield return W(ArenaBumpsMax);
                s = prog.Stats;
                float ds = s.Get(Stat.AttrStrength) - str, dd = s.Get(Stat.AttrDexterity) - dex, di = s.Get(Stat.AttrIntelligence) - intel;
                // A base whose name contains a hyphen must have two implicits, any other base one.
                // Each row must be Inc and within Min..Max inclusive, with one tooltip line per
                // row, and each attribute gain must be within 0.01 of the summed rolls. Example: a
                // hyphenated base rolling strength 6 and dexterity 4 must show two lines and gains
                // of 6, 4 and 0.
                bool ok = rows.Count == (jewel.Base.Contains("-") ? 2 : 1) && rows.All(r => r.Inc && r.Rolled >= r.Min && r.Rolled <= r.Max)
                    && tip.Count == rows.Count && Math.Abs(ds - Val("jewel-strength")) < 0.01f && Math.Abs(dd - Val("jewel-dexterity")) < 0.01f && Math.Abs(di - Val("jewel-intelligence")) < 0.01f;
                Check(ok, string.Format("{0} ({1}): implicits {2}; tooltip [{3}]; socketed: Strength +{4:0}, Dexterity +{5:0}, Intelligence +{6:0}",
                    jewel.Name, jewel.Base, string.Join(AgComma, rows.Select(r => r.Def.Id + " " + r.Rolled + " (" + r.Min + "-" + r.Max + ")")),
                    string.Join(" | ", tip), ds, dd, di));
                // Unsocketing and recomputing returns the stats to the baseline, so the next base
                // measures only its own gain.
                Jewels.TakeOut(p, socket.Id);
                prog.RecomputeStats();
                yield return W(0.2f);
            }
            // AfterChange runs whether or not the allocation was undone.
            if (!had) prog.Allocated.Remove(socket.Id);
            prog.AfterChange();
            // a unique jewel and a unique belt dropped at level 77 keep that level
            var ctx = new LootDrops.Context { Source = "creature", Level = 77, Biome = "Mountain", Creature = "Wolf", Pos = p.transform.position };
            var db = ObjectDB.instance;
            // Takes the first jewel whose prefab exists, or "-" when none does, which then fails
            // as "no prefab".
            string jewelId = Jewels.All.FirstOrDefault(k => db != null && db.GetItemPrefab(k.Id) != null)?.Id ?? "-";
            foreach (string id in new[] { jewelId, "PT_BeltHelsTribute" })
            {
                var prefab = db != null ? db.GetItemPrefab(id) : null;
                if (prefab == null)
                {
                    Check(false, id + ": no prefab");
                }
                else
                {
                    // Jewels are flagged Jewel and anything else Unique, with Unique rarity in
                    // both cases, so one path covers both kinds of drop.
                    bool isJewel = Jewels.Find(id) != null;
                    var drop = LootDrops.Materialize(ctx, new List<LootDrops.Reward> { new LootDrops.Reward { Prefab = prefab, Unique = !isJewel, Jewel = isJewel, Rarity = ItemRarity.Unique } }, new System.Random(5)).FirstOrDefault();
                    string kind = drop != null ? PassiveTree.UI.ItemTooltip.KindProbeDetails(drop) : "";
                    // Passes only if the level is stored and the tooltip kind line also contains
                    // "77".
                    Check(drop != null && UniqueLevel.Of(drop) == 77 && kind.Contains("77"),
                        string.Format("{0} dropped at level 77: stored {1}, tooltip kind line \"{2}\"", id, drop != null ? UniqueLevel.Of(drop) : 0, kind));
                }
            }
            // white crafted gear carries no envelope and shows its crafted item level
            foreach (string id in new[] { "ArmorBronzeChest", "SwordIron", "ArmorWolfChest" })
            {
                var it = Give(p, id);
                if (it == null)
                {
                    Check(false, id + ": no item");
                }
                else
                {
                    string kind = PassiveTree.UI.ItemTooltip.KindProbeDetails(it);
                    int level = CraftLevel.Of(it);
                    // White gear must have no envelope and a positive craft level, and the kind
                    // line must contain that level as a substring.
                    Check(!GearEnvelope.Has(it) && level > 0 && kind.Contains(level.ToString()),
                        string.Format("{0} white, no envelope: tooltip kind line \"{1}\" (expected item level {2})", id, kind, level));
                }
            }
            Clear(p);
            Line("  jewelimp: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // jewellery.item-rarity and jewellery.gold-found: they fit rings and amulets but not a helmet,
        // the tooltip shows the rolled numbers, a worn ring raises the kill rarity and the gold bonus,
        // and the coins of creature drops, world chests, kill rewards and encounters grow by it
        private static IEnumerator JewelleryMf1204Step(Player p)
        {
            ErrStart();
            // acBad is reset here because the final summary line reports it.
            acBad = 0;
            Clear(p);
            // Empty rows and empty ring cells give the measurements taken below a baseline without
            // a ring.
            Rows(Array.Empty<Mod>());
            EmptyRingCells(p);
            yield return W(ArenaBumpsMax);
            LootCatalog.Ensure();
            var rar = LootCatalog.Find("jewellery.item-rarity");
            var gold = LootCatalog.Find("jewellery.gold-found");
            Ac(Live(rar, Stat.RarityPct, Subject.Loot), "jewellery.item-rarity loaded: RarityPct + Loot" + (rar == null ? Problem("jewellery.item-rarity") : ""));
            Ac(Live(gold, Stat.QuantityPct, Subject.GoldCoins), "jewellery.gold-found loaded: QuantityPct + GoldCoins" + (gold == null ? Problem("jewellery.gold-found") : ""));
            // Stops early if either affix is missing, since everything below dereferences both of
            // them.
            if (rar == null || gold == null) { Line("  jewelmf1204: " + acBad + " FAIL(s); errors: " + ErrStop()); yield break; }
            // a ring, an amulet, a helmet
            var ringPf = ObjectDB.instance.GetItemPrefab(Rings.All[0].Id);
            // The amulet is the first item in the database whose item type is Trinket.
            var amuletPf = ObjectDB.instance.m_items.FirstOrDefault(g =>
                g != null && g.GetComponent<ItemDrop>() is var ch && ch != null && ch.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket);
            var chestPf = ObjectDB.instance.GetItemPrefab("HelmetBronze");
            // At level 140 both affixes must fit the ring and the amulet and must not fit the
            // helmet.
            foreach (var (pf, fits) in new[] { (ringPf, true), (amuletPf, true), (chestPf, false) })
            {
                var it = Tag(pf);
                if (it == null) { Line("  SKIP no prefab"); continue; }
                var t = ItemTags.Of(it);
                Ac(rar.Fits(t, 140) == fits && gold.Fits(t, 140) == fits, pf.name + " [" + t + "]: both fit " + fits);
            }
            var rng = new System.Random(1204);
            var ring = Tag(ringPf);
            // Generate only sets up a rare envelope. Its affixes are then replaced by exactly the
            // T5 tier of each affix, and Write stores them back on the item before anything is
            // read.
            LootRoller.Generate(ring, 140, ItemRarity.Rare, 0f, rng, "selftest", out var magic);
            var env = GearEnvelope.Of(ring);
            var tags = ItemTags.Of(ring);
            env.Affixes.Clear();
            env.Affixes.Add(LootRoller.Rematerialize(rar, rar.Tiers.First(t => t.Id == "T5"), tags, rng));
            env.Affixes.Add(LootRoller.Rematerialize(gold, gold.Tiers.First(t => t.Id == "T5"), tags, rng));
            env.Write(ring);
            // Affixes[0] and Affixes[1] follow the order of the two Adds above.
            var wantR = env.Affixes[0].Mods[0].Value;
            var wantG = env.Affixes[1].Mods[0].Value;
            // The lines go through StripTags so the plain-text prefix checks below can match.
            var tips = PassiveTree.UI.ItemTooltip.AffixProbe(ring, null).Select(PassiveTree.UI.ItemTooltip.StripTags).ToList();
            // The rarity line must begin with the rounded rolled value; the gold line only has to
            // contain it.
            Ac(tips.Any(l => l.StartsWith("Rarity of Items Found +" + wantR.ToString("0") + "%")) &&
               tips.Any(l => l.StartsWith("Extra Gold Found +") && l.Contains(wantG.ToString("0"))),
                "tooltip reads the rolled numbers: " + string.Join(" | ", tips));
            // the kill roll's context and the gold bonus, read before the ring goes on
            var pos = p.transform.position;
            var biome = Heightmap.FindBiome(pos);
            // Baseline kill context at level 80, read before the ring is worn. The distinct ids
            // keep the two reads apart.
            float r0 = LootDrops.KillContext(p, "creature", "jmf:0", pos, biome, 80, 0, "Greydwarf", 0f, false, false, false).Rarity;
            int r0rare = Rare(r0);
            float g0 = GoldFound.Bonus(p);
            p.GetInventory().AddItem(ring);
            // put may be false, and the gold check below folds it in.
            bool put = UtilitySlots.PutRing(p, ring);
            yield return W(0.2f);
            Progress.Current?.RecomputeStats();
            yield return W(0.1f);
            float g1 = GoldFound.Bonus(p), r1 = LootDrops.KillContext(p, "creature", "jmf:1", pos, biome, 80, 0, "Greydwarf", 0f, false, false, false).Rarity;
            int r1rare = Rare(r1);
            // The gold bonus must rise by exactly the rolled value within 0.001, so the affix adds
            // to the existing bonus.
            Ac(put && Mathf.Abs(g1 - g0 - wantG) < 0.001f, "ring worn " + put + ": gold bonus " + g0.ToString("0.###") + " -> " + g1.ToString("0.###") + " (expected +" + wantG.ToString("0.###") + ")");
            Ac(Mathf.Abs(r1 - r0 - wantR) < 0.001f, "kill rarity (LootDrops.KillContext, the real kill roll's context) " + r0.ToString("0.###") + " -> " + r1.ToString("0.###") + " (expected +" + wantR.ToString("0.###") + ")");
            // Requires more rares after the ring goes on. Max(0.0001) guards the printed share
            // ratio against dividing by zero.
            Ac(r1rare > r0rare, "rarity roll at level 80, 20000 seeded rolls: rare " + r0rare + " -> " + r1rare + " (magic+ share x" + (LootRoller.MagicPlusBoost(80, r1) / Mathf.Max(0.0001f, LootRoller.MagicPlusBoost(80, r0))).ToString("0.###") + ")");
            // a Goblin's coin drop over 4000 seeded drop lists: without the ring, with it, and with
            // it but no killer
            var gob = ZNetScene.instance.GetPrefab("Goblin");
            // The Goblin is spawned six units in front of the player.
            var dummy = gob != null ? UnityEngine.Object.Instantiate(gob, p.transform.position + p.transform.forward * 6f, Quaternion.identity) : null;
            yield return W(0.5f);
            if (dummy != null)
            {
                var ch = dummy.GetComponent<Character>();
                var cd = dummy.GetComponent<CharacterDrop>();
                if (cd != null && cd.m_drops.Any(d => GoldFound.Is(d.m_prefab)))
                {
                    // Read while the ring is still on. Example: with g0 0.1 and withRing 0.35, the
                    // coins with the ring must come to about 1.25 times n, within 0.08.
                    float withRing = GoldFound.Bonus(p);
                    EmptyRingCells(p);
                    yield return W(0.2f);
                    Progress.Current?.RecomputeStats();
                    // n is the ringless coin count, taken after the ring cells are emptied and the
                    // stats recomputed.
                    int n = DropsCoins(true, 4000, ref cd, ref ch);
                    PassiveTree.Gear.UtilitySlots.PutRing(p, ring);
                    yield return W(0.2f);
                    Progress.Current?.RecomputeStats();
                    int m = DropsCoins(true, 4000, ref cd, ref ch), m0 = DropsCoins(false, 4000, ref cd, ref ch);
                    // Both ratios fall to 0 when n is 0, and both checks also require n > 0.
                    float ratio0 = n > 0 ? (float)m / n : 0f, ratio0dead = n > 0 ? (float)m0 / n : 0f;
                    Ac(n > 0 && Mathf.Abs(ratio0 - (1f + withRing - g0)) < 0.08f,
                        "Goblin coins over 4000 drop lists: " + n + " -> " + m + " with the ring (x" + ratio0.ToString("0.###") + ", expected x" + (1f + withRing - g0).ToString("0.###") + ")");
                    // Without a killer the count must stay near n, because the bonus belongs to
                    // the killer.
                    Ac(n > 0 && Mathf.Abs(ratio0dead - 1f) < 0.08f,
                        "no killer: " + m0 + " coins (x" + ratio0dead.ToString("0.###") + ", expected x1 - the bonus is the killer's own)");
                }
                else Ac(false, "Goblin has no coin drop to test");
                // The spawned Goblin is destroyed whether or not it had a coin drop.
                ZNetScene.instance.Destroy(dummy);
            }
            else Ac(false, "no Goblin prefab");
            yield return W(ArenaBumpsMax);
            // a world chest's 100 coins at the first opening: chest quantity and gold bonus in one sum
            float chestQty = Math.Max(0f, Progress.Current?.Stats?.Get(Stat.ChestQuantityPct) ?? 0f), w = GoldFound.Bonus(p);
            int got = Chest100();
            // The expected amount adds the two bonuses together rather than multiplying them.
            // Example: chestQty 0.2 and w 0.25 give 145, not 150. The ±1.01 tolerance absorbs
            // rounding.
            float want = 100f * (1f + chestQty + w);
            Ac(Mathf.Abs(got - want) <= 1.01f, "world chest, 100 coins at the first opening: " + got + " (expected " + want.ToString("0.#") + ": chest quantity " + chestQty.ToString("0.###") + " + gold " + w.ToString("0.###") + ", one sum)");
            // a kill reward list grows by the same bonus
            var coin = LootDrops.ItemPrefab("Coins");
            var list = new List<ItemDrop.ItemData> { Tag(coin) };
            list[0].m_stack = 200;
            // Example: w 0.25 turns the 200-coin stack into about 250 coins in total.
            GoldFound.Grow(list, w, new System.Random(3));
            int kill = list.Sum(i => i.m_stack);
            Ac(Mathf.Abs(kill - 200f * (1f + w)) <= 1.01f, "kill reward list (LootDrops.KillItems' rule): 200 coins -> " + kill + " (expected " + (200f * (1f + w)).ToString("0.#") + ")");
            // encounter coins at level 40, with the ring and without it
            int je0 = EncounterLoot.Coins(40, 1f, new System.Random(5)).m_stack;
            EmptyRingCells(p);
            yield return W(0.2f);
            Progress.Current?.RecomputeStats();
            int je1 = EncounterLoot.Coins(40, 1f, new System.Random(5)).m_stack;
            // Scales the ringless count by the with-ring multiplier over the without-ring one,
            // taking g0 as the ringless bonus. Example: je1 110, g0 0.1 and w 0.35 expect 110 ×
            // 1.35 / 1.1 = 135.
            float wantj = je1 * (1f + w) / (1f + g0);
            Ac(Mathf.Abs(je0 - wantj) <= 1.01f, "encounter coins at level 40: " + je1 + " -> " + je0 + " with the ring (expected " + wantj.ToString("0.#") + ")");
            // Clears the items and rows so later steps start without the test ring or its affixes.
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  jewelmf1204: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
