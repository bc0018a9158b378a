/*
 * Runs five in-game checks one after another against the live world: a struck berry bush, a mist
 * interior, dungeon clears, the Beast Portal with a lox and renewed monoliths. Every result goes
 * through the local T helper, which adds to the shared bad counter, so the closing summary can
 * report how many checks failed. Each section creates or changes world state, yields until the
 * game has reacted, reads the stored values back and then undoes its changes, often in finally
 * blocks, so that later sections start clean. ErrStart must come first and ErrStop last, since the
 * closing line reports the errors gathered between them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace PassiveTree
{
    // Self-test scenario world1029: the harvest strike on a berry bush, the
    // mist interior, the dungeon clear, the Beast Portal and renewing a
    // monolith.
    public static partial class SelfTest
    {
        static IEnumerator World1029Step(Player p)
        {
            ErrStart(); int bad = 0; Clear(p);
            // A false result adds one to bad and prints a FAIL line, so the final count always
            // equals the number of FAIL lines.
            void T(bool ok, string what) { if (!ok) bad++; Line((ok ? "  ok   " : "  FAIL ") + what); }
            Rows(Array.Empty<Mod>()); p.SetGodMode(true); yield return ToArena(p);
            Line("  -- a) t1952 berry bush after a harvesting strike");
            GameObject bushPref = ZNetScene.instance.GetPrefab("RaspberryBush");
            // A missing prefab counts as one failure and skips only section a; the later sections
            // still run.
            if (bushPref == null) { T(false, "prefab RaspberryBush"); }
            else
            {
                Vector3 fw = Fw(p); GameObject bush = UnityEngine.Object.Instantiate(bushPref, Ground(p.transform.position + fw * 3f), Quaternion.identity);
                // a second one, stuck at h = -5, that a later hit has to heal.
                GameObject bush2 = UnityEngine.Object.Instantiate(bushPref, Ground(p.transform.position + fw * 3f + Rt(p) * 3f), Quaternion.identity);
                // Builds a hit with equal chop, slash and blunt damage and tool tier 100, aimed at
                // the first bush only. For example, DmgTo(100000f) puts 100000 in all three damage
                // types.
                HitData DmgTo(float dmg)
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_chop = dmg; hit.m_damage.m_slash = dmg; hit.m_damage.m_blunt = dmg;
                    hit.m_toolTier = 100; hit.m_point = bush.transform.position + Vector3.up * .5f; hit.m_dir = fw; hit.SetAttacker(p);
                    return hit;
                }
                yield return W(1.5f);
                Destructible d1 = bush.GetComponent<Destructible>(); Pickable pk = bush.GetComponent<Pickable>(); ZNetView nv = bush.GetComponent<ZNetView>();
                // Checks the preconditions: the bush must be ripe (CanBePicked) before the strike,
                // or the harvest check below would mean nothing.
                T(d1 != null && pk != null && nv != null && nv.IsValid() && pk.CanBePicked(), "bush is destructible, ripe and networked");
                if (d1 != null && pk != null && nv != null && nv.IsValid())
                {
                    // The damage far exceeds any bush health, so the checks below expect the bush
                    // to survive it with its berries picked.
                    d1.Damage(DmgTo(100000f));
                    yield return W(.8f);
                    // Unity's overloaded null test is also true for a destroyed object, so this
                    // detects a bush that the strike removed.
                    bool keep = bush != null && nv.IsValid();
                    T(keep, "the bush stays after a strike to 0");
                    if (keep)
                    {
                        ZDO z = nv.GetZDO();
                        T(pk.GetPicked() || !pk.CanBePicked(), "its berries were picked by the strike");
                        // A missing health entry defaults to 1 and passes, while the message reads
                        // it with a NaN default so an absent value shows up as NaN.
                        T(z.GetFloat(ZDOVars.s_health, 1f) > 0f, string.Format("stored health is not <= 0 ({0})", z.GetFloat(ZDOVars.s_health, float.NaN)));
                        d1.Damage(DmgTo(2f));
                        yield return W(.5f);
                        float h2 = z.GetFloat(ZDOVars.s_health, float.NaN);
                        T(h2 > 0f, string.Format("the next hit is taken: stored health {0}", h2));
                        z = null;
                    }
                }
                Destructible d2 = bush2.GetComponent<Destructible>(); ZNetView nv2 = bush2.GetComponent<ZNetView>(); Pickable pk2 = bush2.GetComponent<Pickable>();
                if (d2 != null && nv2 != null && nv2.IsValid())
                {
                    // The bush is put into the harvested state before its stored health is forced
                    // below zero.
                    pk2?.SetPicked(true);
                    nv2.GetZDO().Set(ZDOVars.s_health, -5f);
                    // Built inline because DmgTo aims at the first bush; this hit sets no
                    // direction.
                    HitData hit = new HitData();
                    hit.m_damage.m_chop = 2f; hit.m_damage.m_slash = 2f; hit.m_damage.m_blunt = 2f;
                    hit.m_toolTier = 100; hit.m_point = bush2.transform.position + Vector3.up * .5f; hit.SetAttacker(p);
                    d2.Damage(hit);
                    yield return W(.5f);
                    // If the bush was destroyed, h4 is NaN, and NaN > 0 is false, so the check
                    // fails.
                    float h4 = nv2.IsValid() ? nv2.GetZDO().GetFloat(ZDOVars.s_health, float.NaN) : float.NaN;
                    T(h4 > 0f, string.Format("a bush stuck at health -5 heals and takes the hit: stored health {0}", h4));
                }
                else T(false, "second bush networked");
                // Ownership is claimed before ZNetScene.Destroy; objects that are already gone or
                // not networked are skipped.
                foreach (GameObject g in new[] { bush, bush2 })
                    if (g != null) { ZNetView v = g.GetComponent<ZNetView>(); if (v != null && v.IsValid()) { v.ClaimOwnership(); ZNetScene.instance.Destroy(g); } }
                bush = null; bush2 = null; d1 = null; pk = null; nv = null; nv2 = null;
            }
            // t1922: the surface point is inside the mist, the point 5000 m
            // above it is an interior by height and reaches no mist.
            Line("  -- b) t1922 interiors are outside every mist"); CorruptZones.Clear(p.transform.position, 3000f);
            // At most 30 passes while the player position is still reported inside a mist after
            // the clear.
            for (float t3 = 0f; t3 < 15f && CorruptZones.Inside(p.transform.position); t3 += .5f) yield return W(.5f);
            // key is used only in the failure message, when no mist object came back.
            GameObject mist = CorruptZones.Spawn(p.transform.position, 60f, true, out string key);
            yield return W(4f);
            T(CorruptZones.At(p.transform.position) != null, "the surface point is inside the mist" + (mist == null ? " (spawn: " + key + ")" : ""));
            Vector3 cart = p.transform.position + Vector3.up * 5000f; T(Character.InInterior(cart), "y + 5000 is an interior point"); T(CorruptZones.At(cart) == null && !CorruptZones.Inside(cart), "the interior point above it is in no mist");
            // Clears the mists again so that later sections do not run inside one.
            CorruptZones.Clear(p.transform.position, 3000f);
            yield return W(2);
            // t1972: a dungeon clear counts once per id, and the character is
            // saved within 10 s of the clear.
            mist = null; key = null;
            Line("  -- c) t1972 dungeon clear saved at once, once per id, kind across zones");
            // A made-up dungeon id; the finally block removes it again whatever happens.
            key = "pov_dng_-99971_99973";
            try
            {
                // Sets the timer to 30 so that a save, which drops it, stands out. Example: it
                // reads 30, a save drops it near 0, the wait loop ends and 0 < 10 passes.
                Game g = Game.instance; if (g != null) g.m_saveTimer = 30f;
                // Recounts before reading Cleared, so c0 reflects the keys as they stand now.
                Dungeons.TouchCounts();
                int c0 = Dungeons.Cleared;
                WorldKeys.Set(key);
                Dungeons.TouchCounts(); int c1 = Dungeons.Cleared;
                // Setting the same id a second time checks that a duplicate adds nothing.
                WorldKeys.Set(key);
                Dungeons.TouchCounts(); int c2 = Dungeons.Cleared;
                T(c1 == c0 + 1, string.Format("a new clear counts once ({0} -> {1})", c0, c1));
                T(c2 == c1, string.Format("the same id again pays nothing ({0} -> {1})", c1, c2));
                float saveAt = g != null ? g.m_saveTimer : -1f;
                // At most 16 passes while the timer has not dropped below its starting value.
                for (float t = 0f; t < 4f && g != null && g.m_saveTimer >= saveAt; t += .25f) yield return W(.25f);
                T(g != null && g.m_saveTimer < 10f, string.Format("the character was saved after the clear (save timer {0:0.0} -> {1:0.0})", saveAt, g != null ? g.m_saveTimer : -1f));
                g = null;
            }
            finally
            {
                // Removes the key and recounts, so the clear count goes back even if a check
                // throws or the coroutine stops early.
                WorldKeys.Remove(key);
                Dungeons.TouchCounts();
            }
            ZoneSystem zs = ZoneSystem.instance; bool kinds = false;
            if (zs != null && zs.m_locationInstances != null)
                foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values.ToList())
                {
                    // Locations without a dungeon icon are skipped; a null location leaves prefab
                    // null.
                    string prefab = li.m_location?.m_prefabName; string icon = MapSight.DungeonIconId(prefab); if (icon == null) continue;
                    // a dungeon location probed 6 m into the neighbouring
                    // zone east of it
                    Vector2s z = ZoneSystem.GetZone(li.m_position); Vector3 zc = ZoneSystem.GetZonePos(z);
                    // Zone centre plus half of 64 reaches the eastern zone edge, and 6 more lands
                    // inside the next zone; y and z are kept. Example: a centre at x=640 gives a
                    // probe at 678.
                    Vector3 probe = new Vector3(zc.x + .5f * 64 + 6f, li.m_position.y, li.m_position.z);
                    // Skips locations more than 80 m from the probe. Example: a location at x=610
                    // in the zone centred at 640 gives 678 - 610 = 68, which is accepted.
                    if (probe.x - li.m_position.x > 80f) continue;
                    kinds = true;
                    // Passes only if the probe lies in another zone and reports the same kind as
                    // the location's icon.
                    string at = Dungeons.KindAtForTest(probe); T(ZoneSystem.GetZone(probe) != z && at == icon, string.Format("KindAt from the neighbouring zone ({0:0} m east of {1} at {2:0},{3:0}): {4} (expected {5})", probe.x - li.m_position.x, prefab, li.m_position.x, li.m_position.z, at ?? "null", icon));
                    // Only the first suitable location is tested.
                    break;
                }
            if (!kinds) T(false, "a dungeon location near a zone border to probe KindAt");
            key = null;
            // t1929: a tamed lox follows the player through the Beast Portal.
            Line("  -- d) t1929 Beast Portal with a lox");
            // Adds 1 to the BeastPortal stat for the test; the finally block subtracts it again.
            Progress pr = Progress.Current; pr.Stats.Add(Stat.BeastPortal, 1); Character lox = null;
            try
            {
                lox = Mob(p, "Lox", Ground(p.transform.position + Fw(p) * 6f));
                yield return W(1.5f);
                Tameable tm = lox != null ? lox.GetComponent<Tameable>() : null;
                if (tm != null) { tm.Tame(); yield return W(.5f); }
                if (lox != null && lox.m_nview != null && lox.m_nview.IsValid())
                {
                    // The follow target is set both in the stored ZDO entry and on the live AI.
                    lox.m_nview.GetZDO().Set(ZDOVars.s_follow, p.GetPlayerName()); MonsterAI ai = lox.GetComponent<MonsterAI>(); if (ai != null) ai.SetFollowTarget(p.gameObject);
                }
                T(lox != null && lox.IsTamed(), "a tamed lox follows the player");
                if (lox != null && lox.IsTamed())
                {
                    ZDOID id = lox.GetZDOID();
                    Vector3 dest = p.transform.position + Rt(p) * 320f;
                    // Without a WorldGenerator the height is kept; otherwise it is terrain height
                    // plus 1.
                    dest.y = WorldGenerator.instance == null ? dest.y : WorldGenerator.instance.GetHeight(dest.x, dest.z) + 1f;
                    p.TeleportTo(dest, p.transform.rotation, true);
                    // At most 160 passes while the player is still teleporting.
                    for (float t = 0f; t < 40f && p.IsTeleporting(); t += .25f) yield return W(.25f);
                    yield return W(3f);
                    // Looked up by ZDOID because the lox object in the scene can differ after the
                    // move.
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    // -1 marks a missing lox; the dist >= 0 check keeps it from passing. A pass
                    // needs under 15 m of flat distance and under 6 m of height difference.
                    float dist = z == null ? -1 : RcFlat(z.GetPosition() - p.transform.position).magnitude, vert = z == null ? -1 : Mathf.Abs(z.GetPosition().y - p.transform.position.y);
                    T(z != null && dist >= 0 && dist < 15 && vert < 6, string.Format("after the portal the lox is beside the player: {0:0.0} m away, {1:0.0} m height difference", dist, vert));
                    GameObject obj = ZNetScene.instance.FindInstance(id); T(obj != null, "the lox object exists at the destination");
                    // Rebinds lox to the instance at the destination, so the cleanup below
                    // destroys that one.
                    lox = obj != null ? obj.GetComponent<Character>() : null;
                }
            }
            finally { pr.Stats.Add(Stat.BeastPortal, -1); }
            if (lox != null && lox.m_nview != null && lox.m_nview.IsValid()) { lox.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(lox.gameObject); }
            yield return ToArena(p);
            pr = null; lox = null;
            // t1960: a renewed monolith wakes its guards at once.
            Line("  -- e) t1960 a renewed monolith wakes its guards at once");
            // A skip prints a line but does not count as a problem.
            if (!MonolithGuards.On) Line("  SKIP guards are off in this config (monolith guard count 0)");
            else
            {
                yield return RenewWakes(p, p.transform.position + Fw(p) * GbClear, true, "corrupted", b => T(b, "a renewed corrupt monolith wakes its guard at once"));
                // t1961: dry land in the Deep North, found by search.
                Vector3? spot = null; WorldGenerator wg = WorldGenerator.instance; float sea = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
                // Grid search over z 8800 to 9800 in steps of 200 (6 rows) and x -3000 to 3000 in
                // steps of 250 (25 columns), 150 points in all. It stops at the first Deep North
                // point more than 3 m above sea level.
                if (wg != null) for (float z = 8800f; z <= 9800f && spot == null; z += 200f) for (float x = -3000f; x <= 3000f && spot == null; x += 250f)
                        if (wg.GetBiome(x, z, LumClipMax, false) == Heightmap.Biome.DeepNorth && wg.GetHeight(x, z) > sea + 3f) spot = new Vector3(x, wg.GetHeight(x, z) + 1f, z);
                if (spot == null) T(false, "a dry Deep North spot in this world"); else
                {
                    p.TeleportTo(spot.Value, Quaternion.identity, true);
                    // At most 160 passes while the player is still teleporting or its zone has not
                    // loaded.
                    for (float z = 0f; z < 40f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)); z += .25f) yield return W(.25f);
                    yield return W(3f);
                    // Logs the biome actually reached, so a failure can be told apart from a bad
                    // spot.
                    Line($"  in {wg.GetBiome(p.transform.position)} at {p.transform.position.x:0},{p.transform.position.z:0}");
                    yield return RenewWakes(p, p.transform.position + Fw(p) * GbClear, false, "northern", b => T(b, "a renewed monolith wakes its guard in a zone the character has not loaded"));
                    yield return ToArena(p);
                }
                wg = null;
            }
            // Prints the pass or fail summary from bad, then the errors gathered since ErrStart.
            Clear(p); Line(string.Format("  world1029: {0}", bad == 0 ? "OK" : bad + " problem(s)")); Line("  errors: " + ErrStop()); yield break;
        }
    }
}
