/*
 * Checks dungeon map affixes in two ways: it runs 400 seeded random maps through the Old* helpers
 * and through the table-driven HallMapAffixes methods, then runs each map through Encode and
 * Decode. Every mismatch adds to one counter, and the first eight are kept as readable text.
 * Results go through Ac, and the run sits between ErrStart and ErrStop. The method is an iterator
 * that yields every 50 maps, so whatever steps through it can pause between batches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator MapAffixes1104Step(Player p)
        {
            ErrStart();
            // The closing line reports acBad as the number of failed checks, so it must start at
            // zero before the first Ac call.
            acBad = 0;
            // These are the eleven affix ids that the old helpers cover, and only these are rolled
            // onto test maps.
            var old = new[] { "racks-elites", "chests-health", "rarity-damage", "veins-rockfall", "extra-undead", "gold-mines",
                              "stars-all", "boss-stars", "kill-loot", "extra-bosses", "unique-sure" };
            var defs = Encounters.HallMaps.MapAffixes.All;
            var ours = defs.Where(d => old.Contains(d.Id)).ToList();
            int bad = 0, rows = 0, lines = 0; var firstBad = new List<string>();
            // This passes only if all eleven ids exist in the catalogue and every catalogue row
            // has at least one Mods entry. The message lists the ids of any rows that have none.
            Ac(ours.Count == old.Length && defs.All(d => d.Mods.Count > 0), "the 11 affixes of 04.11 present (" + ours.Count + "), all " + defs.Count + " rows with constructor modules; without: " + string.Join(",", defs.Where(d => d.Mods.Count == 0).Select(d => d.Id)));

            // A fixed seed makes every run build the same maps, so any difference can be
            // reproduced.
            var rng = new System.Random(1104);
            for (int seed = 0; seed < 400; seed++)
            {
                // Level falls in 0..259 because the upper bound of Next is exclusive.
                var map = new Encounters.HallMaps.HallMap { Level = rng.Next(0, 260), Seed = seed, Id = "selftest-" + seed };
                // Sorting by random keys shuffles the list, and Take keeps 1 to 6 distinct
                // affixes. For example, Next(6) returning 2 keeps three. OneTier rows always get
                // tier 5 and the others get tiers 1 to 5.
                foreach (var d in ours.OrderBy(x => rng.Next()).Take(1 + rng.Next(6))) map.Affixes.Add(new Encounters.HallMaps.MapAffix { Id = d.Id, Tier = d.OneTier ? 5 : 1 + rng.Next(5), Roll = (float)Math.Round(rng.NextDouble(), 3) });
                rows++;
                foreach (var a in map.Affixes)
                {
                    var (ob, od) = OldValues(a); var (nb, nd) = Encounters.HallMaps.HallMapAffixes.Values(a);
                    Same(a.Id + " bonus", ob, nb); Same(a.Id + " danger", od, nd);
                    string so = OldLine(a), sn = Encounters.HallMaps.HallMapAffixes.Line(a, false); lines++;
                    if (so != sn) { bad++; if (firstBad.Count < 8) firstBad.Add("seed " + seed + " " + a.Id + " line: before «" + so + "», now «" + sn + "»"); }
                }
                // The old array is read by position, so index 0..11 must line up with the stat and
                // subject query on each following line.
                var oa = OldAffx(map);
                Same("racks", oa[0], Encounters.HallMaps.HallMapAffixes.Number(map, Stat.MapExtra, 1, Subject.ItemRack));
                Same("elites", oa[1], Encounters.HallMaps.HallMapAffixes.Number(map, Stat.MapExtra, 1, Subject.EliteGuard));
                Same("chest qty", oa[2], Encounters.HallMaps.HallMapAffixes.Number(map, Stat.ItemQuantityPct, 0.01f, Subject.AtChest));
                Same("health", oa[3], Encounters.HallMaps.HallMapAffixes.MoreNumber(map, Stat.MaxHealthPct, Subject.HallsEnemy));
                Same("rarity", oa[4], Encounters.HallMaps.HallMapAffixes.Number(map, Stat.ItemRarityPct, 0.01f));
                Same("damage", oa[5], Encounters.HallMaps.HallMapAffixes.MoreNumber(map, Stat.DamagePct, Subject.HallsEnemy));
                Same("veins", oa[6], Encounters.HallMaps.HallMapAffixes.Number(map, Stat.MapExtra, 1, Subject.OreVein));
                Same("rockfall", oa[7], Encounters.HallMaps.HallMapAffixes.Number(map, Stat.MapRockfall, 1));
                Same("extra gear", oa[8], Encounters.HallMaps.HallMapAffixes.Number(map, Stat.ExtraChance, 0.01f, Subject.HallsKill));
                Same("undead", oa[9], Encounters.HallMaps.HallMapAffixes.MoreNumber(map, Stat.MaxHealthPct, Subject.HallsEnemy, Subject.VsUndead));
                Same("gold", oa[10], Encounters.HallMaps.HallMapAffixes.Number(map, Stat.ItemQuantityPct, 0.01f, Subject.GoldCoins));
                Same("mines", oa[11], Encounters.HallMaps.HallMapAffixes.Number(map, Stat.MapExtra, 1, Subject.Mines));
                // A missing affix counts as 0 on the old side, and the old value is rounded to a
                // whole number to match the integer result on the new side.
                Same("stars all", OldFind(map, "stars-all") is { } sa ? Mathf.RoundToInt(OldValues(sa).Item1) : 0, Encounters.HallMaps.HallMapAffixes.StarsAll(map));
                Same("boss stars", OldFind(map, "boss-stars") is { } bs ? Mathf.RoundToInt(OldValues(bs).Item1) : 0, Encounters.HallMaps.HallMapAffixes.BossStars(map));
                Same("kill qty", OldFind(map, "kill-loot") is { } kl ? OldValues(kl).Item1 : 0, Encounters.HallMaps.HallMapAffixes.KillQty(map));
                Same("kill rarity", OldFind(map, "kill-loot") is { } kr ? OldValues(kr).Item2 : 0, Encounters.HallMaps.HallMapAffixes.KillRarity(map));
                Same("extra bosses", OldFind(map, "extra-bosses") is { } eb ? Mathf.RoundToInt(OldValues(eb).Item1) : 0, Encounters.HallMaps.HallMapAffixes.ExtraBosses(map));
                // Booleans become 1 or 0 because Same compares floats.
                Same("unique sure", OldFind(map, "unique-sure") != null ? 1 : 0, Encounters.HallMaps.HallMapAffixes.UniqueSure(map) ? 1 : 0);
                var back = Encounters.HallMaps.HallMap.Decode(map.Encode());
                string t1 = string.Join("\n", map.Affixes.Select(a => Encounters.HallMaps.HallMapAffixes.Line(a, false))), t2 = back == null ? "" : string.Join("\n", back.Affixes.Select(a => Encounters.HallMaps.HallMapAffixes.Line(a, false)));
                // A map always has at least one affix, so a null decode gives different text.
                // Because || short-circuits, the checks that would read the null map are then
                // skipped.
                if (t1 != t2 || Encounters.HallMaps.HallMapAffixes.StarsAll(back) != Encounters.HallMaps.HallMapAffixes.StarsAll(map) || Mathf.Abs(Encounters.HallMaps.HallMapAffixes.KillQty(back) - Encounters.HallMaps.HallMapAffixes.KillQty(map)) > 0.001f) { bad++; if (firstBad.Count < 8) firstBad.Add("seed " + seed + ": encoded map reads back differently"); }
                // This pauses after maps 49, 99 and so on up to 399, which makes eight pauses.
                if (seed % 50 == 49) yield return null;

                // The local function shares seed, bad and firstBad with the loop, and it uses
                // Mathf.Approximately so that float rounding alone is not counted as a difference.
                void Same(string what, float before, float now) { if (Mathf.Approximately(before, now)) return; bad++; if (firstBad.Count < 8) firstBad.Add("seed " + seed + " " + what + ": before " + before + ", now " + now); }
            }
            Ac(bad == 0, rows + " maps, " + lines + " affix lines on one set of seeds: numbers, run numbers and lines equal before and after - " + bad + " difference(s)" + (firstBad.Count > 0 ? ": " + string.Join("; ", firstBad) : ""));
            // Only catalogue problems whose text starts with "map affix" count toward this check.
            Ac(!Loot.LootCatalog.Problems.Any(x => x.StartsWith("map affix")), "the catalogue's map affix rows read without problems: " + string.Join("; ", Loot.LootCatalog.Problems.Where(x => x.StartsWith("map affix"))));
            // ErrStop closes the error collection opened by ErrStart at the top.
            Line("  mapaffixes1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
