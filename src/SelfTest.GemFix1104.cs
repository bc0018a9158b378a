/*
 * Runs self-test checks on the air aura's activation delay and the boss sigil row that turns
 * thorns into attack damage, reporting failures through Ac and a summary Line. Small helpers build
 * a fully unlocked gem board with chosen gems, look up cells by coordinate, and spawn a still,
 * sturdy foe in front of the player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // The air aura's activation delay, and the boss sigil row that turns thorns into attack damage.
        private static IEnumerator GemFix1104Step(Player p)
        {
            // Starts error capture and zeroes the failure count, so the summary at the end reports
            // only this step.
            ErrStart(); acBad = 0;
            // 1) the gate, and the race's boss sigil's catalogue row.
            var act = GemCatalog.Find("activate-air-aura").P("after");
            // The live timer is saved here and restored in finally, so the test's fake timestamps
            // never leak into the player's real aura state.
            float keep2 = GemAuras.AirSince;
            try
            {
                GemAuras.AirSince = -1f;
                bool off0 = GemAuras.Flying(true, 100f, act);
                bool early = GemAuras.Flying(true, 100f + act * 0.6f, act);
                // A ground contact is expected to restart the delay: from this point, 0.8 act is
                // 0.1 act after touching ground, 1.7 act is 1.0, and only 1.9 act (1.1 act)
                // passes.
                bool ground = GemAuras.Flying(false, 100f + act * 0.7f, act);
                bool again = GemAuras.Flying(true, 100f + act * 0.8f, act);
                bool before = GemAuras.Flying(true, 100f + act * 1.7f, act);
                bool later = GemAuras.Flying(true, 100f + act * 1.9f, act);
                Ac(act >= 0.5f && !off0 && !early && !ground && !again && !before && later, $"Storm Crown: after {act} s - off 0 s {off0}, {act * 0.6f:0.##} s {early}, ground, off again {again}, {act * LumShare:0.##} s {before}, {act * 1.1f:0.##} s {later} (only the last true)");
            }
            finally { GemAuras.AirSince = keep2; }
            var line = BossSigils.Lines.FirstOrDefault(l => l.Id == "ancient-roots.weapon");
            if (line == null) Ac(false, "no ancient-roots.weapon row");
            else
            {
                var tagged = Subjects.Of(Subject.Attack).Slotted();
                // With 100 flat thorns and a row built from 35, the bonus is expected to be 35
                // percent of thorns, giving +35.
                var low = new StatSet(); low.AddAll(new[] { new Mod(Stat.Thorns, 100f, false) { Form = Form.Flat } }); low.AddAll(line.Build(new[] { 35f }));
                var high = new StatSet();
                // 100 flat thorns with 50% increased gives 150 thorns, and 35 percent of that is
                // 52.5, so the row must read thorns after increases.
                high.AddAll(new[] { new Mod(Stat.Thorns, 100f, false) { Form = Form.Flat }, new Mod(Stat.Thorns, 0.5f, false) { Form = Form.Inc } });
                high.AddAll(line.Build(new[] { 35f }));
                float a = low.Flat(Stat.DamagePct, tagged), b = high.Flat(Stat.DamagePct, tagged);
                Ac(Mathf.Abs(a - 35f) < 0.5f, $"Ancient Roots: 100 thorns -> +{a:0.##} attack damage (35 expected); Get(Thorns) {low.Get(Stat.Thorns):0.##}");
                Ac(Mathf.Abs(b - 52.5f) < 0.5f, $"Ancient Roots: 100 thorns, 50% increased -> +{b:0.##} attack damage (52.5 expected: thorns as they hit); Get(Thorns) {high.Get(Stat.Thorns):0.##}, Amount {Combat.Thorns.Amount(high):0.##}");
                var now2 = Progress.Current?.Stats;
                Line($"  player now: thorns {now2?.Get(Stat.Thorns) ?? 0:0.##}, attack +flat {now2?.Flat(Stat.DamagePct, tagged) ?? 0:0.##}, skill factor {Effects.LastSkillFactor:0.##}");
            }

            // Yields one frame before the summary line.
            yield return null;
            Line("  gemfix1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // A fully unlocked gem board with the given gems put into the given cells.
        private static BoardState GbBoard(params (string, string)[] put)
        {
            // Every cell is unlocked before placing gems; a later pair naming the same cell
            // overwrites the earlier gem.
            var b = BoardState.Fresh();
            foreach (var c in GemBoard.Cells) b.Unlocked.Add(c.Id);
            foreach (var (cell, gem) in put)
                b.Cells[cell] = new GemInstance { Def = GemCatalog.Find(gem), Iid = GemInstance.NewIid(), Rank = 1 };
            return b;
        }

        private static Cell GbAt(int q, int r) => GemBoard.At(q, r);

        // A sturdy foe in front of the player, its AI switched off.
        private static Character GbFoe(Player p, float ahead, float side)
        {
            Vector3 fwd = p.transform.forward;
            // The foe faces back toward the player; on a failed spawn the null is returned
            // unchanged.
            var f = RcSpawn("Greydwarf", p.transform.position + fwd * ahead + p.transform.right * side, -fwd);
            if (f != null)
            {
                f.SetMaxHealth(2000f); f.SetHealth(2000f);
                var ai = f.GetBaseAI();
                if (ai != null) ai.enabled = false;
            }
            return f;
        }
    }
}
