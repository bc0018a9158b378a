/*
 * These coroutine steps and helpers check the gear add-on from inside a running game. Boss scroll
 * stages and the tiers they open are checked first, then an item carved under an older recipe that
 * must keep its numbers, then a chest row that only holds while unhurt and a cape row against
 * projectiles, read before and after a hit. Other steps place encounter marks and photograph both
 * map modes, check the endurance wording, check which items carry the endurance-threshold rows,
 * and provide helpers that place, locate, count and despawn things. The encounter and endurance
 * steps reset a failure counter (acBad or t.bad) first and report its total at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator BossLadderStep(Player p, Action<bool, string> Check)
        {
            var inv = p.GetInventory();
            // The first checks below expect learning to succeed and land on the lowest stage, so
            // the boss knowledge on this player has to start from nothing.
            Enchants.Forget(p);

            // Boss ladder: the stage of a boss's scroll decides which enchant tiers it opens.
            var rowI = Enchants.RowOf("eikthyr.physical-as-extra-lightning");
            // Learning at Stage.None must succeed and be stored as Faded; tier index 0 (T1) then
            // opens and index 1 (T2) stays shut.
            Check(Enchants.LearnBoss(p, "Eikthyr", Loot.BossEssences.Stage.None)
                    && Enchants.BossStage(p, "Eikthyr") == Loot.BossEssences.Stage.Faded
                    && Enchants.Open(p, rowI, 0) && !Enchants.Open(p, rowI, 1),
                "Eikthyr's lowest scroll (Faded) opens T1 only");
            // With only a Faded scroll known, stage 1 and the plain stageless id both read as
            // known while stage 3 does not.
            Check(EnchantLoot.Known(p, "boss:Eikthyr:1") && !EnchantLoot.Known(p, "boss:Eikthyr:3")
                    && EnchantLoot.Known(p, "boss:Eikthyr"),
                "a Faded reader takes a Raging scroll again, never another Faded one; an old scroll without a stage counts as the lowest");
            // The later LearnBoss with Smouldering must return false, because Raging is already
            // held and a lower stage changes nothing.
            Check(Enchants.LearnBoss(p, "Eikthyr", Loot.BossEssences.Stage.Raging)
                    && Enchants.Open(p, rowI, 2) && !Enchants.Open(p, rowI, 3)
                    && !Enchants.LearnBoss(p, "Eikthyr", Loot.BossEssences.Stage.Smouldering),
                "Raging opens up to T3; a lower stage adds nothing");
            // Asking for Faded on this boss still records Undying, so this boss has a floor above
            // the lowest stage.
            Check(Enchants.LearnBoss(p, "FrozenKing_p3", Loot.BossEssences.Stage.Faded)
                    && Enchants.BossStage(p, "FrozenKing_p3") == Loot.BossEssences.Stage.Undying,
                "Kall's scroll is Undying at the least (his essence lives in the Deep North)");
            // Level 1 maps to Faded and level 300 to Undying.
            Check(Enchants.StageOf("Eikthyr", 1) == Loot.BossEssences.Stage.Faded
                    && Enchants.StageOf("Eikthyr", 300) == Loot.BossEssences.Stage.Undying,
                "a boss's scroll stage follows its level");

            // Rev versioning: a gear item keeps the recipe its affix was carved with instead of borrowing today's.
            {
                // The recipe version (Rev) of an affix stays pinned to the item through a refresh.
                var it = RcFresh("SwordIron");
                inv.AddItem(it);
                Enchants.LearnBoss(p, "Eikthyr", Loot.BossEssences.Stage.Undying);
                // Tier index 3 is T4; the boss was raised to Undying just above so that tier is
                // open.
                Enchants.Apply(p, it, rowI, 3, new System.Random(31), out _);
                var env = GearEnvelope.Of(it);
                var aff = env.Affixes.First(x => x.Def == rowI.Id);
                // The affix is rewritten to look old: rev 1, tier T5 and a roll of 20, with Value
                // kept as the roll times the row's scale so both fields agree.
                aff.Rev = 1;     // forged under the old table
                aff.Tier = "T5"; // pins the old tier's 20-roll under the rev gate
                aff.Mods[0].Rolled = 20f;
                aff.Mods[0].Value = 20f * rowI.Def.Mods[0].Scale;
                env.Extensions[1] = null;
                env.Write(it);
                it.m_customData["pt.born"] = "2";
                // After the refresh the affix must still hold rev 1 and the 20 roll, and its
                // Definition must be the rev-1 recipe whose T5 tops out at 20.
                AffixRefresh.Refresh(it);
                aff = GearEnvelope.Of(it).Affixes.First(x => x.Def == rowI.Id);
                var rowDef = aff.Definition;
                Check(aff.Rev == 1 && Mathf.Abs(aff.Mods[0].Rolled - 20f) < 0.01f
                        && rowDef != null && rowDef.Rev == 1 && Mathf.Abs(rowDef.Tier("T5").Max - 20f) < 0.01f
                        && Enchants.Of(it)?.Item1 == rowI.Id,
                    $"an old Eikthyr T5 on a one-handed sword keeps {aff.Mods[0].Rolled} (expected 20) and reads its own recipe (rev {rowDef?.Rev}, T5 up to {rowDef?.Tier("T5")?.Max})");

                // Worn, the gear layer adds that carried 20 to every hit: 100 slashing in, +20 lightning out.
                p.EquipItem(it, false);
                yield return W(0.4f);
                // The stats come from what the player wears, so the equip above has to take effect
                // before this read.
                var worn = new StatSet();
                PassiveTree.Loot.GearEvaluator.AddStats(worn, p);
                var hurt = new HitData.DamageTypes { m_slash = 100f };
                // Conversion turns the carried 20 into added lightning: 100 slashing in should
                // give 20 lightning, within 0.01.
                Conversion.Hit(ref hurt, worn);
                Check(Mathf.Abs(hurt.m_lightning - 20f) < 0.01f,
                    $"worn, it still adds {hurt.m_lightning:0.##} lightning to a 100 slashing hit (expected 20)");
                // Unequipping comes before removal so the player is not left wearing an item that
                // has left the bag.
                p.UnequipItem(it, false);
                inv.RemoveItem(it);
            }

            // The converse: a new apply reads today's table and lands today's rev on the item.
            {
                var it = RcFresh("SwordIron");
                inv.AddItem(it);
                // Nothing is rewritten here, so the affix should carry the row's current Rev and a
                // current roll.
                bool ok = Enchants.Apply(p, it, rowI, 3, new System.Random(32), out var why2);
                var got = GearEnvelope.Of(it).Affixes.FirstOrDefault(x => x.Def == rowI.Id);
                // Current T4 is 4.8 to 6.4 times 0.7, which is 3.36 to 4.48; the 4.59 bound leaves
                // slack above that and still rules out the old 20.
                Check(ok && got != null && got.Rev == rowI.Def.Rev && got.Mods[0].Rolled <= 4.59f,
                    $"a new enchanting takes today's numbers: {got?.Mods[0].Rolled} (T4 4.8-6.4 x0.7, rev {got?.Rev}) {why2}");
                inv.RemoveItem(it);
            }

            // Recovery: at most 40% of one damage type comes back.
            Check(Mathf.Abs(Tunables.Of("recoup.cap") - 0.4f) < 0.001f,
                $"recovered damage: at most {Tunables.Of("recoup.cap")} of one damage type comes back");

            // The Reflection's rows: one on a chest that holds while unhurt, one on a cape against projectiles.
            Enchants.LearnBoss(p, "PoV_MirrorBoss", Loot.BossEssences.Stage.Undying);
            var rowU = Enchants.RowOf("reflection.unhurt-damage-taken");
            var rowP = Enchants.RowOf("reflection.projectile-damage-taken");
            // The chest row's first mod must have exactly one gate and that gate must be negated,
            // which is what makes the row hold only while the condition is absent.
            Check(rowU != null && rowP != null && rowU.Def.Mods[0].HasShape && rowU.Def.Mods[0].Shape.Gates.Length == 1
                    && rowU.Def.Mods[0].Shape.Gates[0].Not,
                $"the Reflection's chest row: {(rowU != null ? EnchantLoot.RowName(rowU) : "missing")} / cape: {(rowP != null ? EnchantLoot.RowName(rowP) : "missing")}");
            // Without both rows the rest would dereference null, so the step ends here.
            if (rowU == null || rowP == null) { yield break; }
            var chest = RcFresh("ArmorIronChest");
            var cape = RcFresh("CapeDeerHide");
            inv.AddItem(chest);
            inv.AddItem(cape);
            // The single & runs both applies even when the first fails, so the cape is always
            // enchanted and both reasons are kept.
            bool applied = Enchants.Apply(p, chest, rowU, 3, new System.Random(21), out var whyU)
                         & Enchants.Apply(p, cape, rowP, 3, new System.Random(22), out var whyP);
            float vU = EV(chest) / 100f, vP = EV(cape) / 100f;
            // Chest T4 is -20..-25 times 1.5, so -0.30..-0.375; the cape has no multiplier, so
            // -0.10..-0.13.
            Check(applied && vU <= -0.30f && vU >= -0.38f && vP <= -0.10f && vP >= -0.13f,
                $"T4 on chest {vU:0.###} (-20..-25 x1.5), on cape {vP:0.###} (-10..-13) ({whyU}{whyP})");
            // These baselines are taken before anything is worn, so each later difference counts
            // only the two items.
            float mel0 = TakenPctOf(Subject.Melee), proj0 = TakenPctOf(Subject.Projectile);
            p.EquipItem(chest, false);
            p.EquipItem(cape, false);
            yield return W(1.0f);
            float dM = TakenPctOf(Subject.Melee) - mel0, dP = TakenPctOf(Subject.Projectile) - proj0;
            // Melee gets only the chest row, while projectiles get both; for example -0.33 and
            // -0.11 should give a projectile difference of -0.44.
            Check(Mathf.Abs(dM - vU) < 0.001f && Mathf.Abs(dP - (vU + vP)) < 0.001f,
                $"unhurt: melee {dM:0.###} (expected {vU:0.###}), projectiles {dP:0.###} (expected {vU + vP:0.###})");
            // The ranged hit carries no attacker and the other carries the player, which is what
            // separates the two subjects.
            Check(Effects.IncomingChips(new HitData { m_ranged = true }, null).Fits(Subject.Projectile)
                    && Effects.IncomingChips(new HitData(), p).Fits(Subject.Melee),
                "a ranged hit reads as a projectile, a hit by a creature as melee");
            // Just hit: only the cape's projectile row stands.
            Events.Mark(Trigger.WasHit);
            yield return W(1.0f);
            float dUnhurt = TakenPctOf(Subject.Melee) - mel0, dHurt = TakenPctOf(Subject.Projectile) - proj0;
            // After the hit the chest row must drop to zero while the projectile difference falls
            // to the cape's value alone.
            Check(Mathf.Abs(dUnhurt) < 0.001f && Mathf.Abs(dHurt - vP) < 0.001f,
                $"just hit: melee {dUnhurt:0.###} (expected 0), projectiles {dHurt:0.###} (expected {vP:0.###})");
            // 4 more seconds without a hit: the chest row is back.
            yield return W(4.5f);
            float dBack = TakenPctOf(Subject.Melee) - mel0;
            // The wait above is 4.5 s, a little past the 4 s in the message, so the check passes
            // as long as the unhurt state comes back within that time.
            Check(Mathf.Abs(dBack - vU) < 0.001f, $"4 s later without a hit the chest row is back: {dBack:0.###}");
            p.UnequipItem(chest, false);
            p.UnequipItem(cape, false);
            inv.RemoveItem(chest);
            inv.RemoveItem(cape);
        }

        // The implicit's description says Endurance, not Steadfast — in the game's own row and in the mechanic's.
        private static IEnumerator Endurance1203Step(Player p)
        {
            ErrStart();
            acBad = 0;
            // The format fills the game's own implicit line with 12; if the id is missing, the "?"
            // fallback contains neither word and the check fails.
            string asset = string.Format(L.Id("implicit.base-steadfast", "?"), 12);
            Ac(asset.ToLowerInvariant().Contains("endurance") && !asset.ToLowerInvariant().Contains("steadfast"),
                "the implicit's line in the game: " + asset);
            // 0.12 as an increased mod is the same amount as the 12 above, here described by the
            // mechanic's own text.
            string mech = StatText.DescribeMod(new Mod(Stat.SteadfastReductionPct, 0.12f) { Form = Form.Inc });
            Ac(!mech.ToLowerInvariant().Contains("steadfast"), "the mechanic's own row: " + mech);
            Line("  endurance1203: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            // The body contains no wait, so the whole step runs on the first MoveNext.
            yield break;
        }

        // The endurance-threshold rows are tiered, and the Bonemass essence and scroll share the pool.
        private static IEnumerator Endurance1209Step(Player p)
        {
            var t = new Endurance1209Scope();
            ErrStart();
            // t.bad counts failures, and the final line reports OK only when it is still 0.
            t.bad = 0;
            LootCatalog.Ensure();     // builds the real def list before the first catalogue read
            t.levels = new[] { 10, 80, 200, 330 };
            // Each prefab is paired with the multiplier its tags should give both endurance rows:
            // 1.5 for the chest and tower shield, 1.0 for the helmet and banded shield, 0.7 for
            // the legs.
            var mults = new[] { ("ArmorIronChest", 1.5f), ("HelmetIron", 1.0f), ("ArmorIronLegs", 0.7f),
                ("ShieldIronTower", 1.5f), ("ShieldBanded", 1.0f) };
            foreach (var (prefab, mult) in mults)
            {
                var it = FreshItemOrNull(prefab);
                if (it == null) { Line($"  {prefab}: SKIP, no prefab"); continue; }
                var tg = ItemTags.Of(it);
                var rows = t.RollableAffixes(it);
                var flat = rows.Where(IsFlatThresholdRow).ToList();
                var inc = rows.Where(IsIncThresholdRow).ToList();
                // Each armour piece must have the def.armour tag and exactly one flat row and one
                // increased row; the weight and multiplier checks below run only when that count
                // is met.
                t.Verify(tg.Has("def.armour") && flat.Count == 1 && inc.Count == 1,
                    $"{prefab}: def.armour {tg.Has("def.armour")}, +N rows [{string.Join(AgComma, flat.Select(d => d.Id))}], increased rows [{string.Join(AgComma, inc.Select(d => d.Id))}]");
                if (flat.Count == 1) { t.Verify(flat[0].Weight >= 300f && Mathf.Approximately(LootRoller.MultFor(flat[0], tg), mult), $"{prefab}: +N weight {flat[0].Weight}, x{LootRoller.MultFor(flat[0], tg)} (want x{mult})"); }
                if (inc.Count == 1) { t.Verify(inc[0].Weight >= 150f && Mathf.Approximately(LootRoller.MultFor(inc[0], tg), mult), $"{prefab}: increased weight {inc[0].Weight}, x{LootRoller.MultFor(inc[0], tg)} (want x{mult})"); }
            }
            var top = LootCatalog.Affixes.FirstOrDefault(d => d.Id == "tree.steadfastthresholdflat-flat.a0")?.Tier("T8");
            // The top flat tier, T8, must span 70 to 82; a missing row or tier fails the check
            // rather than throwing.
            t.Verify(top != null && Mathf.Approximately(top.Min, 70f) && Mathf.Approximately(top.Max, 82f), $"+N T8 {top?.Min}-{top?.Max} (want 70-82)");
            foreach (var prefab in new[] { "CapeLox", "ShieldBronzeBuckler", "PT_Ring_Physical", "PT_BeltMeadows" })
            {
                var it = FreshItemOrNull(prefab);
                if (it == null) { Line($"  {prefab}: SKIP, no prefab"); continue; }
                // For these items any row matching either filter is a failure, and its ids are
                // listed in the message.
                var bad = t.RollableAffixes(it).Where(d => IsFlatThresholdRow(d) || IsIncThresholdRow(d)).Select(d => d.Id).ToList();
                t.Verify(bad.Count == 0, prefab + ": no endurance threshold rows in its pool (" + string.Join(AgComma, bad) + ")");
            }
            LootCatalog.AffixDef essenceRow = null;
            // A missing pool or a null pool entry both leave essenceRow null, which fails the
            // check below.
            if (BossEssences.Pools.TryGetValue("PT_EssenceOfBonemass", out var pool) && pool != null) { essenceRow = pool.FirstOrDefault(d => d.Id == "essence.bonemass.jewellery-steadfast-threshold"); }
            var scroll = Enchants.RowOf("bonemass.steadfast-threshold");
            t.Verify(essenceRow != null && scroll != null && scroll.Boss != null, $"Bonemass essence row {essenceRow != null}, scroll row {scroll != null} (boss {scroll?.Boss})");
            // The first ObjectDB item that Trinkets.Is accepts becomes the trinket case; if none
            // exists, its name is null and that case is skipped.
            var cape = ObjectDB.instance.m_items.Select(go => go != null ? go.GetComponent<ItemDrop>() : null)
                .FirstOrDefault(d => d != null && Trinkets.Is(d.m_itemData));
            // Ring and belt should accept both the essence row and the scroll row, while the iron
            // chest and the trinket should accept neither.
            foreach (var (prefab, exp) in new[] { ("PT_Ring_Physical", true), ("PT_BeltMeadows", true), ("ArmorIronChest", false), (cape?.name, false) })
            {
                var it = prefab != null ? FreshItemOrNull(prefab) : null;
                if (it == null) { Line($"  {prefab}: SKIP, no prefab"); continue; }
                var tg = ItemTags.Of(it);
                // Both fit results must equal the expectation; if a row is missing, its result is
                // false, which only passes where false is expected.
                bool eOk = essenceRow != null && essenceRow.FitsTags(tg), sOk = scroll != null && scroll.Def.FitsTags(tg);
                t.Verify(eOk == exp && sOk == exp, $"{prefab}: Bonemass essence {eOk}, scroll {sOk} (want {exp}), x{(essenceRow != null ? LootRoller.MultFor(essenceRow, tg) : 0f)}");
            }
            Line("  errors: " + ErrStop());
            Line(t.bad == 0 ? "  endurance1209: OK" : $"  endurance1209: {t.bad} FAIL");
            yield return null;
        }

        // Scope of Endurance1209Step: its failure count and the item levels whose pools it reads.
        private sealed class Endurance1209Scope
        {
            public int bad;
            public int[] levels;

            // Every affix that can roll on the item at one of the levels.
            internal List<LootCatalog.AffixDef> RollableAffixes(ItemDrop.ItemData it)
            {
                ItemTags tags = ItemTags.Of(it);
                return LootCatalog.Affixes.Where(d => d.Weight > 0 && levels.Any(l => d.Fits(tags, l))).ToList();
            }

            internal void Verify(bool ok, string text) { if (!ok) { bad++; } Line("  " + text + (ok ? "" : "  ! FAIL")); }
        }

        // The player's damage taken for hits of one kind.
        private static float TakenPctOf(Subject s) => Progress.Current.Stats.Get(Stat.DamageTakenPct, Subjects.Of(s));

        // A fresh item of the prefab, or null when there is no such prefab.
        private static ItemDrop.ItemData FreshItemOrNull(string prefab) => ObjectDB.instance.GetItemPrefab(prefab) != null ? RcFresh(prefab) : null;

        // An endurance-threshold row: +N, or increased.
        private static bool IsFlatThresholdRow(LootCatalog.AffixDef d) => d.Mods.Any(m => m.Stat == Stat.SteadfastThresholdFlat && m.Form == Form.Flat);
        private static bool IsIncThresholdRow(LootCatalog.AffixDef d) => d.Mods.Any(m => m.Stat == Stat.SteadfastThresholdFlat && m.Form == Form.Inc);

        // Writes a tuning knob's config entry, if it has one.
        private static void Knob0(ModifierTuning.Knob k, float v) { if (k.Entry != null) { k.Entry.Value = v; } }

        // Harmony prefix: returning false skips the original method.
        private static bool KeepEpicTestTooltip() { return false; }

        // Harmony prefix: forces the result to false and skips the original method.
        private static bool NoBuildOff(ref bool __result) { __result = false; return false; }

        // Logs one check, counting failures in elBad.
        private static void ElCheck(bool ok, string text) { if (!ok) { elBad++; } Line("  " + text + (ok ? "" : "  ! FAIL")); }
    }
}
