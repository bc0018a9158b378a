/*
 * Runs an in-game self-test coroutine for the unique ballista hammer, logging each check through
 * Ac and each info line through Line. It first compares ballista snapshots taken with the plain
 * siege hammer and with the unique one against the item's rolled numbers. It then places a real
 * ballista and checks that the standing piece keeps the unique rows after the hammer is swapped.
 * Next it drives the piece's ZDO fields directly to test resting regeneration, the three-second
 * pause after a shot, frost gauge build-up and magazine reloads against a pinned boar.
 * Ballista.TestNoDrain is held false for the run and set back to true on both exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Run(Player p)
        {
            Line("  -- Hammer of the Patient Master");
            Clear(p);
            Rows();
            // Held false for the whole run; both exit paths below set it back to true, so any new
            // early exit must do the same.
            Ballista.TestNoDrain = false;
            yield return W(0.3f);
            // Removes ballistas this player built earlier, so the LastOrDefault lookup after
            // placement can only find the one placed here.
            foreach (var old in BallistaPiece.All.ToArray())
                if (old && old.Builder == p.GetPlayerID()) ZNetScene.instance.Destroy(old.gameObject);
            // Every bolt stack is dropped, and unequipped first when it is the active ammo, so the
            // 100 iron bolts added next are the only ammo the snapshots and shots can use.
            foreach (var i in p.GetInventory().GetAllItems().Where(i => i.m_shared.m_ammoType == "$ammo_bolts").ToList())
            {
                if (p.GetAmmoItem() == i) p.UnequipItem(i, false);
                p.GetInventory().RemoveItem(i);
            }
            var w = Kit(Give(p, "CrossbowArbalest"));
            OnHotbar(p, w);
            var bolts = p.GetInventory().AddItem("BoltIron", 100, 1, 0, 0L, "", false, false);
            p.EquipItem(bolts, true);
            yield return W(0.2f);
            var hammer = Give(p, "PT_SiegeHammer");
            yield return Wield(p, hammer, 2f);
            yield return W(0.3f);
            // Baseline snapshot taken while the plain siege hammer is wielded; every unique value
            // below is measured against it.
            var plain = Ballista.Take(p, w, bolts);
            var unique = U3Give(p, "PT_Unique_Hammer");
            yield return Wield(p, unique, 2f);
            yield return W(0.8f);

            // the tool: the same tool, a ballista recipe, the method's rolled numbers
            U3Tooltip(unique, PassiveTree.Loot.UniqueGear.Find("PT_Unique_Hammer"));
            var bt = unique.m_shared.m_buildPieces;
            Ac(Ballista.IsHammer(unique) && bt != null && bt.m_pieces.Contains(Ballista.PiecePrefab),
                "the tool sets up ballistas: siege hammer " + Ballista.IsHammer(unique) +
                ", ballista in its table " + (bt != null && bt.m_pieces.Contains(Ballista.PiecePrefab)));

            // Rolls are percentages, so each is divided by 100 before comparison; e.g. a rest roll
            // of 4 means the snapshot Regen should be 0.04.
            float rest = U3Roll(unique, "unique.ballista-rest-regen"), full = U3Roll(unique, "unique.ballista-full-reload");
            float build = U3Roll(unique, "unique.ballista-buildup"), save = U3Roll(unique, "unique.ballista-bolt-save");
            var u = Ballista.Take(p, w, bolts);
            // Damage is checked as a ratio, e.g. a plain factor of 1.5 should become 1.2.
            Ac(Approx(u.Factor[0] / plain.Factor[0], 0.8f, LumClipMax),
                "×0.8 ballista damage: factor " + plain.Factor[0].ToString("0.###") + " -> " + u.Factor[0].ToString("0.###"));
            Ac(Approx(u.Regen, rest / 100f, 0.001f) && Approx(plain.Regen, 0f, 0.0001f),
                "restoration: roll " + rest.ToString("0") + "%, snapshot " + (u.Regen * 100f).ToString("0.##") +
                "%, plain hammer " + (plain.Regen * 100f).ToString("0.##") + "%");
            // The normal reload stays equal to plain, and only the at-full reload shrinks, by
            // division: a full roll of 25 on a 10 s plain reload gives a ReloadFull of 10 / 1.25 =
            // 8 s.
            Ac(Approx(u.Reload, plain.Reload, LumClipMax) && Approx(plain.Reload / u.ReloadFull, 1f + full / 100f, LumClipMax),
                "reload: roll " + full.ToString("0") + "%, " + u.Reload.ToString("0.##") + " s, at full " +
                u.ReloadFull.ToString("0.##") + " s (expected " + (plain.Reload / (1f + full / 100f)).ToString("0.##") + ")");
            Ac(Approx(u.Save, save / 100f, 0.001f),
                "bolts saved: roll " + save.ToString("0") + "%, snapshot " + (u.Save * 100f).ToString("0.##") + "%");
            // The snapshot's ailment rows are copied onto a blank hit so the chill build-up can be
            // read back, the same way the gauge hit below carries them.
            var b = new HitData(); CrossAilments.Put(b, u.Ailments);
            float chill = CrossAilments.Read(b, Stat.AilmentBuildPct, Subject.Chill);
            Ac(Approx(chill, build / 100f, 0.001f),
                "build-up: roll " + build.ToString("0") + "%, a bolt carries " + (chill * 100f).ToString("0.##") + "%");
            // a frame to stand
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");
            Vector3 dir = Fw(p);
            var at = Ground(p.transform.position + dir * 4f);
            for (int i = 0; i < 8; i++)
            {
                var cand = Quaternion.AngleAxis(45f * i, Vector3.up) * Fw(p);
                var g = Ground(p.transform.position + cand * 4f);
                if (!Physics.Linecast(g + Vector3.up, Ground(g + cand * 14f) + Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore))
                {
                    dir = cand; at = g;
                    Line("  info frame faces " + (45f * i).ToString("0") + "° from the character");
                    break;
                }
            }
            p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), at, Quaternion.LookRotation(dir), false, false);
            yield return W(0.3f);
            // The newest ballista owned by this player is the one just placed, since older ones
            // were destroyed at the start.
            var mine = BallistaPiece.All.LastOrDefault(x => x.Builder == p.GetPlayerID());
            if (!mine) { Ac(false, "no ballista set up"); Ballista.TestNoDrain = true; yield break; }
            // Switching back to the plain hammer shows that the placed piece keeps the snapshot it
            // was built with.
            yield return Wield(p, hammer, 2f);
            yield return W(0.5f);
            Ac(Approx(mine.Snapshot.Regen, rest / 100f, 0.001f) && Approx(mine.Snapshot.Save, save / 100f, 0.001f) &&
                Approx(mine.Snapshot.ReloadFull, u.ReloadFull, LumClipMax) && mine.Snapshot.Ailments != null &&
                Approx(mine.Snapshot.Factor[0], u.Factor[0], LumClipMax),
                "the hammer put away: standing ballista keeps its rows (restores " + (mine.Snapshot.Regen * 100f).ToString("0.##") +
                "%, saves " + (mine.Snapshot.Save * 100f).ToString("0.##") + "%, reload at full " +
                mine.Snapshot.ReloadFull.ToString("0.##") + " s, factor " + mine.Snapshot.Factor[0].ToString("0.###") + ")");
            var plainNow = Ballista.Take(p, w, bolts);
            Ac(Approx(plainNow.Regen, 0f, 0.0001f), "a new snapshot without the tool has none of it: " +
                (plainNow.Regen * 100f).ToString("0.##") + "%");

            // resting on a full one keeps it full; resting on a damaged one restores it and the wave shows
            var zdo = mine.GetComponent<ZNetView>().GetZDO();
            // Health is written straight to the ZDO, and the piece reads it back through Health.
            zdo.Set(ZDOVars.s_health, mine.MaxHealth);
            yield return W(2.5f);
            Ac(mine.Resting && mine.Health / mine.MaxHealth > 0.995f,
                "at rest a full ballista stays full: " + (mine.Health / mine.MaxHealth).ToString("P1") +
                ", resting " + mine.Resting);
            // Count of construct waves shown so far, so the check below only needs the count to
            // rise.
            int wf = WaveFx.Shown[(int)KillReaction.ConstructWave];
            zdo.Set(ZDOVars.s_health, mine.MaxHealth * 0.5f);
            float t0 = Time.time;
            yield return W(2f);
            float regained = mine.Health / mine.MaxHealth - 0.5f;
            // Regen is a fraction of max health per second: a rest roll of 5 over 2.0 s expects
            // +10%.
            float expect = (Time.time - t0) * rest / 100f;
            Ac(Approx(regained, expect, 0.012f), "at rest it restores: +" + regained.ToString("P1") + " in " +
                (Time.time - t0).ToString("0.0") + " s (expected +" + expect.ToString("P1") + ")");
            Ac(WaveFx.Shown[(int)KillReaction.ConstructWave] > wf, "the mending shows");
            string says = mine.Turret.GetHoverText();
            int idx = says.IndexOf("resting");
            Ac(idx >= 0, "the hover says it: «" + (idx >= 0 ? says.Substring(idx, Mathf.Min(36, says.Length - idx)) : says).Replace('\n', ' ') + "»");

            // a shot, then nothing for three seconds; the resting recommences
            zdo.Set("pt_bal_shot", U3Now);
            var hp0 = mine.Health / mine.MaxHealth;
            t0 = Time.time;
            yield return W(2f);
            float shotDrop = hp0 - mine.Health / mine.MaxHealth;
            // Outside rest the piece loses its health over Lifetime seconds, so 2 s on a 100 s
            // lifetime expects a 2% drop.
            float shotExpect = (Time.time - t0) / mine.Lifetime;
            Ac(!mine.Resting && Approx(shotDrop, shotExpect, 0.05f),
                "inside 3 s of a shot it does not rest, time runs: -" + shotDrop.ToString("P1") + " in " +
                (Time.time - t0).ToString("0.0") + " s (expected -" + shotExpect.ToString("P1") + ")");
            // The 2 s already waited plus 1.6 s puts the piece past the 3 s window, and the next
            // second must then show health rising again.
            yield return W(1.6f);
            float toRest = mine.Health / mine.MaxHealth;
            yield return W(1f);
            Ac(mine.Resting && mine.Health / mine.MaxHealth > toRest,
                "3 s after the last shot it rests again: " + toRest.ToString("P1") + " -> " + (mine.Health / mine.MaxHealth).ToString("P1"));

            // a ballista bolt fills the frost gauge; with the rows it fills more
            fwd = p.transform.forward;
            fills = new float[2];
            var probe = new HitData { m_hitType = HitData.HitType.Turret };
            Ballista.Mark(probe, mine.Id);
            var hit = new HitData { m_hitType = HitData.HitType.Turret };
            Ballista.Mark(hit, mine.Id);
            CrossAilments.Put(hit, mine.Snapshot.Ailments);
            // Slot 0 records the gauge fill from a bare marked bolt and slot 1 the fill from one
            // carrying the snapshot ailments; a build roll of 30 expects slot 1 to be 1.3 times
            // slot 0.
            yield return GaugeFx(probe, 0);
            yield return GaugeFx(hit, 1);
            float gFrost = fills[0], gChill = fills[1];
            Ac(gFrost > 0f && Approx(gChill / gFrost, 1f + build / 100f, 0.06f),
                "a ballista bolt fills the frost gauge: " + gFrost.ToString("0.###") + ", with the rows " +
                gChill.ToString("0.###") + " (×" + (gFrost > 0 ? gChill / gFrost : 0f).ToString("0.##") +
                ", expected ×" + (1f + build / 100f).ToString("0.##") + ")");

            // a target
            yield return W(0.3f);
            // Stands the character 2 m behind and 2 m to the right of the frame, off the line from
            // the frame to the target.
            p.transform.position = at - dir * 2f + Vector3.Cross(Vector3.up, dir) * 2f;
            if (p.GetAmmoItem() != bolts) p.EquipItem(bolts, true);
            // Resets health to full, clears the shot and reload times and refills the magazine, so
            // the first magazine starts at full health and should use ReloadFull.
            zdo.Set(ZDOVars.s_health, mine.MaxHealth);
            zdo.Set("pt_bal_shot", 0L);
            zdo.Set("pt_bal_next", 0L);
            zdo.Set("pt_bal_left", mine.Snapshot.Magazine);
            var target = Ground(at + dir * 14f);
            var tEye = mine.Turret.m_eye.transform.position;
            bool clearTarget = false;
            // Searches 14, 10 and then 7 m out, at the listed angles, for a spot the turret eye
            // can see. If none is clear, the straight 14 m spot is used and clearTarget logs
            // false.
            foreach (float d in new[] { 14f, 10f, 7f })
            {
                foreach (float ang in new[] { 0f, 20f, -20f, SweepRadius, -40f })
                {
                    var c = Ground(at + Quaternion.AngleAxis(ang, Vector3.up) * dir * d);
                    if (!Physics.Linecast(tEye, c + Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore))
                    {
                        target = c;
                        clearTarget = true;
                        break;
                    }
                }
                if (clearTarget) break;
            }
            Line("  info fight spot: clear " + clearTarget + ", " + Vector3.Distance(at, target).ToString("0.0") + " m from the frame");
            var boarGo = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"),
                target + Vector3.up * 0.2f, Quaternion.LookRotation(at - target));
            var boar = boarGo.GetComponent<Character>();
            Calm(new List<Character> { boar });
            // A million health and default damage modifiers keep the boar alive and hittable for
            // every shot of both magazines.
            boar.SetMaxHealth(1000000f);
            boar.SetHealth(1000000f);
            boar.m_damageModifiers = default;
            int rightMag = mine.Snapshot.Magazine;
            int firedAt = mine.ShotsFired;
            float comeback1 = -1f, comeback2 = -1f;
            float deadline = Time.time + 16f;
            // Baseline for the bolt count that is compared after the fight.
            int dropAt = DropRolls();
            // Set to 1 for the first magazine, matching the "chance forced to 1" check below, and
            // cleared to 0 once that magazine is spent.
            zdo.Set("pt_bal_sv", 1f);
            yield return W(0.5f);

            var tturret = mine.Turret;
            var tPoint = tturret.m_eye.transform.position;
            var tBoar = boar.GetCenterPoint();
            // Diagnostics only: these values go into the info line, and no check depends on them.
            bool lineClear = Physics.Linecast(tPoint, tBoar, out var tHit, LayerMask.GetMask("terrain", "static_solid", "Default", "piece"), QueryTriggerInteraction.Ignore);
            var sighted = BaseAI.FindClosestCreature(tturret.transform, tPoint, 0f, tturret.m_viewDistance,
                tturret.m_horizontalAngle, false, false, true, tturret.m_targetPlayers, tturret.m_targetTamed,
                tturret.m_targetEnemies, tturret.m_targetCharacters);
            Line("  info fight: state " + mine.CurrentState + ", target " + (mine.Target?.m_name ?? AgNone) +
                ", game's search " + (sighted?.m_name ?? AgNone) + ", boar " +
                Vector3.Distance(tPoint, tBoar).ToString("0.0") + " m, blocked " +
                (lineClear ? tHit.collider.transform.root.name + "/" + tHit.collider.name + " at " + tHit.distance.ToString("0.0") : "no") +
                ", facing " + Vector3.Angle(tturret.transform.forward, tBoar - tPoint).ToString("0") + "° of " +
                tturret.m_horizontalAngle.ToString("0") + ", active bolt " + Ballista.BoltId(Ballista.ActiveBolt(p)) +
                ", limit " + Ballista.Limit(Progress.Current.Stats) + ", rank " + Ballista.Rank(mine));
            mine.ForceTarget(boar, 30f);
            // The loop ends on the 16 s deadline, when the piece is gone, or once the second
            // reload time is taken.
            while (Time.time < deadline && mine && comeback2 < 0f)
            {
                int shotsNow = mine.ShotsFired - firedAt;
                // Once one magazine has been fired, the time left to pt_bal_next, in seconds, is
                // that magazine's reload; e.g. a stored end 7400 ms after U3Now gives 7.4 s.
                if (comeback1 < 0f && shotsNow >= rightMag)
                {
                    comeback1 = (zdo.GetLong("pt_bal_next", 0L) - U3Now) / 1000f;
                    zdo.Set("pt_bal_sv", 0f);
                    zdo.Set("pt_bal_next", 0L);
                    // Dropping to 60% makes the second magazine start below full health, so its
                    // reload should match the plain Reload.
                    zdo.Set(ZDOVars.s_health, mine.MaxHealth * 0.6f);
                }
                else if (comeback2 < 0f && shotsNow >= rightMag * 2)
                    comeback2 = (zdo.GetLong("pt_bal_next", 0L) - U3Now) / 1000f;
                if (boar)
                {
                    // The boar is snapped back when it drifts more than 0.5 m (0.25 squared),
                    // which keeps it at the spot the eye was checked against.
                    if ((boar.transform.position - target).sqrMagnitude > 0.25f)
                    {
                        boar.transform.position = target + Vector3.up * 0.2f;
                        boar.m_body.velocity = Vector3.zero;
                    }
                }
                // The target is renewed every frame with a 5 s hold, so it never lapses during the
                // loop.
                if (boar) mine.ForceTarget(boar, 5f);
                yield return null;
            }
            // The fall in DropRolls over the fight must equal one magazine, give or take one: the
            // first magazine saved and the second paid.
            var dMagBolts = dropAt - DropRolls();
            Line("  info fight over: state " + (mine?.CurrentState) + ", target " + (mine?.Target?.m_name ?? AgNone) +
                ", shots " + (mine?.ShotsFired - firedAt) +
                ", refusal «" + (mine?.LastRefusal ?? AgNone) + "»");
            // Each reload is compared with a 0.25 s tolerance; a measurement that was never taken
            // stays at -1 and fails the greater-than-zero test.
            Ac(comeback1 > 0f && Approx(comeback1, mine ? mine.Snapshot.ReloadFull : 0f, 0.25f),
                "a magazine begun at full: reload " + comeback1.ToString("0.##") + " s (at full " +
                (mine ? mine.Snapshot.ReloadFull : 0f).ToString("0.##") + "), " + (mine?.ShotsFired - firedAt) + " shots, refusal «" + (mine?.LastRefusal ?? AgNone) + "»");
            Ac(comeback2 > 0f && Approx(comeback2, mine ? mine.Snapshot.Reload : 0f, 0.25f),
                "the next magazine, not at full: reload " + comeback2.ToString("0.##") + " s (plain " +
                (mine ? mine.Snapshot.Reload : 0f).ToString("0.##") + ")");
            Ac(mine && dMagBolts >= rightMag - 1 && dMagBolts <= rightMag + 1,
                "all saved for the first magazine (chance forced to 1), paid for the second: " +
                dMagBolts + " bolts for " + rightMag + " shots");

            // Cleanup removes the boar, the piece and every item given, so the test can run again
            // from a clean inventory.
            if (boar) ZNetScene.instance.Destroy(boar.gameObject);
            if (mine) ZNetScene.instance.Destroy(mine.gameObject);
            p.UnequipItem(hammer, false);
            p.GetInventory().RemoveItem(hammer);
            p.GetInventory().RemoveItem(unique);
            p.UnequipItem(bolts, false);
            p.GetInventory().RemoveItem(bolts);
            p.GetInventory().RemoveItem(w);
            Ballista.TestNoDrain = true;
        }
    }
}
