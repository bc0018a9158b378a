/*
 * Runs four admin self-test coroutines that each change world or player state inside a try block
 * and restore it in a finally block. Each test first starts error capture with ErrStart and keeps
 * a local failure counter. The Check helper prints a FAIL line for every false condition. Between
 * steps the tests yield on W so that world-key changes and spawns can take effect. At the end each
 * test prints OK or its problem count, followed by the error summary from ErrStop. Clear and Rows
 * reset the player's test setup before and after a run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Checks that each ore becomes visible to MapSight only while its boss key is set. It clears
    /// all seven boss keys and then walks bosses and ores in parallel, setting and removing one key
    /// at a time. The arrays are paired by index, so ores[i] must be the ore unlocked by bosses[i],
    /// and both arrays must stay the same length. Going by the check messages, the false argument
    /// is the mastery path and must stay locked even after the boss key is set.
    /// </summary>
    private static IEnumerator AdminOres1024Step(Player p)
    {
        SelfTest.ErrStart();
        var bad = 0;
        void Check(bool ok, string what)
        {
            if (ok) return;
            bad++;
            SelfTest.Line("  FAIL " + what);
        }
        var zoneSystem = ZoneSystem.instance;
        var bosses = new[] { "defeated_eikthyr","defeated_gdking","defeated_bonemass","defeated_dragon",
                             "defeated_goblinking","defeated_queen","defeated_fader" };
        var ores = new[] { "CopperOre","IronScrap","SilverOre","BlackMetalScrap","Softtissue","FlametalOreNew","GoldOre" };
        var saved = new Dictionary<string, bool>();
        // The original key states are recorded before any change, so the finally block can put
        // back exactly what the world had.
        foreach (var k in bosses) saved[k] = zoneSystem.GetGlobalKey(k);
        int index;
        try
        {
            foreach (var k in bosses) zoneSystem.RemoveGlobalKey(k);
            // Waits after clearing every key, so the first "locked before boss" check sees a world
            // with no bosses defeated.
            yield return SelfTest.W(ArenaBumpsMax);
            for (index = 0; index < bosses.Length; index = index + 1)
            {
                var prefab = ZNetScene.instance.GetPrefab(ores[index]);
                Check(prefab != null, "t967 real ore prefab " + ores[index]);
                // A missing prefab is counted once as a failure and skipped, which avoids passing
                // null to MapSight for that ore.
                if (prefab == null) continue;
                Check(!MapSight.Sees(prefab, true, false), "t967 locked before boss: " + ores[index]);
                zoneSystem.SetGlobalKey(bosses[index]);
                yield return SelfTest.W(0.2f);
                Check(MapSight.Sees(prefab, true, false), "t967 unlocked after boss: " + ores[index]);
                Check(!MapSight.Sees(prefab, false, false), "t967 still requires mastery: " + ores[index]);
                // The key is removed again before the next ore, so only one boss key is set at any
                // time and each unlock is tested alone.
                zoneSystem.RemoveGlobalKey(bosses[index]);
                yield return SelfTest.W(0.2f);
                Check(!MapSight.Sees(prefab, true, false), "t967 relocked after boss-key reset: " + ores[index]);
            }
            // The third argument selects the separate azurite sight. It must still see Softtissue
            // and PT_Azurite, while ore sight alone must not see azurite.
            Check(MapSight.Sees(ZNetScene.instance.GetPrefab("Softtissue"), false, true), "t967 separate azurite sight still sees soft tissue");
            Check(MapSight.Sees(ZNetScene.instance.GetPrefab("PT_Azurite"), false, true), "t967 separate azurite sight still sees azurite");
            Check(!MapSight.Sees(ZNetScene.instance.GetPrefab("PT_Azurite"), true, false), "t967 ore sight does not replace azurite sight");
        }
        finally
        {
            foreach (var k in bosses)
            {
                if (saved[k]) zoneSystem.SetGlobalKey(k);
                else zoneSystem.RemoveGlobalKey(k);
            }
        }
        SelfTest.Line("  adminores1024: " + ((bad == 0) ? "OK" : (bad + " problem(s)")));
        SelfTest.Line("  errors: " + SelfTest.ErrStop());
        yield break;
    }
    /// <summary>
    /// Checks that corrupted zones and their creatures follow the world stage, meaning the count of
    /// defeated bosses, rather than their stored or geographic level. The test spawns a Runic
    /// Seeker into mother and a Mist Mother into warden, with AI turned off so they stay still. It
    /// feeds a remote zone entry whose Level of 999 is stale, then raises the stage one boss at a
    /// time. At every stage, health fractions of 0.63 and 0.41 must survive the rescale, and
    /// refreshing twice must not stack.
    /// </summary>
    private static IEnumerator AdminMist1024Step(Player p)
    {
        SelfTest.ErrStart();
        var bad = 0;
        void Check(bool ok, string what)
        {
            if (ok) return;
            bad++;
            SelfTest.Line("  FAIL " + what);
        }
        SelfTest.Clear(p);
        SelfTest.Rows(Array.Empty<Mod>());
        yield return SelfTest.ToArena(p);
        var zoneSystem = ZoneSystem.instance;
        var savedBosses = new Dictionary<string, bool>();
        // Boss keys come from CreatureLevels.Bosses; Item2 is used as the global key name and
        // Item3 as the biome that follows it.
        foreach (var boss in CreatureLevels.Bosses) savedBosses[boss.Item2] = zoneSystem.GetGlobalKey(boss.Item2);
        var savedKnown = new HashSet<string>(p.m_knownMaterial);
        // The names are swapped on purpose here: mother holds the Runic Seeker and its Character
        // is stored in wardenCharacter, while warden holds the Mist Mother, whose Character is
        // stored in motherCharacter.
        GameObject mother = null, warden = null, proxy = null;
        Character wardenCharacter = null, motherCharacter = null;
        float wardenHealth = 0f;
        CorruptZone zone = null;
        CorruptMap.Entry remote = null;
        try
        {
            foreach (var boss in CreatureLevels.Bosses) zoneSystem.RemoveGlobalKey(boss.Item2);
            yield return SelfTest.W(0.2f);
            mother = BlightMist.Spawn(ZNetScene.instance.GetPrefab("PT_Runic_Seeker"), p.transform.position + Vector3.right * 8f, Quaternion.identity, "", false);
            wardenCharacter = mother.GetComponent<Character>();
            var wardenAi = wardenCharacter.GetComponent<BaseAI>();
            if (wardenAi != null) wardenAi.enabled = false;
            // The starting maximum health is saved so that the check after the loop can prove
            // later stages made the creature stronger.
            wardenHealth = wardenCharacter.GetMaxHealth();
            warden = BlightMist.Spawn(MistMother.Prefab(), p.transform.position + Vector3.right * 20f, Quaternion.identity, "", true);
            motherCharacter = warden.GetComponent<Character>();
            var motherAi = motherCharacter.GetComponent<BaseAI>();
            if (motherAi != null) motherAi.enabled = false;
            BlightMist.FitWarden(motherCharacter, CreatureLevels.NextBossBiome());
            proxy = new GameObject("SelfTestMistProxy"); proxy.SetActive(false);
            zone = proxy.AddComponent<CorruptZone>();
            remote = new CorruptMap.Entry { Center = p.transform.position + Vector3.right * 80f, Seed = 1726, Radius = 30f, Uid = "selftest-mist", Level = 999, Population = 20 };
            // The loop starts at -1 to test the stage with no bosses defeated. At -1 the expected
            // biome is that of Bosses[0]. At the last index every key is set, so the expected
            // biome becomes DeepNorth.
            for (int index = -1; index < CreatureLevels.Bosses.Length; index++)
            {
                if (index >= 0) zoneSystem.SetGlobalKey(CreatureLevels.Bosses[index].Item2);
                yield return SelfTest.W(0.15f);
                var biome = index + 1 < CreatureLevels.Bosses.Length ? CreatureLevels.Bosses[index + 1].Item3 : Heightmap.Biome.DeepNorth;
                var level = BiomeLevels.Of(biome);
                // Three positions are used so that the zone level must match the world stage
                // regardless of location or radius. One is the origin with a radius of 40, the
                // other is at 9000,9000 with a radius of 300.
                Check(CreatureLevels.NextBossLevel() == level && CorruptZones.LevelAt(Vector3.zero, 1, 40f) == level &&
                    CorruptZones.LevelAt(new Vector3(9000f, 0f, 9000f), 9, 300f) == level, "t1726 all new zones follow world stage " + biome + " level " + level);
                zone.FeedRemote(remote);
                // Sets health to 63 percent before the refresh. The check that follows requires
                // the fraction to stay within 0.001 after the maximum health is rescaled, so that
                // the refresh does not heal.
                motherCharacter.SetHealth(motherCharacter.GetMaxHealth() * 0.63f);
                BlightMist.RefreshProgress(motherCharacter);
                // The expected maximum is the anchor health for the biome's anchor, multiplied by
                // 1.3 and by GbClear. A 3.5 percent tolerance is allowed.
                var expectedMaximum = BlightMist.AnchorHealth(RunicKin.AnchorFor(biome)) * 1.3f * GbClear;
                Check(Mathf.Abs(motherCharacter.GetMaxHealth() / expectedMaximum - 1f) < 0.035f && Mathf.Abs(motherCharacter.GetHealth() / motherCharacter.GetMaxHealth() - 0.63f) < 0.001f, "t1726 existing Mist Mother scales to world stage without healing");
                Check(zone.Level == level && zone.Top == biome, "t1726 existing remote zone ignores stale geographic level");
                wardenCharacter.SetHealth(wardenCharacter.GetMaxHealth() * 0.41f);
                BlightMist.RefreshProgress(wardenCharacter); EnemyDifficulty.Ensure(wardenCharacter);
                var wardenMaximum = wardenCharacter.GetMaxHealth();
                Check(CreatureLevels.Of(wardenCharacter) == level && CreatureLevels.Combat(wardenCharacter) == level && Mathf.Abs(wardenCharacter.GetHealth() / wardenMaximum - 0.41f) < 0.001f, "t1726 existing creature reward/combat levels advance without healing");
                // A second refresh and Ensure must leave maximum health unchanged to within 0.01,
                // which catches scaling that multiplies onto an already scaled value.
                BlightMist.RefreshProgress(wardenCharacter); EnemyDifficulty.Ensure(wardenCharacter);
                Check(Mathf.Abs(wardenCharacter.GetMaxHealth() - wardenMaximum) < 0.01f, "t1726 repeated refresh does not compound strength");
            }
            Check(wardenCharacter.GetMaxHealth() > wardenHealth, "t1726 later world stages increase creature strength");
            // Setting the saved progress level to 0 makes the creature look like an old save. The
            // next refresh must migrate it while keeping the 41 percent health fraction.
            wardenCharacter.m_nview.GetZDO().Set("pt_blight_progress_level", 0);
            BlightMist.RefreshProgress(wardenCharacter);
            var migratedFraction = wardenCharacter.GetHealth() / wardenCharacter.GetMaxHealth();
            Check(Mathf.Abs(migratedFraction - 0.41f) < 0.001f, "t1726 old saved creature migration preserves health fraction");
            // Replaces the known materials with only five early materials, so that FullRecipe has
            // to reject the Mistlands weapons.
            p.m_knownMaterial.Clear();
            foreach (var name in new[] { "Wood", "Stone", "Resin", "Flint", "LeatherScraps" })
            {
                var item = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                if (item != null) p.m_knownMaterial.Add(item.m_itemData.m_shared.m_name);
            }
            Check(!LootDrops.FullRecipe(p, "THSwordKrom") && !LootDrops.FullRecipe(p, "SwordMistwalker"), "t1728 early known materials do not unlock Mistlands equipment");
            Check(MistMother.Prefab().GetComponent<Character>().m_defeatSetGlobalKey != "defeated_queen", "t1728 Mist Mother does not grant the Queen world unlock");
        }
        finally
        {
            foreach (var boss in CreatureLevels.Bosses)
                if (savedBosses[boss.Item2]) zoneSystem.SetGlobalKey(boss.Item2); else zoneSystem.RemoveGlobalKey(boss.Item2);
            p.m_knownMaterial.Clear();
            foreach (var item in savedKnown) p.m_knownMaterial.Add(item);
            if (warden != null) ZNetScene.instance.Destroy(warden);
            if (mother != null) ZNetScene.instance.Destroy(mother);
            if (proxy != null) UnityEngine.Object.Destroy(proxy);
        }
        SelfTest.Clear(p);
        SelfTest.Rows(Array.Empty<Mod>());
        SelfTest.Line("  adminmist1024: " + ((bad == 0) ? "OK" : (bad + " problem(s)")));
        SelfTest.Line("  errors: " + SelfTest.ErrStop());
        yield break;
    }
    /// <summary>
    /// Checks the blood altar's rune storage and boss summon against a temporary corrupted zone
    /// with a fixed uid. Any characters left over from an earlier run that carry that uid are
    /// destroyed first. The test places the altar and waits for it to appear, then exercises the
    /// storage cap, withdrawal and summoning. Once the Mist Mother is summoned, the altar must
    /// refuse to store or withdraw runes.
    /// </summary>
    private static IEnumerator AdminMotherBlood1024Step(Player p)
    {
        SelfTest.ErrStart();
        var bad = 0;
        void Check(bool ok, string what)
        {
            if (ok) return;
            bad++;
            SelfTest.Line("  FAIL " + what);
        }
        SelfTest.Clear(p);
        SelfTest.Rows(Array.Empty<Mod>());
        var uid = "selftest-blood-1770";
        var origin = p.transform.position + p.transform.forward * 8f;
        // The character list is copied with ToArray because destroying characters while iterating
        // the live list could change it during the loop.
        foreach (var character in Character.GetAllCharacters().ToArray())
        {
            if (character != null && character.m_nview != null && character.m_nview.IsValid() &&
                character.m_nview.GetZDO().GetString(BlightMist.ZoneKey) == uid)
                ZNetScene.instance.Destroy(character.gameObject);
        }
        var proxy = new GameObject("SelfTestMotherBloodZone");
        var zone = proxy.AddComponent<CorruptZone>();
        // State 1 and the altar position at the zone centre give the zone an altar for SpawnMother
        // to draw stored runes from.
        zone.FeedRemote(new CorruptMap.Entry { Center = origin, Altar = origin, Seed = 1770, Radius = 15f, Uid = uid, State = 1 });
        BlightAltar.Place(origin, uid); yield return SelfTest.W(0.7f);
        // The altar is found by matching its uid, so that another altar elsewhere in the scene
        // cannot be picked up by mistake.
        var altar = UnityEngine.Object.FindObjectsByType<BlightAltar.Altar>(FindObjectsSortMode.None).FirstOrDefault(item => item.Uid == uid);
        Character mother = null;
        try
        {
            Check(altar != null, "t1770 test altar exists");
            if (altar == null) yield break;
            // Starts with a stack of 8 and offers it six times. With a cap of 5, five runes are
            // stored and the sixth offer is refused, leaving 3 in the stack.
            var rune = SelfTest.GiveRaw(p, "PT_RuneOfBloodChallenge"); rune.m_stack = 8;
            for (var index = 0; index < 6; index = index + 1) altar.UseItem(p, rune);
            Check(altar.Blood == 5 && rune.m_stack == 3, "t1770 five-rune cap consumes exactly five, sixth preserved");
            Check(altar.GetHoverText().Contains("5/5"), "t1770 hover shows stored runes");
            // Withdrawing all five must bring the player's total back to 8 across all stacks. The
            // stored count must drop to 0.
            Check(altar.TakeBlood(p) && altar.Blood == 0 && p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == "PT_RuneOfBloodChallenge").Sum(i => i.m_stack) == 8, "t1770 runes can be withdrawn without loss");
            rune = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab?.name == "PT_RuneOfBloodChallenge");
            // Three runes are stored before summoning. The check below expects the mother to come
            // out at level 4, with the stored blood consumed down to 0.
            for (var index = 0; index < 3; index = index + 1) altar.UseItem(p, rune);
            zone.SpawnMother(); yield return SelfTest.W(0.7f);
            mother = Character.GetAllCharacters().FirstOrDefault(item => item.m_nview.GetZDO().GetString(BlightMist.ZoneKey) == uid && item.m_nview.GetZDO().GetBool(BlightMist.WardenKey));
            Check(mother != null && mother.GetLevel() == 4 && altar.Blood == 0, "t1770 summoned mother level=" + mother?.GetLevel() + ", stored blood=" + altar.Blood + "; expected level 4 and zero blood");
            Check(!altar.UseItem(p, rune) && !altar.TakeBlood(p), "t1770 summoned encounter rejects rune changes");
            // FitWarden runs again on the summoned mother. Its maximum health must stay within 3.5
            // percent, so that stage fitting does not wipe out the bonus from the blood runes.
            if (mother != null) { var before = mother.GetMaxHealth(); BlightMist.FitWarden(mother, zone.Top); Check(Mathf.Abs(mother.GetMaxHealth() / before - 1f) < 0.035f, "t1770 stage fitting preserves blood-star health"); }
        }
        finally
        {
            if (mother != null) ZNetScene.instance.Destroy(mother.gameObject);
            if (altar != null) ZNetScene.instance.Destroy(altar.gameObject);
            UnityEngine.Object.Destroy(proxy);
            Clear(p); Rows(Array.Empty<Mod>());
        }
        Line("  adminmotherblood1024: " + ((bad == 0) ? "OK" : (bad + " problem(s)")));
        Line("  errors: " + ErrStop());
        yield break;
    }
    /// <summary>
    /// Checks the mass-planting grid's anchor cycling and resizing, then previews a 3 by 3 sapling
    /// grid with the Cultivator and captures screenshots. The width, length, snap point and
    /// placement-cost flag are saved first and restored in the finally block.
    /// </summary>
    private static IEnumerator AdminPlant1024Step(Player p)
    {
        SelfTest.ErrStart();
        var bad = 0;
        void Check(bool ok, string what)
        {
            if (ok) return;
            bad++;
            SelfTest.Line("  FAIL " + what);
        }
        SelfTest.Clear(p);
        SelfTest.Rows(Array.Empty<Mod>());
        yield return SelfTest.ToArena(p);
        int width = Plugin.MassPlantWidth.Value;
        int length = Plugin.MassPlantLength.Value;
        int snapPoint = MassPlant.snapPoint;
        bool noPlacementCost = p.m_noPlacementCost;
        try
        {
            Plugin.MassPlantWidth.Value = 3;
            Plugin.MassPlantLength.Value = 3;
            MassPlant.snapPoint = 0;
            HashSet<Vector4> extents = new HashSet<Vector4>();
            for (int i = 0; i < 5; i++)
            {
                Vector4 testExtent = MassPlant.TestExtent;
                extents.Add(testExtent);
                // On a 3 by 3 grid each extent must span exactly 2 on both axes, which gives nine
                // cells. It must also contain 0, so the cursor cell stays inside the grid for
                // every anchor.
                Check(testExtent.y - testExtent.x == 2f && testExtent.w - testExtent.z == 2f && testExtent.x <= 0f && testExtent.y >= 0f && testExtent.z <= 0f && testExtent.w >= 0f, "t1745 anchor " + i + " keeps nine cells and cursor on the grid");
                MassPlant.ChangeAnchor(1);
            }
            // Five calls to ChangeAnchor(1) must produce five different extents and return the
            // snap point to 0.
            Check(extents.Count == 5 && MassPlant.snapPoint == 0, "t1745 five distinct anchors cycle back to centre");
            MassPlant.ChangeAnchor(-1);
            // Stepping back once from 0 must wrap around to the last anchor, 4.
            Check(MassPlant.snapPoint == 4, "t1745 reverse anchor cycle wraps");
            MassPlant.Resize(true);
            MassPlant.Resize(false);
            // Starting from 3 by 3, Resize(true) and Resize(false) must each grow a different
            // dimension by one, giving 4 by 4.
            Check(Plugin.MassPlantWidth.Value == 4 && Plugin.MassPlantLength.Value == 4, "t1745 rows and columns resize independently");
            Plugin.MassPlantWidth.Value = 15;
            // With the width at the maximum of 15, Resize(false) must wrap it round to 1.
            MassPlant.Resize(false);
            Check(Plugin.MassPlantWidth.Value == 1, "t1745 size remains within 1 to 15");
            Plugin.MassPlantWidth.Value = 3;
            Plugin.MassPlantLength.Value = 3;
            MassPlant.snapPoint = 0;
            // Grants the MassPlant stat so that the preview uses the grid rather than a single
            // piece.
            SelfTest.Rows(new Mod[]
            {
                new Mod(Stat.MassPlant, 1f, false)
            });
            ItemDrop.ItemData itemData = SelfTest.GiveRaw(p, "Cultivator");
            p.EquipItem(itemData, false);
            yield return SelfTest.W(0.5f);
            // Turning off placement cost lets the sapling preview run without the player carrying
            // seeds.
            p.m_noPlacementCost = true;
            // Tries both prefab names and uses whichever one exists.
            Piece component = (ZNetScene.instance.GetPrefab("Beech_Sapling") ?? ZNetScene.instance.GetPrefab("Sapling_Beech")).GetComponent<Piece>();
            p.m_buildPieces.SetCategory((int)component.m_category);
            Check(p.SetSelectedPiece(component), "t1745 native selection accepts sapling");
            SelfTest.RcLook(p, Vector3.forward + Vector3.down * 0.7f);
            yield return SelfTest.Shot("t1745-massplant-centre", 2f);
            Check(p.m_placementGhost != null && p.m_placementGhost.GetComponent<Plant>() != null, "t1745 preview selects a real seedling");
            MassPlant.ChangeAnchor(1);
            yield return SelfTest.Shot("t1745-massplant-corner", 0.7f);
        }
        finally
        {
            Plugin.MassPlantWidth.Value = width;
            Plugin.MassPlantLength.Value = length;
            MassPlant.snapPoint = snapPoint;
            p.m_noPlacementCost = noPlacementCost;
            SelfTest.Clear(p);
            SelfTest.Rows(Array.Empty<Mod>());
        }
        SelfTest.Line("  adminplant1024: " + ((bad == 0) ? "OK" : (bad + " problem(s)")));
        SelfTest.Line("  errors: " + SelfTest.ErrStop());
        yield break;
    }
}
