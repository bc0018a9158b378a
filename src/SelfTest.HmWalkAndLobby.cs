/*
 * in-game test helpers for hall map runs: a coroutine walks the local player along a planned route
 * with snag recovery, another teleports into a map's lobby, and lookups find a run's props. the
 * layout files embedded in the assembly give the set of part names and the source prefabs the
 * scene lacks; those sources can be loaded and held, then released as a batch through the shared
 * hmForeign list. the material check takes a shader snapshot from HmLooks, then compares each
 * keyed part's renderers against that snapshot and against the game's prefab of the same name.
 * HmHoldForeign must run before HmReleaseForeign has anything to return.
 */
namespace PassiveTree;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class SelfTest
{
  // walks the local player along a navmesh path to the target and reports the outcome through res. with direct, a
  // target no path reaches is walked to in a straight line instead.
  private static IEnumerator HmWalk(HallMapRun run, Vector3 to, float max, System.Action<bool, string> res,
    bool keepBag = false, bool direct = false)
  {
    var me = Player.m_localPlayer;
    var path = new List<Vector3>();
    var got = false;

    if (!keepBag) HmDropLoot(me);

    // loose items lying in the grid go too
    if (!keepBag)
    {
      // only drops inside the run's grid with a valid network view are removed; other drops in the
      // scene stay.
      foreach (var drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
      {
        if (drop == null || !run.InGrid(drop.transform.position)) continue;

        var nv = drop.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) continue;

        nv.ClaimOwnership();
        ZNetScene.instance.Destroy(drop.gameObject);
      }
    }

    // the walk holds the run flag the whole way, so stamina is filled first to keep a long walk
    // from stalling.
    me.AddStamina(9999f);

    // the planner works from loaded zones, so the path is retried for a while before giving up.
    for (float t = 0f; t < 15f; t += 0.5f)
    {
      // up to 30 attempts, 0.5 s apart, before the path counts as missing.
      got = Pathfinding.instance.GetPath(me.transform.position, to, path,
        Pathfinding.AgentType.Humanoid, true, true);
      if (got) break;

      yield return W(0.5f);
    }

    // no path: walk straight at the target with the controls and stop at its margin.
    if (!got && direct)
    {
      // the finally block zeroes the controls and re-enables the controller however the loop ends:
      // reached within 1 m, out of time, or no local player.
      var theirPc = me.GetComponent<PlayerController>();
      if (theirPc != null) theirPc.enabled = false;
      var t4 = Time.time;
      try
      {
        while (Time.time - t4 < max)
        {
          me = Player.m_localPlayer;
          if (me == null) break;

          var goal = to - me.transform.position;
          goal.y = 0f;
          if (goal.magnitude < 1f) break;

          me.SetLookDir(goal.normalized);
          me.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
          yield return null;
        }
      }
      finally
      {
        if (Player.m_localPlayer != null) Player.m_localPlayer.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        if (theirPc != null) theirPc.enabled = true;
      }

      // success uses 1.5 m, looser than the 1 m stop margin, so a player who stopped at 1.2 m
      // still passes.
      if (Player.m_localPlayer == null) { res(false, "straight walk stopped: no local player"); yield break; }
      var gap = to - Player.m_localPlayer.transform.position;
      gap.y = 0f;
      res(gap.magnitude < 1.5f,
        (gap.magnitude < 1.5f ? "walked straight (no navmesh path)" : "straight walk stopped") +
        $" at {run.Local(Player.m_localPlayer.transform.position):0.0}");
      yield break;
    }
    if (!got) { res(false, $"no full navmesh path from {run.Local(me.transform.position):0} to {run.Local(to):0}"); yield break; }

    Line("    walk plan: " + path.Count + " corners " +
      string.Join(" > ", path.Take(8).Select(q => run.Local(q).ToString("0"))) + (path.Count > 8 ? " ..." : ""));

    // steer the corners by hand with the player controller disabled for the walk.
    var pc = me.GetComponent<PlayerController>();
    if (pc != null) pc.enabled = false;
    // path[0] is the start point, so steering begins at corner 1 and path[i - 1] is always the
    // start of the current segment.
    var i = 1;
    var recover = 0;
    var t0 = Time.time;
    // every 2.5 s the horizontal distance moved since the last check is measured; two slow windows
    // in a row (about 5 s) count as a snag.
    var check = Time.time + 2.5f;
    var last = me.transform.position; var stuck = 0;
    string fail = null;
    var lowest = me.transform.position.y;
    try
    {
      while (i < path.Count)
      {
        if (Time.time - t0 >= max) break;

        me = Player.m_localPlayer;
        if (me == null || me.IsDead()) { fail = "the character died"; break; }

        var dir = path[i] - me.transform.position;
        dir.y = 0f;
        // a corner within LumShare on the flat counts as reached, and the loop moves on without
        // steering this frame.
        if (dir.magnitude < LumShare) { i++; continue; }

        // aim 1.5 m ahead along the current segment rather than straight at its corner.
        var move = dir.normalized;
        {
          var seg = path[i] - path[i - 1];
          seg.y = 0f;
          var slen = seg.magnitude;
          if (slen > 0.5f)
          {
            var u = seg / slen;
            var along = me.transform.position - path[i - 1]; along.y = 0f;
            // example: a 10 m segment with the player projected 4 m along it gives an aim point
            // 5.5 m along; at 9 m it clamps to the corner itself. an aim closer than 0.2 m falls
            // back to the raw corner direction.
            var a = Mathf.Clamp(Vector3.Dot(along, u), 0f, slen);
            var aim = path[i - 1] + u * Mathf.Min(slen, a + 1.5f) - me.transform.position;
            aim.y = 0f;
            if (aim.sqrMagnitude > 0.04f) move = aim.normalized;
          }
        }
        me.SetLookDir(move.normalized);
        me.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
        lowest = Mathf.Min(lowest, me.transform.position.y);

        // dropping more than 3 m below the run root ends the walk as a fall.
        if (me.transform.position.y < run.Root.y - 3f)
        {
          fail = $"fell at {run.Local(me.transform.position):0}";
          break;
        }

        if (Time.time > check)
        {
          check = Time.time + 2.5f;
          if (HallsRooms.Flat(me.transform.position, last) < 1f)
          {
            if (++stuck >= 2)
            {
              // the old recover value is tested, so snags 1 to 3 get recoveries and the fourth
              // fails; in the sidestep loop recover is 1, 2, 3, which gives left, right, then left
              // with a jump in the first 0.05 s.
              if (recover++ >= 3) { fail = $"stuck at {run.Local(me.transform.position):0.0} (corner {i}/{path.Count}, next {(i < path.Count ? run.Local(path[i]).ToString("0.0") : "-")}, encumbered {me.IsEncumbered()}, stagger {me.IsStaggering()})"; break; }

              // back off first
              me.SetLookDir(dir.normalized);
              for (var t = 0f; t < 0.4f; t += Time.deltaTime)
              {
                me.SetControls(Vector3.back, false, false, false, false, false, false, false, false, false, false, false);
                yield return null;
              }

              // then sidestep, alternating the side by recovery count; the last recovery also jumps.
              for (var t = 0f; t < 0.5f; t += Time.deltaTime)
              {
                me.SetControls(recover % 2 == 0 ? Vector3.right : Vector3.left, false, false, false,
                  false,
                  false, false, recover == 3 && t < 0.05f, false, false, false, false);
                yield return null;
              }

              // the route is planned again from where the player now stands and overwrites path,
              // so steering restarts at corner 1; a plan with fewer than two points ends the walk
              // as stuck.
              if (Pathfinding.instance.GetPath(me.transform.position, to, path,
                    Pathfinding.AgentType.Humanoid, true, true) && path.Count >= 2)
              {
                i = 1;
                stuck = 0;
                last = me.transform.position;
                Line(
                  $"    walk: re-planned at {run.Local(me.transform.position):0.0} (snag {recover}): " +
                  string.Join(" > ", path.Take(6).Select(q => run.Local(q).ToString("0"))));
                continue;
              }

              fail = $"stuck at {run.Local(me.transform.position):0.0} (corner {i}/{path.Count}, " +
                $"next {(i < path.Count ? run.Local(path[i]).ToString("0.0") : "-")}, " +
                $"encumbered {me.IsEncumbered()}, stagger {me.IsStaggering()})";
              break;
            }
          }
          else stuck = 0;

          // the reference position moves every window, so progress is always measured over the
          // last 2.5 s only.
          last = me.transform.position;
        }

        yield return null;
      }
    }
    finally
    {
      if (Player.m_localPlayer != null) Player.m_localPlayer.SetControls(Vector3.zero, false, false, false, false,
        false, false, false, false, false, false, false);
      if (pc != null) pc.enabled = true;
    }

    // passing needs both no recorded failure and every corner reached; leaving the loop on max
    // time gives the timeout message with the corner reached.
    var ok1 = fail == null && i >= path.Count;
    res(ok1, ok1
      ? $"walked {path.Count} corners in {Time.time - t0:0.0} s"
      : fail ?? $"timeout at {run.Local(Player.m_localPlayer.transform.position):0} ({i}/{path.Count})");
  }

