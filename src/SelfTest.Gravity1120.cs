/*
 * Runs as a coroutine that first checks the modifier list, icons, texts and summon groups, then
 * stages a Gravitic scene and a Voidcaller scene in front of the player and scores each by
 * watching what happens. Every check goes through the local F, which counts failures in bad and
 * prints an ok or FAIL line, so the summary is right only if the run reaches its end. Knobs are
 * overridden with Tunables.TestSet and reset to null afterwards, and spawned objects are collected
 * in Found for the closing cleanup loop. New announcements are noticed by a change in
 * Gravity.Heard, and results are read from Gravity.Wells and Gravity.LastDrift.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        #region Gravitic and Voidcaller - one test

        // One test of the two plain modifiers. It builds two little scenes and reads them back:
        //
        //   Gravitic, on a creature straight ahead of the player. The creature is given the
        //   player as its target and must announce a pulse that starts with its warning. It
        //   stands still while it gathers, the ground shows the warning, and the player is
        //   dragged closer but not past the near ring. A wall between them blocks the drag.
        //
        //   Voidcaller, alerted on the player. It announces its line of holes: the first under
        //   the player, the others around the caller, all on the ground and out of the water.
        //   The hole draws the player to its heart and a dropped piece of wood slides in. And
        //   when the caller dies its holes go with it.
        //
        // The summon mod is scored as well: Voidcaller must join the summoning group and
        // Gravitic the common one.
        private static IEnumerator Gravity1120Step(Player p)
        {
            // Failed checks are counted here; the summary says OK only when this is still zero.
            var bad = 0;
            void F(bool ok, string what)
            {
                if (!ok) bad++;
                // Passing checks print too, so the log shows the measured values either way.
                Line((ok ? "    ok   " : "    FAIL ") + what);
            }
            // Matched by ErrStop on the last line, whose result is printed with the summary.
            ErrStart();
            // Everything spawned goes in here, so the closing loop can destroy it even when a
            // check fails midway.
            var Found = new List<GameObject>();
            Clear(p);
            // Both tests run straight ahead of the player.
            var Dir = p.transform.forward;
            // Dropping y before normalizing keeps the direction on the ground plane when the
            // player looks up or down: a forward of (0, 0.6, 0.8) becomes (0, 0, 1).
            Dir.y = 0;
            Dir.Normalize();
            // A ground-plane sideways direction, used only as the fallback at the Voidcaller hole
            // layout.
            var Left = Vector3.Cross(Vector3.up, Dir);

            var All = RarityMods.All();
            var gravity = All.FirstOrDefault(m => m.Id == "gravitic");
            var voidc   = All.FirstOrDefault(m => m.Id == "voidcaller");
            // The Ids are read back from what the lookups found, and the message names both
            // modifiers.
            F(gravity.Id == "gravitic" && voidc.Id == "voidcaller", "both modifiers are listed: " + gravity.Name + AgComma + voidc.Name);
            F(RarityMods.IconIn(RarityMods.Mod.Gravitic,  RarityHud.IconPack.Classic) == "enemymod:gravitic"   && RarityMods.IconIn(RarityMods.Mod.Gravitic,  RarityHud.IconPack.New) == "enemymod2:gravitic",   "Gravitic has its own icon in both packs: " + RarityMods.IconIn(RarityMods.Mod.Gravitic,  RarityHud.IconPack.New));
            F(RarityMods.IconIn(RarityMods.Mod.Voidcaller, RarityHud.IconPack.Classic) == "enemymod:voidcaller" && RarityMods.IconIn(RarityMods.Mod.Voidcaller, RarityHud.IconPack.New) == "enemymod2:voidcaller", "Voidcaller has its own icon in both packs: " + RarityMods.IconIn(RarityMods.Mod.Voidcaller, RarityHud.IconPack.New));
            // A "{" left in the text means a placeholder went unfilled; the knob is formatted with
            // "0.##", so 12 must appear as "12" and 12.5 as "12.5".
            F(gravity.About != null && !gravity.About.Contains("{") && gravity.About.Contains(Tunables.Of("gravitic.reach").ToString("0.##")),   "Gravitic's text carries the knob: " + gravity.About);
            F(voidc.About != null && !voidc.About.Contains("{")   && voidc.About.Contains(Tunables.Of("voidcaller.lasts").ToString("0.##")), "Voidcaller's text carries the knob: " + voidc.About);
            F(RarityMods.GroupOf(RarityMods.Mod.Voidcaller) == RarityMods.ModGroup.Summon && RarityMods.GroupOf(RarityMods.Mod.Gravitic) == RarityMods.ModGroup.Common, "groups: Voidcaller is a summon, Gravitic common");

            #region Gravitic

            // A short interval so a pulse comes within the five-second wait below.
            Tunables.TestSet("gravitic.every", 2f);                                 // quick line again

            // Home is kept so RcPut can return the player to it before the Voidcaller part and
            // after it.
            var Home = p.transform.position;
            // The creature stands six metres ahead, turned back along -Dir to face the player.
            var TgGrav = TgMob(Found, "Greydwarf", Home + Dir * 6, -Dir, RarityMods.Mod.Gravitic);
            if (TgGrav != null)
            {
                // Give the creature the player as its target.
                var ai = TgGrav.GetBaseAI() as MonsterAI;
                if (ai != null) ai.m_targetCreature = p;

                // Gravity.Heard is snapshotted and the loop waits until it changes, which marks a
                // new announcement, or until five seconds pass.
                var tag = RarityMods3.Gravity.Heard;
                var began = Time.time;
                while (Time.time < began + 5 && RarityMods3.Gravity.Heard == tag) yield return W(0.1f);

                // The latest pull well is taken to be the one just announced.
                var pull = RarityMods3.Gravity.Wells.LastOrDefault(w => w.Kind == RarityMods3.Gravity.Kind.Pull);
                var alive = TgGrav != null && !TgGrav.IsDead();
                F(pull != null, "a pulse was announced (said: " +
                    (!alive ? "the creature is gone" : RarityMods3.Presence.Of(TgGrav)?.PullSaid ?? "no Presence") + ")");
                // On a missing pulse, a diagnostic line prints the creature's state for the
                // failure.
                if (pull == null && alive)
                {
                    // The only question the rest of this can hinge on: was the knob turned on the
                    // creature it is looking at.
                    Line("    worn " + RarityMods.On(TgGrav) + ", owner " + TgGrav.m_nview?.IsOwner()
                        + ", target " + ((TgGrav.GetBaseAI() as MonsterAI)?.GetTargetCreature()?.GetHoverName() ?? AgNone)
                        + ", still " + RarityMods3.Still.Contains(TgGrav) + ", level " + TgGrav.GetLevel()
                        + ", at " + TgGrav.transform.position.ToString("0.0"));
                }
                // A dead creature is dropped, so the wall check is skipped and the Voidcaller part
                // spawns a fresh creature.
                if (!alive) TgGrav = null;

                if (pull != null)
                {
                    // It starts with the warning, as long as the knob says.
                    F(pull.Warning && Mathf.Abs(pull.Warn - Tunables.Of("gravitic.warn")) < 0.01f,
                        "it starts with the warning: " + pull.Warn.ToString("0.00") + " s");

                    // The creature stands still while it gathers.
                    F(RarityMods3.Still.Contains(TgGrav), "the creature stands still while it gathers");

                    // The warning is shown on the ground.
                    F(GroundTelegraph.Living > 0, "the ground warns: " + GroundTelegraph.Living + " circle(s)");

                    // Measured at the start of the warning, before any drag has moved the player.
                    var d0 = Vector3.Distance(p.transform.position, TgGrav.transform.position);
                    var worst = 0f;
                    // worst keeps the strongest drift seen while the pulse lasts; the drift must
                    // be back at zero once it is over.
                    while (!pull.Done)
                    {
                        worst = Mathf.Max(worst, RarityMods3.Gravity.LastDrift.magnitude);
                        yield return W(0.05f);
                    }
                    yield return W(ArenaBumpsMax);              // its own drag has to be over too

                    var d1 = Vector3.Distance(p.transform.position, TgGrav.transform.position);
                    F(d0 - d1 > 1f, "the player was dragged closer: " + d0.ToString("0.0") + " -> " + d1.ToString("0.0") + " m");
                    // A 0.4 m slack under the ring: with a near ring of 3 the player may end no
                    // closer than 2.6 m.
                    F(d1 >= Tunables.Of("gravitic.near") - 0.4f,
                        "and not past the near ring: " + d1.ToString("0.0") + " m (ring " + Tunables.Of("gravitic.near") + ")");
                    // The peak must exceed 2 m/s and stay within the speed knob, plus 0.01 for
                    // float rounding.
                    F(worst > 2f && worst <= Tunables.Of("gravitic.speed") + 0.01f,
                        "the drag eased up to " + worst.ToString("0.0") + " m/s");
                    F(RarityMods3.Gravity.LastDrift.sqrMagnitude < 0.0001f, "and lets go afterwards");
                    F(!RarityMods3.Gravity.Wells.Contains(pull), "the pulse is forgotten when it is over");
                }

                // A wall between the player and the creature: the drag must not pass through it.
                var Ahead = p.transform.position + Dir * 2f;
                // The wall is set two metres ahead at ground height, then lifted one metre when it
                // is placed.
                Ahead.y = CreatureGround(Ahead);
                var beamSrc = ZNetScene.instance.GetPrefab("stone_wall_4x2");
                GameObject beam = null;
                if (beamSrc != null)
                {
                    // Facing along Dir turns the wall across the line between the player and the
                    // creature.
                    beam = UnityEngine.Object.Instantiate(beamSrc, Ahead + Vector3.up * 1, Quaternion.LookRotation(Dir));
                    Found.Add(beam);
                    yield return W(ArenaBumpsMax);
                }

                if (TgGrav != null)
                    F(beam == null || !RarityMods3.Gravity.Clear(p.GetCenterPoint(), TgGrav.GetCenterPoint()), "a wall between them blocks the drag (line test)");
                if (beam != null)
                {
                    var nzBeam = beam.GetComponent<ZNetView>();
                    // Networked objects are removed through ZNetScene and others directly;
                    // removing the wall from Found keeps the final loop from destroying it a
                    // second time.
                    if (nzBeam != null && nzBeam.IsValid()) ZNetScene.instance.Destroy(beam);
                    else UnityEngine.Object.Destroy(beam);
                    Found.Remove(beam);
                }
                yield return W(0.2f);
            }
            #endregion

            #region Voidcaller

            // Null resets the Gravitic interval, so the override does not outlast its scene.
            Tunables.TestSet("gravitic.every", null);

            // --- the voidcaller ---------------------------------------------
            // One caller, alerted on the player, with a quick line of holes.
            Tunables.TestSet("voidcaller.every", 30f);
            // A short life keeps the holes inside the waits below.
            Tunables.TestSet("voidcaller.lasts", 4f);
            RcPut(p, Home);                               // the graviton may have bumped it
            yield return W(0.2f);

            // A surviving Gravitic creature is reused and turned into a caller by the Set below;
            // otherwise a new one is spawned on the same spot.
            var TgVoid = TgGrav ?? TgMob(Found, "Greydwarf", Home + Dir * 6, -Dir, RarityMods.Mod.Voidcaller);
            if (TgVoid != null)
            {
                RarityMods.Set(TgVoid, RarityMods.Mod.Voidcaller);
                RarityMods.Refresh(TgVoid);                       // so the Presence group is chosen for it
                var aiV = TgVoid.GetBaseAI() as MonsterAI;
                // Target and alert together put the caller in combat with the player.
                if (aiV != null) { aiV.m_targetCreature = p; aiV.Alert(); }
                var toP = p.transform.position - TgVoid.transform.position;
                toP.y = 0;
                // The guard skips a zero vector, for which Unity's LookRotation cannot produce a
                // facing.
                if (toP.sqrMagnitude > 0.0001f) TgVoid.transform.rotation = Quaternion.LookRotation(toP);

                var tag = RarityMods3.Gravity.Heard;
                var began = Time.time;
                while (Time.time < began + 5 && RarityMods3.Gravity.Heard == tag) yield return W(0.1f);
                yield return W(0.05f);                        // let AddWell settle the group

                // Every hole present now is counted and compared with the count knob, rounded so
                // 3.0 means 3.
                var holes = RarityMods3.Gravity.Wells.Where(w => w.Kind == RarityMods3.Gravity.Kind.Hole).ToList();
                var count = Mathf.RoundToInt(Tunables.Of("voidcaller.count"));
                F(holes.Count == count, "holes announced: " + holes.Count + " of " + count
                    + " (said: " + RarityMods3.Presence.Of(TgVoid)?.HoleSaid + "; alerted " + (aiV != null && aiV.IsAlerted()) + AgComma
                    + Vector3.Distance(TgVoid.transform.position, p.transform.position).ToString("0.0") + " m, ghost "
                    + p.InGhostMode() + ", sees " + (aiV != null && aiV.CanSeeTarget(p)) + ")");

                // The first of them is the one nearest the player; it has to lie under the player.
                var under = holes.OrderBy(w => Vector3.Distance(w.Centre, p.transform.position)).FirstOrDefault();
                // Without any hole the layout and pull checks are skipped; the count check above
                // has already failed.
                if (under != null)
                {
                    // A 3.2 m tolerance around the player's position.
                    F(Vector3.Distance(under.Centre, p.transform.position) < 3.2f,
                        "the first lies under the player: " + Vector3.Distance(under.Centre, p.transform.position).ToString("0.0") + " m off");
                    // Each hole must sit above the water level and within 1.5 m of ground height
                    // at its centre.
                    foreach (var w in holes)
                        F(w.Centre.y > ZoneSystem.instance.m_waterLevel && Mathf.Abs(w.Centre.y - CreatureGround(w.Centre)) < 1.5f,
                            "a hole lies on the ground, out of the water: y " + w.Centre.y.ToString("0.0") + " ground " + CreatureGround(w.Centre).ToString("0.0"));
                    foreach (var w in holes.Where(w => w != under))
                    {
                        var g = Vector3.Distance(w.Centre, TgVoid.transform.position);
                        // Allowed band is 0.4 to 1.7 times the spread: with a spread of 5 a hole
                        // must lie between 2 and 8.5 m from the caller.
                        F(g > Tunables.Of("voidcaller.spread") * 0.4f && g < Tunables.Of("voidcaller.spread") * 1.7f,
                            "another stands around the caller: " + g.ToString("0.0") + " m (spread " + Tunables.Of("voidcaller.spread") + ")");
                    }
                    F(holes.All(h => h.Warning), "they start with the warning");

                    // The way from the mean of the other holes to the one under the player.
                    var SpreadAt = Vector3.zero;
                    // The mean of the other holes; with none, it falls back to the hole's own
                    // centre, the difference is zero and Left is used instead.
                    var mates = holes.Where(h => h != under).ToList();
                    foreach (var h in mates) SpreadAt += h.Centre;
                    SpreadAt = mates.Count > 0 ? SpreadAt / mates.Count : under.Centre;
                    var awayFromHoles = (under.Centre - SpreadAt); awayFromHoles.y = 0;  awayFromHoles = awayFromHoles.sqrMagnitude > 0.0001f ? awayFromHoles.normalized : Left;
                    // A ground-plane direction at right angles to awayFromHoles.
                    var away = Vector3.Cross(Vector3.up, awayFromHoles).normalized;   // well off the set

                    // The player is put 1.5 m from the hole along the diagonal of the two
                    // directions, pointing away from the other holes.
                    RcPut(p, under.Centre + (awayFromHoles + away).normalized * 1.5f);  // well off every hole
                    yield return W(0.05f);

                    // And a piece of wood, so the drag has something to carry.
                    var beamSrc2 = ZNetScene.instance.GetPrefab("Wood");
                    GameObject beam2 = null;
                    if (beamSrc2 != null)
                    {
                        // The wood goes three metres out on the other diagonal, half a metre above
                        // ground so it settles first.
                        var p2 = under.Centre + (awayFromHoles - away).normalized * 3;
                        p2.y = CreatureGround(p2) + 0.5f;
                        beam2 = UnityEngine.Object.Instantiate(beamSrc2, p2, Quaternion.identity);
                        Found.Add(beam2);
                    }
                    // The wood's starting distance; it stays 0 when no wood was spawned, and then
                    // the slide check is skipped.
                    var others = beam2 != null ? Vector3.Distance(beam2.transform.position, under.Centre) : 0f;  // where the wood started
                    var worst = 0f;
                    var spot = false;
                    while (!under.Done)
                    {
                        worst = Mathf.Max(worst, RarityMods3.Gravity.LastDrift.magnitude);
                        // One screenshot, taken the first time the hole is open and has passed its
                        // warning by more than ArenaFlat.
                        if (!spot && under.Open && under.Age - under.Warn > ArenaFlat)
                        {
                            // One shot of the open hole.
                            spot = true;
                            yield return Shot("gravity-hole", 0.05f);
                        }
                        yield return W(0.05f);
                    }

                    var dToHeart = Vector3.Distance(p.transform.position, under.Centre);
                    // LumShare is the distance counted as being at the heart.
                    F(dToHeart < LumShare,
                        "the player standing in it is drawn to the heart: " + dToHeart.ToString("0.00") + " m from the centre");
                    F(worst > 1f && worst <= Tunables.Of("voidcaller.speed") + 0.01f,
                        "the pull peaked at " + worst.ToString("0.0") + " m/s");
                    if (beam2 != null)
                    {
                        var wd = Vector3.Distance(beam2.transform.position, under.Centre);
                        F(others - wd > 1f, "the dropped item slid in: " + others.ToString("0.0") + " -> " + wd.ToString("0.0") + " m");
                    }
                    yield return W(0.4f);                     // a beat after the drag is over
                    // No hole of any kind may remain once the line's time is up.
                    F(RarityMods3.Gravity.Wells.Count(w => w.Kind == RarityMods3.Gravity.Kind.Hole) == 0, "the holes close when their time is up");
                    F(RarityMods3.Gravity.LastDrift.sqrMagnitude < 0.0001f, "and the pull lets go");
                }
                RcPut(p, Home);                            // so the next one starts from home

                // --- the second hole -------------------------------------------------
                // One more of them while this caller is still on his feet, and then it is killed:
                // its holes have to go with it.
                RarityMods3.Presence.Of(TgVoid)?.HoleNow();
                tag = RarityMods3.Gravity.Heard;                       // this is the second of them
                began = Time.time;
                while (Time.time < began + 5 && RarityMods3.Gravity.Heard == tag) yield return W(0.1f);
                yield return W(Tunables.Of("voidcaller.warn") + ArenaBumpsMax);      // the warning, then the line below

                // Open holes are counted before the kill, so the check cannot pass merely because
                // none ever opened.
                var openAtDeath = RarityMods3.Gravity.Wells.Count(w => w.Kind == RarityMods3.Gravity.Kind.Hole && w.Open);
                TgKill(TgVoid, p);
                yield return W(0.6f);
                F(openAtDeath > 0 && RarityMods3.Gravity.Wells.Count(w => w.Kind == RarityMods3.Gravity.Kind.Hole) == 0,
                    "with the caller dead its holes vanish: " + openAtDeath + " were open, " + RarityMods3.Gravity.Wells.Count + " left");
            }
            #endregion
            // Both Voidcaller overrides are reset whether or not the caller was spawned.
            Tunables.TestSet("voidcaller.every", null);
            Tunables.TestSet("voidcaller.lasts", null);
            foreach (var go in Found)
            {
                // Unity's overloaded == reports destroyed objects as null, so ones already removed
                // are skipped.
                if (go == null) continue;
                var nz = go.GetComponent<ZNetView>();
                // Networked objects are claimed by this client and removed through ZNetScene, the
                // rest with Object.Destroy.
                if (nz != null && nz.IsValid()) { nz.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
                else UnityEngine.Object.Destroy(go);
            }
            // Clear runs again at the end, just as it did before the scenes were set up.
            Clear(p);
            // The summary reports OK or the number of failed checks gathered in bad.
            Line("  gravity1120: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        #endregion
    }
}
