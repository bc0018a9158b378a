/*
 * Two coroutine steps audit the gem catalog: the first checks when gems can be cut, and the second
 * checks that every ranked gem grows with its rank. Each step resets the shared acBad counter and
 * opens with ErrStart, then prints a summary line built from acBad and ErrStop's result. The first
 * step temporarily changes the character's progress level and inventory and restores both in a
 * finally block. The second installs a test board, refreshes the player's stats, reads the grown
 * knobs and then removes the board with the same refresh calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Every cuttable gem asks a level of the ladder; bosses open nothing; Eikthyr's Spark at 14 and the former boss gems
        /// at the latest level of their biome; the cut asks the character's level.</summary>
        private static IEnumerator GemLevels1130Step(Player p)
        {
            // ErrStart pairs with ErrStop on the summary line; acBad is zeroed so that summary
            // counts only this step's failures.
            ErrStart();
            acBad = 0;

            // Only gems a blank can become are kept: hidden, granted and not-in-drops gems are
            // dropped, and every catalog check below reasons over this set.
            var cut = GemCatalog.Own.Where(g => !g.Hidden && !g.IsGranted && !g.NotInDrops).ToList();
            var ladder = GemCatalog.CutLadder;
            // Array.IndexOf gives -1 for a level with no rung, so a gem at level 15 on a ladder
            // without 15 lands in off as "id=15".
            var off = cut.Where(g => Array.IndexOf(ladder, g.Level) < 0).Select(g => g.Id + "=" + g.Level).ToList();
            // The floor of 120 gems stops an empty or shrunken catalog from passing the off-ladder
            // check vacuously.
            Ac(cut.Count >= 120 && off.Count == 0, $"every own cuttable gem asks a level of the ladder ({cut.Count} gems; off the ladder: {string.Join(", ", off.ToArray())})");
            Ac(cut.All(g => g.BossKey == null), "no own gem is gated by a boss: " + string.Join(", ", cut.Where(g => g.BossKey != null).Select(g => g.Id).ToArray()));
            // The highest cut level must sit below the Mistlands' biome level, so every cuttable
            // gem opens before that biome.
            Ac(cut.Max(g => g.Level) < BiomeLevels.Of(Heightmap.Biome.Mistlands), "everything is open before the Mistlands' level"
                + $" ({cut.Max(g => g.Level)} < {BiomeLevels.Of(Heightmap.Biome.Mistlands)})");
            // Prints each rung with its gem count, such as "1:4", so a failing tier check can be
            // read against the spread.
            Line("  tiers: " + string.Join(", ", ladder.Select(l => l + ":" + cut.Count(g => g.Level == l)).ToArray()));
            // The first rung must be level 1 and hold exactly these four ids, compared as sorted
            // sequences so the order in the catalog does not matter.
            var tier1 = cut.Where(g => g.Level == ladder[0]).Select(g => g.Id).OrderBy(x => x).ToList();
            Ac(ladder[0] == 1 && tier1.OrderBy(x => x).SequenceEqual(
                   new[] { "tech-heavy-strike", "knockback", "renewal-aura", "support-aura-life" }.OrderBy(x => x)),
               "level 1 cuts the lessons' pairs only: " + string.Join(", ", tier1.ToArray()));
            // The second rung must hold at least one trigger, one support, one spell and one
            // technique.
            var tier2 = cut.Where(g => g.Level == ladder[1]).ToList();
            Ac(tier2.Any(g => g.Role == Role.Trigger) && tier2.Any(g => g.Role == Role.Support)
               && tier2.Any(g => g.IsSpell) && tier2.Any(g => g.Role == Role.Technique),
               "the first level opens a trigger, a support, a spell and a technique: "
               + string.Join(", ", tier2.Select(g => g.Id).ToArray()));
            // PT_GemUncutTrigger is excused by the first condition; the effect and support blanks
            // must each open at least one first-rung gem through GemItems.Opens.
            foreach (var lesson in new[] { "PT_GemUncutTrigger", "PT_GemUncutEffect", "PT_GemUncutSupport" })
                Ac(lesson == "PT_GemUncutTrigger" || cut.Any(g => g.Level == ladder[0] && GemItems.Opens(lesson, g)),
                   lesson + " cuts into something at the first level");
            var proc = GemCatalog.Find("storm-proc");
            // A missing id makes ?.Level null, so the comparison is false and the check fails
            // rather than throwing.
            bool former = proc?.Level == 14 && GemCatalog.Find("bat-proc")?.Level == 80
                && GemCatalog.Find("effect-target-life")?.Level == 100 && GemCatalog.Find("effect-death-bleed")?.Level == 125
                && GemCatalog.Find("activate-kill-burning")?.Level == 125;
            Ac(former, "the former boss gems ask the latest level of their biome: Eikthyr's Spark 14, Night Brood 80, Flesh Rend 100, Blood Legacy and On Killing a Burning Enemy 125");

            // The live progress level is saved in was and restored in the finally block; Clear
            // runs on both sides of the test.
            var earn = Progress.Current;
            int was = earn.Level;
            var inv = p.GetInventory();
            Clear(p);
            try
            {
                // the cut asks the level the character reached
                GemDef hit = GemCatalog.Find("activate-hit"), late = GemCatalog.Find("spell-comet");
                // Level 1 is below On Hit's own level, so WhyNot must return a reason that
                // contains that level's number.
                earn.Level = 1;
                Ac(GemCut.CharacterLevel == 1 && GemCut.WhyNot(hit) != null && GemCut.WhyNot(hit).Contains(hit.Level.ToString()), "at level 1 even On Hit waits: " + GemCut.WhyNot(hit));
                // At exactly the gem's level On Hit passes, while Comet, which sits higher, still
                // waits.
                earn.Level = hit.Level;
                Ac(GemCut.WhyNot(hit) == null, "at level " + hit.Level + " On Hit cuts");
                Ac(GemCut.WhyNot(late) != null, "at level " + hit.Level + " Comet waits: " + GemCut.WhyNot(late));
                earn.Level = late.Level;
                Ac(GemCut.WhyNot(late) == null, "at level " + late.Level + " Comet cuts");

                var blob = ObjectDB.instance.GetItemPrefab("PT_GemUncutEffect");
                // The blank is cloned from the prefab's item data and given its own empty custom
                // data dictionary before it goes into the inventory.
                var uncut = blob.GetComponent<ItemDrop>().m_itemData.Clone();
                uncut.m_dropPrefab = blob; uncut.m_stack = 1; uncut.m_quality = 1;
                uncut.m_customData = new Dictionary<string, string>();
                inv.AddItem(uncut);
                earn.Level = 1;
                // Cut returns null on success and a reason on refusal; at level 1 the refused
                // blank must stay and no gem with a definition may appear.
                string refused = GemCut.Cut(uncut, late);
                Ac(refused != null && inv.ContainsItem(uncut) && GemItems.DefOf(inv.GetAllItems().FirstOrDefault(i => GemItems.IsGem(i))) == null,
                   "below the level the cut is refused and the blank stays: " + refused);
                earn.Level = late.Level;
                refused = GemCut.Cut(uncut, late);
                // Success is read from the inventory: an item whose definition is Comet appears
                // and the blank is gone.
                var made = inv.GetAllItems().FirstOrDefault(i => GemItems.DefOf(i) == late);
                Ac(refused == null && made != null && !inv.ContainsItem(uncut),
                   "at the level the same blank cuts into Comet" + (refused != null ? ": " + refused : ""));

                // a boss kill opens nothing
                var boss = GemCatalog.Find("storm-proc");
                // The level is set to Eikthyr's Spark's own level with no boss state touched, so a
                // null WhyNot shows the level alone opens it.
                earn.Level = boss.Level;
                Ac(GemCut.WhyNot(boss) == null, "Eikthyr's Spark asks its level, not the boss: " + (GemCut.WhyNot(boss) ?? "cuts"));
            }
            finally { earn.Level = was; Clear(p); }
            // Yields one frame before the summary is printed.
            yield return null;

            Line("  gemlevels1130: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>Every ranked gem has at least one knob or row its rank grows, and no skill gem is without levels.
        /// Shield Instead of Blade and Battle Medic each own their level rows, each growing with its own rank.</summary>
        private static IEnumerator GemRankAudit1205Step(Player p)
        {
            ErrStart();
            acBad = 0;
            // dead collects ranked gems in which no source of growth was found.
            var dead = new List<string>();
            int n = 0;
            foreach (var d in GemCatalog.All.OrderBy(x => x.Id))
            {
                // Rankless gems are logged and skipped here, and are failed later through bare.
                if (d.Rankless) { Line($"  audit {d.Id} [{d.Role}] rankless"); continue; }
                ++n;
                int top = d.TopRank;
                var moving = new List<string>(); var flat = new List<string>();
                foreach (string k in d.Params.Select(x => x.Key).Distinct())
                {
                    // Each distinct knob is valued at rank 1 and at the top rank; a gap over 1e-5
                    // counts as moving, so 0.2 growing to 0.5 prints "k 0.2->0.5".
                    float one = GemCatalog.Value(d, k, 1), hi = GemCatalog.Value(d, k, top);
                    if (Mathf.Abs(one - hi) > 1e-5f) moving.Add($"{k} {one:0.###}->{hi:0.###}"); else flat.Add(k);
                }
                // Level rows at the top rank are split into the damage row and any other rows.
                var grows = GemTechniques.LevelRows(d, top);
                bool growsDamage = grows.Exists(r => r.Key == Stat.DamagePct);
                bool growsRows = grows.Exists(r => r.Key != Stat.DamagePct);
                bool growsCounts = d.Counts.Count > 0;
                // A gem is dead only when none of the seven growth sources applies: knobs, damage
                // row, other rows, counts, gifts, grow knobs or grow rows.
                if (moving.Count == 0 && !growsDamage && !growsRows && !growsCounts && !d.Gifts && d.GrowKnobs.Count == 0 && d.GrowRows.Count == 0)
                    dead.Add(d.Id);
                Line($"  audit {d.Id} [{d.Role}{(d.IsSkill ? " skill" : "")}] top {top}: moving [{string.Join(", ", moving)}] flat [{string.Join(", ", flat)}]"
                     + (growsDamage ? " +level damage" : "") + (growsRows ? " +level rows" : "") + (growsCounts ? " +count rows" : "")
                     + (d.GrowKnobs.Count > 0 ? " +knobs " + string.Join("/", d.GrowKnobs) : "") + (d.GrowRows.Count > 0 ? " +rows " + string.Join("/", d.GrowRows) : ""));
                // Yields after every 20 ranked gems so the audit is spread over frames.
                if (n % 20 == 0) yield return null;
            }
            var bare = GemCatalog.All.Where(g => g.Rankless).Select(g => g.Id).ToList();
            Ac(bare.Count == 0, "no skill gem without levels: [" + string.Join(", ", bare) + "]");
            Ac(dead.Count == 0, $"{n} ranked gems; every one has something its rank moves; dead: [{string.Join(", ", dead)}]");
            var cyc = GemCatalog.Find("tech-cyclone");
            if (cyc != null)
            {
                // Cyclone's tooltip is built at rank 1 and at rank 5 with the same Rev, so any
                // difference comes from the rank alone.
                var low = GemText.Rows(GemItems.ItemOf(new GemInstance { Def = cyc, Iid = "audit1", Rank = 1, Rev = 3 }));
                var deep = GemText.Rows(GemItems.ItemOf(new GemInstance { Def = cyc, Iid = "audit5", Rank = 5, Rev = 3 }));
                var extra = deep.Where(r => !low.Contains(r)).ToList();
                // Rank 5 must add exactly one row that rank 1 lacks.
                Ac(deep.Count == low.Count + 1 && extra.Count == 1,
                   "Cyclone's tooltip at level 5 adds the level's row: [" + string.Join(" | ", extra) + "]");
            }
            // Shield Instead of Blade and Battle Medic each own their level rows now: the text prints the grown numbers, so they are checked live on grown players.
            var bash = GemCatalog.Find("tech-shield-bash");
            var bm = GemCatalog.Find("tech-battle-medic");
            var cast = GemCatalog.Find("tech-curse-cast");
            if (bash != null && bm != null && cast != null)
            {
                // Base tunables are read before the test board is installed, so the grown knobs
                // can be measured against them.
                float b0 = Tunables.Of("bash.damage"), m0 = Tunables.Of("medic.heal-per-block");
                var board = BoardState.Fresh();
                // The test board holds Shield Instead of Blade at rank 5 and Battle Medic at rank
                // 15; the calls after it refresh the runtime so the new ranks take effect.
                board.Cells["c00"] = new GemInstance { Def = bash, Iid = GemInstance.NewIid(), Rank = 5, Rev = 3 };
                board.Cells["c01"] = new GemInstance { Def = bm, Iid = GemInstance.NewIid(), Rank = 15, Rev = 3 };
                GemPlayer.TestSet(board); GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
                Progress.Current?.RecomputeStats();
                yield return W(0.5f);
                float now = GemLevels.Knob("bash.damage"), heal = GemLevels.Knob("medic.heal-per-block");
                // Bash damage must equal its base times ArenaFlat, and the medic's heal its base
                // times 1.7, each within 1e-4.
                Ac(Mathf.Abs(now - b0 * ArenaFlat) < 1e-4f && Mathf.Abs(heal - m0 * 1.7f) < 1e-4f,
                   $"Shield Instead of Blade at 5: bash {b0:0.###} -> {now:0.###} (x1.2); Battle Medic at 15: heal {m0:0.###} -> {heal:0.###} (x1.7)");
                string shown = GemCatalog.Describe(bash, 5, false);
                // Either text form passes: if the base times ArenaFlat were 0.6, the text may show
                // "60%" or "0.6".
                Ac(shown.Contains(Mathf.RoundToInt(b0 * (ArenaFlat * 100)) + "%") || shown.Contains((b0 * ArenaFlat).ToString("0.##", CultureInfo.InvariantCulture)),
                   "Shield Instead of Blade's text at 5 prints the grown number: " + shown);
                // Curse Cast: the first level's knob starts at 0 and grows with the gem's level.
                float eff1 = GemCatalog.Value(cast, "effect", 1), effL = GemCatalog.Value(cast, "effect", 15);
                // Curse Cast's effect must be 0 at rank 1 and 0.7 at rank 15.
                Ac(Mathf.Abs(eff1) < 1e-5f && Mathf.Abs(effL - 0.7f) < 1e-4f,
                   $"Curse Cast: the curse's increased effect {eff1:0.##} at 1, {effL:0.##} at 15");
                // Hook: where there is damage, damage grows.
                var hook = GemCatalog.Find("tech-hook");
                Ac(hook != null && GemTechniques.LevelRows(hook, 5).Exists(r => r.Key == Stat.DamagePct),
                   "Hook: its level row grows its damage (where there is damage, damage grows)");
                // Clears the test board with the same refresh chain, so later steps see the
                // player's real board and stats.
                GemPlayer.TestSet(null); GemPlayer.Invalidate(); GemRuntime.SchemeChanged(); Progress.Current?.RecomputeStats();
            }
            // The summary reports OK when acBad stayed zero, otherwise the count of problems,
            // followed by ErrStop's errors.
            Line("  gemrankaudit1205: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
