/*
 * Runs coroutine self-tests and records data for arena reviews. The retired-loot step plants
 * retired alloy rows at heavy weight into the shared loot catalogue. It then draws chest, event
 * and currency rewards with fixed seeds, checks that none of them is retired, and removes the
 * planted rows in a finally block. The other methods are Harmony prefixes and postfixes that write
 * projectiles, hits, staggers, area-attack probes and spy allocations into shared static fields
 * while a review runs. ReviewA patches, runs its three arena checks in a fixed order, then
 * unpatches and writes the report. The remaining helpers spawn, pin, freeze, aim and hit test
 * creatures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    static System.Collections.IEnumerator RetiredLoot1210Step(Player p)
    {
        // ErrStart here and ErrStop in the last line bracket the step, so the summary reports only
        // errors logged during it; acBad is reset for the same reason.
        ErrStart();
        acBad = 0;
        Clear(p);
        yield return W(.1f);

        // The retired alloys and their ores keep their prefabs for old saves. The catalogue
        // must name none of them, and nothing that hands out treasure may give one out —
        // Materialize included, because a reward can be built anywhere and still arrive there.
        LootCatalog.Ensure();
        var db = ObjectDB.instance;

        // Each retired alloy gives two ids, itself and its ore, so the expected count of six means
        // three retired alloys.
        List<string> ores = Defs.Alloys.Where(a => a.Retired).SelectMany(a => new[] { a.Id, a.Ore }).ToList();
        Ac(ores.Count == 6 && ores.All(RetiredItems.Is) && ores.All(id => db.GetItemPrefab(id) != null),
           $"{ores.Count} retired items, prefabs kept for old saves: {string.Join(AgComma, ores)}");
        // The active alloy is the control: if the lookup returned null for everything, the first
        // half alone would pass.
        Ac(ores.All(id => LootDrops.ItemPrefab(id) == null) && LootDrops.ItemPrefab("PT_AlloyThunderCopper") != null,
           "the loot's item lookup has none of them, an active alloy it has");

        // Builds "table:id", "currency:id" and "unique:id" labels so a failure message shows where
        // each retired id is listed.
        var named = LootCatalog.Tables.SelectMany(t => t.Entries.Where(e => RetiredItems.Is(e.Id)).Select(e => $"{t.Id}:{e.Id}"))
            .Concat(LootCatalog.Currency.Where(c => RetiredItems.Is(c.Id)).Select(c => "currency:" + c.Id))
            .Concat(LootCatalog.Uniques.Where(u => RetiredItems.Is(u.Id)).Select(u => "unique:" + u.Id)).ToList();
        Ac(named.Count == 0, "the catalogue names none of them (" + string.Join(AgComma, named) + ")");

        // Plant the retired rows at top weight wherever rewards are drawn; the finally block takes them out again.
        var family = LootDrops.TreasureTable("alloys");
        // The probe table is used only by the event draw below; it makes 40 attempts at chance 1
        // with the quantity and rarity extras switched off.
        var plantedTable = new LootCatalog.TableDef
        {
            Id = "retired-probe",
            Events = new[] { "retired-probe" },
            Attempts = 40,
            Chance = 1,
            QuantityAttempts = false,
            RarityChance = false
        };
        var plantedCurrency = new List<LootCatalog.CurrencyDef>();
        // The original entry count lets finally strip exactly the appended rows; for example, 12
        // entries plus 6 planted gives RemoveRange(12, 6).
        int keepEntries = family?.Entries.Count ?? 0;
        try
        {
            foreach (string id in ores)
            {
                // With no alloy family, nothing is planted there, and the chest check fails
                // through its family != null clause instead of throwing.
                if (family != null)
                    family.Entries.Add(new LootCatalog.EntryDef
                    { Id = id, Weight = 5000, StackMin = 1, StackMax = 2 });
                plantedTable.Entries.Add(new LootCatalog.EntryDef
                {
                    Id = id,
                    Weight = 5000
                });
                // Each planted currency instance is kept in plantedCurrency, so finally removes
                // these objects and nothing else with the same id.
                var c = new LootCatalog.CurrencyDef { Id = id, Family = "alloys", Weight = 50000, Tier = 1 };
                plantedCurrency.Add(c);
                LootCatalog.Currency.Add(c);
            }

            // One active row at weight 10 against six retired rows at 5000 each is 10 of 30010
            // weight, so without filtering almost every event draw would be retired.
            plantedTable.Entries.Add(new LootCatalog.EntryDef
            {
                Id = "PT_AlloyThunderCopper",
                Weight = 10
            });
            LootCatalog.Tables.Add(plantedTable);

            // A single context, a chest at level 60 in Mountain gated by the player, is shared by
            // every draw below, so the checks differ only in the table drawn from.
            var ctx = new LootDrops.Context
            {
                Source = "chest",
                Level = 60,
                Biome = "Mountain",
                Pos = p.transform.position,
                Gate = p
            };
            int items = 0, retired = 0;
            int alloys = 0;
            // Thirty seeds, 1210 to 1239, make the chest draws repeatable. Rewards, retired
            // prefabs and active alloys are counted separately, so an empty result cannot pass as
            // zero retired.
            for (int seed = 0; seed < 30; seed++)
            {
                var got = LootDrops.TreasureRewards("alloys", ctx, new System.Random(1210 + seed));
                items += got.Count;
                retired += got.Count(r => RetiredItems.Is(r.Prefab?.name));
                alloys += got.Count(r => r.Prefab != null && Defs.Alloy(r.Prefab.name) != null);
            }
            Ac(family != null && items > 0 && alloys > 0 && retired == 0,
               $"alloy treasure chests with retired rows planted: {items} rewards in 30 chests, {alloys} active alloys, {retired} retired");

            // The event half of the same invariant.
            var eventRewards = LootDrops.EventRewards("retired-probe", ctx, new System.Random(7));
            Ac(eventRewards.Count > 0
               && eventRewards.All(r => r.Prefab != null && r.Prefab.name == "PT_AlloyThunderCopper"),
               $"an event table of retired rows and one active row gives the active one only: {eventRewards.Count} rewards");

            // Three hundred rolls share one Random seeded 12. A null roll gives nothing and is not
            // counted, so drawn > 0 proves at least one real reward was checked.
            int drawn = 0, bad = 0;
            var random = new System.Random(12);
            for (int i = 0; i < 300; i++)
            {
                var r = LootDrops.CurrencyFor(ctx, random);
                if (r == null)
                    continue;
                drawn++;
                if (RetiredItems.Is(r.Prefab?.name))
                    bad++;
            }
            Ac(drawn > 0 && bad == 0, $"currency rolls with retired rows planted at the top weight: {drawn} rewards, {bad} retired");

            var halls = Encounters.Halls.HallsBoons.Pool(320);
            Ac(halls.Count > 0 && halls.All(b => !RetiredItems.Is(b.Id)), $"halls promises draw no retired currency ({halls.Count} rows)");

            // These rewards skip the tables entirely, so only Materialize's own check can drop the
            // six retired prefabs; exactly one drop, the active alloy, must come out.
            var loose = ores.Select(id => new LootDrops.Reward { Prefab = db.GetItemPrefab(id), Stack = 1 }).ToList();
            loose.Add(new LootDrops.Reward { Prefab = db.GetItemPrefab("PT_AlloyThunderCopper"), Stack = 1 });
            var made = LootDrops.Materialize(ctx, loose, new System.Random(3));
            Ac(made.Count == 1 && made[0].m_dropPrefab?.name == "PT_AlloyThunderCopper",
               "Materialize makes no retired item from a reward built elsewhere: "
               + string.Join(AgComma, made.Select(m => m.m_dropPrefab?.name)));
        }
        finally
        {
            // The finally block also runs if a check throws, so planted rows are never left in the
            // catalogue used by normal play.
            LootCatalog.Tables.Remove(plantedTable);
            if (family != null) family.Entries.RemoveRange(keepEntries, family.Entries.Count - keepEntries);
            foreach (var c in plantedCurrency) LootCatalog.Currency.Remove(c);
        }

        Clear(p);
        yield return W(.1f);
        Line("  retiredloot1210: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    /// <summary>
    /// Every frame for the given seconds, each living creature is put back at its position; at must
    /// hold a position for every index in list.
    /// </summary>
    static System.Collections.IEnumerator RaPin(List<Character> list, List<Vector3> at, float seconds)
    {
        float t = 0f;
        while (t < seconds)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null) PutAt(list[i], at[i]);
            yield return null;
            t += Time.deltaTime;
        }
    }

    static void EnduranceIn(HitData hit, bool forecast)
    {
        // Forecast calls are ignored, so only real damage totals are kept.
        if (!forecast && hit != null) enduranceIn = hit.GetTotalDamage();
    }

    static void EnduranceOut(HitData hit, bool forecast)
    {
        if (!forecast && hit != null) enduranceOut = hit.GetTotalDamage();
    }
}
