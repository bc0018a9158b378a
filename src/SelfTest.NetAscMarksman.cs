/*
 * Runs a coroutine that checks, against creatures owned by a second connected client, that archery
 * skills reach them and lower their health there. It finds the peer, patches Player.SetControls
 * with two prefixes, moves clear of old creatures, and picks a free line of fire. Then it has the
 * peer spawn targets and runs four stages in order: spectral arrows, a returning volley, an arrow
 * rain on a Lox, and a spectre minion. Each stage snapshots counters and remote health, acts, and
 * compares. The Harmony patches, f18Hold and the applied mods are shared state, and they are
 * undone on both the early-failure exit and the normal exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;


namespace PassiveTree {
  public static partial class SelfTest {
    /// <summary>
    /// Counts failures in bad through the local Check; all local functions capture p, r, id, hits0
    /// and lox from this scope.
    /// </summary>
    static IEnumerator NetAscMarksmanStep(Player p) {
      ErrStart();
      int bad = 0;
      Clear(p);
      Rows(Array.Empty<Mod>());
      yield return ToArena(p);
      p.SetGodMode(true);
      NetQAResult peer = new NetQAResult();
      yield return NetQA.Find(p, peer, 120f);
      Check(peer.Answered, "marksman net: a second client (nethelper) stands next to this one");
      // No patch is in place yet, so this exit only reports and stops error capture.
      if (!peer.Answered) {
        Line("  netasc marksman: " + bad + " problem(s)");
        Line("  errors: " + ErrStop());
        yield break;
      }
      // Both prefixes use Priority.Last on the same method, so they run after other prefixes on
      // SetControls.
      Harmony hm = new Harmony("pov.selftest.marksman.net");
      hm.Patch(AccessTools.Method(typeof(Player), "SetControls"),
               prefix: new HarmonyMethod(typeof(SelfTest), nameof(F18Ctl)) { priority = Priority.Last });
      hm.Patch(AccessTools.Method(typeof(Player), "SetControls"),
               prefix: new HarmonyMethod(typeof(SelfTest), nameof(MkAltCtl)) { priority = Priority.Last });
      Vector3 sum = Vector3.zero;
      int n = 0;
      // Averages the positions of non-player creatures within 40 m, so the player can step away
      // from their centre.
      foreach (Character c in Character.GetAllCharacters()) {
        if (c == null || c.IsPlayer()) continue;
        if (Vector3.Distance(c.transform.position, p.transform.position) >= 40f) continue;
        sum += c.transform.position;
        n++;
      }
      if (n > 0) {
        // Example: player at (10,0,0) and centroid at (4,0,0) gives d = (1,0,0), and the target
        // point lies ArenaRadius further along +x.
        Vector3 d = p.transform.position - sum / n;
        d.y = 0f;
        // The fallback keeps Normalize from acting on a near-zero vector when the player stands on
        // the centroid.
        if (d.sqrMagnitude < 0.01f) d = p.transform.forward;
        d.Normalize();
        Vector3 to = p.transform.position + d * ArenaRadius;
        // Lifts the target 0.5 m above solid ground when a height is found; otherwise it keeps the
        // player's own height.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(to, out float gh))
          to.y = gh + 0.5f;
        p.TeleportTo(to, Quaternion.LookRotation(d), true);
        float w = 0f;
        // Waits up to 20 s in 0.25 s steps for the teleport to finish.
        while (w < 20f && p.IsTeleporting()) { yield return W(0.25f); w += 0.25f; }
        yield return W(1.5f);
        Line($"  marksman net: moved 22 m away from {n} creature(s) of earlier steps");
      }
      Vector3 away = RcOpen(p, 25f);
      List<Character> mobs = Character.GetAllCharacters();
      float best = -1f;
      Vector3 keep = away;
      // Tries headings at 0, 45, ... 315 degrees from away and keeps the one whose nearest
      // creature lies farthest from the line; the first heading with more than 3 m clearance wins
      // at once.
      for (int i = 0; i < 8; i++) {
        Vector3 d = Quaternion.Euler(0f, i * 45f, 0f) * away;
        float gap = 99f;
        foreach (Character c in mobs) {
          if (c == null || c == p || c.IsPlayer()) continue;
          Vector3 to = c.transform.position - p.transform.position;
          to.y = 0f;
          float a = Vector3.Dot(to, d);
          // Only creatures whose projection on the heading falls between 1 m behind and 9 m ahead
          // count; gap is their sideways distance from that line.
          if (a < -1f || a > 9f) continue;
          gap = Mathf.Min(gap, (to - d * a).magnitude);
        }
        if (gap > best) { best = gap; keep = d; }
        if (gap > 3f) break;
      }
      away = keep;
      RcLook(p, away);
      Line($"  marksman net: line of fire with the nearest other creature {best:0.0} m from it");
      ItemDrop.ItemData bow = Give(p, "BowFineWood");
      // Gives 300 wood arrows so every later shot has ammunition.
      p.GetInventory().AddItem("ArrowWood", 300, 1, 0, 0L, "", false, false);
      yield return Wield(p, bow, 4f);
      NetQAResult q = new NetQAResult();
      yield return NetQA.Spawn("Greydwarf", p.transform.position + away * 5f, false, 20000f, q, 15f, 0f, true, false, false);
      ZDOID id = q.Id;
      // The target must exist and belong to the peer, or the remote damage path is not being
      // tested.
      Check(id != ZDOID.None && NetQA.OwnedByOther(id), $"marksman net: target owned by the other client ({NetQA.OwnerOf(id)}, helper {NetQA.Peer}, me {ZDOMan.GetSessionID()})");
      Character mob = null;
      // Polls up to 100 times with a pause between tries, until the peer's spawn appears in this
      // client's scene.
      for (int i = 0; i < 100 && (mob == null && id != ZDOID.None); i++) {
        mob = ZNetScene.instance.FindInstance(id)?.GetComponent<Character>();
        if (mob == null) yield return W(0.1f);
      }
      // Undoes the patches, f18Hold and the mods before leaving, the same as the normal exit.
      if (mob == null) {
        Check(false, "marksman net: the other client's target reached this client");
        hm.UnpatchSelf();
        f18Hold = false;
        Clear(p);
        Rows(Array.Empty<Mod>());
        Line("  netasc marksman: " + bad + " problem(s)");
        Line("  errors: " + ErrStop());
        yield break;
      }
      NetQAResult r = new NetQAResult();
      int hits0 = 0;
      Rows(new Mod(Stat.SpectralArcher, 1f) { Form = Form.Flat },
           new Mod(Stat.FarShot, 1f) { Form = Form.Flat });
      yield return W(ArenaBumpsMax);
      // Reads the target's health through the peer into r; the checks treat a negative value as no
      // reading.
      yield return Hp();
      float hp0 = r.Hp;
      // Snapshots the counters so each check below measures only the rise caused by this shot.
      int cues = Marksman.Got[7];
      int spectral = Marksman.SpectralShots;
      Arm();
      yield return MkShoot(p, away, mob, 0f, 3f);
      yield return Hp();
      float hp1 = r.Hp;
      Check(Marksman.Got[7] > cues, $"marksman net: spectre cue came back through the routed message ({Marksman.Got[7] - cues})");
      Check(Marksman.GhostBow.Has(p.GetPlayerID()), "marksman net: ghost bow drawn from the cue");
      Check(Marksman.SpectralShots > spectral && hp1 >= 0f && hp1 < hp0, $"marksman net: shot + {Marksman.SpectralShots - spectral} spectral arrows, {Hits()}, health at its owner {hp0:0} -> {hp1:0} (expected lower)");
      Check(NetQA.OwnedByOther(id), $"marksman net: the target is still the other client's ({NetQA.OwnerOf(id)})");
      // The next stage compares hp2 with hp1, so the spectral stage has to leave the target
      // damaged but alive.
      Rows(new Mod(Stat.ReturnVolley, 1f) { Form = Form.Flat });
      yield return W(ArenaBumpsMax);
      int u = Marksman.Returned;
      int m = Marksman.Arrived;
      int shots = Marksman.BowShots;
      Arm();
      yield return MkShoot(p, away, mob, 0f, 3f);
      Line($"  marksman net: return volley shot fired {Marksman.BowShots - shots}, returned so far {Marksman.Returned - u}");
      yield return Hp();
      float hp2 = r.Hp;
      // Exactly one volley must return and arrive; any other count fails, even if health drops.
      Check(Marksman.Returned - u == 1 && Marksman.Arrived - m == 1 && hp2 >= 0f && hp2 < hp1, $"marksman net: returned {Marksman.Returned - u}, arrived {Marksman.Arrived - m} (expected 1 and 1), {Hits()}, health at its owner {hp1:0} -> {hp2:0} (expected lower)");
      Check(NetQA.OwnedByOther(id), $"marksman net: the target is still the other client's ({NetQA.OwnerOf(id)})");
      NetQAResult spot = new NetQAResult();
      rainLox = ZDOID.None;
      // This spot is used as is only if no candidate below finds solid ground, and then top stays
      // at float.MinValue.
      Vector3 ray = p.transform.position + away * 9f + Vector3.Cross(Vector3.up, away) * 3f;
      float top = float.MinValue;
      bool seen = false;
      int layers = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece", "vehicle");
      Vector3 eye = p.GetEyePoint();
      // Samples 24 points on an 8 m circle, one every 15 degrees.
      for (int i = 0; i < 24; i++) {
        Vector3 d = Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward;
        Vector3 c = p.transform.position + d * 8f;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(c, out float gh)) continue;
        c.y = gh;
        Vector3 over = c + Vector3.up * ArenaFlat - eye;
        // The ray stops ArenaBumpsMax short of the point, so a hit in that last stretch does not
        // count as blocked.
        bool clear = !Physics.Raycast(eye, over.normalized, out RaycastHit hit, over.magnitude - ArenaBumpsMax, layers, QueryTriggerInteraction.Ignore);
        float dH = Mathf.Abs(gh - p.transform.position.y);
        // Example: clear, 0.3 m height difference and 4 m from the target scores 10+5+4 = 19;
        // blocked, 1.2 m higher and 8 m away scores 0-1.2+6 = 4.8.
        float score = (clear ? 10f : 0f) + (dH <= 0.5f ? 5f : -dH) + Mathf.Min(6f, Vector3.Distance(c, mob.transform.position));
        if (score > top) { top = score; ray = c; seen = clear; }
      }
      // The chosen spot's own line is reported: a blocked spot can still score 11 (0+5+6).
      Line($"  marksman net: rain spot {ray.ToString("F1")}, clear line to its body {(seen ? "yes" : "no")}, ground {ray.y - p.transform.position.y:+0.0;-0.0} m from the player's, {Vector3.Distance(ray, mob.transform.position):0.0} m from the first target");
      yield return NetQA.Spawn("Lox", ray, false, 20000f, spot, 15f, 0f, true, true, false);
      Character lox = spot.Id != ZDOID.None ? ZNetScene.instance.FindInstance(spot.Id)?.GetComponent<Character>() : null;
      // rainLox is reset before the spawn and set afterwards, so it is never left holding the id
      // of an earlier Lox.
      rainLox = spot.Id;
      Check(lox != null && NetQA.OwnedByOther(spot.Id), $"marksman net: Lox for the rain owned by the other client ({NetQA.OwnerOf(spot.Id)})");
      if (lox != null) {
        // The More-form mod of -0.5 on AreaPct is applied together with the rain skill for this
        // stage.
        Rows(new Mod(Stat.SkyVolley, 1f) { Form = Form.Flat },
             new Mod(Stat.AreaPct, -0.5f) { Form = Form.More });
        yield return W(ArenaBumpsMax);
        NetQAResult x = new NetQAResult();
        yield return NetQA.Inspect(spot.Id, x, 5f);
        float was = x.Hp;
        int s = Marksman.Got[14];
        int f = Marksman.Rain.Fallen;
        int h = Marksman.Rain.RainHits;
        // Aims at the Lox before the alternate press, so the rain circle starts over it.
        Aim();
        yield return W(0.2f);
        yield return MkAltPress();
        float d = 99f;
        // Loops each frame for up to 8 s while the rain charges or stays locked; d is updated only
        // while charging, so it keeps the circle's horizontal offset from the Lox at the moment it
        // was loosed.
        for (float t = Time.time; (Marksman.Rain.Charging || Marksman.Rain.Locked) && Time.time - t < 8f;) {
          if (Marksman.Rain.Charging) {
            Aim();
            d = Vector3.Distance(new Vector3(Marksman.Rain.ZoneAt.x, 0f, Marksman.Rain.ZoneAt.z),
                                 new Vector3(lox.transform.position.x, 0f, lox.transform.position.z));
          }
          yield return null;
        }
        // Waits after the rain ends so the damage can reach the peer before the Lox's health is
        // read.
        yield return W(1.5f);
        NetQAResult y = new NetQAResult();
        yield return NetQA.Inspect(spot.Id, y, 5f);
        float x2 = y.Hp;
        Check(Marksman.Got[14] > s, $"marksman net: the rain circle came back through the routed message ({Marksman.Got[14] - s})");
        Check(d < 1f, $"marksman net: the rain circle on the Lox when loosed, {d:0.0} m off (expected < 1); the aim ray met {Marksman.Rain.LastAimHit}, the Lox at {lox.transform.position.ToString("F1")}");
        Check(Marksman.Rain.Fallen > f && Marksman.Rain.RainHits > h && x2 >= 0f && x2 < was, $"marksman net: Arrow Rain {Marksman.Rain.Fallen - f} arrows, {Marksman.Rain.RainHits - h} struck here, health at its owner {was:0} -> {x2:0} (expected lower)");
        Check(NetQA.OwnedByOther(spot.Id), $"marksman net: the Lox is still the other client's ({NetQA.OwnerOf(spot.Id)})");
      }
      Rows(new Mod(Stat.SpectralArcher, 1f) { Form = Form.Flat },
           new Mod(Stat.SpectreDescends, 1f) { Form = Form.Flat });
      yield return W(ArenaBumpsMax);
      int fired = Marksman.BowShots;
      yield return MkShoot(p, away, mob, 0f, 3f);
      Character b = Marksman.Descend.Minion;
      Line($"  marksman net: bow shots {Marksman.BowShots - fired}, last spectre call: {Marksman.Descend.LastWhy}");
      // Shoots once more if the first shot produced no minion.
      if (b == null) {
        yield return MkShoot(p, away, mob, 0f, 3f);
        b = Marksman.Descend.Minion;
        Line("  marksman net: retry, last spectre call: " + Marksman.Descend.LastWhy);
      }
      // The gear string is expected to name the bow the player holds.
      string g = Marksman.Descend.GearOf(b);
      Check(b != null && g.Contains("W=BowFineWood"), $"marksman net: spectre minion {(b != null)}, gear in ZDO '{g}', last call: {Marksman.Descend.LastWhy}");
      if (b != null) {
        ZDOID t = b.m_nview.GetZDO().m_uid;
        // The spectre must belong to this client while its victims belong to the peer, so its
        // blows cross clients.
        Check(!NetQA.OwnedByOther(t), $"marksman net: the spectre is this client's minion (owner {NetQA.OwnerOf(t)})");
        float before = 0f;
        float after = 0f;
        // Sums the health of every peer-owned creature before and after 7 s of the spectre
        // fighting on its own.
        yield return Sum(v => before += v);
        Arm();
        yield return W(7f);
        yield return Sum(v => after += v);
        Check(before > 0f && after < before, $"marksman net: the spectre's own blows at the other client's creatures, {Hits()}, their health {before:0} -> {after:0} (expected lower)");
        // Removes the spectre so it does not keep fighting after the test.
        ZNetScene.instance.Destroy(b.gameObject);
      }
      hm.UnpatchSelf();
      f18Hold = false;
      Clear(p);
      Rows(Array.Empty<Mod>());
      Line("  netasc marksman: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());

      // Every line is printed, and failures are marked with "!!" so the report shows passes as
      // well as problems.
      void Check(bool ok, string what) {
        if (!ok) bad++;
        Line((ok ? "  " : "  !! ") + what);
      }

      // Always writes into the shared r, so each caller copies r.Hp right after the yield.
      IEnumerator Hp() => NetQA.Inspect(id, r, 5f);

      // Sets the baseline for Hits() so it reports only the hits sent since this call.
      void Arm() {
        hits0 = NetQA.Hits;
      }

      string Hits() => $"{NetQA.Hits - hits0} hit(s) sent";

      // Looks from the eye to the Lox's centre, so it depends on lox being set and not null.
      void Aim() {
        Vector3 look = lox.GetCenterPoint() - p.GetEyePoint();
        RcLook(p, look.normalized);
      }

      IEnumerator Sum(Action<float> add) {
        // Works on a copy because the loop yields between reads and the shared list can change
        // between frames.
        foreach (Character c in new List<Character>(Character.GetAllCharacters())) {
          if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid()) continue;
          ZDOID cid = c.m_nview.GetZDO().m_uid;
          if (!NetQA.OwnedByOther(cid)) continue;
          NetQAResult got = new NetQAResult();
          yield return NetQA.Inspect(cid, got, 5f);
          // Readings below zero are skipped, so a creature that could not be read does not lower
          // the sum.
          if (got.Hp >= 0f) add(got.Hp);
        }
      }
    }

    public static partial class NetQA {
      /// <summary>Blows this client sent to creatures another client owns.</summary>
      public static int Hits;

      [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
      static class HitsSent {
        // A creature owned elsewhere takes the blow through an RPC to its owner.
        static void Prefix(Character __instance) {
          if (__instance != null && __instance.m_nview != null && __instance.m_nview.IsValid() && !__instance.m_nview.IsOwner()) Hits++;
        }
      }
    }
  }
}
