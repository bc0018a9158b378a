/*
 * Runs as a coroutine that raises a mirror encounter in front of the player, brings a summoned
 * skeleton and a tamed wolf in and out with the player, and checks each stage: allies following,
 * wave creatures staying inside, the wave kept while the room is empty, and a single reward. Later
 * steps rely on the state that earlier steps leave in the record, such as the stage and the number
 * of bodies still standing, so the order of the steps matters. Everything that needs the record,
 * the room or spawned creatures sits in the try block, and the finally block destroys whatever
 * still exists. The summary lines at the end turn acBad into one PASS or FAIL line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Encounters.Mirror;

namespace PassiveTree {
  public static partial class SelfTest {
    // 1205 (the allies in itself). The player's own - a summoned skeleton and a tamed companion - step into the mirror's room with the player and walk back out with
    // the player; the far side's own do not come out, the record keeps its wave while nobody is inside, and the beaten mirror pays its reward once.
    private static IEnumerator MirrorAllies1205Step(Player p) {
      ErrStart();
      // The counter is reset here so the verdict at the end reflects only the checks in this step.
      acBad = 0;
      yield return ToArena(p);
      p.SetGodMode(true);
      MirrorShowcase.ClearAround(p.transform.position, 80f);
      var zones = ZoneSystem.instance;
      var znet = ZNetScene.instance;
      var fwd = p.transform.forward;
      // The forward direction is flattened to the horizontal plane. If almost nothing is left,
      // with a squared length under 0.01 (under 0.1 of horizontal length), world forward is used
      // so that normalizing never works on a near-zero vector.
      fwd.y = 0f;
      fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
      // This gives a horizontal vector at right angles to fwd. It is used to place creatures to
      // either side of the player.
      var right = Vector3.Cross(Vector3.up, fwd);
      var pos = p.transform.position + fwd * 8f;
      float h;
      // The spawn point snaps to the ground only when the zone system reports a height. Otherwise
      // it keeps the player's height.
      if (zones != null && zones.GetGroundHeight(pos, out h)) pos.y = h;
      // The yaw of LookRotation(-fwd) turns the mirror to face back toward the player.
      var rec = MirrorEncounter.SpawnAt(pos, Quaternion.LookRotation(-fwd).eulerAngles.y);
      Ac(rec != null, "a Looking-Glass of the world stands 8 m in front");
      // This exit comes before the try block, so no cleanup runs; the summary lines still do.
      if (rec == null) goto done;
      var made = new List<Character>();
      // This baseline is taken before anything happens, so the later given - rewards counts only
      // what this step paid.
      var rewards = MirrorFight.Rewards;
      // Checks below test this mask as a whole: & deadly == deadly means both are banned, and == 0
      // means neither is.
      var deadly = RarityMods.Mod.Totemic | RarityMods.Mod.Deathward;
      Character ally = null, companion = null;
      try {
        // The allies stand 6 m behind the player, one 2 m to each side.
        ally = SpawnOwn("Skeleton_Friendly", p.transform.position - fwd * 6f + right * 2f, false);
        companion = SpawnOwn("Wolf", p.transform.position - fwd * 6f - right * 2f, true);
        yield return W(0.8f);
        Ac(ally != null && companion != null && MirrorAllies.Goes(ally, p) && MirrorAllies.Goes(companion, p),
          "the player's own: a summoned skeleton and a named companion go with the player (" + MirrorAllies.Goes(ally, p) + ", " + MirrorAllies.Goes(companion, p) + ")");
        // The Brought snapshot lets the entry check require at least 2 more, one for each ally.
        var broughtIn0 = MirrorAllies.Brought;
        yield return IntoMirror(p);
        yield return W(1f);
        var room = MirrorRoom.Active;
        Ac(room != null, "stepped through the Looking-Glass");
        if (room == null) goto done;
        Ac(StandsBy(ally, true, 6f) && StandsBy(companion, true, 6f) && MirrorAllies.Brought - broughtIn0 >= 2,
          "in: they stepped through with the player and stand by (" + Describe(ally) + "; " + Describe(companion) + ")");
        // A player's own that carries the far side's mark is still not the far side's (not counted, not held, not swept).
        ally.m_nview.GetZDO().Set("pt.mirror.of", 1);
        Ac(!MirrorRules.OfMirror(ally), "a player's own carrying the far side's mark is still not the far side's (not counted, not held, not swept)");
        // The mark is cleared again so later checks see the skeleton without it.
        ally.m_nview.GetZDO().Set("pt.mirror.of", 0);
        // This waits up to 15 s for wave 1 to have at least three wave bodies.
        yield return Until(() => rec.Stage == 1 && Character.GetAllCharacters().Count(IsWaveBody) >= 3, 15f);
        var first = MirrorBodies();
        Settle();
        Ac(rec.Stage == 1 && first >= 3, "the first wave comes (" + first + " bodies, wave " + rec.Stage + ")");
        // A wave's creature cannot wear the deaths' marks (Totemic / Deathward); one of the world still can.
        var inWave = Character.GetAllCharacters().FirstOrDefault(IsWaveBody);
        // Level 3 and both marks are forced on a wave creature. The check then expects them to be
        // banned and not worn.
        if (inWave != null) { inWave.SetLevel(3); RarityMods.Set(inWave, deadly); RarityRoll.Sync(inWave); }
        // A comparison creature 70 m away, outside the room. Adding it to made puts it in the
        // cleanup list.
        var outside = RcSpawn("Greyling", p.transform.position + fwd * 70f, -fwd);
        if (outside != null) made.Add(outside);
        Ac(inWave != null && (RarityMods.Banned(inWave) & deadly) == deadly && NoDeadlyMods(inWave) && outside != null && (RarityMods.Banned(outside) & deadly) == 0,
          "a wave's creature cannot wear Totemic or Deathward (worn now: " + (inWave != null ? RarityMods.Stored(inWave).ToString() : "-") + "); one of the world still can");
        // Leaving exactly two standing lets the check compare MirrorBodies() and rec.Rest against
        // 2.
        CutDownTo(2);
        yield return W(1.5f);
        Settle();
        Ac(MirrorBodies() == 2 && rec.Rest == 2, "two of it still stand, the record knows (" + MirrorBodies() + " standing, record " + rec.Rest + ")");
        // One of the player's own summoned in the room.
        var adopted0 = MirrorRules.Adopted;
        var made2 = SpawnOwn("Skeleton_Friendly", p.transform.position + right * 2.5f, false);
        yield return W(1.5f);
        Ac(made2 != null && StandsBy(made2, true, 8f) && !MirrorRules.OfMirror(made2) && MirrorRules.Adopted == adopted0, "summoned on the far side: the player's own, shown and with the player (" + Describe(made2) + ")");
        // Out.
        yield return OutOfMirror(p);
        yield return W(1f);
        Ac(MirrorRoom.Active == null, "walked back out");
        Ac(StandsBy(ally, false, 6f) && StandsBy(companion, false, 6f) && StandsBy(made2, false, 8f), "out: the player's own came out and stand by (" + Describe(ally) + "; " + Describe(companion) + "; " + Describe(made2) + ")");
        Ac(MirrorBodies() == 0, "the far side's creatures do not come out (" + MirrorBodies() + " in the world)");
        // The extra wait keeps the room empty long enough before the record is checked for Stage 1
        // with Rest 2.
        yield return W(2.5f);
        Ac(rec != null && rec.Stage == 1 && rec.Rest == 2 && !rec.Cleared,
          "nobody inside: the record keeps the wave and its two (wave " + (rec != null ? rec.Stage : -1) + ", " + (rec != null ? rec.Rest : -1) + " left) - the old rule set it back to 0");
        // Stepping back in, with the player's own: the waves are not started over.
        yield return IntoMirror(p);
        // The longer wait gives the two bodies that stood time to come back before they are
        // counted.
        yield return W(4.5f);
        Settle();
        room = MirrorRoom.Active;
        // If re-entry fails, the failure is recorded and the step ends. The finally block still
        // cleans up, and the summary lines still run.
        if (room == null) { Ac(false, "stepped in again"); goto done; }
        Ac(MirrorRoom.Active != null && StandsBy(ally, true, 6f) && StandsBy(companion, true, 6f), "in again with the player's own (" + Describe(ally) + "; " + Describe(companion) + ")");
        var bodies2 = MirrorBodies();
        Ac(rec.Stage == 1 && bodies2 == 2, "stepping back in does not start the waves over: wave " + rec.Stage + ", " + bodies2 + " bodies come again (the two that stood; the wave was " + first + ")");
        // The Boar is created with a plain Instantiate, 6 m right of the room centre and 0.5 m up.
        // The check wants it taken as the far side's but not as sent by rec.
        Character surprise = UnityEngine.Object.Instantiate(znet.GetPrefab("Boar"), room.Centre + right * 6f + Vector3.up * 0.5f, Quaternion.identity).GetComponent<Character>();
        if (surprise != null) {
          var ai = surprise.GetBaseAI();
          if (ai != null) ai.enabled = false;
          surprise.SetLevel(3);
          RarityMods.Set(surprise, deadly);
        }
        yield return W(1.5f);
        Ac(surprise != null && MirrorRules.OfMirror(surprise) && !MirrorRules.SentBy(surprise, rec) && NoDeadlyMods(surprise),
          "born in the room some other way: the far side's (" + (surprise != null && MirrorRules.OfMirror(surprise)) + "), not counted by the fight (" + (surprise != null && MirrorRules.SentBy(surprise, rec)) + "), no Totemic or Deathward (worn " + (surprise != null ? RarityMods.Stored(surprise).ToString() : "-") + ")");
        // Fought to the end with the player's own and the stranger in the room: only what the mirror sent is counted.
        var ripe = rec.Stage;
        var tick = Time.time;
        // This loop runs for up to 120 s, cutting everything down every half second. ripe keeps
        // the highest stage seen, so reaching MirrorFight.Waves proves every wave ran.
        while (!rec.Cleared && Time.time - tick < 120f) { CutDownTo(0); Settle(); ripe = Mathf.Max(ripe, rec.Stage); yield return W(0.5f); }
        var fc = room.GetComponent<MirrorFight>();
        Ac(rec.Cleared && fc != null && fc.Cleared && ripe == MirrorFight.Waves,
          "the waves end and the mirror is beaten with the player's own alive beside (beaten " + rec.Cleared + ", last wave " + ripe + " of " + MirrorFight.Waves + ", " + (Time.time - tick).ToString("0") + " s)");
        Ac(surprise != null && !surprise.IsDead(), "and with the stranger another way put into the room still standing: only what the mirror sent is counted");
        Ac(new[] { ally, companion, made2 }.All(c => c != null && !c.IsDead() && !MirrorRules.OfMirror(c)), "none of the player's own was ever the far side's or fell");
        yield return W(2f);
        // The fight taken down and set up again in the beaten room: no second wave and no second reward.
        var given = RewardsGiven();
        var wave = rec.Stage;
        // Unity destroys a component at the end of the frame. Yielding one frame lets the old
        // fight go before a fresh one is attached to the same room with Room set.
        UnityEngine.Object.Destroy(fc);
        yield return null;
        room.gameObject.AddComponent<MirrorFight>().Room = room;
        yield return W(5f);
        // Exactly one reward since the baseline; 0 or 2 both fail.
        Ac(given - rewards == 1, "one reward for the beaten mirror (" + (given - rewards) + ")");
        Ac(RewardsGiven() == given && MirrorBodies() == 0 && rec.Stage == wave, "beaten: who comes in after gets no wave and no second reward (rewards " + given + " -> " + RewardsGiven() + ", bodies " + MirrorBodies() + ", wave " + wave + " -> " + rec.Stage + ")");
        yield return OutOfMirror(p);
        // This waits up to 6 s for all three allies to stand by outside.
        yield return Until(() => StandsBy(ally, false, 6f) && StandsBy(companion, false, 6f) && StandsBy(made2, false, 8f), 6f);
        // A destroyed Unity object compares equal to null, so this passes once the record object
        // is gone.
        Ac(rec == null, "the beaten mirror breaks once the last one has walked out");
        Ac(surprise == null || surprise.IsDead(), "what was born on the far side stays there: the stranger is gone with it");
        Ac(StandsBy(ally, false, 6f) && StandsBy(companion, false, 6f) && StandsBy(made2, false, 8f), "and the player's own are by the player in the world (" + Describe(ally) + "; " + Describe(companion) + "; " + Describe(made2) + ")");
      }
      finally {
        foreach (var c in made) {
          // The IsValid check skips entries whose networked view no longer holds a valid object.
          if (c != null && c.m_nview != null && c.m_nview.IsValid()) { c.gameObject.SetActive(true); c.m_nview.ClaimOwnership(); znet.Destroy(c.gameObject); }
        }
        // This covers exits taken while still inside the room.
        if (MirrorRoom.Active != null) MirrorRoom.Leave();
        if (rec != null) { var zv = rec.GetComponent<ZNetView>(); if (zv != null && zv.IsValid()) { zv.ClaimOwnership(); znet.Destroy(rec.gameObject); } }
        MirrorShowcase.ClearAround(p.transform.position, 80f);
      }
      done:
      Line("  mirrorallies1205: " + acBad + " FAIL(s); errors: " + ErrStop());
      // PASS only when no check failed.
      Line(acBad == 0 ? "PASS mirrorallies1205" : "FAIL mirrorallies1205");
    }
  }
}
