/*
 * Self-test coroutine for the PT_SceptrePious sceptre, run step by step with yields for arena
 * travel, wielding and waits. It checks the frozen base damage and quality growth, then upgrades
 * toward one target per biome, save/load round trips, older stamped items and a real swing's
 * damage split. Each check goes through Ok with the shared bad counter. Every shared table entry
 * and progress set it changes is put back in finally blocks before the summary is printed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using PassiveTree.Loot;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// bad is passed by ref to every Ok call and printed at the end, where zero means OK.
    /// </summary>
    static IEnumerator SceptreBalanceStep(Player p)
    {
        ErrStart();
        int bad = 0;
        Clear(p);
        Rows();
        p.SetGodMode(true);
        yield return ToArena(p);
        ItemDrop.ItemData raw = GiveRaw(p, "PT_SceptrePious");
        ItemBaseRolls.Stamp(raw, false);
        // The stamped base must give 20 at quality 1 and 38 at quality 4, which is 6 per quality
        // level.
        bool normal = Mathf.Abs(raw.GetDamage(1, 0f).GetTotalDamage() - 20f) < .001f
            && Mathf.Abs(raw.GetDamage(4, 0f).GetTotalDamage() - 38f) < .001f;
        Ok(normal, "new base: q1=" + raw.GetDamage(1, 0f).GetTotalDamage() + ", q4=" + raw.GetDamage(4, 0f).GetTotalDamage() + "; native flint spear 20 / 38", ref bad);
        // GroupBy on the biome keeps only the first target key for each biome, so every biome is
        // tested once from each source quality (1 and 4).
        foreach (int source in new[] { 1, 4 }) foreach (KeyValuePair<string, Heightmap.Biome> target in ItemAscension.Targets.GroupBy(k => k.Value).Select(g => g.First()))
        {
            ItemAscension.ReferenceDamage(raw, target.Value, out float normalReference, out float growth);
            ItemAscension.Reference(raw, target.Value, out float _, out float skillDamage, out string example);
            ItemDrop.ItemData item = GiveRaw(p, "PT_SceptrePious");
            ItemBaseRolls.Stamp(item, false);
            item.m_quality = source;
            // Entry damage is read at the item's own source quality before Apply changes it.
            float exactEntry = ItemAscension.CombatDamage(item.GetDamage(source, 0f));
            bool ok = ItemAscension.Apply(target.Key, item, out string why);
            float q1 = item.GetDamage(1, 0f).GetTotalDamage();
            float q4 = item.GetDamage(4, 0f).GetTotalDamage();
            // Apply must never lower damage. For example, with reference 60, growth 6 and entry
            // 50, q1 must be 60 and q4 must be 60 + 3 × 6 = 78, because quality 4 is three steps
            // above 1.
            float expected = Mathf.Max(normalReference, exactEntry);
            Ok(ok && Mathf.Abs(q1 - expected) < .01f && Mathf.Abs(q4 - (expected + 3f * growth)) < .01f,
                $"{target.Value}, source +{source}: vanilla q1={normalReference:0.###}, growth={growth:0.###}, q4={normalReference + 3f * growth:0.###}, example={example}; sceptre q1={q1:0.###}, q4={q4:0.###}, why={why}", ref bad);
            // The 10% cap with reference 60 allows q1 up to 66.01. The cap is measured from the
            // expected damage, so an upgrade that keeps a higher entry damage is not counted.
            Ok(q1 <= expected * 1.1f + .01f && q4 <= (expected + 3f * growth) * 1.1f + .01f,
                $"{target.Value}, source +{source}: both qualities within 10% of reference; prior upgrade damage retained", ref bad);
            // The stamp is read before cloning so that the reloaded copy can be compared against
            // it.
            string stamp = item.m_customData["pt.ascend"];
            Inventory inv = new("sceptre balance", null, 2, 2);
            inv.AddItem(item.Clone());
            ZPackage pkg = new();
            inv.Save(pkg);
            // Rewinding the package is needed because Save leaves the position at the end, and
            // Load would otherwise read nothing.
            pkg.SetPos(0);
            Inventory reload = new("sceptre reload", null, 2, 2);
            reload.Load(pkg);
            ItemDrop.ItemData loaded = reload.GetAllItems().Single();
            Ok(loaded.m_customData["pt.ascend"] == stamp && Mathf.Abs(loaded.GetDamage(4, 0f).GetTotalDamage() - q4) < .01f,
                $"{target.Value}: native inventory save/load retains ascension values", ref bad);
            // Only the given item is removed. The clone lives in the temporary inventory.
            p.GetInventory().RemoveItem(item);
        }
        ItemDrop.ItemData unmarked = GiveRaw(p, "PT_SceptrePious");
        // Without both keys, the item falls back to the unmarked path, which gives 50 / 125, a
        // growth of 25 per level.
        unmarked.m_customData.Remove("pt.base.damage");
        unmarked.m_customData.Remove("pt.base.damage-level");
        Ok(unmarked.GetDamage(1, 0f).GetTotalDamage() == 50f && unmarked.GetDamage(4, 0f).GetTotalDamage() == 125f,
            "unmarked legacy base remains 50 / 125", ref bad);
        ItemDrop.ItemData tableBase = GiveRaw(p, "PT_SceptrePious");
        tableBase.m_customData["pt.base.damage"] = "0.8";
        tableBase.m_customData.Remove("pt.base.damage-level");
        // The factor 0.8 yields 0.8 × 50 = 40 and 0.8 × 125 = 100. Stamp must leave such an item
        // alone rather than add the level key.
        ItemBaseRolls.Stamp(tableBase, false);
        Ok(tableBase.GetDamage(1, 0f).GetTotalDamage() == 40f && tableBase.GetDamage(4, 0f).GetTotalDamage() == 100f
            && !tableBase.m_customData.ContainsKey("pt.base.damage-level"),
            "old table-stamped base remains 40 / 100; stamping does not migrate it", ref bad);
        // definition is a shared table entry, so the mutations below affect every sceptre until
        // the finally blocks restore them.
        LootCatalog.BaseRollDef definition = LootCatalog.ItemBaseRolls["PT_SceptrePious"];
        bool originalTwoHanded = definition.OneHandedAscension;
        float originalBonus = definition.AscensionDamage;
        ItemDrop.ItemData? ascended = null;
        string? existingStamp = null;
        float existingQ1 = 0, existingQ4 = 0;
        try
        {
            definition.OneHandedAscension = false;
            definition.AscensionDamage = .5f;
            ascended = tableBase.Clone();
            bool ok = ItemAscension.Apply("PT_BrandBonemass", ascended, out string why);
            existingStamp = ascended.m_customData["pt.ascend"];
            existingQ1 = ascended.GetDamage(1, 0f).GetTotalDamage();
            existingQ4 = ascended.GetDamage(4, 0f).GetTotalDamage();
            Ok(ok && existingQ4 > 200f, "legacy ascension fixture uses old curve: " + existingQ1 + " / " + existingQ4, ref bad);
        }
        finally
        {
            definition.OneHandedAscension = originalTwoHanded;
            definition.AscensionDamage = originalBonus;
        }
        // Checked after the table is restored. The saved stamp and both qualities must match what
        // Apply wrote under the temporary settings.
        Ok(ascended!.m_customData["pt.ascend"] == existingStamp && ascended.GetDamage(1, 0f).GetTotalDamage() == existingQ1
            && ascended.GetDamage(4, 0f).GetTotalDamage() == existingQ4, "existing ascension keeps its exact saved damage under the new table", ref bad);
        float originalDamage = definition.Damage, originalStep = definition.DamagePerLevel;
        try
        {
            // Tiny table values would show up at once if the clone recomputed its damage from the
            // table instead of the frozen stamp.
            definition.Damage = .01f;
            definition.DamagePerLevel = .001f;
            ItemDrop.ItemData tableAfterStamp = raw.Clone();
            Ok(tableAfterStamp.GetDamage(1, 0f).GetTotalDamage() == 20f && tableAfterStamp.GetDamage(4, 0f).GetTotalDamage() == 38f,
                "changing table after generation does not alter frozen base or quality growth", ref bad);
        }
        finally { definition.Damage = originalDamage; definition.DamagePerLevel = originalStep; }
        Progress p0 = Progress.Current;
        // Copies are taken before clearing, so the finally block can rebuild the exact sets.
        string[] oldAlloc = p0.Allocated.ToArray(), oldCraft = p0.Craft.Taken.ToArray();
        try
        {
            // The swing is measured with no allocated passives or craft picks, so only the item's
            // own damage counts.
            p0.Allocated.Clear();
            p0.Craft.Taken.Clear();
            Rows();
            ItemDrop.ItemData item4 = GiveRaw(p, "PT_SceptrePious");
            ItemBaseRolls.Stamp(item4, false);
            ItemAscension.Apply("PT_BrandBonemass", item4, out _);
            item4.m_quality = 4;
            yield return Wield(p, item4, 4f);
            yield return W(1f);
            Attack actual = item4.m_shared.m_attack.Clone();
            actual.m_character = p;
            actual.m_weapon = item4;
            Type scepters = AccessTools.Inner(typeof(Sceptres), "Swing");
            // Prefix of the nested Swing type is invoked by reflection on a cloned attack, so no
            // real hit is made. It fills the static smite field read below.
            AccessTools.Method(scepters, "Prefix").Invoke(null, new object[] { actual });
            try
            {
                HitData.DamageTypes physical = item4.GetDamage(4, 0f), smite = (HitData.DamageTypes)AccessTools.Field(scepters, "smite").GetValue(null);
                // Fire and lightning must be zero on the weapon, and physical plus Smite must
                // total 103.
                Ok(physical.m_fire == 0 && physical.m_lightning == 0 && Mathf.Abs(physical.GetTotalDamage() + smite.GetTotalDamage() - 103f) < .01f,
                    $"actual swing setup at Mountain +4: physical {physical.GetTotalDamage():0.###} + Smite {smite.GetTotalDamage():0.###} = {physical.GetTotalDamage() + smite.GetTotalDamage():0.###}, expected 103", ref bad);
            }
            finally { AccessTools.Method(scepters, "Finalizer").Invoke(null, new object[] { actual }); }
            yield return W(.5f);
            p.UnequipItem(item4, false);
            item4 = null;
        }
        finally
        {
            // Restoration runs even if the coroutine is stopped early.
            p0.Allocated.Clear(); p0.Allocated.UnionWith(oldAlloc);
            p0.Craft.Taken.Clear(); p0.Craft.Taken.UnionWith(oldCraft);
            Rows();
        }
        // The test ends by clearing again and printing the problem count and the collected errors.
        Clear(p);
        Rows();
        Line("  sceptrebalance: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
