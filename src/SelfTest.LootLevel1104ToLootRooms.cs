/*
 * Two coroutine self-test steps of the partial SelfTest class exercise the loot rolls and report
 * every check through Ac, with acBad and the ErrStart capture read back in a closing Line.
 * LootLevel1104Step counts a boss table's drops at two levels using seeded generators. It then
 * kills spawned greydwarves while listening on LootDrops.KillScope for the loot context, and
 * compares StageOf with Defs.Stage for several contexts. LootRoomsStep inspects the LootCatalog
 * currency rows and samples RoomStats per biome and source while toggling the world's
 * defeated_gdking key. It also checks the treasure-map maker and rolls LootDrops directly for the
 * room rate and the monolith wave rewards.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree {
public static partial class SelfTest {
    // Drops must not depend on level: a boss table rolled at level 20 and at
    // level 300 gives its entries equally often. A kill's loot takes the
    // creature's combat level, and a drop's glyph stage follows its level.
    private static IEnumerator LootLevel1104Step(Player p) {
        // acBad is zeroed here and read in the closing Line, so the summary covers only this
        // step's checks; ErrStart pairs with the ErrStop call at the end.
        ErrStart(); acBad = 0;
        // God mode keeps the player alive while creatures are spawned and killed in the arena
        // later on.
        Clear(p); p.SetGodMode(true);
        // The table must list creatures, not be unique-only, have a Chance strictly between
        // LumClipMax and 0.6, and hold a positive-weight entry spanning levels 20 through 300
        // whose prefab resolves; FirstOrDefault yields null when none qualifies.
        LootCatalog.TableDef boss = LootCatalog.Tables
            .FirstOrDefault(x => x.Creatures.Length > 0 && !LootDrops.UniqueTable(x) &&
                                 x.Chance > LumClipMax && x.Chance < 0.6f &&
                                 x.Entries.Any(e => e.Weight > 0f && e.MinLevel <= 20 && e.MaxLevel >= 300 &&
                                                    LootDrops.ItemPrefab(e.Id) != null));
        if (boss == null) Ac(false, "no boss table to measure (creature table, not unique-only, chance 2-60%, an entry for levels 20..300)");
        else {
            // Only entries eligible at both levels are counted, so a difference between the two
            // counts cannot come from entries entering or leaving their level range.
            HashSet<string> ids = new HashSet<string>(boss.Entries.Where(e => e.Weight > 0f && e.MinLevel <= 20 && e.MaxLevel >= 300).Select(e => e.Id));
            const int N = 4000;
            string creature = boss.Creatures[0];
            int Count(int level) {
                // Seeding with the level makes each count repeatable, but the two levels use
                // different seeds, so sampling noise remains and the check allows a band rather
                // than equality.
                System.Random rng = new System.Random(level);
                int n = 0;
                for (int i = 0; i < N; i++) {
                    // A fresh context per kill with Quantity fixed at 1 makes every iteration an
                    // independent draw.
                    LootDrops.Context c = new LootDrops.Context { Source = "boss", Boss = true, Creature = creature, Level = level, Quantity = 1f };
                    // Each reward whose prefab name is in ids adds one, so a kill yielding two
                    // matching rewards adds two.
                    foreach (LootDrops.Reward r in LootDrops.Roll(c, rng))
                        if (ids.Contains(r.Prefab.name)) n++;
                }
                return n;
            }
            // With N = 4000, 200 hits at level 20 and 210 at level 300 give a ratio of 1.05, which
            // passes; low must exceed 40 so a near-empty sample cannot pass.
            int low = Count(20), high = Count(300);
            // what the old rule gave at level 20
            const float oldRule = 2.2727273f;
            // A zero count at level 20 leaves the ratio at 0, which fails the band.
            float ratio = low > 0 ? (float)high / (float)low : 0f;
            Ac(low > 40 && ratio > 0.85f && ratio < 1.15f,
                $"boss table {boss.Id} ({creature}, chance {boss.Chance:0.###}): {low} at level 20, {high} at level 300 of {N} kills, ratio {ratio:0.00} (1 expected; the old rule gave {oldRule:0.00})");
        }

        yield return W(0.2f); yield return ToArena(p);
        // fwd is taken once so both greydwarves sit on one line, behind and ahead of the player;
        // seen = -1 means no creature loot observed yet.
        Vector3 fwd = p.transform.forward; int seen = -1;
        // Only the first context whose Source is creature is kept, so drops from other sources
        // cannot overwrite the level.
        void Hook(LootDrops.Context d) { if (seen < 0 && d.Source == "creature") seen = d.Level; }
        // Unsubscribed in the finally below, so the handler does not linger if the coroutine stops
        // or a check throws.
        LootDrops.KillScope += Hook;
        Character Spawn(float dist) {
            Vector3 at = p.transform.position + fwd * dist + Vector3.up * 0.35f;
            // Ground adjusts the point by reference before instantiating; a failed spawn returns
            // null and is reported by the loop.
            Ground(ref at); GameObject go = ZNetScene.instance.Instantiate("Greydwarf", at, Quaternion.identity);
            return go == null ? null : go.GetComponent<Character>();
        }
        try {
            // two greydwarves, one with an assigned level and one without, are
            // killed in turn: the loot level must be the combat level
            foreach ((int assigned, float dist) in new[] { (177, -1.5f), (0, 1.5f) }) {
                Character cr = Spawn(dist);
                // The wait lets the spawned creature settle before its level is set and read.
                yield return W(0.6f);
                if (cr == null) { Ac(false, "no greydwarf spawned"); continue; }
                // Only the first pass assigns level 177 with the Meadows biome level; the second
                // keeps whatever level the creature got on its own.
                if (assigned > 0) CreatureLevels.Set(cr, assigned, BiomeLevels.Of(Heightmap.Biome.Meadows), false);
                // seen is reset per creature so each check reads only its own kill.
                int combat = CreatureLevels.Combat(cr); seen = -1;
                // 1e7 damage with the player as attacker is meant to kill in one hit.
                HitData hit = new HitData { m_point = cr.GetCenterPoint() }; hit.m_damage.m_damage = 1e7f;
                hit.SetAttacker(p); cr.Damage(hit);
                // Polls every 0.25 s for up to 3 s and leaves as soon as the hook fires; if it
                // never does, seen stays -1 and the check fails.
                for (float t = 0f; t < 3f && seen < 0; t += 0.25f) yield return W(0.25f);
                // Both kills need loot level equal to combat level; the assigned one must also
                // have combat level 177.
                Ac(seen == combat && (assigned == 0 || combat == assigned),
                    $"kill loot level: {(assigned > 0 ? "assigned " + assigned : "no assigned level")} - combat level {combat}, loot level {seen} (equal expected)");
            }
        } finally { LootDrops.KillScope -= Hook; }
        Clear(p);

        int mist = BiomeLevels.Of(Heightmap.Biome.Mistlands), sea = BiomeLevels.Of(Heightmap.Biome.Ocean);
        // badBoss is the biome BiomeLevels maps level 200 to; a level-200 Eikthyr must take that
        // biome's stage rather than his Meadows one.
        Heightmap.Biome badBoss = BiomeLevels.BiomeAt(200);
        bool main = StageOf(new LootDrops.Context { Source = "boss", Boss = true, Creature = "Eikthyr", Biome = "Meadows", Level = 200 }) == Defs.Stage(badBoss);
        Ac(main, $"level-200 Eikthyr: glyph stage {StageOf(new LootDrops.Context { Source = "boss", Boss = true, Creature = "Eikthyr", Biome = "Meadows", Level = 200 })}, stage of {badBoss} {Defs.Stage(badBoss)}");
        // whichever biome an elite is in, its stage is the stage of the biome
        // whose level it drops at: a Meadows elite at the Mistlands level
        // drops at the Mistlands stage
        bool miscast = StageOf(new LootDrops.Context { Source = "elite", Biome = "Meadows", Level = mist }) == Defs.Stage(Heightmap.Biome.Mistlands);
        Ac(miscast, $"Meadows elite at the Mistlands level {mist}: stage {StageOf(new LootDrops.Context { Source = "elite", Biome = "Meadows", Level = mist })}, Mistlands stage {Defs.Stage(Heightmap.Biome.Mistlands)}");
        // an ocean elite at the ocean's level reads the swamp's stage
        bool past = StageOf(new LootDrops.Context { Source = "elite", Biome = "Ocean", Level = sea }) == Defs.Stage(Heightmap.Biome.Swamp);
        Ac(past, $"ocean elite at the ocean level {sea}: stage {StageOf(new LootDrops.Context { Source = "elite", Biome = "Ocean", Level = sea })}, swamp profile {Defs.Stage(Heightmap.Biome.Swamp)}");
        // an encounter carrying no level keeps the glyph it is drawn with
        bool bare = StageOf(new LootDrops.Context { Source = "boss", Boss = true, Creature = "Eikthyr", Biome = "Plains", Level = 0 }) == Defs.Stage(Heightmap.Biome.Meadows);
        // Level 0 means no level: the stage must be the Meadows one even though the context's
        // Biome says Plains.
        Ac(bare, $"no level: Eikthyr keeps his encounter's stage {StageOf(new LootDrops.Context { Source = "boss", Boss = true, Creature = "Eikthyr", Biome = "Plains", Level = 0 })} (Meadows {Defs.Stage(Heightmap.Biome.Meadows)})");
        Line("  lootlevel1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // Currency on the tables: hall rooms, maps, uncut gems, and the monolith
    // event rewards.
    private static IEnumerator LootRoomsStep(Player p) {
        ErrStart(); acBad = 0;
        yield return ToArena(p);

        // the catalogue: every group reads, nothing is refused, the new maps exist
        List<LootCatalog.CurrencyDef> rooms = LootCatalog.Currency.Where(c => c.Family == "halls-rooms").ToList();
        // At least 40 room rows and exactly one map row are required.
        List<LootCatalog.CurrencyDef> maps = LootCatalog.Currency.Where(c => c.Family == "maps").ToList();
        Ac(rooms.Count >= 40 && maps.Count == 1, $"catalogue: {rooms.Count} room rows, {maps.Count} map row");
        // Any catalogue problem beginning with "currency " fails the check; the message quotes up
        // to three of them.
        Ac(!LootCatalog.Problems.Any(x => x.StartsWith("currency ")), "every currency row is accepted (uncut gems were refused): " + string.Join("; ", LootCatalog.Problems.Where(x => x.StartsWith("currency ")).Take(3)));
        Ac(LootCatalog.Currency.Count(c => c.Family == "skill-gems") >= 3, $"uncut skill gems are in the currency pool ({LootCatalog.Currency.Count(c => c.Family == "skill-gems")})");
        // At least 11 map affixes must exist, each with one or more tiers.
        Ac(LootCatalog.MapAffixes.Count >= 11 && LootCatalog.MapAffixes.All(a => a.Tiers.Count > 0), $"map affix table: {LootCatalog.MapAffixes.Count} rows ({string.Join(AgComma, LootCatalog.MapAffixes.Select(a => a.Id))})");

        // the Black Forest rolls before the Elder is down
        ZoneSystem zs = ZoneSystem.instance;
        // gd records the world's own key state; removing the key and waiting a second lets the
        // first sample run as if the Elder were undefeated.
        bool gd = zs.GetGlobalKey("defeated_gdking");
        if (gd) { zs.RemoveGlobalKey("defeated_gdking"); yield return W(1f); }
        // Arguments are biome, level 19, source creature and 6000 rolls; the result maps item id
        // to a count, which CountIn reads through a predicate on the id.
        Dictionary<string, int> before = RoomStats("BlackForest", 19, "creature", 6000, p);
        int roomN = CountIn(before, (string id) => IsRoom(id));
        int forest = CountIn(before, (string id) => IsRoom(id) && id.EndsWith("_Forest"));
        int elder = CountIn(before, (string id) => id == "PT_HallRoom_BossRoom_Forest");
        // foreign leaves out forest rooms, Brenna boss rooms and unique rooms, so only other
        // biomes' rooms count.
        int foreign = CountIn(before, (string id) => IsRoom(id) && !id.EndsWith("_Forest") && !id.Contains("BossRoom_Brenna") && !id.StartsWith("PT_HallRoomU_"));
        Line($"  Black Forest creature, {6000} currency rolls: rooms {roomN} ({100f * roomN / 6000f:0.0}%), of the forest {forest}, foreign {foreign}, the Elder's room {elder}; top: "
            + string.Join(AgComma, before.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + " " + kv.Value)));
        // 180 to 420 of 6000 is 3% to 7%, a band around 5%.
        Ac(roomN > 180 && roomN < 420, $"rooms are about 5% of the currency ({100f * roomN / 6000f:0.0}%)");
        Ac(foreign == 0, "a room drops only in its own biome (no other biome's rooms in the Black Forest)");
        Ac(elder == 0, "no Elder's boss room before the Elder fell in this world");
        Ac(CountIn(before, (string id) => id == "PoV_TreasureMap" || id.StartsWith("PoV_TreasureMap_")) == 0, "no treasure map from a plain creature (maps: chests, elites, bosses)");
        Ac(CountIn(before, (string id) => id.StartsWith("PT_HallRoomU_")) == 0, "no unique room from a plain creature");
        // The key is set unconditionally for the second sample and removed afterwards only if it
        // was absent at the start.
        zs.SetGlobalKey("defeated_gdking");
        yield return W(1f);

        // once the Elder fell, his room drops
        Dictionary<string, int> after = RoomStats("BlackForest", 19, "creature", 6000, p);
        Ac(CountIn(after, (string id) => id == "PT_HallRoom_BossRoom_Forest") > 0,
            $"the Elder fell: his room drops ({CountIn(after, (string id) => id == "PT_HallRoom_BossRoom_Forest")})");
        if (!gd) zs.RemoveGlobalKey("defeated_gdking"); // restore the world's own state
        // an ordinary creature in the Meadows rolls no ordinary rooms
        Dictionary<string, int> none = RoomStats("Meadows", 1, "creature", 6000, p);
        // Boss rooms are excluded because Eikthyr's room may drop once he has fallen in this
        // world.
        Ac(CountIn(none, (string id) => IsRoom(id) && !id.Contains("BossRoom")) == 0,
            $"no ordinary rooms in the Meadows ({CountIn(none, (string id) => IsRoom(id))} rooms, Eikthyr's only once he fell)");
        // no rooms at sea
        Dictionary<string, int> sea = RoomStats("Ocean", 130, "creature", 6000, p);
        // Ocean at level 130 must yield no room ids at all, boss rooms included.
        Ac(CountIn(sea, (string id) => IsRoom(id)) == 0,
            $"no rooms at sea ({CountIn(sea, (string id) => IsRoom(id))})");
        // a Swamp elite rolls uncut gems from the currency roll
        Dictionary<string, int> gems = RoomStats("Swamp", 43, "elite", 6000, p);
        // Any id with the PT_GemUncut prefix counts as an uncut gem.
        Ac(CountIn(gems, (string id) => id.StartsWith("PT_GemUncut")) > 0, $"uncut gems drop from the currency roll ({CountIn(gems, (string id) => id.StartsWith("PT_GemUncut"))} of {6000})");
        Line($"  Swamp elite: rooms {CountIn(gems, (string id) => IsRoom(id))}, unique rooms {CountIn(gems, (string id) => id.StartsWith("PT_HallRoomU_"))}, maps rolled (made at a real drop) - counted below");

        // a map made from the map row's maker must be a real treasure map
        Func<LootDrops.Context, System.Random, ItemDrop.ItemData> mk;
        // TryGetValue leaves mk null when no maker is registered, so the check below fails instead
        // of throwing.
        LootCatalog.CurrencyMakers.TryGetValue("PoV_TreasureMap", out mk);
        ItemDrop.ItemData made = null;
        if (mk != null) made = mk(new LootDrops.Context { Source = "chest", Level = 19, Pos = p.transform.position, Gate = p, Biome = "BlackForest" }, new System.Random(7));
        // A real map has a drop prefab carrying the PoV_TreasureMap_ prefix and a pt.tmap.id entry
        // in its custom data.
        Ac(made != null && made.m_dropPrefab != null && made.m_dropPrefab.name.StartsWith("PoV_TreasureMap_") && made.m_customData.ContainsKey("pt.tmap.id"), "the map row's maker makes a real treasure map (" + (made != null ? made.m_dropPrefab?.name : null) + ", id " + (made != null && made.m_customData.TryGetValue("pt.tmap.id", out string mid) ? mid : "-") + ")");

        // the rate: against other currency, rooms come about eight times as
        // often with the extra roll as in the pool
        Dictionary<string, int> boss = RoomStats("Swamp", 43, "boss", 6000, p);
        int roomC = CountIn(boss, (string id) => IsRoom(id));
        // The pool's other currency is every non-room id except the "-" entry.
        int otherC = CountIn(boss, (string id) => !IsRoom(id) && id != "-");
        // Level 43, the Swamp biome and the boss source match the boss sample above; NoGear is
        // set, and Pos keeps the player's x and z with height 30.
        LootDrops.Context ktx = new LootDrops.Context { Source = "boss", EventId = "lootrooms", Pos = new Vector3(p.transform.position.x, 30f, p.transform.position.z), Level = 43, Gate = p, Biome = "Swamp", Creature = "Greydwarf", Quantity = 1f, NoGear = true };
        System.Random rng = new System.Random(77);
        int rc = 0, oc = 0;
        // Simulating stays on for the whole loop and is cleared in finally, so a throwing roll
        // cannot leave it set.
        LootDrops.Simulating = true;
        try {
            for (int i = 0; i < 20000; i++)
                foreach (LootDrops.Reward r in LootDrops.Roll(ktx, rng)) {
                    if (r.Prefab == null) continue;
                    if (r.Gear || r.Jewel || r.Unique) continue; // gear, jewels and uniques are not currency
                    // Rooms are recognised by the PT_HallRoom prefix; other currency is whatever
                    // Runes.IsCurrency accepts, plus any PT_Gem prefab.
                    if (r.Prefab.name.StartsWith("PT_HallRoom")) rc++;
                    else if (Runes.IsCurrency(r.Prefab.GetComponent<ItemDrop>()?.m_itemData) || r.Prefab.name.StartsWith("PT_Gem")) oc++;
                }
        } finally { LootDrops.Simulating = false; }
        // Max(1, ...) avoids dividing by zero. Example: a pool ratio of 0.05 needs extra between
        // 0.30 and 0.50, with 8x being 0.40.
        float pool = (float)roomC / Mathf.Max(1, otherC), extra = (float)rc / Mathf.Max(1, oc);
        Ac(extra > pool * 6f && extra < pool * 10f, $"rooms against other currency: {pool:0.000} in the pool, {extra:0.000} with the extra roll (want about 8x; {rc} rooms, {oc} other in {20000} boss kills)");

        // a Warden visage from the event tables of a cleared monolith wave,
        // plain and corrupted
        LootDrops.Context mx = new LootDrops.Context { Source = "monolith", Level = 77, Pos = p.transform.position, Gate = p, Monolith = true, Biome = "Mountain" };
        // One generator is shared by both tables across all 200 iterations, so their draws
        // interleave.
        System.Random me = new System.Random(11);
        int nv = 0, nvc = 0, awry = 0;
        for (int i = 0; i < 200; i++) {
            foreach (LootDrops.Reward r in LootDrops.EventRewards("monolith-wave", mx, me))
                if (r.Prefab?.name == "PT_FirstWardenVisage") nv++; else awry++;
            foreach (LootDrops.Reward r in LootDrops.EventRewards("monolith-wave-corrupted", mx, me))
                if (r.Prefab?.name == "PT_CorruptedWardenVisage") nvc++; else awry++;
        }
        // Exactly one visage per wave call is expected: 200 plain, 200 corrupted and nothing else.
        Ac(nv == 200 && nvc == 200 && awry == 0, $"monolith visages from the event tables: {nv}/200 visages, {nvc}/200 corrupted, {awry} other (want exactly one per cleared wave)");

        // Unlike the first step, failures here are reported as problems, again alongside the
        // captured errors.
        Line("  lootrooms: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
    }
}
}
