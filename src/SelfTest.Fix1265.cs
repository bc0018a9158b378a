/*
 * Runs as a coroutine in a live game, equipping real items on the player and swapping the active
 * tree rows through Rows, then waiting ArenaBumpsMax after each change before reading any result.
 * Every check goes through Check with one shared Tally, and its bad count decides the OK or
 * problem-count summary line. The bow stage measures draw time and draw percentage as node rows
 * are added in steps. The crossbow stage does the same for reload time, then tests action speed
 * and a 0.4 keystone factor. With rangedPoolsOnly set, the coroutine then checks spear affix pools
 * and an affix refresh and stops; otherwise it checks damage conversion on a sword and the rolled
 * implicits on a strength belt.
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
        private struct HitProbe { public WeaponProfile profile; }

        private static void Check(string what, bool ok, string detail, ref Tally t)
        { if (!ok) t.bad++; Line("  fix1265 " + what + ": " + detail + (ok ? "" : "  ! FAIL")); }

        // What a 100-point slash hit of the probe's weapon becomes after conversion and the damage
        // increases, with the same conversion record passed to both steps.
        private static HitData.DamageTypes MeasureHit(ref HitProbe probe)
        {
            var d = new HitData.DamageTypes { m_slash = 100f };
            var conv = new Conversion.Converted();
            StatSet s = Progress.Current.Stats;
            Conversion.Hit(ref d, s, HitContext.Of(probe.profile, HitContext.SourceOf(probe.profile, HitTag.None), false, false, false, HitTag.None), conv);
            DamageModel.Increase(ref d, s, 0f, conv);
            return d;
        }

        private static IEnumerator Fix1265Step(Player p, bool rangedPoolsOnly = false)
        {
            // ErrStart is paired with ErrStop on the last line, whose result is printed as the
            // error count of the whole run.
            ErrStart();
            var tally = new Tally { bad = 0 };
            // Starts from an empty player state and no tree rows, so the first measurements below
            // are the unmodified baseline.
            Clear(p);
            Rows(Array.Empty<Mod>());
            // Kept for the spear scan and the belt prefab lookup further down.
            ObjectDB db = ObjectDB.instance;

            var drawRows = new List<Mod>();
            foreach (Node node in Tree.Nodes.Values)
            {
                foreach (Mod m in node.Mods)
                {
                    // Collects every plain additive draw-speed row in the tree: positive, not a
                    // "more" multiplier, ungated, with From equal to 0, and either unscoped or
                    // scoped only to bows. All on an empty Overs array is true, so a zero-length
                    // scope counts as unscoped here.
                    if ((m.Key == Stat.DrawSpeedPct || m.Key == Stat.BowDrawSpeedPct)
                        && !m.More && m.Value > 0f && m.Gates == null && m.From == 0
                        && (m.Overs == null || m.Overs.All(o => o == Subject.Bows)))
                    {
                        drawRows.Add(m);
                    }
                }
            }
            // Only rows with no scope at all go into this sum; the difference from the full sum is
            // what the bow-scoped rows add.
            float unscopedSum = drawRows.Where(m => m.Overs == null || m.Overs.Length == 0).Sum(m => m.Value);
            Line(string.Format("  fix1265 bow draw rows in the tree: {0} (unscoped sum {1:0}%, with bows {2:0}%)",
                drawRows.Count, unscopedSum * 100f, drawRows.Sum(m => m.Value) * 100f));

            ItemDrop.ItemData bow = Give(p, "BowFineWood");
            yield return Wield(p, bow, 4f);
            yield return W(ArenaBumpsMax);

            float skill = p.GetSkillFactor(Skills.SkillType.Bows);
            Attack attack = bow?.m_shared?.m_attack;
            // Vanilla draw time slides from the minimum duration down to a fifth of it as the bow
            // skill grows. For example, a minimum of 2.5 s at skill factor 0.5 gives 2.5 + (0.5 −
            // 2.5) × 0.5 = 1.5 s.
            float vanillaDraw = attack != null ? Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, skill) : 0f;
            // Three stages with no rows, the first half and all rows; Take(Count / 2) with 5 rows
            // keeps 2. If the tree has no matching rows, all stages are equal and the monotonic
            // check fails.
            var stages = new (string, Mod[])[]
            {
                (AgNone, new Mod[0]),
                ("half", drawRows.Take(drawRows.Count / 2).ToArray()),
                ("all", drawRows.ToArray())
            };
            // Starts at MaxValue, and the no-rows stage is also skipped in the comparison, so the
            // baseline can never break monotonicity.
            float lastDraw = float.MaxValue;
            bool monotonic = true;
            float allBonus = 0f;
            foreach (var (stageName, stageRows) in stages)
            {
                Rows(stageRows);
                yield return W(ArenaBumpsMax);

                StatSet stats = Progress.Current.Stats;
                float bonus = ProjectileMods.DrawBonus(WeaponKind.Bows, stats);
                float draw = ProjectileMods.DrawTime(bow, stats, skill);
                float drawn = -1f;
                if (vanillaDraw > 0f)
                {
                    // Pretends the player has been drawing for half the vanilla time and reads the
                    // draw percentage the game reports. The finally block resets the draw timer
                    // even if the read throws, so no fake draw state is left on the player.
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
                // At half the vanilla time, the percentage should be half times the shot-speed
                // factor, capped at full draw. For example, a ShotSpeed of 1.5 expects 0.75. The
                // check also fails when drawn stayed −1 because the bow had no attack.
                float expected = Mathf.Min(1f, 0.5f * ProjectileMods.ShotSpeed(bow, stats));
                Check(string.Format("bow draw, {0} ({1} rows)", stageName, stageRows.Length),
                    drawn >= 0f && Mathf.Abs(drawn - expected) < 0.01f,
                    string.Format("bonus {0:0.#}%, draw {1:0.###} s (vanilla {2:0.###} s), drawn at half the vanilla time {3:0.###} (expected {4:0.###})",
                        bonus * 100f, draw, vanillaDraw, drawn, expected),
                    ref tally);
                // Each stage with rows must be strictly faster than the one before, with a 0.0001
                // s tolerance.
                if (draw >= lastDraw - 0.0001f && stageName != AgNone)
                {
                    monotonic = false;
                }
                lastDraw = draw;
                if (stageName == "all")
                {
                    allBonus = bonus;
                }
            }
            Check("bow draw falls with every node set", monotonic, string.Format("monotonic {0}", monotonic), ref tally);
            // The full set must beat the unscoped rows alone by more than 5 points and exceed 27%
            // in total, which only holds if the bow-scoped rows are counted.
            Check("all draw nodes go beyond 22%", allBonus > unscopedSum + 0.05f && allBonus > 0.27f,
                string.Format("all nodes {0:0.#}% (unscoped only {1:0.#}%)", allBonus * 100f, unscopedSum * 100f), ref tally);

            // Expected factor 1.75 = (1 + 0.2 skill speed + 0.1 draw speed + 0.05 bow-scoped +
            // 0.05 draw-scoped) × 1.25 from the final "more" row, that is 1.4 × 1.25. The check
            // requires the draw time to be divided by this once and the half-time percentage to
            // reach 0.5 × 1.75 = 0.875.
            Mod actionSpeed = new Mod(Stat.SkillSpeedPct, 0.2f, false);
            Rows(new Mod[]
            {
                actionSpeed,
                new Mod(Stat.DrawSpeedPct, 0.1f, false),
                Mod.Over_(Stat.SkillSpeedPct, 0.05f, new Subject[] { Subject.Bows }),
                Mod.Over_(Stat.SkillSpeedPct, 0.05f, new Subject[] { Subject.Draw }),
                new Mod(Stat.SkillSpeedPct, 0.25f, true)
            });
            yield return W(ArenaBumpsMax);

            StatSet actionStats = Progress.Current.Stats;
            float actionMult = 1.75f;
            float actionDraw = ProjectileMods.DrawTime(bow, actionStats, skill);
            p.m_attackDrawTime = vanillaDraw * 0.5f;
            try
            {
                float pct = p.GetAttackDrawPercentage();
                Check("action speed applies once to the bow draw",
                    Mathf.Abs(pct - 0.5f * actionMult) < 0.01f && Mathf.Abs(actionDraw - vanillaDraw / actionMult) < 0.01f,
                    string.Format("draw {0:0.###} s, half base time {1:P1} (expected {2:P1})", actionDraw, pct, 0.5f * actionMult),
                    ref tally);
            }
            finally
            {
                p.m_attackDrawTime = 0f;
            }
            // The bow tooltip must contain a line starting with the localized draw-time label.
            List<string> tip = UI.ItemTooltip.CombatProbe(bow);
            Check("bow tooltip draw time row", tip.Any(l => l.StartsWith(L.Id("ui.item.draw-time", "Draw time"))),
                string.Join(" | ", tip.ToArray()), ref tally);
            p.UnequipItem(bow, true);
            Rows(Array.Empty<Mod>());

            var reloadRows = new List<Mod>();
            foreach (Node node in Tree.Nodes.Values)
            {
                foreach (Mod m in node.Mods)
                {
                    // Same filter as the bow rows, but for reload or draw speed rows that are
                    // unscoped or scoped only to crossbows.
                    if ((m.Key == Stat.ReloadSpeedPct || m.Key == Stat.DrawSpeedPct)
                        && !m.More && m.Value > 0f && m.Gates == null && m.From == 0
                        && (m.Overs == null || m.Overs.All(o => o == Subject.Crossbows)))
                    {
                        reloadRows.Add(m);
                    }
                }
            }
            ItemDrop.ItemData crossbow = Give(p, "CrossbowArbalest");
            if (crossbow != null)
            {
                yield return Wield(p, crossbow, 4f);

                var reloads = new List<float>();
                // Reload is measured with no rows, half the rows, all rows, and a lone −0.6 "more"
                // row. The last one leaves a speed factor of 1 − 0.6 = 0.4, so the expected time
                // is the baseline divided by 0.4, that is 2.5 times as long.
                var reloadSets = new Mod[][]
                {
                    new Mod[0],
                    reloadRows.Take(reloadRows.Count / 2).ToArray(),
                    reloadRows.ToArray(),
                    new Mod[] { new Mod(Stat.ReloadSpeedPct, -0.6f, true) }
                };
                foreach (Mod[] rows in reloadSets)
                {
                    Rows(rows);
                    yield return W(ArenaBumpsMax);
                    // Indexes 0 to 3 of this list follow the order of reloadSets and are read by
                    // position in the checks below.
                    reloads.Add(crossbow.GetWeaponLoadingTime());
                }
                Check("crossbow reload falls with nodes", reloads[1] < reloads[0] && reloads[2] < reloads[1],
                    string.Format("{0} rows: none {1:0.###} s, half {2:0.###} s, all {3:0.###} s", reloadRows.Count, reloads[0], reloads[1], reloads[2]),
                    ref tally);
                // LumClipMax serves as the tolerance here and in the next load-time check.
                Check("crossbow keystone x0.4 reload speed slows it", Mathf.Abs(reloads[3] - reloads[0] / 0.4f) < LumClipMax,
                    string.Format("{0:0.###} s (expected {1:0.###})", reloads[3], reloads[0] / 0.4f), ref tally);

                // Mixes action speed, additive reload speed, a skill-speed row scoped to bows and
                // the 0.4 keystone on the crossbow.
                Rows(new Mod[]
                {
                    actionSpeed,
                    new Mod(Stat.ReloadSpeedPct, ArenaBumpsMax, false),
                    Mod.Over_(Stat.SkillSpeedPct, 0.05f, new Subject[] { Subject.Bows }),
                    new Mod(Stat.ReloadSpeedPct, -0.6f, true)
                });
                yield return W(ArenaBumpsMax);

                float loadTime = crossbow.GetWeaponLoadingTime();
                // An overall factor of 0.6 with the 0.4 keystone means the additive speed rows
                // that reach the crossbow must sum to 1.5.
                float expectedLoad = reloads[0] / 0.6f;
                Check("action speed stacks with reload and respects the keystone penalty", Mathf.Abs(loadTime - expectedLoad) < LumClipMax,
                    string.Format("{0:0.###} s (expected {1:0.###})", loadTime, expectedLoad), ref tally);
                // Fire rate with these rows must match the rate from an empty StatSet within 0.001
                // shots per second, so speed rows change only loading.
                Check("action speed does not change crossbow fire rate",
                    Mathf.Abs(CrossbowMagazine.FireRate(crossbow, Progress.Current.Stats) - CrossbowMagazine.FireRate(crossbow, new StatSet())) < 0.001f,
                    string.Format("{0:0.###} shots/s", CrossbowMagazine.FireRate(crossbow, Progress.Current.Stats)), ref tally);
                p.UnequipItem(crossbow, true);
                Rows(Array.Empty<Mod>());
            }

            if (rangedPoolsOnly)
            {
                Loot.LootCatalog.AffixDef poison = Loot.LootCatalog.Find("weapon.added-poison");
                Loot.LootCatalog.AffixDef wave = Loot.LootCatalog.Find("weapon.blade-wave-chance");
                // Builds a fresh ItemData for every object database prefab that has an ItemDrop,
                // then keeps spears that can carry rarity and have no unique affix set.
                ItemDrop.ItemData[] spears = db.m_items
                    .Where(go => go != null && go.GetComponent<ItemDrop>() != null)
                    .Select(go => RcFresh(go.name))
                    .Where(item => Loot.ItemTags.Of(item).Has("kind.Spears") && Rarity.CanHave(item) && !LootAffixes.HasUnique(item.m_dropPrefab.name))
                    .ToArray();
                // The named nature spear must be among the bases. Only that base may fit and
                // forge-roll the poison prefix at item level 320, while every spear must fit and
                // forge-roll the blade-wave affix.
                Check("poison prefix is rolled only by the Primal spear",
                    spears.Any(item => item.m_dropPrefab.name == "SpearSplitner_Nature")
                    && spears.All(item =>
                    {
                        List<Loot.LootCatalog.AffixDef> pool = Loot.LootRoller.ForgePool(item);
                        Loot.ItemTags tags = Loot.ItemTags.Of(item);
                        bool primal = item.m_dropPrefab.name == "SpearSplitner_Nature";
                        return poison.Fits(tags, 320) == primal && pool.Contains(poison) == primal && wave.Fits(tags, 320) && pool.Contains(wave);
                    }),
                    string.Format("{0} ordinary spear bases checked for new rolls and forge eligibility", spears.Length), ref tally);

                // Single throws if no spear, or more than one spear, has this prefab name.
                ItemDrop.ItemData bronze = spears.Single(item => item.m_dropPrefab.name == "SpearBronze");
                var envelope = new Loot.GearEnvelope { Guid = "selftest-spear-poison", ItemLevel = 320, Origin = "selftest" };
                // The fixed seed 42 makes the rolled tier and value repeatable between runs.
                Loot.GearEnvelope.Affix rolled = Loot.LootRoller.Rematerialize(poison, poison.Tier("T1"), Loot.ItemTags.Of(bronze), new System.Random(42));
                envelope.Affixes.Add(rolled);
                envelope.Write(bronze);
                // The stored marker is set before the refresh so the refresh treats the item as
                // already rolled.
                bronze.m_customData["pt.born"] = "2";
                Loot.AffixRefresh.Refresh(bronze);
                // SingleOrDefault gives null when the refresh left no affix, and kept?.Def then
                // fails the comparison. Tier and the first rolled value must be unchanged.
                Loot.GearEnvelope.Affix kept = Loot.GearEnvelope.Of(bronze)?.Affixes.SingleOrDefault();
                Check("previously rolled poison prefix survives refresh",
                    kept?.Def == poison.Id && kept.Tier == rolled.Tier && kept.Mods[0].Rolled == rolled.Mods[0].Rolled,
                    rolled.Tier, ref tally);
                Line("ranged speed and spear pools: " + (tally.bad == 0 ? "OK" : tally.bad.ToString() + " problem(s)"));
                Clear(p);
                Rows(Array.Empty<Mod>());
                Line("  errors: " + ErrStop());
                // Ends the coroutine after its own summary, so the sword and belt checks below run
                // only when rangedPoolsOnly is false.
                yield break;
            }

            // Converts 50% of slashing into lightning on swords. The two increase rows add 50%
            // lightning and 20% slashing damage.
            Mod conversion = new Mod(Stat.Conversion, 0.5f, false) { Overs = new Subject[] { Subject.Slashing, Subject.Lightning, Subject.Swords } };
            Mod lightningInc = new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Lightning } };
            Mod slashInc = new Mod(Stat.DamagePct, 0.2f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Slashing } };
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            if (sword != null)
            {
                yield return Wield(p, sword, 4f);

                var probe = new HitProbe { profile = WeaponAffixes.For(sword, false, false, null) };
                Rows(new Mod[] { conversion });
                yield return W(ArenaBumpsMax);

                HitData.DamageTypes withoutInc = MeasureHit(ref probe);
                HitData.DamageTypes tipBefore = Preview.Typed(sword, Progress.Current.Stats, null);
                float lightningBefore = DamageModel.TypeIncrease(Progress.Current.Stats, DmgType.Lightning);
                Rows(new Mod[] { conversion, lightningInc });
                yield return W(ArenaBumpsMax);

                HitData.DamageTypes withInc = MeasureHit(ref probe);
                HitData.DamageTypes tipAfter = Preview.Typed(sword, Progress.Current.Stats, null);
                float lightningAfter = DamageModel.TypeIncrease(Progress.Current.Stats, DmgType.Lightning);
                // With 100 slash, conversion leaves 50 slash and moves 50 into lightning. The 50%
                // lightning increase must add 50 × 0.5 = 25 over the hit measured without it.
                Check("hit: 100 slash, 50% -> lightning, +50% lightning",
                    Mathf.Abs(withInc.m_slash - 50f) < 0.5f && Mathf.Abs(withInc.m_lightning - withoutInc.m_lightning - 25f) < 0.5f,
                    string.Format("slash {0:0.#}, lightning {1:0.#} (without the row {2:0.#}; expected slash 50, lightning +25 = 50% of the converted 50)",
                        withInc.m_slash, withInc.m_lightning, withoutInc.m_lightning),
                    ref tally);

                StatSet swordStats = Progress.Current.Stats;
                // Summed increase from the skill multiplier and the weapon's affix bonus, with 1
                // taken off so it can be added to the per-type increases.
                float baseInc = Effects.OutgoingMult(sword.m_shared.m_skillType, false, swordStats, false, WeaponAffixes.TreeSkill(sword), null)
                    + WeaponAffixes.DamageBonus(probe.profile, swordStats) - 1f;
                float slashTypeInc = DamageModel.TypeIncrease(swordStats, DmgType.Slash);
                // Converted lightning is scaled by the base increase plus both the lightning and
                // slash type increases. For example, base 0.3, lightning 0 → 0.5 and slash 0 give
                // 1.8 / 1.3 ≈ 1.385. The tooltip must grow by this ratio while its slash stays
                // within 0.5.
                float expectedRatio = (1f + baseInc + lightningAfter + slashTypeInc) / (1f + baseInc + lightningBefore + slashTypeInc);
                Check("tooltip lightning grows the same",
                    tipBefore.m_lightning > 0f && Mathf.Abs(tipAfter.m_lightning / tipBefore.m_lightning - expectedRatio) < 0.01f && Mathf.Abs(tipAfter.m_slash - tipBefore.m_slash) < 0.5f,
                    string.Format("Preview.Typed lightning {0:0.#} -> {1:0.#} (x{2:0.###}, expected x{3:0.###}), slash {4:0.#} -> {5:0.#}",
                        tipBefore.m_lightning, tipAfter.m_lightning, tipBefore.m_lightning > 0f ? tipAfter.m_lightning / tipBefore.m_lightning : 0f,
                        expectedRatio, tipBefore.m_slash, tipAfter.m_slash),
                    ref tally);

                Rows(new Mod[] { conversion, lightningInc, slashInc });
                yield return W(ArenaBumpsMax);

                HitData.DamageTypes withSlash = MeasureHit(ref probe);
                // Adding a slash increase must also raise the lightning that came from slash, by
                // more than 0.5.
                Check("converted part grows from the source type too (PoE rule)", withSlash.m_lightning > withInc.m_lightning + 0.5f,
                    string.Format("+20% slash: lightning {0:0.#} -> {1:0.#}, slash {2:0.#}", withInc.m_lightning, withSlash.m_lightning, withSlash.m_slash),
                    ref tally);

                // Leaves only the conversion row, so the preview reflects the local affix alone
                // and no global increase.
                Rows(new Mod[] { conversion });
                yield return W(ArenaBumpsMax);

                HitData.DamageTypes localBefore = Preview.Typed(sword, Progress.Current.Stats, null);
                var codecRows = new List<ItemAffixCodec.Row>
                {
                    new ItemAffixCodec.Row("test.lightning", new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Item, Subject.Lightning } })
                };
                // Writes an item-scoped 50% lightning affix straight into the sword's custom data.
                // Invalidate drops whatever ItemAffixes holds for the sword, so the preview reads
                // the new row; the check expects lightning × 1.5 exactly with slash unchanged.
                sword.m_customData["PathOfSelnotix.ItemAffixes.v1"] = ItemAffixCodec.Encode(codecRows);
                ItemAffixes.Invalidate(sword);
                HitData.DamageTypes localAfter = Preview.Typed(sword, Progress.Current.Stats, null);
                Check("local +50% lightning on the sword",
                    localBefore.m_lightning > 0f && Mathf.Abs(localAfter.m_lightning / localBefore.m_lightning - 1.5f) < 0.01f && Mathf.Abs(localAfter.m_slash - localBefore.m_slash) < 0.5f,
                    string.Format("lightning {0:0.#} -> {1:0.#} (expected x1.5), slash {2:0.#} -> {3:0.#}",
                        localBefore.m_lightning, localAfter.m_lightning, localBefore.m_slash, localAfter.m_slash),
                    ref tally);
                // Removes the encoded affix and invalidates again, so the sword carries no test
                // affix when unequipped.
                sword.m_customData.Remove("PathOfSelnotix.ItemAffixes.v1");
                ItemAffixes.Invalidate(sword);
                p.UnequipItem(sword, true);
                Rows(Array.Empty<Mod>());
            }

            GameObject beltPrefab = db.GetItemPrefab("BeltStrength");
            ItemDrop.ItemData belt = beltPrefab?.GetComponent<ItemDrop>()?.m_itemData;
            if (belt == null)
            {
                Check("Megingjord prefab", false, "no BeltStrength", ref tally);
            }
            else
            {
                // Carry weight is read from the belt's equip effect, and the check below expects
                // 150.
                int carry = Implicits.EquipCarryWeight(belt);
                Check("Megingjord carry weight from its equip effect", carry == 150, string.Format("{0} (expected 150)", carry), ref tally);

                // Seeded so the 300 rolls are repeatable. Each clone gets its own empty
                // dictionary, so every roll starts with no stored implicits.
                var rng = new System.Random(1268);
                var foods = new HashSet<int>();
                bool carryStored = false;
                for (int n = 0; n < 300; n++)
                {
                    ItemDrop.ItemData roll = belt.Clone();
                    roll.m_customData = new Dictionary<string, string>();
                    roll.m_dropPrefab = beltPrefab;
                    Implicits.Roll(roll, rng, false);
                    foods.Add(Implicits.Value(roll, Implicits.Food));
                    if (roll.m_customData.TryGetValue("pt.implicit", out string stored) && stored.Contains("carry"))
                    {
                        carryStored = true;
                    }
                }
                // SetEquals requires exactly the values 1, 2 and 3 with none missing. Carry weight
                // must never be written into the stored implicit string, since it comes from the
                // equip effect.
                Check("300 rolls: food 1-3, all seen", foods.SetEquals(new int[] { 1, 2, 3 }) && !carryStored,
                    string.Format("seen [{0}], carry stored {1} (expected 1,2,3 and False)",
                        string.Join(",", foods.OrderBy(x => x).Select(x => x.ToString()).ToArray()), carryStored),
                    ref tally);

                ItemDrop.ItemData oldBelt = belt.Clone();
                // Simulates a belt that already stores food:3. The check requires that reading it
                // gives 3 and leaves the stored string unchanged.
                oldBelt.m_customData = new Dictionary<string, string> { { "pt.implicit", "food:3" } };
                oldBelt.m_dropPrefab = beltPrefab;
                Check("an old Megingjord keeps its 3",
                    Implicits.Value(oldBelt, Implicits.Food) == 3 && oldBelt.m_customData["pt.implicit"] == "food:3",
                    string.Format("food {0}, stored '{1}'", Implicits.Value(oldBelt, Implicits.Food), oldBelt.m_customData["pt.implicit"]),
                    ref tally);

                ItemDrop.ItemData worn = Give(p, "BeltStrength");
                if (worn != null)
                {
                    worn.m_customData["pt.implicit"] = "food:2";
                    // The tooltip must list the food line before the carry line, because
                    // SequenceEqual compares in order.
                    List<string> implicitLines = UI.ItemTooltip.ImplicitProbe(worn, false);
                    var expectedLines = new List<string>
                    {
                        Implicits.Line(Implicits.Food, "2"),
                        Implicits.Line(Implicits.CarryWeight, carry.ToString())
                    };
                    Check("tooltip implicits", implicitLines.SequenceEqual(expectedLines),
                        "[" + string.Join(" | ", implicitLines.ToArray()) + "] (expected [" + string.Join(" | ", expectedLines.ToArray()) + "])",
                        ref tally);
                    List<string> unknownLines = UI.ItemTooltip.UnknownProbe(worn);
                    // The vanilla carry-weight token must not show up among the unknown tooltip
                    // lines as well.
                    Check("vanilla carry line not repeated", !unknownLines.Any(l => l.Contains("$se_max_carryweight")),
                        "[" + string.Join(" | ", unknownLines.ToArray()) + "]", ref tally);

                    float carryBefore = p.GetMaxCarryWeight();
                    p.EquipItem(worn, true);
                    // Waits half a second after equipping so the equip effect has been applied
                    // before max carry weight is read again.
                    yield return W(0.5f);

                    float carryAfter = p.GetMaxCarryWeight();
                    // The increase must equal the equip-effect value once, within 0.5, and not
                    // twice.
                    Check("carry weight +150 once", Mathf.Abs(carryAfter - carryBefore - carry) < 0.5f,
                        string.Format("{0:0} -> {1:0} (expected +{2})", carryBefore, carryAfter, carry), ref tally);
                    p.UnequipItem(worn, true);
                }
            }

            // Restores the empty player and row state that the run started from before printing
            // the summary.
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  fix1265 (t1265 draw, t1270 Rune Edge, t1268 Megingjord): " + (tally.bad == 0 ? "OK" : tally.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
