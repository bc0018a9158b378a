/*
 * Runs four checks in one coroutine step. Creatures whose ZDO carries pt.halls.run must ignore the
 * crown while untagged ones still flee it, and a Halls back piece must measure and plug its
 * aperture. A flyer inside a lidded room floating high above must keep under the ceiling, both in
 * the heights InteriorFlyers.Height picks and in its actual flight. Finally, the Halls spawn
 * rosters must hold no Hatchling. Each result goes through Ac, which counts failures in acBad, and
 * the scene objects made for one check are destroyed before the next one starts.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

// Inbox 1119a: Halls creatures do not flee the crown while world creatures do, a back piece
// plugs its own opening, indoor flyers stay under the ceiling, and no drakes spawn in the Halls.
public static partial class SelfTest
{
    // ----- Steps -----
    static IEnumerator Inbox1119aStep(Player p)
    {
        ErrStart();
        acBad = 0;
        Clear(p);
        // An empty row set is applied here and again after the flyer check.
        Rows(System.Array.Empty<Mod>());
        yield return ToArena(p);

        p.SetGodMode(true);
        var fwd = Fw(p);
        // The character list is copied with ToList before any Destroy runs, and every non-player
        // within 60 m is removed so only the two skeletons below are nearby.
        foreach (var c in System.Linq.Enumerable.ToList(Character.GetAllCharacters()))
        {
            if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, p.transform.position) < 60f)
                ZNetScene.instance.Destroy(c.gameObject);
        }
        var skelPrefab = ZNetScene.instance.GetPrefab("Skeleton");
        var side = Vector3.Cross(Vector3.up, fwd);
        // Both skeletons stand 10 m ahead and 6 m to either side, so they start at the same
        // distance from the player.
        var world = Object.Instantiate(skelPrefab, Ground(p.transform.position + fwd * 10f + side * 6f), Quaternion.identity).GetComponent<Character>();
        var hall = Object.Instantiate(skelPrefab, Ground(p.transform.position + fwd * 10f - side * 6f), Quaternion.identity).GetComponent<Character>();
        yield return W(ArenaBumpsMax);

        // ----- 1: the crown -----
        hall.m_nview.GetZDO().Set("pt.halls.run", "inbox1119a");
        Ac(Encounters.Halls.HallsCrown.Unshaken(hall) && !Encounters.Halls.HallsCrown.Unshaken(world),
            $"a Halls creature does not see the crown, a world one does: {Encounters.Halls.HallsCrown.Unshaken(hall)} / {Encounters.Halls.HallsCrown.Unshaken(world)}");

        p.SetCrownMode(true);
        var worldAI = world.GetComponent<MonsterAI>();
        var hallAI = hall.GetComponent<MonsterAI>();
        foreach (var ai in new[] { worldAI, hallAI })
            if (ai != null) { ai.Alert(); ai.SetHuntPlayer(true); ai.m_targetCreature = p; }
        float t0 = Time.time;
        // The world skeleton's farthest and the Halls skeleton's closest distance over the window.
        const float windowS = 4f;
        // Starting distances seed the trackers: hFar only ever takes the minimum for the hall
        // skeleton and wFar the maximum for the world one.
        float wRun = Vector3.Distance(world.transform.position, p.transform.position);
        float hRun = Vector3.Distance(hall.transform.position, p.transform.position);
        float hFar = hRun;
        float wFar = wRun;
        // Sampled every 0.25 s over 4 s, 16 samples; a lost target is reset to the player on each
        // tick.
        for (float t = 0f; t < windowS; t += 0.25f)
        {
            yield return W(0.25f);
            foreach (var ai in new[] { worldAI, hallAI })
                if (ai != null && ai.m_targetCreature == null) ai.m_targetCreature = p;
            if (hall != null) hFar = Mathf.Min(hFar, Vector3.Distance(hall.transform.position, p.transform.position));
            if (world != null) wFar = Mathf.Max(wFar, Vector3.Distance(world.transform.position, p.transform.position));
        }

        // The verdict rests on m_lastFlee being later than t0, the crown switch-on time; the
        // distances are only logged.
        bool worldFled = worldAI != null && worldAI.m_lastFlee > t0;
        bool hallFled = hallAI != null && hallAI.m_lastFlee > t0;
        p.SetCrownMode(false);
        Line($"  info crown: world skeleton {wRun:0.0} -> farthest {wFar:0.0} m, Halls skeleton {hRun:0.0} -> closest {hFar:0.0} m");
        Ac(worldFled, $"crowned: a world skeleton flees (its AI ran Flee: {worldFled})");
        Ac(!hallFled, $"crowned: a Halls skeleton does not flee (its AI ran Flee: {hallFled})");
        if (world != null) ZNetScene.instance.Destroy(world.gameObject);
        if (hall != null) ZNetScene.instance.Destroy(hall.gameObject);
        yield return W(ArenaBumpsMax);

        // ----- 2: the opening's own back face -----
        var door = new GameObject("PT_Inbox1119a_Door");
        door.transform.position = Ground(p.transform.position + fwd * 6f);
        door.transform.rotation = Quaternion.LookRotation(fwd);
        // The back piece is built under the door's transform, which faces fwd.
        var back = Encounters.Halls.HallsProp.Make(null, door.transform, Encounters.Halls.PropKind.Back, 0, 0,
            Vector3.zero, 0f, null, new Vector3(2.8f, 3f, 0.25f), 1f);
        var leafOnly = back.GetComponent<Encounters.Halls.HallsDoor>();
        // A 2 m wide, 3 m high aperture, narrower than the 2.8 m piece, is the opening the plug
        // must close.
        leafOnly.Aperture = new Vector3(2f, 3f, 0f);
        float waited = 0f;
        // Polls every 0.1 s for up to 4 s, about 40 polls; a timeout falls through to the assert,
        // which then fails on Built.
        while (waited < 4f && !leafOnly.Built)
        {
            yield return W(0.1f);
            waited += 0.1f;
        }
        yield return W(0.2f);
        var plug = leafOnly.PlugBounds;
        Ac(leafOnly.Built && plug.HasValue, $"the opening is measured and plugged: built {leafOnly.Built}, plug {plug.HasValue}");
        if (plug.HasValue)
        {
            // The plug must be at least 3.65 m tall, 0.65 m above the 3 m opening.
            Ac(plug.Value.size.y >= 3.65f,
                $"the plug reaches over the lintel: {plug.Value.size.y:0.00} m for a 3 m opening");
            // The ray starts 1.5 m right of and 2 m in front of the piece, at ArenaFlat height,
            // and travels 4 m forward on the piece layer; against a 1 m half-width that point is
            // 0.5 m past the jamb, and only a collider under the piece counts.
            bool shut = Physics.Raycast(back.transform.position + back.transform.right * 1.5f
                + Vector3.up * ArenaFlat - back.transform.forward * 2f, back.transform.forward,
                out var hit, 4f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore)
                && hit.collider.transform.IsChildOf(back.transform);
            Ac(shut, $"0.5 m past the jamb the way is shut: {(shut ? hit.collider.name : "open")}");
            var centre = Physics.Raycast(back.transform.position + Vector3.up * ArenaFlat
                - back.transform.forward * 2f, back.transform.forward, out var mid, 4f,
                LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore)
                && mid.collider.transform.IsChildOf(back.transform);
            Ac(centre, "the middle of the opening is shut");
        }
        Object.Destroy(door);
        yield return W(0.2f);

        door = null;
        back = null;
        leafOnly = null;

        // ----- 3: a flyer in a lidded room high above the player -----
        var origin = p.transform.position + Vector3.up * 3500f;
        var roomRoot = GameObject.CreatePrimitive(PrimitiveType.Cube);
        roomRoot.name = "PT_Inbox1119a_Floor";
        roomRoot.transform.position = origin;
        roomRoot.transform.localScale = new Vector3(40f, 1f, 40f);
        var roomCeil = GameObject.CreatePrimitive(PrimitiveType.Cube);
        roomCeil.name = "PT_Inbox1119a_Ceiling";
        roomCeil.transform.position = origin + Vector3.up * 7.5f;
        roomCeil.transform.localScale = new Vector3(40f, 1f, 40f);
        // Each slab is a unit cube scaled to 1 m thick, so the floor top is origin + 0.5 and the
        // ceiling bottom origin + 7.5 - 0.5 = 7, leaving a 6.5 m room.
        float floorTop = origin.y + 0.5f, ceilBottom = origin.y + 7f;

        GameObject flyerPrefab = null;
        // Bat is tried first, and Deathsquito only if no Bat prefab is found.
        foreach (var name in new[] { "Bat", "Deathsquito" })
        {
            flyerPrefab = ZNetScene.instance.GetPrefab(name);
            if (flyerPrefab != null) break;
        }
        if (flyerPrefab != null)
        {
            var flyer = Object.Instantiate(flyerPrefab, origin + Vector3.up * 3f, Quaternion.identity).GetComponent<Character>();
            yield return W(0.5f);
            var probe = flyer.GetComponent<BaseAI>();
            var sampled = new System.Collections.Generic.List<float>();
            // Twenty random targets within 8 m on each horizontal axis at the flyer's height;
            // every returned height must lie strictly between floor top and ceiling bottom.
            for (int i = 0; i < 20; i++)
                sampled.Add(InteriorFlyers.Height(probe, flyer.transform.position, flyer.transform.position
                    + new Vector3(Random.Range(-8f, 8f), 0f, Random.Range(-8f, 8f))));
            Ac(sampled.All(y => y > floorTop && y < ceilBottom),
                $"an indoor spot lies between floor and ceiling: {sampled.Min() - floorTop:0.0}-{sampled.Max() - floorTop:0.0} m over a {ceilBottom - floorTop:0} m room");

            // an idle flyer still flies, and stays under the ceiling
            float peak = flyer.transform.position.y;
            float clear = 0f, flying = 0f;
            // clear adds time only while IsFlying is true, and flying adds all elapsed time; the
            // loop ends early if the flyer is gone.
            for (float t = 0f; t < GbClear && flyer != null; t += 0.25f)
            {
                yield return W(0.25f);
                if (flyer == null) break;
                peak = Mathf.Max(peak, flyer.transform.position.y);
                if (flyer.IsFlying()) clear += 0.25f;
                flying += 0.25f;
            }
            // Passes with more than 2 s of flight and a peak at least ArenaBumpsMax under the
            // ceiling bottom.
            Ac(flyer != null && clear > 2f && peak < ceilBottom - ArenaBumpsMax,
                $"an idle {flyerPrefab.name} flies under the ceiling for 12 s: highest {peak - floorTop:0.0} m"
                + $" of {ceilBottom - floorTop:0} (flying {clear:0} s)");
            if (flyer != null) ZNetScene.instance.Destroy(flyer.gameObject);
        }
        else Ac(false, "no flyer prefab");

        Object.Destroy(roomRoot);
        Object.Destroy(roomCeil);

        p.SetGodMode(false);
        Clear(p);
        Rows(System.Array.Empty<Mod>());

        // ----- 4: the Halls rosters -----
        bool hatchInCommon = Encounters.HallMaps.HallMapSpawns.AllPrefabs().Contains("Hatchling");
        Ac(!hatchInCommon && !Encounters.HallMaps.HallMapSpawns.Of(Encounters.Halls.Theme.Mountain).Common.Contains("Hatchling"),
            "no drakes in the Halls rosters (owner 19.11)");

        Line($"  inbox1119a: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
    }
}
