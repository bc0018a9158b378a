/*
 * Runs a coroutine test of the unique hammer's hold on ballistas. It clears this player's old
 * ballistas and bolts, then gives a crossbow, bolts and a plain siege hammer, and compares a
 * snapshot taken with that plain hammer against one taken with the unique hammer, checking each
 * value against the item's rolls. Next it places a ballista, switches back to the plain hammer,
 * and checks that the placed piece kept the unique values while a fresh snapshot has none. It then
 * drives health through the piece's ZDO to check resting, compares frost gauge fill, and runs a
 * forced fight against a boar to measure two reloads and the bolts paid.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The unique hammer makes a ballista restore itself while at rest and save its bolts,
        // and the hammer put away leaves the ballista standing with what it learned.
        static IEnumerator U3Hammer(Player p)
        {
            Line("  -- Hammer of the Patient Master");
            Clear(p);
            Rows();
            // Held false for the whole run; both the early exit and the normal end set it back to
            // true.
            Ballista.TestNoDrain = false;
            // A fresh world is still settling; ballistas and bolts left from earlier runs
            // are cleared so that the weapons are the ones this test gives.
            yield return W(ArenaBumpsMax);
            // ToArray takes a copy first, so the loop never walks All while it destroys pieces;
            // only this player's ballistas go, and null entries are skipped.
            foreach (BallistaPiece old in BallistaPiece.All.ToArray())
            {
                if (old != null && old.Builder == p.GetPlayerID())
                {
                    ZNetScene.instance.Destroy(old.gameObject);
                }
            }
            // ToList copies the matching stacks before RemoveItem changes the inventory; an
            // equipped stack is unequipped before removal.
            foreach (ItemDrop.ItemData pile in ((Humanoid)p).GetInventory().GetAllItems().Where(i => i.m_shared.m_ammoType == "$ammo_bolts").ToList())
            {
                if (((Humanoid)p).GetAmmoItem() == pile)
                {
                    ((Humanoid)p).UnequipItem(pile, false);
                }
                ((Humanoid)p).GetInventory().RemoveItem(pile);
            }
            // The same bow and bolts are passed to every snapshot, so any difference between
            // snapshots comes only from the hammer held.
            ItemDrop.ItemData bow = Kit(Give(p, "CrossbowArbalest"));
            OnHotbar(p, bow);
            ItemDrop.ItemData bolts = ((Humanoid)p).GetInventory().AddItem("BoltIron", 100, 1, 0, 0L, "", false, false);
            ((Humanoid)p).EquipItem(bolts, true);
            yield return W(0.2f);
            // The plain siege hammer gives the baseline snapshot taken below.
            ItemDrop.ItemData hammer = Give(p, "PT_SiegeHammer");
            yield return Wield(p, hammer, 2f);
            // Equipped but not put away: its rows must already be there, or the snapshot
            // would be taken before the item came in and the beat would teach nothing.
            yield return W(ArenaBumpsMax);
            Ballista.Snapshot plain = Ballista.Take(p, bow, bolts);
            ItemDrop.ItemData hammer3 = U3Give(p, "PT_Unique_Hammer");
            yield return Wield(p, hammer3, 2f);
            yield return W(0.8f);
            U3Tooltip(hammer3, Loot.UniqueGear.Find("PT_Unique_Hammer"));
            PieceTable conTable = hammer3.m_shared.m_buildPieces;
            Ac(Ballista.IsHammer(hammer3) && conTable != null && conTable.m_pieces.Contains(Ballista.PiecePrefab), $"the tool sets up ballistas: siege hammer {Ballista.IsHammer(hammer3)}, ballista in its table {(conTable != null && conTable.m_pieces.Contains(Ballista.PiecePrefab))}");
            // The rolls come as percents, so every expectation divides by 100; for example, a rest
            // roll of 5 means a Regen of 0.05.
            float rest = U3Roll(hammer3, "unique.ballista-rest-regen"), full = U3Roll(hammer3, "unique.ballista-full-reload"), rise = U3Roll(hammer3, "unique.ballista-buildup"), save = U3Roll(hammer3, "unique.ballista-bolt-save");
            Ballista.Snapshot withTool = Ballista.Take(p, bow, bolts);
            // Only the ratio matters: a plain factor of 1.0 must become 0.8.
            Ac(Near(withTool.Factor[0] / plain.Factor[0], 0.8f, LumClipMax), $"×0.8 ballista damage: factor {plain.Factor[0]:0.###} -> {withTool.Factor[0]:0.###}");
            // The plain snapshot must restore nothing, so any restoration comes from the unique
            // hammer alone.
            Ac(Near(withTool.Regen, rest / 100f, 0.001f) && Near(plain.Regen, 0f, 1e-4f), $"restoration: roll {rest:0}%, snapshot {withTool.Regen * 100f:0.##}%, plain hammer {plain.Regen * 100f:0.##}%");
            // The plain reload stays the same, and the at-full reload is the plain one divided by
            // 1 + full/100; a plain 4 s with a roll of 25 gives 3.2 s.
            Ac(Near(withTool.Reload, plain.Reload, LumClipMax) && Near(plain.Reload / withTool.ReloadFull, 1f + full / 100f, LumClipMax), $"reload: roll {full:0}%, {withTool.Reload:0.##} s, at full {withTool.ReloadFull:0.##} s (expected {plain.Reload / (1f + full / 100f):0.##})");
            Ac(Near(withTool.Save, save / 100f, 0.001f), $"bolts saved: roll {save:0}%, snapshot {withTool.Save * 100f:0.##}%");
            // A throwaway HitData carries the snapshot's ailments, so the chill build-up of one
            // bolt can be read back.
            HitData builder = new HitData();
            CrossAilments.Put(builder, withTool.Ailments);
            float chillOne = CrossAilments.Read(builder, Stat.AilmentBuildPct, Subject.Chill);
            Ac(Near(chillOne, rise / 100f, 0.001f), $"build-up: roll {rise:0}%, a bolt carries {chillOne * 100f:0.##}%");

            // The ballista is set up in front of the character, facing a direction with a
            // clear line of sight; the unique hammer is then put away and the standing
            // ballista is measured on its own.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");
            // The fallback is the spot 4 m straight ahead. It is replaced by the first of eight
            // 45° turns whose line, from 1 m above the spot to 0.6 m above the ground 14 m further
            // on, hits nothing in mask.
            Vector3 face = Fw(p);
            Vector3 at = Ground(p.transform.position + face * 4f);
            for (int i = 0; i < 8; i++)
            {
                Vector3 cand = Quaternion.AngleAxis(45f * i, Vector3.up) * Fw(p);
                Vector3 c = Ground(p.transform.position + cand * 4f);
                if (!Physics.Linecast(c + Vector3.up * 1f, Ground(c + cand * 14f) + Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore))
                {
                    face = cand;
                    at = c;
                    Line($"  info frame faces {45f * i:0}° from the character");
                    break;
                }
            }
            // The ballista is placed through the player, facing the chosen direction.
            p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), at, Quaternion.LookRotation(face), false, false);
            yield return W(ArenaBumpsMax);
            // The new piece is found by being within 1 m of the placement spot; if several
            // qualify, the last one in All wins.
            BallistaPiece ours = BallistaPiece.All.LastOrDefault(b => (float)Vector3.Distance(b.transform.position, at) < 1f);
            if (ours == null)
            {
                // With no ballista there is nothing left to test, so the flag is restored and the
                // coroutine ends.
                Ac(false, "no ballista set up");
                Ballista.TestNoDrain = true;
                yield break;
            }
            // Wielding the plain hammer puts the unique one away.
            yield return Wield(p, hammer, 2f);
            yield return W(0.5f);
            // Each value on the standing piece must still match the snapshot taken with the unique
            // hammer.
            Ac(Near(ours.Snapshot.Regen, rest / 100f, 0.001f) && Near(ours.Snapshot.Save, save / 100f, 0.001f) && Near(ours.Snapshot.ReloadFull, withTool.ReloadFull, LumClipMax) && ours.Snapshot.Ailments != null && Near(ours.Snapshot.Factor[0], withTool.Factor[0], LumClipMax), $"the hammer put away: standing ballista keeps its rows (restores {ours.Snapshot.Regen * 100f:0.##}%, saves {ours.Snapshot.Save * 100f:0.##}%, reload at full {ours.Snapshot.ReloadFull:0.##} s, factor {ours.Snapshot.Factor[0]:0.###})");
            Ballista.Snapshot gone = Ballista.Take(p, bow, bolts);
            // A snapshot taken now restores nothing, which shows the values live on the piece and
            // not on the player.
            Ac(Near(gone.Regen, 0f, 1e-4f), $"a new snapshot without the tool has none of it: {gone.Regen * 100f:0.##}%");

            // The ballista's health is its lifetime: at rest a full one stays full, a spent
            // one restores at the rolled rate, and its hover says so.
            ZDO zdo = ours.GetComponent<ZNetView>().GetZDO();
            // Health is written straight into the ZDO; after 2.5 s at rest it must stay above
            // 99.5%.
            zdo.Set(ZDOVars.s_health, ours.MaxHealth);
            yield return W(2.5f);
            Ac(ours.Resting && ours.Health / ours.MaxHealth > 0.995f, $"at rest a full ballista stays full: {ours.Health / ours.MaxHealth:P1}, resting {ours.Resting}");
            // The counter is read before damage, so the later check counts only mending shown
            // after this point.
            int shownBefore = WaveFx.Shown[47];
            zdo.Set(ZDOVars.s_health, ours.MaxHealth * 0.5f);
            float time1 = Time.time;
            yield return W(2f);
            float mended = ours.Health / ours.MaxHealth - 0.5f;
            // The expected gain is elapsed seconds times the rate: 2 s at a 5% roll gives +10% of
            // max health, within 0.012.
            float expect = (Time.time - time1) * rest / 100f;
            Ac(Near(mended, expect, 0.012f), $"at rest it restores: +{mended:P1} in {Time.time - time1:0.0} s (expected +{expect:P1})");
            Ac(WaveFx.Shown[47] > shownBefore, "the mending shows");
            string hover = ours.Turret.GetHoverText();
            // Up to 36 characters from "resting" are quoted, with line breaks flattened.
            int at1 = hover.IndexOf("resting");
            Ac(at1 >= 0, $"the hover says it: «{(at1 >= 0 ? hover.Substring(at1, Mathf.Min(36, hover.Length - at1)) : hover).Replace('\n', ' ')}»");
            // Right after a shot it does not rest and its lifetime runs down.
            zdo.Set("pt_bal_shot", U3Now);
            float shot2 = ours.Health / ours.MaxHealth;
            float time2 = Time.time;
            yield return W(2f);
            float faster = shot2 - ours.Health / ours.MaxHealth;
            float elapsed = (Time.time - time2) / ours.Lifetime;
            Ac(!ours.Resting && Near(faster, elapsed, 0.05f), $"inside 3 s of a shot it does not rest, time runs: -{faster:P1} in {Time.time - time2:0.0} s (expected -{elapsed:P1})");
            // About 3.6 s have now passed since the marked shot, past the 3 s window, so over the
            // next second health must rise.
            yield return W(1.6f);
            float spent = ours.Health / ours.MaxHealth;
            yield return W(1f);
            Ac(ours.Resting && ours.Health / ours.MaxHealth > spent, $"3 s after the last shot it rests again: {spent:P1} -> {ours.Health / ours.MaxHealth:P1}");

            // A ballista bolt carrying the rows fills the frost gauge by the rolled build-up
            // more than one without them.
            Vector3 fwd = p.transform.forward;
            float[] fills = new float[2];
            // Both hits are turret hits marked with this ballista's Id; only the second carries
            // its ailments, so the ratio of the two fills isolates the build-up.
            HitData boarHeavy = new HitData { m_hitType = HitData.HitType.Turret };
            Ballista.Mark(boarHeavy, ours.Id);
            HitData boarShot = new HitData { m_hitType = HitData.HitType.Turret };
            Ballista.Mark(boarShot, ours.Id);
            CrossAilments.Put(boarShot, ours.Snapshot.Ailments);
            yield return FillGauge(p, fwd, fills, boarHeavy, 0);
            yield return FillGauge(p, fwd, fills, boarShot, 1);
            float atMelee = fills[0];
            float atBallista = fills[1];
            Ac(atMelee > 0f && Near(atBallista / atMelee, 1f + rise / 100f, 0.06f), $"a ballista bolt fills the frost gauge: {atMelee:0.###}, with the rows {atBallista:0.###} (×{(atMelee > 0f ? atBallista / atMelee : 0f):0.##}, expected ×{(1f + rise / 100f):0.##})");
            yield return W(ArenaBumpsMax);
            // The player stands 2 m behind the frame and 2 m to one side; the cross product with
            // up gives a horizontal sideways direction.
            p.transform.position = at - face * 2f + Vector3.Cross(Vector3.up, face) * 2f;
            // The bolts are equipped again if the ammo slot no longer holds them.
            if (((Humanoid)p).GetAmmoItem() != bolts)
            {
                ((Humanoid)p).EquipItem(bolts, true);
            }

            // A live fight: the first magazine begins at full health and saves every bolt,
            // the second pays for its bolts and reloads at the plain rate.
            zdo.Set(ZDOVars.s_health, ours.MaxHealth);
            zdo.Set("pt_bal_shot", 0L);
            zdo.Set("pt_bal_next", 0L);
            zdo.Set("pt_bal_left", ours.Snapshot.Magazine);
            Vector3 shelf = Ground(at + face * 14f);
            Vector3 aim = ours.Turret.m_eye.transform.position;
            bool open = false;
            // Candidate spots are tried at 14, 10 and 7 m, at 0, ±20 and ±40 degrees off the
            // facing; the first with a clear line from the eye wins. If none is clear, the spot
            // stays 14 m straight ahead and the log shows clear False.
            foreach (float distance in new[] { 14f, 10f, 7f })
            {
                foreach (float side in new[] { 0f, 20f, -20f, 40f, -40f })
                {
                    Vector3 cand = Ground(at + Quaternion.AngleAxis(side, Vector3.up) * face * distance);
                    if (!Physics.Linecast(aim, cand + Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore))
                    {
                        shelf = cand;
                        open = true;
                        break;
                    }
                }
                if (open) break;
            }
            Line($"  info fight spot: clear {open}, {Vector3.Distance(at, shelf):0.0} m from the frame");
            // The boar is calmed, given a million health and cleared of damage modifiers, so it
            // outlasts two magazines.
            Character target = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), shelf + Vector3.up * 0.2f, Quaternion.LookRotation(at - shelf)).GetComponent<Character>();
            Calm(new List<Character> { target });
            target.SetMaxHealth(1000000f);
            target.SetHealth(1000000f);
            target.m_damageModifiers = default;
            int magazine = ours.Snapshot.Magazine;
            int shotsBefore = ours.ShotsFired;
            float reloadOne = -1f, reloadTwo = -1f;
            float ends = Time.time + 16f;
            // Bolts are counted by shared name before the fight; the difference afterwards is what
            // was paid.
            int baseBolts = ((Humanoid)p).GetInventory().CountItems(bolts.m_shared.m_name, -1);
            // Per the final check, this forces the save chance to 1 for the first magazine only.
            zdo.Set("pt_bal_sv", 1f);
            yield return W(0.5f);
            Turret turret = ours.Turret;
            Vector3 eye = turret.m_eye.transform.position;
            Vector3 toTarget = target.GetCenterPoint();
            RaycastHit lineHit;
            // This block only gathers diagnostics for the log line below; nothing in it is
            // checked.
            bool blocked = Physics.Linecast(eye, toTarget, out lineHit, LayerMask.GetMask("terrain", "static_solid", "Default", "piece"), QueryTriggerInteraction.Ignore);
            Character seen = BaseAI.FindClosestCreature(turret.transform, eye, 0f, turret.m_viewDistance, turret.m_horizontalAngle, false, false, true, turret.m_targetPlayers, turret.m_targetTamed, turret.m_targetEnemies, turret.m_targetCharacters);
            Line($"  info fight: state {ours.CurrentState}, target {ours.Target?.m_name ?? AgNone}, game's search {seen?.m_name ?? AgNone}, boar {Vector3.Distance(eye, toTarget):0.0} m, blocked {(blocked ? $"{lineHit.collider.transform.root.name}/{lineHit.collider.name} at {lineHit.distance:0.0}" : "no")}, facing {Vector3.Angle(turret.transform.forward, toTarget - eye):0}° of {turret.m_horizontalAngle:0}, active bolt {Ballista.BoltId(Ballista.ActiveBolt(p, null))}, limit {Ballista.Limit(Progress.Current.Stats)}, rank {Ballista.Rank(ours)}");
            ours.ForceTarget(target, 30f);
            while (Time.time < ends && ours != null && reloadTwo < 0f)
            {
                int fired = ours.ShotsFired - shotsBefore;
                // Once the first magazine is spent, the reload is the time left until pt_bal_next,
                // in ms converted to seconds: 3200 ms ahead gives 3.2 s. Saving is then switched
                // off, the timer cleared, and health set to 60%, so the second magazine starts
                // below full.
                if (reloadOne < 0f && fired >= magazine)
                {
                    reloadOne = (zdo.GetLong("pt_bal_next", 0L) - U3Now) / 1000f;
                    zdo.Set("pt_bal_sv", 0f);
                    zdo.Set("pt_bal_next", 0L);
                    zdo.Set(ZDOVars.s_health, ours.MaxHealth * 0.6f);
                }
                else if (reloadTwo < 0f && fired >= magazine * 2)
                {
                    reloadTwo = (zdo.GetLong("pt_bal_next", 0L) - U3Now) / 1000f;
                }
                // If the boar drifts more than 0.5 m (a squared distance of 0.25), it is put back
                // and stopped.
                if (target != null && (target.transform.position - shelf).sqrMagnitude > 0.25f)
                {
                    target.transform.position = shelf + Vector3.up * 0.2f;
                    target.m_body.velocity = Vector3.zero;
                }
                if (target != null)
                {
                    // The target is forced again every frame so the ballista keeps firing at it.
                    ours.ForceTarget(target, 5f);
                }
                yield return null;
            }
            // With the first magazine saved, about one magazine of bolts should be paid, allowing
            // one either way.
            int spentBolts = baseBolts - ((Humanoid)p).GetInventory().CountItems(bolts.m_shared.m_name, -1);
            Line($"  info fight over: state {ours?.CurrentState}, target {ours?.Target?.m_name ?? AgNone}, shots {ours?.ShotsFired - shotsBefore}, refusal «{ours?.LastRefusal ?? AgNone}»");
            // The first reload must match the at-full value within 0.25 s, and the second must
            // match the plain value.
            Ac(reloadOne > 0f && Near(reloadOne, ours != null ? ours.Snapshot.ReloadFull : 0f, 0.25f), $"a magazine begun at full: reload {reloadOne:0.##} s (at full {(ours != null ? ours.Snapshot.ReloadFull : 0f):0.##}), {ours?.ShotsFired - shotsBefore} shots, refusal «{ours?.LastRefusal ?? AgNone}»");
            Ac(reloadTwo > 0f && Near(reloadTwo, ours != null ? ours.Snapshot.Reload : 0f, 0.25f), $"the next magazine, not at full: reload {reloadTwo:0.##} s (plain {(ours != null ? ours.Snapshot.Reload : 0f):0.##})");
            Ac(ours != null && spentBolts >= magazine - 1 && spentBolts <= magazine + 1, $"all saved for the first magazine (chance forced to 1), paid for the second: {spentBolts} bolts for {magazine} shots");
            if (target != null)
            {
                // Cleanup removes the boar, the ballista and every item given during the run.
                ZNetScene.instance.Destroy(target.gameObject);
            }
            if (ours != null)
            {
                ZNetScene.instance.Destroy(ours.gameObject);
            }
            ((Humanoid)p).UnequipItem(hammer, false);
            ((Humanoid)p).GetInventory().RemoveItem(hammer);
            ((Humanoid)p).GetInventory().RemoveItem(hammer3);
            ((Humanoid)p).UnequipItem(bolts, false);
            ((Humanoid)p).GetInventory().RemoveItem(bolts);
            ((Humanoid)p).GetInventory().RemoveItem(bow);
            Ballista.TestNoDrain = true;
        }
    }
}