  // lobby entry

  private static IEnumerator HmEnterLobby(Player p, HallMap m, System.Action<HallMapRun> got)
  {
    // with no record for the map, got receives null and no teleport is tried.
    var rec = HallMapDemo.FindRecord(m.Id);
    if (rec == null) { got(null); yield break; }

    var spot = HallMapRun.LobbySpawn(rec);
    // the player's position before the teleport is kept in custom data under this key.
    p.m_customData["pt.halls.out"] = Grave.EncodePosition(p.transform.position);

    // the teleport is retried every 0.5 s for about 8 s until it is accepted; the loop goes on
    // after that either way.
    for (var t0 = 0f; t0 < 8f && !Player.m_localPlayer.TeleportTo(spot, Quaternion.identity, true); t0 += 0.5f) yield return W(0.5f);

    HallMapRunDeath.Arrive(spot);
    // got receives whatever HallMapRun.Mine is when this wait ends, so callers must handle null.
    yield return Until(() => Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting() &&
      HallMapRun.Mine != null && HallMapRun.Mine.InLobby(Player.m_localPlayer.transform.position),
      40f);
    got(HallMapRun.Mine);
  }

  // the props of one kind belonging to a run
  private static List<HallMapProp> HmProps(HallMapRun run, HmKind k)
  {
    // scans every prop in the scene on each call, matching the run by reference.
    return Object.FindObjectsByType<HallMapProp>(FindObjectsSortMode.None)
      .Where(x => x.Run == run && x.Kind == k)
      .ToList();
  }

