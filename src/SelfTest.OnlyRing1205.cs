/*
 * Drives one self-test step as a Unity coroutine: each yield hands control back to the game so
 * spawns, equips and stat recomputes can settle before the next check. Every check goes through
 * Ac, which feeds the shared acBad failure counter, and ErrStart and ErrStop bracket the run so
 * logged errors appear in the closing summary. The step first checks the catalogue entry, the
 * tooltip and a batch of fresh rolls. It then equips unique and ordinary rings in turn to test
 * refusals, and forces pairs into the ring cells to test that only one sole-unique ring feeds the
 * stats. It ends with the ring's fixed influence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Rings are tracked by envelope Guid rather than by reference, so every check finds the
        /// ring again in the inventory after an equip or a cell move.
        /// </summary>
        private static IEnumerator OnlyRing1205Step(Player p)
        {
            // Yields null when the guid is null, so a ring without an envelope never matches, and
            // also when no inventory item carries that Guid.
            ItemDrop.ItemData WithGuid(string guid) =>
                p.GetInventory().GetAllItems().FirstOrDefault(i => guid != null && GearEnvelope.Of(i)?.Guid == guid);
            // A ring counts as worn only if it is still in the inventory and flagged equipped; a
            // missing ring reads as not worn.
            bool gearIdIn(string guid)
            {
                var item = WithGuid(guid);
                return item != null && item.m_equipped;
            }
            // Re-evaluates the worn gear on every call, so it must be called again after any ring
            // moves to see fresh numbers.
            StatSet RingSet() => GearEvaluator.Evaluate(p);

            ErrStart();
            // Reset here so the final summary reports only this step's failures.
            acBad = 0;
            Clear(p);
            Rows();

            yield return ToArena(p);

            // 1205-lp1: the unique ring and its three-row table, in the loot catalogue.
            string[] rows2 = { "unique.all-resistances" };
            // The catalogue check runs before any spawn, so a missing entry is reported even if
            // spawning fails.
            var ureg = UniqueGear.Find("PT_Unique_MirrorRing");
            Ac(ureg != null && ureg.Kind == "ring" && ureg.Loot && ureg.Rows.Count == 3,
                "catalogue: a unique ring in loot with three rows" + (ureg == null ? "" : " (" + ureg.Rows.Count + ")"));

            var ur = Spawn(p, "PT_Unique_MirrorRing");
            yield return null;
            Ac(ur != null && Rarity.Of(ur) == ItemRarity.Unique && State.IsRingItem(ur) && SoleUnique.IsUniqueRing(ur) && SoleUnique.Limits(ur),
                "the item exists: a unique ring that carries the sole-unique flag");
            // Every later check needs the spawned ring, so without it the step prints its summary
            // early and stops.
            if (ur == null) { Line("  onlyring1205: " + acBad + " FAIL(s); errors: " + ErrStop()); yield break; }

            var env = GearEnvelope.Of(ur);
            Ac(ureg != null && env != null && env.Affixes.Count == 3 && env.Affixes.All(a => a.Def == ureg.TierId),
                "three rows rolled in the ring's own tier " + ureg?.TierId);
            Ac(env != null && rows2.All(r => env.Affixes.Any(a => a.Def == r)),
                "one all-resistances row (owner 05.12.2026: one roll, not six): " + (env == null ? "-" : string.Join(",", env.Affixes.Select(a => a.Def))));

            var impl = Implicits.Of(ur);
            Ac(impl.Count == 1 && impl[0].Item1.Id == "unique-all-attributes" && impl[0].Item2 >= 2 && impl[0].Item2 <= 8,
                "the unique rings' implicit: +" + (impl.Count > 0 ? impl[0].Item2 : 0) + " to all attributes (2-8)");

            // Tooltip rows are stripped of tags and joined, so the plain-text Contains checks
            // below do not depend on markup.
            string probe = string.Join(" / ", ItemTooltip.AffixProbe(ur).Select(ItemTooltip.StripTags).ToArray());
            Line("  rows: " + probe);
            Ac(probe.Contains("You cannot equip two unique rings."), "the restriction reads «You cannot equip two unique rings.»");
            Ac(probe.ToLowerInvariant().Contains("all resistances") && probe.ToLowerInvariant().Contains("level"),
                "all resistances and the skill levels are written");

            // Maps each tracked row id to the distinct rounded values seen across the batch, which
            // measures how widely that row spreads.
            var seen = new Dictionary<string, HashSet<int>>();
            int rolled = 0;
            bool easy = true;
            // Only the all-resistances and gem-level rows are tracked; any other affix on a roll
            // is skipped by the ContainsKey test below.
            foreach (var r in rows2.Concat(new[] { "unique.gem-level-all" })) seen[r] = new HashSet<int>();
            for (int i = 0; i < 24; i++)
            {
                var x = Spawn(p, "PT_Unique_MirrorRing");
                var e2 = GearEnvelope.Of(x);
                if (e2 == null) continue;
                rolled++;
                var nums = new List<int>();
                foreach (var a in e2.Affixes)
                    if (seen.ContainsKey(a.Def) && a.Mods.Count > 0)
                    {
                        bool lvl = a.Def == "unique.gem-level-all";
                        // Resistances are fractions scaled to whole percent, so 0.27 becomes 27;
                        // level rows are already whole, so 2.0 stays 2.
                        int v = Mathf.RoundToInt(a.Mods[0].Value * (lvl ? 1f : 100f));
                        seen[a.Def].Add(v);
                        // A single out-of-range value anywhere in the batch sets easy to false for
                        // the whole run.
                        if (lvl) { if (v < 1 || v > 3) easy = false; }
                        else { nums.Add(v); if (v < 1 || v > 35) easy = false; }
                    }
                // Each test ring is removed right after it is read, so the batch does not fill the
                // bag.
                p.GetInventory().RemoveItem(x);
            }
            Line("  rolls: " + string.Join("; ", seen.Select(kv => kv.Key.Replace("unique.", "") + " {" + string.Join(",", kv.Value.OrderBy(v => v)) + "}")));
            // rolled counts only rings that had an envelope, so one spawn without an envelope
            // fails this check even when every number is in range.
            Ac(rolled == 24 && easy, "24 rings rolled, every number in range (resistances 1-35, levels 1-3): " + easy);
            // At least five distinct values out of 24 rings is taken as a sign that the roll
            // covers its range rather than sticking to one number.
            Ac(seen["unique.all-resistances"].Count >= 5, "all resistances roll over their range: " + seen["unique.all-resistances"].Count + " values in 24 rings");
            Ac(seen["unique.gem-level-all"].Count >= 2, "the skill levels roll too: " + seen["unique.gem-level-all"].Count + " values");
            Clear(p);

            yield return W(0.2f);

            // 1205-lp2: two unique rings and an ordinary one, equipped in turn.
            var one = Spawn(p, "PT_Unique_MirrorRing");
            var two = Spawn(p, "PT_Unique_RingRain");
            var gN = Spawn(p, "PT_Ring_Fire");  // an ordinary ring, no sole-unique tag
            var three = Spawn(p, "PT_Unique_MirrorRing");  // the same ring again: a second Right
            // The Guids are captured once; each ring is found again through WithGuid after every
            // move.
            string ident = GearEnvelope.Of(one)?.Guid;
            string ident2 = GearEnvelope.Of(two)?.Guid;
            string gNident = GearEnvelope.Of(gN)?.Guid;
            string ident3 = GearEnvelope.Of(three)?.Guid;
            bool put;
            // When Routes is false, the ring cells are not in use and only the game's utility slot
            // exists, so the step can only check that equipping the Right swaps out the other
            // unique ring.
            if (!UtilitySlots.Routes(p))
            {
                p.EquipItem(WithGuid(ident2), true);
                yield return W(ArenaBumpsMax);
                put = p.EquipItem(WithGuid(ident), true);
                yield return W(ArenaBumpsMax);
                Ac(put && gearIdIn(ident) && !gearIdIn(ident2),
                    "window off: the Right takes the game's utility slot in place of the other unique ring (a swap, never a pair)");
                Line("  (window off: the ring-cell checks need the equipment window; run with it on)");
            }
            else
            {
                // The refusal checks need at least two cells; with one cell, a refusal could not
                // be told apart from a lack of room.
                Ac(State.RingCount(p) >= 2, "two ring cells open: " + State.RingCount(p));
                Ac(p.EquipItem(WithGuid(ident2), true) && gearIdIn(ident2), "an ordinary unique ring goes on");
                put = p.EquipItem(WithGuid(ident), true);
                yield return W(0.2f);
                Ac(!put && !gearIdIn(ident) && gearIdIn(ident2),
                    "the Right refused while another unique ring is worn; the other stays where it is");
                // PutRing takes a worn ring off here; later, called with an unworn ring, it forces
                // that ring into a cell past the refusal, as the checks after each call expect.
                UtilitySlots.PutRing(p, WithGuid(ident2));
                yield return W(0.2f);
                Ac(!gearIdIn(ident2), "the other unique ring taken off");
                Ac(p.EquipItem(WithGuid(ident), true) && gearIdIn(ident), "the Right goes on");
                put = p.EquipItem(WithGuid(ident2), true);
                yield return W(0.2f);
                Ac(!put && !gearIdIn(ident2), "another unique ring refused beside the Right");
                put = p.EquipItem(WithGuid(ident3), true);
                yield return W(0.2f);
                Ac(!put && !gearIdIn(ident3), "a second Right of the Only One refused too");
                Line(string.Format("  ordinary ring: in the bag {0}, envelope {1}, unique {2}, refused {3}",
                    WithGuid(gNident) != null, gNident != null, SoleUnique.IsUniqueRing(WithGuid(gNident)), SoleUnique.Refuses(p, WithGuid(gNident), null)));
                put = p.EquipItem(WithGuid(gNident), true);
                yield return W(0.2f);
                Ac(put && gearIdIn(gNident), "an ordinary ring goes on beside it");
                UtilitySlots.PutRing(p, WithGuid(gNident));
                yield return W(0.2f);
                // Walks the ring-cell slots in order and takes the first one that is empty.
                Slot ringCell = Enumerable.Range(0, State.RingCount(p)).Select(i => (Slot)(48 + i))
                    .FirstOrDefault(x => Cells.At(p, x) == null);
                // A direct drop onto a free cell must be refused too while the Right is worn, and
                // the cell must stay empty.
                bool ok = State.Assign(p, ringCell, WithGuid(ident2));
                yield return W(0.2f);
                Ac(!ok && !gearIdIn(ident2) && Cells.At(p, ringCell) == null, "dropped onto a free ring cell: refused, nothing moved");
                yield return RingState();

                // A forced pair: the other unique ring put into its cell beside the Right; only the
                //   Right speaks.
                var right = WithGuid(ident);
                // The Right's rolls are read before the forced pair, so the comparisons below use
                // its own rows.
                float allRes = RowValue(right, "unique.all-resistances");
                float gemRoll = RowValue(right, "unique.gem-level-all");
                UtilitySlots.PutRing(p, WithGuid(ident2));
                yield return RingState();
                Ac(gearIdIn(ident2) && gearIdIn(ident), "forced: the Right and another unique ring both lie worn in their cells");
                var other = WithGuid(ident2);
                var set = RingSet();
                // Strength is read as the sample attribute for the all-attributes implicit.
                float attrs = set.Get(Stat.AttrStrength);
                // Frost is the sample subject, because the other ring's resist-frost row would
                // show up here if it leaked through.
                float cold = set.Get(Stat.ResistancePct, Subjects.Of(Subject.Frost));
                float levels = set.Get(Stat.GemLevel);
                Ac(!GearEvaluator.WornGear(p).Contains(other) && GearEvaluator.WornGear(p).Contains(WithGuid(ident)),
                    "the worn list that reaches the character holds the Right, not the other ring");
                Ac(Mathf.Abs(attrs - ImplicitValue(WithGuid(ident))) < 0.01f,
                    string.Format("attributes: only the Right's implicit counts ({0:0.#}, the Right +{1}, the other's +{2} silent)", attrs, ImplicitValue(WithGuid(ident)), ImplicitValue(other)));
                Ac(Mathf.Abs(cold - allRes) < 0.005f,
                    string.Format("cold resistance: only the Right's roll ({0:P0}; the Right {1:P0}, the other ring's {2:P0} silent)", cold, allRes, RowValue(other, "unique.resist-frost")));
                Ac(Mathf.Abs(levels - gemRoll) < 0.01f,
                    string.Format("skill levels: +{0:0} from the Right (rolled +{1:0})", levels, gemRoll));
                // The wet rows belong only to the other ring, so any mention of them means the
                // silenced ring leaked into the set.
                Ac(!set.Mentions(Stat.WetEffectPct) && !set.Mentions(Stat.InvertWet), "no row of the silenced ring reaches the set (its wet rows)");
                // Checks the live character numbers as well, not just a fresh evaluation.
                Ac(Progress.Current.Stats.Get(Stat.GemLevel) >= gemRoll - 0.01f && !Progress.Current.Stats.Mentions(Stat.InvertWet),
                    "the character's live numbers: the Right's levels in, the other ring's wet rows out");
                string tip = ItemTooltip.InactiveProbe(other);
                Ac(tip != null && tip.Contains("Right of the Only One") || tip != null && tip.Contains("Inactive"), "its tooltip: " + (tip ?? "(no line)"));
                Ac(ItemTooltip.InactiveProbe(WithGuid(ident)) == null, "the Right's own tooltip has no such line");
                // For each damage subject, the resistance must equal the Right's roll clipped to
                // that subject's cap; a 0.30 roll under a 0.25 cap reads 0.25.
                foreach (Subject subject in new[] { Subject.Blunt, Subject.Slashing, Subject.Piercing, Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison, Subject.Spirit })
                {
                    float roll = RowValue(WithGuid(ident), "unique.all-resistances");
                    float res = Resistances.Of(set, subject, 0f);
                    Ac(Mathf.Abs(res - Mathf.Min(roll, Resistances.Cap(set, subject))) < 0.005f,
                        string.Format("{0} resistance {1:P0} = the Right's all-resistances roll {2:P0}", subject, res, roll));
                }
                // Takes the other ring off again before the two-Rights case.
                UtilitySlots.PutRing(p, WithGuid(ident2));
                yield return W(0.2f);

                // Two Rights forced into the ring cells: the first one works, the second is silent.
                UtilitySlots.PutRing(p, WithGuid(ident3));
                yield return RingState();
                var ring0 = Cells.At(p, Slot.Ring0);
                var ring1 = Cells.At(p, Slot.Ring1);
                bool bothLimit = SoleUnique.Limits(ring0) && SoleUnique.Limits(ring1);
                // The set is evaluated twice across a RingState wait, so a recompute can neither
                // let the second Right in nor double the levels.
                float levelsOnce = RingSet().Get(Stat.GemLevel);
                yield return RingState();
                float levelsAgain = RingSet().Get(Stat.GemLevel);
                Ac(bothLimit && GearEvaluator.WornGear(p).Contains(ring0) && !GearEvaluator.WornGear(p).Contains(ring1),
                    "two Rights worn: the one in the first ring cell works, the second is silent");
                Ac(Mathf.Abs(levelsOnce - RowValue(ring0, "unique.gem-level-all")) < 0.01f && Mathf.Abs(levelsOnce - levelsAgain) < 0.01f,
                    string.Format("skill levels from the first one only, stable over recomputes (+{0:0}, +{1:0}; first rolled +{2:0})", levelsOnce, levelsAgain, RowValue(ring0, "unique.gem-level-all")));
                // Removes the second Right, leaving the first one worn.
                UtilitySlots.PutRing(p, ring1);
                yield return W(0.2f);

                UtilitySlots.PutRing(p, WithGuid(ident2));
                yield return RingState();
                Ac(gearIdIn(ident2) && !GearEvaluator.WornGear(p).Contains(WithGuid(ident2)), "the other ring forced beside the Right again: silent");
                // Finds the worn sole-unique ring, which is the Right, and takes it off, so the
                // other ring should count again.
                var sole = UtilitySlots.Rings(p).FirstOrDefault(SoleUnique.Limits);
                UtilitySlots.PutRing(p, sole);
                yield return RingState();
                set = RingSet();
                other = WithGuid(ident2);
                float attrsBack = set.Get(Stat.AttrStrength);
                float coldBack = set.Get(Stat.ResistancePct, Subjects.Of(Subject.Frost));
                Ac(GearEvaluator.WornGear(p).Contains(other) && ItemTooltip.InactiveProbe(other) == null,
                    "the Right off: the other ring counts again, its tooltip line gone");
                // The live stats must pick up the wet rows once the Right is removed.
                Ac(Progress.Current.Stats.Mentions(Stat.InvertWet),
                    "the character's live numbers take its wet rows again (recomputed when the Right came off)");
                Ac(Mathf.Abs(attrsBack - ImplicitValue(other)) < 0.01f && Mathf.Abs(coldBack - RowValue(other, "unique.resist-frost")) < 0.005f,
                    string.Format("its implicit and cold resistance back: +{0:0} attributes, {1:P0} cold", attrsBack, coldBack));
                UtilitySlots.PutRing(p, other);
                yield return W(0.2f);
            }

            // Runs the boss-roll checks for this ring, reporting through the same Ac counter.
            MirrorBossRoll("PT_Unique_MirrorRing", 7, Ac);
            Ac(LootCatalog.LookingGlassItem("PT_Unique_MirrorRing") && Influences.Fixed("PT_Unique_MirrorRing", "looking-glass"),
                "of the glass: the Looking-Glass influence is fixed on the ring");
            var fresh = Spawn(p, "PT_Unique_MirrorRing");
            yield return null;
            // A fresh spawn must carry exactly one influence, and it must be looking-glass.
            Ac(fresh != null && Influences.Of(fresh).Count == 1 && Influences.Of(fresh)[0].Id == "looking-glass",
                "a fresh ring wears the Looking-Glass cell: [" + (fresh != null ? string.Join(",", Influences.Of(fresh).Select(d => d.Id)) : "") + "]");
            // Unequips and clears everything so the next step starts with an empty bag and no worn
            // gear.
            p.UnequipAllItems();
            Clear(p);
            Rows();
            yield return W(0.2f);
            // Prints OK only when no check in this step failed, followed by any errors collected
            // since ErrStart.
            Line("  onlyring1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
