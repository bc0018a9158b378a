using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>Walks the local player to `to` along the navmesh within `max` seconds and reports the outcome through `res`.
    /// With `direct` it walks straight at the target when no path is found.</summary>
    static IEnumerator HmWalk(HallMapRun run, Vector3 to, float max, Action<bool, string> res, bool keepBag = false, bool direct = false)
    {
        Player me = Player.m_localPlayer;
        List<Vector3> path = new();
        bool got = false;

        if (!keepBag)
            HmDropLoot(me);
        if (!keepBag)
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (d != null && run.InGrid(d.transform.position))
                {
                    ZNetView z = d.GetComponent<ZNetView>();
                    // Ownership is claimed first because only the owner of a networked object may
                    // destroy it.
                    if (z != null && z.IsValid()) { z.ClaimOwnership(); ZNetScene.instance.Destroy(d.gameObject); }
                }
        // A full stamina bar keeps running from being cut short by exhaustion during the walk.
        me.AddStamina(9999f);

        float t = 0;
        // The navmesh may not be built yet for freshly loaded rooms, so the path is retried every
        // half second for up to 15 s.
        while (t < 15f && !got)
        {
            got = Pathfinding.instance.GetPath(me.transform.position, to, path, Pathfinding.AgentType.Humanoid, true, true, false);
            if (!got) yield return W(0.5f);
            t += 0.5f;
        }
        if (!got && direct)
        {
            PlayerController pc0 = me.GetComponent<PlayerController>();
            // The controller is disabled so player input does not override the scripted controls;
            // the finally block turns it back on even if the coroutine is stopped.
            if (pc0 != null) pc0.enabled = false;
            t = Time.time;
            try
            {
                while (Time.time - t < max)
                {
                    me = Player.m_localPlayer;
                    if (me == null) break;
                    Vector3 dv = to - me.transform.position; dv.y = 0;
                    if (dv.magnitude < 1f) break;
                    me.SetLookDir(dv.normalized);
                    me.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
                    yield return null;
                }
            }
            finally
            {
                // Zeroed controls stop the last forward input from carrying on after the walk
                // ends.
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                if (pc0 != null) pc0.enabled = true;
            }
            // The arrival test uses 1.5 m, looser than the 1 m stop distance in the loop, so a
            // walk that stopped close enough still passes.
            Vector3 left = to - Player.m_localPlayer.transform.position; left.y = 0;
            res(left.magnitude < 1.5f, (left.magnitude < 1.5f ? "walked straight (no navmesh path)" : "straight walk stopped")
                + string.Format(" at {0:0.0}", run.Local(Player.m_localPlayer.transform.position)));
            yield break;
        }
        if (!got)
            { res(false, string.Format("no full navmesh path from {0:0} to {1:0}", run.Local(me.transform.position), run.Local(to))); yield break; }

        Line(string.Format("    walk plan: {0} corners {1}{2}", path.Count,
            string.Join(" > ", path.Take(8).Select(q => run.Local(q).ToString("0"))), path.Count > 8 ? " ..." : ""));

        PlayerController pc = me.GetComponent<PlayerController>();
        if (pc != null) pc.enabled = false;
        int i = 1, recover = 0;
        // The stuck check runs every 2.5 s; moving less than 1 m flat between two checks counts as
        // one strike, and two strikes in a row (about 5 s) trigger a recovery.
        float t0 = Time.time, check = Time.time + 2.5f;
        Vector3 last = me.transform.position;
        int stuck = 0;
        string fail = null;
        try
        {
            while (i < path.Count && Time.time - t0 < max)
            {
                me = Player.m_localPlayer;
                if (me == null || me.IsDead()) { fail = "the character died"; break; }
                Vector3 d = path[i] - me.transform.position; d.y = 0;
                // A corner counts as reached within LumShare metres on the flat, so height
                // differences never block progress.
                if (d.magnitude < LumShare) { i++; continue; }

                // Aim a little ahead along the current leg rather than straight at its corner.
                Vector3 look = d;
                Vector3 prev = path[i - 1];
                Vector3 leg = path[i] - prev; leg.y = 0;
                float len = leg.magnitude;
                if (len > 0.5f)
                {
                    Vector3 dir = leg / len;
                    Vector3 rel = me.transform.position - prev; rel.y = 0;
                    // Clamping keeps the projection on the leg, so a player behind the previous
                    // corner or past the next one aims within the leg, never beyond either end.
                    float along = Mathf.Clamp(Vector3.Dot(rel, dir), 0f, len);
                    // Example: a 10 m leg with the player 4 m along aims at the point 5.5 m along,
                    // and the Min stops the aim at the corner itself near the end.
                    Vector3 ahead = prev + dir * Mathf.Min(len, along + 1.5f) - me.transform.position;
                    ahead.y = 0;
                    // 0.04 is 0.2 m squared; a shorter offset would give an unstable look
                    // direction, so the plain corner direction is kept.
                    if (ahead.sqrMagnitude > 0.04f) look = ahead;
                }
                me.SetLookDir(look.normalized);
                me.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
                // Dropping more than 3 m below the run root means the player left the map floor,
                // so the walk ends as a failure.
                if (me.transform.position.y < run.Root.y - 3f)
                    { fail = string.Format("fell at {0:0}", run.Local(me.transform.position)); break; }

                if (Time.time > check)
                {
                    check = Time.time + 2.5f;
                    if (HallsRooms.Flat(me.transform.position, last) < 1f)
                    {
                        if (++stuck >= 2)
                        {
                            // At most three recoveries per walk; the fourth snag ends the walk
                            // with the stuck report below.
                            if (recover++ < 3)
                            {
                                // Back off, then step aside (alternating sides, hopping on the third try) and plan again.
                                me.SetLookDir(d.normalized);
                                for (float b = 0; b < 0.4f; b += Time.deltaTime)
                                { me.SetControls(Vector3.back, false, false, false, false, false, false, false, false, false, false, false); yield return null; }
                                for (float b = 0; b < 0.5f; b += Time.deltaTime)
                                { me.SetControls(recover % 2 == 0 ? Vector3.right : Vector3.left,
                                    false, false, false, false, false, false, recover == 3 && b < 0.05f, false, false, false, false); yield return null; }
                                // Re-planning overwrites path in place and restarts at corner 1; a
                                // plan with fewer than two corners is treated as a failed
                                // recovery.
                                if (Pathfinding.instance.GetPath(me.transform.position, to, path, Pathfinding.AgentType.Humanoid, true, true, false) && path.Count >= 2)
                                {
                                    i = 1; stuck = 0;
                                    last = me.transform.position;
                                    Line(string.Format("    walk: re-planned at {0:0.0} (snag {1}): {2}", run.Local(me.transform.position), recover,
                                        string.Join(" > ", path.Take(6).Select(q => run.Local(q).ToString("0")))));
                                    continue;
                                }
                            }
                            fail = string.Format("stuck at {0:0.0} (corner {1}/{2}, next {3}, encumbered {4}, stagger {5})",
                                run.Local(me.transform.position), i, path.Count,
                                i < path.Count ? run.Local(path[i]).ToString("0.0") : "-", me.IsEncumbered(), me.IsStaggering());
                            break;
                        }
                    }
                    else stuck = 0;
                    last = me.transform.position;
                }
                yield return null;
            }
        }
        finally
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            if (pc != null) pc.enabled = true;
        }
        // Success needs both no failure message and every corner reached; running out of time
        // without a failure is reported as a timeout.
        res(fail == null && i >= path.Count, fail ?? (i < path.Count
            ? string.Format("timeout at {0:0} ({1}/{2})", run.Local(Player.m_localPlayer.transform.position), i, path.Count)
            : string.Format("walked {0} corners in {1:0.0} s", path.Count, Time.time - t0)));
    }


    /// <summary>Teleports the player into the map's lobby, remembering where he came from, and hands over the run once he stands in it.</summary>
    static IEnumerator HmEnterLobby(Player p, HallMap m, Action<HallMapRun> got)
    {
        ZDO rec = HallMapDemo.FindRecord(m.Id);
        if (rec == null) { got(null); yield break; }
        Vector3 at = HallMapRun.LobbySpawn(rec);
        // The entry position is stored on the player so the lobby exit can send him back to where
        // he came from.
        p.m_customData["pt.halls.out"] = Grave.EncodePosition(p.transform.position);
        // TeleportTo can refuse while another teleport is under way, so it is retried every half
        // second for up to 8 s.
        for (float t0 = 0; t0 < 8f && !Player.m_localPlayer.TeleportTo(at, Quaternion.identity, true); t0 += 0.5f)
            yield return W(0.5f);
        HallMapRunDeath.Arrive(at);
        // The run is handed over only after the teleport finished and the player stands inside the
        // lobby of his own run.
        yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting()
            && HallMapRun.Mine != null && HallMapRun.Mine.InLobby(Player.m_localPlayer.transform.position), SweepRadius);
        got(HallMapRun.Mine);
    }

    /// <summary>The map props of the given kind that belong to this run.</summary>
    static List<HallMapProp> HmProps(HallMapRun run, HmKind k)
        => UnityEngine.Object.FindObjectsByType<HallMapProp>(FindObjectsSortMode.None).Where(x => x.Run == run && x.Kind == k).ToList();

    /// <summary>Picks a pickable and opens a chest near a spot and checks that both give what they should.</summary>
    static IEnumerator HmLiveCheck(HallMapRun run, Vector3 near, float r, string where)
    {
        Player me = Player.m_localPlayer;
        Clear(me);
        List<Pickable> pk = UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)
            .Where(x => Vector3.Distance(x.transform.position, near) < r).ToList();
        List<Container> chests = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
            .Where(x => Vector3.Distance(x.transform.position, near) < r).ToList();
        Line($"  live things near {where}: {pk.Count} pickable(s) [{string.Join(AgComma, pk.Take(6).Select(x => Utils.GetPrefabName(x.gameObject)))}], {chests.Count} chest(s)");

        if (pk.Count > 0)
        {
            Pickable x = pk[0];
            int before = me.GetInventory().GetAllItems().Sum(i => i.m_stack);
            x.Interact(me, false, false);
            yield return W(1.5f);
            int drop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d != null && Vector3.Distance(d.transform.position, x.transform.position) < 3f);
            int after = me.GetInventory().GetAllItems().Sum(i => i.m_stack);
            // A null pickable counts as picked, since picking may remove the object.
            bool done = x == null || x.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_picked);
            // Picked loot may land in the bag or on the ground within 3 m, so either one counts as
            // a yield.
            Ac(done && (after > before || drop > 0),
                $"{where}: a pickable picks as in the game ({Utils.GetPrefabName(x.gameObject)}: picked {done}, got {after - before} into the bag, {drop} on the ground) and stays picked (respawn {x.m_respawnTimeMinutes} min)");
        }
        if (chests.Count > 0)
        {
            Container c = chests[0];
            c.Interact(me, false, false);
            yield return W(2f);
            int n = c.GetInventory().NrOfItems();
            // The chest must hold items and carry the fill flag, so an empty chest or one filled
            // some other way fails.
            Ac(n > 0 && c.m_nview.GetZDO().GetBool("pt.hmap.filled"), $"{where}: a chest of the cell opens and holds the room's reward ({Utils.GetPrefabName(c.gameObject)}: {n} stack(s))");
            // Opening the chest shows the inventory screen; hiding it keeps later steps from
            // running with the screen open.
            InventoryGui.instance?.Hide();
        }
    }

    /// <summary>The pieces the halls layouts name (into `keys`), and the sets among them the game does not resolve as prefabs.</summary>
    static List<string> HmSourceNames(out HashSet<string> keys)
    {
        keys = new HashSet<string>();
        HashSet<string> theirs = new();
        foreach (string rn in typeof(Layout).Assembly.GetManifestResourceNames())
        {
            // Only embedded halls layout text files are read; the resource prefix and the ".txt"
            // ending are cut off to get the layout name.
            if (!rn.StartsWith("PassiveTree.encounter.layout.halls-", StringComparison.Ordinal) || !rn.EndsWith(".txt", StringComparison.Ordinal)) continue;
            Layout lay = Layout.Get(rn.Substring("PassiveTree.encounter.layout.".Length, rn.Length - "PassiveTree.encounter.layout.".Length - 4));
            if (lay == null) continue;
            foreach (Layout.Part x in lay.Parts)
            {
                // Names starting with '~' are skipped and never added to keys.
                string p = x.Prefab; if (string.IsNullOrEmpty(p) || p[0] == '~') continue;
                keys.Add(p);
                // A name like "!set/piece" adds only "set" to the result; with no '/' past the
                // first character, nothing is added.
                if (p[0] == '!') { int i = p.IndexOf('/'); if (i > 1) theirs.Add(p.Substring(1, i - 1)); }
                else if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(p) == null) theirs.Add(p);
            }
        }
        return theirs.ToList();
    }

    /// <summary>Loads the dungeon rooms and locations with these names and keeps them until released.</summary>
    static int HmHoldForeign(List<string> names)
    {
        // Whatever was held before is released first, so repeated calls do not stack loads.
        HmReleaseForeign();
        DungeonDB db = DungeonDB.instance;
        ZoneSystem zs = ZoneSystem.instance;
        foreach (string n in names)
        {
            try
            {
                // Rooms are looked up by the stable hash of the name; a location is tried only
                // when no valid room matches.
                DungeonDB.RoomData r = db != null ? db.GetRoom(n.GetStableHashCode()) : null;
                if (r != null && r.m_prefab.IsValid)
                {
                    r.m_prefab.Load();
                    DungeonDB.RoomData x = r;
                    // A local copy is captured so each release action refers to its own prefab
                    // reference.
                    hmForeign.Add(() => x.m_prefab.Release());
                    continue;
                }
                if (zs != null && zs.m_locations != null)
                    foreach (ZoneSystem.ZoneLocation z in zs.m_locations)
                        if (z?.m_prefabName == n && z.m_prefab.IsValid)
                        {
                            z.m_prefab.Load();
                            ZoneSystem.ZoneLocation x = z;
                            hmForeign.Add(() => x.m_prefab.Release());
                            break;
                        }
            }
            catch (Exception e) { Line("  hold " + n + ": " + e.Message); }
        }
        // The count covers every hold now kept, which may be fewer than the names given when some
        // are not found.
        return hmForeign.Count;
    }

    static int HmReleaseForeign()
    {
        int n = hmForeign.Count;
        // Failures on release are ignored so every remaining reference is still released and the
        // list is always emptied.
        foreach (Action a in hmForeign) { try { a(); } catch { } }
        hmForeign.Clear();
        return n;
    }

    /// <summary>
    /// Particle, line and trail renderers and disabled renderers are left out of the material
    /// checks.
    /// </summary>
    static bool HmSkip(Renderer r) => r == null || r is ParticleSystemRenderer or LineRenderer or TrailRenderer || !r.enabled;

    /// <summary>The shader of every material the renderers under root draw now.</summary>
    static Dictionary<Renderer, string[]> HmLooks(Transform root)
    {
        Dictionary<Renderer, string[]> look = new();
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            if (!HmSkip(r)) look[r] = r.sharedMaterials.Select(m => m == null ? "" : m.shader == null ? "?" : m.shader.name).ToArray();
        return look;
    }

    /// <summary>The path of t below root, one '/' per level.</summary>
    static string HmRel(Transform root, Transform t)
    {
        List<string> pa = new();
        for (Transform c = t; c != null && c != root; c = c.parent) pa.Add(c.name);
        pa.Reverse();
        return string.Join("/", pa);
    }

    /// <summary>Material faults of the pieces under root: lost materials, error or unsupported shaders,
    /// shaders that changed since `before`, and shaders that differ from the game's own prefab.</summary>
    static List<string> HmMatFaults(Transform root, HashSet<string> keys, Dictionary<Renderer, string[]> before, out int seen, out int matched)
    {
        List<string> bad = new();
        int n = 0, cmp = 0;
        void Part(Transform part)
        {
            GameObject prefab = Decor.Resolve(part.name);
            foreach (Renderer r in part.GetComponentsInChildren<Renderer>(true))
            {
                if (HmSkip(r)) continue;
                n++;
                Renderer twin = null;
                if (prefab != null)
                {
                    string rel = HmRel(part, r.transform);
                    // An empty path means the renderer sits on the part itself, so the prefab root
                    // is its twin.
                    Transform t = rel.Length == 0 ? prefab.transform : prefab.transform.Find(rel);
                    // The twin is found by the same child path and renderer type; a renamed or
                    // moved child has no twin and is not compared.
                    twin = t != null ? t.GetComponent(r.GetType()) as Renderer : null;
                }
                Material[] mine = r.sharedMaterials;
                Material[] theirs = twin != null ? twin.sharedMaterials : null;
                if (theirs != null) cmp++;
                string[] was = before != null && before.TryGetValue(r, out string[] b) ? b : null;
                for (int j = 0; j < mine.Length; j++)
                {
                    Material m = mine[j];
                    string at = part.name + (r.transform != part ? "/" + HmRel(part, r.transform) : "") + "[" + j + "]";
                    string initial = was != null && j < was.Length ? was[j] : null;
                    Material orig = theirs != null && j < theirs.Length ? theirs[j] : null;
                    if (m == null)
                    {
                        // An empty slot is a fault only if it held a material before or the game's
                        // prefab has one there.
                        if (!string.IsNullOrEmpty(initial) || orig != null) bad.Add(at + ": material gone (was " + (initial ?? orig.shader?.name) + ")");
                        continue;
                    }
                    Shader s = m.shader;
                    if (s == null || s.name == "Hidden/InternalErrorShader") bad.Add(at + ": " + m.name + " draws with the error shader");
                    else if (!s.isSupported) bad.Add(at + ": " + m.name + " shader " + s.name + " not drawable here");
                    else if (initial != null && initial != s.name) bad.Add(at + ": shader changed " + initial + " -> " + s.name);
                    else if (orig != null && orig.shader != null && orig.shader.name != s.name
                        && !(m.name.EndsWith(" (mac)", StringComparison.Ordinal) && !orig.shader.isSupported)
                        && !(orig.shader.name == "Standard" && s.isSupported)) bad.Add(at + ": " + m.name + " shader " + s.name + ", the game's prefab draws it with " + orig.shader.name);
                }
            }
        }
        void Walk(Transform t)
        {
            // A named piece is checked as a whole; its children are not searched for further
            // pieces.
            if (keys.Contains(t.name)) { Part(t); return; }
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
        }
        if (root != null) Walk(root);
        seen = n; matched = cmp;
        return bad;
    }
}
