/*
 * Runs an in-game self-test of the special Vow jewels. The coroutine SelfTest.MirrorFacetStep
 * builds fresh items and rolls them, rerolls them, applies runes to them, socketing them and
 * dropping them, and passes each outcome with a label to jco. It temporarily writes player custom
 * data, Progress.Allocated, Choices and DevAffixes, and try/finally blocks restore them.
 * VerifyMirrorNest, VerifyRangedEnchants and the yielded VerifyMirrorCompletionDrop and
 * VerifyVowAnvil steps all receive jco as their verify callback. A summary Line is written before
 * the completion-drop step runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using System.Linq;
using PassiveTree.UI;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Mirror;
namespace PassiveTree;

public static partial class SelfTest
{
    private static System.Collections.IEnumerator MirrorFacetStep(Player p)
    {
        // The catalog must be loaded before RcFresh and the affix, unique and rarity lookups below
        // read jewel and loot definitions.
        LootCatalog.Ensure();
        var facet = RcFresh("PT_Jewel_MirrorFacet");
        UniqueLevel.Set(facet, 1);
        LootAffixes.EnsureRolled(facet);
        // Removes the pt.unid entry before affixes and tooltips are read, as is done for every
        // jewel built in this step.
        facet.m_customData.Remove("pt.unid");
        // Single() throws unless exactly one affix was rolled, so a second explicit on the facet
        // fails the whole step rather than just one check.
        var first = LootAffixes.Raw(facet).Single();
        string oldRef = first.Ref;
        jco(facet.m_dropPrefab != null && Jewels.IsSpecial(facet) && Rarity.Of(facet) == ItemRarity.Magic
            && Rarity.MaxFor(facet) == ItemRarity.Magic && !LootAffixes.HasUnique("PT_Jewel_MirrorFacet"),
            "Fixed magic rarity on a special jewel");
        jco(first.Id == LootAffixes.MirrorGift.Id && Jewels.Find("PT_Jewel_MirrorFacet").LimitOf == 2,
            "One maximum gift, two per tree");
        jco(ItemTooltip.ImplicitProbe(facet).Any(l => l.Contains(L.Id("item.mirror-facet.one-explicit", "Can have only one explicit modifier"))),
            "One explicit limit shown");

        // A fixed seed makes every random sequence in this step repeat from run to run, including
        // the drop counts checked against bounds further down.
        var rng = new System.Random(42);
        // The set is seeded with the starting gift, so the count of 14 checked after the loop
        // covers 513 observed gifts, the first one included.
        var gifts = new HashSet<string> { oldRef };
        for (var i = 0; i < 512; i++)
        {
            jco(LootAffixes.RerollValues(facet, rng), "Reroll");
            var changed = LootAffixes.Raw(facet).Single();
            // Each reroll must keep the gift id and land on a different Ref from the previous
            // roll. So rerolls never repeat the same gift twice in a row, and the value must lie
            // inside the range TryRange reports for that Ref.
            jco(changed.Id == LootAffixes.MirrorGift.Id && changed.Ref != oldRef
                && PassiveTree.Loot.UniqueItems.TryRange(PassiveTree.Loot.UniqueItems.FindFor(facet), changed,
                        out float min, out float max) && changed.Value >= min && changed.Value <= max,
                "Only the gift changes, within its T1 range");
            oldRef = changed.Ref;
            gifts.Add(oldRef);
        }
        // Exactly 14 distinct Refs must appear. The combined SkillSpeedPct and the Inc steadfast
        // threshold must appear, and the separate attack, cast and reduction Refs must never
        // appear.
        jco(gifts.Count == 14 && gifts.Contains("SkillSpeedPct|Native|")
            && gifts.Contains("SteadfastThresholdFlat|Inc|")
            && gifts.Contains("SkillBoardCapacity|Flat|")
            && !gifts.Overlaps(["AttackSpeedPct|Native|", "CastSpeedPct|Native|", "SteadfastReductionPct|Native|"]),
            "All fourteen gifts accessible at ilvl 1, with combined speed and increased endurance threshold");
        // A CritChance Inc roll at 0.32 is built by hand and is never written to the facet. On the
        // current facet its range must be exactly 0.6 to 0.68.
        var cached = new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "CritChance|Inc|", Value = 0.32f };
        jco(PassiveTree.Loot.UniqueItems.TryRange(PassiveTree.Loot.UniqueItems.FindFor(facet), cached, out float duplicateMin, out float duplicateMax)
            && duplicateMin == 0.6f && duplicateMax == 0.68f, "Vow uses its own doubled critical strike chance range");
        // The clone gets its drop prefab and a copied custom-data dictionary so that the edits
        // below never touch the facet itself.
        var legacy = facet.Clone();
        legacy.m_dropPrefab = facet.m_dropPrefab;
        legacy.m_customData = new(facet.m_customData);
        legacy.m_customData["pt.rarity"] = "unique";
        legacy.m_customData["pt.unique.rules"] = "2";
        legacy.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> { cached });
        var old = LootAffixes.Raw(legacy).Single();
        // Even with pt.rarity forced to unique and pt.unique.rules set to 2, the item must read as
        // Magic and keep its 0.32 value. Its range must run from ArenaBumpsMax to 0.34, not the
        // 0.6 to 0.68 seen above.
        jco(Rarity.Of(legacy) == ItemRarity.Magic && old.Value == 0.32f
            && PassiveTree.Loot.UniqueItems.TryRange(PassiveTree.Loot.UniqueItems.FindFor(legacy), old,
                    out float arenaMin, out float arenaMax) && arenaMin == ArenaBumpsMax
            && arenaMax == 0.34f, "Existing Vow keeps its rolled value and original range");

        var applious = new[]
        {
            "PT_RuneOfChange", "PT_RuneOfWeaving", "PT_RuneOfSpark", "PT_RuneOfJarl",
            "PT_RuneOfAscent", "PT_GreatRuneOfOblivion", "PT_RuneOfCrimsonSeal",
            "PT_GreatRuneOfFirstEssence", "PT_RuneOfCorruption", "PT_TearOfTheNameless"
        };
        // Each listed rune must fail both CanTarget and Apply. A rune that passes the target test
        // but fails on apply, or the reverse, still fails its check.
        foreach (var name in applious)
            jco(!RuneActions.CanTarget(name, facet) && !RuneActions.Apply(name, facet, out _, out _), "Blocked rune " + name);
        // The Fate rune is the one rune that must both target and apply successfully, and it is
        // reused below for every reroll check.
        jco(RuneActions.CanTarget("PT_GreatRuneOfFate", facet) && RuneActions.Apply("PT_GreatRuneOfFate", facet, out _, out _), "Fate rune works");

        var context = new LootDrops.Context { Level = 1, Source = "boss" };
        int found = 0;
        LootDrops.Reward reward = null;
        for (var i = 0; i < 400; i++)
        {
            // Each call may return several rewards, and only those whose prefab is the facet
            // count. With 400 calls, the bounds 30 to 130 allow roughly 7.5% to 32.5% per call.
            var rewards = LootDrops.EventRewards("mirror-facet", context, rng);
            found += rewards.Count(r => r.Prefab != null && r.Prefab.name == "PT_Jewel_MirrorFacet");
            // ??= keeps the first reward returned by any call. If no call ever returned one,
            // reward stays null and the check below fails.
            reward ??= rewards.FirstOrDefault();
        }
        jco(found > 30 && found < 130 && reward != null && reward.Jewel && !reward.Unique && reward.Rarity == ItemRarity.Magic,
            "Mirror event awards a magic jewel");
        // Materialize turns the captured reward into a real item. It must carry exactly one affix
        // and have an empty forge pool, it must not be Potential-eligible, and it must have its
        // corruption attempt denied without being left corrupted.
        var dropped = LootDrops.Materialize(context, [reward], rng).Single();
        jco(Rarity.Of(dropped) == ItemRarity.Magic && LootAffixes.Raw(dropped).Count == 1
            && LootRoller.ForgePool(dropped).Count == 0 && !RunicCraft.Potential.Eligible(dropped)
            && ItemCorruption.Corrupt(dropped, rng, true, false) == ItemCorruption.Outcome.Nothing
            && !ItemCorruption.Is(dropped), "Special roll on loot, with no ordinary craft or corruption");
        var specialGift = facet.Clone();
        specialGift.m_dropPrefab = facet.m_dropPrefab;
        specialGift.m_customData = new(facet.m_customData);
        // The rules marker 1 plus a hand-written GemLevel Fire gift checks that decoding keeps a
        // Ref that rerolling no longer produces.
        specialGift.m_customData["pt.unique.rules"] = "1";
        specialGift.m_customData["pt.loot"] = LootAffixes.Encode(
        [
            new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "GemLevel|Flat|Fire", Value = 1 }
        ]);
        jco(LootAffixes.Raw(specialGift).Single().Ref == "GemLevel|Flat|Fire", "Old elemental gift kept");
        // After the Fate rune runs, the Ref must differ from GemLevel Fire, which shows the reroll
        // drew from the current pool.
        jco(RuneActions.Apply("PT_GreatRuneOfFate", specialGift, out _, out _)
            && LootAffixes.Raw(specialGift).Single().Ref != "GemLevel|Flat|Fire", "Explicit Fate reroll uses the new gift pool");
        var perfected = RcFresh("PT_Jewel_MirrorPerfection");
        // Level 300 is used here because the drop loop below expects rewards at level 300 and none
        // at 299.
        UniqueLevel.Set(perfected, 300);
        LootAffixes.EnsureRolled(perfected);
        perfected.m_customData.Remove("pt.unid");
        jco(ItemTooltip.ImplicitProbe(perfected).Any(l => l.Contains(L.Id("item.mirror-perfection.two-explicits", "Can have only two explicit modifiers"))),
            "Two explicit limit shown");
        // Both Refs are captured as a set, so a count of 2 also proves the two starting gifts
        // differ.
        var beforePair = new HashSet<string>(LootAffixes.Raw(perfected).Select(r => r.Ref));
        jco(beforePair.Count == 2 && RuneActions.Apply("PT_GreatRuneOfFate", perfected, out _, out _),
            "Two different gifts can reroll");
        var pairGifts = LootAffixes.Raw(perfected);
        // After the reroll, both gifts must be new Refs that are absent from the old pair and
        // distinct from each other.
        jco(pairGifts.Count == 2 && pairGifts.Select(r => r.Ref).Distinct().Count() == 2
            && pairGifts.All(r => r.Id == LootAffixes.MirrorGift.Id && !beforePair.Contains(r.Ref)),
            "Both inner gifts replaced and no duplicates");
        // The shared context is mutated on each pass and stays at level 300 afterwards. Across
        // 1,500 pairs, 299 must yield nothing and 300 between 12 and 100 rewards, about 0.8% to
        // 6.7% per call.
        int event299 = 0; int event300 = 0;
        for (var i = 0; i < 1_500; i++)
        {
            context.Level = 299;
            event299 += LootDrops.EventRewards("mirror-perfection", context, rng).Count;
            context.Level = 300;
            event300 += LootDrops.EventRewards("mirror-perfection", context, rng).Count;
        }
        jco(event299 == 0 && event300 > 12 && event300 < 100,
            "Only endgame mirror event awards the perfected vow");
        // The perfected jewel is rewritten to carry two +1 gifts, Limit and GemLevel, and then
        // frozen into mirroredVow for the socket and nest checks.
        perfected.m_customData["pt.loot"] = LootAffixes.Encode(
            [
                new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "Limit|Flat|", Value = 1 },
                new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "GemLevel|Flat|", Value = 1 }
            ]);
        var mirroredVow = Jewels.Gem.Of(perfected);
        // Encoded now but only written to the perfected jewel inside the try block, after the cap
        // check has used mirroredVow.
        var steadfast = LootAffixes.Encode(
        [
            new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "SteadfastThresholdFlat|Inc|", Value = 0.1f },
            new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "SkillSpeedPct|Native|", Value = 0.1f }
        ]);

        // Picks the first four socket nodes the player has no jewel in. Fewer than four fails the
        // fixture check, but the loop below still uses whatever was found.
        var socketPoints = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket && Jewels.GemIn(p, n.Id) is null)
            .Take(4).ToArray();
        var progress = Progress.Current;
        var oldAllocated = new HashSet<string>(progress.Allocated);
        jco(socketPoints.Length == 4, "Four socket fixtures");
        // The facet is reduced to a single Limit +1 gift before being frozen into ordinaryVow, so
        // every ordinary socket contributes exactly Limit 1.
        facet.m_customData["pt.loot"] = LootAffixes.Encode(
        [
            new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "Limit|Flat|", Value = 1 }
        ]);
        var ordinaryVow = Jewels.Gem.Of(facet);
        try
        {
            for (var i = 0; i < socketPoints.Length; i++)
            {
                progress.Allocated.Add(socketPoints[i].Id);
                // The first socket gets the two-gift vow and the other three get the ordinary vow,
                // giving four Vows against a shared cap of two.
                p.m_customData["pt.jewel." + socketPoints[i].Id] = ReferenceEquals(socketPoints[i], socketPoints[0])
                    ? mirroredVow.Raw : ordinaryVow.Raw;
            }
            var three = new StatSet();
            GemEffects.AddStats(three, progress);
            // Only two Vows may count as socketed. Limit reaching 2 follows from the perfected
            // Limit 1 plus one ordinary Limit 1, and the third and fourth sockets add nothing.
            jco(Jewels.Socketed(progress).Count(s => Jewels.IsMirrorVow(s.Item2.Kind.Id)) == 2
                && three.Get(Stat.Limit) == 2, "Third and fourth restored jewels are inactive");
            perfected.m_customData["pt.loot"] = steadfast;
            p.m_customData["pt.jewel." + socketPoints[0].Id] = Jewels.Gem.Of(perfected).Raw;
            var perfectedSet = new StatSet();
            // The only base mod is a flat threshold of 100, so the 0.1 Inc gift must give 100 ×
            // 1.1 = 110. SkillSpeedPct 0.1 must show up as 0.1 in both AttackSpeedPct and
            // CastSpeedPct.
            perfectedSet.AddAll(new[] { new Mod(Stat.SteadfastThresholdFlat, 100) });
            GemEffects.AddStats(perfectedSet, progress);
            jco(Math.Abs(Endurance.Threshold(perfectedSet) - 110f) < 0.01f
                && Math.Abs(perfectedSet.Get(Stat.AttackSpeedPct) - 0.1f) < 0.0001f
                && Math.Abs(perfectedSet.Get(Stat.CastSpeedPct) - 0.1f) < 0.0001f,
                "Socketed gifts increase the endurance threshold and both attack and cast speed");
        }
        finally
        {
            // Clears every socket key this block wrote and restores the saved allocation even when
            // a check throws, so later steps see the player's own tree.
            foreach (var socket in socketPoints) p.m_customData.Remove("pt.jewel." + socket.Id);
            progress.Allocated.Clear(); progress.Allocated.UnionWith(oldAllocated);
        }
        // Hands over the Limit-only ordinary vow and the Limit plus GemLevel vow built above,
        // whose +1 gifts the nest check expects to double.
        VerifyMirrorNest(p, progress, ordinaryVow, mirroredVow, jco);

        var localSpeed = RunicCraft.Enchants.RowOf("weapon.local-attack-speed");
        var lootT5 = LootCatalog.Find("tree.attackspeedpct.w").Tier("T5");
        // Tier index 4 of the enchant row must copy loot T5's min, max and step exactly. Owner
        // index 5 must be the rhythm enchant.
        jco(localSpeed != null && localSpeed.Tiers[4].Min == lootT5.Min && localSpeed.Tiers[4].Max == lootT5.Max
            && localSpeed.Tiers[4].Step == lootT5.Step && localSpeed.Owners[5]?.Id == "enchant.t0.rhythm",
            "Attack speed enchant follows loot T5 and keeps the special T0");
        var sword = RcFresh("SwordIron");
        // Enchants a fresh sword at the row's T5 owner and tier. The single mod must roll from 6
        // to 8.
        var fresh = LootRoller.Enchant(sword, localSpeed.Owners[4], localSpeed.Tiers[4], rng, out _);
        jco(fresh != null && fresh.Affixes.Single().Mods[0].Rolled >= 6 && fresh.Affixes.Single().Mods[0].Rolled <= 8,
            "New weapon receives a 6–8% enchant");
        // Looks up the same id with the extra argument 1. Its T5 must roll at least 15, well above
        // the current 6 to 8.
        var oldDef = LootCatalog.Find(localSpeed.Id, 1);
        var oldEnchant = LootRoller.Enchant(sword, oldDef, oldDef.Tier("T5"), rng, out _);
        jco(oldEnchant != null && oldEnchant.Affixes[0].Mods[0].Rolled >= 15, "Old enchant retains its original recipe and range");
        oldEnchant.Write(sword);
        // The old enchant is written to the sword and pt.born is set to 2 before Refresh. After
        // Refresh, both the Rev and the rolled value must be unchanged.
        sword.m_customData["pt.born"] = "2";
        var rolledBefore = oldEnchant.Affixes[0].Mods[0].Rolled;
        AffixRefresh.Refresh(sword);
        var kept = GearEnvelope.Of(sword).Affixes.Single();
        jco(kept.Rev == oldDef.Rev && kept.Mods[0].Rolled == rolledBefore, "Existing enchant is not rescaled on load");
        VerifyRangedEnchants(rng, jco);
        // Yields the nested enumerator, so the summary line below is only reached once the caller
        // resumes this step.
        yield return VerifyVowAnvil(p, jco);

        // The summary reports the facet count from the 400-call drop loop.
        Line("mirrorFacet: OK, magic rarity, Raven doubles explicit values including board capacity, attack speed and ranged enchants match loot T5; all fourteen gifts, two distinct gifts rerolled, shared cap of two; " + found + "/400 extra rewards");
        yield return VerifyMirrorCompletionDrop(p, jco);
        yield return null;
    }

    private static System.Collections.IEnumerator VerifyMirrorCompletionDrop(Player player, Action<bool, string> verify)
    {
        // Mirrors are spawned five units in front of the player. The snapshot taken before
        // spawning keeps drops already in the world out of every count.
        var at = player.transform.position + Vector3.forward * 5;
        var before = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).ToHashSet();
        int paid = 0;
        // Stops after two paying mirrors or 96 spawns. Great mirrors are skipped, and the second
        // paying mirror gets a different roster so two setups are covered.
        for (var i = 0; i < 96 && paid < 2; i++)
        {
            // The finally destroys every spawned mirror, including skipped and non-paying ones.
            var record = MirrorEncounter.SpawnAt(at, 0);
            try
            {
                yield return null;
                if (record.Great) continue;
                if (paid == 1) record.SetRoster("Boar:1:0");
                var id = "mirror-vow:" + record.Id;
                var context = EncounterLoot.Context(null, id, at, record.Level, 0, 0, "mirror");
                // The expected outcome is rolled with a Random seeded by SeedOf on the same id
                // string. The check passes only if the mirror's own drop agrees with this roll.
                bool expected = LootDrops.EventRewards("mirror-facet", context, new System.Random(LootDrops.SeedOf(id))).Count > 0;
                // Clearing twice checks that a repeated completion report still produces at most
                // one facet.
                record.MarkCleared();
                record.MarkCleared();
                yield return null;
                var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => !before.Contains(d) && Utils.GetPrefabName(d.gameObject) == "PT_Jewel_MirrorFacet").ToArray();
                verify(dropped.Length == (expected ? 1 : 0), "Repeated completion reports roll one ordinary Vow per mirror");
                foreach (var item in dropped)
                {
                    // Found drops are added to the snapshot and destroyed, so the next spawn
                    // counts only its own drop.
                    before.Add(item);
                    ZNetScene.instance.Destroy(item.gameObject);
                }
                if (expected) paid++;
            }
            finally { ZNetScene.instance.Destroy(record.gameObject); }
        }
        verify(paid == 2, "World and totem mirrors both drop the ordinary Vow");
    }

    private static void VerifyMirrorNest(Player p, Progress progress, Jewels.Gem ordinary,
        Jewels.Gem perfected, Action<bool, string> verify)
    {
        // Temporary dev affixes activate the nest, forbid unique jewels in it, and raise nest
        // jewel effect by 1 Inc, which the checks below treat as doubling.
        var ravenMods = new Mod[]
        {
            new(Stat.FlockNest, 1), new(Stat.NestNoUniques, 1),
            new(Stat.NestJewelEffect, 1) { Form = Form.Inc }
        };
        var oldAllocated = new HashSet<string>(progress.Allocated);
        // Allocation, choices and any saved nest position are copied up front so the finally block
        // can put them back.
        var oldChoices = progress.Choices.ToArray();
        p.m_customData.TryGetValue("pt.raven.nest", out var oldNest);
        string socket = null;
        Progress.DevAffixes.AddRange(ravenMods);
        try
        {
            // First() throws if no visible non-class, non-skeleton mastery notable exists. Because
            // socket is still null then, the finally skips the socket removal.
            var point = Tree.Nodes.Values.First(n => n.IsMasteryNotable && !ClassTrees.IsClassNode(n)
                && !TreeAreas.Skeleton(n) && TreeAreas.Visible(n, progress));
            verify(global::PassiveTree.RavenTree.Place(progress, point.Pos), "Raven nest is active");
            // Uses the first nest socket without a jewel and allocates it, so GemEffects counts
            // whatever is written there.
            var socketId = global::PassiveTree.RavenTree.NestSockets.First(id => Jewels.GemIn(p, id) is null);
            socket = "pt.jewel." + socketId;
            progress.Allocated.Add(socketId);
            verify(global::PassiveTree.RavenTree.NoUniques(p)
                && global::PassiveTree.RavenTree.RejectsJewel(socketId, p, Jewels.Find("PT_Jewel_WhisperOfNiflheim"))
                && !global::PassiveTree.RavenTree.RejectsJewel(socketId, p, ordinary.Kind)
                && !global::PassiveTree.RavenTree.RejectsJewel(socketId, p, perfected.Kind),
                "Raven socket admits both magic Vows while refusing unique jewels");
            p.m_customData[socket] = perfected.Raw;
            var two = new StatSet();
            GemEffects.AddStats(two, progress);
            // With both +1 gifts doubled, Limit and GemLevel must each read 2.
            verify(two.Get(Stat.Limit) == 2 && two.Get(Stat.GemLevel) == 2, "Raven doubles both +1 gifts");
            var copy = Jewels.ItemOf(perfected);
            // Setting pt.view.socket-boost on a copy makes the tooltip show boosted values: both
            // affix lines must contain +2.
            copy.m_customData["pt.view.socket-boost"] = "1";
            var lines = ItemTooltip.AffixProbe(copy);
            verify(lines.Count == 2 && lines.All(l => l.Contains("+2")), "Socket tooltip shows doubled gifts");
            var single = Jewels.ItemOf(ordinary);
            single.m_customData["pt.loot"] = LootAffixes.Encode([
                new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "CritChance|Inc|", Value = 0.64f } ]);
            p.m_customData[socket] = Jewels.Gem.Of(single).Raw;
            two = new StatSet();
            GemEffects.AddStats(two, progress);
            // The 0.64 Inc crit gift must come out as 1.28 in the Inc channel, the same doubling
            // applied to a percentage.
            verify(Math.Abs(two.Alt(Stat.CritChance, Form.Inc) - 1.28f) < 0.0001f,
                "Raven doubles the percentage gift too");
            const float capacity = 2;
            single.m_customData["pt.loot"] = LootAffixes.Encode([
                new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "SkillBoardCapacity|Flat|", Value = capacity } ]);
            var roll = LootAffixes.Raw(single).Single();
            // Board capacity must have a zero-width range at exactly 2, so doubling must give
            // exactly 4.
            verify(PassiveTree.Loot.UniqueItems.TryRange(PassiveTree.Loot.UniqueItems.FindFor(single), roll, out var capacityMin, out var capacityMax)
                && capacityMin == capacity && capacityMax == capacity, "Board capacity rolls exactly +2");
            p.m_customData[socket] = Jewels.Gem.Of(single).Raw;
            two = new StatSet();
            GemEffects.AddStats(two, progress);
            verify(two.Get(Stat.SkillBoardCapacity) == 4, "Raven doubles skill-board capacity to +4");
        }
        finally
        {
            // Cleanup order matters. The jewel key is removed first, then the nest is lifted and
            // the dev affixes are dropped. Allocation and choices are restored next, followed by
            // any earlier nest data, and finally Arrange and AfterChange rebuild state from the
            // restored data.
            if (socket is not null) p.m_customData.Remove(socket);
            global::PassiveTree.RavenTree.Lift(progress);
            foreach (var mod in ravenMods) Progress.DevAffixes.Remove(mod);
            progress.Allocated.Clear(); progress.Allocated.UnionWith(oldAllocated);
            progress.Choices.Clear();
            foreach (var choice in oldChoices) progress.Choices[choice.Key] = choice.Value;
            if (oldNest is not null) p.m_customData["pt.raven.nest"] = oldNest;
            global::PassiveTree.RavenTree.Arrange(progress);
            progress.AfterChange();
        }
    }

    private static void VerifyRangedEnchants(System.Random rng, Action<bool, string> verify)
    {
        // A bow and a crossbow are checked against a sword, which must keep the attack speed roll
        // and enchant that both ranged weapons lose.
        var bow = RcFresh("BowFineWood");
        var crossbow = RcFresh("CrossbowArbalest");
        var sword = RcFresh("SwordIron");
        var speed = LootCatalog.Find("tree.attackspeedpct.w");
        var localSpeed = RunicCraft.Enchants.RowOf("weapon.local-attack-speed");
        var rhythm = localSpeed.Owners[5];
        foreach (var weapon in new[] { bow, crossbow })
        {
            var tags = ItemTags.Of(weapon);
            // Level 320 is passed to Fits, and both weapons must fail it. The loot definition must
            // also be absent from each forge pool.
            verify(!speed.Fits(tags, 320) && !LootRoller.ForgePool(weapon).Contains(speed),
                "Local attack speed is excluded from loot and forging for " + weapon.m_dropPrefab.name);
            verify(!RunicCraft.Enchants.Fits(localSpeed, weapon) && !rhythm.FitsTags(tags),
                "Local speed and Rhythm cannot be enchanted on " + weapon.m_dropPrefab.name);
        }
        verify(speed.Fits(ItemTags.Of(sword), 320) && RunicCraft.Enchants.Fits(localSpeed, sword),
            "Melee equipment keeps its attack speed rolls and enchant");
        // Each row pairs an enchant id with the weapon it must fit, the weapon it must refuse, the
        // stat it should write and the inclusive rolled range.
        foreach (var spec in new (string Id, ItemDrop.ItemData Weapon, ItemDrop.ItemData Wrong, Stat Stat, float Low, float High)[]
        {
            ("tree.drawspeedpct.w", bow, crossbow, Stat.DrawSpeedPct, 18, 24),
            ("tree.reloadspeedpct.w", crossbow, bow, Stat.ReloadSpeedPct, 18, 24),
            ("weapon.crossbow-fire-rate", crossbow, bow, Stat.FireRatePct, 34, 42)
        })
        {
            var row = RunicCraft.Enchants.RowOf(spec.Id);
            // The row must be archery-themed, have tiers at indices 0 to 4, and hold the loot T5
            // object itself at index 4. Index 5 must be empty, so unlike melee speed there is no
            // special tier.
            verify(row is { Theme.Id: "archery" } && row.Tiers.Take(5).All(t => t is not null) && ReferenceEquals(row.Tiers[4], row.Def.Tier("T5"))
                && row.Tiers[5] is null && RunicCraft.Enchants.Fits(row, spec.Weapon)
                && !RunicCraft.Enchants.Fits(row, spec.Wrong),
                "Ranged enchant fits only the intended weapon and tops out at loot T5: " + spec.Id);
            var envelope = LootRoller.Enchant(spec.Weapon, row.Owners[4], row.Tiers[4], rng, out _);
            var affix = envelope?.Affixes.SingleOrDefault();
            var raw = affix?.Mods.SingleOrDefault();
            verify(raw is not null && raw.Stat == (int)spec.Stat
                && raw.Rolled >= spec.Low && raw.Rolled <= spec.High,
                "Ranged enchant materializes the expected stat and range: " + spec.Id);
            var changed = new StatSet();
            // Only the enchant's own mod is added, so dividing by the empty baseline isolates its
            // effect.
            changed.AddAll(new[] { affix.ModAt(0) });
            var baseline = new StatSet();
            var ratio = spec.Stat == Stat.FireRatePct
                ? CrossbowMagazine.FireRate(spec.Weapon, changed) / CrossbowMagazine.FireRate(spec.Weapon, baseline)
                : ProjectileMods.ShotSpeed(spec.Weapon, changed) / ProjectileMods.ShotSpeed(spec.Weapon, baseline);
            // The speed ratio must match 1 + Value within 0.0001. For example, a Value of 0.2 must
            // give a ratio of 1.2, through fire rate for the crossbow row and shot speed for the
            // others.
            verify(Math.Abs(ratio - (1 + raw.Value)) < 0.0001f,
                "Enchanted weapon uses its intended speed: " + spec.Id);
        }
    }
}
