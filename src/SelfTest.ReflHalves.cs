/*
 * Runs as a coroutine step that checks the paired reflection jewel halves end to end, and reports
 * each result through Check and Line. After a snapshot of the allocated nodes, it gives the player
 * both halves, builds a pool of class notables and test-rolls halves against that pool. It then
 * claims four free sockets and, inside try, binds and sockets the halves in set orders, calling
 * pr.AfterChange after each change so that CurrentStats and GemEffects read the new layout. The
 * finally block empties every claimed socket and puts the allocation snapshot back, so the step
 * ends with the tree as it found it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Gems;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The two reflection halves, checked as the mod uses them. A half bound to a class notable
        // gives that notable's rows only while the other half, bearing the same name, is socketed
        // too. A second pair forced past the tree's limit still counts once. The binding survives a
        // save, and a Great Rune of Fate leaves the halves intact. Mirror kills and the Reflection
        // give halves, shards and Renunciations at the expected rates. Every class notable of the
        // pool works through a pair. Ends exactly as it began.
        private static System.Collections.IEnumerator ReflHalvesStep(Player p)
        {
            // ErrStart here and ErrStop at each exit bracket the step, and what ErrStop returns is
            // printed as the closing errors line.
            ErrStart();
            bad = 0;
            Clear(p);
            Rows();
            var pr = Progress.Current;
            // The snapshot is a copy, so the finally block can restore it after the tree has been
            // changed.
            var restoreAlloc = new HashSet<string>(pr.Allocated);

            var lq = GiveRaw(p, "PT_Jewel_ReflectionLight");
            var sq = GiveRaw(p, "PT_Jewel_ReflectionShadow");
            Check(lq != null && sq != null && Jewels.Find("PT_Jewel_ReflectionLight") != null && Jewels.Find("PT_Jewel_ReflectionShadow") != null, "both halves are registered jewels");
            // This exit comes before any socket is touched, so nothing needs restoring.
            if (lq == null || sq == null)
            {
                Line("  reflhalves: 1 problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }
            // The pt.unid entry is dropped from both halves before they are bound, socketed or
            // read.
            lq.m_customData.Remove("pt.unid");
            sq.m_customData.Remove("pt.unid");

            // The pool: every notable of a class tree that is not a start node, not broken and has mods.
            List<Node> pool = new List<Node>();
            {
                // Each class tree adds one "key count" entry, so the pool check shows how many
                // notables each tree gave.
                var counts = new List<string>();
                foreach (var d in ClassTrees.All)
                {
                    int n = 0;
                    foreach (var cn in d.Nodes)
                        if (!cn.Start && cn.Node != null && cn.Node.Size == NodeSize.Notable && !cn.Node.Broken && cn.Node.Mods != null && cn.Node.Mods.Count > 0)
                        {
                            pool.Add(cn.Node);
                            n++;
                        }
                    counts.Add(d.Key + " " + n);
                }
                Check(pool.Count > 0, "pool: " + pool.Count + " class notables (" + string.Join(AgComma, counts) + ")");
            }

            // Rolling a half takes a notable from the pool
            var nodeIds = new HashSet<string>(pool.Select(n => n.Id));
            bool onlyNotables = true;
            var seen = new HashSet<string>();
            for (int it = 0; it < 400; it++)
            {
                // Each clone gets the same drop prefab and a fresh empty data dictionary, so all
                // 400 rolls start blank and none of them touches lq.
                var fresh = lq.Clone();
                fresh.m_dropPrefab = lq.m_dropPrefab;
                fresh.m_customData = new Dictionary<string, string>();
                LootAffixes.EnsureRolled(fresh, false);
                var row = LootAffixes.Of(fresh);
                var rr = row.FirstOrDefault(r => r.Id == LootAffixes.JewelReflects.Id);
                // The flag turns false for good after any roll that has more than one line or a
                // reference outside the pool; seen must also reach two different notables.
                onlyNotables &= row.Count == 1 && rr != null && rr.Ref != null && nodeIds.Contains(rr.Ref);
                if (rr != null && rr.Ref != null) seen.Add(rr.Ref);
            }
            Check(onlyNotables && seen.Count > 1, "400 rolled halves: one «Grants #» line each, every notable from the pool, " + seen.Count + " different of " + pool.Count);

            // four free sockets for the halves
            var sockets = Tree.Nodes.Values.Where(IsFreeSocket).Take(4).ToList();
            Check(sockets.Count == 4, "four free sockets for the test: " + sockets.Count);
            if (sockets.Count < 4)
            {
                Line("  reflhalves: " + bad + " problem(s)");
                Line("  errors: " + ErrStop());
                Clear(p);
                yield break;
            }

            try
            {
                // A notable whose rows read differently when taken twice, so "once" and "twice" can
                // be told apart.
                Node A = pool[0];
                // Falls back to pool[0] when no notable's text differs between once and twice, and
                // the later "once" checks then cannot tell a doubled pair apart.
                foreach (var cand in pool)
                {
                    var p1 = new StatSet(); p1.AddAll(cand.Mods);
                    var p2 = new StatSet(); p2.AddAll(cand.Mods); p2.AddAll(cand.Mods);
                    if (NodeStatsText(p1, cand) != NodeStatsText(p2, cand)) { A = cand; break; }
                }
                var B = pool.First(n => n != A);
                // herOnly is the expected result of a working pair, the notable's mods added once,
                // and none is the expected result of no effect.
                StatSet herOnly = new StatSet(); herOnly.AddAll(A.Mods);
                StatSet none = new StatSet();

                BindJewel(lq, A.Id);
                BindJewel(sq, A.Id);

                // Both halves bound: nothing while neither or only one of them is socketed
                Check(NodeStatsText(CurrentStats(), A) == NodeStatsText(none, A), "nothing socketed: " + A.Title + " gives nothing");
                // Only the text before the first brace is matched, so the check does not depend on
                // the name put into the placeholder.
                Check(GemEffects.ReflectionState(pr, "PT_Jewel_ReflectionLight", A.Id) == 0 && JewelDetailShows(lq).Contains(L.Id("ui.item.reflection-missing", "Inactive: no {0} bearing this name is socketed").Split('{')[0]), "tooltip, nothing socketed: " + JewelDetailShows(lq));
                // Slot indexes 0 to 3 refer to the four sockets claimed above, and slot 0 takes
                // the light half and slot 1 the shadow half throughout.
                Socket(0, lq);
                pr.AfterChange();
                Check(NodeStatsText(CurrentStats(), A) == NodeStatsText(none, A), "Name in Silence alone: " + A.Title + " gives nothing");
                // The expected states are 0 for the lone socketed light half and 1 for the shadow
                // half, still in the bag while its partner is socketed; 2 is expected only once
                // both are in.
                Check(GemEffects.ReflectionState(pr, "PT_Jewel_ReflectionLight", A.Id) == 0 && GemEffects.ReflectionState(pr, "PT_Jewel_ReflectionShadow", A.Id) == 1 && JewelDetailShows(sq).Contains(L.Id("ui.item.reflection-other-in", "Inactive: the other half is socketed, this one is not")), "tooltip of the half still in the bag: " + JewelDetailShows(sq));
                Socket(1, sq);
                pr.AfterChange();
                // The step pauses here, after the pair is complete and before any of the
                // both-socketed stat checks read the result.
                yield return W(ArenaBumpsMax);

                Check(NodeStatsText(CurrentStats(), A) == NodeStatsText(herOnly, A), "both halves socketed: the jewels give " + A.Title + "'s rows once (" + NodeStatsText(CurrentStats(), A) + ")");
                Check(A.Mods.All(HoldsRow), "the character's own stats hold every row of " + A.Title);
                Check(GemEffects.ReflectionState(pr, "PT_Jewel_ReflectionLight", A.Id) == 2 && JewelDetailShows(lq).Contains(L.Id("ui.item.reflection-active", "Active: both halves bearing this name are socketed")), "tooltip, pair socketed: " + JewelDetailShows(lq));

                // Parsing the raw data of the gem in socket 1 reads the half as it is stored, not
                // as the live item.
                var sav = Jewels.Gem.Parse(Jewels.GemIn(p, sockets[1].Id).Raw);
                Check(sav.Affixes.Count == 1 && sav.Affixes[0].Ref == A.Id, "the socketed half keeps its notable through the save");

                // Halves bearing different names give nothing either
                if (B != A)
                {
                    // The shadow half is rebound to B and re-socketed so that only its name
                    // differs, then put back on A with the same unsocket and socket steps.
                    BindJewel(sq, B.Id);
                    Unsocket(1);
                    Socket(1, sq);
                    pr.AfterChange();
                    Check(NodeStatsText(CurrentStats(), A) == NodeStatsText(none, A) && GemEffects.ReflectionState(pr, "PT_Jewel_ReflectionLight", A.Id) == 0, "halves bearing different names (" + A.Title + " / " + B.Title + "): nothing");
                    BindJewel(sq, A.Id);
                    Unsocket(1);
                    Socket(1, sq);
                    pr.AfterChange();
                }

                // The tree's limit is one of each kind, and a second pair forced into sockets still
                // counts once.
                Check(Jewels.LimitFor(Jewels.Gem.Of(lq)) == 1 && Jewels.LimitFor(Jewels.Gem.Of(sq)) == 1, "limit: one Name in Silence and one Answer from Mist in the tree");
                // Both CountIn checks expect at least one of each kind in the tree already, which
                // is the count the limit of one is held against.
                Check(Jewels.CountIn(Jewels.Find("PT_Jewel_ReflectionLight"), new[] { sockets[2].Id, "" }) >= 1 && Jewels.CountIn(Jewels.Find("PT_Jewel_ReflectionShadow"), new[] { sockets[3].Id, "" }) >= 1, "a second half of either kind finds its kind's place taken (the tree's limit check)");
                // The copies take their own dictionary copied from the bound originals, so they
                // carry the binding to A, and later BindJewel calls on lq or sq do not reach them.
                var lq2 = lq.Clone(); lq2.m_dropPrefab = lq.m_dropPrefab; lq2.m_customData = new Dictionary<string, string>(lq.m_customData);
                var sq2 = sq.Clone(); sq2.m_dropPrefab = sq.m_dropPrefab; sq2.m_customData = new Dictionary<string, string>(sq.m_customData);
                Socket(2, lq2);
                Socket(3, sq2);
                pr.AfterChange();
                var doubled = new StatSet();
                doubled.AddAll(A.Mods);
                doubled.AddAll(A.Mods);
                // The check needs doubled to read differently from herOnly as well, so a pass
                // cannot come from a notable whose text looks the same when taken twice.
                Check(NodeStatsText(CurrentStats(), A) == NodeStatsText(herOnly, A) && NodeStatsText(doubled, A) != NodeStatsText(herOnly, A), "a second pair forced past the limit: the notable still works once (" + NodeStatsText(CurrentStats(), A) + ")");

                // Great Rune of Fate: cannot target a half and leaves its notable intact.
                foreach (var it in new ItemDrop.ItemData[] { lq, sq })
                {
                    // The pt.loot text is taken first, and the check needs the rune's target
                    // check, a seeded value reroll and the rune itself all to fail with the text
                    // unchanged.
                    var was = it.m_customData["pt.loot"];
                    bool can = RuneActions.CanTarget("PT_GreatRuneOfFate", it);
                    bool did1 = LootAffixes.RerollValues(it, new System.Random(7));
                    bool did = RuneActions.Apply("PT_GreatRuneOfFate", it, out string message, out _);
                    Check(!can && !did1 && !did && it.m_customData["pt.loot"] == was, "Great Rune of Fate leaves the half's notable intact (" + message + ")");
                }

                // Mirror rewards: halves are rare on kills inside a totem mirror, world bosses inside
                // guarantee shards, more with stars; the Reflection's rewards give halves and, from
                // level 43 on, Renunciations.
                var pos = p.transform.position;
                var got = new List<ItemDrop.ItemData>();
                int hits = 0, shards = 0, natural = 0;
                // The bool arguments follow the check texts: true, true is a kill inside a totem
                // mirror, and true, false a kill in a natural mirror.
                for (int i = 0; i < 4000; i++)
                {
                    got.Clear();
                    MirrorShard.KillRewards(Source("creature", "Greydwarf", i, 43, pos), got, true, true);
                    hits += got.Count(IsReflectionHalf);
                    shards += got.Where(it2 => it2.m_dropPrefab.name == "PT_ReflectionVisage").Sum(it2 => it2.m_stack);
                }
                // At 0.5 percent, 4000 kills give about 20 halves on average, and the check
                // accepts anything from 8 to 36.
                Check(hits >= 8 && hits <= 36 && shards == 0, "4000 kills in a totem mirror: " + hits + " halves (0.5%), no guaranteed shards");
                // shards is not reset, so 600 can hold only if the totem loop above gave none: 200
                // bosses times three shards.
                for (int i = 0; i < 200; i++)
                {
                    got.Clear();
                    MirrorShard.KillRewards(Source("boss", "Eikthyr", i, 43, pos), got, true, false);
                    shards += got.Where(it2 => it2.m_dropPrefab.name == "PT_ReflectionVisage").Sum(it2 => it2.m_stack);
                    // got is not cleared between the boss call and this creature call, so natural
                    // counts halves from both drops of each round.
                    MirrorShard.KillRewards(Source("creature", "Greydwarf", i, 43, pos), got, true, false);
                    natural += got.Count(IsReflectionHalf);
                }
                Check(shards == 600 && natural == 0, "natural mirrors give no halves (" + natural + ") while 200 world bosses guarantee three shards each (" + shards + ")");

                // Each tuple holds a source key, a prefab and the expected base number of shards,
                // checked here for every star count from 0 to 5.
                foreach (var boss in new (string Key, string Prefab, int Base)[] { ("creature", "Greydwarf", 0), ("boss", "Eikthyr", 3), ("elite", "PoV_MirrorBoss", 0) })
                    for (int s = 0; s <= 5; s++)
                    {
                        got.Clear();
                        var cc = Source(boss.Key, boss.Prefab, s, 43, pos);
                        cc.Stars = s;
                        MirrorShard.KillRewards(cc, got, true, false);
                        var vx = got.Where(it2 => it2.m_dropPrefab.name == "PT_ReflectionVisage").Sum(it2 => it2.m_stack);
                        // Integer division gives half a shard per star, rounded down: Eikthyr with
                        // 5 stars expects 3 + 5/2 = 3 + 2 = 5, and a Greydwarf with 3 stars
                        // expects 0 + 1 = 1.
                        Check(vx == boss.Base + s / 2, boss.Prefab + " with " + s + " stars: " + vx + " guaranteed shards");
                    }

                got.Clear();
                MirrorShard.KillRewards(Source("boss", "Eikthyr", 0, 43, pos), got, false, true);        // boss killed outside
                MirrorShard.KillRewards(Source("creature", "PoV_MirrorBoss", 0, 43, pos), got, true, true); // the Reflection's kill hook
                Check(got.Count == 0, "boss death outside and the Reflection's kill hook give no added rewards");

                // The fixed seed makes the 2000 rounds repeat exactly from run to run, and the two
                // calls of each round draw from the same random stream one after the other.
                var rng = new System.Random(1130);
                int piecesH = 0, renH = 0, piecesL = 0;
                for (int i = 0; i < 2000; i++)
                {
                    got.Clear();
                    MirrorShard.ReflectionRewards(Source("boss", "PoV_MirrorBoss", i, 43, pos), got, rng);
                    piecesH += got.Count(IsReflectionHalf);
                    renH += got.Count(IsRenunciation);
                    got.Clear();
                    MirrorShard.ReflectionRewards(Source("boss", "PoV_MirrorBoss", i, 42, pos), got, rng);
                    piecesL += got.Count(IsRenunciation);
                }
                // Level 43 must give 900 to 1120 halves in 2000 rewards, about half, and 70 to 135
                // Renunciations, while level 42 must give none at all.
                Check(piecesH >= 900 && piecesH <= 1120 && renH >= 70 && renH <= 135 && piecesL == 0, "2000 Reflection rewards: " + piecesH + " halves, " + renH + " Renunciations at level 43 and " + piecesL + " at 42");
                Check(!LootCatalog.Uniques.Any(e => e.Id.StartsWith("PT_Jewel_RenunciationOf")), "Renunciations are absent from the global unique pool");

                // One half taken out: the notable is gone.
                Unsocket(2); Unsocket(3); Unsocket(1);
                pr.AfterChange();
                Check(NodeStatsText(CurrentStats(), A) == NodeStatsText(none, A) && GemEffects.ReflectionState(pr, "PT_Jewel_ReflectionLight", A.Id) == 0, "one half taken out: " + A.Title + " is gone");
                // Slot 0 is emptied too, so each pass of the pool loop starts with nothing
                // socketed.
                Unsocket(0);

                // Every notable of the pool through a pair gives all its rows, and its skill gems
                // where it grants any.
                int full = 0, gemNotables = 0, idle = 0, smallBoost = 0;
                var misses = new List<string>();
                // Each notable gets both halves bound to it and socketed, is compared with its own
                // mods added once, and is unsocketed again before the next one.
                foreach (Node node in pool)
                {
                    BindJewel(lq, node.Id);
                    BindJewel(sq, node.Id);
                    Socket(0, lq);
                    Socket(1, sq);
                    pr.AfterChange();
                    StatSet have = CurrentStats();
                    StatSet own = new StatSet();
                    own.AddAll(node.Mods);
                    bool same = NodeStatsText(have, node) == NodeStatsText(own, node);
                    // The text check also needs LootAffixes.NodeOf to map the id back to the same
                    // node object.
                    bool hasText = LootAffixes.NodeOf(node.Id) == node && !string.IsNullOrEmpty(LootAffixes.NodeGives(new LootAffixes.Rolled { Id = LootAffixes.JewelReflects.Id, Ref = node.Id }));
                    if (GemGrants.Current(own).Any())
                    {
                        gemNotables++;
                        // For a notable that grants gems, the gem ids from the pair must match the
                        // ids from its own mods in the same order.
                        same &= GemGrants.Current(have).Select(g => g.Id).SequenceEqual(GemGrants.Current(own).Select(g => g.Id));
                    }
                    if (same && hasText)
                        full++;
                    else
                        misses.Add(node.Id + " " + node.Title + (hasText ? "" : " (no text)") + ": " + NodeStatsText(have, node) + " expected " + NodeStatsText(own, node));
                    // Applies only to notables with an effectiveness mod aimed at small passives,
                    // where the boost the character gets from the halves must exceed 1 percent.
                    if (node.Mods.Any(m => m.Key == Stat.EffectivenessPct && m.Overs != null && m.Overs.Contains(Subject.SmallPassive)))
                    {
                        smallBoost++;
                        float boost = JotunHeir.SmallNodeBoost(p);
                        Check(boost > 0.01f, node.Title + " from the halves: small nodes of the tree get +" + Mathf.RoundToInt(boost * 100f) + "%, the character has no class");
                    }
                    string missing = ClassTrees.MissingFor(node, pr.Stats);
                    if (missing != null)
                    {
                        idle++;
                        // Only the first idle notable has its half's line checked for the missing
                        // requirement, and the rest are only counted.
                        if (idle == 1)
                            Check(GemEffects.ReflectionLine(pr, "PT_Jewel_ReflectionLight", node.Id).Contains(missing), "idle notable " + node.Title + ": the half says it needs " + missing);
                    }
                    Unsocket(0);
                    Unsocket(1);
                }
                Check(full == pool.Count, "every notable through a pair: " + full + " of " + pool.Count + " give all their rows; " + gemNotables + " of them grant a skill gem");
                Line("  " + idle + " notable(s) of the pool need another class notable to work, " + smallBoost + " raise small nodes");
                // At most 20 misses are printed, while the check above reports the full count.
                foreach (var miss in misses.Take(20))
                    Line("    ! " + miss);
            }
            finally
            {
                // Runs on every exit from the try block, so the four claimed sockets are always
                // emptied and the allocation is rebuilt from the snapshot.
                for (int i = 0; i < sockets.Count; i++)
                    Unsocket(i);
                pr.Allocated.Clear();
                foreach (var id in restoreAlloc)
                    pr.Allocated.Add(id);
                // AfterChange here recomputes the state after the restore, before the player is
                // cleared.
                pr.AfterChange();
                Clear(p);
            }
            // A short pause follows before the summary lines are written.
            yield return W(0.2f);

            Line("  reflhalves: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