  // every prefab the halls' layouts name, read from the embedded layout files. keys gets all of them; the result lists
  // the sources the scene holds no prefab for.
  private static List<string> HmSourceNames(out HashSet<string> keys)
  {
    keys = new HashSet<string>();
    var miss = new HashSet<string>();
    foreach (var res in typeof(Layout).Assembly.GetManifestResourceNames())
    {
      // only resources named like "PassiveTree.encounter.layout.halls-a.txt" count; prefix and
      // suffix are cut off, so Layout.Get receives "halls-a".
      if (!res.StartsWith("PassiveTree.encounter.layout.halls-", System.StringComparison.Ordinal) ||
          !res.EndsWith(".txt", System.StringComparison.Ordinal)) continue;

      var lay = Layout.Get(res.Substring("PassiveTree.encounter.layout.".Length,
        res.Length - "PassiveTree.encounter.layout.".Length - ".txt".Length));
      if (lay == null) continue;

      foreach (var p in lay.Parts)
      {
        var n = p.Prefab;
        // empty names and names starting with '~' are neither keys nor sources.
        if (string.IsNullOrEmpty(n) || n[0] == '~') continue;

        keys.Add(n);

        // "!source/child" names a child of another prefab; the source is what has to be loaded.
        if (n[0] == '!')
        {
          var at = n.IndexOf('/');
          // at > 1 demands a non-empty source: "!Foo/bar" gives Foo, while "!/bar" or a name with
          // no slash adds nothing; the full "!" name stays in keys.
          if (at > 1) miss.Add(n.Substring(1, at - 1));
          continue;
        }
        // without a ZNetScene, plain names are never reported as missing.
        if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(n) == null) miss.Add(n);
      }
    }

    return miss.ToList();
  }

  private static int HmReleaseForeign()
  {
    var n = hmForeign.Count;
    // a failing release is swallowed so the others still run; the list is then emptied either way.
    foreach (var f in hmForeign) { try { f(); } catch { } }
    hmForeign.Clear();
    return n;
  }

  // the renderers a fault check owns: enabled meshes only, no particles, lines or trails.
  private static bool HmSkip(Renderer r)
  {
    // disabled renderers drop out, but enabled renderers on inactive objects are still checked.
    return r == null || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer || !r.enabled;
  }

  // the shader name of each material slot of the renderers under root: "" for an empty slot, "?" for a missing shader.
  private static Dictionary<Renderer, string[]> HmLooks(Transform root)
  {
    var d = new Dictionary<Renderer, string[]>();
    // inactive children are included, so the snapshot matches what HmMatFaults walks; entries are
    // keyed by renderer instance, so a snapshot only applies to the same objects.
    foreach (var r in root.GetComponentsInChildren<Renderer>(true))
    {
      if (HmSkip(r)) continue;

      d[r] = r.sharedMaterials
        .Select(m => m == null ? "" : m.shader == null ? "?" : m.shader.name)
        .ToArray();
    }

    return d;
  }

  // a transform's path below root, "" for root itself.
  private static string HmRel(Transform root, Transform t)
  {
    var s = new List<string>();
    // example: t at root/A/B gives "A/B"; a t outside root walks up to the scene top and returns
    // its full path.
    for (var c = t; c != null && c != root; c = c.parent) s.Add(c.name);
    s.Reverse();
    return string.Join("/", s);
  }
}
