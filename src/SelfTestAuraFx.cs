/*
 * Two coroutines in the SelfTest class each set up the arena and the player's board, run their
 * checks and restore every setting they changed in a finally block. AuraFxStep fixes the time of
 * day, weather, HUD and camera. It then renders the aura effect set twice, once at midday and once
 * at LumClipMax, with Ac counting failures in acBad. AuraGroundStep finds the steepest dry slope
 * near the player and teleports the player along it frame by frame. It compares the trinket ring
 * and the Circle of Malice ring against the ground and counts failures in the SlopeRun state
 * through Check.
 */
using System;
using System.Collections;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator AuraFxStep(Player p)
    {
        // ErrStart is paired with ErrStop on the last line, which reports the errors collected in
        // between; acBad is reset so that the summary counts only this step's Ac failures.
        ErrStart();
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        NoMobs(p.transform.position);
        yield return W(ArenaBumpsMax);
        yield return NpcCleanSpot(p, "aurafx", 40f, 9f, 16f);
        NoMobs(p.transform.position);

        EnvMan env = EnvMan.instance;
        // The previous debug-time flag and time are saved here so the finally block can put them
        // back.
        bool debugDay = env != null && env.m_debugTimeOfDay;
        float debugTime = env != null ? env.m_debugTime : 0.5f;
        if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.5f; env.SetForceEnvironment("Clear"); }
        Hud hud = Hud.instance;
        bool hudHidden = hud != null && hud.m_userHidden;
        if (hud != null) { hud.m_userHidden = true; }
        RuneReveal.Muted = true;
        if (GameCamera.instance != null) { GameCamera.instance.m_distance = 6f; }

        // The raw board string is saved so it can be parsed back at the end; when it is null, the
        // board is reset to a fresh state instead.
        string saved = GemPlayer.Raw;
        // Gives the skill board 100 extra capacity and adds 3000 maximum Eitr so the aura gems can
        // be placed and powered.
        Rows(new[] { new Mod(Stat.CapacityFlat, 100, false) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } },
              new Mod(Stat.MaxEitrFlat, 3000, false) });
        yield return W(0.5f);
        Ac(AuraLooks.ShadersFine, "aura looks: the shaders in use are supported on this machine");
        try
        {
            yield return AuraFxSet(p, false);
            if (env != null)
            {
                // Between the two sets, the time of day moves to LumClipMax, and a 3 s wait lets
                // the lighting settle before the second render.
                env.m_debugTime = LumClipMax;
                yield return W(3f);
            }
            yield return AuraFxSet(p, true);
        }
        finally
        {
            // These resets sit in the finally block, so they run whether the sets finish or throw.
            AuraCam.Who = null;
            GemAuras.ForceAir = false;
            GemPlayer.TestSet(saved != null ? BoardState.Parse(saved) : BoardState.Fresh());
            Rows(Array.Empty<Mod>());
            if (env != null) { env.m_debugTimeOfDay = debugDay; env.m_debugTime = debugTime; env.SetForceEnvironment(""); }
            if (hud != null) { hud.m_userHidden = hudHidden; }
            RuneReveal.Muted = false;
            if (GameCamera.instance != null) { GameCamera.instance.m_distance = 4f; }
        }
        Line("  aurafx: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    /// <summary>
    /// The circles on the ground while going up and down a slope.
    ///
    /// Both the trinket ring and the Circle of Malice ring must lie on the
    /// ground: standing on the slope, running up it at 9 m/s and coming
    /// down it at 18 m/s.
    /// </summary>
    private static IEnumerator AuraGroundStep(Player p)
    {
        // SlopeRun holds the player, zone system, rigidbody and failure count, and it is passed by
        // ref to Check and Tp.
        SlopeRun st = default; st.p = p;
        ErrStart(); st.bad = 0;
        Clear(st.p);
        st.p.SetGodMode(true);
        yield return ToArena(st.p);
        NoMobs(st.p.transform.position);
        st.zs = ZoneSystem.instance; Vector3 spot = st.p.transform.position, uphill = Vector3.right;
        float slope = 0f;
        Vector3 d = st.p.transform.position;
        // Samples 96 points on a spiral, stepping 0.61 rad each time, with the radius cycling from
        // 4 m to 48 m in 4 m steps as i % 12 runs from 0 to 11.
        for (int i = 0; i < 96; i++)
        {
            float a = i * 0.61f; float rr = 4f + (i % 12) * 4f;
            Vector3 o = d + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr;
            foreach (Vector3 k in new[] { Vector3.right, Vector3.forward })
            {
                if (!st.zs.GetGroundHeight(o, out var low) || !st.zs.GetGroundHeight(o + k * 6f, out var high)) { continue; }
                // Pairs with either end within 0.5 m of the water level are skipped.
                if (Mathf.Min(low, high) < st.zs.m_waterLevel + 0.5f) { continue; }
                // Keeps the steepest pair and puts spot at its lower end. For example, low 12 and
                // high 8 along right gives uphill = left and spot = o + 6 m right.
                if (Mathf.Abs(high - low) > slope) { slope = Mathf.Abs(high - low); spot = o; uphill = high > low ? k : -k; if (high < low) { spot = o + k * 6f; } }
            }
        }
        // The slope must rise more than 1 m over 6 m, or the run test means little.
        Check(slope > 1f, string.Format("a slope to run up: {0:0.00} m over 6 m", slope), ref st);

        string saved = GemPlayer.Raw;
        st.body = st.p.GetComponent<Rigidbody>();
        try
        {
            Rows(new[] { new Mod(Stat.CapacityFlat, 100, false) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } },
                  new Mod(Stat.MaxEitrFlat, 3000, false) });
            // Starts a 6 m reference aura so that a ring exists; it is stopped in the finally
            // block.
            Auras.Register(new Auras.AuraDef { Id = "auraground-ref", Name = "ref", Radius = 6f,
                Colour = new Color(LumShare, 0.72f, 0.35f) });
            Auras.Start("auraground-ref", out _);
            yield return new WaitForSeconds(0.5f);
            // Installs a board holding aura-curses and curse-poison, which AfNode reads back below
            // for the works flag.
            GemPlayer.TestSet(AfBoard(new[] { "aura-curses", "curse-poison" })); GemPlayer.Invalidate(); st.p.GetMaxEitr(); GemAuras.SchemeChanged();
            Tp(spot, ref st);
            yield return new WaitForSeconds(1.6f);
            AuraLooks.Probe ring = AuraLooks.Read(st.p, AuraLooks.Kind.Malice);
            Line(string.Format("  Circle of Malice: works {0}, look {1}, rim {2}, radius {3:0.0} m",
                AfNode("aura-curses")?.Works ?? false, ring.Exists ? "on" : "off", ring.RimLit ? "lit" : "dark", ring.Radius));
            float gap = AuraFx.Gap(st.p, out float climb);
            float ringGap = AuraLooks.Gap(st.p, AuraLooks.Kind.Malice);
            Check(!float.IsNaN(gap) && gap < 0.1f, string.Format("standing on the slope: the trinket ring lies on the ground (worst gap {0:0.000} m, the rim climbs {1:0.00} m around)", gap, climb), ref st);
            Check(!float.IsNaN(ringGap) && ringGap < 0.1f, string.Format("standing on the slope: the Circle of Malice ring lies on the ground (worst gap {0:0.000} m)", ringGap), ref st);
            float worst = 0, around = 0, ringWorst = 0; int good = 0, ringGood = 0; for (int s = 0; s < 60; s++)
            {
                // Sixty steps of 0.15 m cover 8.85 m uphill, one step per frame, which is 9 m/s at
                // 60 frames per second.
                Tp(spot + uphill * (s * 0.15f), ref st); yield return null;
                float gp = AuraFx.Gap(st.p, out float cl);
                float rg = AuraLooks.Gap(st.p, AuraLooks.Kind.Malice);
                // A NaN gap means no reading for that frame. Such frames are left out of the worst
                // gap and counted against the 55-of-60 minimum.
                if (!float.IsNaN(gp)) { worst = Mathf.Max(worst, gp); good++; around = Mathf.Max(around, cl); }
                if (!float.IsNaN(rg)) { ringWorst = Mathf.Max(ringWorst, rg); ringGood++; }
            }
            Check(good >= 55 && worst < 0.1f, string.Format("run up the slope, {0} frames at 9 m/s: the trinket ring (rim, wave, arcs) stays on the ground (worst gap {1:0.000} m; the rim climbed up to {2:0.00} m around)", good, worst, around), ref st);
            Check(ringGood >= 55 && ringWorst < 0.1f, string.Format("run up the slope, {0} frames at 9 m/s: the Circle of Malice ring stays on the ground (worst gap {1:0.000} m)", ringGood, ringWorst), ref st);
            worst = 0; ringWorst = 0; good = 0; ringGood = 0; for (int s = 0; s < 30; s++)
            {
                // Starts 9 m uphill of spot and moves down by ArenaBumpsMax each frame, with a
                // minimum of 27 of 30 readings per ring.
                Tp(spot + uphill * (9f - s * ArenaBumpsMax), ref st); yield return null;
                float gp = AuraFx.Gap(st.p);
                float rg = AuraLooks.Gap(st.p, AuraLooks.Kind.Malice);
                if (!float.IsNaN(gp)) { worst = Mathf.Max(worst, gp); good++; }
                if (!float.IsNaN(rg)) { ringWorst = Mathf.Max(ringWorst, rg); ringGood++; }
            }
            Check(good >= 27 && ringGood >= 27 && worst < 0.1f && ringWorst < 0.1f, string.Format("down the slope at 18 m/s: both rings stay on the ground (trinket {0:0.000} m, Circle of Malice {1:0.000} m)", worst, ringWorst), ref st);
        }
        finally
        {
            Auras.Stop("auraground-ref");
            GemPlayer.TestSet(saved != null ? BoardState.Parse(saved) : BoardState.Fresh());
            GemPlayer.Invalidate();
            GemAuras.SchemeChanged();
            Rows(Array.Empty<Mod>());
        }
        // Clear runs after the finally block, so it is skipped if a step throws.
        Clear(st.p);
        Line("  auraground: " + (st.bad == 0 ? "OK" : st.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    // The slope run's player, its body, the zone system and the tally.
    private struct SlopeRun { public Player p; public Rigidbody body; public ZoneSystem zs; public int bad; }

    static void Check(bool ok, string s, ref SlopeRun a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

    // The player set down on the ground at the spot, body and all, with no speed left over.
    static void Tp(Vector3 at, ref SlopeRun st)
    {
        if (st.zs != null && st.zs.GetGroundHeight(at, out var ground)) at.y = ground;
        st.p.transform.position = at;
        if (st.body != null) { st.body.position = at; st.body.linearVelocity = Vector3.zero; }
    }
}
