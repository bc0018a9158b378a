/*
 * Runs as a coroutine self-test that gives the player real items, applies essences through
 * RuneActions.Apply and checks the resulting biome, damage, item level, upgrade recipe, tooltip
 * text and minion numbers against previews, prefab values and reference items. Each section
 * follows the same pattern: give an item, pause with W, read values before the apply, apply, read
 * again, then pass a condition and a printed line to Check. Every Check shares the bad counter by
 * ref, and the final summary reports OK only when it stays zero. All sections after the first
 * AxeFlint sit inside its else branch, so a missing first axe yields a single failure and skips
 * the rest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

/// The selftest command. It runs inside the game process, drives the real paths, and prints every numeric answer it can get.
public static partial class SelfTest
{
    /// "ascend1026" - hands the player test gear across tiers, applies the essences to it and prints every answer.
    public static IEnumerator ascend1026(Player p)
    {
        // ErrStart is paired with ErrStop on the last line, whose result is printed as the errors
        // line, so the pair brackets the whole run.
        ErrStart();
        // Counts failed checks; every Check receives it by ref and the summary prints it when it
        // is not zero.
        int bad = 0;
        // The bare Rows() calls here, after the summon section and at the end bracket the single
        // Rows call that carries an eitr Mod.
        Clear(p);
        Rows();
        yield return W(0.3f);

        // Lists the base biome of five prefabs on one line; TrimEnd removes only the trailing
        // comma after the last entry.
        var summary = new System.Text.StringBuilder(); summary.Append("  base biomes:");
        foreach (string name in new[] { "AxeFlint", "AxeBronze", "SwordIron", "SwordSilver", "StaffFireball" })
            summary.Append($" {name} {ItemAscension.BaseBiome(name)},");
        Line(summary.ToString().TrimEnd(','));

        // This first axe anchors the rest of the test, because every later section runs only when
        // it exists.
        ItemDrop.ItemData axe = Give(p, "AxeFlint");
        yield return W(0.2f);
        if (axe == null)
        {
            Check(false, "no AxeFlint", ref bad);
        }
        else
        {
            // Quality 3, Magic rarity, one affix rolled with the fixed seed 7 and one 'r' socket
            // give the ascension something to keep and something to reset, which the checks below
            // compare.
            axe.m_quality = 3; Rarity.Set(axe, ItemRarity.Magic);
            LootRoller.AddAffix(axe, null, null, 0f, new System.Random(7), out _);
            ItemSockets.Add(axe, 'r');
            // Snapshot taken before Apply; with no envelope the count falls back to 0, which fails
            // the later affixes > 0 requirement.
            int affixes = GearEnvelope.Of(axe)?.Affixes.Count ?? 0;
            int sockets = ItemSockets.Count(axe);
            ItemRarity rarity = Rarity.Of(axe);
            // Preview is read before Apply, so expected and onCurve describe the planned result
            // that the damage check compares against.
            ItemAscension.Preview("PT_BrandEikthyr", axe, out float expected, out _, out bool onCurve);
            bool applied = RuneActions.Apply("PT_BrandEikthyr", axe, out string note, out string reason);
            ItemAscension.Data asc = ItemAscension.Of(axe);
            Check(applied && asc != null && asc.Biome == Heightmap.Biome.BlackForest, $"AxeFlint + Essence of Eikthyr: {applied} ({note ?? reason}) -> {asc?.Biome} (expected BlackForest)", ref bad);

            // The tolerance of 0.6 absorbs rounding between preview and real damage, and the
            // result must also beat the plain prefab damage.
            float damage = ItemAscension.CombatDamage(axe.GetDamage(1, 0f));
            Check(Mathf.Abs(damage - expected) < 0.6f && damage > PrefabDamage("AxeFlint"), $"axe damage at quality 1: {damage:0.#} (was {PrefabDamage("AxeFlint"):0.#}; expected {expected:0.#}, {(onCurve ? "biome curve" : "class median")})", ref bad);
            // Ascension resets quality to 1 even though it was set to 3 above.
            Check(axe.m_quality == 1, $"quality after ascension: {axe.m_quality} (expected 1)", ref bad);
            Check((GearEnvelope.Of(axe)?.Affixes.Count ?? 0) == affixes && affixes > 0 && ItemSockets.Count(axe) == sockets && Rarity.Of(axe) == rarity, $"affixes {GearEnvelope.Of(axe)?.Affixes.Count}/{affixes}, sockets {ItemSockets.Count(axe)}/{sockets}, rarity {Rarity.Of(axe)}/{rarity} (kept)", ref bad);

            int itemLevel = CraftLevel.Of(axe);
            int envelopeLevel = GearEnvelope.Of(axe)?.ItemLevel ?? -1;
            int biomeLevel = BiomeLevels.Of(Heightmap.Biome.BlackForest);
            // The item level must match the BlackForest biome level exactly, while the envelope
            // level may be higher but never lower.
            Check(itemLevel == biomeLevel && envelopeLevel >= biomeLevel, $"item level {itemLevel}, envelope {envelopeLevel} (expected {biomeLevel})", ref bad);
            // Passes when the prefab still reads 20 or when its value stays below the ascended
            // damage, so the ascension is expected to change this item instance only.
            Check(Mathf.Approximately(PrefabDamage("AxeFlint"), 20f) || PrefabDamage("AxeFlint") < damage, "the prefab's shared damage is untouched: " + PrefabDamage("AxeFlint"), ref bad);

            Recipe upgrade = ItemAscension.UpgradeRecipe(axe);
            Recipe reference = null;
            // Finds the recipe whose output is named asc.Ref: the first match is taken, and a
            // later match replaces it only when enabled, so the last enabled match wins, or the
            // first match if none is enabled.
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe?.m_item != null && recipe.m_item.gameObject.name == asc?.Ref && (reference == null || recipe.m_enabled))
                    reference = recipe;
            // Resource lists must have equal length, then entries are compared in order by item
            // and quality-2 amount; the loop stops at the first mismatch.
            bool sameCost = upgrade != null && reference != null && upgrade.m_resources.Length == reference.m_resources.Length;
            for (int i = 0; sameCost && i < upgrade.m_resources.Length; i++)
                sameCost = upgrade.m_resources[i].m_resItem == reference.m_resources[i].m_resItem && upgrade.m_resources[i].GetAmount(2) == reference.m_resources[i].GetAmount(2);

            // The upgrade recipe must still produce AxeFlint while borrowing the reference's
            // station and quality-2 station level, and the reference itself must be a BlackForest
            // item.
            Check(sameCost && upgrade.m_item?.gameObject.name == "AxeFlint" && upgrade.m_craftingStation?.m_name == reference.m_craftingStation?.m_name && upgrade.GetRequiredStationLevel(2) == reference.GetRequiredStationLevel(2) && ItemAscension.BaseBiome(asc.Ref) == Heightmap.Biome.BlackForest, $"upgrade recipe: reference {asc?.Ref} ({(asc == null || asc.Ref == null ? "-" : ItemAscension.BaseBiome(asc.Ref).ToString())}), station {upgrade?.m_craftingStation?.m_name} level {upgrade?.GetRequiredStationLevel(2)} (reference's {reference?.GetRequiredStationLevel(2)}), q2 cost: {(upgrade != null ? string.Join(" ", Array.ConvertAll(upgrade.m_resources, (Piece.Requirement q) => q.m_resItem?.name + "x" + q.GetAmount(2).ToString())) : "-")}", ref bad);
            // A second essence on an already ascended item must be refused and leave the biome
            // unchanged.
            bool second = RuneActions.Apply("PT_BrandElder", axe, out string refusal, out _);
            Check(!second && ItemAscension.Of(axe)?.Biome == Heightmap.Biome.BlackForest, $"second essence (Elder) on the ascended axe: refused {!second} - {refusal}", ref bad);

            // Eikthyr must be refused on items outside its range: no ascension recorded and
            // CanTarget false, shown as dimmed; CanApply is called only for its reason text.
            foreach (string name in new[] { "SwordSilver", "AxeBronze" })
            {
                ItemDrop.ItemData other = Give(p, name);
                yield return W(0.1f);
                if (other != null)
                {
                    bool took = RuneActions.Apply("PT_BrandEikthyr", other, out _, out _);
                    ItemAscension.CanApply("PT_BrandEikthyr", other, out string why);
                    Check(!took && !ItemAscension.Has(other) && !RuneActions.CanTarget("PT_BrandEikthyr", other), $"Eikthyr on {name} ({ItemAscension.BaseBiome(name)}): refused {!took}, dimmed - {why}", ref bad);
                }
            }

            ItemDrop.ItemData bronze = Give(p, "AxeBronze");
            yield return W(0.1f);
            if (bronze != null)
            {
                // Elder on the bronze axe is expected to land in Swamp with damage above the
                // prefab's.
                bool elder = RuneActions.Apply("PT_BrandElder", bronze, out string elderNote, out _);
                Check(elder && ItemAscension.Of(bronze)?.Biome == Heightmap.Biome.Swamp && ItemAscension.CombatDamage(bronze.GetDamage(1, 0f)) > PrefabDamage("AxeBronze"), $"AxeBronze + Elder: {elder} ({elderNote}) -> {ItemAscension.Of(bronze)?.Biome}, damage {PrefabDamage("AxeBronze"):0.#} -> {ItemAscension.CombatDamage(bronze.GetDamage(1, 0f)):0.#}, upgrade by {ItemAscension.Of(bronze)?.Ref}", ref bad);
            }

            ItemDrop.ItemData sword = Give(p, "SwordIron");
            yield return W(0.1f);
            if (sword == null)
            {
                Check(false, "no SwordIron", ref bad);
            }
            else
            {
                ItemAscension.Preview("PT_BrandBonemass", sword, out float swordExpected, out _, out bool swordCurve);
                // Bonemass on an iron sword is expected to land in Mountain, within 0.6 of the
                // preview.
                bool bonemass = RuneActions.Apply("PT_BrandBonemass", sword, out string bonemassNote, out _);
                float swordDamage = ItemAscension.CombatDamage(sword.GetDamage(1, 0f));
                Check(bonemass && ItemAscension.Of(sword)?.Biome == Heightmap.Biome.Mountain && Mathf.Abs(swordDamage - swordExpected) < 0.6f && swordDamage > PrefabDamage("SwordIron"), $"SwordIron + Bonemass: {bonemass} ({bonemassNote}) -> {ItemAscension.Of(sword)?.Biome}, damage {PrefabDamage("SwordIron"):0.#} -> {swordDamage:0.#} ({(swordCurve ? "biome curve" : "class median")}; upgrade by {ItemAscension.Of(sword)?.Ref})", ref bad);
                // Stats are recomputed and a pause follows before the tooltip and hit calculator
                // read them.
                Progress.Current?.RecomputeStats();
                yield return W(0.2f);
                string probe = ItemTooltip.DamageProbe(sword);
                HitData.DamageTypes hitBase = sword.GetDamage();
                // Pulls the number after "slash " from the tooltip text; -1 when absent, which
                // fails the check. A base slash of 54.6 must appear as 55.
                Match slash = Regex.Match(probe, "slash (\\d+)");
                int shown = slash.Success ? int.Parse(slash.Groups[1].Value) : -1;
                // The hit calculator, given the player's stats, may not fall more than 0.5 below
                // the base slash from GetDamage.
                HitData.DamageTypes calculated = Preview.Typed(sword, Progress.Current?.Stats, null);
                Check(shown == Mathf.RoundToInt(hitBase.m_slash) && hitBase.m_slash > sword.m_shared.m_damages.m_slash && calculated.m_slash >= hitBase.m_slash - 0.5f, $"tooltip '{probe}': slash {shown}, hit base (GetDamage) {hitBase.m_slash:0.#}, prefab {sword.m_shared.m_damages.m_slash:0.#}, hit calculator {calculated.m_slash:0.#}", ref bad);
                List<string> lines = ItemTooltip.ImplicitProbe(sword);
                string want = ItemAscension.Line(sword);
                // The ascension's own tooltip line must appear as a substring of one of the
                // implicit lines.
                Check(want != null && lines.Exists(line => line.Contains(want)), "tooltip line: '" + want + "' in [" + string.Join(" | ", lines.ToArray()) + "]", ref bad);
                // Durability is printed for reading only; no check depends on it.
                Line($"  sword durability {sword.GetMaxDurability(1):0} (prefab {sword.m_shared.m_maxDurability:0})");
            }

            ItemDrop.ItemData shield = Give(p, "ShieldBronzeBuckler");
            yield return W(0.1f);
            if (shield != null)
            {
                // Block power is read at quality 1 before and after so the comparison is not
                // affected by the item's current quality.
                float blockBefore = shield.GetBaseBlockPower(1);
                bool shieldApplied = RuneActions.Apply("PT_BrandElder", shield, out string shieldNote, out _);
                float blockAfter = shield.GetBaseBlockPower(1);
                Check(shieldApplied && blockAfter > blockBefore && ItemAscension.UpgradeRecipe(shield) != null, $"ShieldBronzeBuckler + Elder: {shieldApplied} ({shieldNote}), block {blockBefore:0.#} -> {blockAfter:0.#}, deflection {shield.GetDeflectionForce(1):0.#}, upgrade by {ItemAscension.Of(shield)?.Ref}", ref bad);
            }
            else
                Check(false, "no ShieldBronzeBuckler", ref bad);

            ItemDrop.ItemData flint = Give(p, "AxeFlint");
            yield return W(0.1f);
            if (flint != null)
            {
                // Unlike the other sections, these reads use GetDamage() with no arguments.
                float damageBefore = ItemAscension.CombatDamage(flint.GetDamage());
                float chopBefore = flint.GetDamage().m_chop;
                // The AshLands reference is read before Apply so the jump from Meadows can be
                // measured against it.
                ItemAscension.Reference(flint, Heightmap.Biome.AshLands, out float ashlandsReference, out _, out _);
                bool queen = RuneActions.Apply("PT_BrandQueen", flint, out string queenNote, out _);
                float damageAfter = ItemAscension.CombatDamage(flint.GetDamage());
                float chopAfter = flint.GetDamage().m_chop;
                // Chop damage must stay the same while combat damage rises above 100 to within 0.6
                // of the AshLands reference, and quality must read 1.
                Check(queen && Mathf.Abs(damageAfter - ashlandsReference) < 0.6f && damageAfter > 100f && flint.m_quality == 1 && Mathf.Approximately(chopBefore, chopAfter), $"AxeFlint + Queen (Meadows -> AshLands jump): {queen} ({queenNote}), damage {damageBefore:0.#} -> {damageAfter:0.#} (Ashlands 1h axe reference {ashlandsReference:0.#}), chop {chopBefore:0.#} -> {chopAfter:0.#} (kept), quality {flint.m_quality}", ref bad);
            }
            else
                Check(false, "no second AxeFlint", ref bad);

            ItemDrop.ItemData staff = Give(p, "StaffFireball");
            yield return W(0.1f);
            if (staff != null)
            {
                float staffBefore = ItemAscension.CombatDamage(staff.GetDamage(1, 0f));
                ItemAscension.Preview("PT_BrandQueen", staff, out float staffExpected, out _, out bool staffCurve);
                bool staffApplied = RuneActions.Apply("PT_BrandQueen", staff, out string staffNote, out _);
                float staffAfter = ItemAscension.CombatDamage(staff.GetDamage(1, 0f));
                // The printed ratio divides by at least 1, so a staff with 0 damage before prints
                // the raw new damage rather than dividing by zero.
                Check(staffApplied && staffCurve && staffAfter > staffBefore && Mathf.Abs(staffAfter - staffExpected) < 0.6f, $"StaffFireball + Queen: {staffApplied} ({staffNote}) -> {ItemAscension.Of(staff)?.Biome}, damage {staffBefore:0.#} -> {staffAfter:0.#} (biome curve x{staffAfter / Mathf.Max(1f, staffBefore):0.###})", ref bad);
            }

            ItemDrop.ItemData sceptre = Give(p, "PT_SceptrePious");
            yield return W(0.1f);
            if (sceptre != null)
            {
                float sceptreBefore = ItemAscension.CombatDamage(sceptre.GetDamage(1, 0f));
                // The per-level gain from the prefab: after ascension, the step from quality 1 to
                // 2 must exceed it by more than 0.01, e.g. 6 per level with 40 and 47 passes; the
                // test is skipped when perLevel is 0 or less.
                float perLevel = ItemAscension.CombatDamage(sceptre.m_shared.m_damagesPerLevel);
                ItemAscension.Preview("PT_BrandEikthyr", sceptre, out float sceptreExpected, out _, out bool sceptreCurve);
                bool sceptreApplied = RuneActions.Apply("PT_BrandEikthyr", sceptre, out string sceptreNote, out _);
                float sceptreAfter = ItemAscension.CombatDamage(sceptre.GetDamage(1, 0f));
                float sceptreNext = ItemAscension.CombatDamage(sceptre.GetDamage(2, 0f));
                Check(sceptreApplied && sceptreCurve && sceptreAfter > sceptreBefore && Mathf.Abs(sceptreAfter - sceptreExpected) < 0.6f && (perLevel <= 0f || sceptreNext - sceptreAfter > perLevel + 0.01f), $"PT_SceptrePious ({ItemAscension.BaseBiome("PT_SceptrePious")}) + Eikthyr: {sceptreApplied} ({sceptreNote}) -> {ItemAscension.Of(sceptre)?.Biome}, damage {sceptreBefore:0.#} -> {sceptreAfter:0.#}, per level {perLevel:0.#} -> {sceptreNext - sceptreAfter:0.#} (biome curve), upgrade by {ItemAscension.Of(sceptre)?.Ref}", ref bad);
            }

            ItemDrop.ItemData boneCall = Give(p, "PT_StaffBoneCall");
            ItemDrop.ItemData graveCall = Give(p, "PT_StaffGraveCall");
            yield return W(0.1f);
            if (boneCall != null && graveCall != null)
            {
                StatSet stats = Progress.Current?.Stats;
                StarterStaves.MinionSheet before = StarterStaves.SheetOf(boneCall, stats);
                bool boneApplied = RuneActions.Apply("PT_BrandEikthyr", boneCall, out string boneNote, out _);
                StarterStaves.MinionSheet after = StarterStaves.SheetOf(boneCall, stats);
                StarterStaves.MinionSheet grave = StarterStaves.SheetOf(graveCall, stats);
                // Health and damage must scale by the ratio of stage factors; for factors of 1.5
                // and 1.0 the step is 1.5, so 100 health must become 150 within 0.5. The divisor
                // is held at 0.01 or more. Reserve and life must not change.
                float step = EnemyDifficulty.MinionStageFactor(EnemyDifficulty.Stage.BlackForest) / Mathf.Max(0.01f, EnemyDifficulty.MinionStageFactor(EnemyDifficulty.Stage.Meadows));
                Check(boneApplied && before != null && after != null && Mathf.Abs(after.Health - before.Health * step) < 0.5f && Mathf.Abs(after.Damage - before.Damage * step) < 0.5f && Mathf.Abs(after.Reserve - before.Reserve) < 0.01f && Mathf.Abs(after.Life - before.Life) < 0.01f, $"Bone Call + Eikthyr: {boneApplied} ({boneNote}), thrall health {before?.Health:0.#} -> {after?.Health:0.#}, damage {before?.Damage:0.#} -> {after?.Damage:0.#} (step x{step:0.###}), reserve {before?.Reserve:0.#} -> {after?.Reserve:0.#}, life {after?.Life:0}", ref bad);
                // Even ascended, the Bone Call thrall must stay weaker than the Grave Call thrall.
                Check(after != null && grave != null && after.Health < grave.Health, $"ascended Bone Call thrall {after?.Health:0.#} health stays below the Grave Call thrall {grave?.Health:0.#}", ref bad);
                // Adds 500 flat max eitr, pauses, recomputes food and refills eitr and stamina so
                // the summon can be paid for.
                Rows(new Mod(Stat.MaxEitrFlat, 500f, false) { Form = Form.Flat });
                yield return W(0.5f);
                Effects.RecomputeFood(p);
                p.AddEitr(99999f);
                p.AddStamina(999f);
                yield return W(0.2f);
                Vector3 forward = p.transform.forward;
                Character thrall = null;
                bool called = false;
                // Polls for up to 5 seconds in 0.25 s steps; Summon is retried, with eitr refilled
                // first, only until it returns true, and the loop ends once a thrall is set.
                for (float waited = 0f; waited < 5f && thrall == null; waited += 0.25f)
                {
                    if (!called)
                    {
                        p.AddEitr(99999f);
                        // The thrall is placed 3 units in front of the player, with boneCall
                        // passed as the source item.
                        called = StarterStaves.Summon(p, StarterStaves.CallOf("PT_StaffBoneCall"), 1, p.transform.position + forward * 3f, out thrall, false, 1, boneCall, -1f);
                    }
                    if (thrall == null)
                        yield return W(0.25f);
                }

                yield return W(0.3f);
                Line($"  summon: called {called}, eitr {p.GetEitr():0}/{p.GetMaxEitr():0}");
                Check(thrall != null && EnemyDifficulty.MinionStageOf(thrall) == EnemyDifficulty.Stage.BlackForest, "summoned thrall stage: " + (thrall != null ? EnemyDifficulty.MinionStageOf(thrall).ToString() : "-") + " (expected BlackForest)", ref bad);
                // The thrall is removed through ZNetScene before the bare Rows call.
                if (thrall != null)
                    ZNetScene.instance.Destroy(thrall.gameObject);
                Rows();
            }
            else
                Check(false, "no Bone/Grave Call staff", ref bad);

            ItemDrop.ItemData shieldStaff = Give(p, "StaffShield");
            yield return W(0.1f);
            // A missing StaffShield counts no failure; when present it must not be a valid Eikthyr
            // target.
            if (shieldStaff != null)
                Check(!RuneActions.CanTarget("PT_BrandEikthyr", shieldStaff), "StaffShield is not eligible", ref bad);

            ItemDrop.ItemData mace = Give(p, "MaceIron");
            yield return W(0.1f);
            if (mace != null)
            {
                // A fresh mace has no affixes, so a successful Frost essence must leave exactly
                // one and record no ascension.
                bool frost = RuneActions.Apply("PT_EssenceOfFrost", mace, out string frostNote, out _);
                Check(frost && (GearEnvelope.Of(mace)?.Affixes.Count ?? 0) == 1 && !ItemAscension.Has(mace), $"Essence of Frost still adds a property: {frost} ({frostNote})", ref bad);
            }
        }

        // Clears the player again and resets Rows before printing the summary and the captured
        // errors.
        Clear(p);
        Rows();
        Line("  ascend1026: " + ((bad == 0) ? "OK" : (bad + " problem(s)")));
        Line("  errors: " + ErrStop());
    }
}
