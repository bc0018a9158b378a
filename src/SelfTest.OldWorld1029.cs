/*
 * Runs an in-game world self test as a Unity coroutine that checks five behaviours in order: berry
 * bushes surviving lethal strikes, mist stopping where interiors begin, dungeon clears being
 * counted once and followed by a save, the Beast Portal bringing a tamed lox along, and monolith
 * guards waking on renewal. A Tally object carries the player and the failure count through every
 * section, and each Check call records one result. Sections undo what they change, such as spawned
 * objects, mist, a world key and a stat bonus, and some do this in finally blocks. Error capture
 * starts with ErrStart, and the text collected by ErrStop is printed after the summary line.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Berry bushes, interiors and mist, dungeon clears, the Beast Portal with a lox
        // and monolith guards; every failure is counted and reported at the end.
        private static IEnumerator World1029(Player p)
        {
            Tally t = new Tally();
            t.p = p;
            ErrStart();
            // bad is the failure counter; the summary at the end prints OK only when it is still
            // zero.
            t.bad = 0;
            Clear(t.p);
            Rows(Array.Empty<Mod>());
            // God mode is switched on before any section runs, so strikes, mobs and teleports
            // during the test cannot kill the player.
            t.p.SetGodMode(true);
            yield return ToArena(t.p);

            Line("  -- a) t1952 berry bush after a harvesting strike");
            GameObject prefab = ZNetScene.instance.GetPrefab("RaspberryBush");
            // If the prefab name is not registered, the failure is recorded and the whole bush
            // section is skipped.
            if (prefab == null)
            {
                t.Check(false, "prefab RaspberryBush");
            }
            else
            {
                BushAim aim = default(BushAim);
                aim.fw = Fw(t.p);
                aim.bush = UnityEngine.Object.Instantiate(prefab, GroundAt(t.p.transform.position + aim.fw * 3f), Quaternion.identity);
                // The second bush gets no strikes from the first half, so the stuck-health case
                // below starts from an untouched object.
                GameObject second = UnityEngine.Object.Instantiate(prefab, GroundAt(t.p.transform.position + aim.fw * 3f + Rt(t.p) * 3f), Quaternion.identity);
                yield return W(1.5f);

                Destructible dest = aim.bush.GetComponent<Destructible>();
                Pickable pick = aim.bush.GetComponent<Pickable>();
                ZNetView nview = aim.bush.GetComponent<ZNetView>();
                // Because && short-circuits, CanBePicked on the next line is only evaluated once
                // ready has confirmed that the components exist.
                bool ready = dest != null && pick != null && nview != null && nview.IsValid();
                t.Check(ready && pick.CanBePicked(), "bush is destructible, ripe and networked");
                if (ready)
                {
                    // A 100000-point strike would take any normal health to zero; the test expects
                    // the bush to survive it with its berries harvested rather than be destroyed.
                    dest.Damage(t.Strike(100000f, ref aim));
                    yield return W(0.8f);
                    bool stays = aim.bush != null && nview.IsValid();
                    t.Check(stays, "the bush stays after a strike to 0");
                    if (stays)
                    {
                        ZDO zdo = nview.GetZDO();
                        // Either the picked flag or the bush no longer being pickable counts as
                        // harvested.
                        t.Check(pick.GetPicked() || !pick.CanBePicked(), "its berries were picked by the strike");
                        // The default of 1 lets a missing health value pass; the message re-reads
                        // it with a NaN default so the log shows whether a value was stored.
                        t.Check(zdo.GetFloat(ZDOVars.s_health, 1f) > 0f, string.Format("stored health is not <= 0 ({0})", zdo.GetFloat(ZDOVars.s_health, float.NaN)));
                        // A small 2-point follow-up hit checks that the bush still accepts damage
                        // after the lethal strike.
                        dest.Damage(t.Strike(2f, ref aim));
                        yield return W(0.5f);
                        float health = zdo.GetFloat(ZDOVars.s_health, float.NaN);
                        t.Check(!float.IsNaN(health) && health > 0f, string.Format("the next hit is taken: stored health {0}", health));
                    }
                }

                Destructible dest2 = second.GetComponent<Destructible>();
                ZNetView nview2 = second.GetComponent<ZNetView>();
                Pickable pick2 = second.GetComponent<Pickable>();
                if (dest2 != null && nview2 != null && nview2.IsValid())
                {
                    // Writing -5 straight into the stored health imitates a bush stuck below zero;
                    // the hit is then built by hand with 2 points each of chop, slash and blunt.
                    if (pick2 != null) pick2.SetPicked(true);
                    nview2.GetZDO().Set(ZDOVars.s_health, -5f);
                    HitData hit = new HitData();
                    hit.m_damage.m_chop = 2f;
                    hit.m_damage.m_slash = 2f;
                    hit.m_damage.m_blunt = 2f;
                    hit.m_toolTier = 100;
                    hit.m_point = second.transform.position + Vector3.up * 0.5f;
                    hit.SetAttacker(t.p);
                    dest2.Damage(hit);
                    yield return W(0.5f);
                    // If the object was removed, its view is invalid, health2 becomes NaN and the
                    // check fails.
                    float health2 = nview2.IsValid() ? nview2.GetZDO().GetFloat(ZDOVars.s_health, float.NaN) : float.NaN;
                    t.Check(!float.IsNaN(health2) && health2 > 0f, string.Format("a bush stuck at health -5 heals and takes the hit: stored health {0}", health2));
                }
                else
                {
                    t.Check(false, "second bush networked");
                }

                foreach (GameObject go in new GameObject[] { aim.bush, second })
                {
                    // Entries already destroyed are null and are skipped.
                    if (go == null) continue;
                    ZNetView nv = go.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        // Ownership is claimed first so that this client is the one removing the
                        // networked object.
                        nv.ClaimOwnership();
                        ZNetScene.instance.Destroy(go);
                    }
                }
            }

            Line("  -- b) t1922 interiors are outside every mist");
            // The area is cleared and then polled for up to 15 s by the waited counter, so the
            // zone spawned next is the only mist at this point.
            CorruptZones.Clear(t.p.transform.position, 3000f);
            for (float waited = 0f; waited < 15f && CorruptZones.Inside(t.p.transform.position); waited += 0.5f)
                yield return W(0.5f);
            string spawnInfo;
            GameObject spawned = CorruptZones.Spawn(t.p.transform.position, 60f, true, out spawnInfo);
            yield return W(4f);
            CorruptZone zoneHere = CorruptZones.At(t.p.transform.position);
            // spawnInfo is appended to the failure text only when Spawn returned null.
            t.Check(zoneHere != null, "the surface point is inside the mist" + (spawned == null ? " (spawn: " + spawnInfo + ")" : ""));
            // The point 5000 m straight above a mist-covered surface spot must count as interior,
            // and the next check requires that no mist claims it.
            Vector3 above = t.p.transform.position + Vector3.up * 5000f;
            t.Check(Character.InInterior(above), "y + 5000 is an interior point");
            t.Check(CorruptZones.At(above) == null && !CorruptZones.Inside(above), "the interior point above it is in no mist");
            CorruptZones.Clear(t.p.transform.position, 3000f);
            yield return W(2f);

            Line("  -- c) t1972 dungeon clear saved at once, once per id, kind across zones");
            // The key is set twice below; the finally block removes it and recounts, so the
            // cleared count ends as it started.
            string key = "pov_dng_-99971_99973";
            try
            {
                Game game = Game.instance;
                // The save timer is set to 30 before the clear; a later drop below that value, and
                // under 10, shows that a save ran.
                if (game != null) game.m_saveTimer = 30f;
                // TouchCounts is called after each key change so Cleared reflects the current
                // keys, e.g. 4 before, 5 after the first Set, still 5 after the second.
                Dungeons.TouchCounts();
                int before = Dungeons.Cleared;
                WorldKeys.Set(key);
                Dungeons.TouchCounts();
                int once = Dungeons.Cleared;
                WorldKeys.Set(key);
                Dungeons.TouchCounts();
                int twice = Dungeons.Cleared;
                t.Check(once == before + 1, string.Format("a new clear counts once ({0} -> {1})", before, once));
                t.Check(twice == once, string.Format("the same id again pays nothing ({0} -> {1})", once, twice));
                float timerBefore = game != null ? game.m_saveTimer : -1f;
                // Polls for up to 4 s and stops early as soon as the timer falls below its value
                // from before the clear.
                for (float waited = 0f; waited < 4f && game != null && game.m_saveTimer >= timerBefore; waited += 0.25f)
                    yield return W(0.25f);
                t.Check(game != null && game.m_saveTimer < 10f,
                    string.Format("the character was saved after the clear (save timer {0:0.0} -> {1:0.0})", timerBefore, game != null ? game.m_saveTimer : -1f));
            }
            finally
            {
                WorldKeys.Remove(key);
                Dungeons.TouchCounts();
            }

            ZoneSystem zs = ZoneSystem.instance;
            bool probed = false;
            if (zs != null && zs.m_locationInstances != null)
            {
                // Enumerates a copied list of the location instances, not the live dictionary.
                foreach (ZoneSystem.LocationInstance loc in zs.m_locationInstances.Values.ToList())
                {
                    string locName = loc.m_location?.m_prefabName;
                    string kind = MapSight.DungeonIconId(locName);
                    if (kind == null) continue;
                    Vector2s zoneId = ZoneSystem.GetZone(loc.m_position);
                    Vector3 zonePos = ZoneSystem.GetZonePos(zoneId);
                    // GetZonePos gives the zone centre and zones are 64 m wide, so centre.x + 38
                    // lies 6 m inside the eastern neighbour; e.g. a location at x 80 in the zone
                    // centred at 64 gives a probe at 102, 22 m east.
                    Vector3 probe = new Vector3(zonePos.x + 32f + 6f, loc.m_position.y, loc.m_position.z);
                    // Locations more than 80 m west of their probe point are skipped so the probe
                    // stays close to the dungeon.
                    if (probe.x - loc.m_position.x > 80f) continue;
                    probed = true;
                    string found = Dungeons.KindAtForTest(probe);
                    t.Check(ZoneSystem.GetZone(probe) != zoneId && found == kind,
                        string.Format("KindAt from the neighbouring zone ({0:0} m east of {1} at {2:0},{3:0}): {4} (expected {5})",
                            probe.x - loc.m_position.x, locName, loc.m_position.x, loc.m_position.z, found ?? "null", kind));
                    // Only the first suitable location is tested.
                    break;
                }
            }
            if (!probed) t.Check(false, "a dungeon location near a zone border to probe KindAt");

            Line("  -- d) t1929 Beast Portal with a lox");
            Progress progress = Progress.Current;
            // The stat is raised by 1 for this section and lowered by 1 in finally, so the
            // player's total ends unchanged.
            progress.Stats.Add(Stat.BeastPortal, 1f);
            Character lox = null;
            try
            {
                lox = Mob(t.p, "Lox", GroundAt(t.p.transform.position + Fw(t.p) * 6f));
                yield return W(1.5f);
                Tameable tame = lox != null ? lox.GetComponent<Tameable>() : null;
                if (tame != null)
                {
                    tame.Tame();
                    yield return W(0.5f);
                }
                if (lox != null && lox.m_nview != null && lox.m_nview.IsValid())
                {
                    // Following is set both in the networked data, by player name, and on the AI,
                    // so the portal sees the lox as a follower.
                    lox.m_nview.GetZDO().Set(ZDOVars.s_follow, t.p.GetPlayerName());
                    lox.GetComponent<MonsterAI>()?.SetFollowTarget(t.p.gameObject);
                }
                t.Check(lox != null && lox.IsTamed(), "a tamed lox follows the player");
                if (lox != null && lox.IsTamed())
                {
                    ZDOID loxId = lox.GetZDOID();
                    // The target is 320 m sideways; its height comes from the world generator plus
                    // 1 m, or stays at the player's height when there is no generator.
                    Vector3 target = t.p.transform.position + Rt(t.p) * 320f;
                    target.y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(target.x, target.z) + 1f : target.y;
                    t.p.TeleportTo(target, t.p.transform.rotation, true);
                    // The wait ends when the teleport finishes or the waited counter reaches
                    // SweepRadius.
                    for (float waited = 0f; waited < SweepRadius && t.p.IsTeleporting(); waited += 0.25f)
                        yield return W(0.25f);
                    yield return W(3f);

                    // The lox is looked up by its network id because the portal may have replaced
                    // the object that was spawned.
                    ZDO zdo = ZDOMan.instance.GetZDO(loxId);
                    float away = zdo != null ? RcFlat(zdo.GetPosition() - t.p.transform.position).magnitude : -1f;
                    float rise = zdo != null ? Mathf.Abs(zdo.GetPosition().y - t.p.transform.position.y) : -1f;
                    // A missing ZDO gives -1, which the away >= 0 test rejects; otherwise the lox
                    // must be under 15 m away and under 6 m apart in height.
                    t.Check(zdo != null && away >= 0f && away < 15f && rise < 6f,
                        string.Format("after the portal the lox is beside the player: {0:0.0} m away, {1:0.0} m height difference", away, rise));
                    GameObject instance = ZNetScene.instance.FindInstance(loxId);
                    t.Check(instance != null, "the lox object exists at the destination");
                    // lox is pointed at the destination object so the cleanup after the finally
                    // block removes the right one.
                    lox = instance != null ? instance.GetComponent<Character>() : null;
                }
            }
            finally
            {
                progress.Stats.Add(Stat.BeastPortal, -1f);
            }
            if (lox != null && lox.m_nview != null && lox.m_nview.IsValid())
            {
                lox.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(lox.gameObject);
            }
            yield return ToArena(t.p);

            Line("  -- e) t1960 a renewed monolith wakes its guards at once");
            // With guards switched off in the config, the section is logged as skipped and records
            // no failure.
            if (!MonolithGuards.On)
            {
                Line("  SKIP guards are off in this config (monolith guard count 0)");
            }
            else
            {
                yield return RenewWakes(t.p, t.p.transform.position + Fw(t.p) * 12f, true, "corrupted", t.CorruptedWake);

                Vector3? spot = null;
                WorldGenerator gen = WorldGenerator.instance;
                // If there is no zone system, 30 is used as the water level.
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                if (gen != null)
                {
                    // Searches a grid of 6 z rows by 25 x columns, 150 points in all, and stops at
                    // the first Deep North point at least 3 m above the water.
                    for (float z = 8800f; z <= 9800f && !spot.HasValue; z += 200f)
                    {
                        for (float x = -3000f; x <= 3000f && !spot.HasValue; x += 250f)
                        {
                            if (gen.GetBiome(x, z, LumClipMax, false) == Heightmap.Biome.DeepNorth && gen.GetHeight(x, z) > water + 3f)
                                spot = new Vector3(x, gen.GetHeight(x, z) + 1f, z);
                        }
                    }
                }
                if (!spot.HasValue)
                {
                    t.Check(false, "a dry Deep North spot in this world");
                }
                else
                {
                    t.p.TeleportTo(spot.Value, Quaternion.identity, true);
                    // The wait ends when the teleport finishes and the zone is loaded, or when the
                    // counter reaches SweepRadius.
                    for (float waited = 0f; waited < SweepRadius && (t.p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(t.p.transform.position)); waited += 0.25f)
                        yield return W(0.25f);
                    yield return W(3f);
                    // Logs the biome and position actually reached, since the Deep North check
                    // used the grid point rather than the final position.
                    Line(string.Format("  in {0} at {1:0},{2:0}", gen.GetBiome(t.p.transform.position), t.p.transform.position.x, t.p.transform.position.z));
                    // The same check runs a second time, now for the northern case, with the flag
                    // set to false.
                    yield return RenewWakes(t.p, t.p.transform.position + Fw(t.p) * 12f, false, "northern", t.NorthernWake);
                    yield return ToArena(t.p);
                }
            }

            Clear(t.p);
            // Zero failures prints OK; otherwise the count of problems is printed.
            Line("  world1029: " + (t.bad == 0 ? "OK" : t.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
