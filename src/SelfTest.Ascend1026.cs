/*
 * Runs a coroutine self-test of essence brands on held gear, with each check passed through Ok,
 * which counts failures into the shared bad counter by reference. ErrStart and ErrStop bracket the
 * run so the closing line reports the errors logged meanwhile, and Clear plus an empty Rows reset
 * the player before and after. The flow first audits every weapon/land pair in bulk, then gives
 * real items one at a time, waits a short W so they settle, applies a rune through RuneActions,
 * and compares ItemAscension previews, recipes, tooltips and minion sheets with what the item
 * reports afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // essence brands raise gear to a later biome's analogue; affixes, sockets and rarity stay
        // The combat damage of a prefab's shared data, which an ascension of one item must leave alone.
        private static float Base(string prefab)
        {
            var drop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            return drop == null ? 0f : PassiveTree.Loot.ItemAscension.CombatDamage(drop.m_itemData.m_shared.m_damages);
        }

        private static IEnumerator Ascend1026Step(Player p)
        {
            // Started before anything else so every error logged during the test, including the
            // failing checks below, lands in the count that ErrStop returns at the end.
            ErrStart();
            var bad = 0;
            // The player and the stat rows are emptied first, and the wait of ArenaBumpsMax lets
            // that reset take effect before any item is given.
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(ArenaBumpsMax);

            Line($"  base biomes: AxeFlint {PassiveTree.Loot.ItemAscension.BaseBiome("AxeFlint")}, AxeBronze {PassiveTree.Loot.ItemAscension.BaseBiome("AxeBronze")}, SwordIron {PassiveTree.Loot.ItemAscension.BaseBiome("SwordIron")}, SwordSilver {PassiveTree.Loot.ItemAscension.BaseBiome("SwordSilver")}, StaffFireball {PassiveTree.Loot.ItemAscension.BaseBiome("StaffFireball")}");
            var lines = new List<string>();
            // Audit fills lines with one entry per weapon/land pair and returns the worst ratios
            // found; only the first eight entries are printed, but the count must exceed 20 so a
            // near-empty audit cannot pass.
            var ok = PassiveTree.Loot.ItemAscension.Audit(out var worst, out var worstCap, lines);
            foreach (var line in lines.Take(8)) Line($"  info audit {line}");
            // The 1.001 limit gives float slack on a ratio that should be at most x1 at quality 1,
            // while top quality may reach x1.10.
            Ok(ok && lines.Count > 20 && worst <= 1.001f && worstCap <= 1.1f,
                $"brands raise weapons to their analogue: {lines.Count} weapon/land pairs, worst x{worst:0.000} at quality 1 (at most x1), x{worstCap:0.000} at top quality (at most x1.10)",
                ref bad);

            // the Flint axe becomes a Black Forest axe, and stays one
            var axe = Give(p, "AxeFlint");
            yield return W(0.2f);
            // If the axe cannot be given, one failure is counted and every later item check is
            // skipped, since they all sit in the else branch.
            if (axe == null)
            {
                Ok(false, "no AxeFlint", ref bad);
            }
            else
            {
                // Quality is forced to 3 so the later check can show that ascension resets it to
                // 1.
                axe.m_quality = 3;
                Rarity.Set(axe, ItemRarity.Magic);
                // The seeded Random(7) makes the rolled affix repeatable from run to run; the
                // affix, the red socket and Magic rarity give the item state that must survive
                // branding.
                LootRoller.AddAffix(axe, null, null, 0f, new System.Random(7), out _);
                ItemSockets.Add(axe, 'r');
                // The affix count, socket count and rarity are taken before the brand so the
                // values after it can be compared one for one.
                var affixes = GearEnvelope.Of(axe)?.Affixes.Count ?? 0;
                var sockets = ItemSockets.Count(axe);
                var rarity = Rarity.Of(axe);

                // Preview is read from the unbranded axe, so expect is the damage this one Apply
                // should produce and curve tells whether it came from the biome curve or the class
                // median.
                PassiveTree.Loot.ItemAscension.Preview("PT_BrandEikthyr", axe, out var expect, out _, out var curve);
                var branded = RuneActions.Apply("PT_BrandEikthyr", axe, out var said, out var why, null);
                var data = PassiveTree.Loot.ItemAscension.Of(axe);
                Ok(branded && data != null && data.Biome == Heightmap.Biome.BlackForest,
                    $"AxeFlint + Essence of Eikthyr: {branded} ({said ?? why}) -> {data?.Biome} (expected BlackForest)", ref bad);
                var deal = PassiveTree.Loot.ItemAscension.CombatDamage(axe.GetDamage(1, 0f));
                // A 0.6 tolerance covers rounding in the combat-damage sum, and the damage must
                // also beat the unbranded Base value so a no-op brand fails.
                Ok(Mathf.Abs(deal - expect) < 0.6f && deal > Base("AxeFlint"),
                    $"axe damage at quality 1: {deal:0.#} (was {Base("AxeFlint"):0.#}; expected {expect:0.#}, {(curve ? "biome curve" : "class median")})", ref bad);
                Ok(axe.m_quality == 1, $"quality after ascension: {axe.m_quality} (expected 1)", ref bad);
                Ok((GearEnvelope.Of(axe)?.Affixes.Count ?? 0) == affixes && affixes > 0 && ItemSockets.Count(axe) == sockets && Rarity.Of(axe) == rarity,
                    $"affixes {GearEnvelope.Of(axe)?.Affixes.Count}/{affixes}, sockets {ItemSockets.Count(axe)}/{sockets}, rarity {Rarity.Of(axe)}/{rarity} (kept)", ref bad);
                // The craft level must equal the Black Forest level exactly, while the envelope's
                // item level may sit at or above it.
                var level0 = CraftLevel.Of(axe);
                var envLevel = GearEnvelope.Of(axe)?.ItemLevel ?? -1;
                var eikthyr = BiomeLevels.Of(Heightmap.Biome.BlackForest);
                Ok(level0 == eikthyr && envLevel >= eikthyr,
                    $"item level {level0}, envelope {envLevel} (expected {eikthyr})", ref bad);
                // The check passes when Base still returns exactly 20 or stays below the branded
                // damage, which shows the brand changed only this item and not the shared prefab
                // data.
                Ok(Mathf.Approximately(Base("AxeFlint"), 20f) || Base("AxeFlint") < deal,
                    "the prefab's shared damage is untouched: " + Base("AxeFlint"), ref bad);

                // upgrade recipe: replica or borrow
                var recipe = PassiveTree.Loot.ItemAscension.UpgradeRecipe(axe);
                // The scan keeps the first recipe whose output matches the reference item, and a
                // later match replaces it only if enabled, so the result is the last enabled
                // match, or else the first match even if disabled.
                Recipe reference = null;
                foreach (var r in ObjectDB.instance.m_recipes)
                    if (r?.m_item != null && r.m_item.gameObject.name == data?.Ref && (reference == null || r.m_enabled)) reference = r;
                // Resources are compared in order at upgrade quality 2; the loop condition stops
                // at the first mismatch, leaving same false.
                var same = recipe != null && reference != null && recipe.m_resources.Length == reference.m_resources.Length;
                for (var i = 0; same && i < recipe.m_resources.Length; i++)
                    same = recipe.m_resources[i].m_resItem == reference.m_resources[i].m_resItem
                        && recipe.m_resources[i].GetAmount(2) == reference.m_resources[i].GetAmount(2);
                // Because same comes first and needs reference to be non-null, the later
                // dereferences of reference run only when a reference recipe was found; the output
                // must still be AxeFlint while the station and level match the reference's.
                Ok(same && recipe?.m_item?.gameObject.name == "AxeFlint"
                    && recipe.m_craftingStation?.m_name == reference.m_craftingStation?.m_name
                    && recipe.GetRequiredStationLevel(2) == reference.GetRequiredStationLevel(2)
                    && PassiveTree.Loot.ItemAscension.BaseBiome(data.Ref) == Heightmap.Biome.BlackForest,
                    $"upgrade recipe: reference {data?.Ref} ({(data == null || data.Ref == null ? "-" : $"{PassiveTree.Loot.ItemAscension.BaseBiome(data.Ref)}")}), station {recipe?.m_craftingStation?.m_name} level {recipe?.GetRequiredStationLevel(2)} (reference's {reference?.GetRequiredStationLevel(2)}), q2 cost: {(recipe != null ? string.Join(" ", Array.ConvertAll(recipe.m_resources, q => $"{q.m_resItem?.name}x{q.GetAmount(2)}")) : "-")}",
                    ref bad);

                // the second essence is refused without changing anything
                var again = RuneActions.Apply("PT_BrandElder", axe, out var refusal, out _, null);
                // The refusal must leave the biome at Black Forest, showing a second brand does
                // not overwrite the first.
                Ok(!again && PassiveTree.Loot.ItemAscension.Of(axe)?.Biome == Heightmap.Biome.BlackForest,
                    $"second essence (Elder) on the ascended axe: refused {!again} - {refusal}", ref bad);

                // Eikthyr is refused on these, and the rune is dimmed
                foreach (var name in new[] { "SwordSilver", "AxeBronze" })
                {
                    // Silver sword and bronze axe are used because their base biome rules out the
                    // Eikthyr brand.
                    var item = Give(p, name);
                    yield return W(0.1f);
                    if (item != null)
                    {
                        var check = RuneActions.Apply("PT_BrandEikthyr", item, out var msg, out _, null);
                        // CanApply is called only for its explanation text; the pass test needs
                        // Apply refused, no ascension data and CanTarget false, which is what dims
                        // the rune.
                        PassiveTree.Loot.ItemAscension.CanApply("PT_BrandEikthyr", item, out var explain);
                        Ok(!check && !PassiveTree.Loot.ItemAscension.Has(item) && !RuneActions.CanTarget("PT_BrandEikthyr", item),
                            $"Eikthyr on {name} ({PassiveTree.Loot.ItemAscension.BaseBiome(name)}): refused {!check}, dimmed - {explain}", ref bad);
                    }
                }

                // Elder raises the bronze axe to the Swamp
                {
                    // A fresh bronze axe is used so the Elder brand starts from unbranded data.
                    var bronze = Give(p, "AxeBronze");
                    yield return W(0.1f);
                    if (bronze != null)
                    {
                        var ran = RuneActions.Apply("PT_BrandElder", bronze, out var used, out _, null);
                        var applied = ran && PassiveTree.Loot.ItemAscension.Of(bronze)?.Biome == Heightmap.Biome.Swamp;
                        // Success needs both the Swamp biome on the item and quality-1 damage
                        // above the unbranded base.
                        Ok(applied && PassiveTree.Loot.ItemAscension.CombatDamage(bronze.GetDamage(1, 0f)) > Base("AxeBronze"),
                            $"AxeBronze + Elder: {ran} ({used}) -> {PassiveTree.Loot.ItemAscension.Of(bronze)?.Biome}, damage {Base("AxeBronze"):0.#} -> {PassiveTree.Loot.ItemAscension.CombatDamage(bronze.GetDamage(1, 0f)):0.#}, upgrade by {PassiveTree.Loot.ItemAscension.Of(bronze)?.Ref}", ref bad);
                    }
                }

                // Bonemass: sword damage uses the curve, the tooltip reads the envelope
                var sword = Give(p, "SwordIron");
                yield return W(0.1f);
                {
                    if (sword == null)
                    {
                        Ok(false, "no SwordIron", ref bad);
                    }
                    else
                    {
                        // As with the axe, the preview is read before Apply so fixedWant is the
                        // target of this brand.
                        PassiveTree.Loot.ItemAscension.Preview("PT_BrandBonemass", sword, out var fixedWant, out _, out var curve2);
                        var applied = RuneActions.Apply("PT_BrandBonemass", sword, out var swWhy, out _, null);
                        float after = PassiveTree.Loot.ItemAscension.CombatDamage(sword.GetDamage(1, 0f));
                        Ok(applied && PassiveTree.Loot.ItemAscension.Of(sword)?.Biome == Heightmap.Biome.Mountain
                            && Mathf.Abs(after - fixedWant) < 0.6f && after > Base("SwordIron"),
                            $"SwordIron + Bonemass: {applied} ({swWhy}) -> {PassiveTree.Loot.ItemAscension.Of(sword)?.Biome}, damage {Base("SwordIron"):0.#} -> {after:0.#} ({(curve2 ? "biome curve" : "class median")}; upgrade by {PassiveTree.Loot.ItemAscension.Of(sword)?.Ref})",
                            ref bad);

                        // Stats are recomputed and the wait lets them settle before the tooltip
                        // and the hit calculator read them.
                        Progress.Current?.RecomputeStats();
                        yield return W(0.2f);

                        // the tooltip's damage rows are the honest numbers, and the rune's line is there
                        var probe = PassiveTree.UI.ItemTooltip.DamageProbe(sword);
                        var hitDamage = sword.GetDamage();
                        // The first "slash" number in the tooltip probe is parsed; a missing match
                        // gives -1, which can never equal the rounded slash damage, so the check
                        // fails.
                        var m = System.Text.RegularExpressions.Regex.Match(probe, @"slash (\d+)");
                        var shown = m.Success ? int.Parse(m.Groups[1].Value) : -1;
                        var preview = Preview.Typed(sword, PassiveTree.Progress.Current?.Stats, null);
                        // The instance's slash must exceed the prefab's shared slash, and the hit
                        // calculator may not fall more than 0.5 below the GetDamage value the
                        // tooltip shows.
                        Ok(shown == Mathf.RoundToInt(hitDamage.m_slash) && hitDamage.m_slash > sword.m_shared.m_damages.m_slash
                            && preview.m_slash >= hitDamage.m_slash - 0.5f,
                            $"tooltip '{probe}': slash {shown}, hit base (GetDamage) {hitDamage.m_slash:0.#}, prefab {sword.m_shared.m_damages.m_slash:0.#}, hit calculator {preview.m_slash:0.#}", ref bad);
                        var tipLines = PassiveTree.UI.ItemTooltip.ImplicitProbe(sword);
                        var want = PassiveTree.Loot.ItemAscension.Line(sword);
                        // The rune's own tooltip line must appear inside one of the implicit rows;
                        // a null line fails the check.
                        Ok(want != null && tipLines.Exists(l => l.Contains(want)),
                            $"tooltip line: '{want}' in [{string.Join(" | ", tipLines)}]", ref bad);
                        // Durability is only printed, not checked.
                        Line($"  sword durability {sword.GetMaxDurability(1):0} (prefab {sword.m_shared.m_maxDurability:0})");
                    }
                }

                // Elder on the buckler raises its block power and gives it an upgrade recipe
                var buckler = Give(p, "ShieldBronzeBuckler");
                yield return W(0.1f);
                if (buckler != null)
                {
                    // Block power is read at quality 1 both before and after Apply, so the two
                    // values differ only by the brand.
                    var b0 = buckler.GetBaseBlockPower(1);
                    var applied = RuneActions.Apply("PT_BrandElder", buckler, out var used, out _, null);
                    var b1 = buckler.GetBaseBlockPower(1);
                    // The buckler must also gain an upgrade recipe, so a shield gets the same
                    // recipe treatment as a weapon.
                    Ok(applied && b1 > b0 && PassiveTree.Loot.ItemAscension.UpgradeRecipe(buckler) != null,
                        $"ShieldBronzeBuckler + Elder: {applied} ({used}), block {b0:0.#} -> {b1:0.#}, deflection {buckler.GetDeflectionForce(1):0.#}, upgrade by {PassiveTree.Loot.ItemAscension.Of(buckler)?.Ref}", ref bad);
                }
                else Ok(false, "no ShieldBronzeBuckler", ref bad);

                // Queen on a Meadows axe jumps it to the Ashlands reference, the chop stays
                var second = Give(p, "AxeFlint");
                yield return W(0.1f);
                {
                    if (second != null)
                    {
                        // These readings use GetDamage with no arguments, unlike the quality-1
                        // calls elsewhere, and are taken before the brand.
                        float preHit = PassiveTree.Loot.ItemAscension.CombatDamage(second.GetDamage());
                        var preChop = second.GetDamage().m_chop;
                        // The Ashlands reference is computed before the brand, giving the target
                        // the Queen brand must reach from a Meadows axe in one jump.
                        PassiveTree.Loot.ItemAscension.Reference(second, Heightmap.Biome.AshLands, out var want2, out _, out _);
                        var ran = RuneActions.Apply("PT_BrandQueen", second, out var used, out _, null);
                        float post = PassiveTree.Loot.ItemAscension.CombatDamage(second.GetDamage());
                        var postChop = second.GetDamage().m_chop;
                        // Besides matching the reference within 0.6 and exceeding 100, the chop
                        // value must stay equal, so the jump leaves tool damage alone.
                        Ok(ran && Mathf.Abs(post - want2) < 0.6f && post > 100f && second.m_quality == 1 && Mathf.Approximately(preChop, postChop),
                            $"AxeFlint + Queen (Meadows -> AshLands jump): {ran} ({used}), damage {preHit:0.#} -> {post:0.#} (Ashlands 1h axe reference {want2:0.#}), chop {preChop:0.#} -> {postChop:0.#} (kept), quality {second.m_quality}",
                            ref bad);
                    }
                    else Ok(false, "no second AxeFlint", ref bad);
                }

                // the fire staff follows the biome curve too
                var staff = Give(p, "StaffFireball");
                yield return W(0.1f);
                {
                    if (staff != null)
                    {
                        // The staff's damage is read at quality 1 before branding for the ratio in
                        // the report.
                        var pre = PassiveTree.Loot.ItemAscension.CombatDamage(staff.GetDamage(1, 0f));
                        PassiveTree.Loot.ItemAscension.Preview("PT_BrandQueen", staff, out var want3, out _, out var curve3);
                        var ran = RuneActions.Apply("PT_BrandQueen", staff, out var used, out _, null);
                        var post = PassiveTree.Loot.ItemAscension.CombatDamage(staff.GetDamage(1, 0f));
                        // curve3 must be true, so a staff that fell back to the class median would
                        // fail; Max(1, pre) in the report keeps the ratio from dividing by zero.
                        Ok(ran && curve3 && post > pre && Mathf.Abs(post - want3) < 0.6f,
                            $"StaffFireball + Queen: {ran} ({used}) -> {PassiveTree.Loot.ItemAscension.Of(staff)?.Biome}, damage {pre:0.#} -> {post:0.#} (biome curve x{(post / Mathf.Max(1f, pre)):0.###})", ref bad);
                    }
                }

                // the sceptre takes the biome curve, its per-level damage too
                var rod = Give(p, "PT_SceptrePious");
                yield return W(0.1f);
                {
                    if (rod != null)
                    {
                        var pre = PassiveTree.Loot.ItemAscension.CombatDamage(rod.GetDamage(1, 0f));
                        // The per-level damage comes from the shared prefab before branding, and
                        // after branding it is the quality-2 damage minus the quality-1 damage.
                        var preLevel = PassiveTree.Loot.ItemAscension.CombatDamage(rod.m_shared.m_damagesPerLevel);
                        PassiveTree.Loot.ItemAscension.Preview("PT_BrandEikthyr", rod, out var want4, out _, out var curve4);
                        var ran = RuneActions.Apply("PT_BrandEikthyr", rod, out var used, out _, null);
                        var post = PassiveTree.Loot.ItemAscension.CombatDamage(rod.GetDamage(1, 0f));
                        var postLevel = PassiveTree.Loot.ItemAscension.CombatDamage(rod.GetDamage(2, 0f));
                        // When the prefab had per-level damage the branded step must be larger;
                        // e.g. with 5 per level and 40 at quality 1, quality 2 must exceed 45.01.
                        // A prefab with none skips this part.
                        Ok(ran && curve4 && post > pre && Mathf.Abs(post - want4) < 0.6f
                            && (preLevel <= 0f || (postLevel - post) > preLevel + 0.01f),
                            $"PT_SceptrePious ({PassiveTree.Loot.ItemAscension.BaseBiome("PT_SceptrePious")}) + Eikthyr: {ran} ({used}) -> {PassiveTree.Loot.ItemAscension.Of(rod)?.Biome}, damage {pre:0.#} -> {post:0.#}, per level {preLevel:0.#} -> {postLevel - post:0.#} (biome curve), upgrade by {PassiveTree.Loot.ItemAscension.Of(rod)?.Ref}",
                            ref bad);
                    }
                }

                // Both staves are given together, so one wait covers both and the Grave Call staff
                // can serve as the unbranded ceiling.
                var boneStaff = Give(p, "PT_StaffBoneCall");
                var graveStaff = Give(p, "PT_StaffGraveCall");
                yield return W(0.1f);
                {
                    if (boneStaff != null && graveStaff != null)
                    {
                        // the Bone Call staff up one biome: thrall health and damage step up,
                        // reserve and life stay
                        var st = Progress.Current?.Stats;
                        // The sheet is read before and after the brand with the same stats object,
                        // so only the brand can change it.
                        var baseSheet = StarterStaves.SheetOf(boneStaff, st);
                        var applied = RuneActions.Apply("PT_BrandEikthyr", boneStaff, out var used, out _, null);
                        var ascSheet = StarterStaves.SheetOf(boneStaff, st);
                        var graveSheet = StarterStaves.SheetOf(graveStaff, st);
                        // the thrall is a minion, so its step is the minion curve
                        var factor = EnemyDifficulty.MinionStageFactor(EnemyDifficulty.Stage.BlackForest)
                            / Mathf.Max(0.01f, EnemyDifficulty.MinionStageFactor(EnemyDifficulty.Stage.Meadows));
                        var stepped = applied && baseSheet != null && ascSheet != null
                            && Mathf.Abs(ascSheet.Health - baseSheet.Health * factor) < 0.5f
                            && Mathf.Abs(ascSheet.Damage - baseSheet.Damage * factor) < 0.5f
                            && Mathf.Abs(ascSheet.Reserve - baseSheet.Reserve) < 0.01f
                            && Mathf.Abs(ascSheet.Life - baseSheet.Life) < 0.01f;
                        // Reserve and life must be unchanged while health and damage scale by the
                        // factor.
                        Ok(stepped, $"Bone Call + Eikthyr: {applied} ({used}), thrall health {baseSheet?.Health:0.#} -> {ascSheet?.Health:0.#}, damage {baseSheet?.Damage:0.#} -> {ascSheet?.Damage:0.#} (step x{factor:0.###}), reserve {baseSheet?.Reserve:0.#} -> {ascSheet?.Reserve:0.#}, life {ascSheet?.Life:0}", ref bad);
                        // and the ascended Bone thrall sits under the plain Grave thrall
                        Ok(ascSheet != null && graveSheet != null && ascSheet.Health < graveSheet.Health,
                            $"ascended Bone Call thrall {ascSheet?.Health:0.#} health stays below the Grave Call thrall {graveSheet?.Health:0.#}", ref bad);

                        // the summoned thrall lands on the Black Forest stage
                        Rows(new Mod(Stat.MaxEitrFlat, 500f) { Form = Form.Flat });
                        // The flat 500 max-eitr row, the wait and the food recompute raise the
                        // eitr pool before it is filled, so the summon's cost cannot block it.
                        yield return W(0.5f);
                        Effects.RecomputeFood(p);
                        p.AddEitr(99999f); p.AddStamina(999f);
                        yield return W(0.2f);
                        var ahead = p.transform.forward;
                        Character minion = null;
                        var called = false;
                        var seconds = 0f;
                        // The loop ends after at most twenty 0.25 steps; Summon is tried once,
                        // with eitr refilled just before, and later passes only wait for a minion
                        // to appear.
                        while (seconds < 5f && minion == null)
                        {
                            // The minion is placed three units in front of the player, and the
                            // branded boneStaff is passed so its ascension can set the stage.
                            if (!called) { p.AddEitr(99999f); called = StarterStaves.Summon(p, StarterStaves.CallOf("PT_StaffBoneCall"), 1, p.transform.position + ahead * 3f, out minion, false, 1, boneStaff, -1f); }
                            if (minion == null) yield return W(0.25f);
                            seconds += 0.25f;
                        }
                        // ArenaBumpsMax is waited before reading the stage, giving the spawn time
                        // to settle.
                        yield return W(ArenaBumpsMax);
                        Line($"  summon: called {called}, eitr {p.GetEitr():0}/{p.GetMaxEitr():0}");
                        Ok(minion != null && EnemyDifficulty.MinionStageOf(minion) == EnemyDifficulty.Stage.BlackForest,
                            "summoned thrall stage: " + (minion != null ? EnemyDifficulty.MinionStageOf(minion).ToString() : "-") + " (expected BlackForest)", ref bad);
                        // The minion is removed through ZNetScene and the eitr row dropped so
                        // neither carries into later checks.
                        if (minion != null) ZNetScene.instance.Destroy(minion.gameObject);
                        Rows(Array.Empty<Mod>());
                        minion = null;
                    }
                    else Ok(false, "no Bone/Grave Call staff", ref bad);
                }

                // the shield staff is no target for a brand
                var block = Give(p, "StaffShield");
                yield return W(0.1f);
                {
                    // Only eligibility is checked here; no rune is applied to the shield staff.
                    if (block != null) Ok(!RuneActions.CanTarget("PT_BrandEikthyr", block), "StaffShield is not eligible", ref bad);

                    // Essence of Frost still adds a property to a mace, and does not ascend it
                    var mace = Give(p, "MaceIron");
                    yield return W(0.1f);
                    if (mace != null)
                    {
                        // The mace is fresh, so exactly one affix afterwards means the essence
                        // added one property, and Has being false shows it did not ascend the
                        // item.
                        var tuned = RuneActions.Apply("PT_EssenceOfFrost", mace, out var frostMsg, out _, null);
                        Ok(tuned && (GearEnvelope.Of(mace)?.Affixes.Count ?? 0) == 1 && !PassiveTree.Loot.ItemAscension.Has(mace),
                            $"Essence of Frost still adds a property: {tuned} ({frostMsg})", ref bad);
                    }
                }
            }

            // Cleanup runs on both paths, including when the first axe was missing.
            Clear(p);
            Rows(Array.Empty<Mod>());
            // The summary reads OK only when no Ok call counted a failure.
            Line("  ascend1026: " + (bad == 0 ? "OK" : $"{bad} problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
