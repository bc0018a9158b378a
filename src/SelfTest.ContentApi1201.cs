/*
 * Runs one coroutine step of the self-test against the Content API. It resets the test state and
 * moves the player to the arena. It then registers a content and lays zones at spots around the
 * player's start, spawns creatures inside and outside them, and checks stars, modifiers, life and
 * damage factors, levels, kill loot, loot requests, content attributes, affix rolls and anchored
 * zones. Every zone id goes into zones and every spawned object into made, so the finally block
 * can remove them even when a check throws. The anchored zone is checked to end only after that
 * cleanup, and the last line reports acBad and the ErrStart/ErrStop result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using PassiveTree.Loot;
using UnityEngine;
using Selnotix.Api;
using static PassiveTree.SelfTest;

namespace PassiveTree;

/// <summary>
/// Selnotix.Content — contents and content attributes. Zones give creatures stars, modifiers,
/// life, damage and levels; a kind's rule and a zone change what a kill and a loot roll give;
/// attributes for a content reach kills in it; rolled affixes written as a string read back the same.
/// </summary>
public static partial class SelfTest
{
	/// <summary>
	/// Zones are placed before most spawns, so each creature starts in the zone meant for it. The
	/// one exception is gLate, whose zone is placed only after it already stands, to test that a
	/// zone reaches a standing creature.
	/// </summary>
	private static IEnumerator ContentApi1201Step(Player p)
    {
        ErrStart();
        // acBad is reset here so that the summary on the last line counts only this step's
        // failures.
        acBad = 0;
        Clear(p);
        // Rows is also called with no mods before the affix checks and in the finally block, so
        // the mods given for the attribute check are in force only for that check.
        Rows(Array.Empty<Mod>());
        yield return ToArena(p);
        var made = new List<GameObject>();
        var zones = new List<string>();
        var origin = p.transform.position;
        // Every Spot call advances slot through ref, so each zone and each spawn gets its own
        // place near origin.
        int slot = 0;
        // The zone caps below are built from max so they differ from the world's own cap. For
        // example, with max 3 the stars zone caps at 8 and the cap zone at 6.
        int max = Content.WorldMaxStars;

        // The features are there; a content is named; bad ids are refused.
        var contentShapes = new[]
        {
            "selftest.api.rifts",
            "rifts",
            "pov.mine",
        };
        var contentsHow = Selnotix.Api.Pov.Has("content")
            && Selnotix.Api.Pov.Has("content.zones")
            && Selnotix.Api.Pov.Has("content.affixes");
        // A false return is still accepted when the id is already listed in Contents, so a second
        // run in the same session still passes.
        var contentReg = Content.Register(new ContentDef { Id = contentShapes[0], Name = "Rifts" })
            || Content.Contents.Contains(contentShapes[0]);
        // Both shapes must be refused: a bare id with no dot, and an id starting with "pov." like
        // the listed "pov.halls". Because || stops at the first true, one accepted id is enough to
        // fail the check.
        var contentBad = Content.Register(new ContentDef { Id = contentShapes[1], Name = "x" })
            || Content.Register(new ContentDef { Id = contentShapes[2], Name = "x" });
        Ac(contentsHow && contentReg && !contentBad
            && Content.Modules.Contains("stars") && Content.Contents.Contains("pov.halls"),
            $"the features are there; a content is named, bad ids are refused; {Content.Modules.Count} modules");

        // Each of these rows has a single fault: an unknown module, a More form for "stars", and
        // an unknown reward type. The fourth call below uses a valid row but an unknown content.
        var modRows = new[] { new ContentRow("no-such", 1f, ContentForm.Added) };
        var formRows = new[] { new ContentRow("stars", 1f, ContentForm.More) };
        var rewardRows = new[] { ContentRow.ExtraReward("spoons", 0.1f) };
        // Besides the four refusals, "Neck" must be left with no rule at all.
        Ac(!Content.SetCreature("Neck", contentShapes[0], modRows)
            && !Content.SetCreature("Neck", contentShapes[0], formRows)
            && !Content.SetCreature("Neck", contentShapes[0], rewardRows)
            && !Content.SetCreature("Neck", "no.such", new[] { ContentRow.Stars(1) })
            && !Content.HasCreature("Neck"),
            "refused: an unknown module, a form the module has not, an unknown reward type, an unknown content");

        var starsText = Content.Describe(ContentRow.Stars(2));
        // The expected texts depend on the shared constants: LumClipMax must describe as "2%" and
        // ArenaBumpsMax as "30% increased".
        var extraText = Content.Describe(ContentRow.ExtraReward("runes", SelfTest.LumClipMax));
        var enemyText = Content.Describe(ContentRow.EnemyLife(0.5f, moreForm: true));
        var qtyText = Content.Describe(ContentRow.Quantity(SelfTest.ArenaBumpsMax));
        Ac(starsText.Contains("+2") && extraText.Contains("2%") && extraText.Contains("rune")
            && enemyText.Contains("50% more") && qtyText.Contains("30% increased"),
            $"rows as lines: «{starsText}», «{extraText}», «{enemyText}», «{qtyText}»");

        var star2 = Spot(origin, ref slot);
        // The cap of max*2+2 is set so that +2 stars cannot be clipped by the world's cap.
        Zone(zones, "selftest.api.z.stars", star2,
            new[] { ContentRow.Stars(2), ContentRow.MaxStarsSet(max * 2 + 2) });
        var modifier2 = Spot(origin, ref slot);
        Zone(zones, "selftest.api.z.mods", modifier2, new[] { ContentRow.Modifiers(2) });
        var capOver = Spot(origin, ref slot);
        // +50 stars against a cap of max*2 checks clipping at the zone's own cap.
        Zone(zones, "selftest.api.z.cap", capOver,
            new[] { ContentRow.Stars(50), ContentRow.MaxStarsSet(max * 2) });
        var far = Spot(origin, ref slot);
        var outside = new[] { star2, modifier2, capOver, far };
        // One creature is spawned per spot, in order, so made[0] to made[3] match star2,
        // modifier2, capOver and far. far has no zone and is the control.
        foreach (var at in outside) Spawn(made, at, 1);
        yield return W(1.6f);

        // The components are read only after the yield above, once the spawns have set up.
        var g = made[0].GetComponent<Character>();
        var g2 = made[1].GetComponent<Character>();
        var gCap = made[2].GetComponent<Character>();
        var gFar = made[3].GetComponent<Character>();
        // These spots are reserved now but filled later. rift gets a creature before its zone
        // exists, and quantCant stays free of zones until the loot zone is placed.
        var life = new[] { Spot(origin, ref slot), Spot(origin, ref slot), Spot(origin, ref slot), Spot(origin, ref slot) };
        var rift = Spot(origin, ref slot);
        var quantCant = Spot(origin, ref slot);

        Ac(CreatureStars.Of(g) == 2 && Content.Number(g, "stars") == 2
            && Content.StarCap(g) == max * 2 + 2 && Content.ContentsOf(g).Contains(contentShapes[0]),
            $"«+2 stars» of a zone: a plain greydwarf has {CreatureStars.Of(g)} stars, its cap {Content.StarCap(g)} (the world's {max}); it belongs to the content");
        Ac(RarityRoll.ModCount(g2) == 2 && CreatureStars.Of(g2) == 0,
            $"«+2 modifiers»: {RarityRoll.ModCount(g2)} modifiers on a creature of {CreatureStars.Of(g2)} stars");
        // The term max*2 > max holds only when max is positive. Without it, a zero cap would pass
        // the check without proving anything.
        Ac(CreatureStars.Of(gCap) == max * 2 && max * 2 > max,
            $"a cap twice the world's: «+50 stars» stops at {CreatureStars.Of(gCap)} stars (the world allows {max})");
        Ac(CreatureStars.Of(gFar) == 0 && Content.Of(gFar).Count == 0 && Content.StarCap(gFar) == max,
            "a creature outside the zones has nothing of them");

        // Content.Give is passed a null content, so the check expects only the world cap to apply.
        // It passes for 1 up to the larger of max and 2; with max 3 that is 1 to 3.
        Ac(Content.Give(gFar, null, ContentRow.Stars(50))
            && CreatureStars.Of(gFar) <= Mathf.Max(max, 2) && CreatureStars.Of(gFar) >= 1,
            $"rows given to one creature: «+50 stars» without a cap of its own stops at the world's ({CreatureStars.Of(gFar)} of {max})");
        // The stars zone is removed here so that a later check can confirm g keeps its 2 stars
        // after its zone ends.
        Content.RemoveZone("selftest.api.z.stars");

        // The expected life factor is (1 + 0.5 increased) × (1 + 1 more) = 3. Damage is 1 + 0.5
        // more = 1.5, and Content.More on "enemy-life" must read 2.
        Zone(zones, "selftest.api.z.life", life[0], new[]
        {
            ContentRow.EnemyLife(1f, moreForm: true),
            ContentRow.EnemyLife(0.5f, moreForm: false),
            ContentRow.EnemyDamage(0.5f, moreForm: true),
        });
        // The difficulty values are twice the world's scale plus one, so they always lie above the
        // world's.
        Zone(zones, "selftest.api.z.diff", life[1], new[]
        {
            ContentRow.DifficultyLife(Content.WorldLifeScale * 2 + 1),
            ContentRow.DifficultyDamage(Content.WorldDamageScale * 2 + 1),
        });
        Zone(zones, "selftest.api.z.lv", life[2], new[] { ContentRow.Levels(10) });
        Zone(zones, "selftest.api.z.set", life[3], new[] { ContentRow.LevelSet(77) });
        var gLife = Spawn(made, life[0], 1);
        var gDiff = Spawn(made, life[1], 1);
        var gLevel = Spawn(made, life[2], 1);
        var gSet = Spawn(made, life[3], 1);
        var gLate = Spawn(made, rift, 1);
        // gPlain stands at quantCant with no zone yet and is the baseline for every ratio below.
        var gPlain = Spawn(made, quantCant, 1);

        // This kind rule gives Greydwarfs of the content +0.5 quantity and 2 Thunderstone. gRift
        // spawns while it is set, and its loot tag is expected to keep the rule even after the
        // rule is cleared.
        Content.SetCreature("Greydwarf", contentShapes[0],
            ContentRow.Quantity(0.5f), ContentRow.ExtraItem("Thunderstone", 2f));
        yield return W(ArenaFlat);

        // This zone lands over gLate, which is already standing. The check expects it to have
        // reached gLate, with one star, before the try block runs.
        Zone(zones, "selftest.api.z.late", rift, new[] { ContentRow.Stars(1) });
        var gRift = Spawn(made, Spot(origin, ref slot), 1);
        yield return W(2.2f);

        try
        {
            // The kind rule is cleared first, so the loot checks below see it only through the tag
            // taken from gRift.
            Content.SetCreature("Greydwarf", null);
            var lifeNow = EnemyDifficulty.LifeFactor(gLife);
            var lifePlain = EnemyDifficulty.LifeFactor(gPlain);
            var damageNow = EnemyDifficulty.DamageFactor(gLife);
            var damagePlain = EnemyDifficulty.DamageFactor(gPlain);
            // Comparing ratios to gPlain cancels the world's own difficulty. Life must be within
            // 0.05 of ×3, damage within LumClipMax of ×1.5, and max health within 0.1 of ×3.
            Ac(Mathf.Abs(lifeNow / lifePlain - 3f) < 0.05f && Mathf.Abs(damageNow / damagePlain - 1.5f) < SelfTest.LumClipMax
                && Content.More(gLife, "enemy-life") == 2f
                && Mathf.Abs(gLife.GetMaxHealth() / gPlain.GetMaxHealth() - 3f) < 0.1f,
                $"100% more and 50% increased life: ×{lifeNow / lifePlain:0.##} (3), its health {gLife.GetMaxHealth():0} against {gPlain.GetMaxHealth():0}; 50% more damage: ×{damageNow / damagePlain:0.##}");

            // When the stage share is above 1.001, the zone's own difficulty must raise both life
            // and damage by more than 5%. Otherwise life must stay within 1% of a plain one.
            var part = EnemyDifficulty.StagePart(gPlain, true);
            var lifeWound = EnemyDifficulty.LifeFactor(gDiff) / lifePlain;
            var damageWound = EnemyDifficulty.DamageFactor(gDiff) / damagePlain;
            var tune = Content.WorldLifeScale * 2 + 1;
            Ac(part > 1.001f
                ? (lifeWound > 1.05f && damageWound > 1.05f)
                : (Mathf.Abs(lifeWound - 1f) < 0.01f),
                $"a difficulty of its own (life ×{tune:0.##}, damage ×{Content.WorldDamageScale * 2 + 1:0.##} of the ladder against the world's {Content.WorldLifeScale:0.##} / {Content.WorldDamageScale:0.##}): life ×{lifeWound:0.##}, damage ×{damageWound:0.##} of a plain one (stage share {part:0.##})");

            var lvl = CreatureLevels.Combat(gPlain);
            // The +10 is measured against the kind's StrengthLevel, not against gPlain's combat
            // level. The set row must give exactly 77.
            Ac(CreatureLevels.Combat(gLevel) == CreatureLevels.StrengthLevel(gPlain) + 10
                && CreatureLevels.Combat(gSet) == 77,
                $"levels: +10 -> {CreatureLevels.Combat(gLevel)} (a plain one {lvl}, its kind's {CreatureLevels.StrengthLevel(gPlain)}), set -> {CreatureLevels.Combat(gSet)}");

            Ac(CreatureStars.Of(gLate) == 1 && Content.ZonesAt(rift).Contains("selftest.api.z.late"),
                $"a zone that appeared over a standing creature reaches it within a second ({CreatureStars.Of(gLate)} star)");
            Ac(CreatureStars.Of(g) == 2, "a creature keeps what it got when its zone ends");

            var creatureTag = ContentRules.LootTag(gRift);
            // Both calls use the same key and arguments, and only the tag differs. The first gives
            // the baseline context quantBase.
            LootDrops.KillItems("creature", "contentapi:k1", quantCant, 20, 0, "Greydwarf", 0f, false, false, false, null, out var quantBase);
            var conditional = LootDrops.KillItems("creature", "contentapi:k1", quantCant, 20, 0, "Greydwarf", 0f, false, false, false, creatureTag, out var quantRift);
            // The tag must name the quantity rule and "c:" plus the content id. Quantity must rise
            // by exactly 0.5 and the drop must hold two Thunderstone.
            Ac(creatureTag.Contains("quantity") && creatureTag.Contains("c:" + contentShapes[0])
                && Mathf.Abs(quantRift.Quantity - quantBase.Quantity - 0.5f) < 0.001f
                && Count(conditional, "Thunderstone") == 2,
                $"a kind's rule on a kill: quantity {quantBase.Quantity:0.##} -> {quantRift.Quantity:0.##}, two sure extra items of the mod ({Count(conditional, "Thunderstone")}); the tag «{creatureTag}»");

            // With Standard and Zones both off, only the listed rows can give items: 3
            // Thunderstone, 2 runes, and at least 10 Coins for the one coin reward.
            var request = new LootRequest { Standard = false, Level = 50, Zones = false,
                Content = { ContentRow.ExtraItem("Thunderstone", 3f), ContentRow.ExtraReward("runes", 2f), ContentRow.ExtraReward("coins", 1f) } };
            var rolled = Selnotix.Api.Loot.Roll(request);
            // Runes are counted by matching each drop prefab's name against the Runes.All ids and
            // summing the stacks.
            var runesRolled = rolled.Where(i => Runes.All.Exists(r => r.Id == i.m_dropPrefab.name)).Sum(i => i.m_stack);
            Ac(Count(rolled, "Thunderstone") == 3 && runesRolled == 2 && Count(rolled, "Coins") >= 10,
                $"a request with content rows: {Count(rolled, "Thunderstone")} items of the mod, {runesRolled} runes, {Count(rolled, "Coins")} coins");

            Zone(zones, "selftest.api.z.loot", quantCant,
                new[] { ContentRow.ExtraItem("Thunderstone", 1f), ContentRow.Quantity(1f) });
            var atZone = new LootRequest { Standard = false, Level = 50, Position = quantCant };
            var atZone2 = Selnotix.Api.Loot.Roll(atZone);
            // The same roll at the same spot with Zones off must return an empty list, which shows
            // that all the items came from the zone.
            var outZone = Selnotix.Api.Loot.Roll(new LootRequest { Standard = false, Level = 50, Position = quantCant, Zones = false });
            Ac(Count(atZone2, "Thunderstone") == 1 && outZone.Count == 0 && Content.Number(quantCant, "quantity") == 1,
                $"a roll inside a zone takes its rows ({Count(atZone2, "Thunderstone")} item), with Zones off it does not ({outZone.Count})");

            // The attribute id is expected to be the content id plus ".quantity". An unknown
            // content, "difficulty-life" and an unknown reward type must each give null.
            string quantAtt = Content.Attribute(contentShapes[0], "quantity");
            string extraAtt = Content.Attribute(contentShapes[0], "extra", "runes");
            string encAtt = Content.Attribute("encounters", "rarity");
            string starsAtt = Content.Attribute(contentShapes[0], "stars");
            var unknownAtt = Content.Attribute("no.such", "quantity") != null
                || Content.Attribute(contentShapes[0], "difficulty-life") != null
                || Content.Attribute(contentShapes[0], "extra", "spoons") != null;
            CustomStats.Find(quantAtt, out var quantStat);
            CustomStats.Find(extraAtt, out var extraStat);
            CustomStats.Find(encAtt, out var encStat);
            CustomStats.Find(starsAtt, out var starsStat);
            var attrLine = Selnotix.Api.Attributes.Describe(new AttributeRow { Attribute = quantAtt, Value = 0.1f });
            // The mods give the content's attributes 0.25 quantity, 3 runes, 0.4 rarity (through
            // "encounters") and +2 stars. A kill tagged with the content must differ by exactly
            // these amounts.
            Rows(new[] { new Mod(quantStat, 0.25f), new Mod(extraStat, 3), new Mod(encStat, 0.4f), new Mod(starsStat, 2) });
            // The tag here is written directly in the "c:<id>:1" form rather than taken from a
            // creature.
            var inKind = LootDrops.KillItems("creature", "contentapi:k2", quantCant, 20, 0, "Greydwarf", 0f, false, false, false, $"c:{contentShapes[0]}:1", out var inCtx);
            var outKind = LootDrops.KillItems("creature", "contentapi:k2", quantCant, 20, 0, "Greydwarf", 0f, false, false, false, null, out var outCtx);
            // At least 3 more runes are expected on the kill inside the content than on the same
            // kill outside it.
            var moreRunes = inKind.Where(i => Runes.All.Exists(r => r.Id == i.m_dropPrefab.name)).Sum(i => i.m_stack)
                - outKind.Where(i => Runes.All.Exists(r => r.Id == i.m_dropPrefab.name)).Sum(i => i.m_stack);
            var rowsHere = Content.PlayerRows(contentShapes[0]);
            Ac(quantAtt == "selftest.api.rifts.quantity" && !unknownAtt
                && attrLine.Contains("Rifts")
                && Mathf.Abs(inCtx.Quantity - outCtx.Quantity - 0.25f) < 0.001f
                && Mathf.Abs(inCtx.Rarity - outCtx.Rarity - 0.4f) < 0.001f
                && moreRunes >= 3 && rowsHere.Exists(r => r.Module == "stars" && r.Value == 2),
                $"attributes for a content («{attrLine}»): a kill in it has +{inCtx.Quantity - outCtx.Quantity:0.##} quantity, +{inCtx.Rarity - outCtx.Rarity:0.##} rarity (of «encounters»), {moreRunes} extra runes; a kill elsewhere has none; the opener's rows carry +2 stars");

            Rows(System.Array.Empty<Mod>());
            var aff = Content.Affixes;
            // The same count, level, seed 7 and tag are used twice, so the two rolls must give the
            // same ids.
            var rolled1 = Content.RollAffixes(4, 60, 7, new[] { "area" });
            var rolled2 = Content.RollAffixes(4, 60, 7, new[] { "area" });
            // Tier is 1-based, so Tier 2 reads TierLevels[1]. A tier passes when level 60 reaches
            // its level, and a null TierLevels puts no gate on level.
            bool tiersOf = rolled1.All(a =>
            {
                var d = Content.Affix(a.Id);
                return d.TierLevels == null || 60 >= d.TierLevels[a.Tier - 1];
            });
            Ac(aff.Count >= 25 && rolled1.Count == 4
                && Ids(rolled1) == Ids(rolled2)
                && rolled1.Select(a => Content.Affix(a.Id).Family).Distinct().Count() == 4 && tiersOf
                && rolled1.All(a => Content.Affix(a.Id).Tags.Contains("area")),
                $"the pool: {aff.Count} affixes; four for a level 60 area by a seed, the same again, one of a family, tiers the level opens: {string.Join(" | ", rolled1.Select(Content.Describe).ToArray())}");
            // The affixes are packed to a string and unpacked. The ids must match, and every row
            // must describe to exactly one line.
            var roundTrip = Content.Unpack(Content.Pack(rolled1));
            var rows1 = Content.RowsOf(roundTrip);
            Ac(Ids(roundTrip) == Ids(rolled1)
                && rows1.Count >= 4 && Content.Describe(rows1).Count == rows1.Count,
                $"rolled affixes kept as a string and read back give the same {rows1.Count} rows");

            // The ExtraItem row starts at 0, and its value comes from the tier list. The check
            // expects the rolled value to lie between 0.1 and 0.5.
            var custom = new ContentAffix
            {
                Id = "selftest.api.stormy", Name = "Stormy",
                Rows =
                {
                    new ContentAffixRow(ContentRow.ExtraItem("Thunderstone", 0),
                        new[] { 0.5f, SelfTest.ArenaBumpsMax, 0.1f }),
                    new ContentAffixRow(ContentRow.EnemyLife(0, true),
                        new[] { 0.6f, 0.4f, 0.2f }),
                },
            };
            custom.Tags.Add("selftest");
            bool added = Content.AddAffix(custom);
            var mine = new ContentAffix { Id = "pov.mine",
                Rows = { new ContentAffixRow(ContentRow.Stars(1), Array.Empty<float>()) } };
            // Both adds must fail: one for the reserved-looking "pov." id and one for the unknown
            // module.
            bool notMine = Content.AddAffix(mine)
                || Content.AddAffix(new ContentAffix { Id = "selftest.api.bad",
                    Rows = { new ContentAffixRow(new ContentRow("no-such", 1, ContentForm.Added), Array.Empty<float>()) } });
            // Three are asked for, but only this custom affix carries the "selftest" tag, so
            // exactly one must come back.
            var custom2 = Content.RollAffixes(3, 60, 11, new[] { "selftest" });
            var customRows = Content.RowsOf(custom2);
            Ac(added && !notMine && custom2.Count == 1 && custom2[0].Id == "selftest.api.stormy"
                && customRows.Count == 2 && customRows[0].Item == "Thunderstone"
                && customRows[0].Value >= 0.1f && customRows[0].Value <= 0.5f,
                $"an affix of a mod from modules, with its own item as the extra reward: {Content.Describe(custom2.FirstOrDefault())}");
            // The finally block removes this affix again in case a check above throws.
            Content.RemoveAffix("selftest.api.stormy");

            // The floor piece is added to made so that the finally block destroys it, which should
            // end its anchored zone.
            var lamp = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"),
                Spot(origin, ref slot), Quaternion.identity);
            made.Add(lamp);
            var anchor = Content.Anchor(lamp, 6f, contentShapes[0],
                ContentRow.Stars(1), ContentRow.Rarity(0.2f));
            var onIt = Content.ZonesAt(lamp.transform.position);
            // Only one zone, whose id starts with "anchor.", may cover the object. It must carry
            // the 0.2 rarity, and a point 10 m away, outside the 6 m radius, must have no rows.
            Ac(anchor != null && onIt.Count == 1 && onIt[0].StartsWith("anchor.")
                && Content.Number(lamp.transform.position, "rarity") == 0.2f
                && Content.RowsAt(lamp.transform.position + Vector3.right * 10).Count == 0,
                $"a zone on an object: {onIt.Count} zone over it with its rows, none 10 m away");
        }
        finally
        {
            Rows(System.Array.Empty<Mod>());
            Content.SetCreature("Greydwarf", null);
            Content.RemoveAffix("selftest.api.stormy");
            foreach (var id in zones) Content.RemoveZone(id);
            foreach (var go in made)
            {
                // Unity objects that are already destroyed compare equal to null and are skipped.
                if (go == null) continue;
                var zn = go.GetComponent<ZNetView>();
                // Networked objects are claimed first and then destroyed through ZNetScene.
                // Objects with no valid ZNetView are destroyed locally.
                if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
                else UnityEngine.Object.Destroy(go);
            }
        }
        yield return W(ArenaBumpsMax);
        Content.ZonesAt(Vector3.zero);
        // The check passes only if no zone with the "anchor." prefix remains after its object was
        // destroyed in the finally block.
        Ac(Content.Zones.Count(z => z.StartsWith("anchor.")) == 0, "the object's zone ends with the object");

        Clear(p);
        Rows(System.Array.Empty<Mod>());
        // The summary shows OK only when acBad is still 0, and otherwise the number of failed
        // checks.
        Line($"  contentapi1201: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
    }
}
