/*
 * Runs a coroutine self-test. It unlocks every gem board cell, lifts the combat lock and turns the
 * player toward open space in the arena. It then runs a chain of DupRun checks: a sword swing, a
 * staff Fireball, a hand-cast Magma Strike, an On Hit meta gem firing off a swing, burning ticks,
 * overlapping ground patches, and the format of tick numbers. Each stage spawns a dummy at a set
 * distance and triggers an action. A verdict then reads the recorded rows and returns null to pass
 * or a failure message. Before each stage the board is swapped with GemPlayer.TestSet, then
 * Invalidate and SchemeChanged (and usually AltAttacks.Refresh), so that stage sees its own
 * scheme.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Driven as a coroutine: each yield of W, Wield, SpWait or DupRun hands control back until
        /// that step is done, so the stages run strictly in the order written.
        /// </summary>
        private static IEnumerator DupHits1204Step(Player p)
        {
            ErrStart();
            // acBad counts failed Ac checks; it is zeroed here so the summary line reports only
            // this run.
            acBad = 0;
            // The flat stamina and eitr mods give headroom for repeated swings and for the 600
            // eitr top-ups before each cast.
            Clear(p); Rows(new Mod(Stat.MaxStaminaFlat, 500f), new Mod(Stat.MaxEitrFlat, 600f));
            p.SetGodMode(true); PinSkillRoll();
            yield return ToArena(p);
            // The raw board is saved before any TestSet so the finally block can put the player's
            // own board back; null leads to a fresh board instead.
            string rawBoard = GemPlayer.Raw; var made = new List<Character>();
            try
            {
                var full = BoardState.Fresh();
                // Every cell id goes into Unlocked, so any gem placed later can sit on any cell.
                foreach (var cell in GemBoard.Cells) full.Unlocked.Add(cell.Id);
                GemPlayer.TestSet(full); GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
                GemPlayer.CombatLockOff = true;
                yield return W(ArenaBumpsMax);
                // the sword needs something to hit: a dummy a couple of paces out, on our line;
                // and one 8 m out for the fireball test
                Vector3 f = p.transform.forward; f.y = 0f; f.Normalize();
                // aim along a direction with nothing in it
                for (int i = 0; i < 16; i++)
                {
                    // Sixteen steps of 22.5 degrees cover the whole circle starting from the
                    // current facing, e.g. i = 4 is 90 degrees clockwise seen from above.
                    Vector3 d = Quaternion.AngleAxis(22.5f * i, Vector3.up) * f;
                    // A direction is kept only if both the eye-height and the waist-height ray
                    // find no solid within 16 m; if none is clear, f keeps the original flat
                    // forward.
                    if (Physics.Raycast(p.GetEyePoint(), d, 16f, RecallThrow.Solids, QueryTriggerInteraction.Ignore)) continue;
                    if (Physics.Raycast(p.transform.position + Vector3.up * 0.5f, d, 16f, RecallThrow.Solids, QueryTriggerInteraction.Ignore)) continue;
                    f = d; break;
                }
                p.transform.rotation = Quaternion.LookRotation(f); // the hit only lands on what we face
                var ctrl = p.GetComponent<PlayerController>();
                if (ctrl != null) ctrl.enabled = false; // a moving player's camera no longer agrees with our ray
                // Yaw and zero pitch match the body rotation, so aimed attacks go level along f.
                p.m_lookYaw = Quaternion.LookRotation(f); p.m_lookPitch = 0f;
                var sword = Give(p, "SwordIron");
                yield return Wield(p, sword, 4f);
                // Each dummy is added to made; 1.7 m keeps it within sword reach, and the finally
                // block kills whatever is still listed.
                var dm = Dummy(p, made, 1.7f);
                yield return W(0.6f);
                Face(p, dm, false);
                // DupRun takes a label, the dummy, the action, a recording window in seconds and a
                // verdict over the recorded rows.
                yield return DupRun("sword swing", dm, () => SwordPower(p), 1.5f, DupSame);
                yield return SpWait(() => Grounded(p), 2f);
                ClearDummies(made);
                yield return W(ArenaBumpsMax);

                // ---- Fireball off a staff with the gem deployed --------------------------------
                var staff = Give(p, "StaffFireball");
                yield return W(0.4f);
                var gem = GemCatalog.Find("spell-fireball");
                // deployed holds something only when SpDeploy placed the gem; only then is it
                // moved back home below.
                string deployed = SpDeploy(staff, gem);
                yield return W(ArenaBumpsMax);
                yield return Wield(p, staff, 4f);
                yield return SpWait(() => Wielding(p, staff), 2f);
                dm = Dummy(p, made, 8f);
                yield return W(0.6f);
                SpAim(p, dm);
                p.AddEitr(600f);
                yield return DupRun("Fireball", dm, () => CastFireball(p), 2.5f, DupSame);
                yield return SpWait(() => Grounded(p), 2f);
                ClearDummies(made);
                // The gem goes to a home slot named "home:" plus the gem id, "@" and the staff's
                // uid.
                if (deployed != null) GemPlayer.Move(deployed, "home:" + gem.Id + "@" + ItemGrants.UidOf(staff));
                yield return W(ArenaBumpsMax);

                // ---- Magma Strike cast by hand ------------------------------------------------
                var first = GbAt(0, 0);
                var second = GbAt(1, 0);
                // This board has only effect-fire, on the cell at (0, 0).
                GemPlayer.TestSet(GbBoard((first.Id, "effect-fire")));
                GemPlayer.Invalidate(); GemRuntime.SchemeChanged(); AltAttacks.Refresh();
                yield return W(0.4f);
                yield return Wield(p, staff, 4f);
                AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                dm = Dummy(p, made, 6f);
                yield return W(0.6f);
                SpAim(p, dm);
                p.AddEitr(600f);
                SpellGems.TestAim = dm;
                // The hand-cast counter is read before the run, so the line below prints only the
                // casts this stage made.
                int casts = SpellGems.HandCasts;
                yield return DupRun("Magma Strike hand cast", dm, () => HandCast(p), 2.5f, rows =>
                {
                    string same = DupSame(rows);
                    if (same != null) return same;
                    // Each blunt Burning apply must be followed by a Text row ending in "type 100"
                    // to "type 115": "type 107" passes, while "type 116" or "type 3" fails.
                    for (int i = 0; i + 1 < rows.Count; i++)
                        if (rows[i].Kind == "Apply" && rows[i].What.StartsWith("Burning [blunt") && rows[i + 1].Kind == "Text"
                            && !Regex.IsMatch(rows[i + 1].What, @"type 1(0\d|1[0-5])$"))
                            return "a ground tick's blunt shown as " + rows[i + 1].What;
                    return null;
                });
                Line("  (hand casts " + (SpellGems.HandCasts - casts) + ")");
                SpellGems.TestAim = null;
                yield return SpWait(() => Grounded(p), 2f);
                ClearDummies(made);

                // ---- On Hit meta gem firing Magma Strike off a sword swing --------------------
                GemPlayer.TestSet(GbBoard((first.Id, "activate-hit"), (second.Id, "effect-fire")));
                GemPlayer.Invalidate(); GemRuntime.SchemeChanged(); AltAttacks.Refresh();
                yield return W(0.4f);
                // The swing gets 40 fire damage for this stage; it is set back to 0 once the stage
                // ends.
                sword.m_shared.m_damages.m_fire = 40f;
                yield return Wield(p, sword, 4f);
                dm = Dummy(p, made, 1.7f);
                yield return W(0.6f);
                Face(p, dm, false);
                p.AddEitr(600f);
                // If the cell has no node, meta stays null: no energy is set and the printed works
                // value is empty.
                Node meta = GemPlayer.Scheme.Nodes.TryGetValue(first.Id, out Node found) ? found : null;
                // Filling the meta gem's energy lets it fire on the first hit instead of waiting
                // to charge.
                if (meta != null) MetaEnergy.Set(meta, MetaEnergy.Full(meta));
                int fires = MetaEnergy.Fires;
                yield return DupRun("On Hit meta gem + Magma Strike off a sword swing", dm, () => SwordPower(p), 2.5f, DupSame);
                Line("  (meta gem fired " + (MetaEnergy.Fires - fires) + ", works " + meta?.Works + ")");
                yield return SpWait(() => Grounded(p), 2f);
                ClearDummies(made);
                sword.m_shared.m_damages.m_fire = 0f;

                // ---- burning ticks --------------------------------------------------------------
                GemPlayer.TestSet(full); GemPlayer.Invalidate(); GemRuntime.SchemeChanged(); AltAttacks.Refresh();
                yield return W(ArenaBumpsMax);
                yield return W(3.5f);
                dm = Dummy(p, made, 3f);
                yield return W(0.6f);
                yield return DupRun("burning over 3 s", dm, () => Ignite(p, dm), 3.2f, rows =>
                {
                    int ticks = rows.Count(r => r.Kind == "Apply" && r.What.StartsWith("Burning [fire"));
                    int texts = rows.Count(r => r.Kind == "Text");
                    // Over 3.2 s, 2 to 4 fire ticks pass, each with exactly one Text row: 3 ticks
                    // with 3 texts pass, 3 ticks with 6 texts fail.
                    if (ticks < 2 || ticks > 4 || texts != ticks)
                        return ticks + " ticks, " + texts + " texts in 3.2 s (want 3 ticks, one text each)";
                    return null;
                });
                ClearDummies(made);

                // ---- overlapping ground patches ------------------------------------------------
                var left = GbAt(-1, 0);
                GemPlayer.TestSet(GbBoard((first.Id, "effect-fire"), (left.Id, "spell-mire-bloom")));
                GemPlayer.Invalidate(); GemRuntime.SchemeChanged(); AltAttacks.Refresh();
                yield return W(0.4f);
                yield return Wield(p, staff, 4f);
                yield return W(ArenaBumpsMax);
                // Both nodes are looked up by cell id and may be null if the scheme lacks that
                // cell.
                Node magma = GemPlayer.Scheme.Nodes.TryGetValue(first.Id, out Node magmaNode) ? magmaNode : null;
                Node mire = GemPlayer.Scheme.Nodes.TryGetValue(left.Id, out Node mireNode) ? mireNode : null;
                dm = Dummy(p, made, 5f);
                yield return W(0.6f);
                // The PatchHeld counter is snapshotted so the printout and the Ac check below see
                // only this stage's increase.
                int held = GemHits.PatchHeld;
                yield return DupRun("two overlapping Magma Strike patches", dm, () => TwoPatches(p, magma, dm), 2.6f, rows =>
                {
                    int ground = rows.Count(r => IsGroundTick(r) && r.What.StartsWith("Burning"));
                    // Two patches should give one tick per 0.5 s rather than one per patch, so 4
                    // to 6 ticks in 2.6 s pass and about 10 would fail.
                    if (ground < 4 || ground > 6)
                        return ground + " ground ticks in 2.6 s from two patches (want 5: one per 0.5 s, the strongest)";
                    return null;
                });
                Line("  (ticks held back by a stronger patch: " + (GemHits.PatchHeld - held) + ")");
                // Ac records a failure in acBad when no tick was held back during the run.
                Ac(GemHits.PatchHeld > held, "the weaker overlapping patch was held back");
                yield return W(3.5f);
                ClearDummies(made);
                dm = Dummy(p, made, 5f);
                yield return W(0.6f);
                yield return DupRun("Magma Strike + Mire Bloom on one dummy", dm, () => PatchAndMire(p, magma, mire, dm), 2.6f, rows =>
                {
                    int molten = rows.Count(r => IsGroundTick(r) && r.What.StartsWith("Burning"));
                    int poison = rows.Count(r => IsGroundTick(r) && r.What.StartsWith("Poisoned"));
                    // Both ground effects must land on the same dummy: at least 3 Burning ground
                    // ticks and at least 1 Poisoned.
                    if (molten < 3 || poison < 1)
                        return "molten ground ticks " + molten + ", mire ticks " + poison + " (want both)";
                    return null;
                });
                yield return W(4f);
                ClearDummies(made);

                // ---- the numbers the ticks show -------------------------------------------------
                dm = Dummy(p, made, 5f);
                yield return W(0.6f);
                GemPlayer.TestSet(full); GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
                yield return W(ArenaBumpsMax);
                yield return DupRun("tick numbers: colour and rounding", dm, () => TickNumbers(p, dm), 2.3f, rows =>
                {
                    var bad = new List<string>();
                    for (int i = 0; i < rows.Count; i++)
                    {
                        if (rows[i].Kind != "Text") continue;
                        string what = rows[i].What;
                        // The shown number sits between « and »; a row missing either mark, or
                        // with » before «, is skipped.
                        int open = what.IndexOf('«');
                        int close = what.IndexOf('»');
                        if (open < 0 || close < open) continue;
                        string num = what.Substring(open + 1, close - open - 1);
                        // Any value of 10 or more that still has a decimal point counts as
                        // unrounded: "12.5" is flagged, "9.5" and "12" are not.
                        if (float.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                            && value >= 10f && num.Contains("."))
                            bad.Add("unrounded " + num);
                    }
                    // The stage also fails when no Text row was recorded at all, reporting "none
                    // shown".
                    if (bad.Count != 0 || !rows.Any(r => r.Kind == "Text"))
                        return "numbers: " + (bad.Count > 0 ? string.Join(AgComma, bad.ToArray()) : "none shown");
                    return null;
                });
                ClearDummies(made);
            }
            finally
            {
                // Cleanup runs whether the stages finish or one throws: it stops the probe, drops
                // the test aim, re-enables the controller and kills the dummies.
                DupProbe.Stop(); SpellGems.TestAim = null;
                var ctrl = p.GetComponent<PlayerController>();
                if (ctrl != null) ctrl.enabled = true;
                foreach (var c in made) GbKill(c);
                // The saved board is parsed back in, then the caches are rebuilt so play uses it
                // again.
                if (rawBoard != null) GemPlayer.TestSet(BoardState.Parse(rawBoard));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate(); GemRuntime.SchemeChanged(); AltAttacks.Refresh(); MetaEnergy.Clear();
                GemPlayer.CombatLockOff = false;
            }
            // The test mods are cleared with an empty array once the board is restored.
            Clear(p); Rows(System.Array.Empty<Mod>());
            // The summary shows OK or the count of failed Ac checks, plus whatever ErrStop
            // collected since ErrStart.
            Line("  duphits1204: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
