/*
 * Drives one corruption zone through its whole life around the player, logging each measured value
 * through Line and taking screenshots with Shot. It closes nearby zones and spawns a fresh one,
 * then counts the monoliths and veins whose ZDOs carry the new zone's uid. It then moves the
 * player to test creature replacement, the barrier against hits from outside, collapse progress
 * outside and inside, kill counting, the fill operation, the altar and the warden. Later steps
 * reuse the zone, game object and target found earlier, and look them up again when they were
 * destroyed. The debug time-of-day flag set at the start is cleared before each yield break and at
 * the end, so any new early exit must clear it too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Walks one corruption zone from spawn to close, logging each step.
        public static IEnumerator Run(Player p)
        {
            EnvMan env = EnvMan.instance;
            if (env != null)
            {
                env.m_debugTimeOfDay = true;
                // Debug time is switched on and the m_debugTime field is written by name through
                // Traverse, which pins lighting for the screenshots.
                Traverse.Create(env).Field("m_debugTime").SetValue(0.5f);
            }

            GameCamera cam = GameCamera.instance;
            if (cam != null) cam.m_distance = 6f;

            // Closes zones within 3000 m of the player and logs whatever Clear returns, then waits
            // so the removal settles before spawning.
            Line("  old zones closed: " + CorruptZones.Clear(p.transform.position, 3000f));
            yield return new WaitForSecondsRealtime(4f);

            string why;
            // On failure Spawn returns null and fills why; the flag is restored before stopping.
            var go = CorruptZones.Spawn(p.transform.position, 0f, false, out why);
            if (go == null) { Line("  spawn failed: " + why); if (env != null) env.m_debugTimeOfDay = false; yield break; }
            yield return new WaitForSecondsRealtime(3f);
            // Assumes the spawned object carries a CorruptZone component.
            CorruptZone z = go.GetComponent<CorruptZone>();
            Line($"  zone {z.Uid}: level {z.Level}, base radius " +
                $"{z.Base.Min:0}-{z.Base.Max:0} m, area {z.Base.Area:0} m2, " +
                $"need {z.Need}, altar {(z.Altar - z.Base.Center).magnitude:0} m from centre");

            // Monoliths claimed by this zone.
            int marked = 0, corrupt = 0, veins = 0, vcorrupt = 0;
            var monoZdos = new List<ZDO>();
            int last = 0;
            // The iterative query returns false until the scan is done, advancing the cursor in
            // last, so the empty loop collects every matching ZDO within this frame; last must be
            // reset to 0 before each new scan.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_RuneMonolith", monoZdos, ref last)) { }
            foreach (ZDO m in monoZdos)
            {
                // Only ZDOs whose zone key equals this zone's uid are counted, and the corrupt
                // count is a subset of those.
                if (m.GetString(BlightMist.ZoneKey) != z.Uid) continue;
                marked++;
                if (m.GetBool(MonolithRunes.CorruptKey)) corrupt++;
            }

            // Veins claimed by this zone.
            var veinZdos = new List<ZDO>();
            last = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_AzuriteVein", veinZdos, ref last)) { }
            foreach (ZDO v in veinZdos)
            {
                if (v.GetString(BlightMist.ZoneKey) != z.Uid) continue;
                veins++;
                // A KindKey value of 1 is what this log counts as a corrupt vein.
                if (v.GetInt(AzuriteState.KindKey) == 1) vcorrupt++;
            }
            Line($"  claimed: monoliths {marked} (corrupt {corrupt}), veins {veins} (corrupt {vcorrupt})");

            // Stand next to the altar.
            Vector3 gaze = z.Altar + new Vector3(8f, 0f, 0f);
            // Stands 8 m along +x from the altar, lifted 0.3 m above the ground height.
            gaze.y = ZoneSystem.instance.GetGroundHeight(gaze) + 0.3f;
            Move(p, gaze);
            // Unity's overloaded equality makes go compare equal to null once the object is
            // destroyed, so this reports whether the zone survived the move.
            Line("  moved; zone alive " + (go != null));
            yield return new WaitForSecondsRealtime(4f);

            Line("  after wait: player " + (p != null) + ", local " + (Player.m_localPlayer != null) +
                ", zone " + (go != null) + ", live " + CorruptZones.Live.Count);
            // If the player object was replaced, continue with the local player; if the zone
            // object is gone, fall back to the first live zone or stop.
            if (p == null) p = Player.m_localPlayer;
            if (go == null)
            {
                z = CorruptZones.Live.Count > 0 ? CorruptZones.Live[0] : null;
                if (z == null) { if (env != null) env.m_debugTimeOfDay = false; yield break; }
                go = z.gameObject;
            }
            Line($"  inside: {CorruptZones.Inside(p.transform.position)}, until collapse " +
                $"{BlightMist.UntilCollapse(z.Born):0} s, collapse {z.Collapse:0.00}");

            // A vanilla creature spawned inside the zone should be replaced.
            GameObject grey = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"),
                p.transform.position + p.transform.forward * 6f, Quaternion.identity);
            RunicBiomeKin.TwinOf("Boar");
            yield return new WaitForSecondsRealtime(12f);

            // Picks the nearest blighted creature with positive shape depth, meaning inside the
            // zone; squared distances keep the same ordering without a square root.
            int nBlighted = 0;
            Character target = null;
            float best = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || !BlightMist.IsBlighted(c)) continue;
                nBlighted++;
                float d = (c.transform.position - p.transform.position).sqrMagnitude;
                if (d < best && z.Shape.Depth(c.transform.position) > 0f) { best = d; target = c; }
            }
            // The Greydwarf created above reads as null once it has been destroyed, which is
            // logged as replaced.
            Line($"  blighted around: {nBlighted}, vanilla greydwarf replaced: {grey == null}");
            if (target != null)
            {
                Line($"  sample {Utils.GetPrefabName(target.gameObject)}: hp {target.GetMaxHealth():0}, " +
                    $"factor hp {BlightMist.Factor(target, true):0.0#} dmg {BlightMist.Factor(target, false):0.0#}");
                Face(p, target);
            }
            yield return Shot("blight-mobs", 1.5f);

            // Roster of creature kinds mixed into the zone.
            var kinds = new Dictionary<string, int>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || !BlightMist.IsBlighted(c)) continue;
                string n = Utils.GetPrefabName(c.gameObject);
                // TryGetValue leaves k at 0 for a new prefab name, so its first entry stores 1.
                kinds.TryGetValue(n, out int k);
                kinds[n] = k + 1;
            }
            var names = new List<string>();
            foreach (var kv in kinds) names.Add(kv.Key + " x" + kv.Value.ToString());
            Line("  roster: " + string.Join(AgComma, names.ToArray()));

            // The large map with the zone in view.
            if (Minimap.instance != null)
            {
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                Minimap.instance.m_largeZoom = 0.035f;
                yield return Shot("blight-map", 2f);
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            }

            // Outside the dome a hit must not pass.
            if (target != null)
            {
                // The direction from the shape centre to the target is flattened to the ground
                // plane, and Atan2(z, x) turns it into the angle passed to Edge.
                Vector3 dir = (target.transform.position - z.Shape.Center);
                dir.y = 0;
                // The point is pushed 4 m beyond the edge point along that direction; if the
                // target sits directly above the centre the direction is zero and no push happens.
                Vector3 outside = z.Shape.Edge(Mathf.Atan2(dir.z, dir.x)) + dir.normalized * 4f;
                outside.y = ZoneSystem.instance.GetGroundHeight(outside) + 0.3f;
                Vector3 from = p.transform.position;
                Move(p, outside);
                yield return new WaitForSecondsRealtime(0.5f);
                // The target may have unloaded after the move; the player is sent back and the
                // test ends.
                if (target == null)
                {
                    Line("  barrier: target unloaded");
                    Move(p, from);
                    if (env != null) env.m_debugTimeOfDay = false;
                    yield break;
                }
                // A 5-point blunt hit is applied; equal health before and after is read as the
                // barrier blocking it.
                float before = target.GetHealth();
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 5f;
                hit.m_point = target.transform.position;
                hit.SetAttacker(p);
                target.Damage(hit);
                yield return new WaitForSecondsRealtime(0.5f);
                Line($"  barrier: hit from outside {before:0} -> {target.GetHealth():0} (unchanged = blocked)");
                Move(p, from);
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // Standing outside, the zone weakens.
            go.GetComponent<ZNetView>().GetZDO().Set(BlightMist.BornKey,
                (long)(BlightMist.Now - 3d * BlightMist.DayLength) - 1);
            // The birth time written just above is set three day lengths and one more unit in the
            // past, so the collapse reading can move during the wait.
            Vector3 away = p.transform.position;
            // SweepRadius beyond the shape's Max radius along +x puts the player outside the zone.
            Vector3 outpos = z.Shape.Center + new Vector3(z.Shape.Max + SweepRadius, 0, 0);
            outpos.y = ZoneSystem.instance.GetGroundHeight(outpos) + 0.3f;
            Move(p, outpos);
            float before2 = z.Collapse;
            int needBefore = z.NeedNow;
            yield return new WaitForSecondsRealtime(12f);
            Line($"  collapse outside: {before2:0.000} -> {z.Collapse:0.000}, need {needBefore} -> {z.NeedNow}, " +
                $"until collapse {BlightMist.UntilCollapse(z.Born):0}");

            // Back inside: the fall pauses.
            Move(p, away);
            // One second lets the return settle before the baseline is taken; an unchanged value
            // after eight more seconds reads as paused.
            yield return new WaitForSecondsRealtime(1f);
            float before3 = z.Collapse;

            yield return new WaitForSecondsRealtime(8f);
            Line($"  collapse inside (paused): {before3:0.000} -> {z.Collapse:0.000}");

            // Kill one blighted creature and check the kill count.
            string uid = z.Uid;
            int kills0 = 0;
            // Polls Find up to 20 times at 0.5 s, about 10 s, keeping the old z if the uid never
            // resolves; uid is then cleared, so later steps use z.Uid.
            for (int i = 0; i < 20 && BlightMist.Find(uid) == null; i++) yield return new WaitForSecondsRealtime(0.5f);
            z = BlightMist.Find(uid) ?? z;
            go = z.gameObject; uid = null;
            kills0 = z.Kills;
            // Without an earlier target, takes the first blighted creature inside the shape that
            // is not flagged as the warden.
            if (target == null)
                foreach (Character c in Character.GetAllCharacters())
                    if (c != null && BlightMist.IsBlighted(c) && z.Shape.Depth(c.transform.position) > 0
                        && !c.m_nview.GetZDO().GetBool(BlightMist.WardenKey))
                    { target = c; break; }
            if (target != null)
            {
                HitData hit = new HitData();
                // 99999 blunt damage is meant to kill in one hit so the kill counter moves by one.
                hit.m_damage.m_blunt = 99999f;
                hit.m_point = target.transform.position;
                hit.SetAttacker(p);
                target.Damage(hit);
            }
            yield return new WaitForSecondsRealtime(2f);
            Line($"  kills {kills0} -> {z.Kills} / {z.Need}");

            // Fill the zone directly.
            ZNetView zv = go.GetComponent<ZNetView>();
            // Asks for the zone to be filled directly; state 1 afterwards means the warden awaits.
            BlightMist.RequestOp(z.Uid, "fill", 0);
            yield return new WaitForSecondsRealtime(2.5f);
            Line($"  state after fill: {z.State} (1 = warden awaits)");

            // Face the altar.
            Vector3 look = z.Altar - p.transform.position;
            look.y = 0;
            // When the player stands on the altar the flattened vector is near zero, so forward is
            // used instead of an undefined rotation.
            if (look.sqrMagnitude < 0.01f) look = Vector3.forward;
            p.transform.rotation = Quaternion.LookRotation(look);
            p.SetLookDir(look.normalized, 0f);
            yield return Shot("blight-ready", 0.5f);

            BlightAltar.Altar alt = null;
            // The loop keeps the last altar found, so with several present any one may be chosen.
            foreach (var a in UnityEngine.Object.FindObjectsByType<BlightAltar.Altar>(FindObjectsSortMode.None)) alt = a;
            Line("  altar: " + (alt != null) + (alt != null ? " - " + alt.GetHoverText().Replace("\n", " | ") : ""));
            if (alt != null) alt.Interact(p, false, false);
            yield return new WaitForSecondsRealtime(3f);

            Character warden = null;
            // Only characters with a valid network view are read, and the last one carrying the
            // warden flag wins.
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && c.m_nview != null && c.m_nview.IsValid() &&
                    c.m_nview.GetZDO().GetBool(BlightMist.WardenKey)) warden = c;
            Line($"  state {z.State}, warden: " + (warden != null ?
                $"{Utils.GetPrefabName(warden.gameObject)} '{warden.m_name}' hp " +
                $"{warden.GetMaxHealth():0} level {warden.GetLevel()}" : AgNone));
            if (warden != null) Face(p, warden);
            yield return Shot("blight-warden", 1.5f);

            // Defeating the warden closes the zone.
            if (warden != null)
            {
                HitData hit = new HitData();
                // A 10,000,000-point hit defeats the warden, which should close the zone within
                // the wait.
                hit.m_damage.m_blunt = 10000000f;
                hit.m_point = warden.transform.position;
                hit.SetAttacker(p);
                warden.Damage(hit);
            }
            yield return new WaitForSecondsRealtime(6f);

            Line($"  zone gone: {go == null}, live zones {CorruptZones.Live.Count}");
            // Nothing bearing this zone should remain.
            int marked2 = 0;
            monoZdos.Clear();
            last = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_RuneMonolith", monoZdos, ref last)) { }
            // This scan counts a zone key from any zone, not only this one, and prints at most six
            // such monoliths.
            foreach (ZDO m in monoZdos)
                if (m.GetString(BlightMist.ZoneKey) != "") { marked2++; if (marked2 <= 6) Line("    mono left: " + m.GetString(BlightMist.ZoneKey) + " own=" + m.GetBool(BlightMist.OwnKey) + " at " + m.GetPosition()); }
            veinZdos.Clear();
            last = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_AzuriteVein", veinZdos, ref last)) { }
            foreach (ZDO v in veinZdos)
                if (v.GetString(BlightMist.ZoneKey) != "") marked2++;
            // Veins still marked are grouped by zone uid plus whether they are owned by or merely
            // claimed by that zone.
            var tally = new Dictionary<string, int>();
            foreach (ZDO v in veinZdos)
            {
                string zu = v.GetString(BlightMist.ZoneKey);
                if (zu == "") continue;
                tally.TryGetValue(zu + (v.GetBool(BlightMist.OwnKey) ? " own" : " claimed"), out int tn);
                tally[zu + (v.GetBool(BlightMist.OwnKey) ? " own" : " claimed")] = tn + 1;
            }
            foreach (var kv in tally) Line("    vein left: " + kv.Key + " x" + kv.Value.ToString());
            int left = 0;
            var tally2 = new Dictionary<string, int>();
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && BlightMist.IsBlighted(c)) { left++; var n = c.m_nview.GetZDO(); string key = Utils.GetPrefabName(c.gameObject)+" zone="+n.GetString(BlightMist.ZoneKey,"")+" own="+c.m_nview.IsOwner()+" dead="+c.IsDead()+" guard="+(n.GetString("pt_mono_at","")!=""); tally2.TryGetValue(key, out int x); tally2[key]=x+1; }
            foreach (var kv in tally2) Line("    left: " + kv.Key + " x" + kv.Value.ToString());
            Line($"  after close: marked monoliths/veins left {marked2}, blighted creatures left {left}");

            // Restores normal time of day now that the test is complete.
            if (env != null) env.m_debugTimeOfDay = false;
        }
    }
}
