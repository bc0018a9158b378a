using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.Atlas;
using PassiveTree.Encounters;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Rolls every source table in each biome, once clean and once with the
        // character's own quantity and rarity, and writes the rates to a CSV.
        static IEnumerator LootRateStep(Player p)
        {
            (Heightmap.Biome biome, string mob)[] biomes =
            {
                (Heightmap.Biome.Meadows, "Greyling"), (Heightmap.Biome.BlackForest, "Greydwarf"),
                (Heightmap.Biome.Swamp, "Draugr"), (Heightmap.Biome.Mountain, "Wolf"),
                (Heightmap.Biome.Plains, "Goblin"), (Heightmap.Biome.Mistlands, "Seeker"),
            };
            const int rollsPerRow = 20000;
            const double budgetSeconds = 50;
            string[] sources = { "creature0", "elite1", "elite2", "boss", "chest", "dungeon-chest" };
            int total = biomes.Length * sources.Length * 2, done = 0;
            Line($"== lootrate: LootDrops.Roll x{rollsPerRow} per row (budget {budgetSeconds} s); disabled {LootSystem.Disabled}, dropRate {LootSystem.DropRate.ToString("0.####")}, chestGear x{3.5f.ToString("0.##")}, currency x{LootSystem.CurrencyMultiplier.ToString("0.##")}, gems x{LootSystem.GemMultiplier.ToString("0.##")}, gates eq/cu/ge {LootSystem.GateOf(LootSystem.Group.Equipment)}/{LootSystem.GateOf(LootSystem.Group.Currency)}/{LootSystem.GateOf(LootSystem.Group.Gems)}");
            foreach (string f in new[] { "creature", "boss", "chest" })
                Line($"  allows {f}: eq {LootSystem.Allows(LootSystem.Group.Equipment, f)}, cur {LootSystem.Allows(LootSystem.Group.Currency, f)}, gems {LootSystem.Allows(LootSystem.Group.Gems, f)}, uniq {LootSystem.Allows(LootSystem.Group.Uniques, f)}");
            Line($"  char: item qty {ElementalBonuses.Read(p, Stat.ItemQuantityPct).ToString("0.##")}, item rarity {ElementalBonuses.Read(p, Stat.ItemRarityPct).ToString("0.##")}, chest qty {(Progress.Current?.Stats?.Get(Stat.ChestQuantityPct) ?? 0f).ToString("0.##")}, chest rarity {(Progress.Current?.Stats?.Get(Stat.ChestRarityPct) ?? 0f).ToString("0.##")}, gear pool {LootDrops.GearCandidates(p, false)?.Count ?? 0}");
            var csv = new StringBuilder("profile,source,biome,level,quantity,rarity,n,gear_magic,gear_rare,gear_legendary,uniques,uniques_1_per,currency,top5_runes,jewel_common,jewel_magic,jewel_rare,jewels_1_per,other_table"
                + "\n");
            var clock = Stopwatch.StartNew();
            int minN = rollsPerRow, bad = 0;
            // Simulating stays set for every roll and is reset in finally, so stopping the
            // coroutine early still clears it.
            LootDrops.Simulating = true;
            try
            {
                foreach (string profile in new[] { "clean", "char" })
                {
                    Line($"-- profile {profile}   (avg per roll; gear m/r/l; uniq (1 per X); currency total [top5]; jewels c/m/r (1 per X))");
                    foreach ((Heightmap.Biome biome, string mob) in biomes)
                        foreach (string src in sources)
                        {
                            int level = BiomeLevels.Of(biome);
                            LootDrops.Context ctx = src == "chest" || src == "dungeon-chest"
                                ? LootDrops.ChestContext(p, src == "dungeon-chest", biome, Vector3.zero, "lootrate")
                                : LootDrops.KillContext(p, src == "boss" ? "boss" : src is "elite1" or "elite2" ? "elite" : "creature",
                                    "lootrate", Vector3.zero, biome, level, src == "elite1" ? 1 : src == "elite2" ? 2 : 0,
                                    src == "boss" ? CreatureLevels.Bosses.FirstOrDefault(b => b.Item3 == biome).Item1 : mob,
                                    0f, false, false, false);
                            // The clean profile overrides quantity to 1 and rarity to 0, so its
                            // rows show the base tables without the character's bonuses.
                            if (profile == "clean") { ctx.Quantity = 1f; ctx.Rarity = 0f; }
                            var t = new LootTally();
                            // Seeding by the row counter makes a rerun repeat the same rolls for
                            // each row; both profiles get different seeds because done keeps
                            // counting.
                            var rng = new System.Random(1026 + done);
                            // The clock is checked every 256 rolls against this row's
                            // share of the remaining time budget.
                            double deadline = clock.Elapsed.TotalMilliseconds
                                + (budgetSeconds * 1000 - clock.Elapsed.TotalMilliseconds)
                                / (total - done);
                            for (int i = 0; i < rollsPerRow; i++)
                            {
                                // Checks only after every 256th roll, so each row still gets at
                                // least 256 rolls unless the deadline check cuts exactly there;
                                // the cut count shows in minN.
                                if ((i & 255) == 255 && clock.Elapsed.TotalMilliseconds > deadline) break;
                                foreach (var r in LootDrops.Roll(ctx, rng))
                                    if (r.Unique) t.Uniq++;
                                    else if (r.Gear) {
                                        // Anything at or above Legendary counts as legendary;
                                        // Normal gear is not counted in any bucket.
                                        if (r.Rarity >= ItemRarity.Legendary) t.GearL++;
                                        else if (r.Rarity == ItemRarity.Rare) t.GearR++;
                                        else if (r.Rarity == ItemRarity.Magic) t.GearM++;
                                    }
                                    else if (r.Jewel) {
                                        // Jewels of Rare or higher count as rare, and anything
                                        // below Magic counts as common.
                                        if (r.Rarity >= ItemRarity.Rare) t.JewR++;
                                        else if (r.Rarity == ItemRarity.Magic) t.JewM++;
                                        else t.JewC++;
                                    }
                                    else if (r.Prefab != null && r.Prefab.GetComponent<ItemDrop>() is ItemDrop cu && Runes.IsCurrency(cu.m_itemData)) { int sz = Mathf.Max(1, r.Stack); t.Cur += sz; t.Runes.TryGetValue(r.Prefab.name, out double z); t.Runes[r.Prefab.name] = z + sz; }
                                    else t.Other++;
                                t.N++;
                            }
                            done++;
                            minN = Mathf.Min(minN, t.N);
                            // A row with no completed rolls counts as a problem, since its rates
                            // would have no denominator.
                            if (t.N == 0) bad++;
                            double jew = t.JewC + t.JewM + t.JewR;
                            Line($"  {src.PadRight(13)}{biome.ToString().PadRight(11)}L{level.ToString().PadRight(4)}Q{ctx.Quantity.ToString("0.00")} R{ctx.Rarity.ToString("0.00")} N{t.N} | gear {t.Per(t.GearM).ToString("0.####")}/{t.Per(t.GearR).ToString("0.####")}/{t.Per(t.GearL).ToString("0.####")} | uniq {t.Per(t.Uniq).ToString("0.#####")} (1/{t.OneIn(t.Uniq)}) | cur {t.Per(t.Cur).ToString("0.###")} [{t.Top5()}] | jew {t.Per(t.JewC).ToString("0.####")}/{t.Per(t.JewM).ToString("0.####")}/{t.Per(t.JewR).ToString("0.####")} (1/{t.OneIn(jew)}){(t.Other > 0 ? $" | table {t.Per(t.Other).ToString("0.###")}" : "")}");
                            var inv = CultureInfo.InvariantCulture;
                            // Numbers use the invariant culture so the decimal separator never
                            // clashes with the comma field separator; the top-5 text is quoted
                            // because it may hold commas.
                            csv.AppendLine(string.Join(",", profile, src, biome, level, ctx.Quantity.ToString("0.###", inv), ctx.Rarity.ToString("0.###", inv), t.N,
                                t.Per(t.GearM).ToString("0.######", inv), t.Per(t.GearR).ToString("0.######", inv), t.Per(t.GearL).ToString("0.######", inv),
                                t.Per(t.Uniq).ToString("0.######", inv), t.OneIn(t.Uniq), t.Per(t.Cur).ToString("0.######", inv), "\"" + t.Top5() + "\"",
                                t.Per(t.JewC).ToString("0.######", inv), t.Per(t.JewM).ToString("0.######", inv), t.Per(t.JewR).ToString("0.######", inv),
                                t.OneIn(jew), t.Per(t.Other).ToString("0.######", inv)));
                            // Yields once per row so the game keeps rendering between rows.
                            yield return null;
                        }
                }
            }
            finally
            {
                LootDrops.Simulating = false;
            }
            // minN below rollsPerRow means at least one row was cut short by the time budget.
            Line($"  time {clock.Elapsed.TotalSeconds.ToString("0.0")} s, N {(minN >= rollsPerRow ? rollsPerRow.ToString() : $"cut to >= {minN} (time budget)")} per row");
            var paths = new List<string>
            {
                Path.Combine(Paths.BepInExRootPath, "PoVNotes", "lootrate.csv"),
            };
            // A second copy goes next to ntBase when it is set.
            if (!string.IsNullOrEmpty(ntBase)) paths.Add(ntBase + "-lootrate.csv");
            foreach (string path in paths)
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, csv.ToString());
                    Line($"  csv: {path}");
                } catch (Exception e) { Line($"  ! csv {path}: {e.Message}"); bad++; }
            Line($"lootrate: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        }

        // Magic Purse: the wallet's purse and weightless gates are off without
        // the stat and on with it, and the crafting mastery option maps to it.
        static IEnumerator MagicPurseStep(Player p)
        {
            ErrStart();
            MagicPurse.Hook();
            Func<Player, bool> gate = PassiveTree.Gear.Wallet.Gate;
            Func<Player, bool> light = PassiveTree.Gear.Wallet.Weightless;
            // The short waits let the stat change take effect before the gates are read.
            Clear(p); Rows(); yield return W(0.3f);
            bool offGate = gate != null && gate(p);
            bool offLight = light != null && light(p);
            Rows(new Mod(Stat.MagicPurse, 1, false)); yield return W(0.3f);
            bool onGate = gate != null && gate(p);
            bool onLight = light != null && light(p);
            bool option = CraftMasteriesOption("Magic Purse");
            // Passes only when both hooks exist, both gates are off without the stat and on with
            // it, and the option maps to MagicPurse.
            bool ok = gate != null && light != null && !offGate && !offLight && onGate && onLight && option;
            Line(string.Format("  purse hooks set {0}/{1}; without the mastery: purse {2}, weightless {3}; with it: purse {4}, weightless {5}; option 'Magic Purse' maps to the stat {6} ",
                    gate != null, light != null, offGate, offLight, onGate, onLight, option)
                + "(expected True/True; False, False; True, True; True)"
                + (ok ? "" : "  ! FAIL"));
            // Clears the test rows again so the stat does not carry into later steps.
            Rows();
            Line("  errors: " + ErrStop());
        }

        // Looks the option up in the crafting masteries' name-to-stat tables.
        static bool CraftMasteriesOption(string name)
        {
            try
            {
                // Every static field is scanned, public or not, and the first name-to-stat table
                // holding the name decides the result.
                foreach (FieldInfo field in typeof(CraftMasteries).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.GetValue(null) is Dictionary<string, Stat> table && table.TryGetValue(name, out Stat stat))
                        return stat == Stat.MagicPurse;
                }
            }
            catch { }
            return false;
        }

        // Old-model bonus and danger values of a rolled map affix.
        static (float bonus, float danger) OldValues(PassiveTree.Encounters.HallMaps.MapAffix a)
        {
            var d = PassiveTree.Encounters.HallMaps.MapAffixes.Get(a.Id);
            if (d == null) return (0, 0);
            // Tier 1 reads index 0 as the high end and index 1 as the low end, so lower tiers sit
            // further down the array; tiers outside 1..5 are clamped to indices 0..4.
            int idx = Mathf.Clamp(a.Tier - 1, 0, 4);
            float Lerp(float[] v)
            {
                if (v == null || v.Length == 0) return 0;
                float hi = v[Mathf.Min(idx, v.Length - 1)], lo =
                    v[Mathf.Min(idx + 1, v.Length - 1)];
                if (idx + 1 >= v.Length) lo = hi * 0.8f;
                // Roll is clamped to 0..1, so a roll of 0.5 between 8 and 10 gives 9.
                return lo + (hi - lo) * Mathf.Clamp01(a.Roll);
            }
            // Displayed values round to one decimal.
            float bonus = Lerp(d.Bonus);
            if (d.Family == "racks" || d.Family == "veins") bonus = Mathf.Round(bonus);
            if (d.Family == "stars" || d.Family == "boss-stars" || d.Family == "extra-bosses" || d.Family == "unique-sure")
                bonus = d.Bonus[Mathf.Clamp(a.Tier - 1, 0, d.Bonus.Length - 1)];
            float danger = Lerp(d.Danger);
            if (d.Family == "racks" || d.Family == "veins" || d.Family == "gold") danger = Mathf.Round(danger);
            // Rounding to a tenth, so a bonus of 12.34 shows as 12.3.
            return (Mathf.Round(bonus * 10f) / 10f, Mathf.Round(danger * 10f) / 10f);
        }

        /// <summary>
        /// Whole numbers print without a decimal (3 rather than 3.0); other values keep one digit,
        /// with a period in any culture.
        /// </summary>
        static string OldN(float f) => f.ToString(f == Mathf.Round(f) ? "0" : "0.#", CultureInfo.InvariantCulture);

        static string OldName(HallMaps.MapAffixDef d)
        {
            switch (d.Id)
            {
                case "racks-elites": return L.Id("enc.hmap.affix.racks-elites", "Armed Watch");
                case "chests-health": return L.Id("enc.hmap.affix.chests-health", "Heavy Coffers");
                case "rarity-damage": return L.Id("enc.hmap.affix.rarity-damage", "Gilded Peril");
                case "veins-rockfall": return L.Id("enc.hmap.affix.veins-rockfall", "Restless Stone");
                case "extra-undead": return L.Id("enc.hmap.affix.extra-undead", "Grave Spoils");
                case "gold-mines": return L.Id("enc.hmap.affix.gold-mines", "Runed Hoard");
                case "stars-all": return L.Id("enc.hmap.affix.stars-all", "Rising Host");
                case "boss-stars": return L.Id("enc.hmap.affix.boss-stars", "Crowned Guardian");
                case "kill-loot": return L.Id("enc.hmap.affix.kill-loot", "Spoils of the Fallen");
                case "extra-bosses": return L.Id("enc.hmap.affix.extra-bosses", "Twin Thrones");
                case "unique-sure": return L.Id("enc.hmap.affix.unique-sure", "Fated Treasure");
                default: return d.Id;
            }
        }

        static string OldLine(HallMaps.MapAffix a)
        {
            var def = PassiveTree.Encounters.HallMaps.MapAffixes.Get(a.Id);
            // Unknown affix ids print their bare id.
            if (def == null) return a.Id;
            var (b, dg) = OldValues(a);
            string line, dual;
            switch (def.Id)
            {
                case "racks-elites":
                    line = string.Format(L.Id("enc.hmap.affix.racks-elites.bonus", "+{0} item racks in the rooms"), OldN(b));
                    dual = string.Format(L.Id("enc.hmap.affix.racks-elites.danger", "+{0} elite guards"), OldN(dg));
                    break;
                case "chests-health":
                    line = string.Format(L.Id("enc.hmap.affix.chests-health.bonus", "{0}% more items from chests"), OldN(b));
                    dual = string.Format(L.Id("enc.hmap.affix.chests-health.danger", "enemies have {0}% more health"), OldN(dg));
                    break;
                case "rarity-damage":
                    line = string.Format(L.Id("enc.hmap.affix.rarity-damage.bonus", "{0}% increased rarity of items found"), OldN(b));
                    dual = string.Format(L.Id("enc.hmap.affix.rarity-damage.danger", "enemies deal {0}% more damage"), OldN(dg));
                    break;
                case "veins-rockfall":
                    line = string.Format(L.Id("enc.hmap.affix.veins-rockfall.bonus", "+{0} ore veins in the ore halls"), OldN(b));
                    dual = L.Id("enc.hmap.affix.veins-rockfall.danger", "rockfalls in the fight rooms");
                    break;
                case "extra-undead":
                    line = string.Format(L.Id("enc.hmap.affix.extra-undead.bonus", "{0}% chance of extra equipment from fitting kills"), OldN(b));
                    dual = string.Format(L.Id("enc.hmap.affix.extra-undead.danger", "undead groups {0}% stronger"), OldN(dg));
                    break;
                case "gold-mines":
                    line = string.Format(L.Id("enc.hmap.affix.gold-mines.bonus", "{0}% more gold"), OldN(b));
                    dual = string.Format(L.Id("enc.hmap.affix.gold-mines.danger", "{0} rune mines in every fight room"), OldN(dg));
                    break;
                case "stars-all":
                    line = string.Format(L.Id("enc.hmap.affix.stars-all.bonus", "+{0} stars to every enemy, bosses too (more loot from each)"), OldN(b));
                    dual = "";
                    break;
                case "boss-stars":
                    line = string.Format(L.Id("enc.hmap.affix.boss-stars.bonus", "+{0} stars to the final boss"), OldN(b));
                    dual = "";
                    break;
                case "kill-loot":
                    line = string.Format(L.Id("enc.hmap.affix.kill-loot.bonus", "{0}% more items and {1}% more rarity from kills"), OldN(b), OldN(dg));
                    dual = "";
                    break;
                case "extra-bosses":
                    line = string.Format(L.Id("enc.hmap.affix.extra-bosses.bonus", "+{0} bosses in every boss room"), OldN(b));
                    dual = "";
                    break;
                case "unique-sure":
                    line = L.Id("enc.hmap.affix.unique-sure.bonus", "Every boss and unique enemy drops a unique item");
                    dual = "";
                    break;
                default:
                    // Falls back to the definition's own text; bonus fills {0} and danger fills
                    // {1}.
                    line = string.Format(def.Text ?? def.Id, OldN(b), OldN(dg));
                    dual = string.IsNullOrEmpty(def.DangerText) ? "" : string.Format(def.DangerText, OldN(dg));
                    break;
            }
            // The printed tier is clamped to T1..T5, as in OldValues.
            string tier = "T" + Mathf.Clamp(a.Tier, 1, 5);
            return $"{OldName(def)} ({tier}): {line}" + (dual.Length > 0 ? $"; {dual}" : "");
        }
        // The affix with the given id on a rolled map, if any.
        static PassiveTree.Encounters.HallMaps.MapAffix? OldFind(PassiveTree.Encounters.HallMaps.HallMap m, string id)
        {
            if (m == null) return null;
            foreach (var a in m.Affixes) if (a.Id == id) return a;
            return null;
        }
        // Old-model sums over the first six affixes, bonus and danger per
        // family in this order: racks, chests-health, rarity, veins, undead, gold.
        static float[] OldAffx(PassiveTree.Encounters.HallMaps.HallMap m)
        {
            // Slots pair up as bonus then danger: 0/1 racks, 2/3 chests-health, 4/5 rarity, 6/7
            // veins, 8/9 undead, 10/11 gold.
            var a = new float[12];
            // Only the first six affixes count; ones lacking either value array are skipped.
            foreach (var x in m.Affixes.Take(6))
            {
                var d = PassiveTree.Encounters.HallMaps.MapAffixes.Get(x.Id);
                if (d == null || d.Bonus == null || d.Danger == null) continue;
                var (b, dg) = OldValues(x);
                switch (d.Id)
                {
                    case "racks-elites": a[0] += b; a[1] += dg; break;
                    case "chests-health": a[2] += b; a[3] += dg; break;
                    case "rarity-damage": a[4] += b; a[5] += dg; break;
                    case "veins-rockfall": a[6] += b; a[7] += dg; break;
                    case "extra-undead": a[8] += b; a[9] += dg; break;
                    case "gold-mines": a[10] += b; a[11] += dg; break;
                }
            }
            return a;
        }

        // Holds the attack while aiming at the target (or along fwd) every
        // physics frame, until `extra` seconds past full draw or ten seconds
        // in; then releases and waits `settle` seconds.
        static IEnumerator MkShoot(Player p, Vector3 fwd, Character at, float extra = 0f, float settle = 1.2f)
        {
            // Full stamina keeps the draw from being cut off by running out mid-hold.
            p.AddStamina(999f);
            float t0 = Time.time, full = -1f;
            while (Time.time - t0 < 10f)
            {
                var want = at != null ? (at.GetCenterPoint() - p.GetEyePoint()).normalized : fwd;
                var fh = new Vector3(want.x, 0, want.z);
                // Looking straight up or down has no horizontal part, so the yaw is left as it is.
                if (fh.sqrMagnitude > 0.0001f)
                {
                    p.transform.rotation = Quaternion.LookRotation(fh);
                    // The look yaw and pitch fields are set directly as well, since the rotation
                    // alone would be overridden by the player's own look state.
                    Traverse.Create(p).Field("m_lookYaw").SetValue(Quaternion.LookRotation(fh));
                }
                // Pitch is negative when aiming up: a direction with y 0.5 gives a pitch of -30
                // degrees.
                Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Asin(Mathf.Clamp(want.y, -1, 1)) * Mathf.Rad2Deg);
                p.SetLookDir(want, 0f);
                mkHold.SetValue(p, true);
                f18Hold = true;
                // Full draw is recorded only once, at the first frame the draw reaches 99.9 %.
                if (p.GetAttackDrawPercentage() >= 0.999f && full < 0f) full = Time.time;
                if (full >= 0f && Time.time - full >= extra) break;
                yield return new WaitForFixedUpdate();
            }
            // Releasing the hold fires the shot; both hold flags are cleared together.
            mkHold.SetValue(p, false);
            f18Hold = false;
            yield return W(settle);
        }
        static IEnumerator MkCam(Player p, Vector3 focus, string name, float delay = 0f, float side = 1f)
        {
            // An over-the-shoulder shot from the game's own camera, disabled
            // while it is placed, with the HUD hidden and the time of day
            // held at noon in clear weather for the capture.
            var gc = GameCamera.instance;
            // Without a game camera, the capture falls back to a plain shot.
            if (gc == null) { yield return Shot(name, delay); yield break; }
            var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            bool hudWas = hud != null && hud.activeSelf;
            bool was = gc.enabled;
            // The game camera is disabled so it does not move itself back while placed.
            gc.enabled = false;
            var env = EnvMan.instance;
            bool tod = env != null && env.m_debugTimeOfDay;
            // Time of day and its debug flag are saved here and restored after the shot.
            float time = env != null ? env.m_debugTime : 0.5f;
            if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.5f; env.SetForceEnvironment("Clear"); }
            var back = p.transform.forward;
            var right = p.transform.right * side;
            // The view point is 45 % of the way from the player's eye height to the focus.
            var view = Vector3.Lerp(p.transform.position + Vector3.up * 1.30f, focus, 0.45f);
            // Distance is clamped to 1.5..14 m, so the offsets stay between about 2.4 and 7.4 m to
            // the side and 1.7 to 4.2 m back.
            var dist = Mathf.Clamp(Vector3.Distance(p.transform.position, focus), 1.5f, 14f);
            var eye = view + right * (1.8f + dist * 0.4f) + Vector3.up * 0.5f - back * (1.4f + dist * 0.2f);
            // No part of the chase position may hide under the terrain:
            // at least 2 m above the solid ground.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(eye, out float gh, 1000) && eye.y < gh + 2f)
                eye.y = gh + 2f;
            // At least 1.5 m above the sea surface.
            if (ZoneSystem.instance != null && eye.y < ZoneSystem.instance.m_waterLevel + 1.5f)
                eye.y = ZoneSystem.instance.m_waterLevel + 1.5f;
            // The camera end must not sit behind a solid between it and the view point.
            var to = eye - view;
            if (Physics.Raycast(view, to.normalized, out var bh, to.magnitude,
                    LayerMask.GetMask("Default", "static_solid", "terrain", "piece"), QueryTriggerInteraction.Ignore))
                eye = bh.point - to.normalized * 0.3f + Vector3.up * 0.30f;
            gc.transform.position = eye;
            gc.transform.LookAt(view);
            if (hud != null) hud.SetActive(false);
            // Waits at least 0.15 s so the moved camera and hidden HUD are rendered before the
            // capture.
            yield return Shot(name, Mathf.Max(0.15f, delay));
            if (hud != null) hud.SetActive(hudWas);
            if (env != null) { env.m_debugTimeOfDay = tod; env.m_debugTime = time; }
            gc.enabled = was;
        }
    }
}
