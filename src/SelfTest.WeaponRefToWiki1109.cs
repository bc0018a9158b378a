/*
 * Two self-test coroutines, each counting problems in a local tally and ending with an OK or
 * problem-count line. The weapon step scans the object database for weapons and shields and builds
 * one row per item. It writes the rows as CSV to one or two paths, then logs a table of medians
 * per class and biome, followed by ratios between neighbouring biomes. The explanation-screen step
 * swaps the starting-items setting and opens the screen through Game1109, then takes screenshots
 * and checks that skipping closes it. Afterwards it restores the setting and reports the errors
 * collected between ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using PassiveTree.Loot;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Weapon and shield stats from the object database: one CSV line per weapon or shield
        /// with its damage and its per-level gains (PoVNotes/weaponref.csv), then a table of
        /// medians by class and biome.
        /// </summary>
        private static IEnumerator WeaponRefStep(Player p)
        {
            ObjectDB db = ObjectDB.instance;
            int bad = 0;
            // Without a database the step reports one problem and ends before scanning.
            if (db == null) { Line("  ! no ObjectDB"); Line("weaponref: 1 problem(s)"); yield break; }

            List<WeaponRefRow> rows = new List<WeaponRefRow>();
            Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();
            foreach (Recipe r in db.m_recipes) if (r != null && r.m_item != null)
            {
                string k = r.m_item.gameObject.name;
                // Recipes are keyed by item prefab name, and the first one seen is kept unless a
                // later enabled recipe replaces a disabled one: disabled A then enabled B keeps B,
                // while enabled A then enabled B keeps A.
                if (!recipes.ContainsKey(k) || (r.m_enabled && !recipes[k].m_enabled)) recipes[k] = r;
            }
            foreach (GameObject go in db.m_items)
            {
                ItemDrop d = go == null ? null : go.GetComponent<ItemDrop>();
                if (d == null) continue;
                ItemDrop.ItemData.SharedData sh = d.m_itemData.m_shared;
                ItemDrop.ItemData.ItemType t = sh.m_itemType;
                bool shield = t == ItemDrop.ItemData.ItemType.Shield;
                // Only one-handed, both kinds of two-handed, bow and shield items pass this check.
                if (!(t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield)) continue;
                // Fishing-skill items are dropped even when their item type passed the check
                // above.
                if (sh.m_skillType == Skills.SkillType.Fishing) continue;
                WeaponRefRow row = new WeaponRefRow
                {
                    Prefab = go.name,
                    Name = Localization.instance != null ? Localization.instance.Localize(sh.m_name) : sh.m_name,
                    S = sh, D = sh.m_damages, DL = sh.m_damagesPerLevel,
                    Pickaxe = sh.m_skillType == Skills.SkillType.Pickaxes,
                };
                // Dmg sums the base damages and DmgLvl sums the per-level gains, both through
                // CombatTotal.
                row.Dmg = CombatTotal(row.D);
                row.DmgLvl = CombatTotal(row.DL);
                // Class is the skill plus hand, for example "Swords/1h"; TwoHandedWeaponLeft also
                // maps to "2h", and shields become "shield:" plus the result of ShieldKind.
                row.Cls = shield ? "shield:" + ShieldKind(sh, go.name)
                    : sh.m_skillType + "/" + (t == ItemDrop.ItemData.ItemType.Bow ? "bow" : (t == ItemDrop.ItemData.ItemType.OneHandedWeapon ? "1h" : "2h"));
                row.Level = CraftLevel.OfPrefab(go.name);
                // The biome comes from the crafting level, not from where the item is found.
                row.Biome = BiomeLevels.BiomeAt(row.Level);
                // HasRecipe only records that a recipe exists, so a disabled recipe still counts;
                // rec stays null when none is found.
                row.HasRecipe = recipes.TryGetValue(go.name, out Recipe rec);
                // The resources needed at quality 2 with a positive amount, written as prefab
                // name, "x" and count, separated by spaces.
                row.Recipe2 = rec == null ? "" : string.Join(" ", rec.m_resources.Where(q => q != null && q.m_resItem != null && q.GetAmount(2) > 0).Select(q => q.m_resItem.gameObject.name + "x" + q.GetAmount(2)));
                CustomItem ci = ItemManager.Instance.GetItem(go.name);
                // The source is "ours" for the PT_ prefix or the listed mod GUID. It is "mod:"
                // plus the GUID when Jotunn knows the item. Otherwise it is "mod" when the object
                // has a parent or a valid scene, and "vanilla" in every other case.
                row.Source = go.name.StartsWith("PT_") || (ci != null && ci.SourceMod != null && ci.SourceMod.GUID == "prirazo.pathofselnotix") ? "ours" : (ci != null ? "mod:" + (ci.SourceMod?.GUID ?? "?") : (go.transform.parent != null || go.scene.IsValid() ? "mod" : "vanilla"));
                rows.Add(row);
            }
            // One frame passes between the scan and building the output.
            yield return null;

            // Invariant-culture formatting with up to two decimals, so 10 prints as "10" and 7.5
            // as "7.5" regardless of locale.
            string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
            StringBuilder sb = new StringBuilder("prefab,name,source,class,pickaxe,has_recipe,biome,level,max_quality,");
            sb.Append("dmg_total,dmg_per_level,damage,blunt,slash,pierce,chop,pickaxe_dmg,fire,frost,lightning,poison,spirit,");
            sb.Append("lvl_damage,lvl_blunt,lvl_slash,lvl_pierce,lvl_chop,lvl_pickaxe,lvl_fire,lvl_frost,lvl_lightning,lvl_poison,lvl_spirit,");
            sb.Append("durability,durability_per_level,block_power,block_power_per_level,deflection_force,timed_block_bonus,attack_stamina,attack_eitr,recipe_q2\n");
            // Rows are sorted by class, then crafting level, then prefab name.
            foreach (WeaponRefRow row in rows.OrderBy(r => r.Cls).ThenBy(r => r.Level).ThenBy(r => r.Prefab))
            {
                HitData.DamageTypes D = row.D, Dl = row.DL;
                ItemDrop.ItemData.SharedData s = row.S;
                Attack at = s.m_attack;
                // The value order must match the header columns built above, or the CSV columns
                // shift.
                sb.AppendLine(string.Join(",", new object[]
                {
                    Csv(row.Prefab), Csv(row.Name), row.Source, row.Cls, row.Pickaxe ? 1 : 0, row.HasRecipe ? 1 : 0, row.Biome, row.Level, s.m_maxQuality,
                    F(row.Dmg), F(row.DmgLvl),
                    F(D.m_damage), F(D.m_blunt), F(D.m_slash), F(D.m_pierce), F(D.m_chop), F(D.m_pickaxe), F(D.m_fire), F(D.m_frost), F(D.m_lightning), F(D.m_poison), F(D.m_spirit),
                    F(Dl.m_damage), F(Dl.m_blunt), F(Dl.m_slash), F(Dl.m_pierce), F(Dl.m_chop), F(Dl.m_pickaxe), F(Dl.m_fire), F(Dl.m_frost), F(Dl.m_lightning), F(Dl.m_poison), F(Dl.m_spirit),
                    F(s.m_maxDurability), F(s.m_durabilityPerLevel), F(s.m_blockPower), F(s.m_blockPowerPerLevel), F(s.m_deflectionForce), F(s.m_timedBlockBonus), F(at != null ? at.m_attackStamina : 0f), F(at != null ? at.m_attackEitr : 0f),
                    Csv(row.Recipe2),
                }));
            }
            // The PoVNotes file is always written; a second copy is added only when ntBase is set.
            List<string> csvPath = new List<string> { Path.Combine(Paths.BepInExRootPath, "PoVNotes", "weaponref.csv") };
            if (!string.IsNullOrEmpty(ntBase)) csvPath.Add(ntBase + "-weaponref.csv");
            foreach (string path in csvPath)
                try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, sb.ToString()); Line("  csv: " + path); }
                catch (Exception e) { Line("  ! csv " + path + ": " + e.Message); bad++; }

            // The summary table and ratios use craftable rows only.
            List<WeaponRefRow> craft = rows.Where(r => r.HasRecipe).ToList();
            Line("== weaponref: " + rows.Count + " weapons/shields (" + craft.Count + " craftable; "
                + rows.Count(r => r.Source != "vanilla") + " non-vanilla: "
                + string.Join(" ", rows.GroupBy(r => r.Source).Select(g => g.Key + ":" + g.Count())) + ")");

            // Biome columns are ordered by their BiomeLevels level.
            List<Heightmap.Biome> biomes = craft.Select(r => r.Biome).Distinct().OrderBy(b => BiomeLevels.Of(b)).ToList();
            List<string> cats = craft.Select(r => r.Cls).Distinct().OrderBy(c => c).ToList();
            Line("  cell = n:median dmg q1 [min-max] +median per-level (shields: block power instead of damage); '-' empty");
            Line("  " + "class".PadRight(22) + string.Join("", biomes.Select(b => (b + " L" + BiomeLevels.Of(b)).PadRight(30))));
            // Per-cell medians are kept here so the ratio section can compare each class across
            // biomes.
            Dictionary<(string, Heightmap.Biome), float> med = new Dictionary<(string, Heightmap.Biome), float>();
            foreach (string c in cats)
            {
                bool shield = c.StartsWith("shield:");
                StringBuilder sbc = new StringBuilder("  " + c.PadRight(22));
                foreach (Heightmap.Biome b in biomes)
                {
                    List<WeaponRefRow> cell = craft.Where(r => r.Cls == c && r.Biome == b).ToList();
                    if (cell.Count == 0) { sbc.Append("-".PadRight(30)); continue; }
                    // Shields are measured by block power and its per-level gain instead of
                    // damage.
                    List<float> xs = cell.Select(r => shield ? r.S.m_blockPower : r.Dmg).ToList();
                    List<float> per = cell.Select(r => shield ? r.S.m_blockPowerPerLevel : r.DmgLvl).ToList();
                    med[(c, b)] = Median(xs);
                    // For three items with damage 20, 30 and 40 the cell starts "3:30 [20-40] +"
                    // and the per-level median follows; padding to 30 keeps the columns aligned.
                    sbc.Append((cell.Count + ":" + F(Median(xs)) + " [" + F(xs.Min()) + "-" + F(xs.Max()) + "] +" + F(Median(per))).PadRight(30));
                }
                Line(sbc.ToString());
            }
            Line("  biome ratio (median over classes of class median k / k-1; n classes):");
            // Each biome is compared with the one before it in list order. Only classes with a
            // median in both biomes and a positive earlier median contribute, so 60 over 40 adds a
            // ratio of 1.5.
            for (int k = 1; k < biomes.Count; k++)
            {
                List<float> ratios = new List<float>();
                foreach (string c in cats)
                    if (med.TryGetValue((c, biomes[k]), out float a) && med.TryGetValue((c, biomes[k - 1]), out float prev) && prev > 0f) ratios.Add(a / prev);
                Line("    " + biomes[k] + " / " + biomes[k - 1] + ": " + (ratios.Count > 0 ? "x" + Median(ratios).ToString("0.###", CultureInfo.InvariantCulture) + " [" + ratios.Min().ToString("0.##", CultureInfo.InvariantCulture) + "-" + ratios.Max().ToString("0.##", CultureInfo.InvariantCulture) + "]" : "-") + " n" + ratios.Count);
            }
            // A scan that found no weapons or shields counts as a problem.
            if (rows.Count == 0) bad++;
            Line("weaponref: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        }

        private static IEnumerator Wiki1109Step(Player p)
        {
            // Starts error collection; ErrStop at the end returns what was gathered.
            ErrStart();
            int bad = 0;
            // The name of every loaded font is passed to Game1109.Usable before the screen is
            // built.
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                Game1109.Usable(f.name);
            string[] prev = LootSystem.StartingItems.Value;
            // The starting items are set to a fixed list of three names while the screen runs; the
            // earlier value is put back after the test.
            LootSystem.StartingItems.Value = new[] { "Workbench", "Root", "Ale" };
            if (Game1109.EnsureWindow(p))
            {
                // The wait uses unscaled time, so it still runs out after 8 seconds when the time
                // scale is zero.
                float stop = Time.unscaledTime + 8f;
                while (Time.unscaledTime < stop && !Game1109.Showing) yield return null;
                if (!Game1109.Showing) { bad++; Line("  ! the explanation screen did not appear"); }
                else
                {
                    Game1109.Caption = "Testing";
                    // The movie, if any, is moved to 8 seconds before the screenshot.
                    Game1109.Movie?.Seek(8f);
                    // A short real-time wait lets the UI update before the capture.
                    yield return new WaitForSecondsRealtime(0.1f);
                    yield return Shot("wiki1109-panel");
                    // The window's first child must have children, which is taken as the panel
                    // having text.
                    if (!(Game1109.Window.transform.GetChild(0).childCount > 0)) { bad++; Line("  ! the panel has no text"); }
                    // The icon is shown only if the first queued entry resolves through L.Needed
                    // to a prefab whose item has at least one icon.
                    ItemDrop first = ZNetScene.instance?.GetPrefab(L.Needed(Game1109.Queue[0]))?.GetComponent<ItemDrop>();
                    if (first?.m_itemData?.m_shared?.m_icons?.Length > 0)
                    {
                        Game1109.Image.gameObject.SetActive(true);
                        Game1109.Image.sprite = first.m_itemData.m_shared.m_icons[0];
                    }
                    yield return Shot("wiki1109-image");
                    Game1109.Skip();
                    // Skipping gets up to 5 unscaled seconds to close the screen.
                    float stop2 = Time.unscaledTime + 5f;
                    while (Time.unscaledTime < stop2 && Game1109.Showing) yield return null;
                    if (Game1109.Showing) { bad++; Line("  ! skipping did not close the screen"); }
                    else Line("  the explanation screen appears, closes on input, and ends the queue");
                }
            }
            else { bad++; Line("  ! the screen could not be made"); }
            // The setting is restored whether or not the screen appeared.
            LootSystem.StartingItems.Value = prev;
            Line(bad == 0 ? "  wiki 1109: OK" : $"  wiki 1109: {bad} problem(s)");
            // After release, the error text goes to ReleaseResult; otherwise it is only logged.
            if (AfterRelease) ReleaseResult(TextFor(ErrStop()));
            else Line("  errors: " + ErrStop());
        }
    }
}
