/*
 * Checks whether each halls boss fits the rooms it can fight in. For every theme row it builds a
 * one-off map, launches it and enters the lobby, opens the map's cells, and then collects spots:
 * the top arena plus each boss room cell, each as a label, a boss position and a player position.
 * Every boss prefab of the row is spawned at each spot with its AI turned off and is measured
 * once. Each spot gets a FIT line judging headroom, walls, path and camera tilt. The map is purged
 * before the next row, and the finally block restores the tunable, returns a high-up player and
 * prints the problem count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Spawns every halls boss in each boss room of its map and in the top
        // arena, and reports whether it fits: headroom, wall clearance, a path to
        // the player's spot and the camera tilt from there.
        private static IEnumerator HallsBossSizeStep(Player p)
        {
            // Starts the error capture that ErrStop ends in the finally block, and zeroes acBad,
            // the count the summary line reports.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            HmPurgeMine(p);
            // Raises "hmap.view" only for this run; the finally block sets it back to null even if
            // the coroutine stops early.
            Tunables.TestSet("hmap.view", 10000f);
            try
            {
                // Each row holds a theme, the boss prefab names to test and an optional extra boss
                // room id placed next to the map's own boss room (null for none).
                var rows = new (Theme, string[], string)[]
                {
                    (Theme.Meadows, new[] { HallsBosses.MapBoss(Theme.Meadows) }, null),
                    (Theme.Forest, new[] { HallsBosses.MapBoss(Theme.Forest), "PoV_HallsBoss_Brenna" }, "PT_HallRoom_BossRoom_Brenna"),
                    (Theme.Swamp, new[] { HallsBosses.MapBoss(Theme.Swamp) }, null),
                    (Theme.Mountain, new[] { HallsBosses.MapBoss(Theme.Mountain), "PoV_HallsBoss_Geirrhafa" }, "PT_HallRoom_BossRoom_Geirrhafa"),
                    (Theme.Plains, new[] { HallsBosses.MapBoss(Theme.Plains), "PoV_HallsBoss_Thungr", "PoV_HallsBoss_Zil" }, "PT_HallRoom_BossRoom_ZilThungr"),
                    (Theme.Mist, new[] { HallsBosses.MapBoss(Theme.Mist) }, null),
                    (Theme.Ash, new[] { HallsBosses.MapBoss(Theme.Ash), "PoV_HallsBoss_Reto" }, "PT_HallRoom_BossRoom_Reto"),
                };

                foreach (var entry in rows)
                {
                    var rowScope = new BossRowScope();
                    rowScope.row = entry;
                    var scope = new BossRunScope();

                    // If no room passes rowScope.IsBossRoom, the row is skipped with a plain line
                    // rather than through Ac.
                    RoomDef bossRoom = HallMapDefs.Rooms.FirstOrDefault(rowScope.IsBossRoom);
                    if (bossRoom == null)
                    {
                        Line(string.Format("  {0}: no boss room", rowScope.row.Item1));
                        continue;
                    }

                    scope.m = HallMapDemo.Make(rowScope.row.Item1, 0, 0, null, bossRoom.Id);
                    // The found boss room goes at grid position (2, 1) and the row's extra room,
                    // if any, at (1, 1), so a map can hold two boss rooms.
                    scope.Put(2, 1, bossRoom.Id);
                    if (rowScope.row.Item3 != null)
                        scope.Put(1, 1, rowScope.row.Item3);
                    // Lifts the map level to the highest MinLevel of its placed rooms, counting
                    // rooms without a definition as 1. For example, level 3 with rooms needing 1
                    // and 5 becomes 5.
                    scope.m.Level = Mathf.Max(scope.m.Level, scope.m.Cells.Max(x => HallMapDefs.Get(x.Room)?.MinLevel ?? 1));
                    hmTestMaps.Add(scope.m.Id);

                    var launch = HmLaunch(scope.m, p.GetPlayerID());
                    if (!launch.Item1)
                    {
                        Ac(false, string.Format("{0}: launch {1}", rowScope.row.Item1, launch.Item2));
                        continue;
                    }

                    scope.run = null;
                    // scope.SetRun is the callback that fills scope.run, so a null run afterwards
                    // means the lobby never handed one over.
                    yield return HmEnterLobby(p, scope.m, scope.SetRun);
                    if (scope.run == null)
                    {
                        Ac(false, rowScope.row.Item1.ToString() + ": no lobby");
                        continue;
                    }
                    yield return Until(scope.LobbyReady, 60f);

                    // Writes 2 under each fight cell's "st" key and then under the boss cell's
                    // key, and waits a second before the spots are used.
                    foreach (PlacedCell fight in scope.run.Plan.Cells.Where(c => c.Fight))
                        scope.run.Z.Set(scope.run.C(fight.Index, "st"), 2);
                    scope.run.Z.Set(scope.run.C(scope.run.Plan.BossIndex, "st"), 2);
                    yield return W(1f);

                    Layout arena = HallMapLayouts.Arena(scope.run.Plan.ArenaBiome);
                    // Spot tuples are (label, boss position, player position), all in world space.
                    // The top arena takes both from the layout's "boss" and "safe" anchors
                    // relative to ArenaAt.
                    var spots = new List<(string, Vector3, Vector3)>
                    {
                        (string.Format("top arena {0}", scope.run.Plan.ArenaBiome),
                         scope.run.World(scope.run.Plan.ArenaAt + arena.Anchor("boss", new Vector3(0f, 0f, 40f))),
                         scope.run.World(scope.run.Plan.ArenaAt + arena.Anchor("safe", new Vector3(0f, 0f, 9f)))),
                    };
                    foreach (PlacedCell cell in scope.run.Plan.Cells.Where(c => c.Room != null && c.Room.Type == RoomType.BossRoom))
                    {
                        // Takes the first "boss-extra" anchor whose tags pass HallMapTags.Anchor
                        // for this cell's context. With none, the boss stands at the cell origin.
                        Vector3 extra = HallMapLayouts.CellOf(cell)
                            .AnchorsWhere("boss-extra", t => HallMapTags.Anchor(t, cell.Ctx))
                            .Select(a => a.Pos)
                            .DefaultIfEmpty(Vector3.zero)
                            .First();
                        // The label drops the room id prefix, so "PT_HallRoom_BossRoom_Reto" shows
                        // as "boss room Reto" plus the cell's C and R. The player stands 12 m back
                        // along -z from the cell origin.
                        spots.Add((string.Format("boss room {0} {1},{2}", cell.Room.Id.Replace("PT_HallRoom_BossRoom_", ""), cell.C, cell.R),
                                   scope.run.World(cell.At + extra),
                                   scope.run.World(cell.At + new Vector3(0f, 0f, -12f))));
                    }

                    foreach (string boss in rowScope.row.Item2)
                    {
                        // A null or empty name, for example from MapBoss, is skipped without
                        // counting a problem.
                        if (string.IsNullOrEmpty(boss))
                            continue;

                        // Stats come from the source creature's prefab, while the boss prefab is
                        // the one spawned, so both must exist.
                        string source = HallsBosses.SourceOf(boss);
                        GameObject sourcePrefab = ZNetScene.instance.GetPrefab(source);
                        GameObject bossPrefab = ZNetScene.instance.GetPrefab(boss);
                        if (sourcePrefab == null || bossPrefab == null)
                        {
                            Ac(false, boss + ": no prefab");
                            continue;
                        }

                        BaseAI sourceAi = sourcePrefab.GetComponent<BaseAI>();
                        Humanoid humanoid = sourcePrefab.GetComponent<Humanoid>();
                        // Without a BaseAI the path check falls back to the Humanoid agent.
                        Pathfinding.AgentType agent = sourceAi != null ? sourceAi.m_pathAgentType : Pathfinding.AgentType.Humanoid;
                        float reach = 0f;
                        var summons = new List<string>();
                        string movement = sourceAi != null && (sourceAi.m_randomFly || sourcePrefab.GetComponent<Character>().m_flying)
                            ? string.Format("flies {0:0}-{1:0} m", sourceAi.m_flyAltitudeMin, sourceAi.m_flyAltitudeMax)
                            : "walks";

                        if (humanoid != null)
                        {
                            // Reach is the largest AI attack range or attack range over the
                            // default items and random weapons, with null entries removed.
                            foreach (GameObject item in humanoid.m_defaultItems.Concat(humanoid.m_randomWeapon ?? new GameObject[0]).Where(x => x != null))
                            {
                                ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                                if (shared == null)
                                    continue;
                                reach = Mathf.Max(reach, Mathf.Max(shared.m_aiAttackRange, shared.m_attack != null ? shared.m_attack.m_attackRange : 0f));
                                // A projectile or spawn-on-trigger object counts as a summon when
                                // it or any child, inactive ones included, carries a SpawnAbility.
                                foreach (GameObject spawned in new[] { shared.m_attack?.m_attackProjectile, shared.m_attack?.m_spawnOnTrigger })
                                {
                                    SpawnAbility ability = spawned != null ? spawned.GetComponentInChildren<SpawnAbility>(true) : null;
                                    if (ability != null)
                                        summons.Add(string.Format("{0}: {1}-{2} in {3:0.#} m", item.name, ability.m_minToSpawn, ability.m_maxToSpawn, ability.m_spawnRadius));
                                }
                                // Items whose names contain "jump" or "teleport", in any case, are
                                // appended to the movement text.
                                if (item.name.IndexOf("jump", StringComparison.OrdinalIgnoreCase) >= 0
                                    || item.name.IndexOf("teleport", StringComparison.OrdinalIgnoreCase) >= 0)
                                    movement = movement + AgComma + item.name;
                            }
                        }

                        float body = 0f;
                        float height = 0f;
                        float tallest = 0f;
                        bool sized = false;

                        foreach (var spot in spots)
                        {
                            // Lifts the player by ArenaBumpsMax at the player spot, facing the
                            // boss spot, and waits 2.5 s before spawning.
                            Player.m_localPlayer.TeleportTo(spot.Item3 + Vector3.up * ArenaBumpsMax, Quaternion.LookRotation(spot.Item2 - spot.Item3), false);
                            yield return W(2.5f);

                            // Spawns 0.5 m up, facing the player, and copies the source's scale so
                            // the boss is measured at that size. The AI is off so it stays where
                            // it lands.
                            GameObject spawn = UnityEngine.Object.Instantiate(bossPrefab, spot.Item2 + Vector3.up * 0.5f, Quaternion.LookRotation(spot.Item3 - spot.Item2));
                            spawn.transform.localScale = sourcePrefab.transform.localScale;
                            BaseAI spawnAi = spawn.GetComponent<BaseAI>();
                            if (spawnAi != null)
                                spawnAi.enabled = false;
                            yield return W(1.5f);

                            // Unity reports a destroyed object as null, so this catches a spawn
                            // removed during the 1.5 s wait.
                            if (spawn == null)
                            {
                                Line("  FIT " + boss + " in " + spot.Item1 + ": the spawn was gone within 1.5 s - not judged");
                                continue;
                            }

                            // baseY is where the body came to rest. Heights are measured from it,
                            // not from the spot.
                            float baseY = spawn.transform.position.y;
                            // Size is measured only at the first surviving spot and reused for
                            // every later spot of the same boss.
                            if (!sized)
                            {
                                List<Collider> colliders = spawn.GetComponentsInChildren<Collider>().Where(x => !x.isTrigger && x.enabled).ToList();
                                if (colliders.Count > 0)
                                {
                                    // Bounds start from the first collider because an empty Bounds
                                    // sits at the world origin and would stretch to it. Body is
                                    // the larger of the x and z widths, and trigger and disabled
                                    // colliders are ignored.
                                    Bounds bounds = colliders[0].bounds;
                                    foreach (Collider col in colliders)
                                        bounds.Encapsulate(col.bounds);
                                    body = Mathf.Max(bounds.size.x, bounds.size.z);
                                    height = bounds.size.y;
                                }
                                // Particle renderers are left out so effects do not inflate the
                                // tallest point.
                                foreach (Renderer rend in spawn.GetComponentsInChildren<Renderer>().Where(x => x.enabled && !(x is ParticleSystemRenderer)))
                                    tallest = Mathf.Max(tallest, rend.bounds.max.y - baseY);
                                sized = true;
                                Line(string.Format("  SIZE {0} ({1}): body {2:0.0} x {3:0.0} m, tallest {4:0.0} m, reach {5:0.0} m, {6}, agent {7}, summons {8}",
                                    boss, source, body, height, tallest, reach, movement, agent,
                                    summons.Count > 0 ? string.Join("; ", summons) : AgNone));
                            }

                            int mask = HallMapRun.SolidMask;
                            Vector3 origin = spawn.transform.position + Vector3.up * 0.8f;
                            // Vault is the ceiling height above baseY found upward from 0.8 m up
                            // within 80 m, past the boss's own colliders; with no hit it is 99.
                            float vault = Physics.RaycastAll(origin, Vector3.up, 80f, mask, QueryTriggerInteraction.Ignore)
                                .Where(h => !h.collider.transform.IsChildOf(spawn.transform))
                                .Select(h => h.point.y - baseY)
                                .DefaultIfEmpty(99f)
                                .Min();
                            float nearestWall = 99f;
                            // Probes at 0.8 m and near the top of the body under the ceiling,
                            // never below 1 m. Tallest 5 and vault 12 give 4.4 m; tallest 1 gives
                            // max(1, 0.4) = 1 m.
                            foreach (float probe in new[] { 0.8f, Mathf.Max(1f, Mathf.Min(tallest, vault) - 0.6f) })
                            {
                                // Casts 8 rays 45 degrees apart at each height up to 60 m, keeping
                                // the shortest hit that is not part of the boss itself.
                                for (int step = 0; step < 8; step++)
                                {
                                    Vector3 dir = Quaternion.Euler(0f, step * 45f, 0f) * Vector3.forward;
                                    foreach (RaycastHit wall in Physics.RaycastAll(spawn.transform.position + Vector3.up * probe, dir, 60f, mask, QueryTriggerInteraction.Ignore))
                                        if (!wall.collider.transform.IsChildOf(spawn.transform))
                                            nearestWall = Mathf.Min(nearestWall, wall.distance);
                                }
                            }

                            var path = new List<Vector3>();
                            bool pathOk = false;
                            Vector3 from = spawn.transform.position;
                            // Tries the path up to 20 times, 0.5 s apart, stopping at the first
                            // success, so a failure costs 10 s.
                            for (float waited = 0f; waited < 10f && !pathOk; waited += 0.5f)
                            {
                                pathOk = Pathfinding.instance.GetPath(from, spot.Item3, path, agent, true, true, false);
                                if (!pathOk)
                                    yield return W(0.5f);
                            }

                            if (spawn == null)
                            {
                                Line("  FIT " + boss + " in " + spot.Item1 + ": the spawn was gone during the path check - not judged");
                                continue;
                            }

                            // Distance is horizontal only.
                            float distance = Vector3.Distance(new Vector3(spot.Item3.x, 0f, spot.Item3.z), new Vector3(spawn.transform.position.x, 0f, spawn.transform.position.z));
                            // Tilt uses fixed offsets of 1.8 m in height and 4 m in distance.
                            // Tallest 6.8 m at 16 m gives atan2(5, 20) ≈ 14 deg, ok; tallest 20 m
                            // at 8 m gives about 57 deg, too steep.
                            float tilt = Mathf.Atan2(tallest - 1.8f, distance + 4f) * Mathf.Rad2Deg;
                            BaseAI bossAi = bossPrefab.GetComponent<BaseAI>();
                            bool flies = bossAi != null && bossAi.m_randomFly;
                            // A flying boss also needs its maximum fly altitude plus its height
                            // under the vault. Tallest 6 with a maximum of 10 needs a vault of at
                            // least 16 m.
                            bool headroomOk = tallest + ArenaBumpsMax <= vault && (!flies || bossAi.m_flyAltitudeMax + tallest <= vault);
                            // Half the body width plus ArenaBumpsMax must fit within the nearest
                            // wall hit.
                            bool wallsOk = body * 0.5f + ArenaBumpsMax <= nearestWall;
                            bool tiltOk = tilt <= 35f;
                            bool fits = headroomOk & wallsOk & pathOk & tiltOk;
                            Line(string.Format("  FIT {0} in {1}: vault {2:0.0} m (tall {3:0.0}) {4}, nearest wall {5:0.0} m (half body {6:0.0}) {7}, path to the player {8} ({9}), camera tilt {10:0} deg at {11:0} m {12} -> {13}",
                                boss, spot.Item1, vault, tallest, headroomOk ? "ok" : "CLIPS",
                                nearestWall, body * 0.5f, wallsOk ? "ok" : "CLIPS",
                                pathOk ? "ok" : "NONE", agent, tilt, distance, tiltOk ? "ok" : "TOO STEEP",
                                fits ? "FITS" : "DOES NOT FIT"));

                            // The spawn can vanish between the checks and here, so it is destroyed
                            // through ZNetScene only while it still exists.
                            if (spawn != null)
                                ZNetScene.instance.Destroy(spawn);
                            yield return W(0.5f);
                        }
                    }

                    // Purges this row's map before the next row builds its own.
                    HmPurgeMine(p);
                    yield return W(1f);
                }
            }
            finally
            {
                Tunables.TestSet("hmap.view", null);
                Player local = Player.m_localPlayer;
                // Moves the player back only if an arena position was stored and the player is
                // still above 3000 m.
                if (local != null && arena.HasValue && local.transform.position.y > 3000f)
                    local.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                // Reports OK only when no Ac failure was counted, followed by the errors ErrStop
                // returns.
                Line("  hallsbosssize: " + (acBad == 0 ? "OK" : acBad.ToString() + " problem(s)") + "; errors: " + ErrStop());
            }
        }

        private sealed class BossRowScope
        {
            public (Theme, string[], string) row;
            public bool IsBossRoom(RoomDef d) => d.Type == RoomType.BossRoom && d.Biome == row.Item1;
        }

        private sealed class BossRunScope
        {
            public HallMap m;
            public HallMapRun run;
            public void Put(int c, int r, string id)
            {
                int i = m.Cells.FindIndex(x => x.C == c && x.R == r);
                MapCell cell = m.Cells[i];
                cell.Room = id;
                m.Cells[i] = cell;
            }
            public void SetRun(HallMapRun r) => run = r;
            public bool LobbyReady() => run.Plan != null;
        }
    }
}
