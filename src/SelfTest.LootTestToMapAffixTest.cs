/*
 * Two self-test coroutines for the loot system and the hall-map affix rules. LootTest moves the
 * player to the arena, checks the loot catalogue's contents, then draws thousands of simulated
 * rolls per biome and source. It uses them to check room drop rates, biome limits, the Elder key
 * gate, the treasure-map maker, the boss extra roll's room ratio and the monolith event rewards.
 * MapAffixTest builds 400 seeded random maps and checks that HallMapAffixes gives the same numbers
 * and lines as the Old* helpers, and that each map survives Encode then Decode. Both wrap their
 * work in ErrStart and ErrStop and zero the shared acBad counter first.
 */
using PassiveTree.Loot;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using System.Linq;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The player is passed into every roll context as Gate, and its position is used as the
        /// drop point. The coroutine yields wherever a global key changes so that the change is in
        /// place before the next sample.
        /// </summary>
        private static IEnumerator LootTest(Player p)
        {
            ErrStart();
            // The summary line at the end reads acBad, so it must start at zero here.
            acBad = 0;
            // Waits for the move to the arena before any sampling or catalogue check.
            yield return ToArena(p);

            // The catalogue reads itself.
            var rooms = LootCatalog.Currency.Where(c => c.Family == "halls-rooms").ToList();
            var maps = LootCatalog.Currency.Where(c => c.Family == "maps").ToList();
            // Expects at least 40 hall-room rows and exactly one map row in the currency list.
            Ac(rooms.Count >= 40 && maps.Count == 1,
                $"catalogue: {rooms.Count} room rows, {maps.Count} map row");
            // Catalogue problems are grouped by their text prefix; only the currency-row prefix is
            // checked here, and up to three of those problems are shown.
            Ac(!LootCatalog.Problems.Any(x => x.StartsWith("валюта")),
                "every currency row is accepted (uncut gems were refused): " +
                string.Join("; ", LootCatalog.Problems.Where(x => x.StartsWith("валюта")).Take(3)));
            Ac(LootCatalog.Currency.Count(c => c.Family == "skill-gems") >= 3,
                $"uncut skill gems are in the currency pool ({LootCatalog.Currency.Count(c => c.Family == "skill-gems")})");
            Ac(LootCatalog.MapAffixes.Count >= 11 && LootCatalog.MapAffixes.All(a => a.Tiers.Count > 0),
                $"map affix table: {LootCatalog.MapAffixes.Count} rows ({string.Join(AgComma, LootCatalog.MapAffixes.Select(a => a.Id))})");

            // The Elder's defeat key decides whether his boss room may drop. Its starting state is
            // kept in elder, and the key is cleared so the first sample runs as if he were alive.
            var zs = ZoneSystem.instance;
            var elder = zs.GetGlobalKey("defeated_gdking");
            if (elder) { zs.RemoveGlobalKey("defeated_gdking"); yield return W(1f); }

            // 6000 creature rolls at level 19 in the Black Forest, keyed by dropped id with counts
            // as values.
            var cRm = LootRollCounts("BlackForest", 19, "creature", 6000, ref p);
            // foreignN leaves out forest rooms, any Brenna boss room and unique rooms, so only
            // rooms named for another biome are counted.
            int roomN = Count(cRm, IsRoom),
                ownN = Count(cRm, id => IsRoom(id) && id.EndsWith("_Forest")),
                elderN = Count(cRm, id => id == "PT_HallRoom_BossRoom_Forest"),
                foreignN = Count(cRm, id => IsRoom(id) && !id.EndsWith("_Forest") && !id.Contains("BossRoom_Brenna") && !id.StartsWith("PT_HallRoomU_"));
            Line($"  Black Forest creature, {6000} currency rolls: rooms {roomN} ({100f * roomN / 6000f:0.0}%), of the forest {ownN}, foreign {foreignN}, the Elder's room {elderN}; top: " +
                string.Join(AgComma, cRm.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + " " + kv.Value)));
            // The window of 180 to 420 out of 6000 is 3% to 7%, around a target of 300 (5%).
            Ac(roomN > 180f && roomN < 420f, $"rooms are about 5% of the currency ({100f * roomN / 6000f:0.0}%)");
            Ac(foreignN == 0, "a room drops only in its own biome (no other biome's rooms in the Black Forest)");
            Ac(elderN == 0, "no Elder's boss room before the Elder fell in this world");
            Ac(Count(cRm, id => id == "PoV_TreasureMap" || id.StartsWith("PoV_TreasureMap_")) == 0,
                "no treasure map from a plain creature (maps: chests, elites, bosses)");
            Ac(Count(cRm, id => id.StartsWith("PT_HallRoomU_")) == 0, "no unique room from a plain creature");
            // Sets the key so the second Black Forest sample should contain the Elder's room.
            zs.SetGlobalKey("defeated_gdking");
            yield return W(1f);

            var rmF = LootRollCounts("BlackForest", 19, "creature", 6000, ref p);
            Ac(Count(rmF, id => id == "PT_HallRoom_BossRoom_Forest") > 0,
                $"the Elder fell: his room drops ({Count(rmF, id => id == "PT_HallRoom_BossRoom_Forest")})");
            // Removes the key only if it was absent at the start, so the world's key state is the
            // same as before the test.
            if (!elder) zs.RemoveGlobalKey("defeated_gdking");
            // In the Meadows any room id must contain BossRoom; no ordinary rooms are allowed.
            var rmM = LootRollCounts("Meadows", 1, "creature", 6000, ref p);
            Ac(Count(rmM, id => IsRoom(id) && !id.Contains("BossRoom")) == 0,
                $"no ordinary rooms in the Meadows ({Count(rmM, IsRoom)} rooms, Eikthyr's only once he fell)");
            var rmOc = LootRollCounts("Ocean", 130, "creature", 6000, ref p);
            Ac(Count(rmOc, IsRoom) == 0, $"no rooms at sea ({Count(rmOc, IsRoom)})");
            var rmSw = LootRollCounts("Swamp", 43, "elite", 6000, ref p);
            // This check reads cRm, the first Black Forest sample, not the Swamp sample above.
            Ac(Count(cRm, id => id.StartsWith("PT_GemUncut")) > 0,
                $"uncut gems drop from the currency roll ({Count(cRm, id => id.StartsWith("PT_GemUncut"))} of {6000})");
            Line($"  Swamp elite: rooms {Count(rmSw, IsRoom)}, unique rooms {Count(rmSw, id => id.StartsWith("PT_HallRoomU_"))}, maps rolled (made at a real drop) - counted below");
            // The treasure map row's own maker: a real map item with its id tag.
            LootCatalog.CurrencyMakers.TryGetValue("PoV_TreasureMap", out System.Func<LootDrops.Context, System.Random, ItemDrop.ItemData> mapMake);
            ItemDrop.ItemData mapItem = null;
            // The fixed seed 7 makes the built map the same on every run.
            if (mapMake != null) mapItem = mapMake(new LootDrops.Context { Source = "chest", Level = 19, Pos = p.transform.position, Gate = p, Biome = "BlackForest" }, new System.Random(7));
            Ac(mapItem != null && mapItem.m_dropPrefab != null && mapItem.m_dropPrefab.name.StartsWith("PoV_TreasureMap_") && mapItem.m_customData.ContainsKey("pt.tmap.id"),
                $"the map row's maker makes a real treasure map ({mapItem?.m_dropPrefab?.name}, id {(mapItem != null && mapItem.m_customData.TryGetValue("pt.tmap.id", out var mid) ? mid : "-")})");
            // And they stand out: the same group (a Greydwarf's) rolled with the extra roll, real LootDrops.Roll.
            var rmBoss = LootRollCounts("Swamp", 43, "boss", 6000, ref p); // a boss: the heavier roll
            // "-" is excluded from the count of other ids, so only real drops go into the pool
            // ratio.
            int sharedT1 = Count(rmBoss, IsRoom), foreT1 = Count(rmBoss, id => !IsRoom(id) && id != "-");
            var bossCtx = new LootDrops.Context { Source = "boss", EventId = "lootrooms", Pos = new Vector3(p.transform.position.x, 30f, p.transform.position.z), Level = 43, Gate = p, Biome = "Swamp", Creature = "Greydwarf", Quantity = 1f, NoGear = true };
            var brng = new System.Random(77);
            int roomsN = 0, otherN = 0;
            // The flag is cleared in finally, so an exception thrown during the loop cannot leave
            // it set.
            LootDrops.Simulating = true;
            try { for (int i = 0; i < 20000; i++) foreach (var lr in LootDrops.Roll(bossCtx, brng))
                {
                    // A unique stands in for whatever it replaces.
                    if (lr.Prefab == null || lr.Gear || lr.Jewel || lr.Unique) continue;
                    if (lr.Prefab.name.StartsWith("PT_HallRoom")) roomsN++;
                    else if (Runes.IsCurrency(lr.Prefab.GetComponent<ItemDrop>()?.m_itemData) || lr.Prefab.name.StartsWith("PT_Gem")) otherN++;
                } }
            finally { LootDrops.Simulating = false; }
            // Max(1, …) keeps a zero denominator from dividing by zero. Example: 300 rooms against
            // 3000 others in the pool gives sharedF 0.1, so roomF must fall between 0.6 and 1.0.
            float sharedF = (float)sharedT1 / Mathf.Max(1, foreT1), roomF = (float)roomsN / Mathf.Max(1, otherN);
            Ac(roomF > sharedF * 6f && roomF < sharedF * 10f,
                $"rooms against other currency: {sharedF:0.000} in the pool, {roomF:0.000} with the extra roll (want about 8x; {roomsN} rooms, {otherN} other in {20000} boss kills)");
            // A wave event offers only its own loot group, and that holds a monolith's visage.
            var mCtx = new LootDrops.Context { Source = "monolith", Level = 77, Pos = p.transform.position, Gate = p, Monolith = true, Biome = "Mountain" };
            // The fixed seed 11 makes the 200 event rounds repeatable.
            var mRng = new System.Random(11); int visages = 0, corrVis = 0, other = 0;
            for (int i = 0; i < 200; i++)
            {
                // Each table is drawn once per iteration; any drop that is not the expected visage
                // counts as other.
                foreach (var lr in LootDrops.EventRewards("monolith-wave", mCtx, mRng)) { if (lr.Prefab?.name == "PT_FirstWardenVisage") visages++; else other++; }
                foreach (var lr in LootDrops.EventRewards("monolith-wave-corrupted", mCtx, mRng)) { if (lr.Prefab?.name == "PT_CorruptedWardenVisage") corrVis++; else other++; }
            }
            // The check passes only if every draw gave exactly one visage of the matching kind and
            // nothing else.
            Ac(visages == 200 && corrVis == 200 && other == 0,
                $"monolith visages from the event tables: {visages}/200 visages, {corrVis}/200 corrupted, {other} other (want exactly one per cleared wave)");
            // Reports OK or the count of failed checks, followed by the errors collected since
            // ErrStart.
            Line("  lootrooms: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }

        private static IEnumerator MapAffixTest()
        {
            ErrStart();
            acBad = 0;
            var defs = MapAffixes.All;
            // bad counts mismatched affix lines and failed round trips; numeric mismatches are
            // reported through Same instead.
            int bad = 0, maps = 0, lines = 0;
            var firstBad = new List<string>();
            Ac(defs.Count == 11 && defs.All(d => d.Mods.Count > 0),
                $"11 map affixes, each with its constructor modules: {defs.Count}, without modules: {string.Join(",", defs.Where(d => d.Mods.Count == 0).Select(d => d.Id))}");
            // The fixed seed 1104 makes the 400 maps identical on every run.
            var rng = new System.Random(1104);
            for (int seed = 0; seed < 400; seed++)
            {
                // Level is drawn from 0 to 259, since the upper bound of Next is exclusive.
                var map = new HallMap { Level = rng.Next(0, 260), Seed = seed, Id = "selftest-" + seed };
                // Ordering by random keys shuffles the definitions, then 1 to 6 distinct affixes
                // are taken. Tier is 1 for one-tier affixes and 1 to 5 otherwise; Roll is rounded
                // to three decimals.
                foreach (var def in defs.OrderBy(x => rng.Next()).Take(1 + rng.Next(6)))
                    map.Affixes.Add(new MapAffix { Id = def.Id, Tier = def.OneTier ? 1 : 1 + rng.Next(5), Roll = (float)System.Math.Round(rng.NextDouble(), 3) });
                maps++;
                foreach (var a in map.Affixes)
                {
                    // Bonus and danger are compared per affix before the line text is compared.
                    var (oldBonus, oldDanger) = OldValues(a);
                    var (bonus, danger) = HallMapAffixes.Values(a);
                    Same(a.Id + " bonus", oldBonus, bonus);
                    Same(a.Id + " danger", oldDanger, danger);
                    string oldLine = OldLine(a), line = HallMapAffixes.Line(a, false);
                    lines++;
                    if (oldLine != line)
                    {
                        bad++;
                        // Keeps at most eight examples, so the summary message stays short.
                        if (firstBad.Count < 8) firstBad.Add($"seed {seed} {a.Id} line: before «{oldLine}», now «{line}»");
                    }
                }
                // OldAffx returns twelve values in a fixed order, and the index of each Same call
                // below must match that order.
                float[] old = OldAffx(map);
                Same("racks", old[0], HallMapAffixes.Number(map, Stat.MapExtra, 1f, Subject.ItemRack));
                Same("elites", old[1], HallMapAffixes.Number(map, Stat.MapExtra, 1f, Subject.EliteGuard));
                Same("chest qty", old[2], HallMapAffixes.Number(map, Stat.ItemQuantityPct, 0.01f, Subject.AtChest));
                Same("health", old[3], HallMapAffixes.MoreNumber(map, Stat.MaxHealthPct, Subject.HallsEnemy));
                Same("rarity", old[4], HallMapAffixes.Number(map, Stat.ItemRarityPct, 0.01f));
                Same("damage", old[5], HallMapAffixes.MoreNumber(map, Stat.DamagePct, Subject.HallsEnemy));
                Same("veins", old[6], HallMapAffixes.Number(map, Stat.MapExtra, 1f, Subject.OreVein));
                Same("rockfall", old[7], HallMapAffixes.Number(map, Stat.MapRockfall, 1f));
                Same("extra gear", old[8], HallMapAffixes.Number(map, Stat.ExtraChance, 0.01f, Subject.HallsKill));
                Same("undead", old[9], HallMapAffixes.MoreNumber(map, Stat.MaxHealthPct, Subject.HallsEnemy, Subject.VsUndead));
                Same("gold", old[10], HallMapAffixes.Number(map, Stat.ItemQuantityPct, 0.01f, Subject.GoldCoins));
                Same("mines", old[11], HallMapAffixes.Number(map, Stat.MapExtra, 1f, Subject.Mines));
                // When the affix is absent, the expected value is 0.
                Same("stars all", OldFind(map, "stars-all") is MapAffix sa ? Mathf.RoundToInt(OldValues(sa).Item1) : 0, HallMapAffixes.StarsAll(map));
                Same("boss stars", OldFind(map, "boss-stars") is MapAffix bs ? Mathf.RoundToInt(OldValues(bs).Item1) : 0, HallMapAffixes.BossStars(map));
                Same("kill qty", OldFind(map, "kill-loot") is MapAffix kq ? OldValues(kq).Item1 : 0f, HallMapAffixes.KillQty(map));
                Same("kill rarity", OldFind(map, "kill-loot") is MapAffix kr ? OldValues(kr).Item2 : 0f, HallMapAffixes.KillRarity(map));
                Same("extra bosses", OldFind(map, "extra-bosses") is MapAffix eb ? Mathf.RoundToInt(OldValues(eb).Item1) : 0, HallMapAffixes.ExtraBosses(map));
                Same("unique sure", OldFind(map, "unique-sure").HasValue ? 1f : 0f, HallMapAffixes.UniqueSure(map) ? 1f : 0f);
                // If Decode returns null, the after string is empty. Every map has at least one
                // affix, so that empty string differs from before and the round trip counts as
                // bad.
                var back = HallMap.Decode(map.Encode());
                string before = string.Join("\n", map.Affixes.Select(a => HallMapAffixes.Line(a, false)));
                string after = back == null ? "" : string.Join("\n", back.Affixes.Select(a => HallMapAffixes.Line(a, false)));
                // Kill quantity is compared with a 0.001 tolerance because it is a float.
                if (before != after || HallMapAffixes.StarsAll(back) != HallMapAffixes.StarsAll(map) || Mathf.Abs(HallMapAffixes.KillQty(back) - HallMapAffixes.KillQty(map)) > 0.001f)
                {
                    bad++;
                    if (firstBad.Count < 8) firstBad.Add($"seed {seed}: encoded map reads back differently");
                }
                // Yields after seeds 49, 99 and so on, eight times over 400 maps, so the loop does
                // not run all in one frame.
                if (seed % 50 == 49) yield return null;
            }
            Ac(bad == 0,
                $"{maps} maps, {lines} affix lines on one set of seeds: numbers, run numbers and lines equal before and after - {bad} difference(s){(firstBad.Count > 0 ? ": " + string.Join("; ", firstBad) : "")}");
            // Only catalogue problems with the map-affix prefix are checked here.
            Ac(!LootCatalog.Problems.Any(x => x.StartsWith("аффикс карты")),
                "the catalogue's map affix rows read without problems: " + string.Join("; ", LootCatalog.Problems.Where(x => x.StartsWith("аффикс карты"))));
            Line("  mapaffixes1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
