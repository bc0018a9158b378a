/*
 * Runs, as a coroutine against a player, a self-test of the tier renaming in which T1 is now the
 * weakest tier and T8 the strongest. It first checks the TierNames helpers. It then scans the loot
 * catalogue and rolls a rare iron sword. It re-saves that sword's records under the two older
 * schemes and reads them back, then checks enchant marks, map affix strings, content packs and the
 * API assembly version. Every Check takes the shared counter by ref, so all failures add up into
 * the one PASS or FAIL line at the end. The later steps depend on the sword and on the "today"
 * tier list taken from it, so their order matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // ------------------------------------------------------------------ T8 -> T1  (this build)
        // T8 is the top and T1 the bottom from this build on.  A gear badge, a
        // map or a pack from the build before it holds "T1..T8" the OTHER
        // way round; reading the mark (or the word) is what turns it around, and
        // the numbers never change.
        static IEnumerator TierFlip1208Step(Player p)
        {
            ErrStart();
            // Failure tally shared by every Check through ref; the closing line reports PASS only
            // when it is still zero.
            int bad = 0;

            // Flip mirrors a ranked name as T(9-n): T8 gives T1, T4 gives 9-4 = T5. Unranked names
            // such as T0 and anything starting with U- must pass through untouched.
            Check(TierNames.Flip("T8") == "T1" && TierNames.Flip("T4") == "T5" && TierNames.Flip("T1") == "T8" && TierNames.Flip("T0") == "T0" && TierNames.Flip("U-x") == "U-x",
                "Flip: T8->T1, T4->T5, T1->T8; T0 and U- stay", ref bad);
            // Scheme 5 mirrors over five tiers as T(6-n), so T5 gives T1. Scheme 8 mirrors over
            // eight as T(9-n), so T3 gives T6. Scheme 9 is today's numbering and leaves names as
            // they are.
            Check(TierNames.FromScheme("T5", 5) == "T1" && TierNames.FromScheme("T1", 5) == "T5"
                && TierNames.FromScheme("T3", 8) == "T6" && TierNames.FromScheme("T3", 9) == "T3" && TierNames.FromScheme("T0", 5) == "T0",
                "FromScheme: scheme 5 T5->T1, T1->T5; scheme 8 T3->T6; scheme 9 as is", ref bad);
            // The envelope mark selects the scheme: "tiers8" means scheme 8, no mark at all means
            // scheme 5 (T5 gives T1), and "tiers9" is today's mark, which changes nothing.
            Check(TierNames.FromEnvelope("T8", "tiers8") == "T1" && TierNames.FromEnvelope("T5", null) == "T1" && TierNames.FromEnvelope("T8", "tiers9") == "T8",
                "FromEnvelope by the mark: tiers8, none, tiers9", ref bad);
            // Rank 0 stands for "no rank", so T0 and U- names never count as stronger than any
            // ranked tier.
            Check(TierNames.Rank("T1") == 1 && TierNames.Rank("T8") == 8 && TierNames.Rank("T0") == 0 && TierNames.Rank("U-x") == 0
                && TierNames.Stronger("T5", "T4") && !TierNames.Stronger("T0", "T1"),
                "Rank: T1 1 .. T8 8; T0 and U- have none; T5 stronger than T4, T0 is no rank", ref bad);
            // T6..T8 are the names that scheme 5 cannot express; the scheme-5 branch further down
            // hits exactly these tiers and skips them.
            Check(!TierNames.Reserved("T5") && TierNames.Reserved("T6") && TierNames.Reserved("T8") && !TierNames.Reserved("T0"),
                "Reserved: T6..T8; T5 and T0 not", ref bad);

            // The catalogue file, whatever rev wrote it: every ladder with more
            // than one ranked tier must read the higher name as the stronger.
            LootCatalog.Ensure();
            // ladders counts affixes with at least two ranked tiers; wrong counts faults of both
            // kinds below; wrongEx keeps only the first fault as a readable example.
            int ladders = 0, wrong = 0;
            string wrongEx = null;
            foreach (var d in LootCatalog.Affixes)
            {
                // Drops the rank-0 tiers (T0, U-) and sorts the rest weakest first, so each step
                // up the list must not shrink the value.
                var t = d.Tiers.Where(z => TierNames.Rank(z.Id) > 0).OrderBy(z => TierNames.Rank(z.Id)).ToList();
                if (t.Count < 2)
                {
                    continue;
                }

                ladders++;
                // Compares absolute Max so that negative modifiers are judged by size, for example
                // -10 then -12 passes. The 1e-6 slack lets equal neighbours pass. The break counts
                // each affix's ladder at most once.
                for (int i = 1; i < t.Count; i++)
                {
                    // by the size of its best number
                    if (Mathf.Abs(t[i].Max) + 1e-6f < Mathf.Abs(t[i - 1].Max))
                    {
                        wrong++;
                        if (wrongEx == null)
                        {
                            wrongEx = d.Id + " " + t[i].Id + "<" + t[i - 1].Id;
                        }

                        break;
                    }
                }

                // the "special" flag must match the tier's name
                foreach (var z in d.Tiers)
                {
                    // U- tiers are exempt. Unlike the ladder check, this loop does not break, so
                    // one affix can add several faults.
                    if (z.Special != TierNames.IsSpecial(z.Id) && !z.Id.StartsWith("U-"))
                    {
                        wrong++;
                        if (wrongEx == null)
                        {
                            wrongEx = d.Id + " " + z.Id + " special " + z.Special;
                        }
                    }
                }
            }

            // The lower bound of 100 ladders keeps an empty or partly loaded catalogue from
            // passing with zero faults.
            Check(ladders > 100 && wrong == 0, $"catalogue (scheme {LootCatalog.TierScheme}) read with the higher the stronger: {ladders} ladders, wrong {wrong} {wrongEx}", ref bad);

            // The fixed seed makes the sword rolls repeat from run to run.
            System.Random rollCtx = new System.Random(1208);
            Clear(p);
            yield return new WaitForSeconds(ArenaBumpsMax);
            ItemDrop.ItemData item = null;
            // Allows up to 30 tries. A rejected sword is removed from the inventory so that the
            // tries do not pile up; a null from GiveRaw ends the search.
            for (int g = 0; g < 30 && item == null; g++)
            {
                ItemDrop.ItemData data = GiveRaw(p, "SwordIron");
                if (data == null)
                {
                    break;
                }

                string mods;
                // Only a roll with at least two ranked affixes is kept, so the renaming below has
                // more than one tier to move.
                if (LootRoller.Generate(data, 140, ItemRarity.Rare, 0f, rollCtx, "selftest", out mods)
                    && GearEnvelope.Of(data) is GearEnvelope env0 && env0.Affixes.Count(a => TierNames.Rank(a.Tier) > 0) >= 2)
                {
                    item = data;

                    continue;
                }

                p.GetInventory().RemoveItem(data);
            }

            Check(item != null, "a rare iron sword with two ranked properties", ref bad);
            // Every later step needs the sword, so the test stops here with a bare FAIL line.
            if (item == null)
            {
                Line("FAIL tierflip1208");

                yield break;
            }

            // what the label shows TODAY, so that every rendering is compared with one value
            AffixRefresh.Refresh(item);
            GearEnvelope env = GearEnvelope.Of(item);
            List<(string, string, string)> today = env.Affixes.Select(a => (a.Def, a.Tier, string.Join(",", a.Mods.Select(m => m.Rolled.ToString("R") + "/" + m.Value.ToString("R"))))).ToList();
            Line("  today: " + string.Join("; ", today.Select(w => w.Item1 + " " + w.Item2)));

            //   scheme 8 = records marked "tiers8", the names the other way round
            //   scheme 5 = records with no mark: five tiers, the other way round
            // In both cases the mark must give today's names back -- the numbers
            // are untouched.
            foreach ((string flag, int scheme) in new (string, int)[] { ("tiers8", 8), (null, 5) })
            {
                // Encoding and then decoding yields a separate copy, so rewriting tiers never
                // touches env or today.
                GearEnvelope env8 = GearEnvelope.Decode(env.Encode());
                bool fits = true;

                foreach (GearEnvelope.Affix a in env8.Affixes)
                {
                    // This runs the naming backwards. For scheme 8 the flip alone is enough. For
                    // scheme 5, today's T5 flips to T4 (rank 4) and becomes T1, which FromScheme
                    // turns back into T5; today's T1 flips to T8 and becomes T5.
                    string was = TierNames.Flip(a.Tier);
                    if (scheme == 5)
                    {
                        int r = TierNames.Rank(was);
                        if (r != 0)
                        {
                            // Flipped ranks 1..3 come from today's T8..T6, and those have no
                            // five-tier name.
                            if (r >= 4)
                            {
                                was = "T" + (r - 3);
                            }
                            else
                            {
                                // an endgame tier: no name left at all in that direction
                                fits = false;

                                break;
                            }
                        }
                    }

                    a.Tier = was;
                }

                if (!fits)
                {
                    // A skipped scheme logs a line but does not add to the failure count.
                    Line($"  scheme {scheme}: an endgame tier has no name there - skipped");

                    continue;
                }

                // Slot 0 holds the mark; null writes a record with no mark. Slot 1 is cleared as
                // well.
                env8.Extensions[0] = flag;
                env8.Extensions[1] = null;

                // The customData dictionary is copied explicitly so that writing the old records
                // leaves the original sword's data alone.
                ItemDrop.ItemData oldIt = item.Clone();
                oldIt.m_customData = new Dictionary<string, string>(item.m_customData);
                env8.Write(oldIt);

                GearEnvelope rd = GearEnvelope.Of(oldIt);
                List<(string, string, string)> showed = rd.Affixes
                    .Select(a => (a.Def, a.Tier, string.Join(",", a.Mods.Select(m => m.Rolled.ToString("R") + "/" + m.Value.ToString("R"))))).ToList();
                // Reading alone must already report today's mark "tiers9" and give back the exact
                // baseline.
                Check(rd.Extensions[0] == "tiers9" && showed.SequenceEqual(today), $"scheme {scheme} ({flag ?? "no mark"}): read as today's tiers and numbers: " + string.Join("; ", showed.Select(g => g.Item1 + " " + g.Item2)), ref bad);
                Check(rd.Affixes.All(a => !LootRoller.Stale(a)), $"scheme {scheme}: no property stale", ref bad);

                // the refresh pass rewrites the names: the second read must be the same,
                // and the records must be written again with the present mark on top
                AffixRefresh.Refresh(oldIt);
                // After refresh has rewritten the records, a second read must still match the
                // baseline in tiers and numbers.
                List<(string, string, string)> again = GearEnvelope.Of(oldIt).Affixes.Select(a => (a.Def, a.Tier, string.Join(",", a.Mods.Select(m => m.Rolled.ToString("R") + "/" + m.Value.ToString("R"))))).ToList();
                Check(again.SequenceEqual(today), $"scheme {scheme}: the refresh pass keeps every number", ref bad);
                List<string> tiersAgain = GearEnvelope.Decode(GearEnvelope.Of(oldIt).Encode()).Affixes.Select(a => a.Tier).ToList();
                Check(tiersAgain.SequenceEqual(today.Select(w => w.Item2)), $"scheme {scheme}: written again with the new mark, read again unchanged", ref bad);
            }

            // The first affix of the sword is the one the enchant checks use.
            string def = env.Affixes[0].Def;
            string right = env.Affixes[0].Tier;

            // the property enchant mark shows the property's own tier, whatever it was written with
            {
                // Enchant marks written as old T5, old T1, T8 and the "#3" form must all show that
                // affix's current tier.
                string w5 = EnchantTierShown(item, def, "T5", ref bad);
                string w1 = EnchantTierShown(item, def, "T1", ref bad);
                string w8 = EnchantTierShown(item, def, "T8", ref bad);
                string w3 = EnchantTierShown(item, def, "#3", ref bad);
                // Removes the last enchant so that the sword carries none afterwards.
                item.m_customData.Remove("pt.enchant");
                Check(w5 == right && w1 == right && w8 == right && w3 == right,
                    "enchant mark shows the property's tier " + right + ": old T5 " + "-> " + w5 + ", old T1 -> " + w1 + ", T8 -> " + w8 + ", #3 -> " + w3, ref bad);
                // The order is T1..T5 with T0 placed last, apart from the ranked ones.
                Check(Enchants.Labels.SequenceEqual(new[] { "T1", "T2", "T3", "T4", "T5", "T0" }),
                    "enchant tiers T1..T5 and T0 apart: " + string.Join(",", Enchants.Labels), ref bad);
            }

            // the map tiers keep their number, the mark only turns
            {
                // A schema-2 map string whose affix list carries kill-loot at old tier 1 (the best
                // then) and stars-all at old tier 5.
                HallMap m = HallMap.Decode("v=2;id=selftest;gate=g;biome=1;lvl=120;seed=7;w=1;h=1;mask=1;entry=0;bossc=0;boss=;state=0;arena=;cells=0,0,x;"
                    + "aff=kill-loot,1,1|stars-all,5,0");
                MapAffixDef md = MapAffixes.Get("kill-loot");
                if (m == null || md == null || m.Affixes.Count != 2)
                {
                    Check(false, "the oldMap map read: " + (m != null ? m.Affixes.Count + " affixes" : "null"), ref bad);
                }
                else
                {
                    // Item1 of Values is taken as the affix's value at its top roll; it must equal
                    // the largest Bonus within 0.051.
                    float best = HallMapAffixes.Values(m.Affixes[0]).Item1;
                    Check(m.Affixes[0].Tier == 5 && m.Affixes[1].Tier == 1,
                        $"oldMap map: T1 (best then) reads T5, T5 reads T1: {m.Affixes[0].Tier}, {m.Affixes[1].Tier}", ref bad);
                    Check(Mathf.Abs(best - md.Bonus.Max()) < 0.051f,
                        $"oldMap map: the best kill-loot tier at its top roll keeps its number {best} (best {md.Bonus.Max()})", ref bad);
                    // Re-encoding must move the map to v=3 with kill-loot stored as 5, and
                    // decoding that string must give tier 5 again.
                    string h = m.Encode();
                    Check(h.StartsWith("v=3;") && h.Contains("kill-loot,5,") && HallMap.Decode(h).Affixes[0].Tier == 5,
                        "oldMap map written again as schema 3, read again unchanged", ref bad);
                    // the tier list is a scale: weakest first
                    Check(md.RankAt(md.Count - 1) == 5 && md.Bonus[md.Count - 1] >= md.Bonus[0],
                        $"map tiers run weakest first: T{md.RankAt(0)} {md.Bonus[0]} .. T{md.RankAt(md.Count - 1)} {md.Bonus[md.Count - 1]}", ref bad);
                }

                // the content pack turns its tiers the same way
                ContentPool.Ensure();
                if (!ContentRules.Affixes.TryGetValue("pov.fortified", out ContentRules.AffixDef f))
                {
                    Check(false, "pov.fortified in the content pool", ref bad);
                }
                else
                {
                    int n = f.TierCount;
                    ContentRules.AffixRow row = f.Rows[0];
                    // Value is called for the best tier n and the worst tier 1 of the first row;
                    // the expected values are 0.8 and 0.25, with TierLevels starting at 0 and
                    // rising.
                    float best = ContentRules.Value(row, n, 1f, n);
                    float worst = ContentRules.Value(row, 1, 1f, n);
                    Check(n == 5 && Mathf.Abs(best - 0.8f) < 0.001f && Mathf.Abs(worst - 0.25f) < 0.001f && f.TierLevels[0] == 0 && f.TierLevels[n - 1] > f.TierLevels[0],
                        $"pov.fortified: T{n} (best) life {best}, T1 {worst}; levels {string.Join(",", f.TierLevels)}", ref bad);

                    List<ContentRules.Rolled> cc = ContentRules.Unpack("pov.fortified|1|0.5"); // packed the old way: T1 was the best then
                    // An unprefixed pack is read in the old order, so old tier 1 becomes n.
                    // Packing again must add the "t2:" prefix, and unpacking that must keep n.
                    string pp = ContentRules.Pack(cc);
                    List<ContentRules.Rolled> back = ContentRules.Unpack(pp);
                    Check(cc.Count == 1 && cc[0].Tier == n && pp.StartsWith("t2:") && back.Count == 1 && back[0].Tier == n,
                        $"old packed content tier 1 (best then) reads T{(cc.Count > 0 ? cc[0].Tier : -1)}, packed again «{pp}» reads the same", ref bad);

                    // Seed 3 and a filter that admits only pov.fortified give one repeatable roll,
                    // whose tier must lie in 1..n.
                    List<ContentRules.Rolled> rr = ContentRules.Roll(1, 500, new System.Random(3), d => d.Id == "pov.fortified", null);
                    Check(rr.Count == 1 && rr[0].Tier >= 1 && rr[0].Tier <= n, "content roll gives a tier 1.." + n + ": " + (rr.Count > 0 ? rr[0].Tier : -1), ref bad);
                }

                System.Version sdkVersion = typeof(Pov).Assembly.GetName().Version;
                Check(sdkVersion == new System.Version(1, 14, 0, 0), $"API {Pov.Version}, assembly {sdkVersion} (the old numbering is read off a mod's reference below 1.14)", ref bad);

                // Reached only after the sword was found, so this line always reports the full
                // count.
                Line(bad == 0 ? "PASS tierflip1208" : $"FAIL tierflip1208 ({bad})");
            }
        }

        // The tier an enchant mark written in the given form shows for the affix; a mark that does
        // not read back counts as a problem.
        private static string EnchantTierShown(ItemDrop.ItemData item, string def, string written, ref int bad)
        {
            item.m_customData[Enchants.Mark] = def + "|" + written;
            var shown = Enchants.Of(item);
            Check(shown != null, "enchant mark " + def + "|" + written + " reads back", ref bad);
            return shown?.tier;
        }
    }
}
