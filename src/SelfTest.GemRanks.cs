/*
 * Checks that raising a gem's rank from 1 to 5 changes its numbers, first by calculation on
 * catalog values, resolved boards and aura projections, then in play against spawned foes. Every
 * check goes through Ac, whose failures are counted in acBad, and Line writes log rows. ErrStart
 * and ErrStop bracket the step, and both totals end up in the summary line. The saved board string
 * is read before anything changes, and the finally block writes it back and clears the GemRuntime
 * flags, so a check that throws still leaves the player's board as it was. The game checks swap
 * boards with GemPlayer.TestSet and wait briefly before reading any results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Gem ranks: every gem's numbers move with its rank, on paper and in the game.
        private static IEnumerator GemRanksStep(Player p)
        {
            // Pairs with ErrStop at the end, whose result is printed in the summary line.
            ErrStart();
            // Resets the failure counter so the summary counts only this step's failures.
            acBad = 0;
            Clear(p);
            Rows();
            // Keeps the player alive while spawned foes are near.
            p.SetGodMode(true);
            yield return ToArena(p);

            // the saved board is put back when the step ends
            string keep = GemPlayer.Raw;
            // Everything after the board is saved runs in this try. The first check pins down
            // Overflow: the whole part of the chance is always granted, and one more is added when
            // the roll is below the fraction. For example, 3.4 gives 3 plus one more at roll .39
            // (below .4), which makes 4, but stays at 3 at roll .41. At 0.35 and roll .2, the
            // result is 0 plus one, which makes 1.
            try
            {
            // ---- the overflow arithmetic ----
            Ac(ProjectileMods.Overflow(3.4f, 0.39f) == 4
                && ProjectileMods.Overflow(3.4f, 0.41f) == 3
                && ProjectileMods.Overflow(2f, 0.00f) == 2
                && ProjectileMods.Overflow(0f, 0.00f) == 0
                && ProjectileMods.Overflow(0.35f, 0.20f) == 1,
                "t2210 ProjectileMods.Overflow: 340% at roll .39 -> 4, at .41 -> 3; 200% -> 2; 0 -> 0; 35% at .2 -> 1");

            // Branching, filed as "extra-projectile", is reused below for its text and its
            // projection through the Circle.
            GemDef br = GemCatalog.Find("extra-projectile");
            // "extra" must go from 2 to 3.4 and "less" from the ArenaBumpsMax value to .24, each
            // within .0005.
            float b1 = GemCatalog.Value(br, "extra", 1), b5 = GemCatalog.Value(br, "extra", 5);
            float c1 = GemCatalog.Value(br, "less", 1), c5 = GemCatalog.Value(br, "less", 5);
            Ac(Mathf.Abs(b1 - 2f) < .0005f && Mathf.Abs(b5 - 3.4f) < .0005f
                && Mathf.Abs(c1 - ArenaBumpsMax) < .0005f && Mathf.Abs(c5 - .24f) < .0005f,
                $"t2210 Branching: rank 1 {b1 * 100f:0}% / {c1 * 100f:0.#}% less, rank 5 {b5 * 100f:0}% / {c5 * 100f:0.#}% less (expected 200%/30%, 340%/24%)");

            // The rank-5 text must show the same numbers as percentages: 3.4 as "+340%" and .24 as
            // "24%".
            string text5 = GemCatalog.Describe(br, 5);
            Ac(text5.Contains("+340%") && text5.Contains("24%"),
                "t2210 Branching rank 5 text: " + text5);

            // the support's row on the supported gem
            foreach (var pair in new (string, Stat)[] {
                ("extra-projectile", Stat.AdditionalProjectileChance),
                ("chain", Stat.ProjectileChainChance),
                ("pierce", Stat.ProjectilePierceChance)})
            {
                string id = pair.Item1;
                Stat stat = pair.Item2;
                GemDef g = GemCatalog.Find(id);
                // Row returns a nullable Mod, so the message guards each value against null
                // instead of throwing.
                Mod? r1 = GemCatalog.Row(g, "extra", 1), r5 = GemCatalog.Row(g, "extra", 5);
                // When the row is missing, tail stays empty. Contains("") is always true, so the
                // tail.Length > 0 test is what makes that case fail.
                string tail = r5.HasValue ? StatText.DescribeHead(r5.Value) + StatText.DescribeTail(r5.Value) : "";
                string text = GemCatalog.Describe(g, 5);
                GemInstance one = new GemInstance { Def = g, Rank = 5 };
                // Chain is measured on storm-proc and the other two on ice-shards. On the
                // supported gem, the stat must equal the rank-5 row's 3.4.
                SupportMods on = GemBoard.SupportOn(one, GemCatalog.Find(id == "chain" ? "storm-proc" : "ice-shards"));
                Ac(r1.HasValue && r5.HasValue && r1.Value.Key == stat && r5.Value.Key == stat
                    && Mathf.Abs(r1.Value.Value - 2f) < .0005f && Mathf.Abs(r5.Value.Value - 3.4f) < .0005f
                    && tail.Length > 0 && text.Contains(tail)
                    && Mathf.Abs(on.Stats.Get(stat) - 3.4f) < .0005f,
                    $"t2210 {id}: a row of {stat} {(r1 == null ? 0 : r1.Value.Value) * 100f:0}% -> {(r5 == null ? 0 : r5.Value.Value) * 100f:0}%, on the supported gem {on.Stats.Get(stat) * 100f:0}%; text «{text}» carries the attribute line «{tail}»");
            }
            // Logged only and not checked, as a companion to the rank-5 text above.
            Line("  t2210 Branching rank 1 text: " + GemCatalog.Describe(br, 1));

            // ---- every gem has a number its rank moves ----
            List<string> dead = new List<string>();
            // A gem is dead only when none of five sources can change with rank: a "value." param,
            // Gifts, rank-5 technique rows, grow knobs and grow rows.
            foreach (GemDef g in GemCatalog.Own)
            {
                if (g.Params.Where(kv => kv.Key.StartsWith("value.")).ToList().Count == 0 && !g.Gifts
                    && GemTechniques.LevelRows(g, 5).Count == 0 && g.GrowKnobs.Count == 0 && g.GrowRows.Count == 0)
                    dead.Add(g.Id);
                // Substring(6) drops the six-character "value." prefix, so "value.radius" is
                // logged as "radius" with its values at ranks 1 and 5.
                Line($"  rank {g.Id}: " + string.Join(AgComma, g.Params.Where(kv => kv.Key.StartsWith("value."))
                    .Select(kv => kv.Key.Substring(6) + " " + GemCatalog.Value(g, kv.Key.Substring(6), 1) + " -> " + GemCatalog.Value(g, kv.Key.Substring(6), 5))));
            }
            Ac(dead.Count == 0, "t2210 every gem has a number its rank moves; dead: [" + string.Join(AgComma, dead) + "]");

            // Trigger gems whose chance grows with rank. At rank 5 their cooldown must still equal
            // the base "cooldown" param.
            foreach (var pair in new (string, float, float)[] {
                ("activate-hit", .15f, .25f), ("activate-crit", ArenaBumpsMax, .50f),
                ("activate-kill-burning", .21f, .35f), ("activate-kill-bleeding", .21f, .35f)})
            {
                string id = pair.Item1;
                float a1 = pair.Item2, a5 = pair.Item3;
                GemDef g = GemCatalog.Find(id);
                float ch1 = GemCatalog.Value(g, "chance", 1), ch5 = GemCatalog.Value(g, "chance", 5);
                Ac(Mathf.Abs(ch1 - a1) < .0005f && Mathf.Abs(ch5 - a5) < .0005f
                    && Mathf.Approximately(GemCatalog.Value(g, "cooldown", 5), g.P("cooldown")),
                    $"t2210 {id}: chance {ch1 * 100f:0}% -> {ch5 * 100f:0}% at rank 5, rest {g.P("cooldown"):0.##} s kept");
            }
            // Block and parry always fire at chance 1. Instead their cooldown shrinks to 0.6 of
            // base at rank 5, so a 1 s rest becomes 0.6 s.
            foreach (var id in new[] { "activate-block", "activate-parry" })
            {
                GemDef g = GemCatalog.Find(id);
                float cd = GemCatalog.Value(g, "cooldown", 5);
                Ac(Mathf.Approximately(GemCatalog.Value(g, "chance", 5), 1f)
                    && Mathf.Abs(cd - g.P("cooldown") * .6f) < .0005f,
                    $"t2210 {id}: always fires; rest {g.P("cooldown"):0.##} s -> {cd:0.##} s at rank 5 (x0.6)");
            }

            // ---- a Circle's strength over the held copy ----
            BoardState gb = GbBoard((GbAt(0, 0).Id, "activate-aura"), (GbAt(1, 0).Id, "wide"));
            // The aura's strength is read from its node after the board is resolved with the aura
            // at rank 1.
            float guardAt1 = GemAuras.Strength(GemBoard.Resolve(gb, 99, 999, 0f, -1).Nodes[GbAt(0, 0).Id]);
            // The same board object is changed in place and resolved again, so the second reading
            // differs only by rank. It must be more than 1.35 times the first.
            gb.Cells[GbAt(0, 0).Id].Rank = 5;
            float guardAt5 = GemAuras.Strength(GemBoard.Resolve(gb, 99, 999, 0f, -1).Nodes[GbAt(0, 0).Id]);
            Ac(guardAt5 > guardAt1 * 1.35f,
                $"t2210 Circle of Gifts: strength {guardAt1:0.###} -> {guardAt5:0.###} at rank 5");

            // ---- the projection of a held gem ----
            Mod[] b1p = GemAuras.Projection(new GemInstance { Def = br, Rank = 1 }, 1f);
            // Index 1 of a projection is the drawback. At rank 5 it must be exactly 0.80 of its
            // rank-1 value.
            Mod[] b5p = GemAuras.Projection(new GemInstance { Def = br, Rank = 5 }, 1f);
            Ac(Mathf.Abs(b5p[1].Value - b1p[1].Value * .80f) < .0005f,
                $"t2210 Branching through the Circle: drawback {b1p[1].Value:0.###} -> {b5p[1].Value:0.###} at rank 5");
            foreach (var pair in new (string, Stat)[] {
                ("extra-projectile", Stat.AdditionalProjectileChance),
                ("pierce", Stat.ProjectilePierceChance),
                ("chain", Stat.ProjectileChainChance)})
            {
                string id = pair.Item1;
                Stat stat = pair.Item2;
                // Index 0 carries the main stat. Through the Circle it is 100% at rank 1 and 240%
                // at rank 5, unlike the 200% and 340% of the support rows.
                Mod p1 = GemAuras.Projection(new GemInstance { Def = GemCatalog.Find(id), Rank = 1 }, 1f)[0];
                Mod p5 = GemAuras.Projection(new GemInstance { Def = GemCatalog.Find(id), Rank = 5 }, 1f)[0];
                // the chain mod also carries its target overrides
                Ac(p1.Key == stat && p5.Key == stat && Mathf.Abs(p1.Value - 1f) < .0005f && Mathf.Abs(p5.Value - 2.4f) < .0005f
                    && (id != "chain" || (p5.Overs != null && p5.Overs.Contains(Subject.ChainLightning))),
                    $"t2210 {id} through the Circle: {p1.Key} {p1.Value * 100f:0}% -> {p5.Key} {p5.Value * 100f:0}%{(p5.Overs == null ? "" : " (" + string.Join(AgComma, p5.Overs.ToArray()) + ")")}");
            }

            // ---- the game leg ----
            ItemDrop.ItemData wpn = Give(p, "Club");
            yield return Wield(p, wpn);

            // These three cells are reused by every game board below, and each board places
            // different gems on them.
            PassiveTree.Gems.Cell extraAt = GbAt(0, 0), pierceAt = GbAt(1, 0), healAt = GbAt(2, 0);
            // GbFoe can return null. Each leg checks for that and records a failed Ac instead of
            // running.
            Character dummy = GbFoe(p, 3f, 0);
            yield return W(.6f);

            // --- Ice Shards supported by Branching at rank 1 and 5, the loosed count read ---
            if (dummy != null)
            {
                // ForceProc stays on for the 120 shard casts. It is cleared after the loop and
                // again in finally.
                GemRuntime.ForceProc = true;
                // Each of these dictionaries is keyed by rank, 1 and 5.
                Dictionary<int, List<int>> loosed = new Dictionary<int, List<int>>();
                Dictionary<int, float> damage = new Dictionary<int, float>();
                Dictionary<int, SupportMods> effmods = new Dictionary<int, SupportMods>();
                Dictionary<int, float> extraAt1 = new Dictionary<int, float>();
                // The character's own chance is taken before any board is set, to show later that
                // the support does not change it.
                float extraBase = Progress.Current?.Stats?.Get(Stat.AdditionalProjectileChance) ?? 0f;
                int[] ranks = { 1, 5 };
                for (int i = 0; i < ranks.Length; i = i + 1)
                {
                    int rank = ranks[i];
                    // An on-hit trigger on the first cell, Ice Shards on the second, and Branching
                    // at the tested rank on the third.
                    BoardState exB = GbBoard((extraAt.Id, "activate-hit"),
                                        (pierceAt.Id, "ice-shards"), (healAt.Id, "extra-projectile"));
                    exB.Cells[healAt.Id].Rank = rank;
                    GemPlayer.TestSet(exB);
                    yield return W(.2f);
                    // the mods of the effect itself at this rank, read from its node
                    effmods[rank] = GemPlayer.Scheme.Nodes[pierceAt.Id].Mods;
                    Progress.Current?.RecomputeStats();
                    extraAt1[rank] = Progress.Current?.Stats?.Get(Stat.AdditionalProjectileChance) ?? 0f;
                    List<int> shards = new List<int>();
                    loosed[rank] = shards;
                    // Sixty casts per rank. The number loosed per cast is the rise in the Shots
                    // counter across one Fire call.
                    for (int i1 = 0; i1 < 60; i1 = i1 + 1)
                    {
                        int before = GemRuntime.Shots;
                        GemEvent e = new GemEvent();
                        e.Kind = TriggerEvent.Hit;
                        e.Target = dummy;
                        e.Pos = dummy.GetCenterPoint();
                        e.Weapon = wpn;
                        // Gives each cast its own action number, for example 905007 for rank 5,
                        // cast 7. Since i1 stays below 1000, the two ranks never share a number.
                        e.Action = 900000 + rank * 1000 + i1;
                        e.HasHit = true;
                        e.HitDamage = new HitData.DamageTypes { m_blunt = 10f };
                        GemRuntime.Fire(e);
                        shards.Add(GemRuntime.Shots - before);
                        // Pauses for 0.15 s after every tenth cast, which adds up to six pauses
                        // per rank.
                        if (i1 % 10 == 9) yield return W(.15f);
                    }
                    // Only the last cast's shot damage is kept for each rank.
                    damage[rank] = GemRuntime.LastShotDamage;
                    yield return W(.5f);
                }
                GemRuntime.ForceProc = false;
                int baseCount = Mathf.RoundToInt(GemCatalog.Find("ice-shards").P("count"));
                float avg1 = (float)loosed[1].Average(), avg5 = (float)loosed[5].Average();
                // At rank 1 the chance is exactly 200%, with no fraction, so every cast must loose
                // exactly base + 2.
                Ac(loosed[1].All(n => n == baseCount + 2),
                    $"t2210 Branching rank 1 in the game: Ice Shards loosed {loosed[1].Min()}..{loosed[1].Max()}, average {avg1:0.##} over {loosed[1].Count} casts (expected always {baseCount + 2})");
                // At 340%, each cast looses base + 3, or base + 4 when the roll falls below .4.
                // The 60-cast average must be within .2 of base + 3.4.
                Ac(loosed[5].Min() >= baseCount + 3 && loosed[5].Max() <= baseCount + 4
                    && Mathf.Abs(avg5 - (baseCount + 3.4f)) < .2f,
                    $"t2210 Branching rank 5 in the game: Ice Shards loosed {loosed[5].Min()}..{loosed[5].Max()}, average {avg5:0.##} over {loosed[5].Count} casts (expected {baseCount + 3}..{baseCount + 4}, average {baseCount + 3.4f:0.#})");
                float mod1 = ProjectileMods.Of(effmods[1].Stats, Stat.AdditionalProjectileChance, WeaponKind.None),
                      mod5 = ProjectileMods.Of(effmods[5].Stats, Stat.AdditionalProjectileChance, WeaponKind.None);
                // The chance sits on the gem's mods, while the character's own value must stay at
                // extraBase at both ranks.
                Ac(Mathf.Abs(mod1 - 2f) < .0005f && Mathf.Abs(mod5 - 3.4f) < .0005f
                    && Mathf.Abs(extraAt1[1] - extraBase) < .0005f && Mathf.Abs(extraAt1[5] - extraBase) < .0005f,
                    $"t2210 Branching on Ice Shards: AdditionalProjectileChance {mod1 * 100f:0}% at rank 1, {mod5 * 100f:0}% at rank 5 on the gem; the character's own {extraBase * 100f:0}% -> {extraAt1[1] * 100f:0}% / {extraAt1[5] * 100f:0}% (unchanged)");
                // The damage multiplier goes from .70 to .76, so shard damage must rise by
                // .76/.70, about 1.086, within .01. damage[1] > 0 keeps the ratio defined, and the
                // message divides by at least .001.
                Ac(Mathf.Abs(effmods[1].DamageMore - .70f) < .0005f && Mathf.Abs(effmods[5].DamageMore - .76f) < .0005f
                    && damage[1] > 0f && Mathf.Abs(damage[5] / damage[1] - .76f / .70f) < .01f,
                    $"t2210 Branching damage: x{effmods[1].DamageMore:0.###} at rank 1, x{effmods[5].DamageMore:0.###} at rank 5; a shard carries {damage[1]:0.##} -> {damage[5]:0.##} (x{damage[5] / Mathf.Max(.001f, damage[1]):0.###}, expected x{.76f / .70f:0.###})");
            }
            else
            {
                Ac(false, "t2210 no greydwarf for the shards");
            }
            GbKill(dummy);
            yield return W(ArenaBumpsMax);

            // --- Circle of Gifts in the game: held supports at rank 5 add to the character ---
            Rows(new Mod(Stat.CapacityFlat, 100f, false) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } },
                 new Mod(Stat.MaxEitrFlat, 3000f, false));
            // Half a second passes after the capacity and max-eitr rows are added, before the
            // baseline is read.
            yield return W(.5f);

            // Samples 2000 draws of the additional-arrow count and the random chain-target count.
            // It returns the average arrows, the average targets, and the lowest and highest
            // target counts.
            Func<StatSet, (float, float, int, int)> draws = s =>
            {
                float chance = s == null ? 0f : s.Get(Stat.AdditionalProjectileChance);
                int arrows = 0, chainSum = 0, chainMin = int.MaxValue, chainMax = 0;
                // With 2000 draws, the tolerance of .12 below is wide enough for the random
                // spread.
                for (int d = 0; d < 2000; d = d + 1)
                {
                    arrows += ProjectileMods.Overflow(chance, UnityEngine.Random.value);
                    int t = ChainLightning.Targets(s, true);
                    chainSum += t;
                    chainMin = Mathf.Min(chainMin, t);
                    chainMax = Mathf.Max(chainMax, t);
                }
                return (arrows / 2000f, chainSum / 2000f, chainMin, chainMax);
            };
            StatSet stats = Progress.Current?.Stats;
            // These baseline values are subtracted later, so only what the Circle adds is
            // measured.
            float extraBefore = stats == null ? 0f : stats.Get(Stat.AdditionalProjectileChance);
            float flatBefore = stats == null ? 0f : stats.Get(Stat.ExtraProjectiles);
            float pierceBefore = stats == null ? 0f : stats.Get(Stat.ProjectilePierceChance);
            int chainBefore = ChainLightning.Targets(stats, false);
            (float, float, int, int) drawnBefore = draws(stats);
            BoardState circle = GbBoard((GbAt(0, 0).Id, "activate-aura"), (GbAt(1, 0).Id, "extra-projectile"),
                                        (GbAt(0, 1).Id, "pierce"), (GbAt(-1, 1).Id, "chain"));
            // Only the three held supports go to rank 5. The aura at (0,0) stays at rank 1.
            foreach (PassiveTree.Gems.Cell held in new[] { GbAt(1, 0), GbAt(0, 1), GbAt(-1, 1) })
                circle.Cells[held.Id].Rank = 5;
            // Putting the aura cell into On makes the aura active. The rain test below uses the
            // same step.
            circle.On.Add(GbAt(0, 0).Id);
            // The board is set and invalidated and eitr is topped up before SchemeChanged is
            // called. The 2.5 s wait then comes before stats are read.
            GemPlayer.TestSet(circle);
            GemPlayer.Invalidate();
            p.GetMaxEitr();
            p.AddEitr(9999f);
            GemAuras.SchemeChanged();
            yield return W(2.5f);

            // Stats are recomputed so that the readings below include the held supports.
            Progress.Current?.RecomputeStats();
            stats = Progress.Current?.Stats;
            float extraGain = (stats == null ? 0f : stats.Get(Stat.AdditionalProjectileChance)) - extraBefore;
            float flatGain = (stats == null ? 0f : stats.Get(Stat.ExtraProjectiles)) - flatBefore;
            float pierceGain = (stats == null ? 0f : stats.Get(Stat.ProjectilePierceChance)) - pierceBefore;
            // The chain chance is read only as it applies to Chain Lightning, the subject the
            // chain projection targets.
            float chainAt = stats == null ? 0f
                : stats.Get(Stat.ProjectileChainChance, Subjects.Of(new[] { Subject.ChainLightning }).Require(Subject.ChainLightning, Subject.None));
            // Reports the aura node's state in the message, or AgNone when the node is missing.
            string auraState = GemPlayer.Scheme.Nodes.TryGetValue(GbAt(0, 0).Id, out Gems.Node aura) ? aura.State.ToString() : AgNone;
            // Each gain must equal the 240% projected at rank 5, and ExtraProjectiles must not
            // move at all.
            Ac(GemAuras.HeldCount > 0 && Mathf.Abs(extraGain - 2.4f) < .0005f && Mathf.Abs(pierceGain - 2.4f) < .0005f
                && Mathf.Abs(chainAt - 2.4f) < .0005f && Mathf.Abs(flatGain) < .0005f,
                $"t2210 Circle of Gifts in the game ({auraState}, {GemAuras.HeldCount} held): +{extraGain * 100f:0}% AdditionalProjectileChance, +{pierceGain * 100f:0}% ProjectilePierceChance, +{chainAt * 100f:0}% ProjectileChainChance with Chain Lightning, ExtraProjectiles +{flatGain:0.##} (expected 240% each, no flat count)");
            (float, float, int, int) drawnAfter = draws(stats);
            // 240% more chance should add an average of 2.4 arrows.
            Ac(Mathf.Abs(drawnAfter.Item1 - drawnBefore.Item1 - 2.4f) < .12f,
                $"t2210 Circle Branching on a bow: additional arrows average {drawnBefore.Item1:0.##} -> {drawnAfter.Item1:0.##} over {2000} draws (expected +2.4)");
            // A fixed read must rise by exactly 2, and random reads must stay between +2 and +3,
            // which fits 240% as two sure targets and a 40% chance of a third.
            Ac(Mathf.Abs(drawnAfter.Item2 - drawnBefore.Item2 - 2.4f) < .12f
                && drawnAfter.Item3 == chainBefore + 2 && drawnAfter.Item4 == chainBefore + 3
                && ChainLightning.Targets(stats, false) == chainBefore + 2,
                $"t2210 Circle Leap on Chain Lightning: {drawnAfter.Item3}..{drawnAfter.Item4} enemies, average {drawnBefore.Item2:0.##} -> {drawnAfter.Item2:0.##} (the text: {chainBefore} -> {ChainLightning.Targets(stats, false)})");
            // Clears the test board and extra rows, then waits before the next foe is spawned.
            GemPlayer.TestSet(BoardState.Fresh());
            GemAuras.SchemeChanged();
            Rows();
            yield return W(1.6f);

            // --- On Hit, rank 1 and 5 over the same 600 hits ---
            Character foe = GbFoe(p, 3f, 0);
            yield return W(.5f);
            if (foe != null)
            {
                // NoRest stays on for the 600 hits. It is cleared after the loop and again in
                // finally.
                GemRuntime.NoRest = true;
                Dictionary<int, float> rate = new Dictionary<int, float>();
                int[] ranks = { 1, 5 };
                for (int i = 0; i < ranks.Length; i = i + 1)
                {
                    int rank = ranks[i];
                    // This time the rank goes on the on-hit trigger itself, and parry-heal is the
                    // effect.
                    BoardState hA = GbBoard((extraAt.Id, "activate-hit"), (pierceAt.Id, "parry-heal"));
                    hA.Cells[extraAt.Id].Rank = rank;
                    GemPlayer.TestSet(hA);
                    yield return W(.2f);
                    // The trigger rate is the rise in the Triggered counter divided by 600 hits.
                    int callsBefore = GemRuntime.Triggered;
                    for (int i1 = 0; i1 < 600; i1 = i1 + 1)
                    {
                        GemEvent e = new GemEvent();
                        e.Kind = TriggerEvent.Hit;
                        e.Target = foe;
                        e.Pos = foe.GetCenterPoint();
                        e.Weapon = wpn;
                        // Action numbers run from 810000 to 850599, apart from the shard casts'
                        // 900000 range and from each other.
                        e.Action = 800000 + rank * 10000 + i1;
                        e.HasHit = true;
                        e.HitDamage = new HitData.DamageTypes { m_blunt = 1f };
                        GemRuntime.Fire(e);
                        // Yields one frame after every 50 hits.
                        if (i1 % 50 == 49) yield return null;
                    }
                    rate[rank] = (GemRuntime.Triggered - callsBefore) / 600f;
                }
                GemRuntime.NoRest = false;
                // Rank 1 must be within LumAbsFloor of 15% and rank 5 within it of 25%, and rank 5
                // must be the higher.
                Ac(Mathf.Abs(rate[1] - .15f) < LumAbsFloor && Mathf.Abs(rate[5] - .25f) < LumAbsFloor && rate[5] > rate[1],
                    $"t2210 On Hit in the game: triggered {rate[1] * 100f:0.#}% of {600} hits at rank 1, {rate[5] * 100f:0.#}% at rank 5 (expected 15% and 25%)");
            }
            else
            {
                Ac(false, "t2210 no greydwarf for the chance");
            }
            GbKill(foe);
            yield return W(ArenaBumpsMax);

            // --- On Block, rank 1 and 5 over the same 0.8 s window ---
            foe = null;
            foe = GbFoe(p, 2.5f, 0);
            yield return W(.5f);
            if (foe != null)
            {
                Dictionary<int, int> blocks = new Dictionary<int, int>();
                int[] ranks = { 1, 5 };
                for (int i = 0; i < ranks.Length; i = i + 1)
                {
                    int rank = ranks[i];
                    // An on-block trigger at the tested rank, with parry-heal as the effect.
                    BoardState blA = GbBoard((extraAt.Id, "activate-block"), (pierceAt.Id, "parry-heal"));
                    blA.Cells[extraAt.Id].Rank = rank;
                    GemPlayer.TestSet(blA);
                    yield return W(.2f);
                    int callsBefore = GemRuntime.Triggered;
                    // Block events are sent every 0.05 s for 0.8 s. A 1 s rest allows one trigger
                    // in that window, and a 0.6 s rest allows a second one at about 0.6 s.
                    float until = Time.time + .8f;
                    while (Time.time < until)
                    {
                        GemEvent e = new GemEvent();
                        e.Kind = TriggerEvent.Block;
                        e.Attacker = foe;
                        // The foe is both the attacker and the target of the blocked hit.
                        e.Target = foe;
                        e.Pos = foe.transform.position;
                        e.Incoming = new HitData.DamageTypes { m_blunt = 5f };
                        e.HasIncoming = true;
                        e.Weapon = wpn;
                        GemRuntime.Fire(e);
                        yield return W(.05f);
                    }
                    blocks[rank] = GemRuntime.Triggered - callsBefore;
                }
                Ac(blocks[1] == 1 && blocks[5] == 2,
                    $"t2210 On Block in the game: {blocks[1]} trigger(s) in 0.8 s at rank 1 (rest 1 s), {blocks[5]} at rank 5 (rest 0.6 s); expected 1 and 2");
            }
            else
            {
                Ac(false, "t2210 no greydwarf for the block");
            }
            GbKill(foe);
            yield return W(ArenaBumpsMax);
            foe = null;

            // --- Rain Underfoot's radius grows with its rank (x1.4 at rank 5) ---
            GemDef rain = GemCatalog.Find("effect-rain");
            // Radius at rank 1, read after the board with rain switched on has settled.
            float rw1;
            {
                BoardState rainA = GbBoard((extraAt.Id, "effect-rain"));
                rainA.On.Add(extraAt.Id);
                // Eitr is added before the board is set.
                p.AddEitr(200f);
                GemPlayer.TestSet(rainA);
                yield return W(ArenaBumpsMax);
            }
            // If the node is missing the radius reads 0, which then fails the rw1 > 0 test instead
            // of dividing by zero.
            rw1 = GemPlayer.Scheme.Nodes.TryGetValue(extraAt.Id, out Gems.Node rn1) ? GemAuras.Radius(rn1) : 0f;
            {
                BoardState rainA1 = GbBoard((extraAt.Id, "effect-rain"));
                rainA1.On.Add(extraAt.Id);
                // The same board at rank 5.
                rainA1.Cells[extraAt.Id].Rank = 5;
                GemPlayer.TestSet(rainA1);
                yield return W(ArenaBumpsMax);
            }
            float rw5at = GemPlayer.Scheme.Nodes.TryGetValue(extraAt.Id, out Gems.Node rn5) ? GemAuras.Radius(rn5) : 0f;
            // The ratio must be 1.4 within .01, so a 4 m radius at rank 1 must read about 5.6 m at
            // rank 5.
            Ac(rw1 > 0f && Mathf.Abs(rw5at / rw1 - 1.4f) < .01f,
                $"t2210 Rain Underfoot radius in the game: {rw1:0.##} m at rank 1, {rw5at:0.##} m at rank 5 (base {rain.P("radius"):0.##} m)");
            }
            finally
            {
                // Runs even when a check throws, so neither flag can stay set.
                GemRuntime.ForceProc = false;
                GemRuntime.NoRest = false;
                // With no saved board string, a fresh board is set instead.
                if (keep != null)
                    GemPlayer.TestSet(BoardState.Parse(keep));
                else
                    GemPlayer.TestSet(BoardState.Fresh());
            }
        // These run only after the step completes, since they sit outside finally.
        Clear(p);
        Rows();

        // Prints OK or the count of failed checks, followed by whatever ErrStop returns.
        Line("  gemranks: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
