/*
 * Four coroutine self-tests run against a live player and world. Each one follows the same steps.
 * It saves the shared state it will change (known materials, boss global keys, the equipment loot
 * gate), changes that state, and checks behaviour with a local Assert that counts failures and
 * prints FAIL lines. A finally block then puts the saved state back, and the test prints OK or the
 * number of problems, plus the result of ErrStop. They have to run as coroutines because they
 * yield W(...) waits so that key and spawn changes can take effect before the next check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Checks how the equipment gear pool depends on which materials the player knows. It runs
        /// two passes: a small set of basic materials, then eight more meadows materials.
        /// </summary>
        static IEnumerator adminlootpool1024(Player p)
        {
            ErrStart();
            var bad = 0;
            // A copy, not a reference, so the finally block can rebuild the player's real set
            // after it is cleared below.
            var known = new HashSet<string>(p.m_knownMaterial);
            // The equipment gate value is saved here, set to 0 for the whole test, and put back in
            // finally.
            var gate = LootSystem.GateEntry(LootSystem.Group.Equipment);
            var gVal = gate.Value;
            try
            {
                gate.Value = 0;
                // Starts from an empty set so that only the listed ids count as known.
                p.m_knownMaterial.Clear();
                // The set is not cleared between the passes, so the second pass adds to the first.
                // Pass one knows at most 3 materials and pass two at most 3 + 8 = 11.
                var densities = new[] { new[] { "Wood", "Stone", "Resin" },
                    new[] { "Flint", "LeatherScraps", "DeerHide", "BoneFragments", "Feathers",
                        "Upgrader0Weapon", "Upgrader0Armor", "Upgrader1Weapon" } };
                foreach (var dense in densities)
                {
                    foreach (var known_id in dense)
                    {
                        var kp = ObjectDB.instance.GetItemPrefab(known_id);
                        // Stores the shared m_name of the item, not its prefab id. Ids with no
                        // prefab are skipped.
                        if (kp != null) p.m_knownMaterial.Add(kp.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                    }
                    var sparse = LootDrops.GearCandidates(p, false);
                    // The count of elemental or blood magic weapons is only logged, never
                    // asserted.
                    var magic = sparse.Count(go => { var st = go.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType;
                        return st == Skills.SkillType.ElementalMagic || st == Skills.SkillType.BloodMagic; });
                    Line($"  t1749 known materials={p.m_knownMaterial.Count}, gear pool={sparse.Count}, magic weapons={magic}: " +
                         string.Join(AgComma, sparse.Select(go => go.name)));
                    // Only the eight-id list is longer than 3, so the probes and the cache reset
                    // run on the second pass only.
                    if (dense.Length > 3)
                    {
                        foreach (var id in new[] { "Club", "ClubWood", "AxeFlint", "SpearFlint", "ArmorLeatherChest", "Bow" })
                        {
                            var pf = ObjectDB.instance.GetItemPrefab(id);
                            // The cloned item data gets its drop prefab set before it goes to
                            // Rarity.CanHave. It stays null when the prefab is missing, which the
                            // ?. accesses below allow for.
                            var it = pf != null ? pf.GetComponent<ItemDrop>().m_itemData.Clone() : null;
                            if (it != null) it.m_dropPrefab = pf;
                            // Collects every recipe whose output prefab name matches the probed
                            // id, so the log can show how many exist and how many are enabled.
                            var recipes = ObjectDB.instance.m_recipes.Where(r =>
                                r != null && r.m_item != null && r.m_item.gameObject.name == id).ToList();
                            // The missing list holds each distinct resource prefab name, across
                            // those recipes, that the known set does not contain.
                            Line($"  t1749 probe {id}: exists={pf != null}, rarity={Rarity.CanHave(it)}, " +
                                 $"stack={it?.m_shared?.m_maxStackSize}, fullRecipe={LootDrops.FullRecipe(p, id)}, " +
                                 $"recipes={recipes.Count}, enabled={recipes.Count(r => r.m_enabled)}; missing=" +
                                 string.Join(",", recipes.SelectMany(r => r.m_resources)
                                    .Where(q => !p.m_knownMaterial.Contains(q.m_resItem.gameObject.name))
                                    .Select(q => q.m_resItem.gameObject.name).Distinct()));
                        }
                        // Uses reflection to set LootDrops' private static gearAll field to null,
                        // then calls GearCandidates again. The logged list can then be compared
                        // with the pool built before the reset.
                        AccessTools.Field(typeof(LootDrops), "gearAll").SetValue(null, null);
                        var regenerated = LootDrops.GearCandidates(p, false);
                        Line("  t1749 after fresh cache: " + string.Join(AgComma, regenerated.Select(go => go.name)));
                    }
                    // These asserts check the pool taken before the reset, not the regenerated
                    // one.
                    if (dense.Length > 3)
                        foreach (var id in new[] { "Club", "AxeFlint", "SpearFlint", "ArmorLeatherChest", "Bow" })
                            Assert(sparse.Any(go => go.name == id), "t1749 meadows pool includes " + id);
                    // This exclusion is checked on both passes, with 3 known materials and with
                    // 11.
                    Assert(!sparse.Any(go => go.name == "THSwordKrom" || go.name == "SwordMistwalker"),
                        "t1728 undiscovered Mistlands recipes excluded from the actual equipment pool");
                }
            }
            finally
            {
                // Clear then UnionWith restores exactly the saved set, dropping anything the test
                // added.
                p.m_knownMaterial.Clear();
                p.m_knownMaterial.UnionWith(known);
                gate.Value = gVal;
            }
            yield return W(0.1f);
            Line($"  adminlootpool1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line($"  errors: {ErrStop()}");

            // Each test has its own Assert so it updates that test's own bad counter.
            void Assert(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAIL " + what);
            }
        }

        /// <summary>
        /// Removes every boss key, spawns a warden and a Mist Mother, then adds boss keys one at a
        /// time. At each stage it checks that levels and max health follow the next boss biome
        /// while the current health fraction is kept.
        /// </summary>
        static IEnumerator adminmist1024(Player p)
        {
            ErrStart();
            var bad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);
            var zone = ZoneSystem.instance;
            var bosses = new Dictionary<string, bool>();
            // Records whether each boss key was set, so Restore can set or remove each one back to
            // its earlier state.
            foreach (var b in CreatureLevels.Bosses) bosses[b.globalKey] = zone.GetGlobalKey(b.globalKey);
            var known = new HashSet<string>(p.m_knownMaterial);
            // These are declared outside the try so Restore can destroy whatever was created, even
            // if the test stops partway.
            GameObject probeWarden = null, motherAsset = null, proxy = null;
            Character warden = null, mother = null;
            CorruptZone remote = null; CorruptMap.Entry entry = null;
            float wardenMax0 = 0f;
            try
            {
                foreach (var b in CreatureLevels.Bosses) zone.RemoveGlobalKey(b.globalKey);
                yield return W(0.2f);
                // Spawned 8 units to the right. Its BaseAI, if there is one, is disabled before
                // its health is read and changed.
                probeWarden = BlightMist.Spawn(ZNetScene.instance.GetPrefab("PT_Runic_Seeker"),
                    p.transform.position + Vector3.right * 8f, Quaternion.identity, "", false);
                warden = probeWarden.GetComponent<Character>();
                var wAi = warden.GetComponent<BaseAI>();
                if (wAi != null) wAi.enabled = false;
                // The baseline max health with no boss keys set; the check after the loop compares
                // against it.
                wardenMax0 = warden.GetMaxHealth();
                motherAsset = BlightMist.Spawn(MistMother.Prefab(), p.transform.position + Vector3.right * 20f,
                    Quaternion.identity, "", true);
                mother = motherAsset.GetComponent<Character>();
                var meAi = mother.GetComponent<BaseAI>();
                if (meAi != null) meAi.enabled = false;
                BlightMist.FitWarden(mother, CreatureLevels.NextBossBiome());
                // The CorruptZone sits on an inactive object. Its entry carries Level 999, which
                // the checks below expect to be replaced by the stage level.
                proxy = new GameObject("SelfTestMistProxy"); proxy.SetActive(false);
                remote = proxy.AddComponent<CorruptZone>();
                entry = new CorruptMap.Entry { Center = p.transform.position + Vector3.right * 80f,
                    Seed = 1726, Radius = 30f, Uid = "selftest-mist", Level = 999, Population = 20 };
                // b = -1 is the stage with no keys. Each later step sets the key of boss b, and
                // top becomes the next boss's biome. For example, with b = -1, top is
                // Bosses[0].biome. After the last boss, top is DeepNorth.
                for (var b = -1; b < CreatureLevels.Bosses.Length; b++)
                {
                    if (b >= 0) zone.SetGlobalKey(CreatureLevels.Bosses[b].globalKey);
                    yield return W(0.15f);
                    var top = b + 1 < CreatureLevels.Bosses.Length ? CreatureLevels.Bosses[b + 1].biome : Heightmap.Biome.DeepNorth;
                    var level = BiomeLevels.Of(top);
                    // NextBossLevel and LevelAt at two far-apart positions with different
                    // arguments must all return the same stage level.
                    Assert(CreatureLevels.NextBossLevel() == level &&
                           CorruptZones.LevelAt(Vector3.zero, 1, SweepRadius) == level &&
                           CorruptZones.LevelAt(new Vector3(9000f, 0f, 9000f), 9, 300f) == level,
                        "t1726 all new zones follow world stage " + top + " level " + level);
                    remote.FeedRemote(entry);
                    // Sets health to 63%, then refreshes. Max health must be within 3.5% of
                    // AnchorHealth × 1.3 × 12, and the fraction must stay 0.63 to within 0.001.
                    mother.SetHealth(mother.GetMaxHealth() * 0.63f);
                    BlightMist.RefreshProgress(mother);
                    var motherFull = BlightMist.AnchorHealth(RunicKin.AnchorFor(top)) * 1.3f * 12f;
                    Assert(Mathf.Abs(mother.GetMaxHealth() / motherFull - 1f) < 0.035f &&
                               Mathf.Abs(mother.GetHealth() / mother.GetMaxHealth() - 0.63f) < 0.001f,
                        "t1726 existing Mist Mother scales to world stage without healing");
                    Assert(remote.Level == level && remote.Top == top,
                        "t1726 existing remote zone ignores stale geographic level");

                    // Same check for the warden at 41% health. It also checks that the reward and
                    // combat levels equal the stage level.
                    warden.SetHealth(warden.GetMaxHealth() * 0.41f);
                    BlightMist.RefreshProgress(warden);
                    EnemyDifficulty.Ensure(warden);
                    var wardenMax = warden.GetMaxHealth();
                    Assert(CreatureLevels.Of(warden) == level && CreatureLevels.Combat(warden) == level &&
                               Mathf.Abs(warden.GetHealth() / wardenMax - 0.41f) < 0.001f,
                        "t1726 existing creature reward/combat levels advance without healing");
                    // A second refresh and Ensure must not change max health by more than 0.01.
                    BlightMist.RefreshProgress(warden);
                    EnemyDifficulty.Ensure(warden);
                    Assert(Mathf.Abs(warden.GetMaxHealth() - wardenMax) < 0.01f,
                        "t1726 repeated refresh does not compound strength");
                }
                // Compares the warden's max health at the last stage with its value when no keys
                // were set.
                Assert(warden.GetMaxHealth() > wardenMax0,
                    "t1726 later world stages increase creature strength");
                // Sets the saved progress level to 0 on the ZDO and refreshes again; the 41%
                // fraction must survive.
                warden.m_nview.GetZDO().Set("pt_blight_progress_level", 0);
                BlightMist.RefreshProgress(warden);
                Assert(Mathf.Abs(warden.GetHealth() / warden.GetMaxHealth() - 0.41f) < 0.001f,
                    "t1726 old saved creature migration preserves health fraction");

                // Only five early materials are known for the Mistlands recipe checks that follow.
                p.m_knownMaterial.Clear();
                foreach (var materialId in new[] { "Wood", "Stone", "Resin", "Flint", "LeatherScraps" })
                {
                    var md = ObjectDB.instance.GetItemPrefab(materialId)?.GetComponent<ItemDrop>();
                    if (md != null) p.m_knownMaterial.Add(md.m_itemData.m_shared.m_name);
                }
                Assert(!LootDrops.FullRecipe(p, "THSwordKrom") && !LootDrops.FullRecipe(p, "SwordMistwalker"),
                    "t1728 early known materials do not unlock Mistlands equipment");
                Assert(MistMother.Prefab().GetComponent<Character>().m_defeatSetGlobalKey != "defeated_queen",
                    "t1728 Mist Mother does not grant the Queen world unlock");
                // Only the locals that Restore does not use are cleared; the spawned objects are
                // still destroyed there.
                mother = null; warden = null; remote = null; entry = null;
            }
            finally { Restore(); }
            Clear(p);
            Rows();
            Line($"  adminmist1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line($"  errors: {ErrStop()}");

            // Called from finally, so it also runs if the coroutine is stopped before it finishes.
            void Restore()
            {
                foreach (var b in CreatureLevels.Bosses)
                    if (bosses[b.globalKey]) zone.SetGlobalKey(b.globalKey); else zone.RemoveGlobalKey(b.globalKey);
                p.m_knownMaterial.Clear();
                foreach (var m in known) p.m_knownMaterial.Add(m);
                // Each object is destroyed only if it was created before the test stopped.
                if (motherAsset != null) ZNetScene.instance.Destroy(motherAsset);
                if (probeWarden != null) ZNetScene.instance.Destroy(probeWarden);
                if (proxy != null) UnityEngine.Object.Destroy(proxy);
            }

            void Assert(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAIL " + what);
            }
        }

        /// <summary>
        /// Tests storing and withdrawing runes at a blight altar, and summoning the Mist Mother
        /// from stored runes.
        /// </summary>
        static IEnumerator adminmotherblood1024(Player p)
        {
            ErrStart();
            var bad = 0;
            Clear(p);
            Rows();
            var uid = "selftest-blood-1770";
            var at = p.transform.position + p.transform.forward * 8f;
            // Destroys any existing character whose ZDO zone key matches this test's uid before
            // the new zone is set up.
            foreach (var x in Character.GetAllCharacters().ToArray())
                if (x != null && x.m_nview != null && x.m_nview.IsValid() && x.m_nview.GetZDO().GetString(BlightMist.ZoneKey, "") == uid)
                    ZNetScene.instance.Destroy(x.gameObject);
            var proxy = new GameObject("SelfTestMotherBloodZone");
            var zone = proxy.AddComponent<CorruptZone>();
            zone.FeedRemote(new CorruptMap.Entry { Center = at, Altar = at, Seed = 1770, Radius = 15f, Uid = uid, State = 1 });
            BlightAltar.Place(at, uid);
            // Waits before looking up the placed altar by the uid stored in its ZDO.
            yield return W(0.7f);
            var altar = UnityEngine.Object.FindObjectsByType<BlightAltar.Altar>(FindObjectsSortMode.None)
                .FirstOrDefault(a => a.GetComponent<ZNetView>().GetZDO().GetString(BlightMist.UidKey, "") == uid);
            Character mother = null;
            try
            {
            Assert(altar != null, "t1770 test altar exists");
            // yield break inside the try still runs the finally cleanup.
            if (altar == null) yield break;
            var rune = GiveRaw(p, "PT_RuneOfBloodChallenge");
            // 8 runes and six UseItem calls. The check expects the altar to stop at 5 stored,
            // leaving 3 in the stack.
            rune.m_stack = 8;
            for (var i = 0; i < 6; i++) altar.UseItem(p, rune);
            Assert(altar.Blood == 5 && rune.m_stack == 3, "t1770 five-rune cap consumes exactly five, sixth preserved");
            Assert(altar.GetHoverText().Contains("5/5"), "t1770 hover shows stored runes");
            // Withdrawing all 5 must bring the total back to 8. The total is summed over every
            // matching stack in the inventory.
            Assert(altar.TakeBlood(p) && altar.Blood == 0 &&
                   p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == "PT_RuneOfBloodChallenge").Sum(i => i.m_stack) == 8,
                "t1770 runes can be withdrawn without loss");
            // Takes the first rune stack found in the inventory again instead of reusing the
            // earlier item reference.
            rune = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab?.name == "PT_RuneOfBloodChallenge");
            // Stores three runes before the summon. The assert expects a level 4 mother and zero
            // blood left on the altar.
            for (var i = 0; i < 3; i++) altar.UseItem(p, rune);
            zone.SpawnMother();
            yield return W(0.7f);
            mother = Character.GetAllCharacters().FirstOrDefault(c => c.IsBoss() && c.GetPrefabName() == "BmMistMother_PT");
            Assert(mother != null && mother.GetLevel() == 4 && altar.Blood == 0,
                $"t1770 summoned mother level={mother?.GetLevel()}, stored blood={altar.Blood}; expected level 4 and zero blood");
            // Once the mother is summoned, both adding and withdrawing runes must be rejected.
            Assert(!altar.UseItem(p, rune) && !altar.TakeBlood(p), "t1770 summoned encounter rejects rune changes");
            if (mother != null)
            {
                var before = mother.GetMaxHealth();
                // Refitting to the zone's top biome must keep max health within 3.5% of its value
                // before the refit.
                BlightMist.FitWarden(mother, zone.Top);
                Assert(Mathf.Abs(mother.GetMaxHealth() / before - 1f) < 0.035f,
                    "t1770 stage fitting preserves blood-star health");
            }
            }
            finally
            {
            if (mother != null) ZNetScene.instance.Destroy(mother.gameObject);
            if (altar != null) ZNetScene.instance.Destroy(altar.gameObject);
            UnityEngine.Object.Destroy(proxy);
            Clear(p);
            Rows();
            }
            Line($"  adminmotherblood1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line($"  errors: {ErrStop()}");

            void Assert(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAIL " + what);
            }
        }

        /// <summary>
        /// Checks that map sight of each ore is controlled by a single boss key. gates[i] is paired
        /// with oresProbe[i] by index, and both arrays have seven entries.
        /// </summary>
        static IEnumerator adminores1024(Player p)
        {
            ErrStart();
            var bad = 0;
            var zone = ZoneSystem.instance;
            var gates = new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
                "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
            var oresProbe = new[] { "CopperOre", "IronScrap", "SilverOre", "BlackMetalScrap",
                "Softtissue", "FlametalOreNew", "GoldOre" };
            var keys = new Dictionary<string, bool>();
            foreach (var g in gates) keys[g] = zone.GetGlobalKey(g);
            try
            {
                // All seven keys are removed first, so in each step ore i is tested with only its
                // own key set.
                foreach (var g in gates) zone.RemoveGlobalKey(g);
                yield return W(0.3f);
                for (var i = 0; i < gates.Length; i++)
                {
                    var prefab = ZNetScene.instance.GetPrefab(oresProbe[i]);
                    Assert(prefab != null, "t967 real ore prefab " + oresProbe[i]);
                    if (prefab == null) continue;
                    // With only the first flag, the ore must be hidden before its key is set,
                    // visible after, and hidden again once the key is removed. With neither flag
                    // it must stay hidden even while the key is set.
                    Assert(!MapSight.Sees(prefab, true, false), "t967 locked before boss: " + oresProbe[i]);
                    zone.SetGlobalKey(gates[i]); yield return W(0.2f);
                    Assert(MapSight.Sees(prefab, true, false), "t967 unlocked after boss: " + oresProbe[i]);
                    Assert(!MapSight.Sees(prefab, false, false), "t967 still requires mastery: " + oresProbe[i]);
                    zone.RemoveGlobalKey(gates[i]); yield return W(0.2f);
                    Assert(!MapSight.Sees(prefab, true, false), "t967 relocked after boss-key reset: " + oresProbe[i]);
                }
                // With only the second flag, both Softtissue and PT_Azurite must be seen. With
                // only the first flag, PT_Azurite must not be seen.
                Assert(MapSight.Sees(ZNetScene.instance.GetPrefab("Softtissue"), false, true),
                    "t967 separate azurite sight still sees soft tissue");
                Assert(MapSight.Sees(ZNetScene.instance.GetPrefab("PT_Azurite"), false, true),
                    "t967 separate azurite sight still sees azurite");
                Assert(!MapSight.Sees(ZNetScene.instance.GetPrefab("PT_Azurite"), true, false),
                    "t967 ore sight does not replace azurite sight");
            }
            finally
            {
                // Sets or removes each gate key to match the saved dictionary.
                foreach (var g in gates)
                    if (keys[g]) zone.SetGlobalKey(g); else zone.RemoveGlobalKey(g);
            }
            Line($"  adminores1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line($"  errors: {ErrStop()}");

            void Assert(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAIL " + what);
            }
        }
    }
}
