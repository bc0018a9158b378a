/*
 * Runs in-game self-tests as coroutines that drive the game's own objects: one measures adrenaline
 * gains outside and inside a dungeon built by a real run and checks the run's grave seats, record
 * writer, gate replies and victory save; another checks that walls stop area swings. A third runs
 * the selected boss checks and puts the changed settings back. Every step shares the acBad counter
 * and the ErrStart/ErrStop error capture, so each must reset acBad and call ErrStart before its
 * checks and report through Line at the end. Cleanup sits in finally blocks, so it also runs when
 * a check ends the coroutine early with yield break.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
  /// The test that instantiates the real prefabs and fires the real skill code, one at a time, and
  /// reports — without a player watching around the clock. It drives the same objects the game uses,
  /// in code, in game, on a stopwatch.
  public static partial class SelfTest
  {
    /// <summary>t1112: the adrenaline part. One number per act, apart: outside, and in the halls on a
    /// dungeon-made floor. Then the lobby's grave seats, the writer's record, an unknown gate's answer
    /// and the save that follows a victory.</summary>
    static IEnumerator Halls1112Step(Player p)
    {
      ErrStart();
      acBad = 0;
      Clear(p);
      p.SetGodMode(true);
      yield return ToArena(p);
      HmPurgeMine(p);
      // The rest of the step works on the local player read fresh after the arena trip and the
      // purge, not on the argument.
      p = Player.m_localPlayer;
      long me = p.GetPlayerID();
      // Two more party ids made from our own, distinct from it and from each other, so the party
      // has three members without other players present.
      long mate = me + 5151;
      long third = me + 9393;
      Vector3 home = p.transform.position;
      try
      {
        float[] outside = new float[3];
        // An iterator cannot return a value, so the nested coroutine hands its three readings back
        // through this callback before the next line runs.
        yield return Adren1112(Player.m_localPlayer, "outside", (r) => { outside = r; });
        HallMap map = HmDeepMap();
        hmTestMaps.Add(map.Id);
        var made = HmLaunch(map, me);
        Ac(made.ok, "a run launched: " + made.why);
        HallMapRun run = null;
        yield return HmEnterLobby(Player.m_localPlayer, map, (x) => { run = x; });
        Ac(run != null, "the run's lobby is here");
        if (run == null) yield break;
        // t1112-6301: the party line is set here, as the real ceremony does
        run.Z.Set("hm.party", me + "," + mate + "," + third);
        yield return W(2f);
        // The two-second wait gives the run time to stamp itself: the record must be owned here,
        // name this player as writer, and carry a stamp under two seconds old.
        Ac(run.nview.IsOwner() && run.Z.GetLong("hm.wpid") == me && HallMapRun.Now - run.T("hm.wt") < 2d,
          "the writer standing in the slot stamps itself: writer " + (run.Z.GetLong("hm.wpid") == me) + ", " +
          (HallMapRun.Now - run.T("hm.wt")).ToString("0.0") + " s ago");
        var inParty = new List<long> { me, mate };
        // The cases differ in one argument at a time against a party list holding only me and
        // mate: a stamp aged 1.0 keeps, 5.0 does not; third, absent from the list, loses even
        // while fighting; a false first argument loses at once.
        Ac(HallMapRun.WriterKeeps(true, mate, 1.0, false, inParty),
          "a fresh stamp of a member out of sight keeps the record with them (no taking from the far end of the map)");
        Ac(HallMapRun.WriterKeeps(true, mate, 1.0, true, inParty),
          "while the run is fought a living writer keeps it too");
        Ac(!HallMapRun.WriterKeeps(true, third, 1.0, true, inParty),
          "a fallen writer is taken from by the living while they fight (the old rule)");
        Ac(!HallMapRun.WriterKeeps(true, mate, 5.0, false, inParty),
          "a writer that stopped stamping (left the slot) is taken over after a few seconds");
        Ac(!HallMapRun.WriterKeeps(false, mate, 1.0, false, inParty),
          "a record with no owner (its writer left the world) is taken at once");
        // t1112-6301: three members' graves have three seats in the lobby
        var seats = new[] { me, mate, third }.Select((id) => run.GraveSpot(id)).ToList();
        float closest = float.MaxValue;
        // Every pair of the three seats is compared (three pairs), and the smallest horizontal
        // distance must exceed ArenaFlat.
        for (int i = 0; i < seats.Count; i++) for (int j = i + 1; j < seats.Count; j++)
            closest = Mathf.Min(closest, HallsRooms.Flat(seats[i], seats[j]));
        Ac(closest > ArenaFlat, "three members' graves have three seats in the lobby: the closest two " + closest.ToString("0.0") + " m apart");
        Ac(seats.All((s) => run.InLobby(s)), "every seat is in the lobby: " + string.Join(", ", seats.Select((s) => run.Local(s).ToString("0.0"))));
        var again = run.GraveSpot(me, 1);
        Ac(seats.All((s) => HallsRooms.Flat(s, again) > ArenaFlat), "a second grave of the same member takes a seat of its own too (" + run.Local(again).ToString("0.0") + ")");
        // With the party ordered mate, me, this member's place is 1; an id outside the party, 777
        // here, must land at 6 or beyond.
        Ac(HallMapRun.GravePlace(new List<long> { mate, me }, me) == 1 && HallMapRun.GravePlace(new List<long> { mate, me }, 777) >= 6,
          "the seat is the member's place in the party, one from outside it sits past the party");
        // a fellow's grave near the run does not move this member's seat
        var first = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player_tombstone"), seats[1], Quaternion.identity);
        first.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_owner, mate);
        yield return W(0.5f);
        Ac(HallsRooms.Flat(run.GraveSpot(me), seats[0]) < 0.01f && HallsRooms.Flat(run.GraveSpot(me), first.transform.position) > ArenaFlat,
          "a fellow's grave in the lobby does not move this member's seat, nor share it");
        ZNetScene.instance.Destroy(first);
        // Waits up to a minute for the door value 2 and the built grid; the check after it reports
        // the state either way.
        yield return Until(() => run.Door == 2 && run.gridBuilt, 60f);
        Ac(run.gridBuilt, "the dungeon stands (" + run.gridCells + " cells), door " + run.Door);
        // The offset is in the plan's own coordinates, 0.6 up and 4 back from the entry, and World
        // turns it into a world position.
        Move(Player.m_localPlayer, run.World(run.Plan.Entry.At + new Vector3(0, 0.6f, -4f)));
        yield return W(2f);
        float[] inside = new float[3];
        yield return Adren1112(Player.m_localPlayer, "in the dungeon", (r) => { inside = r; });
        string[] acts = new[] { "a direct gain", "a hit taken", "a hit given" };
        // Only a loss is flagged: an act that gives nothing outside may give nothing inside, but
        // one that gave 0.5 outside and 0 inside fails.
        for (int i = 0; i < 3; i++)
          Ac(inside[i] > 0f || outside[i] <= 0f, "t2271 " + acts[i] + ": " + inside[i].ToString("0.00") + " in the dungeon, " + outside[i].ToString("0.00") + " outside");

        // an ask for a gate nobody knows is answered «gone», and never also «silent»
        HallMapUI.Heard.Clear();
        HallsGate.TestAsk(new ZDOID(424242L, 987654u));
        yield return Until(() => HallMapUI.Heard.Contains("gate-gone") || HallMapUI.Heard.Contains("gate-silent"), 8f);
        Ac(HallMapUI.Heard.Contains("gate-gone") && HallMapUI.Message("gate-gone").Length > 0,
          "an unknown gate is answered «gone»: heard [" + string.Join(", ", (IEnumerable<string>)HallMapUI.Heard) + "], «" + HallMapUI.Message("gate-gone") + "»");
        // The extra wait lets a late «silent» arrive if it was going to, so its absence below
        // means something.
        yield return W(6.5f);
        Ac(!HallMapUI.Heard.Contains("gate-silent"), "an answered ask never adds «the halls did not answer»");

        // a victory asks for exactly one save
        int saves0 = HallMapServer.SaveRequests;
        // Ownership is claimed so that this status write is made as the record's owner; the save
        // count taken just before is the baseline.
        run.nview.ClaimOwnership();
        run.Z.Set("hm.status", 4);
        // Once the count rises the check demands exactly one more than the baseline.
        yield return Until(() => HallMapServer.SaveRequests > saves0, 6f);
        Ac(HallMapServer.SaveRequests == saves0 + 1,
          "the victory saved the world and the characters at once (" + (HallMapServer.SaveRequests - saves0) + " save(s))");
      }
      finally
      {
        Player p3 = Player.m_localPlayer;
        // Adrenaline is zeroed, and the player is brought back home only when still above 3000 in
        // height, where the test left them.
        if (p3 != null) { p3.m_adrenaline = 0; if (p3.transform.position.y > 3000) p3.TeleportTo(home + Vector3.up, Quaternion.identity, true); }
        HmCleanup();
        Clear(Player.m_localPlayer);
      }
      // The step's summary: OK when no check failed, and the errors captured since ErrStart.
      Line("  halls1112: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
    }

    /// <summary>The adrenaline of the three acts — a direct gain, a hit taken and a hit given — on a
    /// created greydwarf, with a trinket worn if the game has one; the report names what was used.</summary>
    static IEnumerator Adren1112(Player p, string where, Action<float[]> got)
    {
      // Index 0 holds the direct gain, 1 the hit taken, 2 the hit given.
      var res = new float[3];
      // God mode is off so the hit taken lands and health can fall.
      Clear(p); p.SetGodMode(false);
      // The first item in the object list that is a trinket with a positive adrenaline maximum;
      // null when there is none, and the report then says none.
      string trinket = ObjectDB.instance.m_items.Select((g) => g.GetComponent<ItemDrop>())
        .Where((d) => d != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket && d.m_itemData.m_shared.m_maxAdrenaline > 0)
        .Select((d) => d.gameObject.name).FirstOrDefault();
      var tr = trinket != null ? Give(p, trinket) : null;
      if (tr != null) p.EquipItem(tr);
      foreach (var f in new[] { "CookedLoxMeat", "SerpentStew", "FishWraps" }) { var it = GiveRaw(p, f); if (it != null) p.EatFood(it); }
      var club = Give(p, "Club");
      yield return Wield(p, club, 4f);
      yield return W(0.5f);
      // the direct gain, taken before anything can hit
      p.SetHealth(p.GetMaxHealth());
      float max = p.GetMaxAdrenaline();
      Vector3 fwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
      // Looking straight up or down flattens to almost nothing, so the world forward is used
      // instead.
      if (fwd.sqrMagnitude < 0.1f) fwd = Vector3.forward;
      var mob = RcSpawn("Greydwarf", p.transform.position + fwd * 1.5f, -fwd);
      yield return W(0.6f);
      if (mob != null)
      {
        // keep it off us for the numbers that follow
        var ai = mob.GetComponent<BaseAI>();
        if (ai != null) ai.enabled = false;
        // With its AI off and 5000 health the greydwarf neither attacks nor dies during the
        // swings.
        mob.SetMaxHealth(5000); mob.SetHealth(5000);
      }
      p.m_adrenaline = 0;
      // Adrenaline is zeroed first, so what is read back is exactly what one gain of 2 yields
      // after the game's rate and modifiers.
      p.AddAdrenaline(2f);
      res[0] = p.GetAdrenaline();
      // the hit taken: a direct blow with every modifier out of the way
      adrenCalls.Clear();
      float hp0 = p.GetHealth();
      p.m_adrenaline = 0;
      // The blow is made unblockable and undodgeable with 2 blunt damage, so nothing but the hit
      // itself decides the gain.
      RcHitFront(p, mob, (h) => { h.m_blockable = false; h.m_dodgeable = false; h.m_damage.m_blunt = 2f; });
      yield return W(0.4f);
      res[1] = p.GetAdrenaline();
      string takenCalls = string.Join(" ", adrenCalls.Select((x) => x.ToString("0.0")));
      float lost = hp0 - p.GetHealth();
      adrenCalls.Clear();
      // the hit given: a real swing at a living creature
      p.m_adrenaline = 0;
      float hp = mob != null ? mob.GetHealth() : 0f;
      // Up to three swings, stopping as soon as the creature's health falls below its value before
      // the first; with no creature the loop is skipped.
      for (int k = 0; k < 3 && mob != null && mob.GetHealth() >= hp; k++)
      {
        // Each try puts the creature 1.3 m ahead again and aims the eye at its centre before
        // swinging with full stamina.
        Move(mob, p.transform.position + fwd * 1.3f);
        RcLook(p, (mob.GetCenterPoint() - p.m_eye.position).normalized);
        yield return W(ArenaBumpsMax);
        p.AddStamina(999f);
        p.StartAttack(null, false);
        yield return RcAttackEnd(p, 3f);
      }
      string given = string.Join(" ", adrenCalls.Select((x) => x.ToString("0.0")));
      adrenCalls.Clear();
      var att = club?.m_shared.m_attack;
      res[2] = p.GetAdrenaline();
      bool struck = mob != null && mob.GetHealth() < hp;
      // Only stat effects with a nonzero adrenaline modifier are listed, so the report shows what
      // could scale the numbers.
      var mods = p.GetSEMan().GetStatusEffects().OfType<SE_Stats>().Where((s) => Mathf.Abs(s.m_adrenalineModifier) > 0.001f)
        .Select((s) => s.name + " " + s.m_adrenalineModifier.ToString("0.00"));
      Line("  adrenaline " + where + ": trinket " + (trinket ?? "none") +
        " worn " + (tr != null && p.IsItemEquiped(tr)) + ", max " + max.ToString("0.0") +
        ", rate " + Game.m_adrenalineRate.ToString("0.00") + ", teleporting " + p.IsTeleporting() + "; " +
        "direct " + res[0].ToString("0.00") + ", hit taken " + res[1].ToString("0.00") + " (health lost " +
        lost.ToString("0.0") + ", calls [" + takenCalls + "], per hit " + p.m_nonBlockDamageAdrenaline.ToString("0.0") +
        "), hit given " + res[2].ToString("0.00") + " (struck " + struck + ", enemy " + (mob != null && BaseAI.IsEnemy(p, mob)) +
        ", calls [" + given + "], attack gives " + (att != null ? att.m_attackAdrenaline : -1f).ToString("0.0") + "); modifiers [" + string.Join(", ", mods) + "]");
      if (mob != null) ZNetScene.instance.Destroy(mob.gameObject);
      // God mode goes back on and the readings are delivered last, after the creature is removed.
      p.m_adrenaline = 0; p.SetGodMode(true);
      got(res);
    }

    /// <summary>t1113-3/4/7: a wall between the swinger and a boar — whether the area swing reaches
    /// the boar while the wall stands and once it is taken away, first on a wall set up in the arena,
    /// then on a wall of the entry room of a dungeon built by a real run.</summary>
    static IEnumerator Halls1113Step(Player p)
    {
      ErrStart();
      acBad = 0;
      Clear(p);
      p.SetGodMode(true);
      yield return ToArena(p);
      HmPurgeMine(p);
      p = Player.m_localPlayer;
      var made = new List<Character>();
      GameObject wall = null;
      Vector3 home = p.transform.position;
      try
      {
        // The patch info of Attack.DoAreaAttack must hold a transpiler whose patch method sits in
        // a class nested inside AreaReach.
        Ac(HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(Attack), "DoAreaAttack")) is { } gdp && gdp.Transpilers.Any((t) => t.PatchMethod.DeclaringType?.DeclaringType == typeof(AreaReach)),
          "the area swing's search goes through AreaReach (its transpiler is in place)");
        Vector3 fwd = RcOpen(p, 16f);
        Vector3 feet = p.transform.position;
        // the wall stands six metres ahead, sunk a little into the ground
        Vector3 wallAt = feet + fwd * 6f; wallAt.y = CreatureGround(wallAt) - 0.2f;
        wall = Decor.Local("stone_wall_4x2", null, wallAt, Quaternion.LookRotation(fwd), new Vector3(2f, 2f, 1f));
        Ac(wall != null, "a wall as the halls build it: " + (wall != null
          ? string.Join(", ", wall.GetComponentsInChildren<Collider>().Select((c) => LayerMask.LayerToName(c.gameObject.layer)).Distinct())
          : "no prefab"));
        if (wall == null) yield break;
        // Syncing transforms lets the raycast see the new wall's colliders without waiting for the
        // next physics step.
        Physics.SyncTransforms();
        bool pre = Physics.Raycast(feet + Vector3.up * ArenaFlat, fwd, out RaycastHit face, GbClear,
          AreaReach.Mask, QueryTriggerInteraction.Ignore);
        Ac(pre, pre ? "the wall's face " + face.distance.ToString("0.0") + " m ahead, " + face.collider.name +
          " on " + LayerMask.LayerToName(face.collider.gameObject.layer) : "the wall is not seen ahead");
        if (!pre) yield break;
        // One boar two metres in front of the wall's face, one three metres behind it, both facing
        // back toward the player.
        var front = RcSpawn("Boar", face.point - fwd * 2, -fwd);
        var back = RcSpawn("Boar", face.point + fwd * 3, -fwd);
        made.Add(front); made.Add(back);
        yield return W(1f);
        Tough(made); Calm(made);
        // After the one-second settle the boars are put back on their spots, since they may have
        // moved.
        RcPut(front, face.point - fwd * 2);
        RcPut(back, face.point + fwd * 3);
        Physics.SyncTransforms();
        yield return W(ArenaBumpsMax);
        yield return Walls1113("open", p, face.point, front, back);
        // The face point is kept because the ray hit is not asked for again once the wall is gone.
        var probe = face.point;
        UnityEngine.Object.Destroy(wall); wall = null;
        // Destroy is deferred to the frame end: the collider is gone on the next frame
        yield return null;
        Physics.SyncTransforms();
        Ac(AreaReach.Reaches(probe, back, null), "the wall taken away: the boar behind it is reached from the same spot");
        Gone(made); made.Clear();

        // and the run's own walls, on a dungeon built by a real run
        var map = HmDeepMap();
        hmTestMaps.Add(map.Id);
        long me = p.GetPlayerID();
        var made3 = HmLaunch(map, me);
        Ac(made3.ok, "a run launched: " + made3.why);
        HallMapRun run = null;
        yield return HmEnterLobby(Player.m_localPlayer, map, (x) => { run = x; });
        Ac(run != null, "the run's lobby is here");
        if (run == null) yield break;
        yield return Until(() => run.Door == 2 && run.gridBuilt, 60f);
        Ac(run.gridBuilt, "the dungeon stands (" + run.gridCells + " cells)");
        Vector3 entry = run.World(run.Plan.Entry.At);
        Move(Player.m_localPlayer, entry + Vector3.up * 0.6f);
        yield return W(2f);                       // the room streams in around the player
        Physics.SyncTransforms();
        // any wall of the entry room with room behind it and floor there: the stretch past the
        // wall's face is measured every half metre, and the first free spot with ground under it
        // is where the back boar stands
        Vector3 hFace = Vector3.zero; Vector3 hDir = Vector3.zero; Vector3 hBack = Vector3.zero;
        string hWall = "";
        // All searches start ArenaFlat above the entry point.
        Vector3 od = entry + Vector3.up * ArenaFlat;
        // Sixteen directions 22.5 degrees apart cover the whole circle; the loop stops at the
        // first direction that yields a back spot.
        for (int k = 0; k < 16 && hDir == Vector3.zero; k++)
        {
          Vector3 dir = Quaternion.Euler(0, k * 22.5f, 0) * Vector3.forward;
          // A wall closer than three metres is passed over.
          if (Physics.Raycast(od, dir, out RaycastHit se, 30f, AreaReach.Mask, QueryTriggerInteraction.Ignore) && se.distance >= 3f)
            for (float d = 1.5f; d <= 9f; d += 0.5f)
            {
              Vector3 beyond = se.point + dir * d;
              // A spot counts as free when a 0.45 m sphere there touches nothing and ground lies
              // within three metres below; the break leaves only the distance loop.
              if (!Physics.CheckSphere(beyond, 0.45f, AreaReach.Mask, QueryTriggerInteraction.Ignore) &&
                  Physics.Raycast(beyond, Vector3.down, out RaycastHit sg, 3f, AreaReach.Mask, QueryTriggerInteraction.Ignore))
              { hFace = se.point; hDir = dir; hBack = sg.point + Vector3.up * 0.2f; hWall = se.collider.name + " on " + LayerMask.LayerToName(se.collider.gameObject.layer) + " " + se.distance.ToString("0.0") + " m from the middle, room " + d.ToString("0.0") + " m behind it"; break; }
            }
        }
        Ac(hDir != Vector3.zero, "a wall of the entry cell with room behind it: " + (hWall.Length > 0 ? hWall : "none found"));
        if (hDir == Vector3.zero) yield break;
        // The front boar stands two metres before the face, one below the search height, then is
        // dropped onto ground found within four metres below a point one metre higher.
        Vector3 hFront = hFace - hDir * 2;
        hFront.y = od.y - 1f;
        if (Physics.Raycast(hFront + Vector3.up, Vector3.down, out RaycastHit hg, 4f, AreaReach.Mask, QueryTriggerInteraction.Ignore)) hFront = hg.point + Vector3.up * 0.2f;
        var prefab = ZNetScene.instance.GetPrefab("Boar");
        var hf = UnityEngine.Object.Instantiate(prefab, hFront, Quaternion.LookRotation(-hDir)).GetComponent<Character>();
        var hb = UnityEngine.Object.Instantiate(prefab, hBack, Quaternion.LookRotation(-hDir)).GetComponent<Character>();
        made.Add(hf); made.Add(hb);
        yield return W(1f);                       // one physics rest before any pose is asked for
        Tough(made); Calm(made);
        PutAt(hf, hFront); PutAt(hb, hBack);
        Physics.SyncTransforms();
        yield return W(ArenaBumpsMax);
        yield return Walls1113("halls", Player.m_localPlayer, hFace, hf, hb);
      }
      finally
      {
        // The arena wall is destroyed here only when the step ended before its own removal.
        if (wall != null) UnityEngine.Object.Destroy(wall);
        Gone(made);
        Player p4 = Player.m_localPlayer;
        if (p4 != null && p4.transform.position.y > 3000) p4.TeleportTo(home + Vector3.up, Quaternion.identity, true);
        HmCleanup();
        Clear(Player.m_localPlayer);
      }
      Line("  halls1113: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
    }

    /// <summary>The first of the fire staff and the audit bomb whose projectile leaves an Aoe where it
    /// hits: that Aoe prefab and a copy of the item, or nothing.</summary>
    static (GameObject, ItemDrop.ItemData)? Blast1113(Player p)
    {
      foreach (var name in new[] { "StaffFireball", AuditBomb })
      {
        // A name whose prefab is missing or has no ItemDrop is skipped.
        var drop = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
        if (drop == null) continue;
        var proj = drop.m_itemData.m_shared.m_attack?.m_attackProjectile?.GetComponent<Projectile>();
        GameObject blast = proj != null ? proj.m_spawnOnHit : null;
        // The item data is cloned, so the caller works on a copy rather than the prefab's own
        // instance.
        if (blast != null && blast.GetComponent<Aoe>() != null) return (blast, drop.m_itemData.Clone());
      }
      // Null when neither item's projectile leaves an Aoe where it hits.
      return null;
    }

    /// <summary>The boss checks of the halls, each run when asked for; the view distance, the star
    /// limit and the difficulty preset are put back afterwards.</summary>
    static IEnumerator HmBossStep(Player p)
    {
      ErrStart();
      acBad = 0;
      Clear(p);
      p.SetGodMode(true);
      yield return ToArena(p);
      HmPurgeMine(p);
      // The view tunable is raised for the checks and reset with null in the finally block.
      Tunables.TestSet("hmap.view", 10000f);
      // -1 marks a setting that was absent, and absent settings are not written back.
      int maxStars0 = RarityRoll.MaxStars != null ? RarityRoll.MaxStars.Value : -1;
      int preset0 = DifficultyPreset.Chosen != null ? DifficultyPreset.Chosen.Value : -1;
      try
      {
        // Want decides which checks run; both «empty» and «preset» lead to the one coroutine, told
        // which were asked for.
        if (Want("clones")) HmBossClones();
        if (Want("top")) yield return HmBossTop(p);
        if (Want("hildir")) yield return HmBossHildir(p);
        if (Want("empty") || Want("preset")) yield return HmBossEmpty(p, Want("empty"), Want("preset"));
      }
      finally
      {
        Tunables.TestSet("hmap.view", null);
        if (RarityRoll.MaxStars != null && maxStars0 >= 0) RarityRoll.MaxStars.Value = maxStars0;
        // The preset is written and laid out again only when the checks changed it.
        if (DifficultyPreset.Chosen != null && preset0 >= 0 && DifficultyPreset.Chosen.Value != preset0)
        { DifficultyPreset.Chosen.Value = preset0; DifficultyPreset.Lay(); }
        Player p2 = Player.m_localPlayer;
        // The player returns to the arena only when an arena position is known and they are still
        // above 3000 in height.
        if (p2 != null && arena.HasValue && p2.transform.position.y > 3000) p2.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
        // The report sits in the finally block, so it is written even when a check ends the step
        // early.
        Line("  hmapboss: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
      }
    }
  }
}
