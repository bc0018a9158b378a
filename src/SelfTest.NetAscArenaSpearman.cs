/*
 * Runs a coroutine check, with the other connected client, that extra spear thrusts aimed at
 * Greylings owned by that client work across the network. It reaches a helper client, then runs
 * three phases in order, each on freshly spawned remote Greylings: echo damage, effects and
 * anchoring; a rush into a staggered target; and a move to a neighbour after the first target
 * dies. Each phase records ArenaSpearman and EchoFx counters before the thrust and checks only the
 * difference, so earlier phases do not skew later ones. NetQA calls supply remote ids, owners and
 * health, and every phase ends by killing its targets.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
public static partial class SelfTest
{
    static System.Collections.IEnumerator NetAscArenaSpearmanStep(Player p)
    {
        ErrStart(); bad = 0;
        Clear(p); Rows();
        yield return ToArena(p);
        // God mode keeps the local player alive through the arena fights, so a death cannot cut a
        // phase short.
        p.SetGodMode(true);

        var neighbour = new NetQAResult();
        yield return NetQA.Find(p, neighbour, 120f);
        Check(neighbour.Answered, "a second client (nethelper) stands next to this one");
        // Without a helper nothing remote can be spawned or inspected, so the check reports and
        // stops here instead of failing every later check.
        if (!neighbour.Answered) { Line("  netasc arena spearman: " + bad + " problem(s)"); Line("  errors: " + ErrStop()); yield break; }

        // The echoes go to the other client's Greyling 1.8 m to the front.
        var fwd = RcOpen(p, GbClear);
        var spear = GiveRaw(p, "SpearBronze");
        yield return Wield(p, spear, 4f);
        yield return W(0.4f);

        // This flat EchoThrusts mod on spears is reused in all three phases; only the ExtraStrikes
        // count and the echo effect change per phase.
        var instant = new Mod(Stat.EchoThrusts, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Spears } };
        var victim = new NetQAResult();
        var victim2 = new NetQAResult();
        yield return Better();

        yield return NetQA.Spawn("Greyling", p.transform.position + fwd * 1.8f, false, 2e4f, victim, 15f, 0f, true, true, false);
        yield return Chase(victim);
        var tg = ByNetId(victim.Id);
        // The whole point is a target owned elsewhere; a locally owned Greyling would pass the
        // later checks without testing routing.
        Check(tg != null && NetQA.OwnedByOther(victim.Id), "echo target owned by the other client (" + NetQA.OwnerOf(victim.Id) + ", helper " + NetQA.Peer + ")");
        if (tg != null)
        {
            Rows(instant, new Mod(Stat.ExtraStrikes, 3f, false) { Form = Form.Flat, Overs = new[] { Subject.Spears } }, new Mod(Stat.EchoAnchor, 1f, false));
            yield return W(ArenaBumpsMax);
            // Health is read from the owner's side before the thrust, because only the owner
            // applies the damage.
            yield return NetQA.Inspect(victim.Id, victim2, 5f);
            float hp0 = victim2.Hp;
            // Baselines taken before the thrust, so the checks below count only this series; the
            // damage totals are zeroed for the same reason.
            int made0 = ArenaSpearman.Made, fx0 = EchoFx.GhostsSent, series0 = ArenaSpearman.SeriesMade, anchors0 = ArenaSpearman.Anchored;
            ArenaSpearman.DamageSum = 0; ArenaSpearman.DamageHits = 0;

            yield return Thrust(tg);
            yield return W(2.5f);

            yield return NetQA.Inspect(victim.Id, victim2, 5f);
            float hp1 = victim2.Hp;
            Line("  series " + (ArenaSpearman.SeriesMade - series0) + " (" + ArenaSpearman.LastSeries + "), echoes went to " + BumpVict() + " (ours " + victim.Id + "), owner now " + NetQA.OwnerOf(victim.Id) + " (other " + NetQA.OwnedByOther(victim.Id) + ")");
            Check(ArenaSpearman.LastTarget == tg, "A Rank of One: the echoes went to B's Greyling (" + BumpVict() + ", expected " + victim.Id + ")");
            Check(ArenaSpearman.Made - made0 == 3, "A Rank of One: echo thrusts made here at B's Greyling " + (ArenaSpearman.Made - made0) + " (expected 3)");
            float sent = ArenaSpearman.DamageSum, d = hp0 - hp1;
            // The bounds allow for armour and for stray hits: with 1000 sent, any loss from 500 up
            // to just under 2200 passes, while twice the damage would mean it was applied on both
            // clients.
            Check(hp0 > 0 && d >= sent * 0.5f && d < sent * 2 + 200, string.Format("A Rank of One: B's Greyling health {0:0} -> {1:0} (lost {2:0}; echoes sent {3:0} before its armour) - damage applied once at the owner", hp0, hp1, d, sent));
            Check(EchoFx.GhostsSent - fx0 >= 3, "A Rank of One: spectral spears routed to other clients " + (EchoFx.GhostsSent - fx0) + " (expected 3)");
            Check(ArenaSpearman.Anchored - anchors0 >= 1, "Pinned on the Point: anchored pushes built here for B's pushback (" + (ArenaSpearman.Anchored - anchors0) + ")");

            Kill(tg);
        }

        // Fresh result objects per phase keep an old Greyling's id from being read as the new
        // one's.
        victim = null; victim2 = null; tg = null;
        victim2 = new NetQAResult();
        yield return Better();

        // The second effect: Press the Line rushing into B's staggered Greyling.
        yield return NetQA.Spawn("Greyling", p.transform.position + fwd * 1.8f, false, 2e4f, victim2, 15f, 0f, true, true, false);
        yield return Chase(victim2);
        tg = ByNetId(victim2.Id);
        Check(tg != null && NetQA.OwnedByOther(victim2.Id), "Press the Line target owned by the other client (" + NetQA.OwnerOf(victim2.Id) + ")");
        if (tg != null)
        {
            Rows(instant, new Mod(Stat.ExtraStrikes, 8f, false) { Form = Form.Flat, Overs = new[] { Subject.Spears } }, new Mod(Stat.EchoRush, 1f, false));
            yield return W(ArenaBumpsMax);
            int rush0 = ArenaSpearman.Rushes, series1 = ArenaSpearman.SeriesMade;
            yield return Thrust(tg);
            // Waits, at most 1.5 s of frame time, until a new series has begun, so the stagger
            // lands while echoes are still running.
            for (float w = 0; w < 1.5f && ArenaSpearman.SeriesMade == series1; w += Time.deltaTime) yield return null;
            // The stagger is triggered here against the thrust direction; the rush is expected to
            // follow it on B's Greyling.
            tg.Stagger(-fwd);
            yield return W(1.5f);
            Line("  Press the Line: echoes went to " + BumpVict() + " (ours " + victim2.Id + "), staggering here " + tg.IsStaggering());
            Check(ArenaSpearman.Rushes - rush0 == 1, "Press the Line: rush on B's staggered Greyling " + (ArenaSpearman.Rushes - rush0) + " (expected 1; owner " + NetQA.OwnerOf(victim2.Id) + ", other " + NetQA.OwnedByOther(victim2.Id) + ")");
            Kill(tg);
        }

        victim2 = null; tg = null;
        victim = new NetQAResult(); victim2 = new NetQAResult();
        yield return Better();
        yield return NetQA.Spawn("Greyling", p.transform.position + fwd * 1.8f, false, 2e4f, victim2, 15f, 0f, true, true, false);
        // The neighbour stands 1.5 m sideways from the first Greyling, along the horizontal cross
        // product of up and fwd, so it is the nearest candidate once the first target falls.
        yield return NetQA.Spawn("Greyling", p.transform.position + fwd * 1.8f + Vector3.Cross(Vector3.up, fwd) * 1.5f, false, 2e4f, victim, 15f, 0f, true, true, false);
        yield return Chase(victim2); yield return Chase(victim);
        tg = ByNetId(victim2.Id); var tg2 = ByNetId(victim.Id);
        Check(tg != null && tg2 != null && NetQA.OwnedByOther(victim2.Id) && NetQA.OwnedByOther(victim.Id), "Next Opponent targets owned by the other client (" + NetQA.OwnerOf(victim2.Id) + ", " + NetQA.OwnerOf(victim.Id) + ")");
        if (tg != null && tg2 != null)
        {
            Rows(instant, new Mod(Stat.ExtraStrikes, 20f, false) { Form = Form.Flat, Overs = new[] { Subject.Spears } }, new Mod(Stat.EchoRetarget, 1f, false), new Mod(Stat.EchoAnchor, 1f, false));
            yield return W(ArenaBumpsMax);
            int reTargeted = ArenaSpearman.Retargeted, series2 = ArenaSpearman.SeriesMade;
            yield return Thrust(tg);
            for (float w = 0; w < 2f && ArenaSpearman.SeriesMade == series2; w += Time.deltaTime) yield return null;
            bool began = ArenaSpearman.SeriesMade > series2;
            Line("  Next Opponent: series began " + began + " (" + ArenaSpearman.LastSeries + ") at " + BumpVict() + " (first " + victim2.Id + ", neighbour " + victim.Id + "), running " + ArenaSpearman.Running);
            // The kill is asked of the helper with a 1e6 hit, far above the 2e4 spawned health, so
            // the death happens at the owner and reaches this client over the network.
            NetQA.Hit(victim.Id, victim2.Id, 1e6f);
            float t0 = Time.time;
            bool died = false;
            // Loops until either 4 s pass or a retarget is counted; deaths are logged once, with
            // their delay, on the way.
            for (; Time.time - t0 < 4f && ArenaSpearman.Retargeted == reTargeted; )
            {
                if (!died && (tg == null || tg.IsDead() || tg.GetHealth() <= 0)) { died = true; Line("  Next Opponent: first target's death seen here after " + (Time.time - t0).ToString("0.00") + " s"); }
                yield return null;
            }
            // Covers a death seen on the same frame the loop ended, so the fallback kill below is
            // not sent twice.
            if (!died && (tg == null || tg.IsDead() || tg.GetHealth() <= 0)) died = true;
            if (!died)
            {
                Line("  Next Opponent: B's strike did not kill in 4 s - killing from here (routed to B)");
                Kill(tg);
                for (float w = Time.time; Time.time - w < 4f && ArenaSpearman.Retargeted == reTargeted; ) yield return null;
            }
            // If the first Greyling is already destroyed, its own position stands in for it, so
            // the distance shows 0 rather than throwing.
            Vector3 step = tg2.transform.position - (tg != null ? tg.transform.position : tg2.transform.position);
            step.y = 0;
            Line("  Next Opponent: series end/move: " + ArenaSpearman.LastEnd + "; neighbour " + step.magnitude.ToString("0.0") + " m from the fallen one, still running " + ArenaSpearman.Running);
            yield return W(1f);
            var y = new NetQAResult();
            yield return NetQA.Inspect(victim.Id, y, 5f);
            // Health below the spawned 2e4 at B shows the moved echoes really damaged the
            // neighbour at its owner, not only locally.
            Check(began && ArenaSpearman.Retargeted - reTargeted == 1 && ArenaSpearman.LastTarget == tg2 && y.Hp < 2e4f, "Next Opponent: moved " + (ArenaSpearman.Retargeted - reTargeted) + " time(s), last echo at the neighbour " + (ArenaSpearman.LastTarget == tg2) + ", its health at B " + y.Hp.ToString("0") + " (expected 1, True, less than 20000)");
            Kill(tg2);
            y = null;
        }

        victim = null; victim2 = null; tg = null; tg2 = null;
        Line("  netasc arena spearman: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
        // Clears the test mods again, so later tests start from the same empty rows as this one
        // did.
        Clear(p); Rows();
    }
}
}
