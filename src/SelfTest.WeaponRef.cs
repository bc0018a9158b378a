/*
 * Exports every weapon and shield to a CSV and prints median damage by class and biome, and
 * captures three frames of one flying blade wave and checks its flight distance. WeaponRefStep
 * first indexes recipes by product prefab, then builds one WeaponRefRow per qualifying item,
 * writes them sorted to one or two CSV paths, and prints a class-by-biome grid whose medians are
 * reused for the biome-to-biome ratios. WaveFrames expects a wave weapon already wielded, for
 * example through WaveWield, which refreshes AltAttacks after wielding. Problems are counted
 * locally and only reported in the final weaponref line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // ---- The same wave past a delta look: three frames of one flight -------
        private static System.Collections.IEnumerator WaveFrames(Player p, string name, float time, EnvMan em)
        {
            // pin the time of day so the frames don't depend on the clock
            if (em != null)
            {
                em.m_debugTimeOfDay = true;
                em.m_debugTime = time;
            }

            // The stamina top-up before StartAttack lets the swing start regardless of what
            // earlier steps drained.
            yield return W(1f);
            WaveStand(p);
            p.AddStamina(1000f);
            p.StartAttack(null, false);
            float s0 = Time.time;
            // Polls once per frame until any wave is alive, giving up after 2 s; on timeout Last
            // may still be null, which the later null checks and the ?. in the message absorb.
            while (BladeWaveLook.Alive.Count == 0 && Time.time - s0 < 2f)
                yield return null;
            BladeWaveLook flying = BladeWaveLook.Last;
            yield return null;
            var sb = new StringBuilder();
            for (int i = 0; i < 3; i++)
            {
                // Three snapshots with a 0.15 s gap between them and no wait after the last, so
                // about 0.3 s of flight is covered.
                Snap("wave-" + name + "-" + i);
                if (flying != null)
                {
                    // The ahead figure projects the wave's offset from the player onto waveDir,
                    // while up is the raw vertical offset.
                    Vector3 rel = flying.transform.position - p.transform.position;
                    sb.Append($" [{i}: {flying.Travelled:0.#} m, ahead {Vector3.Dot(rel, waveDir):0.#} m, up {rel.y:0.##}," +
                        $" scale {flying.transform.localScale.x:0.##}x{flying.transform.localScale.y:0.##}, visible {flying.Visible}]");
                }

                if (i < 2)
                    yield return W(0.15f);
            }
            Line($"  {name} frames ({BladeWaveLook.Shaders}):{sb}");
            // Passes only if a wave was caught, went beyond 3 m, and is still in Alive after the
            // last frame, so a wave that despawned early fails even if it flew far.
            Ac(flying != null && flying.Travelled > 3f && BladeWaveLook.Alive.Contains(flying),
                $"{name}: three frames of the flight, the last at {flying?.Travelled:0.#} m");

            // let the swing finish so the next frame check starts clean
            s0 = Time.time;
            // Waits up to 3 s for the attack to end and then 0.6 s more, so a stuck attack cannot
            // hang the step.
            while (p.InAttack() && Time.time - s0 < 3f)
                yield return null;
            yield return W(0.6f);
        }

        // Gives and wields a wave weapon, then refreshes the alt attacks.
        private static System.Collections.IEnumerator WaveWield(Player p, string prefab)
        {
            ItemDrop.ItemData w = Give(p, prefab);
            yield return Wield(p, w, 4f);
            // Refresh runs after the weapon is wielded.
            AltAttacks.Refresh();
            yield return W(ArenaBumpsMax);
        }

        // ---- weaponref: one csv, every weapon ------------------------------------
        private static float CombatTotal(HitData.DamageTypes d) =>
            d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;

        // A CSV figure: at most two decimals in the given culture (the form SelfTest.WeaponRefToWiki1109.cs's copy of the step writes).
        private static string CsvFigure(float v, IFormatProvider inv) => v.ToString("0.##", inv);

        // one csv holding every weapon and shield: damage table, per-level damages,
        // recipe, and which mod owns each prefab — then the medians printed by
        // class and biome.
        private static System.Collections.IEnumerator WeaponRefStep(Player p)
        {
            ObjectDB odb = ObjectDB.instance;
            int bad = 0;
            if (odb == null)
            {
                Line("  ! no ObjectDB");
                Line("weaponref: 1 problem(s)");
                // Stops before any CSV is written and reports the missing ObjectDB as the single
                // problem.
                yield break;
            }

            // recipes keyed by the product's prefab name; where one prefab has
            // an enabled and a disabled recipe, the enabled one is the dossier's
            var rows = new List<WeaponRefRow>();
            var recs = new Dictionary<string, Recipe>();
            foreach (Recipe r in odb.m_recipes)
            {
                if (r != null && r.m_item != null)
                {
                    string rn = r.m_item.gameObject.name;
                    // The first recipe for a prefab wins unless a later enabled one replaces a
                    // disabled one; between two enabled recipes the first stays.
                    if (!recs.ContainsKey(rn) || (r.m_enabled && !recs[rn].m_enabled))
                        recs[rn] = r;
                }
            }

            foreach (GameObject go in odb.m_items)
            {
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                if (d == null)
                    continue;
                ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
                var ty = s.m_itemType;
                // Keeps one- and two-handed weapons, both two-handed kinds, bows and shields;
                // everything else, and fishing-skill items below, is skipped.
                if (ty != ItemDrop.ItemData.ItemType.OneHandedWeapon && ty != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    && ty != ItemDrop.ItemData.ItemType.Bow && ty != ItemDrop.ItemData.ItemType.Shield && ty != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
                    continue;
                if (s.m_skillType == Skills.SkillType.Fishing)
                    continue;
                var row = new WeaponRefRow
                {
                    Prefab = go.name,
                    // m_name is a localization token, not a comparable name
                    Name = (Localization.instance != null ? Localization.instance.Localize(s.m_name) : s.m_name),
                    S = s,
                    D = s.m_damages,
                    DL = s.m_damagesPerLevel,
                    Pickaxe = s.m_skillType == Skills.SkillType.Pickaxes
                };
                // Combat totals leave out chop and pickaxe, so tool damage never inflates
                // dmg_total or the medians.
                row.Dmg = CombatTotal(row.D);
                row.DmgLvl = CombatTotal(row.DL);
                // Both two-handed kinds fall into 2h. For shields this label is unused because the
                // class becomes "shield:" plus ShieldKind.
                string hand = ty == ItemDrop.ItemData.ItemType.Bow ? "bow"
                    : ty == ItemDrop.ItemData.ItemType.OneHandedWeapon ? "1h" : "2h";
                row.Cls = ty == ItemDrop.ItemData.ItemType.Shield ? "shield:" + ShieldKind(s, go.name) : s.m_skillType + "/" + hand;
                row.Level = CraftLevel.OfPrefab(go.name);
                row.Biome = BiomeLevels.BiomeAt(row.Level);
                // Rows without a recipe still go into the CSV but are left out of the grid and
                // ratios below.
                row.HasRecipe = recs.TryGetValue(go.name, out Recipe rec);
                // Lists only ingredients with a positive amount at quality 2, as "namexamount"
                // joined by spaces, e.g. two of A and one of B give "Ax2 Bx1"; an empty string
                // when there is no recipe.
                row.Recipe2 = rec == null ? "" : string.Join(" ", rec.m_resources
                    .Where(q => q?.m_resItem != null && q.GetAmount(2) > 0)
                    .Select(q => q.m_resItem.gameObject.name + "x" + q.GetAmount(2)));
                CustomItem ci = ItemManager.Instance.GetItem(go.name);
                // Checked in order: a PT_ prefix or the fixed GUID gives ours, any other
                // registered custom item gives mod:GUID (or mod:? without a source mod), a
                // parented or scene-bound object gives mod, and anything else counts as vanilla.
                row.Source = go.name.StartsWith("PT_") || (ci != null && ci.SourceMod != null && ci.SourceMod.GUID == "prirazo.pathofselnotix")
                    ? "ours"
                    : ci != null ? "mod:" + (ci.SourceMod?.GUID ?? "?")
                    : go.transform.parent != null || go.scene.IsValid() ? "mod"
                    : "vanilla";
                rows.Add(row);
            }
            // Yields once between gathering rows and building the text.
            yield return null;

            // Invariant culture keeps the decimal point a dot, which matters because the comma is
            // the field separator.
            var inv = CultureInfo.InvariantCulture;
            var csv = new StringBuilder("prefab,name,source,class,pickaxe,has_recipe,biome,level,max_quality,dmg_total,dmg_per_level,damage,blunt,slash,pierce,chop,pickaxe_dmg,fire,frost,lightning,poison,spirit,lvl_damage,lvl_blunt,lvl_slash,lvl_pierce,lvl_chop,lvl_pickaxe,lvl_fire,lvl_frost,lvl_lightning,lvl_poison,lvl_spirit,durability,durability_per_level,block_power,block_power_per_level,deflection_force,timed_block_bonus,attack_stamina,attack_eitr,recipe_q2\n");
            // Sorted by class, then level, then prefab, so rows of one class stay together and run
            // up the levels.
            foreach (WeaponRefRow r in rows.OrderBy(r => r.Cls).ThenBy(r => r.Level).ThenBy(r => r.Prefab))
            {
                HitData.DamageTypes d = r.D, dl = r.DL;
                ItemDrop.ItemData.SharedData s = r.S;
                Attack a = s.m_attack;
                csv.AppendLine(string.Join(",", new object[]
                {
                    Q(r.Prefab), Q(r.Name), r.Source, r.Cls, r.Pickaxe ? 1 : 0, r.HasRecipe ? 1 : 0,
                    r.Biome, r.Level, s.m_maxQuality,
                    CsvFigure(r.Dmg, inv), CsvFigure(r.DmgLvl, inv),
                    CsvFigure(d.m_damage, inv), CsvFigure(d.m_blunt, inv), CsvFigure(d.m_slash, inv), CsvFigure(d.m_pierce, inv),
                    CsvFigure(d.m_chop, inv), CsvFigure(d.m_pickaxe, inv), CsvFigure(d.m_fire, inv), CsvFigure(d.m_frost, inv),
                    CsvFigure(d.m_lightning, inv), CsvFigure(d.m_poison, inv), CsvFigure(d.m_spirit, inv),
                    CsvFigure(dl.m_damage, inv), CsvFigure(dl.m_blunt, inv), CsvFigure(dl.m_slash, inv), CsvFigure(dl.m_pierce, inv),
                    CsvFigure(dl.m_chop, inv), CsvFigure(dl.m_pickaxe, inv), CsvFigure(dl.m_fire, inv), CsvFigure(dl.m_frost, inv),
                    CsvFigure(dl.m_lightning, inv), CsvFigure(dl.m_poison, inv), CsvFigure(dl.m_spirit, inv),
                    CsvFigure(s.m_maxDurability, inv), CsvFigure(s.m_durabilityPerLevel, inv), CsvFigure(s.m_blockPower, inv), CsvFigure(s.m_blockPowerPerLevel, inv),
                    CsvFigure(s.m_deflectionForce, inv), CsvFigure(s.m_timedBlockBonus, inv),
                    CsvFigure(a != null ? a.m_attackStamina : 0f, inv), CsvFigure(a != null ? a.m_attackEitr : 0f, inv),
                    Q(r.Recipe2)
                }));
            }

            // The BepInEx notes path is always written; a second copy goes next to ntBase only
            // when that is set. Each write fails on its own and adds one problem.
            var csvPaths = new List<string> { Path.Combine(Paths.BepInExRootPath, "PoVNotes", "weaponref.csv") };
            if (!string.IsNullOrEmpty(ntBase))
                csvPaths.Add(ntBase + "-weaponref.csv");
            foreach (string csvPath in csvPaths)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(csvPath));
                    File.WriteAllText(csvPath, csv.ToString());
                    Line("  csv: " + csvPath);
                }
                catch (Exception e)
                {
                    Line("  ! csv " + csvPath + ": " + e.Message);
                    bad++;
                }
            }

            List<WeaponRefRow> craft = rows.Where(r => r.HasRecipe).ToList();
            Line("== weaponref: " + rows.Count + " weapons/shields (" + craft.Count + " craftable; " + rows.Count(r => r.Source != "vanilla")
                + " non-vanilla: " + string.Join(" ", rows.GroupBy(r => r.Source).Select(g => g.Key + ":" + g.Count())) + ")");

            // Biome columns are ordered by their level number, not alphabetically, so neighbouring
            // columns are the k-1 and k used for the ratios.
            var biomes = craft.Select(r => r.Biome).Distinct().OrderBy(b => BiomeLevels.Of(b)).ToList();
            var classes = craft.Select(r => r.Cls).Distinct().OrderBy(c => c).ToList();
            Line("  cell = n:median dmg q1 [min-max] +median per-level (shields: block power instead of damage); '-' empty");
            Line("  " + "class".PadRight(22) + string.Join("", biomes.Select(b => (b + " L" + BiomeLevels.Of(b)).PadRight(30))));
            var grid = new Dictionary<(string, Heightmap.Biome), float>();
            foreach (string c in classes)
            {
                bool shield = c.StartsWith("shield:");
                var line = new StringBuilder("  " + c.PadRight(22));
                foreach (Heightmap.Biome b in biomes)
                {
                    List<WeaponRefRow> cell = craft.Where(r => r.Cls == c && r.Biome == b).ToList();
                    if (cell.Count == 0) { line.Append("-".PadRight(30)); continue; }
                    // Shields are judged by base block power and its per-level gain instead of
                    // damage. The cell shows count:median [min-max] +median per level.
                    List<float> dmg = cell.Select(r => shield ? r.S.m_blockPower : r.Dmg).ToList();
                    List<float> lvl = cell.Select(r => shield ? r.S.m_blockPowerPerLevel : r.DmgLvl).ToList();
                    float med = Median(dmg);
                    // Only non-empty cells are stored, so a missing key later means that class has
                    // no craftable item in that biome.
                    grid[(c, b)] = med;
                    line.Append((cell.Count + ":" + CsvFigure(med, inv) + " [" + CsvFigure(dmg.Min(), inv) + "-" + CsvFigure(dmg.Max(), inv)
                        + "] +" + CsvFigure(Median(lvl), inv)).PadRight(30));
                }
                Line(line.ToString());
            }

            // the rd-ladder claim, readable: per class, the median damage at each
            // biome over the one below, with min and max of the per-class ratios
            Line("  biome ratio (median over classes of class median k / k-1; n classes):");
            for (int i = 1; i < biomes.Count; i++)
            {
                var ratios = new List<float>();
                foreach (string c in classes)
                    if (grid.TryGetValue((c, biomes[i]), out float hi) && grid.TryGetValue((c, biomes[i - 1]), out float lo) && lo > 0f)
                        ratios.Add(hi / lo);
                Line("    " + biomes[i] + " / " + biomes[i - 1] + ": " + (ratios.Count > 0
                    ? "x" + Median(ratios).ToString("0.###", inv) + " [" + ratios.Min().ToString("0.##", inv) + "-" + ratios.Max().ToString("0.##", inv) + "]"
                    : "-") + " n" + ratios.Count);
            }

            // An empty item list is reported as a problem even when the CSV writes succeeded.
            if (rows.Count == 0) bad++;
            Line("weaponref: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        }

        /// <summary>
        /// Prints PASS or FAIL and adds each failure to wtBad, which is separate from the local bad
        /// count used by weaponref.
        /// </summary>
        private static void Wt(bool ok, string text)
        {
            if (!ok)
                wtBad++;
            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }
    }
}
