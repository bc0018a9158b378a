/*
 * Runs as a coroutine that puts five damage rows on the player (a plain 50%, an airborne-only row,
 * a vs-burning 20%, a spell-gem 10% increased and a spell-gem 20% more), equips an iron sword,
 * opens the equipment window and reads the Damage tab of the character sheet. It first checks each
 * auto line's drawn value, own value and hover text with the player standing. It then forces
 * conditions through Conditions.TestForced, refreshes, and checks that only the airborne line and
 * the sword's blow change. Every failed Expect adds to one counter, and a finally block puts the
 * forced conditions, rows and stats back.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree
{
    // Self-test for the character sheet's own damage lines: each conditional or subject-bound
    // line shows only its own row, its hover is built from that line alone, and only the
    // airborne line moves when its condition is forced on. Every window is put back.
    public static partial class SelfTest
    {
        // The plain damage line holds only the plain row; the airborne, burning and spell-gem
        // lines hold their own. The condition is driven through Conditions.TestForced; the
        // rows, the forced conditions and the stats are restored at the end.
        private static IEnumerator SheetOwnRowsStep(Player p)
        {
            // Pairs with ErrStop at the end, whose result is printed as the errors line.
            SelfTest.ErrStart();
            int bad = 0;
            // A disabled module is switched on and given a second before anything is read from the
            // sheet.
            if (!Module.Enabled.Value) { Module.Enabled.Value = true; yield return W(1.0f); }
            Clear(p);

            // Order matters: mods[0] is the plain row and is reused alone later to measure the
            // blow without the other rows.
            var mods = new[]
            {
                new Mod(Stat.DamagePct, 0.5f),
                Mod.When(Stat.DamagePct, ArenaBumpsMax, Condition.Airborne, 0f),
                new Mod(Stat.DamagePct, 0.2f) { Overs = new[] { Subject.VsBurning } },
                new Mod(Stat.DamagePct, 0.1f) { Overs = new[] { Subject.SpellGem } },
                new Mod(Stat.DamagePct, 0.2f) { Form = Form.More, Overs = new[] { Subject.SpellGem } },
            };
            // The finally also runs on the early yield break and whenever the enumerator is
            // disposed, so an aborted run still restores state.
            try
            {
                // Undone by the argument-less Rows() call in the finally.
                Rows(mods);
                yield return W(0.4f);

                var sword = Give(p, "SwordIron");
                yield return Wield(p, sword, 4f);
                yield return W(0.5f);

                // The stats hold exactly these five rows, so nothing else feeds the values under
                // test.
                var s = Progress.Current.Stats;
                s.Clear(); s.AddAll(mods);

                var inv = InventoryGui.instance;
                inv.Show(null, 1);
                yield return W(1.5f);
                var sh = Module.CurrentSheet;
                Expect(sh != null && sh.Alive, "equipment window open", ref bad);
                // Only a null sheet ends the step, and the finally still runs; a sheet that is not
                // alive is counted as a failure and the checks go on.
                if (sh == null) yield break;
                sh.LayerButton(true).onClick.Invoke();
                sh.CharTabButtonOf(2).onClick.Invoke();
                yield return W(0.8f);

                var view = sh.StatsSheet;
                view.SelectTab("Damage");
                // Every change to TestForced in this method is followed by Invalidate and, where
                // lines are read afterwards, by ForceRefresh.
                Conditions.TestForced = 0; Conditions.Invalidate();
                view.ForceRefresh(p);
                yield return W(ArenaBumpsMax);
                Line("  rows: " + string.Join(" | ", view.AllRowIds.Where(id => id.StartsWith("auto:"))));
                // OwnValueForTest gives the line's own bonus, while Val gives the drawn text,
                // which for the plain line is the sword's blow.
                Expect((view.OwnValueForTest("auto:DamagePct") ?? "").Contains("50%"),
                    "plain «Increased damage» holds only the plain row: " + view.OwnValueForTest("auto:DamagePct")
                    + " (drawn: the sword's blow " + Val("auto:DamagePct") + ")", ref bad);
                // A drawn "80" would mean the plain 50% was stacked onto the airborne 30%, just as
                // "70" and "60" below would mean 50+20 and 50+10.
                Expect(Val("auto:DamagePct?Airborne").Contains("30%") && !Val("auto:DamagePct?Airborne").Contains("80")
                    && Tip("auto:DamagePct?Airborne") != Tip("auto:DamagePct") && Tip("auto:DamagePct?Airborne").Length > 0,
                    "«" + Tip("auto:DamagePct?Airborne") + "» = " + Val("auto:DamagePct?Airborne") + ": its own 30%, not the plain 50% on top", ref bad);
                Expect(Val("auto:DamagePct:VsBurning").Contains("20%") && !Val("auto:DamagePct:VsBurning").Contains("70"),
                    "«" + Tip("auto:DamagePct:VsBurning") + "» = " + Val("auto:DamagePct:VsBurning") + ": its own 20%", ref bad);
                // A "×" here would mean the more row was folded into the increased row instead of
                // getting its own ":more" line.
                Expect(Val("auto:DamagePct:SpellGem").Contains("10%") && !Val("auto:DamagePct:SpellGem").Contains("60")
                    && !Val("auto:DamagePct:SpellGem").Contains("×"),
                    "«" + Tip("auto:DamagePct:SpellGem") + "» = " + Val("auto:DamagePct:SpellGem") + ": its own 10%, the multiplier not in it", ref bad);
                Expect(Val("auto:DamagePct:SpellGem:more").Contains("×1.2"),
                    "«" + Tip("auto:DamagePct:SpellGem:more") + "» = " + Val("auto:DamagePct:SpellGem:more") + ": the multiplier is a line of its own", ref bad);
                Expect(view.LineDimmedForTest("auto:DamagePct?Airborne"), "standing: the airborne line is drawn dimmed, not hidden", ref bad);
                // Newlines become " | " so the whole hover fits on one log line.
                var rt = (view.ValueTip("auto:DamagePct?Airborne") ?? "").Replace("\n", " | ");
                // The hover must also carry the localized waiting label, with "Not active now:" as
                // its fallback text.
                Expect(rt.Contains("+30%") && !rt.Contains("+50%") && rt.Contains(L.Id("charsheet.tip.waiting", "Not active now:")),
                    "the airborne line's hover: its own row and that it waits: " + rt, ref bad);
                var rs = (view.ValueTip("auto:DamagePct:SpellGem") ?? "").Replace("\n", " | ");
                Expect(rs.Contains("+10%") && !rs.Contains("+50%"),
                    "the spell-gem line's hover lists only its own row: " + rs, ref bad);
                // Standing snapshot of the blow, the tooltip's base + bonus and the plain line's
                // text, compared after forcing.
                var before = StatOf(ref bad, ref view);
                var beforePlain = PlainOf(ref view);
                var beforeVal = Val("auto:DamagePct");

                Conditions.TestForced = 2; Conditions.Invalidate();
                view.ForceRefresh(p);
                yield return W(ArenaBumpsMax);
                var after = StatOf(ref bad, ref view);
                var afterPlain = PlainOf(ref view);
                var afterVal = Val("auto:DamagePct");
                // Confirms that Airborne reads as active under this forcing before the growth is
                // judged.
                Expect(Conditions.Active(new Gate(Condition.Airborne)), "the airborne state is held for the step", ref bad);
                // With additive increased rows, (1 + 0.5 + 0.3) / (1 + 0.5) = 1.2, so the blow
                // must grow by that ratio within 0.002; Mathf.Max only keeps the message's
                // division finite.
                Expect(before > 0f && Mathf.Abs(after / before - 1.1999999f) < 0.002f,
                    string.Format("the sword's blow grows by the airborne 30% in the air: {0:0.##} -> {1:0.##} (×{2:0.###}, expected ×{3:0.###})",
                        before, after, after / Mathf.Max(.001f, before), 1.1999999f), ref bad);
                Expect(beforePlain > 0f && Mathf.Abs(afterPlain / beforePlain - 1.1999999f) < 0.002f,
                    string.Format("the tooltip's «base + bonus» grows the same: {0:0.##} -> {1:0.##}", beforePlain, afterPlain), ref bad);
                // The drawn text must equal the blow formatted as "0.#" in the invariant culture,
                // e.g. 37.5 gives "37.5" and 40 gives "40".
                Expect(beforeVal == before.ToString("0.#", CultureInfo.InvariantCulture)
                    && afterVal == after.ToString("0.#", CultureInfo.InvariantCulture),
                    "the plain line draws the blow: standing " + beforeVal + ", in the air " + afterVal, ref bad);
                Expect(!view.LineDimmedForTest("auto:DamagePct?Airborne")
                    && Val("auto:DamagePct?Airborne").Contains("30%") && !Val("auto:DamagePct?Airborne").Contains("<color"),
                    "in the air the airborne line lights up with the same 30%: " + Val("auto:DamagePct?Airborne"), ref bad);
                Expect(Val("auto:DamagePct:VsBurning").Contains("20%") && Val("auto:DamagePct:SpellGem").Contains("10%")
                    && (view.OwnValueForTest("auto:DamagePct") ?? "").Contains("50%"),
                    "in the air no other line moves: burning " + Val("auto:DamagePct:VsBurning") + ", spell gems "
                    + Val("auto:DamagePct:SpellGem") + ", plain " + view.OwnValueForTest("auto:DamagePct"), ref bad);

                // Before it lands, none of the other rows hold the blow back.
                s.Clear(); s.AddAll(new[] { mods[0] });
                // Back to standing, with only the plain row, and no refresh before StatOf reads
                // the blow.
                Conditions.TestForced = 0; Conditions.Invalidate();
                var other = StatOf(ref bad, ref view);
                // A matching blow within 0.01 shows that the burning and spell-gem rows added
                // nothing while standing.
                Expect(Mathf.Abs(other - before) < 0.01f,
                    string.Format("the burning and spell-gem rows stay out of the blow before it lands: {0:0.##} with them, {1:0.##} without", before, other), ref bad);

                inv.Hide();
                yield return W(0.4f);
            }
            finally { Conditions.TestForced = 0; Conditions.Invalidate(); Rows(); Progress.Current?.RecomputeStats(); }
            // The step passes only when no Expect failed.
            Line("  sheetownrows: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + SelfTest.ErrStop());
        }
    }

}
