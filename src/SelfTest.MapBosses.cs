/*
 * Exercises the hall-map boss rooms end to end as a coroutine. It checks the boss room and tablet
 * definitions, then how the shop filters rooms by level and by defeat keys injected through
 * HallMapDefs.TestKeys. Next it builds a map in memory to test the top-cell placement and packing
 * rules, the encoding round trip, the affix pools and the typed affix numbers. It then drives the
 * live window against a gate registered in HallMapServer.TestGates: it places rooms, packs the map
 * and steps HallMapHugin. Each shared test hook (TestKeys, TestGates, a tunable, the player's
 * shown tutorials) is cleared or restored after use so later checks see defaults.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// p supplies the inventory, position and tutorials used by the live steps, and g is both
        /// the key in TestGates and the gate opened in the window; yields pause between server
        /// round trips.
        /// </summary>
        static IEnumerator MapBosses(Player p, string g)
        {
            Line("  -- bosses");
            // The condition below holds only if each tuple resolves to a BossRoom def with the
            // same Biome and MinLevel, a null DefeatKey and a registered item prefab.
            var want = new (string Id, PassiveTree.Encounters.Halls.Theme Biome, int Level)[]
            {
                ("PT_HallRoom_BossRoom_Brenna", PassiveTree.Encounters.Halls.Theme.Forest, 19),
                ("PT_HallRoom_BossRoom_Geirrhafa", PassiveTree.Encounters.Halls.Theme.Mountain, 77),
                ("PT_HallRoom_BossRoom_ZilThungr", PassiveTree.Encounters.Halls.Theme.Plains, 97),
                ("PT_HallRoom_BossRoom_Reto", PassiveTree.Encounters.Halls.Theme.Ash, 181),
            };
            // HallMapDefs.Get may return null, so d is null-checked before any field is read.
            Ac(want.All(h => { var d = HallMapDefs.Get(h.Id); return d != null && d.Type == RoomType.BossRoom && d.Biome == h.Biome && d.MinLevel == h.Level && d.DefeatKey == null && ObjectDB.instance.GetItemPrefab(h.Id) != null; }),
                "Hildir's four boss rooms: items, their biome sets and levels 19/77/97/181, no defeat key: " + string.Join(", ", want.Select(h => HallMapItems.Name(HallMapDefs.Get(h.Id)))));
            // Each tablet must be an ItemDrop with stack size 1, unique rarity, its rule text on
            // the tooltip, and a Weight exactly equal to the float 0.02f.
            foreach (string tablet in new[] { "PT_HallRoomU_MonolithHall", "PT_HallRoomU_BlightHall" })
            {
                // The null-conditional chain makes an absent prefab give pr == null, so the
                // condition fails instead of throwing.
                var pr = ObjectDB.instance.GetItemPrefab(tablet)?.GetComponent<ItemDrop>();
                var rd = HallMapDefs.Get(tablet);
                Ac(pr != null && pr.m_itemData.m_shared.m_maxStackSize == 1 && Rarity.Of(pr.m_itemData) == ItemRarity.Unique
                    && pr.m_itemData.GetTooltip().Contains(HallMapItems.RuleText(rd)) && rd.Weight == 0.02f,
                    tablet + ": «" + pr?.m_itemData.m_shared.m_name + "», stack 1, unique, rule «" + rd?.Rule + "» on the tooltip, weight .02");
            }
            // With only defeated_gdking in TestKeys, Offerable(999) runs as if that key were
            // known; the empty set that follows gives the keyless list d2 for comparison.
            HallMapDefs.TestKeys = new HashSet<string> { "defeated_gdking" };
            var d1 = HallMapShop.Offerable(999);
            HallMapDefs.TestKeys = new HashSet<string>();
            var d2 = HallMapShop.Offerable(999);
            // Level 999 is above every MinLevel in this test, so d2 shows the key, biome and
            // unique filters alone.
            Ac(!d2.Any(d => d.DefeatKey != null) && d2.Count(d => d.Hildir != null) == 4 && !d2.Any(d => d.Biome == Theme.Meadows && d.Type != RoomType.Cartographer) && !d2.Any(d => d.Unique), "the shop: no biome boss room without its key, Hildir's four, no Meadows room, no unique");
            Ac(d1.Any(d => d.Id == "PT_HallRoom_BossRoom_Forest"), "the shop sells the Elder's room once its key is in the world");
            // Brenna's MinLevel is 19, so Offerable must return exactly one Hildir room at 19 and
            // none at 18, which shows the level bound is inclusive.
            Ac(HallMapShop.Offerable(19).Count(d => d.Hildir != null) == 1 && HallMapShop.Offerable(18).All(d => d.Hildir == null), "Hildir's rooms from their level in the shop (Brenna at 19)");

            // A map whose top row is an Ash boss room, the way Cryptwarden's gate is made.
            var map = new HallMap { W = 6, H = 7, EntryC = 2, BossC = 3, Level = 200, Biome = Theme.Ash };
            // The mask is computed from W, H and the entry and boss columns before any cell is
            // added.
            map.Mask = HallMapBoard.MaskFallback(map);
            // The six cells climb from the entry column 2 at row 1 to column 3 at row 5, so they
            // leave the top cell (BossC 3, row H-1 = 6) empty.
            foreach (var (c, r) in new[] { (2, 1), (2, 2), (2, 3), (3, 3), (3, 4), (3, 5) })
            {
                map.Cells.Add(new MapCell { C = c, R = r, Room = "PT_HallRoom_Armory_Ash" });
            }
            // Asks whether an ordinary Ash room may go on the top cell (3,6).
            string why = HallMapBoard.WhyNotPlace(map, map.BossC, map.H - 1, HallMapDefs.Get("PT_HallRoom_Armory_Ash"));
            // The expected text comes from L.Id with this key and fallback string.
            Ac(why == L.Id("enc.hmap.why.boss-only", "Only a boss room goes here"), "the top cell refuses an ordinary room: «" + why + "»");
            Ac(HallMapBoard.WhyNotPlace(map, map.BossC, map.H - 1, HallMapDefs.Get("PT_HallRoom_BossRoom_Forest")) == null
                && HallMapBoard.WhyNotPlace(map, map.BossC, map.H - 1, HallMapDefs.Get("PT_HallRoom_BossRoom_Brenna")) == null, "it takes a boss room of any biome, Hildir's too");
            // With top-required at its default, Validate must fail and report at least one issue
            // at (3,6).
            var empty = HallMapBoard.Validate(map);
            Ac(!empty.Ok && empty.At(map.BossC, map.H - 1).Any(), "an empty top cell is refused for packing: «" + empty.Why + "» (knob halls.map.top-required 1)");
            // The knob is set to 0 only around one Validate call and reset with null right after,
            // so later validations run with the default again.
            Tunables.TestSet("halls.map.top-required", 0f);
            var reach = HallMapBoard.Validate(map);
            Tunables.TestSet("halls.map.top-required", null);
            Ac(reach.Ok && !map.HasBoss && HallMapItems.FinalBossName(map).Length > 0, "with the knob at 0 an empty top cell is allowed: no final fight (" + HallMapItems.FinalBossName(map) + ")");
            // Fills the top cell with Brenna's room; BossBiome must then follow the room's Forest
            // biome, not the map's Ash.
            map.Cells.Add(new MapCell { C = 3, R = 6, Room = "PT_HallRoom_BossRoom_Brenna" });
            var ok = HallMapBoard.Validate(map);
            Ac(ok.Ok && map.HasBoss && map.BossBiome == Theme.Forest && HallMapDefs.Get(map.TopRoom).BossKey == "Brenna"
                && HallMapItems.MapTip(map).Contains(HallMapItems.HildirName("Brenna")),
                $"Brenna's room on top: the final boss is Brenna, her biome's arena ({ok.PathRooms} rooms on the way)");

            // Format 2 round trips, the version-1 grammar still reads (plus the typed-number additions), and the rolls stay consistent.
            var back = HallMap.Decode("v=1;id=x;gate=g;biome=6;lvl=200;seed=1;w=6;h=7;mask=" + map.Mask.ToString("x") + ";entry=2;bossc=3;boss=Fader;state=0;cells=2,1,PT_HallRoom_Armory_Ash|2,2,PT_HallRoom_Armory_Ash;aff=");
            // The version-1 string lists only cells (2,1) and (2,2), yet the condition requires
            // its explicit boss=Fader to survive and the top cell (3,6) to count as filled.
            Ac(back != null && back.SchemaRead == 1 && back.HasBoss && back.Boss == "Fader" && back.Filled(3, 6) && HallMapItems.FinalBossName(back).Length > 0, "an old map keeps its entrance's boss");
            // Encoding the current map must read back as schema 2 with the top room kept.
            var round = HallMap.Decode(map.Encode());
            Ac(round.SchemaRead == 2 && round.TopRoom == "PT_HallRoom_BossRoom_Brenna", "the new map encodes its top room");
            // noBoss is a decoded copy with row 6 removed; withBoss holds the pool of this
            // boss-less copy and bossMap the pool of the map with Brenna on top.
            var noBoss = HallMap.Decode(map.Encode());
            noBoss.Cells.RemoveAll(x => x.R == 6);
            var withBoss = HallMapAffixes.Pool(noBoss).Select(d => d.Id).ToList();
            var bossMap = HallMapAffixes.Pool(map).Select(d => d.Id).ToList();
            Ac(!withBoss.Contains("boss-stars") && !withBoss.Contains("extra-bosses") && bossMap.Contains("boss-stars") && bossMap.Contains("extra-bosses")
                && withBoss.Contains("stars-all") && withBoss.Contains("kill-loot") && withBoss.Contains("unique-sure"), "boss-stars and extra-bosses roll only with a boss; stars-all, kill-loot, unique-sure always");
            // Each of 300 seeds decodes a fresh copy and adds six affixes with a seeded
            // System.Random, so any failure repeats exactly; one unique-sure with a tier other
            // than 1 clears the flag.
            bool singleUnique = true;
            for (int seed = 0; seed < 300; seed++)
            {
                var rolled = HallMap.Decode(map.Encode());
                var rng = new System.Random(seed);
                for (int k = 0; k < 6; k++)
                {
                    HallMapAffixes.Add(rolled, rng);
                }
                foreach (var a in rolled.Affixes)
                {
                    if (a.Id == "unique-sure" && a.Tier != 1) { singleUnique = false; }
                }
            }
            Ac(singleUnique, "unique-sure always rolls its single tier");
            // Fixed tiers and rolls give known targets: stars-all T5 at 0.5 gives 1, boss-stars T1
            // gives 3, kill-loot T1 at 1 gives 40 quantity and 50 rarity, extra-bosses T1 at 0
            // gives 2.
            var levels = HallMap.Decode(map.Encode());
            levels.Affixes.Add(new MapAffix { Id = "stars-all", Tier = 5, Roll = 0.5f });
            levels.Affixes.Add(new MapAffix { Id = "boss-stars", Tier = 1, Roll = 0.5f });
            levels.Affixes.Add(new MapAffix { Id = "kill-loot", Tier = 1, Roll = 1f });
            levels.Affixes.Add(new MapAffix { Id = "extra-bosses", Tier = 1, Roll = 0f });
            levels.Affixes.Add(new MapAffix { Id = "unique-sure", Tier = 1, Roll = 0f });
            // Float results are compared with Mathf.Approximately; noBoss has no hand-added
            // affixes, so it must give 0 stars and no unique-sure.
            Ac(HallMapAffixes.StarsAll(levels) == 1 && HallMapAffixes.BossStars(levels) == 3
                && Mathf.Approximately(HallMapAffixes.KillQty(levels), 40f) && Mathf.Approximately(HallMapAffixes.KillRarity(levels), 50f)
                && HallMapAffixes.ExtraBosses(levels) == 2 && HallMapAffixes.UniqueSure(levels) && HallMapAffixes.StarsAll(noBoss) == 0 && !HallMapAffixes.UniqueSure(noBoss),
                $"typed numbers: stars-all T5 {HallMapAffixes.StarsAll(levels)}, boss-stars T1 {HallMapAffixes.BossStars(levels)}, kill-loot T1 {HallMapAffixes.KillQty(levels)}/{HallMapAffixes.KillRarity(levels)}%, extra-bosses T1 {HallMapAffixes.ExtraBosses(levels)}, unique-sure {HallMapAffixes.UniqueSure(levels)}");
            // Prints every hand-added affix with HallMapAffixes.Line, joined by " / ".
            Line("    " + string.Join(" / ", levels.Affixes.Select(a => HallMapAffixes.Line(a, false))));

            // Both items per room have art of their own, and every room item has an icon.
            var all = HallMapItems.AllLayers().ToList();
            // The expected layer count is the distinct tablet and sign layers over all rooms plus
            // one further layer; the icon check uses a null-conditional chain, so an absent prefab
            // fails it.
            Ac(all.Count == HallMapDefs.Rooms.Select(HallMapItems.TabletLayer).Concat(HallMapDefs.Rooms.Select(HallMapItems.SignLayer)).Distinct().Count() + 1
                && HallMapDefs.Rooms.All(d => ObjectDB.instance.GetItemPrefab(d.Id)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon() != null),
                 $"{all.Count} art layers named; every room item has an icon (runtime fallback while the PNGs are missing)");
            // Drops the defeat-key override before the live part.
            HallMapDefs.TestKeys = null;

            // Registers a found gate at the player's position, level 200 and Ash, so that Open(g)
            // has a gate to use.
            HallMapServer.TestGates[g] = new HallMapServer.GateInfo { Found = true, Level = 200, Biome = Theme.Ash, Pos = p.transform.position };
            HallMapWindow.Open(g);
            // Waits up to 6 seconds for a session bound to this gate.
            yield return Until(() => HallMapWindow.Session != null && HallMapWindow.Session.Gate == g, 6f);
            yield return W(0.6f);
            var s = HallMapWindow.Session;
            // Without a session the check fails and the test gate is removed, because the else
            // branch that would remove it does not run.
            if (s == null) { Ac(false, "no book"); HallMapServer.TestGates.Remove(g); }
            else
            {
                // The stairs up row by row, the boss room on top.
                var route = HallMapBoard.OpenRoute(s.Board).Skip(1).ToList();
                ((Humanoid)p).GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_HallRoom_Armory_Ash"), route.Count + 1);
                ((Humanoid)p).GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_HallRoom_BossRoom_Geirrhafa"), 1);
                // arm0 is the armory count before the refused placement; an equal count afterwards
                // shows the item came back.
                int arm0 = Have(p, "PT_HallRoom_Armory_Ash");
                HallMapWindow.PlaceFrom(s, p.GetInventory(), One(p, "PT_HallRoom_Armory_Ash"), s.Board.BossC, s.Board.H - 1);
                yield return Settled(p);
                Ac(HallMapWindow.Session.Board.TopRoom == null && Have(p, "PT_HallRoom_Armory_Ash") == arm0,
                    $"the server refuses an ordinary room on top, it comes back ({arm0} -> {Have(p, "PT_HallRoom_Armory_Ash")}, «{HallMapClient.LastWhy}»)");
                // Session is read again for each placement rather than reusing s.
                foreach (var (c, r) in route)
                {
                    HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, "PT_HallRoom_Armory_Ash"), c, r);
                    yield return Settled(p);
                }
                HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, "PT_HallRoom_BossRoom_Geirrhafa"), s.Board.BossC, s.Board.H - 1);
                yield return Settled(p);
                HallMapWindow.TestRedraw();
                yield return W(0.5f);
                yield return Shot("hallmaps-bosses", 0.3f);

                // Packing is confirmed by waiting up to 5 seconds for Phase Map; the Geirrhafa
                // count must then be 0, so the room was consumed.
                HallMapWindow.Pack();
                yield return Until(() => HallMapWindow.Session?.Phase == MapPhase.Map, 5f);
                yield return W(0.6f);
                var m = HallMapWindow.Session?.Map;
                Ac(m != null && m.HasBoss && m.TopRoom == "PT_HallRoom_BossRoom_Geirrhafa" && m.Boss == "Geirrhafa" && m.BossBiome == Theme.Mountain
                    && Have(p, "PT_HallRoom_BossRoom_Geirrhafa") == 0, $"packed with Geirrhafa's room on top: final boss {m?.Boss}, arena of {m?.BossBiome}, the room consumed");
                // Closing the window and removing the gate keeps the test gate from outliving this
                // block.
                HallMapWindow.Close();
                HallMapServer.TestGates.Remove(g);

                // Hugin's first two texts on a book of our own; the player's seen tutorials are put back afterwards.
                var shown = (HashSet<string>)AccessTools.Field(typeof(Player), "m_shownTutorials").GetValue(p);
                // The copy is taken before the Hugin keys are removed, so the finally block can
                // restore exactly the keys the player had seen.
                var saved = new HashSet<string>(shown);
                foreach (string key in HallMapHugin.Keys)
                {
                    shown.Remove(key);
                }
                // The book is made 3 units in front of the player.
                var book = HallMapProp.Make(null, null, HmKind.Book, 0, 0, p.transform.position + p.transform.forward * 3f, 0f, null, Vector3.one, 1f);
                try
                {
                    // -1 marks no perch, so a value after Step shows which text was shown.
                    HallMapHugin.LastPerched = -1;
                    HallMapHugin.TestAway();
                    HallMapHugin.Step(p);
                    Ac(HallMapHugin.LastPerched == 0, "the first lobby visit: Hugin perches on the book with the first text");
                    // Marking the first key seen and stepping again, then resetting to -1, tests
                    // that no text follows without the player leaving.
                    p.SetSeenTutorial(HallMapHugin.Keys[0]);
                    HallMapHugin.Step(p);
                    HallMapHugin.LastPerched = -1;
                    HallMapHugin.Step(p);
                    Ac(HallMapHugin.LastPerched == -1, "after the first text, nothing more until the player comes back to the book");
                    // TestAway before the Step stands for a new approach, after which index 1 must
                    // be shown.
                    HallMapHugin.TestAway();
                    HallMapHugin.Step(p);
                    Ac(HallMapHugin.LastPerched == 1, "the next approach: the second text");
                }
                finally
                {
                    // The finally block runs even if a step throws: it destroys the book, re-adds
                    // saved keys, removes the rest, and steps once more on the restored state.
                    UnityEngine.Object.Destroy(book.gameObject);
                    foreach (string key in HallMapHugin.Keys)
                    {
                        if (!saved.Contains(key)) { shown.Remove(key); }
                        else { shown.Add(key); }
                    }
                    HallMapHugin.Step(p);
                }
            }
        }
    }
}
