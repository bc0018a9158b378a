/*
 * Two coroutines drive the game through scripted ring and gear checks on one player, wait in real
 * time after each change, and append readings with PASS/FAIL verdicts or expected values to a
 * StringBuilder. At the end each writes the report to Out and quits the application. RingsOffTest
 * switches Gear.Module.Enabled on and off around ring cells, the utility slot, coin weight and a
 * mead belt, then restores the setting. RingsTest checks every ring kind, its stat totals, tree
 * ring nodes, a seeded rare drop, essence rerolls, drop rates, bone placement and hand
 * screenshots. Both lean on the shared helpers Clear, Give, Say, Line, Worn and HandShots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree {
    public static partial class SelfTest {
        static IEnumerator RingsOffTest(Player p) {
            var sb = new StringBuilder();
            // God mode is best-effort: the empty catch lets the test go on if the call throws.
            try { p.SetGodMode(true); } catch { }
            Clear(p);
            // The user's setting is saved here and written back near the end, because the test
            // forces it both ways.
            var keep = Gear.Module.Enabled.Value;
            var fire = Give(p, "PT_Ring_Fire");
            var on = Implicits.Value(fire, Rings.FireResist);
            Say("fire ring implicit " + on, sb);
            Gear.Module.Enabled.Value = true;
            // Real-time waits ignore Time.timeScale and give the game a moment to apply the gear
            // change before Worn is sampled.
            yield return new WaitForSecondsRealtime(1.5f);
            var wB = Worn();
            UtilitySlots.PutRing(p, fire);
            yield return new WaitForSecondsRealtime(1.5f);
            var wA = Worn();
            // Putting a ring that already sits in a cell is the take-off step here; the check
            // below expects Worn to drop back to its before value.
            var back = UtilitySlots.Rings(p).FirstOrDefault();
            if (back != null) UtilitySlots.PutRing(p, back);
            yield return new WaitForSecondsRealtime(1.5f);
            var wC = Worn();
            // PASS needs the worn reading above before by more than 0.001 and the taken-off
            // reading within 0.001 of before, e.g. 0 → 0.12 → 0 passes.
            Say(string.Format("window on, ring cell: before {0:0.###}, worn {1:0.###}, taken off {2:0.###} -> {3}",
                wB, wA, wC, wA > wB + 0.001f && Mathf.Abs(wC - wB) < 0.001f ? "PASS" : "FAIL"), sb);
            // Switched off with a ring in its cell: the cell goes with the rest.
            UtilitySlots.PutRing(p, fire);
            yield return new WaitForSecondsRealtime(1.5f);
            var wD = Worn();
            // The ring stays in its cell while the feature is switched off; PASS needs a positive
            // reading before (over 0.001) and under 0.001 after.
            Gear.Module.Enabled.Value = false;
            yield return new WaitForSecondsRealtime(2f);
            var wE = Worn();
            Say(string.Format("switch off with the ring in its cell: worn {0:0.###}, after switch {1:0.###} -> {2}",
                wD, wE, wD > 0.001f && wE < 0.001f ? "PASS" : "FAIL"), sb);
            // The magic purse takes the coins' weight off the bag.
            var inv = p.GetInventory();
            var coins = Give(p, "Coins");
            // The stack is set directly, so the total weight is recalculated after each change
            // before GetTotalWeight is read.
            coins.m_stack = 500;
            inv.UpdateTotalWeight();
            var c0 = inv.GetTotalWeight();
            // The purse stat is added by hand just for the c1 reading; the stats are then rebuilt
            // before the coins are removed.
            Progress.Current.Stats.Add(Stat.MagicPurse, 1f);
            inv.UpdateTotalWeight();
            var c1 = inv.GetTotalWeight();
            Progress.Current.RecomputeStats();
            inv.RemoveItem(coins);
            inv.UpdateTotalWeight();
            // PASS when the drop in total weight matches the coins' own weight within 0.01, e.g.
            // coins 5, total 60 → 55.
            Say(string.Format("magic purse, window off: 500 coins weigh {0:0.##}; total {1:0.##} -> {2:0.##} -> {3}",
                coins.GetWeight(-1), c0, c1, Mathf.Abs(c0 - c1 - coins.GetWeight(-1)) < 0.01f ? "PASS" : "FAIL"), sb);
            // With the window off, a ring worn through the utility slot still counts.
            fire = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_Ring_Fire") ?? fire;
            wB = Worn();
            // EquipItem's result goes into the report and is part of the PASS condition.
            var equipped = p.EquipItem(fire, true);
            yield return new WaitForSecondsRealtime(1.5f);
            wA = Worn();
            p.UnequipItem(fire, true);
            yield return new WaitForSecondsRealtime(1.5f);
            wC = Worn();
            Say(string.Format("window off, utility slot (equipped {0}): before {1:0.###}, worn {2:0.###}, taken off {3:0.###} -> {4}",
                equipped, wB, wA, wC, equipped && wA > wB + 0.001f && Mathf.Abs(wC - wB) < 0.001f ? "PASS" : "FAIL"), sb);
            // Kvasir's Blood with the window off: the mead in the first cell gets drunk.
            var inv2 = p.GetInventory();
            p.UnequipItem(fire, true);
            var belt = Give(p, "PT_BeltKvasirsBlood");
            if (belt == null) Say("Kvasir's Blood, window off: no belt given -> FAIL", sb);
            else {
                // Fixed affix rolls are encoded into the belt's "pt.loot" data so the outcome does
                // not depend on random rolls.
                belt.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> {
                    new LootAffixes.Rolled { Id = LootAffixes.MeadSlots.Id, Value = 2 },
                    new LootAffixes.Rolled { Id = LootAffixes.KvasirMeadDuration.Id, Value = 25 },
                    new LootAffixes.Rolled { Id = LootAffixes.KvasirMeadPotency.Id, Value = 25 },
                    new LootAffixes.Rolled { Id = LootAffixes.AllResistMinus.Id, Value = 40 }});
                var wornBelt = p.EquipItem(belt, true);
                // Cell (0,0) is emptied first so the three meads land exactly there; AddItem
                // returning null makes tasty false.
                var slot = inv2.GetItemAt(0, 0);
                if (slot != null) inv2.RemoveItem(slot);
                var tasty = inv2.AddItem("MeadTasty", 3, 1, 0, p.GetPlayerID(), p.GetPlayerName(), new Vector2i(0, 0), false, false, true) != null;
                var meal = inv2.GetItemAt(0, 0);
                var effect = meal?.m_shared?.m_consumeStatusEffect;
                // A hash of 0 stands for "no consume effect" and skips the status-effect lookup
                // below.
                var hash = effect != null ? effect.NameHash() : 0;
                yield return new WaitForSecondsRealtime(2f);
                var w = hash != 0 ? p.GetSEMan().GetStatusEffect(hash) : null;
                // PASS needs the belt equipped, the mead's effect active and the stack down from 3
                // to 2, meaning exactly one mead was drunk.
                Say(string.Format("Kvasir's Blood, window off: worn {0}/{1}, mead placed {2} ({3} at 0,0), drunk {4} (stack {5}, timer {6:0.#}) -> {7}",
                    wornBelt, UniqueBelts.Worn(p, "PT_BeltKvasirsBlood") != null, tasty, meal?.m_dropPrefab?.name ?? AgNone, w != null, meal?.m_stack,
                    w?.m_ttl, wornBelt && w != null && meal != null && meal.m_stack == 2 ? "PASS" : "FAIL"), sb);
                p.UnequipItem(belt, true);
            }
            // Restores the saved setting before the report is written and the game quits.
            Gear.Module.Enabled.Value = keep;
            yield return new WaitForSecondsRealtime(1f);
            // The report is written only when an output path is set.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        /// <summary>
        /// Screenshots go to Out, or to a "pov-rings" prefix in the BepInEx config folder when Out
        /// is empty; the text report still needs Out.
        /// </summary>
        static IEnumerator RingsTest(Player p) {
            var sb = new StringBuilder();
            var path = string.IsNullOrEmpty(Out) ? Path.Combine(BepInEx.Paths.ConfigPath, "pov-rings") : Out;
            try { p.SetGodMode(true); } catch { }
            Clear(p);
            // Gives one of each ring kind and logs its tags, rolled implicit against the kind's
            // expected id and range, and whether it has an icon.
            foreach (var k in Rings.All) {
                var it = Give(p, k.Id);
                var ms = Implicits.Of(it);
                Line(string.Format("{0}: ring {1}, tags [{2}], implicit {3} (expected {4} {5}-{6}), icon {7}",
                    k.Id, Rings.Is(it), string.Join(",", ItemTags.Of(it).All),
                    string.Join(",", ms.Select(m => m.Item1.Id + "=" + m.Item2)), k.Implicit.Id, k.Min, k.Max,
                    it.m_shared.m_icons != null && it.m_shared.m_icons.Length > 0 && it.m_shared.m_icons[0] != null), sb);
            }
            var fire = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "PT_Ring_Fire");
            var phys = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "PT_Ring_Physical");
            Line("ring cells open: " + State.RingCount(p), sb);
            Line("put fire: " + UtilitySlots.PutRing(p, fire) + ", put physical: " + UtilitySlots.PutRing(p, phys), sb);
            yield return new WaitForSecondsRealtime(1f);
            // Stats are rebuilt after the wait so they include the two slotted rings.
            Progress.Current?.RecomputeStats();
            // The references are refreshed from the cells by prefab name, falling back to the bag
            // items.
            fire = UtilitySlots.Rings(p).FirstOrDefault(i => i.m_dropPrefab.name == "PT_Ring_Fire") ?? fire;
            phys = UtilitySlots.Rings(p).FirstOrDefault(i => i.m_dropPrefab.name == "PT_Ring_Physical") ?? phys;
            var st = Progress.Current.Stats;
            Line("worn rings: " + string.Join(",", UtilitySlots.Rings(p).Select(i => i.m_dropPrefab.name)), sb);
            // Expected fire resistance is the implicit value over 100, e.g. 12 → 0.12; expected
            // attack damage is the raw implicit value.
            Line(string.Format("fire resistance from rings {0:0.###} (get {1:0.###}, slotted {2:0.###}) (expected {3:0.###}), attack damage +{4:0.#} (expected {5})",
                Resistances.Of(st, Subject.Fire, 0f), st.Get(Stat.ResistancePct, Subjects.Of(Subject.Fire)),
                st.Get(Stat.ResistancePct, Subjects.Of(Subject.Fire).Slotted()), Implicits.Value(fire, Rings.FireResist) / 100f,
                st.Flat(Stat.Damage, Subjects.Of(Subject.Attack).Slotted()), Implicits.Value(phys, Rings.AttackDamage)), sb);
            // The probe shows the key, form, value and subjects that a grant of 13 produces, to
            // compare with the fire ring's own mods.
            var probe = Rings.FireResist.Grants(13);
            var fmods = Implicits.Mods(fire);
            Line(string.Format("  debug: grant {0} {1} {2} overs [{3}], mods of fire ring {4}, mentions {5}, get bare {6:0.###}, total fire {7:0.###}, env {8}",
                probe.Key, probe.Form, probe.Value, string.Join(",", probe.Overs ?? new Subject[0]), fmods.Count,
                st.Mentions(Stat.ResistancePct), st.Get(Stat.ResistancePct), st.Total(Stat.ResistancePct, Subjects.Of(Subject.Fire)),
                GearEnvelope.Of(fire) != null), sb);
            // A fresh set holding only the fire ring's mods isolates the ring from every other
            // stat source.
            var fresh = new StatSet();
            fresh.AddAll(fmods);
            Line(string.Format("  debug fresh set: get fire {0:0.###}, resist {1:0.###}",
                fresh.Get(Stat.ResistancePct, Subjects.Of(Subject.Fire)), Resistances.Of(fresh, Subject.Fire, 0f)), sb);
            // Ring seats of traits in the passive tree.
            var rs = new[] { "own9962", "own9968", "own9974", "own9980", "own9986", "own10953", "own10959",
                "own10965", "own10971", "own10977", "own10983", "own10989", "own12119", "own12125",
                "own12131", "own12137", "own12143", "own12149", "own12286", "own12292", "own12298",
                "own12304", "own12310" };
            // Ids missing from the tree are skipped, so rn shows how many of the 23 were found;
            // the found nodes' mods are summed into sv.
            var sv = new StatSet();
            var rn = 0;
            foreach (var i in rs) {
                Node nd;
                if (!Tree.Nodes.TryGetValue(i, out nd)) continue;
                rn++;
                sv.AddAll(nd.Mods);
            }
            Line(string.Format("ring clusters: nodes {0}/23, seats +{1} (expected 8), prefix values +{2:0.###} suffix +{3:0.###} (expected 0.24, 0.21)",
                rn, sv.Get(Stat.Value, Subjects.Of(Subject.Ring).Slotted()),
                GearEvaluator.RingAffixEffect(sv, Subject.Prefixes), GearEvaluator.RingAffixEffect(sv, Subject.Suffixes)), sb);
            // A rare ring off the drop path, its affix lines scaled by what is worn.
            var made = LootDrops.Materialize(new LootDrops.Context { Source = "creature", Biome = "Plains", Level = 100, Gate = p, Pos = p.transform.position },
                new List<LootDrops.Reward> { new LootDrops.Reward { Prefab = ObjectDB.instance.GetItemPrefab("PT_Ring_Fire"), Gear = true, Rarity = ItemRarity.Rare } }, new System.Random(3));
            var rar = made.Count > 0 ? made[0] : null;
            if (rar != null) {
                p.GetInventory().AddItem(rar);
                // ToList copies the cell list, because each PutRing empties a cell while the loop
                // runs; then only the rare ring is put in.
                foreach (var i in UtilitySlots.Rings(p).ToList()) UtilitySlots.PutRing(p, i);
                UtilitySlots.PutRing(p, rar);
                var env = GearEnvelope.Of(UtilitySlots.Rings(p).FirstOrDefault());
                Line("  rare ring affixes: " + string.Join("; ", env.Affixes.Select(a => a.Place + " " + a.Def)), sb);
                // slotO holds gear stats alone, while ringOnly adds the tree's ring nodes first,
                // so T/b shows the tree's scaling, e.g. 0.10 → 0.124 is x1.24; b of 0 reports 0.
                var slotO = new StatSet();
                GearEvaluator.AddStats(slotO, p);
                var ringOnly = new StatSet();
                ringOnly.AddAll(rs.Where(Tree.Nodes.ContainsKey).SelectMany(i => Tree.Nodes[i].Mods));
                GearEvaluator.AddStats(ringOnly, p);
                foreach (var a in env.Affixes)
                    if (a.Target == LootCatalog.Target.Character && a.Mods.Count > 0) {
                        var m = a.ModAt(0);
                        // Only the affix's first mod is read, under its first subject, or under no
                        // subject when it has none.
                        var b = slotO.Get(m.Key, m.Overs != null ? Subjects.Of(m.Overs[0]) : Subjects.None);
                        var T = ringOnly.Get(m.Key, m.Overs != null ? Subjects.Of(m.Overs[0]) : Subjects.None);
                        Line(string.Format("  {0} {1}: {2:0.###} -> {3:0.###} with the tree (x{4:0.###})",
                            a.Place, a.Def, b, T, b != 0 ? T / b : 0), sb);
                    }
            } else Line("  ! no rare ring", sb);
            // Essences are ring-only, and check themselves chroma to chroma.
            var sword0 = Give(p, "SwordBronze");
            Line("first essence can target: ring " + RuneActions.CanTarget("PT_GreatRuneOfFirstEssence", fire) +
                ", sword " + RuneActions.CanTarget("PT_GreatRuneOfFirstEssence", sword0) + " (expected True, False)", sb);
            var vals = new HashSet<int>(); var allIn = true;
            // Forty applications collect the distinct fire-resist values; any value outside 10–15
            // clears allIn.
            for (var i = 0; i < 40; i++) {
                string nv, label;
                RuneActions.Apply("PT_GreatRuneOfFirstEssence", fire, out nv, out label);
                var v = Implicits.Value(fire, Rings.FireResist); vals.Add(v);
                if (v < 10 || v > 15) allIn = false;
            }
            yield return new WaitForSecondsRealtime(0.5f);
            Line(string.Format("first essence x40 on the fire ring: values {0} (expected several, all 10-15: {1}); stats now {2:0.###} for value {3}",
                string.Join(",", vals.OrderBy(x => x)), allIn, Resistances.Of(Progress.Current.Stats, Subject.Fire, 0f), Implicits.Value(fire, Rings.FireResist)), sb);
            var essencePrefab = ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfFirstEssence");
            Line("rune prefab " + (essencePrefab != null) + ", recipe " + ObjectDB.instance.m_recipes.Any(r => r.m_item != null && r.m_item.name == "PT_GreatRuneOfFirstEssence"), sb);
            // The drop gate, measured over many meadow kills.
            var rc = new System.Random(7);
            int rMeadR = 0, rOther = 0, rEquip = 0;
            for (var i = 0; i < 4000; i++) {
                foreach (var r in LootDrops.Roll(new LootDrops.Context { Source = "creature", Creature = "Boar", Biome = "Meadows", Level = 5, Gate = p, Pos = p.transform.position }, rc))
                    if (r.Gear && r.Prefab != null) {
                        rEquip++;
                        if (r.Prefab.name == "PT_Ring_Physical") rMeadR++;
                        else if (r.Prefab.name.StartsWith("PT_Ring")) rOther++;
                    }
            }
            Line(string.Format("4000 meadow kills: equipment {0}, Meadows rings {1}, other rings {2} (expected some, 0)", rEquip, rMeadR, rOther), sb);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            // Logs the ring data stored under "pt.rings" in the player's ZDO.
            var zdo = p.m_nview.GetZDO();
            Line("zdo pt.rings '" + zdo.GetString("pt.rings", "") + "'", sb);
            // For each hand bone, finds the PT_WornRing child and logs its position, the bone's,
            // the bone's first child's and the mesh bounds.
            foreach (var cell in new[] { "LeftHandRing1", "RightHandRing1" }) {
                var bone = Utils.FindChild(p.transform, cell);
                var m = bone != null ? bone.Find("PT_WornRing") : null;
                Line("  " + cell + ": ring " + (m != null) + (m != null ? string.Format(" at {0} bone {1} next {2} size {3}",
                    m.position, bone.position, bone.GetChild(0).position, m.GetComponent<MeshRenderer>().bounds.size) : ""), sb);
            }
            // Hand shots are taken at rest, then again during the "point" emote.
            yield return HandShots(p, path + "-2");
            try { p.StartEmote("point"); } catch { }
            yield return new WaitForSecondsRealtime(1f);
            yield return HandShots(p, path + "-2point");
            try { p.StopEmote(); } catch { }
            yield return new WaitForSecondsRealtime(0.8f);
            // Builds six stable hashes that cycle through Rings.All by i % length, e.g. with four
            // kinds the indexes are 0,1,2,3,0,1; it is cleared after the "-6" shots.
            Rings.TestKey = string.Join(",", Enumerable.Range(0, 6).Select(i => Rings.All[i % Rings.All.Length].Id.GetStableHashCode().ToString()));
            yield return new WaitForSecondsRealtime(ArenaFlat);
            yield return HandShots(p, path + "-6");
            Rings.TestKey = null;
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
            Say("inventory written: " + Out);
            Application.Quit();
        }
    }
}
