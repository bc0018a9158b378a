/*
 * Runs two self-test coroutines against the blight mist zones and writes the results through Line.
 * BlightStep spawns a zone beside the player and counts the monolith and vein ZDOs tagged with its
 * Uid. It then drives one zone through sampling, screenshots, a barrier hit, forced ageing, a
 * kill, a bar fill, the altar interaction and the warden kill, and finally tallies what is still
 * tagged. BlightSettle1120Step counts failed Ac checks in acBad. It checks that a filled bar moves
 * the zone to Ready, removes every object the mist owns and leaves a creature that walks in
 * afterwards unmarked. Both steps move the player with Move and wait in real time, because zones
 * and creatures change on their own between steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree;

/// <summary> Developer check of the blight Mist chain: a zone is spawned beside the
/// player and measured (base footprint, altar, monoliths and veins claimed), screenshots
/// are taken of the corrupted mobs, the map, the altar and the warden; a hit from outside
/// must be blocked, a kill inside must advance the bar. </summary>
public static partial class SelfTest
{
    // ---- blight chain ------------------------------------------------------

    private static IEnumerator BlightStep(Player p)
    {
        // Pins the time of day to 0.5 through the non-public m_debugTime field, reached with
        // Harmony's Traverse. The debug flag is switched off again wherever this method
        // ends.
        EnvMan env = EnvMan.instance;
        if (env != null)
        {
            env.m_debugTimeOfDay = true;
            Traverse.Create(env).Field("m_debugTime").SetValue(0.5f);
        }

        GameCamera cam = GameCamera.instance;
        if (cam != null)
        {
            cam.m_distance = 6f;
        }

        // Closes any zones within 3000 m and logs how many were closed. The 4 s wait lets them go
        // before a new one is spawned at the same spot.
        Line("  old zones closed: " + CorruptZones.Clear(p.transform.position, 3000f));
        yield return new WaitForSecondsRealtime(4f);
        GameObject zoneGo = CorruptZones.Spawn(p.transform.position, 0f, false, out string failWhy);
        if (zoneGo == null)
        { Line("  spawn failed: " + failWhy); if (env != null) env.m_debugTimeOfDay = false; yield break; }
        yield return new WaitForSecondsRealtime(3f);

        CorruptZone zone = zoneGo.GetComponent<CorruptZone>();
        Line(string.Format("  zone {0}: level {1}, base radius {2:0}-{3:0} m, area {4:0} m2, need {5}, altar {6:0} m from centre",
            zone.Uid, zone.Level, zone.Base.Min, zone.Base.Max, zone.Base.Area, zone.Need, (zone.Altar - zone.Base.Center).magnitude));

        // what the bake claimed
        int altars = 0, altarsOwn = 0, monos = 0, monosCorrupt = 0;
        List<ZDO> found = new List<ZDO>();
        int prev = 0;
        // The iterative query returns false until it has walked every ZDO and moves prev forward
        // on each call, so the empty loop drains it. prev must be reset to 0 before each new scan.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_RuneMonolith", found, ref prev)) { }
        // Only ZDOs whose zone key equals this zone's Uid are counted, so structures claimed by
        // other zones are ignored.
        foreach (ZDO z in found)
            if (z.GetString(BlightMist.ZoneKey, "") == zone.Uid)
            { monos++; if (z.GetBool(MonolithRunes.CorruptKey, false)) monosCorrupt++; }
        List<ZDO> veins = new List<ZDO>();
        int veinShine = 0, veinCorrupt = 0;
        prev = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_AzuriteVein", veins, ref prev)) { }
        foreach (ZDO z in veins)
            if (z.GetString(BlightMist.ZoneKey, "") == zone.Uid)
            { veinShine++; if (z.GetInt(AzuriteState.KindKey, 0) == 1) veinCorrupt++; }
        Line(string.Format("  claimed: monoliths {0} (corrupt {1}), veins {2} (corrupt {3})", monos, monosCorrupt, veinShine, veinCorrupt));

        // stand beside the altar
        Vector3 near = zone.Altar + new Vector3(8f, 0f, 0f);
        // Stands 8 m along +x from the altar. Height is ground plus ArenaBumpsMax so the player is
        // placed above the terrain rather than inside it.
        near.y = ZoneSystem.instance.GetGroundHeight(near) + ArenaBumpsMax;
        Move(p, near);
        Line("  moved; zone alive " + (zoneGo != null));
        yield return new WaitForSecondsRealtime(4f);

        // After the move, the player or the zone object may have been unloaded. Unity's null check
        // reports that here.
        Line("  after wait: player " + (p != null) + ", local " + (Player.m_localPlayer != null) + ", zone " + (zoneGo != null) + ", live " + CorruptZones.Live.Count);
        if (p == null) p = Player.m_localPlayer;
        // If the original zone object is gone, the first live zone replaces it, and the step ends
        // when there is none.
        if (zoneGo == null)
        {
            zone = CorruptZones.Live.Count > 0 ? CorruptZones.Live[0] : null;
            if (zone == null) { if (env != null) env.m_debugTimeOfDay = false; yield break; }
            zoneGo = zone.gameObject;
        }
        Line(string.Format("  inside: {0}, until collapse {1:0} s, collapse {2:0.00}",
            CorruptZones.Inside(p.transform.position), BlightMist.UntilCollapse(zone.Born), zone.Collapse));

        // a vanilla creature as bait, and the blighted creatures around
        GameObject bait = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"),
            p.transform.position + p.transform.forward * 6f, Quaternion.identity);
        RunicBiomeKin.TwinOf("Boar");
        yield return new WaitForSecondsRealtime(GbClear);
        int blighted = 0;
        Character sample = null; float sampleD = float.MaxValue;
        // Counts every blighted creature and keeps the nearest one whose Depth is positive,
        // meaning inside the shape. Squared distances are compared, so no square root is needed.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || !BlightMist.IsBlighted(c)) continue;
            blighted++;
            float d = (c.transform.position - p.transform.position).sqrMagnitude;
            if (d < sampleD && zone.Shape.Depth(c.transform.position) > 0f) { sampleD = d; sample = c; }
        }
        Line(string.Format("  blighted around: {0}, vanilla greydwarf replaced: {1}", blighted, bait == null));
        if (sample != null)
        {
            Line(string.Format("  sample {0}: hp {1:0}, factor hp {2:0.0#} dmg {3:0.0#}",
                Utils.GetPrefabName(sample.gameObject), sample.GetMaxHealth(),
                BlightMist.Factor(sample, true), BlightMist.Factor(sample, false)));
            Face(p, sample, true);
        }
        yield return Shot("blight-mobs", 1.5f);

        // roster of blighted creatures by prefab
        Dictionary<string, int> roster = new Dictionary<string, int>();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || !BlightMist.IsBlighted(c)) continue;
            string n = Utils.GetPrefabName(c.gameObject);
            // TryGetValue leaves nn at 0 for a new prefab, so the first sighting stores 1.
            roster.TryGetValue(n, out int nn); roster[n] = nn + 1;
        }
        List<string> names = new List<string>();
        foreach (KeyValuePair<string, int> kv in roster) names.Add(kv.Key + " x" + kv.Value);
        Line("  roster: " + string.Join(AgComma, names.ToArray()));

        // the large map
        if (Minimap.instance != null)
        {
            // Opens the large map at zoom 0.035 for the screenshot, then returns it to small mode.
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            Minimap.instance.m_largeZoom = 0.035f;
            yield return Shot("blight-map", 2f);
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }

        // the barrier: a hit from outside must be blocked
        if (sample != null)
        {
            // Takes the flattened direction from the centre to the sample, finds the rim at that
            // angle and steps 4 m further out. For example, a sample due east of the centre gives
            // angle 0, so the player lands 4 m east of Edge(0), just outside on the sample's side.
            Vector3 inner = sample.transform.position - zone.Shape.Center; inner.y = 0f;
            Vector3 rimPoint = zone.Shape.Edge(Mathf.Atan2(inner.z, inner.x)) + inner.normalized * 4f;
            rimPoint.y = ZoneSystem.instance.GetGroundHeight(rimPoint) + ArenaBumpsMax;
            Vector3 back         = p.transform.position;
            Move(p, rimPoint);
            yield return new WaitForSecondsRealtime(0.5f);
            // The sample may have unloaded while the player moved away. In that case the player is
            // moved back and the whole step stops.
            if (sample == null) { Line("  barrier: target unloaded"); Move(p, back); if (env != null) env.m_debugTimeOfDay = false; yield break; }
            float before = sample.GetHealth();
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 5f;
            hit.m_point = sample.transform.position;
            hit.SetAttacker(p);
            // A 5-point blunt hit from the outside player. Health is logged before and 0.5 s
            // after, and equal values mean the barrier blocked it.
            sample.Damage(hit);
            yield return new WaitForSecondsRealtime(0.5f);
            Line(string.Format("  barrier: hit from outside {0:0} -> {1:0} (unchanged = blocked)", before, sample.GetHealth()));
            Move(p, back);
            yield return new WaitForSecondsRealtime(0.5f);
        }

        // the collapse grows outside, freezes inside, and fills the bar when it
        // overtakes the need
        zoneGo.GetComponent<ZNetView>().GetZDO().Set(BlightMist.BornKey,
            (long)(BlightMist.Now - 3 * BlightMist.DayLength) - 1);
        Vector3 backFrom = p.transform.position;
        // A point 40 m beyond the shape's Max radius along +x from the centre, which is outside
        // the zone.
        Vector3 outside = zone.Shape.Center + new Vector3(zone.Shape.Max + 40f, 0f, 0f);
        outside.y = ZoneSystem.instance.GetGroundHeight(outside) + ArenaBumpsMax;
        Move(p, outside);
        // Collapse and NeedNow are captured before the GbClear wait so the log shows how they
        // moved while the player was outside.
        float c0 = zone.Collapse;
        int need0 = zone.NeedNow;
        yield return new WaitForSecondsRealtime(GbClear);
        Line(string.Format("  collapse outside: {0:0.000} -> {1:0.000}, need {2} -> {3}, until collapse {4:0}",
            c0, zone.Collapse, need0, zone.NeedNow, BlightMist.UntilCollapse(zone.Born)));

        // Back inside, Collapse is sampled after 1 s and again 8 s later. Equal values show the
        // collapse is paused while the player is inside.
        Move(p, backFrom);
        yield return new WaitForSecondsRealtime(1f);
        float c1 = zone.Collapse;
        yield return new WaitForSecondsRealtime(8f);
        Line(string.Format("  collapse inside (paused): {0:0.000} -> {1:0.000}", c1, zone.Collapse));

        // a kill inside must count toward the bar
        string uid = zone.Uid;
        int n0 = 0;
        while (n0++ < 20 && BlightMist.Find(uid) == null) yield return new WaitForSecondsRealtime(0.5f);
        // Falls back to the old reference if Find still returns null, and re-reads the game object
        // from whichever zone is used.
        zone = BlightMist.Find(uid) ?? zone;
        if (zone == null) { Line("  kill: zone unloaded"); if (env != null) env.m_debugTimeOfDay = false; yield break; }
        zoneGo = zone.gameObject; uid = null;
        int before2 = zone.Kills;
        // Without a sample, takes the first blighted creature inside the shape whose ZDO lacks the
        // warden flag.
        if (sample == null)
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && BlightMist.IsBlighted(c) && zone.Shape.Depth(c.transform.position) > 0 && !c.m_nview.GetZDO().GetBool(BlightMist.WardenKey, false))
                { sample = c; break; }
        if (sample != null)
        {
            HitData kill = new HitData();
            // 99999 blunt damage is meant to kill outright, so Kills should rise by one.
            kill.m_damage.m_blunt = 99999f;
            kill.m_point = sample.transform.position;
            kill.SetAttacker(p);
            sample.Damage(kill);
        }
        yield return new WaitForSecondsRealtime(2f);
        Line(string.Format("  kills {0} -> {1} / {2}", before2, zone.Kills, zone.Need));

        // fill the bar, then the altar summons the warden
        zoneGo.GetComponent<ZNetView>();
        // Asks BlightMist to fill the bar for this Uid. The log expects state 1 once the warden is
        // waiting.
        BlightMist.RequestOp(zone.Uid, "fill", 0);
        yield return new WaitForSecondsRealtime(2.5f);
        Line(string.Format("  state after fill: {0} (1 = warden awaits)", zone.State));

        Vector3 face = zone.Altar - p.transform.position; face.y = 0f;
        // If the player stands on the altar the vector is near zero, so forward is used instead to
        // keep LookRotation valid.
        if (face.sqrMagnitude < 0.01f) face = Vector3.forward;
        p.transform.rotation = Quaternion.LookRotation(face);
        p.SetLookDir(face.normalized, 0f);
        yield return Shot("blight-ready", 0.5f);

        BlightAltar.Altar alter = null;
        // Keeps the last Altar component the search returns.
        foreach (BlightAltar.Altar a in Object.FindObjectsByType<BlightAltar.Altar>(FindObjectsSortMode.None)) alter = a;
        Line("  altar: " + (alter != null) + (alter != null ? " - " + alter.GetHoverText().Replace("\n", " | ") : ""));
        if (alter != null) alter.Interact(p, false, false);
        yield return new WaitForSecondsRealtime(3f);

        Character warden = null;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetBool(BlightMist.WardenKey, false)) warden = c;
        Line(string.Format("  state {0}, warden: {1}", zone.State,
            warden != null ? Utils.GetPrefabName(warden.gameObject) + " '" + warden.m_name + "' hp " + warden.GetMaxHealth().ToString("0") + " level " + warden.GetLevel() : AgNone));
        if (warden != null) Face(p, warden, true);
        yield return Shot("blight-warden", 1.5f);

        if (warden != null)
        {
            HitData k = new HitData();
            // 10,000,000 blunt damage kills the warden. The 6 s wait gives the zone time to close
            // before the leftovers are counted.
            k.m_damage.m_blunt = 10000000f;
            k.m_point = warden.transform.position;
            k.SetAttacker(p);
            warden.Damage(k);
        }
        yield return new WaitForSecondsRealtime(6f);
        Line(string.Format("  zone gone: {0}, live zones {1}", zoneGo == null, CorruptZones.Live.Count));
        int leftMarkers = 0;
        found.Clear(); prev = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_RuneMonolith", found, ref prev)) { }
        // Any monolith still carrying a zone key counts as a leftover. Detail lines stop after the
        // sixth, because the break fires once the count passes 5.
        foreach (ZDO z in found)
            if (z.GetString(BlightMist.ZoneKey, "") != "")
            {
                leftMarkers++;
                Line(string.Format("    mono left: {0} own={1} at {2}", z.GetString(BlightMist.ZoneKey, ""), z.GetBool(BlightMist.OwnKey, false), z.GetPosition()));
                if (leftMarkers > 5) break;
            }
        veins.Clear(); prev = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PT_AzuriteVein", veins, ref prev)) { }
        // Tagged veins are added to the same leftover total without a cap.
        foreach (ZDO z in veins) if (z.GetString(BlightMist.ZoneKey, "") != "") leftMarkers++;
        Dictionary<string, int> veinLeft = new Dictionary<string, int>();
        foreach (ZDO z in veins)
        {
            string cid = z.GetString(BlightMist.ZoneKey, "");
            if (cid == "") continue;
            // Groups leftover veins by zone id plus "own" or "claimed", taken from OwnKey. The key
            // expression is repeated for the write.
            veinLeft.TryGetValue(cid + (z.GetBool(BlightMist.OwnKey, false) ? " own" : " claimed"), out int vn);
            veinLeft[cid + (z.GetBool(BlightMist.OwnKey, false) ? " own" : " claimed")] = vn + 1;
        }
        foreach (KeyValuePair<string, int> kv in veinLeft) Line("    vein left: " + kv.Key + " x" + kv.Value);
        int leftMobs = 0;
        Dictionary<string, int> kvLeft = new Dictionary<string, int>();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || !BlightMist.IsBlighted(c)) continue;
            leftMobs++;
            ZDO z = c.m_nview.GetZDO();
            // Groups leftover blighted creatures by prefab, zone, network ownership and death.
            // guard is true when the ZDO has a non-empty pt_mono_at string.
            string key = Utils.GetPrefabName(c.gameObject) + " zone=" + z.GetString(BlightMist.ZoneKey, "")
                + " own=" + c.m_nview.IsOwner() + " dead=" + c.IsDead() + " guard=" + (z.GetString("pt_mono_at", "") != "");
            kvLeft.TryGetValue(key, out int cn); kvLeft[key] = cn + 1;
        }
        foreach (KeyValuePair<string, int> kv in kvLeft) Line("    left: " + kv.Key + " x" + kv.Value);
        Line(string.Format("  after close: marked monoliths/veins left {0}, blighted creatures left {1}", leftMarkers, leftMobs));

        if (env != null) env.m_debugTimeOfDay = false;
    }

    private static IEnumerator BlightSettle1120Step(Player p)
    {
        // Starts error capture and resets acBad. The final line reports OK only when no Ac check
        // failed.
        ErrStart(); acBad = 0;
        Clear(p);
        Rows();
        yield return ToArena(p);
        CorruptZones.Clear(p.transform.position, 2000f);
        yield return W(2f);
        string why = null;
        // Tries Spawn with the true flag first and falls back to false. why keeps the reason from
        // the last attempt.
        GameObject go = CorruptZones.Spawn(p.transform.position, 0f, true, out why);
        if (go == null)
        {
            go = CorruptZones.Spawn(p.transform.position, 0f, false, out why);
            if (go != null)
            {
                yield return W(3f);
                CorruptZone target = null;
                float bestG = float.MaxValue;
                Vector3 gp = go.transform.position;
                // Picks the live zone whose centre lies nearest the spawned object, skipping zones
                // without a Shape. If none is found, the player goes to the object's own position.
                foreach (CorruptZone z in CorruptZones.Live)
                {
                    if (z == null || z.Shape == null) continue;
                    Vector3 dv = z.Shape.Center - gp;
                    float dq = dv.sqrMagnitude;
                    if (dq < bestG) { bestG = dq; target = z; }
                }
                Vector3 dest = target != null ? target.Shape.Center : gp;
                dest.y = ZoneSystem.instance.GetGroundHeight(dest) + ArenaBumpsMax;
                Move(p, dest);
                yield return W(4f);
            }
        }
        yield return W(3f);
        CorruptZone zone = CorruptZones.At(p.transform.position);
        // At must find a zone at the player's position, and its Uid must not be empty.
        Ac(zone != null && zone.Uid != "", $"the player stands inside a Blight Mist (zones {CorruptZones.Live.Count}; {why})");
        if (zone != null && zone.Uid != "")
        {
            string uid = zone.Uid;
            // Scans every GameObject, inactive ones included, and counts those whose ZDO
            // BlightMist.Owns reports for this uid. It is re-run at each check because the count
            // changes.
            int mistKin()
            {
                int c = 0;
                foreach (GameObject m in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    ZNetView nv = m != null ? m.GetComponent<ZNetView>() : null;
                    if (nv == null || nv.GetZDO() == null) continue;
                    if (BlightMist.PactZone(nv.GetZDO()) == uid) c++;
                }
                return c;
            }
            Vector3 off = Fw(p);
            // Spawns four common mist kin by rotating the Fw offset by 0, 90, 180 and 270 degrees
            // and scaling it by 20, each tagged with this uid.
            for (int k = 0; k < 4; k++)
            {
                GameObject prefab = BlightMist.MistKin(RunicBiomeKin.Slot.Common, 1f);
                if (prefab != null)
                    BlightMist.Spawn(prefab, Ground(p.transform.position + Quaternion.Euler(0, k * 90, 0) * off * 20f),
                        Quaternion.identity, uid, false, 1);
            }
            yield return W(1f);
            int n0 = mistKin();
            // Before the fill, the zone must be in Mist state and own at least the four creatures
            // just spawned.
            Ac(zone.State == BlightMist.Running && n0 >= 4, $"before the bar fills: state {zone.State}, mist creatures {n0}");
            BlightMist.RequestOp(uid, "fill", 0);
            float t = 0f;
            // Polls every 0.5 s for up to 6 s, or 12 polls, and stops early once the state is
            // Ready and no owned object is left.
            while (t < 6f && (zone.State != BlightMist.Ready || mistKin() > 0)) { yield return W(0.5f); t += 0.5f; }
            Ac(zone.State == BlightMist.Ready, $"the bar is full: state {zone.State}");
            Ac(mistKin() == 0, $"every mist creature dissolved: {n0} -> {mistKin()}");
            GameObject skel = ZNetScene.instance.GetPrefab("Skeleton");
            // A Skeleton spawned after the fill, at 15 times the offset, tests whether the settled
            // mist still converts newcomers.
            Character walker = skel != null
                ? Object.Instantiate(skel, Ground(p.transform.position + off * 15f), Quaternion.identity).GetComponent<Character>()
                : null;
            yield return W(8f);
            Ac(mistKin() == 0, $"8 s later the mist has spawned nothing: mist creatures {mistKin()}");
            // Passes only if the skeleton still exists and its ZDO lacks the mob flag.
            Ac(walker != null && !walker.m_nview.GetZDO().GetBool(BlightMist.MobKey, false), "a creature walking in is not turned: " + (walker == null ? "gone" : walker.m_name));
            if (walker != null) ZNetScene.instance.Destroy(walker.gameObject);
        }
        // Closes zones within 2000 m and clears the arena before printing the verdict and the
        // captured errors.
        CorruptZones.Clear(p.transform.position, 2000f);
        Clear(p);
        Rows();
        Line("  blightsettle1120: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
}
