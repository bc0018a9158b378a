/*
 * Exercises the ring gear on a live player and reports the results. It gives every ring kind,
 * equips a fire and a physical ring, and checks stat totals against their implicits. It sums the
 * tree's ring nodes, wears a rare ring rolled from the loot tables, rerolls the fire ring with a
 * rune, samples 4000 boar drops, inspects the ring bones and takes hand shots. Every Note goes to
 * the Unity log and a buffer, which is written to Out when Out is set. Later steps find rings
 * again by prefab name, because RecomputeStats replaces the worn instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs as a coroutine, so the yields give the game time to recompute stats and render
        /// between steps. The First calls below throw unless the given rings include PT_Ring_Fire
        /// and PT_Ring_Physical.
        /// </summary>
        static IEnumerator Test(Player p)
        {
            // Without Out, screenshots use a pov-rings prefix in the config folder; with Out, Out
            // is both the screenshot prefix and the report path.
            string shots = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-rings") : Out;
            var lines = new StringBuilder();
            // Each message also reaches the Unity log at once, so a run that stops early still
            // leaves its lines there.
            void Note(string m) { lines.AppendLine(m); Debug.Log("[PathOfSelnotix.Test] " + m); }
            // A failure to set god mode is swallowed so the test keeps running.
            try { p.SetGodMode(true); } catch { }
            Clear(p);
            foreach (var k in Rings.All)
            {
                // Each ring's tags, implicit rolls and icon presence are printed beside the
                // expected implicit range, so a mismatch shows on that ring's line.
                ItemDrop.ItemData item = Give(p, k.Id);
                var im = Implicits.Of(item);
                Note($"{k.Id}: ring {Rings.Is(item)}, tags [{string.Join(",", PassiveTree.Loot.ItemTags.Of(item).All)}], implicit {string.Join(",", im.Select(i => i.Item1.Id + "=" + i.Item2))} (expected {k.Implicit.Id} {k.Min}-{k.Max}), icon {item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0 && item.m_shared.m_icons[0] != null}");
            }
            ItemDrop.ItemData fire = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "PT_Ring_Fire");
            ItemDrop.ItemData physical = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "PT_Ring_Physical");
            Note($"ring cells open: {State.RingCount(p)}");
            // The rare-ring step below shows that PutRing on a worn ring takes it off, so each
            // ring is put on only once here.
            Note($"put fire: {UtilitySlots.PutRing(p, fire)}, put physical: {UtilitySlots.PutRing(p, physical)}");
            yield return new WaitForSecondsRealtime(1f);   // let the stats recompute once
            // RecomputeStats rebuilds the worn set — the instances grabbed before go stale
            Progress.Current?.RecomputeStats();
            // If no worn ring matches, the earlier reference is kept so later calls still receive
            // an item.
            fire = UtilitySlots.Rings(p).FirstOrDefault(i => i.m_dropPrefab.name == "PT_Ring_Fire") ?? fire;
            physical = UtilitySlots.Rings(p).FirstOrDefault(i => i.m_dropPrefab.name == "PT_Ring_Physical") ?? physical;
            StatSet stats = Progress.Current.Stats;
            Note("worn rings: " + string.Join(",", UtilitySlots.Rings(p).Select(i => i.m_dropPrefab.name)));
            // Fire resistance is read three ways and compared with the implicit divided by 100: an
            // implicit of 13 is expected as 0.13. Attack damage is compared with the physical
            // ring's raw implicit.
            Note(string.Format("fire resistance from rings {0:0.###} (get {1:0.###}, slotted {2:0.###}) (expected {3:0.###}), attack damage +{4:0.#} (expected {5})",
                Resistances.Of(stats, Subject.Fire, 0f), stats.Get(Stat.ResistancePct, Subjects.Of(Subject.Fire)), stats.Get(Stat.ResistancePct, Subjects.Of(Subject.Fire).Slotted()),
                Implicits.Value(fire, Rings.FireResist) / 100f, stats.Flat(Stat.DamagePct, Subjects.Of(Subject.Attack).Slotted()), Implicits.Value(physical, Rings.AttackDamage)));
            // A grant of 13 is built only to print its key, form, value and subjects; null Overs
            // print as an empty list.
            Mod nn = Rings.FireResist.Grants(13);
            var ms = Implicits.Mods(fire);
            Note($"  debug: grant {nn.Key} {nn.Form} {nn.Value} overs [{string.Join(",", nn.Overs ?? new Subject[0])}], mods of fire ring {ms.Count}, mentions {stats.Mentions(Stat.ResistancePct)}, get bare {stats.Get(Stat.ResistancePct):0.###}, total fire {stats.Total(Stat.ResistancePct, Subjects.Of(Subject.Fire)):0.###}, env {PassiveTree.Loot.GearEnvelope.Of(fire) != null}");
            // A set holding only the fire ring's mods shows whether they read correctly apart from
            // the player's other stats.
            var fresh = new StatSet();
            fresh.AddAll(ms);
            Note($"  debug fresh set: get fire {fresh.Get(Stat.ResistancePct, Subjects.Of(Subject.Fire)):0.###}, resist {Resistances.Of(fresh, Subject.Fire, 0f):0.###}");
            // the ring cluster nodes of the tree, summed: ring seats and the affix effect on prefixes and suffixes
            string[] ringNodes = { "own9962", "own9968", "own9974", "own9980", "own9986", "own10953", "own10959", "own10965", "own10971",
                "own10977", "own10983", "own10989", "own12119", "own12125", "own12131", "own12137", "own12143", "own12149",
                "own12286", "own12292", "own12298", "own12304", "own12310" };
            var treePile = new StatSet();
            int nn2 = 0;
            // Ids missing from Tree.Nodes are skipped, and nn2 counts the found ones against the
            // 23 listed.
            foreach (string id in ringNodes) if (Tree.Nodes.TryGetValue(id, out Node nd)) { nn2++; treePile.AddAll(nd.Mods); }
            float seats = treePile.Get(Stat.EquipmentSlots, Subjects.Of(Subject.Ring).Slotted());
            float pre = PassiveTree.Loot.GearEvaluator.RingAffixEffect(treePile, Subject.Prefixes);
            float suf = PassiveTree.Loot.GearEvaluator.RingAffixEffect(treePile, Subject.Suffixes);
            Note($"ring clusters: nodes {nn2}/23, seats +{seats} (expected 8), prefix values +{pre:0.###} suffix +{suf:0.###} (expected 0.24, 0.21)");
            // a rare ring rolled through the loot tables, worn alone; its character affixes are read
            // without and with the tree's ring nodes
            var ring = PassiveTree.Loot.LootDrops.Materialize(new PassiveTree.Loot.LootDrops.Context()
                { Source = "creature", Biome = "Plains", Level = 100, Gate = p, Pos = p.transform.position },
                new List<PassiveTree.Loot.LootDrops.Reward> { new PassiveTree.Loot.LootDrops.Reward
                    { Prefab = ObjectDB.instance.GetItemPrefab("PT_Ring_Fire"), Gear = true, Rarity = ItemRarity.Rare } },
                new System.Random(3)).FirstOrDefault();
            // When Materialize yields nothing, only a warning is written and the fire ring stays
            // worn.
            if (ring != null)
            {
                p.GetInventory().AddItem(ring);
                // ToList copies the worn list before PutRing changes it; taking every ring off
                // leaves the rare ring worn alone.
                foreach (var r0 in UtilitySlots.Rings(p).ToList()) UtilitySlots.PutRing(p, r0);
                UtilitySlots.PutRing(p, ring);
                var rin = PassiveTree.Loot.GearEnvelope.Of(UtilitySlots.Rings(p).FirstOrDefault());
                Note("  rare ring affixes: " + string.Join("; ", rin.Affixes.Select(a => a.Place + " " + a.Def)));
                // before holds gear stats only, while with gets the ring nodes first. Each affix
                // is then read without and with the tree bonuses.
                var before = new StatSet(); PassiveTree.Loot.GearEvaluator.AddStats(before, p);
                var with = new StatSet();
                with.AddAll(ringNodes.Where(Tree.Nodes.ContainsKey).SelectMany(i => Tree.Nodes[i].Mods));
                PassiveTree.Loot.GearEvaluator.AddStats(with, p);
                foreach (var a in rin.Affixes.Where(a => a.Target == PassiveTree.Loot.LootCatalog.Target.Character && a.Mods.Count > 0))
                {
                    var nd = a.ModAt(0);
                    // Only each character affix's first mod and first subject are read; a mod
                    // without subjects reads the bare stat.
                    float p0 = before.Get(nd.Key, nd.Overs != null ? Subjects.Of(nd.Overs[0]) : Subjects.None);
                    float p1 = with.Get(nd.Key, nd.Overs != null ? Subjects.Of(nd.Overs[0]) : Subjects.None);
                    // The ratio prints 0 when p0 is zero instead of dividing; for example p0 2 and
                    // p1 2.48 show x1.24.
                    Note($"  {a.Place} {a.Def}: {p0:0.###} -> {p1:0.###} with the tree (x{(p0 != 0 ? p1 / p0 : 0):0.###})");
                }
                // The rare ring comes off and the fire ring is worn again, so the rerolls below
                // reach the live stats.
                UtilitySlots.PutRing(p, ring);
                UtilitySlots.PutRing(p, fire);
                fire = UtilitySlots.Rings(p).FirstOrDefault(i => i.m_dropPrefab.name == "PT_Ring_Fire") ?? fire;
            }
            else Note("  ! no rare ring");
            // the rune essence
            var sword = Give(p, "SwordBronze");
            // The rune is expected to accept the ring and refuse the sword.
            Note($"first essence can target: ring {RuneActions.CanTarget("PT_GreatRuneOfFirstEssence", fire)}, sword {RuneActions.CanTarget("PT_GreatRuneOfFirstEssence", sword)} (expected True, False)");
            var seen = new HashSet<int>();
            bool inRange = true;
            // Forty rerolls collect the distinct values; a single value outside 10–15 clears
            // inRange.
            for (int i = 0; i < 40; i++)
            {
                RuneActions.Apply("PT_GreatRuneOfFirstEssence", fire, out _, out _);
                int v = Implicits.Value(fire, Rings.FireResist);
                seen.Add(v);
                if (v < 10 || v > 15) inRange = false;
            }
            // The wait lets the live stats catch up before the last rolled value is compared with
            // them.
            yield return new WaitForSecondsRealtime(0.5f);
            Note($"first essence x40 on the fire ring: values {string.Join(",", seen.OrderBy(x => x))} (expected several, all 10-15: {inRange}); stats now {Resistances.Of(Progress.Current.Stats, Subject.Fire, 0f):0.###} for value {Implicits.Value(fire, Rings.FireResist)}");
            GameObject rune = ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfFirstEssence");
            Note($"rune prefab {rune != null}, recipe {ObjectDB.instance.m_recipes.Any(r => r.m_item != null && r.m_item.name == "PT_GreatRuneOfFirstEssence")}");
            var rnd = new System.Random(7);
            int ownRings = 0, others = 0, gear = 0;
            // The fixed seed keeps the sequence of 4000 rolls the same from run to run.
            for (int i = 0; i < 4000; i++)
            {
                // a level 5 Boar killed in the Meadows
                foreach (var r in PassiveTree.Loot.LootDrops.Roll(new PassiveTree.Loot.LootDrops.Context
                    { Source = "creature", Creature = "Boar", Biome = "Meadows", Level = 5, Gate = p,
                      Pos = p.transform.position }, rnd))
                    if (r.Gear && r.Prefab != null)
                    {
                        gear++;
                        // The physical ring is counted apart, and the expected count of other
                        // PT_Ring prefixes here is zero.
                        if (r.Prefab.name == "PT_Ring_Physical") ownRings++;
                        else if (r.Prefab.name.StartsWith("PT_Ring")) others++;
                    }
            }
            Note($"4000 meadow kills: equipment {gear}, Meadows rings {ownRings}, other rings {others} (expected some, 0)");
            yield return new WaitForSecondsRealtime(ArenaFlat);
            var nv = p.m_nview.GetZDO();
            // The empty default prints as '' when the player's ZDO has no pt.rings entry.
            Note("zdo pt.rings '" + nv.GetString("pt.rings", "") + "'");
            foreach (string bone in new[] { "LeftHandRing1", "RightHandRing1" })
            {
                Transform t = Utils.FindChild(p.transform, bone);
                Transform w = t != null ? t.Find("PT_WornRing") : null;
                // The worn ring, its bone and the bone's first child are logged with the mesh
                // size, to check where the ring sits on the hand.
                Note($"  {bone}: ring {w != null}" + (w != null ? $" at {w.position} bone {t.position} next {t.GetChild(0).position} size {w.GetComponent<MeshRenderer>().bounds.size}" : ""));
            }
            // the hand shots
            yield return HandShots(p, shots + "-2");
            // the hand shots again, pointing
            try { p.StartEmote("point", false); } catch { }
            // The wait gives the point emote time to reach its pose before the shots.
            yield return new WaitForSecondsRealtime(1f);
            yield return HandShots(p, shots + "-2point");
            try { p.StopEmote(); } catch { }
            // The wait after stopping the emote lets the hands return to rest before the test key
            // is set.
            yield return new WaitForSecondsRealtime(0.8f);
            // the hand shots with a fixed test key of six rings
            Rings.TestKey = string.Join(",", Enumerable.Range(0, 6).Select(i => Rings.All[i % Rings.All.Length].Id.GetStableHashCode()));
            // This wait lets the six-ring test key reach the hands before they are shot.
            yield return new WaitForSecondsRealtime(ArenaFlat);
            yield return HandShots(p, shots + "-6");
            // Clearing the key restores the real worn set.
            Rings.TestKey = null;
            // Without Out, the report exists only in the log.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, lines.ToString());
            Say("опись записана: " + Out);
            Application.Quit();
        }
    }
}
