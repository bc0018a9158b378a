/*
 * Checks how each Halls boss fits the places where it can be fought. For every theme it builds and
 * launches a demo hall map holding the theme's boss room plus any named boss room, enters the
 * lobby and waits for the plan. It then spawns each boss prefab with its AI off at every boss
 * spot. Size, reach, summons and movement are read once per boss, while headroom, wall clearance,
 * a path to the player and camera tilt are judged per spot and logged as FITS or DOES NOT FIT.
 * Problems go through Ac into acBad, and the finally block restores the view tunable and the
 * player, then prints the tally.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using Halls = PassiveTree.Encounters.Halls;
using HallMaps = PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    public static IEnumerator HallsBossSize(Player p)
    {
        ErrStart();
        // acBad is reset here because the summary line in the finally block reports it as the
        // problem count for this run alone.
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        HmPurgeMine(p);
        // The finally block sets this tunable back to null, so the raised value lasts only for
        // this test.
        Tunables.TestSet("hmap.view", 10000f);
        try
        {
            (Halls.Theme Theme, string[] Bosses, string Room)[] rows =
            {
                (Halls.Theme.Meadows, new[] { Halls.HallsBosses.MapBoss(Halls.Theme.Meadows) }, null),
                (Halls.Theme.Forest, new[] { Halls.HallsBosses.MapBoss(Halls.Theme.Forest), "PoV_HallsBoss_Brenna" }, "PT_HallRoom_BossRoom_Brenna"),
                (Halls.Theme.Swamp, new[] { Halls.HallsBosses.MapBoss(Halls.Theme.Swamp) }, null),
                (Halls.Theme.Mountain, new[] { Halls.HallsBosses.MapBoss(Halls.Theme.Mountain), "PoV_HallsBoss_Geirrhafa" }, "PT_HallRoom_BossRoom_Geirrhafa"),
                (Halls.Theme.Plains, new[] { Halls.HallsBosses.MapBoss(Halls.Theme.Plains), "PoV_HallsBoss_Thungr", "PoV_HallsBoss_Zil" }, "PT_HallRoom_BossRoom_ZilThungr"),
                (Halls.Theme.Mist, new[] { Halls.HallsBosses.MapBoss(Halls.Theme.Mist) }, null),
                (Halls.Theme.Ash, new[] { Halls.HallsBosses.MapBoss(Halls.Theme.Ash), "PoV_HallsBoss_Reto" }, "PT_HallRoom_BossRoom_Reto"),
            };
            // Each row gives a theme, the boss ids to check (the theme's map boss first, then any
            // named bosses) and an optional extra boss room placed beside the theme's own boss
            // room.
            foreach (var row in rows)
            {
                // A theme with no BossRoom definition is only printed with Line, so it does not
                // raise acBad.
                HallMaps.RoomDef def = HallMaps.HallMapDefs.Rooms.FirstOrDefault(d => d.Type == HallMaps.RoomType.BossRoom && d.Biome == row.Theme);
                if (def == null)
                {
                    Line(string.Format("  {0}: no boss room", row.Theme));
                    continue;
                }
                var m = HallMaps.HallMapDemo.Make(row.Theme, 0, 0, null, def.Id);

                // This expects the demo map to contain the cell, because a missing cell makes
                // FindIndex return -1 and the indexer throw. The edited element is stored back
                // into the list, so the change holds even if cells are value types.
                void Put(int c, int r, string id)
                {
                    int i = m.Cells.FindIndex(x => x.C == c && x.R == r); var cell = m.Cells[i]; cell.Room = id; m.Cells[i] = cell;
                }

                // The theme's boss room always goes at column 2, row 1, and the named room, if
                // there is one, goes at column 1, row 1.
                Put(2, 1, def.Id);
                if (row.Room != null)
                    Put(1, 1, row.Room);
                // The map level is raised to the highest MinLevel among its rooms, and an unknown
                // room id counts as 1. For example, a level 3 map holding a room with MinLevel 5
                // becomes level 5, while a level 7 map stays at 7.
                m.Level = Mathf.Max(m.Level, m.Cells.Max(x => HallMaps.HallMapDefs.Get(x.Room)?.MinLevel ?? 1));
                hmTestMaps.Add(m.Id);
                var launch = HmLaunch(m, p.GetPlayerID());
                // Item1 of the launch result says whether the launch worked, and Item2 carries the
                // text that goes into the failure message.
                if (!launch.Item1)
                {
                    Ac(false, string.Format("{0}: launch {1}", row.Theme, launch.Item2));
                    continue;
                }
                HallMaps.HallMapRun run = null;
                // The run only comes back through the callback, so a null run after the wait means
                // the lobby was never reached.
                yield return HmEnterLobby(p, m, r => run = r);
                if (run == null)
                {
                    Ac(false, row.Theme + ": no lobby");
                    continue;
                }
                // The plan may appear only after the lobby is entered, so this waits up to 60
                // seconds before giving up on this theme.
                yield return Until(() => run.Plan != null, 60f);
                if (run.Plan == null)
                {
                    Ac(false, row.Theme + ": no plan");
                    continue;
                }
                // Every fight cell and the boss cell get the value 2 under their "st" key,
                // followed by a 1 second wait before any spots are read.
                foreach (HallMaps.PlacedCell fight in run.Plan.Cells.Where(c => c.Fight))
                    run.Z.Set(run.C(fight.Index, "st"), 2);
                run.Z.Set(run.C(run.Plan.BossIndex, "st"), 2);
                yield return W(1f);

                // The first spot is the top arena. Its boss and safe anchors fall back to
                // SweepRadius and 9 m along local z when the layout does not define them.
                var layout = HallMaps.HallMapLayouts.Arena(run.Plan.ArenaBiome);
                var spots = new List<(string Name, Vector3 Boss, Vector3 Stand)>
                {
                    (string.Format("top arena {0}", run.Plan.ArenaBiome),
                        run.World(run.Plan.ArenaAt + layout.Anchor("boss", new Vector3(0f, 0f, SweepRadius))),
                        run.World(run.Plan.ArenaAt + layout.Anchor("safe", new Vector3(0f, 0f, 9f)))),
                };
                // Each boss-room cell adds a spot. The boss stands at the first "boss-extra"
                // anchor whose tag passes for the cell's context, or at the cell origin if there
                // is none, and the player stands 12 m back along -z.
                foreach (HallMaps.PlacedCell cell in run.Plan.Cells.Where(c => c.Room != null && c.Room.Type == HallMaps.RoomType.BossRoom))
                {
                    Vector3 extra = HallMaps.HallMapLayouts.CellOf(cell)
                        .AnchorsWhere("boss-extra", t => HallMaps.HallMapTags.Anchor(t, cell.Ctx))
                        .Select(a => a.Pos)
                        .DefaultIfEmpty(Vector3.zero)
                        .First();
                    // The label drops the room prefix, so a Reto room at column 1, row 1 prints as
                    // "boss room Reto 1,1".
                    spots.Add((string.Format("boss room {0} {1},{2}", cell.Room.Id.Replace("PT_HallRoom_BossRoom_", ""), cell.C, cell.R),
                        run.World(cell.At + extra),
                        run.World(cell.At + new Vector3(0f, 0f, -12f))));
                }

                foreach (string boss in row.Bosses)
                {
                    if (string.IsNullOrEmpty(boss))
                        continue;
                    // Stats are read from the source prefab, while the boss id itself is what gets
                    // spawned, so both must exist.
                    string source = Halls.HallsBosses.SourceOf(boss);
                    GameObject src = ZNetScene.instance.GetPrefab(source);
                    GameObject prefab = ZNetScene.instance.GetPrefab(boss);
                    if (src == null || prefab == null)
                    {
                        Ac(false, boss + ": no prefab");
                        continue;
                    }
                    BaseAI ai = src.GetComponent<BaseAI>();
                    Humanoid hum = src.GetComponent<Humanoid>();
                    // Bosses without a BaseAI are pathed with the Humanoid agent type.
                    Pathfinding.AgentType agent = ai != null ? ai.m_pathAgentType : Pathfinding.AgentType.Humanoid;
                    float reach = 0f;
                    var summons = new List<string>();
                    string moves = ai != null && (ai.m_randomFly || src.GetComponent<Character>().m_flying)
                        ? string.Format("flies {0:0}-{1:0} m", ai.m_flyAltitudeMin, ai.m_flyAltitudeMax)
                        : "walks";
                    if (hum != null)
                    {
                        // Reach is the largest AI attack range or attack range among the default
                        // items and random weapons. For example, ranges of 3 and 25 give a reach
                        // of 25.
                        foreach (GameObject item in hum.m_defaultItems.Concat(hum.m_randomWeapon ?? new GameObject[0]).Where(x => x != null))
                        {
                            var shared = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                            if (shared == null)
                                continue;
                            reach = Mathf.Max(reach, Mathf.Max(shared.m_aiAttackRange, shared.m_attack != null ? shared.m_attack.m_attackRange : 0f));
                            // A SpawnAbility found on the projectile or on the spawn-on-trigger
                            // object, including inactive children, is logged as a summon with its
                            // count range and radius.
                            foreach (GameObject spawn in new[] { shared.m_attack?.m_attackProjectile, shared.m_attack?.m_spawnOnTrigger })
                            {
                                SpawnAbility ability = spawn != null ? spawn.GetComponentInChildren<SpawnAbility>(true) : null;
                                if (ability != null)
                                    summons.Add(string.Format("{0}: {1}-{2} in {3:0.#} m", item.name, ability.m_minToSpawn, ability.m_maxToSpawn, ability.m_spawnRadius));
                            }
                            // Items whose names contain "jump" or "teleport", in any case, are
                            // added to the movement text.
                            if (item.name.IndexOf("jump", System.StringComparison.OrdinalIgnoreCase) >= 0
                                || item.name.IndexOf("teleport", System.StringComparison.OrdinalIgnoreCase) >= 0)
                                moves = moves + AgComma + item.name;
                        }
                    }

                    // Size is measured only once per boss, at the first spot where the spawn still
                    // exists after 1.5 seconds, and that size is reused for every later spot.
                    float width = 0f;
                    float height = 0f;
                    float tallest = 0f;
                    bool sized = false;
                    foreach (var spot in spots)
                    {
                        // The player stands at the stand point facing the boss spot, and the 2.5
                        // second wait comes before the spawn.
                        Player.m_localPlayer.TeleportTo(spot.Stand + Vector3.up * 0.3f, Quaternion.LookRotation(spot.Boss - spot.Stand), false);
                        yield return W(2.5f);
                        // The boss spawns 0.5 m up, facing the player, with the source prefab's
                        // scale. Its AI is then switched off so it stays where it was placed while
                        // being measured.
                        GameObject go = UnityEngine.Object.Instantiate(prefab, spot.Boss + Vector3.up * 0.5f, Quaternion.LookRotation(spot.Stand - spot.Boss));
                        go.transform.localScale = src.transform.localScale;
                        BaseAI goAi = go.GetComponent<BaseAI>();
                        if (goAi != null)
                            goAi.enabled = false;
                        yield return W(1.5f);
                        // A destroyed Unity object compares equal to null, so this catches a spawn
                        // that removed itself during the wait.
                        if (go == null)
                        {
                            Line("  FIT " + boss + " in " + spot.Name + ": the spawn was gone within 1.5 s - not judged");
                            continue;
                        }
                        float baseY = go.transform.position.y;
                        if (!sized)
                        {
                            // Width is the larger horizontal side of the box around all solid,
                            // enabled colliders. Tallest is the highest top of any enabled,
                            // non-particle renderer above the spawn's feet.
                            List<Collider> cols = go.GetComponentsInChildren<Collider>().Where(x => !x.isTrigger && x.enabled).ToList();
                            if (cols.Count > 0)
                            {
                                Bounds bounds = cols[0].bounds;
                                foreach (Collider col in cols)
                                    bounds.Encapsulate(col.bounds);
                                width = Mathf.Max(bounds.size.x, bounds.size.z);
                                height = bounds.size.y;
                            }
                            foreach (Renderer ren in go.GetComponentsInChildren<Renderer>().Where(x => x.enabled && !(x is ParticleSystemRenderer)))
                                tallest = Mathf.Max(tallest, ren.bounds.max.y - baseY);
                            sized = true;
                            Line(string.Format("  SIZE {0} ({1}): body {2:0.0} x {3:0.0} m, tallest {4:0.0} m, reach {5:0.0} m, {6}, agent {7}, summons {8}",
                                boss, source, width, height, tallest, reach, moves, agent, summons.Count > 0 ? string.Join("; ", summons) : AgNone));
                        }

                        int mask = HallMaps.HallMapRun.SolidMask;
                        Vector3 head = go.transform.position + Vector3.up * 0.8f;
                        // Vault is the height of the ceiling above the feet, taken from a ray cast
                        // up from 0.8 m. It is 99 when nothing solid lies within 80 m.
                        float vault = Physics.Raycast(head, Vector3.up, out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore) ? hit.point.y - baseY : 99f;
                        float wall = 99f;
                        // Walls are probed in 8 directions, 45 degrees apart, at two heights. The
                        // second height is the lower of tallest and vault, minus 0.6 m, but never
                        // below 1 m. For example, tallest 5 with no ceiling gives 4.4, and tallest
                        // 1.2 gives 1.
                        foreach (float h in new[] { 0.8f, Mathf.Max(1f, Mathf.Min(tallest, vault) - 0.6f) })
                        {
                            for (int i = 0; i < 8; i++)
                            {
                                Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                                // Hits on the boss's own colliders are skipped, so only the
                                // surroundings count as walls.
                                if (Physics.Raycast(go.transform.position + Vector3.up * h, dir, out RaycastHit wallHit, 60f, mask, QueryTriggerInteraction.Ignore)
                                    && !wallHit.collider.transform.IsChildOf(go.transform))
                                    wall = Mathf.Min(wall, wallHit.distance);
                            }
                        }

                        var path = new List<Vector3>();
                        bool found = false;
                        Vector3 start = go.transform.position;
                        // The path is retried every 0.5 seconds, up to 20 tries within 10 seconds,
                        // before it counts as NONE.
                        for (float waited = 0f; waited < 10f && !found; waited += 0.5f)
                        {
                            found = Pathfinding.instance.GetPath(start, spot.Stand, path, agent, true, true, false);
                            if (!found)
                                yield return W(0.5f);
                        }
                        if (go == null)
                        {
                            Line("  FIT " + boss + " in " + spot.Name + ": the spawn was gone during the path check - not judged");
                            continue;
                        }

                        float dist = Vector3.Distance(new Vector3(spot.Stand.x, 0f, spot.Stand.z), new Vector3(go.transform.position.x, 0f, go.transform.position.z));
                        // Tilt is the angle up to the boss's top, measured from 1.8 m high and 4 m
                        // behind the stand point. For example, tallest 6 at 10 m gives about 17
                        // degrees, while tallest 20 at 10 m gives about 52 degrees, which is too
                        // steep.
                        float tilt = Mathf.Atan2(tallest - 1.8f, dist + 4f) * Mathf.Rad2Deg;
                        BaseAI bossAi = src.GetComponent<BaseAI>();
                        bool flies = bossAi != null && (bossAi.m_randomFly || src.GetComponent<Character>()?.m_flying == true);
                        // A flying boss also needs its highest fly altitude plus its height under
                        // the vault. Room needs half the width plus 0.3 m within the nearest wall,
                        // so a 4 m wide body needs 2.3 m.
                        bool headroom = tallest + 0.3f <= vault && (!flies || bossAi.m_flyAltitudeMax + tallest <= vault);
                        bool room = width * 0.5f + 0.3f <= wall;
                        bool camera = tilt <= 35f;
                        bool fits = headroom & room & found & camera;
                        Line(string.Format("  FIT {0} in {1}: vault {2:0.0} m (tall {3:0.0}) {4}, nearest wall {5:0.0} m (half body {6:0.0}) {7}, path to the player {8} ({9}), camera tilt {10:0} deg at {11:0} m {12} -> {13}",
                            boss, spot.Name, vault, tallest, headroom ? "ok" : "CLIPS", wall, width * 0.5f, room ? "ok" : "CLIPS",
                            found ? "ok" : "NONE", agent, tilt, dist, camera ? "ok" : "TOO STEEP", fits ? "FITS" : "DOES NOT FIT"));
                        // The spawn is removed through ZNetScene before the next spot so that only
                        // one copy exists at a time.
                        if (go != null)
                            ZNetScene.instance.Destroy(go);
                        yield return W(0.5f);
                    }
                }
                // The maps from this theme are purged before the next row builds its own.
                HmPurgeMine(p);
                yield return W(1f);
            }
        }
        finally
        {
            Tunables.TestSet("hmap.view", null);
            Player local = Player.m_localPlayer;
            // The player is sent back to the arena only if still above a height of 3000, so a
            // player who is already elsewhere stays in place.
            if (local != null && arena.HasValue && local.transform.position.y > 3000f)
                local.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
            Line("  hallsbosssize: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
