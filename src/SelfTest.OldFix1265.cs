/*
 * A coroutine self-test that drives the live player through four stat scenarios: bow draw speed
 * from tree rows, crossbow reload speed, damage conversion and increases on a sword, and belt
 * implicits. Each section equips an item with Give and Wield, applies a set of mods through Rows,
 * reads results from Progress.Current.Stats and item or tooltip probes, and reports each result
 * through Check with the shared bad counter. Sections run in order, and each one unequips its item
 * and empties the rows before the next begins. The crossbow and sword sections are skipped without
 * a check if Give returns null, while a missing belt prefab records a failed check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The method yields the nested enumerators from Wield and W, so it must be run as a Unity
        /// coroutine for those steps to complete. bad is passed by ref to every Check, and the
        /// final line prints OK only if it stays at zero.
        /// </summary>
        internal static IEnumerator Fix1265(Player p)
        {
            // Paired with ErrStop at the end, whose result is printed in the last summary line.
            ErrStart();
            int bad = 0;
            // Starts from an empty set of test rows, so the first measurement is a baseline
            // without tree mods.
            Clear(p);
            Rows(Array.Empty<Mod>());
            ObjectDB db = ObjectDB.instance;

            List<Mod> drawMods = new List<Mod>();
            // Collects plain additive draw-speed rows: positive, not More, without Gates or From,
            // and either unscoped or scoped only to bows. For example, a row whose Overs are
            // {Bows, Swords} is skipped because All fails on Swords.
            foreach (Node node in Tree.Nodes.Values)
            {
                foreach (Mod mod in node.Mods)
                {
                    if (mod.Key == Stat.DrawSpeedPct || mod.Key == Stat.BowDrawSpeedPct)
                    {
                        if (!mod.More && mod.Value > 0f && mod.Gates == null && mod.From == default)
                        {
                            // An empty Overs array passes, because All on an empty array is true,
                            // so such a row counts as unscoped.
                            if (mod.Overs != null && !mod.Overs.All(o => o == Subject.Bows))
                            {
                                continue;
                            }
                            drawMods.Add(mod);
                        }
                    }
                }
            }

            // Only rows with null or empty Overs count toward the unscoped sum. For example, one
            // unscoped row of 0.10 and one bow row of 0.15 print an unscoped sum of 10% and 25%
            // with bows.
            float unscopedSum = drawMods.Where(m => m.Overs == null || m.Overs.Length == 0).Sum(m => m.Value);
            Line(string.Format(
                "  fix1265 bow draw rows in the tree: {0} (unscoped sum {1:0}%, with bows {2:0}%)",
                drawMods.Count, unscopedSum * 100f, drawMods.Sum(m => m.Value) * 100f));

            // If Give returns null, attack is null and vanillaDraw stays 0. drawn then stays -1,
            // so every draw check below fails.
            ItemDrop.ItemData bow = Give(p, "BowFineWood");
            yield return Wield(p, bow, 4f);
            yield return W(0.3f);

            // vanillaDraw is interpolated by the bow skill factor from the minimum draw time down
            // to a fifth of it. With a minimum of 2 s and skill 0.5, the result is Lerp(2, 0.4,
            // 0.5) = 1.2 s.
            float skill = p.GetSkillFactor(Skills.SkillType.Bows);
            Attack attack = bow?.m_shared?.m_attack;
            float vanillaDraw = attack != null
                ? Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, skill)
                : 0f;
            (string Name, Mod[] Rows)[] steps = new (string Name, Mod[] Rows)[]
            {
                (AgNone, new Mod[0]),
                ("half", drawMods.Take(drawMods.Count / 2).ToArray()),
                ("all", drawMods.ToArray())
            };
            // prevDraw starts at MaxValue, so the first step cannot break monotonicity, and the
            // AgNone step is also excluded below.
            float prevDraw = float.MaxValue;
            bool monotonic = true;
            float bestBonus = 0f;
            foreach (var (name, rows) in steps)
            {
                Rows(rows);
                yield return W(0.3f);
                StatSet stepStats = Progress.Current.Stats;
                float bonus = ProjectileMods.DrawBonus(WeaponKind.Bows, stepStats);
                float draw = ProjectileMods.DrawTime(bow, stepStats, skill);
                float drawn = -1f;
                if (vanillaDraw > 0f)
                {
                    // The draw time is set to half the vanilla time so that
                    // GetAttackDrawPercentage has a known input. The finally block resets it to 0
                    // so the player is not left with a draw time set if the call throws.
                    p.m_attackDrawTime = vanillaDraw * 0.5f;
                    try
                    {
                        drawn = p.GetAttackDrawPercentage();
                    }
                    finally
                    {
                        p.m_attackDrawTime = 0f;
                    }
                }

                // Half the vanilla time, scaled by ShotSpeed, gives the expected draw fraction,
                // capped at 1. For example, a ShotSpeed of 1.5 expects 0.75, and a ShotSpeed of
                // 2.5 expects 1.
                float expected = Mathf.Min(1f, 0.5f * ProjectileMods.ShotSpeed(bow, stepStats));
                Check(string.Format("bow draw, {0} ({1} rows)", name, rows.Length),
                    drawn >= 0f && Mathf.Abs(drawn - expected) < 0.01f,
                    string.Format(
                        "bonus {0:0.#}%, draw {1:0.###} s (vanilla {2:0.###} s), drawn at half the vanilla time {3:0.###} (expected {4:0.###})",
                        bonus * 100f, draw, vanillaDraw, drawn, expected), ref bad);
                // Each step after AgNone must reduce the draw time by more than 0.0001 s. If
                // drawMods has exactly one row, "half" takes 0 rows and matches the baseline, so
                // this flag becomes false.
                if (draw >= prevDraw - 0.0001f && name != AgNone)
                {
                    monotonic = false;
                }

                prevDraw = draw;
                // Only the step that uses every collected row supplies the bonus for the threshold
                // check.
                if (name == "all")
                {
                    bestBonus = bonus;
                }
            }

            Check("bow draw falls with every node set", monotonic,
                string.Format("monotonic {0}", monotonic), ref bad);
            // The all-rows bonus must exceed both the unscoped sum plus 0.05 and 0.27. For
            // example, an unscoped sum of 0.22 needs a bonus above 0.27.
            Check("all draw nodes go beyond 22%",
                bestBonus > unscopedSum + 0.05f && bestBonus > 0.27f,
                string.Format("all nodes {0:0.#}% (unscoped only {1:0.#}%)", bestBonus * 100f, unscopedSum * 100f),
                ref bad);
            // Passes if any combat line starts with the text that L.Id returns for the
            // ui.item.draw-time id.
            List<string> combat = ItemTooltip.CombatProbe(bow);
            Check("bow tooltip draw time row",
                combat.Any(l => l.StartsWith(L.Id("ui.item.draw-time", "Draw time"))),
                string.Join(" | ", combat), ref bad);
            // Unequips the bow and empties the rows so the crossbow section starts from a
            // baseline.
            p.UnequipItem(bow);
            Rows(Array.Empty<Mod>());

            // Uses the same filter as for the bow, except the key may be ReloadSpeedPct or
            // DrawSpeedPct and scoped rows must target only crossbows.
            List<Mod> reloadMods = new List<Mod>();
            foreach (Node node in Tree.Nodes.Values)
            {
                foreach (Mod mod in node.Mods)
                {
                    if (mod.Key == Stat.ReloadSpeedPct || mod.Key == Stat.DrawSpeedPct)
                    {
                        if (!mod.More && mod.Value > 0f && mod.Gates == null && mod.From == default)
                        {
                            if (mod.Overs != null && !mod.Overs.All(o => o == Subject.Crossbows))
                            {
                                continue;
                            }
                            reloadMods.Add(mod);
                        }
                    }
                }
            }

            ItemDrop.ItemData crossbow = Give(p, "CrossbowArbalest");
            if (crossbow != null)
            {
                yield return Wield(p, crossbow, 4f);
                List<float> reloads = new List<float>();
                // Four sets: none, half, all, and one More row of -0.6. The last set leaves 0.4 of
                // reload speed, so the expected time is 1/0.4 = 2.5 times the baseline, for
                // example 2 s becomes 5 s.
                Mod[][] sets = new Mod[][]
                {
                    new Mod[0],
                    reloadMods.Take(reloadMods.Count / 2).ToArray(),
                    reloadMods.ToArray(),
                    new Mod[] { new Mod(Stat.ReloadSpeedPct, -0.6f, true) }
                };
                foreach (Mod[] rows in sets)
                {
                    Rows(rows);
                    yield return W(0.3f);
                    reloads.Add(crossbow.GetWeaponLoadingTime());
                }

                // Requires strictly falling times. If reloadMods has one row, "half" is empty and
                // equals the baseline, so this check fails.
                Check("crossbow reload falls with nodes",
                    reloads[1] < reloads[0] && reloads[2] < reloads[1],
                    string.Format("{0} rows: none {1:0.###} s, half {2:0.###} s, all {3:0.###} s",
                        reloadMods.Count, reloads[0], reloads[1], reloads[2]), ref bad);
                Check("crossbow keystone x0.4 reload speed slows it",
                    Mathf.Abs(reloads[3] - reloads[0] / 0.4f) < LumClipMax,
                    string.Format("{0:0.###} s (expected {1:0.###})", reloads[3], reloads[0] / 0.4f), ref bad);
                p.UnequipItem(crossbow);
                Rows(Array.Empty<Mod>());
            }

            // The three rows are a 50% conversion scoped to slashing, lightning and swords, a 50%
            // increase to lightning damage, and a 20% increase to slashing damage.
            Mod toLightning = new Mod(Stat.Conversion, 0.5f, false)
            {
                Overs = new Subject[] { Subject.Slashing, Subject.Lightning, Subject.Swords }
            };
            Mod lightningInc = new Mod(Stat.DamagePct, 0.5f, false)
            {
                Form = Form.Inc,
                Overs = new Subject[] { Subject.Lightning }
            };
            Mod slashInc = new Mod(Stat.DamagePct, 0.2f, false)
            {
                Form = Form.Inc,
                Overs = new Subject[] { Subject.Slashing }
            };
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            if (sword != null)
            {
                yield return Wield(p, sword, 4f);
                // The profile is built once and passed by ref to each ProfileHit call while the
                // rows change between the calls.
                var profile = WeaponAffixes.For(sword, false, false, null);
                Rows(new Mod[] { toLightning });
                yield return W(0.3f);

                // These baselines are taken with the conversion row alone, so the differences
                // measured later isolate lightningInc.
                HitData.DamageTypes before = ProfileHit(ref profile);
                HitData.DamageTypes tipBefore = Preview.Typed(sword, Progress.Current.Stats, null);
                float lightningBefore = DamageModel.TypeIncrease(Progress.Current.Stats, DmgType.Lightning);
                Rows(new Mod[] { toLightning, lightningInc });
                yield return W(0.3f);

                HitData.DamageTypes hit = ProfileHit(ref profile);
                HitData.DamageTypes tip = Preview.Typed(sword, Progress.Current.Stats, null);
                float lightningAfter = DamageModel.TypeIncrease(Progress.Current.Stats, DmgType.Lightning);
                // With 100 slash, 50 is converted, leaving 50 slash. The +50% lightning then adds
                // 25 on top of the converted-only lightning.
                Check("hit: 100 slash, 50% -> lightning, +50% lightning",
                    Mathf.Abs(hit.m_slash - 50f) < 0.5f &&
                    Mathf.Abs(hit.m_lightning - before.m_lightning - 25f) < 0.5f,
                    string.Format("slash {0:0.#}, lightning {1:0.#} (without the row {2:0.#}; expected slash 50, lightning +25 = 50% of the converted 50)",
                        hit.m_slash, hit.m_lightning, before.m_lightning), ref bad);
                StatSet swordStats = Progress.Current.Stats;
                // OutgoingMult plus DamageBonus minus 1 leaves both as additive increases over a
                // base of 1. For example, with generic 0.1, slash 0, lightning 0 before and 0.5
                // after, ratio = 1.6/1.1 ≈ 1.4545.
                float generic = Effects.OutgoingMult(sword.m_shared.m_skillType, false, swordStats, false,
                                    WeaponAffixes.TreeSkill(sword), null) +
                                WeaponAffixes.DamageBonus(profile, swordStats) - 1f;
                float slash = DamageModel.TypeIncrease(swordStats, DmgType.Slash);
                float ratio = (1f + generic + lightningAfter + slash) / (1f + generic + lightningBefore + slash);
                // The tooltip lightning must scale by that ratio within 0.01, and tooltip slash
                // must not move by 0.5 or more.
                Check("tooltip lightning grows the same",
                    tipBefore.m_lightning > 0f &&
                    Mathf.Abs(tip.m_lightning / tipBefore.m_lightning - ratio) < 0.01f &&
                    Mathf.Abs(tip.m_slash - tipBefore.m_slash) < 0.5f,
                    string.Format(
                        "Preview.Typed lightning {0:0.#} -> {1:0.#} (x{2:0.###}, expected x{3:0.###}), slash {4:0.#} -> {5:0.#}",
                        tipBefore.m_lightning, tip.m_lightning,
                        tipBefore.m_lightning > 0f ? tip.m_lightning / tipBefore.m_lightning : 0f,
                        ratio, tipBefore.m_slash, tip.m_slash), ref bad);
                Rows(new Mod[] { toLightning, lightningInc, slashInc });
                yield return W(0.3f);

                HitData.DamageTypes withSlash = ProfileHit(ref profile);
                // Adding +20% slashing must raise the lightning by more than 0.5, which shows that
                // converted damage also gains increases to its source type.
                Check("converted part grows from the source type too (PoE rule)",
                    withSlash.m_lightning > hit.m_lightning + 0.5f,
                    string.Format("+20% slash: lightning {0:0.#} -> {1:0.#}, slash {2:0.#}",
                        hit.m_lightning, withSlash.m_lightning, withSlash.m_slash), ref bad);
                // Returns to the conversion row alone so that plain is the baseline for the item
                // affix.
                Rows(new Mod[] { toLightning });
                yield return W(0.3f);

                HitData.DamageTypes plain = Preview.Typed(sword, Progress.Current.Stats, null);
                // Writes one encoded affix row under the customData key. Subject.Item in its Overs
                // marks it as local to this sword, and the Invalidate call that follows makes the
                // next Preview.Typed read it.
                sword.m_customData["PathOfSelnotix.ItemAffixes.v1"] = ItemAffixCodec.Encode(new List<ItemAffixCodec.Row>
                {
                    new ItemAffixCodec.Row("test.lightning", new Mod(Stat.DamagePct, 0.5f, false)
                    {
                        Form = Form.Inc,
                        Overs = new Subject[] { Subject.Item, Subject.Lightning }
                    })
                });
                ItemAffixes.Invalidate(sword);
                HitData.DamageTypes withAffix = Preview.Typed(sword, Progress.Current.Stats, null);
                // With no other lightning increase in the rows, lightning must be exactly 1.5
                // times plain, and slash must not change.
                Check("local +50% lightning on the sword",
                    plain.m_lightning > 0f &&
                    Mathf.Abs(withAffix.m_lightning / plain.m_lightning - 1.5f) < 0.01f &&
                    Mathf.Abs(withAffix.m_slash - plain.m_slash) < 0.5f,
                    string.Format("lightning {0:0.#} -> {1:0.#} (expected x1.5), slash {2:0.#} -> {3:0.#}",
                        plain.m_lightning, withAffix.m_lightning, plain.m_slash, withAffix.m_slash), ref bad);
                // The key is removed and the item invalidated again, so the sword does not keep
                // the test affix after this section.
                sword.m_customData.Remove("PathOfSelnotix.ItemAffixes.v1");
                ItemAffixes.Invalidate(sword);
                p.UnequipItem(sword);
                Rows(Array.Empty<Mod>());
            }

            // The belt's ItemData is read straight from the prefab for the roll tests, and only a
            // separate given copy is equipped later.
            GameObject beltPrefab = db.GetItemPrefab("BeltStrength");
            ItemDrop.ItemData belt = beltPrefab?.GetComponent<ItemDrop>()?.m_itemData;
            if (belt == null)
            {
                Check("Megingjord prefab", false, "no BeltStrength", ref bad);
            }
            else
            {
                int carry = Implicits.EquipCarryWeight(belt);
                Check("Megingjord carry weight from its equip effect", carry == 150,
                    string.Format("{0} (expected 150)", carry), ref bad);
                // A fixed seed makes the 300 rolls repeatable between runs.
                System.Random random = new System.Random(1268);
                HashSet<int> seen = new HashSet<int>();
                bool carryStored = false;
                for (int i = 0; i < 300; i++)
                {
                    // Each roll uses a clone with fresh customData and the prefab set, so Roll
                    // starts from empty stored data.
                    ItemDrop.ItemData roll = belt.Clone();
                    roll.m_customData = new Dictionary<string, string>();
                    roll.m_dropPrefab = beltPrefab;
                    Implicits.Roll(roll, random);
                    seen.Add(Implicits.Value(roll, Implicits.Food));
                    // Carry weight must come from the equip effect, so any stored implicit that
                    // contains "carry" fails the roll check.
                    if (roll.m_customData.TryGetValue("pt.implicit", out string stored) && stored.Contains("carry"))
                    {
                        carryStored = true;
                    }
                }

                // SetEquals needs exactly {1, 2, 3}: every value must appear and no other value
                // may appear.
                Check("300 rolls: food 1-3, all seen",
                    seen.SetEquals(new int[] { 1, 2, 3 }) && !carryStored,
                    string.Format("seen [{0}], carry stored {1} (expected 1,2,3 and False)",
                        string.Join(",", seen.OrderBy(x => x).Select(x => x.ToString()).ToArray()), carryStored),
                    ref bad);
                // A belt that already stores "food:3" must read back 3, and reading it must leave
                // the stored string unchanged.
                ItemDrop.ItemData old = belt.Clone();
                old.m_customData = new Dictionary<string, string>
                {
                    { "pt.implicit", "food:3" }
                };
                old.m_dropPrefab = beltPrefab;
                Check("an old Megingjord keeps its 3",
                    Implicits.Value(old, Implicits.Food) == 3 && old.m_customData["pt.implicit"] == "food:3",
                    string.Format("food {0}, stored '{1}'", Implicits.Value(old, Implicits.Food),
                        old.m_customData["pt.implicit"]), ref bad);

                ItemDrop.ItemData worn = Give(p, "BeltStrength");
                if (worn != null)
                {
                    // Food is forced to 2 so the expected tooltip lines are known. SequenceEqual
                    // also fixes the order as food first, then carry weight.
                    worn.m_customData["pt.implicit"] = "food:2";
                    List<string> implicitLines = ItemTooltip.ImplicitProbe(worn, false);
                    List<string> wanted = new List<string>
                    {
                        Implicits.Line(Implicits.Food, "2"),
                        Implicits.Line(Implicits.CarryWeight, carry.ToString())
                    };
                    Check("tooltip implicits", implicitLines.SequenceEqual(wanted),
                        "[" + string.Join(" | ", implicitLines) + "] (expected [" + string.Join(" | ", wanted) + "])",
                        ref bad);
                    // The vanilla carry-weight token must not appear among the unknown tooltip
                    // lines.
                    List<string> unknown = ItemTooltip.UnknownProbe(worn);
                    Check("vanilla carry line not repeated",
                        !unknown.Any(l => l.Contains("$se_max_carryweight")),
                        "[" + string.Join(" | ", unknown) + "]", ref bad);
                    // The increase after equipping must equal carry within 0.5, so a bonus applied
                    // twice fails this check.
                    float carryBefore = p.GetMaxCarryWeight();
                    p.EquipItem(worn);
                    yield return W(0.5f);

                    float carryAfter = p.GetMaxCarryWeight();
                    Check("carry weight +150 once", Mathf.Abs(carryAfter - carryBefore - carry) < 0.5f,
                        string.Format("{0:0} -> {1:0} (expected +{2})", carryBefore, carryAfter, carry), ref bad);
                    p.UnequipItem(worn);
                }
            }

            // Final cleanup empties the rows, and the summary prints the problem count and the
            // ErrStop result.
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  fix1265 (t1265 draw, t1270 Rune Edge, t1268 Megingjord): " +
                 (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
