/*
 * Drives the world clock and the evade trigger through a fixed sequence, calling a refresh after
 * each change and checking what GateStatus.ShownNow lists and which effects the player carries. It
 * checks midnight first, then noon, then a fresh evade, then the state once that evade has
 * expired. Each Check adds to the shared bad count, which the closing summary reports, and the
 * status option and clock override are put back at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Yields real-time waits, so it has to run as a coroutine, and it needs a live player whose
    /// status effects can be read.
    /// </summary>
    private static IEnumerator Status1020(Player p)
    {
        ErrStart();
        // Reset so the summary counts only problems found in this run.
        bad = 0;
        var envMan = EnvMan.instance;
        // Leaves before the option or the clock have been touched, so only the error capture needs
        // closing on this path.
        if (envMan == null) { Line("  ! no EnvMan"); Line("  errors: " + ErrStop()); yield break; }
        // Saved here and written back at the end, so the user's own setting survives the test.
        bool status = Plugin.ShowGateStatus.Value;
        Plugin.ShowGateStatus.Value = true;
        // Expected numbers: 0.12 + 0.08 gives the 20% damage line, and 0.10 gives the 10% movement
        // speed line.
        Rows(
            Mod.When(Stat.DamagePct, 0.12f, Condition.Night), // "at night" comes from the condition...
            Mod.When(Stat.DamagePct, 0.08f, Condition.Night), // ...and the damage parts sum in one row...
            Mod.When(Stat.MoveSpeedPct, 0.10f, Condition.Night), // ...movement speed joins the night row...
            new Mod(Stat.CritChance, 0.05f),                 // ...always-on gating stays off the list...
            new Mod(Stat.AttackSpeedPct, 0.15f)              //    ...and a passed gate with a timer shows too
                { Gates = new[] { Gate.On(Trigger.Evade) } });
        // Clearing past triggers keeps the evade row hidden until Mark below, so night shows
        // exactly one status.
        Events.Clear();
        // Harmony's Traverse reaches the field by reflection.
        var debug = Traverse.Create(envMan).Field("m_debugTime");
        envMan.m_debugTimeOfDay = true;                      // freeze the clock so the rows stay up
        debug.SetValue(0f);                                  // midnight: the night rows show

        // Realtime waits ignore the game's time scale, so the delays hold even while play is
        // slowed.
        yield return new WaitForSecondsRealtime(1.5f);
        GateStatus.Refresh();
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);  // let the status refresh run
        var shown = GateStatus.ShownNow();
        Line("  night " + EnvMan.IsNight() + ", shown: " + string.Join(" | ", shown.Select(s => s.Key + " = " + s.Value.Replace("\n", "; "))));
        Check("one status at night", shown.Count == 1, shown.Count + " (expected 1)");
        var first = shown.FirstOrDefault();
        string text = first.Value ?? "";
        // The combined value must appear while neither part does, which proves the two rows were
        // summed rather than listed.
        Check("night status sums both damage rows", text.Contains("20%") && !text.Contains("12%") && !text.Contains("8%"), text.Replace("\n", "; "));
        Check("night status lists movement speed", text.Contains("10%") && text.ToLowerInvariant().Contains("movement speed"), text.Replace("\n", "; "));
        Check("always-on crit row is not a status", !shown.Any(s => s.Value.ToLowerInvariant().Contains("crit")), "no crit line");
        Check("row text does not repeat the condition", !text.ToLowerInvariant().Contains("at night"), text.Replace("\n", "; "));
        // Without a shown row the key stays null, so the lookup below yields null and the check
        // fails instead of throwing.
        string statusKey = first.Key != null ? GateStatus.StatusKeyOf(first.Key) : null;
        var status0 = statusKey != null ? p.GetSEMan().GetStatusEffect(("PassiveTree_" + statusKey).GetStableHashCode()) : null;
        Check("status on the player with icon and tooltip", status0 != null && status0.m_icon != null && status0.m_tooltip == text,
            status0 == null ? "missing" : "icon " + (status0.m_icon != null) + ", tooltip matches " + (status0.m_tooltip == text) + ", name '" + status0.m_name + "'");
        // The pattern matches only an SE_TreeTimed whose Situational flag is true.
        Check("shown in the effects strip by default", status0 is TimedStatus.SE_TreeTimed { Situational: true },
            "situational " + (status0 is TimedStatus.SE_TreeTimed timed && timed.Situational));

        debug.SetValue(0.5f);                                // noon: no night status now
        yield return new WaitForSecondsRealtime(1.5f);
        GateStatus.Refresh();
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        shown = GateStatus.ShownNow();
        // If no effect was found at night, only the empty list is checked.
        Check("no status at day", shown.Count == 0 && (status0 == null || p.GetSEMan().GetStatusEffect(("PassiveTree_" + statusKey).GetStableHashCode()) == null),
            "night " + EnvMan.IsNight() + ", shown " + shown.Count);

        // By day the night rows are gone, so the attack speed row should be the only one shown.
        Events.Mark(Trigger.Evade);                          // evaded recently
        GateStatus.Refresh();
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        shown = GateStatus.ShownNow();
        var gateRow = shown.FirstOrDefault(s => s.Value.ToLowerInvariant().Contains("attack speed"));
        Check("recently evaded status appears", shown.Count == 1 && gateRow.Key != null,
            string.Join(" | ", shown.Select(s => s.Key + " = " + s.Value)));
        var gateStatus = gateRow.Key != null ? p.GetSEMan().GetStatusEffect(("PassiveTree_" + GateStatus.StatusKeyOf(gateRow.Key)).GetStableHashCode()) : null;
        // The timer must be running and have at most 3.1 s left.
        Check("recently evaded status counts down", gateStatus != null && gateStatus.m_ttl > 0f && gateStatus.GetRemaningTime() <= 3.1f,
            gateStatus == null ? "missing" : "left " + gateStatus.GetRemaningTime().ToString("0.0") + " s of " + gateStatus.m_ttl.ToString("0.0"));

        // 3.5 s passes the 3.1 s bound checked above.
        yield return new WaitForSecondsRealtime(3.5f);       // past the window, no refresh yet: the
        GateStatus.Refresh();                                //   refresh must take the copy away itself
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        shown = GateStatus.ShownNow();
        Check("recently evaded status expires", shown.Count == 0, shown.Count + " shown");

        envMan.m_debugTimeOfDay = false;
        Plugin.ShowGateStatus.Value = status;                // put the option back
        // The empty call undoes the test rows set at the start.
        Rows();
        Line(bad == 0 ? "  status bar: OK" : $"  status bar: {bad} problem(s)");
        // Pairs with ErrStart at the top.
        Line("  errors: " + ErrStop());

        // A named check line counted into the shared bad tally.
        void Check(string name, bool ok, string detail)
        {
            if (!ok) bad++;
            Line((ok ? "  ok   " : "  FAIL ") + name + ": " + detail);
        }
    }
}
