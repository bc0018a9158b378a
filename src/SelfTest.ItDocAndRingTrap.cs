/*
 * Builds and checks test data inside a running world. ItDoc walks every registered item base and
 * records, for each stage it can reach, the roll range of each implicit row, together with its
 * tooltip card, crafting category and tags. ItShape reduces that document to a short fingerprint.
 * Two coroutine steps spawn a boar, an anvil, a ring and a wolf and record each check through Ac,
 * which counts failures in acBad. The remaining helpers log ring-slot moves with a stack trace,
 * search a transform hierarchy by name, and list the colliders between a point and a character.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>The stages, the item words and every registered base with its implicit rows per stage and its card.</summary>
    static Dictionary<string, object> ItDoc()
    {
        // Each stage index maps to a biome, and that biome's level is the item level used for
        // previews at that stage.
        var stages = PassiveTree.Loot.ItemAscension.StageBiomes;
        var biomes = new List<object>();
        for (var i = 0; i < stages.Length; i++)
            biomes.Add(new Dictionary<string, object> { { "name", EtPlain(PassiveTree.Loot.ItemAscension.BiomeName(stages[i])) }, { "level", BiomeLevels.Of(stages[i]) } });

        // An id whose localised text is missing or empty maps to an empty string instead of being
        // left out, so every word in ItWords appears as a key.
        var words = new Dictionary<string, object>();
        foreach (var word in ItWords)
            words[word] = L.TryId(word, out var text) && !string.IsNullOrEmpty(text) ? EtPlain(text) : "";

        var bases = new List<object>();
        // Ids are sorted ordinally so the export and its fingerprint come out in the same order
        // from run to run.
        foreach (var id in Implicits.Registered().OrderBy(x => x, StringComparer.Ordinal))
        {
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // A prefab without an ItemDrop or shared data cannot be previewed, so it is skipped
            // silently.
            if (drop?.m_itemData?.m_shared == null) continue;
            var item = ItPreview(prefab, 0);
            var isFixed = false;
            // If Rarity.Fixed throws, the base is exported as not fixed instead of stopping the
            // export.
            try { isFixed = Rarity.Fixed(item, out _); } catch { }
            if (Jewels.IsSpecial(item) || Runes.IsCurrency(item)) continue;

            // The implicit rows are keyed from the level-0 preview. Later stages only add values
            // to these ids, and any row that appears only at a higher stage is dropped.
            var first = PassiveTree.Loot.ItemAscension.ImplicitStage(item);
            var tags = PassiveTree.Loot.ItemTags.Of(item);
            var defs = new List<Implicits.Def>();
            var rows = new Dictionary<string, List<object>>();
            foreach (var row in Implicits.Rows(item))
            {
                defs.Add(row.Item1);
                rows[row.Item1.Id] = new List<object>();
            }
            // The walk starts at the base's own first stage. For example, first = 2 with five
            // stages previews stages 2, 3 and 4, each at its biome's level.
            for (var stage = first; stage < stages.Length; stage++)
            {
                var preview = ItPreview(prefab, BiomeLevels.Of(stages[stage]));
                // A biome level that does not map back to its own stage is reported as a failure,
                // and no rows are taken from that stage.
                if (PassiveTree.Loot.ItemAscension.ImplicitStage(preview) != stage)
                {
                    Ac(false, $"{id}: item level {BiomeLevels.Of(stages[stage])} is not stage {stage}");
                    continue;
                }
                foreach (var row in Implicits.Rows(preview))
                    if (rows.TryGetValue(row.Item1.Id, out var list))
                        list.Add(new Dictionary<string, object> { { "stage", stage }, { "min", row.Item2 }, { "max", row.Item3 } });
            }
            var implicits = new List<object>();
            foreach (var def in defs)
                implicits.Add(new Dictionary<string, object> { { "def", def.Id }, { "line", EtPlain(Implicits.Line(def, "#")) }, { "rows", rows[def.Id] } });

            var card = PassiveTree.UI.ItemTooltip.CardProbe(item);
            // A localised name under "item.<id>.name" is preferred, and the card's name is the
            // fallback.
            var name = L.TryId("item." + id + ".name", out var named) && !string.IsNullOrEmpty(named) ? named : card.Name;
            var sub = PassiveTree.UI.CraftCategories.SubOf(item, id);
            var section = PassiveTree.UI.CraftCategories.SectionOf(item);
            // The checks run in order, so a base tagged both paired and two_handed is exported as
            // "paired".
            var grip = tags.Has("paired") ? "paired" : tags.Has("two_handed") ? "two" : tags.Has("one_handed") ? "one" : "";
            bases.Add(new Dictionary<string, object>
            {
                { "id", id },
                { "name", EtPlain(name) },
                { "fixed", isFixed },
                { "canHave", Rarity.CanHave(item) },
                { "recipe", ObjectDB.instance.GetRecipe(drop.m_itemData) != null },
                { "first", first },
                { "cat", section.Item2 },
                { "catOrder", section.Item1 },
                { "sub", EtPlain(sub.Item2) },
                { "subOrder", sub.Item1 },
                { "grip", grip },
                { "defence", EquipmentDefences.HasBase(item) && !tags.Has("shield") ? EquipmentDefences.Kind(item).ToString() : "" },
                { "shield", tags.Has("shield") ? EquipmentDefences.ShieldKindOf(item).ToString() : "" },
                { "kind", tags.Has("quiver") ? "quiver" : tags.Has("ring") ? "ring" : tags.Has("belt") ? "belt" : tags.Has("trinket") ? "trinket" : tags.Has("jewel") ? "jewel" : "" },
                { "tags", tags.ToString() },
                { "implicits", implicits },
                { "card", new Dictionary<string, object>
                    {
                        { "name", EtPlain(card.Name) },
                        { "rarity", card.Rare.ToString().ToLowerInvariant() },
                        { "typeOnly", card.NoRarity },
                        { "type", EtPlain(card.TypeWord) },
                        { "implicits", card.Implicits.Select(x => (object)EtPlain(x)).ToList() },
                    } },
            });
        }
        // The result has three keys, "biomes", "words" and "bases", which ItShape reads back
        // through casts.
        return new Dictionary<string, object> { { "biomes", biomes }, { "words", words }, { "bases", bases } };
    }

    /// <summary>A short fingerprint of the bases and their implicit rows: length and hash.</summary>
    static string ItShape(Dictionary<string, object> doc)
    {
        // Only ids, first stages, def ids and row ranges go into the string. Names, cards and
        // categories can change without changing the fingerprint.
        var sb = new StringBuilder();
        foreach (Dictionary<string, object> b in (List<object>)doc["bases"])
        {
            sb.Append(b["id"]).Append(b["first"]);
            foreach (Dictionary<string, object> imp in (List<object>)b["implicits"])
            {
                sb.Append('|').Append(imp["def"]);
                foreach (Dictionary<string, object> row in (List<object>)imp["rows"])
                    sb.Append(row["stage"]).Append(':').Append(row["min"]).Append('-').Append(row["max"]).Append(',');
            }
        }
        // The result is the string's length, then a colon, then its hash as eight lowercase hex
        // digits, for example "5120:0a3f9c12".
        return sb.Length + ":" + sb.ToString().GetHashCode().ToString("x8");
    }

    static void RingTrapLog(string what)
    {
        // The full stack trace goes with each entry so the log shows which caller moved or freed a
        // ring cell.
        Plugin.Log?.LogInfo("[RingTrap] " + what + " at\n" + System.Environment.StackTrace);
    }

    static void RingTrapUnequip(ItemDrop.ItemData item)
    {
        // Null items and items that are not rings produce no log line.
        if (item == null || !Gear.State.IsRingItem(item)) return;
        RingTrapLog("UnequipItem " + Gear.State.Prefab(item));
    }
}
