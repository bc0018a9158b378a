/*
 * Self-test cases for the halls' boss clones and a map's final fight. HmBossClones checks prefabs
 * directly: no clone keeps a world-boss key, boss event or spoken message; five clones match a
 * table of health, damage factor and native level; each of seven themes maps to a clone; and the
 * Zil-and-Thungr room brings both bosses. Each coroutine builds a demo map, records its id in
 * hmTestMaps, launches it and enters the lobby. It then kills the top bosses or clears every fight
 * room by hand, asserts on run status, loot counters, stars, chests and the exit door, and ends
 * with HmPurgeMine. Every check goes through Ac with a message that lists the values actually
 * seen.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static void HmBossClones()
        {
            Line("  -- clones --");
            // A clone that kept a defeat key, boss event or spawn, death or alert message would
            // act like its vanilla boss. A prefab missing from ZNetScene fails here because ch is
            // null, while a prefab with no BaseAI passes the message part.
            foreach (string id in PassiveTree.Encounters.Halls.HallsBosses.AllIds()) {
                GameObject prefab = ZNetScene.instance.GetPrefab(id);
                Character ch = prefab != null ? prefab.GetComponent<Character>() : null;
                BaseAI ai = prefab != null ? prefab.GetComponent<BaseAI>() : null;
                Ac(ch != null && ch.m_defeatSetGlobalKey == "" && ch.m_bossEvent == "" && (ai == null || (ai.m_spawnMessage == "" && ai.m_deathMessage == "" && ai.m_alertedMessage == "")),
                   id + " is not its world boss: key «" + (ch?.m_defeatSetGlobalKey) + "», event «" + (ch?.m_bossEvent) + "», words «" + (ai?.m_spawnMessage) + (ai?.m_deathMessage) + (ai?.m_alertedMessage) + "»");
            }
            (string id, float hp, float factor, int native)[] bosses =
            {
                ("PoV_HallsBoss_Brenna", 2750f, 1.0f, 19),
                ("PoV_HallsBoss_Geirrhafa", 8600f, 1.0f, 77),
                ("PoV_HallsBoss_Thungr", 8000f, 0.85f, 97),
                ("PoV_HallsBoss_Zil", 5000f, 0.85f, 97),
                ("PoV_HallsBoss_Reto", 35000f, 1.10f, 181)
            };
            // Each tuple holds the id, expected health, damage factor and native level. These five
            // must be their own donors and carry no drops. Mathf.Approximately keeps the float
            // health and factor comparisons tolerant.
            foreach (var b in bosses) {
                GameObject prefab = ZNetScene.instance.GetPrefab(b.id);
                Character ch = prefab != null ? prefab.GetComponent<Character>() : null;
                CharacterDrop cd = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
                Ac(ch != null && ch.m_boss && ch.m_defeatSetGlobalKey == "" && ch.m_bossEvent == "" && Mathf.Approximately(ch.m_health, b.hp)
                    && (cd == null || cd.m_drops.Count == 0)
                    && Mathf.Approximately(prefab.transform.localScale.x, 1f) && PassiveTree.Encounters.Halls.HallsBosses.NativeOf(b.id) == b.native
                    && Mathf.Approximately(PassiveTree.Encounters.Halls.HallsBosses.DamageFactor(b.id), b.factor)
                    && PassiveTree.Encounters.Halls.HallsBosses.DonorOf(b.id) == b.id,
                    b.id + ": " + (ch == null ? "missing" : $"boss {ch.m_boss}, key «{ch.m_defeatSetGlobalKey}», event «{ch.m_bossEvent}», hp {ch.m_health} (want {b.hp}), drops {cd?.m_drops.Count ?? 0}, scale {prefab.transform.localScale.x:0.00}, native {PassiveTree.Encounters.Halls.HallsBosses.NativeOf(b.id)} (want {b.native}), kd {PassiveTree.Encounters.Halls.HallsBosses.DamageFactor(b.id)}, donor {PassiveTree.Encounters.Halls.HallsBosses.DonorOf(b.id)}"));
            }

            // Each theme must map to a clone that is a different prefab from its donor and has a
            // positive native level. If MapBoss returns null, the prefab stays null and the check
            // reports missing.
            foreach (var theme in new[] { Theme.Meadows, Theme.Forest, Theme.Swamp, Theme.Mountain, Theme.Plains, Theme.Mist, Theme.Ash })
            {
                string id = PassiveTree.Encounters.Halls.HallsBosses.MapBoss(theme);
                GameObject prefab = id != null ? ZNetScene.instance.GetPrefab(id) : null;
                Character ch = prefab != null ? prefab.GetComponent<Character>() : null;
                Ac(ch != null && ch.m_bossEvent == "" && ch.m_defeatSetGlobalKey == "" && PassiveTree.Encounters.Halls.HallsBosses.NativeOf(id) > 0 && PassiveTree.Encounters.Halls.HallsBosses.DonorOf(id) != id,
                    $"{theme}: {id} {(ch == null ? "missing" : $"event «{ch.m_bossEvent}», key «{ch.m_defeatSetGlobalKey}», native {PassiveTree.Encounters.Halls.HallsBosses.NativeOf(id)}, donor {PassiveTree.Encounters.Halls.HallsBosses.DonorOf(id)}")}");
            }

            // Two bosses in one room.
            string[] pair = PassiveTree.Encounters.Halls.HallsBosses.RoomBosses("PT_HallRoom_BossRoom_ZilThungr", Theme.Plains);
            // Contains ignores order, so the room may list the pair either way; the length check
            // rules out a third entry or a duplicate.
            Ac(pair.Length == 2 && pair.Contains("PoV_HallsBoss_Thungr") && pair.Contains("PoV_HallsBoss_Zil"), "the ZilThungr room brings both: " + string.Join(", ", pair));
        }

        /// <summary>
        /// Coroutine that puts a Mountain boss room on top of a Forest map, so the arena's biome
        /// must follow the top room rather than the map's entrance.
        /// </summary>
        private static IEnumerator HmBossTop(Player p)
        {
            Line("  -- top: a Forest map, the Mountain's boss room on top --");
            // The star config is only set when that entry exists; a null entry is left alone.
            if (RarityRoll.MaxStars != null) { RarityRoll.MaxStars.Value = 12; }
            // First throws if HallMapDefs.Rooms has no Mountain boss room that is neither Hildir's
            // nor unique.
            var topRoom = PassiveTree.Encounters.HallMaps.HallMapDefs.Rooms.First(r => r.Type == PassiveTree.Encounters.HallMaps.RoomType.BossRoom && r.Biome == Theme.Mountain && r.Hildir == null && !r.Unique);
            var m = PassiveTree.Encounters.HallMaps.HallMapDemo.Make(Theme.Forest, top: topRoom.Id);
            hmTestMaps.Add(m.Id);
            // Every affix gets Roll 1f; extra-bosses is tier 5 and the rest tier 1. The later
            // assertions use the values read back below, not the tiers, so they hold whatever the
            // tiers resolve to.
            foreach (var (id, affixTier) in new[] { ("boss-stars", 1), ("stars-all", 1), ("extra-bosses", 5), ("unique-sure", 1), ("kill-loot", 1) }) {
                m.Affixes.Add(new PassiveTree.Encounters.HallMaps.MapAffix { Id = id, Tier = affixTier, Roll = 1f });
            }
            int bs = PassiveTree.Encounters.HallMaps.HallMapAffixes.BossStars(m), sa = PassiveTree.Encounters.HallMaps.HallMapAffixes.StarsAll(m);
            int ex = PassiveTree.Encounters.HallMaps.HallMapAffixes.ExtraBosses(m);
            Line($"  map level {m.Level}, top {m.TopRoom} (boss {m.Boss}), affixes boss-stars {bs}, stars-all {sa}, extra-bosses {ex}, kill-loot {PassiveTree.Encounters.HallMaps.HallMapAffixes.KillQty(m):0}/{PassiveTree.Encounters.HallMaps.HallMapAffixes.KillRarity(m):0} %, unique-sure {PassiveTree.Encounters.HallMaps.HallMapAffixes.UniqueSure(m)}; star cap {BossStars.Cap}");

            var launchB = HmLaunch(m, p.GetPlayerID());
            Ac(launchB.ok, "launched: " + launchB.reason);
            if (!launchB.ok) { yield break; }
            PassiveTree.Encounters.HallMaps.HallMapRun run = null;
            yield return HmEnterLobby(p, m, x => run = x);
            // HmEnterLobby hands the run back through the callback; a null here means the lobby
            // was never reached.
            if (run == null) { Ac(false, "no lobby"); yield break; }
            Ac(run.Plan.HasArena && run.Plan.ArenaBiome == Theme.Mountain && run.Plan.TopRoom?.Id == topRoom.Id, $"the arena is the top room's biome: has {run.Plan.HasArena}, {run.Plan.ArenaBiome} (entrance {m.Biome})");

            yield return HmBossToArena(run);
            // Only mobs of the boss cell whose ZDO has pt.hmap.role set to 2 are counted as
            // bosses.
            var bosses = run.Mobs(run.Plan.BossIndex).Where(c => c.m_nview.GetZDO().GetInt("pt.hmap.role") == 2).ToList();
            string want = PassiveTree.Encounters.Halls.HallsBosses.MapBoss(Theme.Mountain);
            Line("    " + string.Join("; ", bosses.Select(HmBossDesc)));
            // The extra bosses must be the same Mountain clone, so the expected count is one top
            // boss plus ex.
            Ac(bosses.Count == 1 + ex && bosses.All(c => Utils.GetPrefabName(c.gameObject) == want), $"the top boss is the Mountain's clone {want}, with the extra boss: {bosses.Count} (want {1 + ex})");
            // The level is the larger of map level and native level: map 40 with native 97 gives
            // 97, and map 120 gives 120.
            Ac(bosses.All(c => c.IsBoss() && CreatureLevels.Of(c) == Mathf.Max(m.Level, PassiveTree.Encounters.Halls.HallsBosses.NativeOf(want))), $"on the boss ladder at max(map {m.Level}, native {PassiveTree.Encounters.Halls.HallsBosses.NativeOf(want)})");
            // Example: boss-stars 1, stars-all 1 and a cap of 12 give min(2 + 1 + 1, 12) = 4 as
            // the least stars each boss may have.
            int floor = Mathf.Min(2 + bs + sa, BossStars.Cap);
            Ac(bosses.All(c => BossStars.Of(c) >= floor && BossStars.Of(c) <= BossStars.Cap), $"stars: the preset's roll + 2 + boss-stars {bs} + stars-all {sa}, at least {floor}, at most the cap {BossStars.Cap}: {string.Join(",", bosses.Select(c => BossStars.Of(c)))}");

            // The global counters are read before the kills, so the checks below measure only this
            // run's increase.
            int dd0 = PassiveTree.Encounters.Halls.HallsBosses.DonorDropped, sure0 = PassiveTree.Encounters.HallMaps.HallMapBossRules.Sure;
            foreach (var x in bosses) { x.Damage(HKill(Player.m_localPlayer, x.transform.position)); }

            // Waits up to 20 for the win, then another 1.5, so loot and props placed after the win
            // exist before they are counted.
            yield return Until(() => run.Status == 4, 20);
            yield return W(1.5f);
            Ac(run.Status == 4, "all the top bosses down: the run is won");
            Ac(PassiveTree.Encounters.Halls.HallsBosses.DonorDropped > dd0, $"the clone dropped its donor's vanilla loot: {PassiveTree.Encounters.Halls.HallsBosses.DonorDropped - dd0} stacks");
            Ac(PassiveTree.Encounters.HallMaps.HallMapBossRules.Sure - sure0 >= bosses.Count, $"unique-sure: a unique from each boss: {PassiveTree.Encounters.HallMaps.HallMapBossRules.Sure - sure0} of {bosses.Count}");
            int tier = run.Tier;
            // A tier of zero or below passes with no altar; above that, the altar must wait for
            // the local player, who dealt every killing blow.
            Ac(tier <= 0 || run.AltarWaits(Player.m_localPlayer.GetPlayerID()), $"the ascension altar waits for the top boss's killer (tier {tier})");
            // Example: 6 chest anchors at tier 3 give min(6, 5) = 5 chests; tier -1 gives min(6,
            // 2) = 2.
            Ac(run.Count(run.Plan.BossIndex, PassiveTree.Encounters.HallMaps.HallMapRun.Src.Chest) == Mathf.Min(PassiveTree.Encounters.HallMaps.HallMapLayouts.Arena(run.Plan.ArenaBiome).AnchorsOf("chest").Count, 2 + Mathf.Max(0, tier)), $"the arena chests stay: {run.Count(run.Plan.BossIndex, PassiveTree.Encounters.HallMaps.HallMapRun.Src.Chest)} (2 + tier {tier})");
            HmPurgeMine(p);
        }

        /// <summary>
        /// Coroutine that tops a Plains map with the Zil-and-Thungr room, checks that both clones
        /// rise with Hildir's settings, then kills them and counts the gear rolls.
        /// </summary>
        private static IEnumerator HmBossHildir(Player p)
        {
            Line("  -- hildir: Zil and Thungr on top --");
            var m = PassiveTree.Encounters.HallMaps.HallMapDemo.Make(Theme.Plains, top: "PT_HallRoom_BossRoom_ZilThungr");
            hmTestMaps.Add(m.Id);

            var launchH = HmLaunch(m, p.GetPlayerID());
            Ac(launchH.ok, "launched: " + launchH.reason);
            if (!launchH.ok) { yield break; }
            PassiveTree.Encounters.HallMaps.HallMapRun run = null;
            yield return HmEnterLobby(p, m, x => run = x);
            if (run == null) { Ac(false, "no lobby"); yield break; }
            yield return HmBossToArena(run);

            var bosses = run.Mobs(run.Plan.BossIndex).Where(c => c.m_nview.GetZDO().GetInt("pt.hmap.role") == 2).ToList();
            Line("    " + string.Join("; ", bosses.Select(HmBossDesc)));
            // Sorting the prefab names makes the check independent of spawn order; a duplicate or
            // a third boss breaks SequenceEqual.
            var got = bosses.Select(c => Utils.GetPrefabName(c.gameObject)).OrderBy(x => x).ToList();
            Ac(got.SequenceEqual(new[] { "PoV_HallsBoss_Thungr", "PoV_HallsBoss_Zil" }), "both rise: " + string.Join(", ", got));
            // pt.halls.dmg reads as 1 when unset, so a boss without the factor misses the 0.01
            // tolerance around 0.85. Levels follow max(map, 97): a map at 50 gives 97.
            Ac(bosses.All(c => c.IsBoss() && CreatureLevels.Of(c) == Mathf.Max(m.Level, 97) && Mathf.Abs(c.m_nview.GetZDO().GetFloat("pt.halls.dmg", 1f) - 0.85f) < 0.01f && BossStars.Of(c) >= Mathf.Min(2, BossStars.Cap)), $"Hildir's pair: a boss bar, the ladder from 97 to the map's {m.Level}, kd 0.85, +2 stars under the cap {BossStars.Cap}");

            int rolls0 = PassiveTree.Encounters.HallMaps.HallMapBossRules.HildirRolls;
            foreach (var x in bosses) { x.Damage(HKill(Player.m_localPlayer, x.transform.position)); }
            yield return Until(() => run.Status == 4, 20); yield return W(1.5f);
            // HildirRolls must rise by exactly 5 over the two kills, which the message splits as 3
            // + 2.
            Ac(run.Status == 4 && PassiveTree.Encounters.HallMaps.HallMapBossRules.HildirRolls - rolls0 == 5, $"won; their own gear rolls on the kill: {PassiveTree.Encounters.HallMaps.HallMapBossRules.HildirRolls - rolls0} (want 3 + 2)");
            HmPurgeMine(p);
        }

        /// <summary>
        /// Coroutine for a Swamp map with no top room. With preset, HmBossPreset runs once the run
        /// is under way; with empty false the test stops there, and with empty true every fight
        /// room is cleared by hand to check that this alone wins the run.
        /// </summary>
        private static IEnumerator HmBossEmpty(Player p, bool empty, bool preset)
        {
            Line("  -- empty top cell" + (preset ? " (+ the presets)" : "") + " --");
            var m = PassiveTree.Encounters.HallMaps.HallMapDemo.Make(Theme.Swamp);
            hmTestMaps.Add(m.Id);
            var empty2 = PassiveTree.Encounters.HallMaps.HallMapPlan.Of(m);
            var probs2 = empty2.Verify();
            // The plan itself must show no arena, pass Verify with no problems, and still have a
            // main path longer than one cell.
            Ac(!m.HasBoss && !empty2.HasArena && probs2.Count == 0 && empty2.MainPath().Count > 1, $"no top room: no final fight, the plan holds ({string.Join("; ", probs2)}), main path {empty2.MainPath().Count} cells");

            var launchE = HmLaunch(m, p.GetPlayerID());
            Ac(launchE.ok, "launched: " + launchE.reason);
            if (!launchE.ok) { yield break; }
            PassiveTree.Encounters.HallMaps.HallMapRun run = null;
            yield return HmEnterLobby(p, m, x => run = x);
            if (run == null) { Ac(false, "no lobby"); yield break; }
            yield return Until(() => run.Door == 2, 60);
            Ac(run.ArenaObject == null, "no arena was built");
            // Walking six units behind the entry point starts the run; status 3 is the state in
            // which the run goes on.
            yield return HmWalk(run, run.World(run.Plan.Entry.At + new Vector3(0f, 0f, -6f)), SweepRadius, delegate { }, true, false);
            yield return Until(() => run.Status == 3, 10);
            if (preset) { yield return HmBossPreset(run); }
            if (!empty) { HmPurgeMine(p); yield break; }
            var cells = run.Plan.Cells.Where(c => c.Fight).ToList();
            // Every fight cell but the first has its st key set to 2 and its rewards placed. After
            // 2, one fight room is left, so the status must still be 3.
            foreach (var cell in cells.Skip(1)) { run.Z.Set(run.C(cell.Index, "st"), 2); run.PlaceRewards(cell); }
            yield return W(2);
            Ac(run.Status == 3, $"one fight room still standing: the run goes on ({run.Status})");
            // Clearing the last fight room must win the run, with no altar and no ascension, since
            // there was no top boss.
            run.Z.Set(run.C(cells[0].Index, "st"), 2); run.PlaceRewards(cells[0]);
            yield return Until(() => run.Status == 4, 6);
            Ac(run.Status == 4 && !run.AltarWaits(Player.m_localPlayer.GetPlayerID()) && HmProps(run, PassiveTree.Encounters.HallMaps.HmKind.Altar).Count == 0, $"every fight room cleared: won {run.Status}, no altar, no ascension");
            // After the win the great door must settle at state 1 or 2, as after any victory.
            yield return Until(() => run.Door == 1 || run.Door == 2, 10);
            Ac(run.Door == 1 || run.Door == 2, $"the way out as after a victory: the great door rises ({run.Door})");
            HmPurgeMine(p);
        }
        /// <summary>
        /// Path of pov-hmap-build.txt in the BepInEx config folder, worked out again on every read.
        /// </summary>
        private static string HmBuildFile => Path.Combine(BepInEx.Paths.ConfigPath, "pov-hmap-build.txt");
    }
}
