/*
 * Drives a set of coroutine checks that run against a live game and report each result as a text
 * line through Line, with some also saving screenshots through Shot. CorruptStep spawns a mist
 * zone at the player, moves the player to points outside and inside its shape and changes the time
 * of day between shots. The other steps push test mods into either a fresh StatSet or the live
 * Progress.Current.Stats and print measured values next to the values they expect. Steps that
 * change the live stats call Progress.Current.RecomputeStats at the end, and CorruptStep switches
 * EnvMan's debug time back off on each exit after it turns it on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Writes the position to both the transform and the Rigidbody so the physics body agrees
        /// with the transform on the next physics step, and zeroes velocity so no earlier fall or
        /// run speed carries over to the new spot.
        /// </summary>
        private static void Move(Player p, Vector3 at)
        {
            p.transform.position = at;
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body != null) { body.position = at; body.velocity = Vector3.zero; }
        }

        /// <summary>
        /// Pins the clock to mid-day (0.5) before anything spawns so lighting is the same across
        /// runs, clears zones within 2000 m, spawns one new zone at the player, then tours its
        /// edge, its inside and other times of day. Waits use real time, so time scale does not
        /// stretch them.
        /// </summary>
        private static IEnumerator CorruptStep(Player p)
        {
            EnvMan env = EnvMan.instance;
            if (env != null)
            {
                env.m_debugTimeOfDay = true;
                // The debug time field is set by name through Traverse rather than as a direct
                // member; the same is done again for evening, night and the final reset.
                Traverse.Create(env).Field("m_debugTime").SetValue(0.5f);
            }
            GameCamera cam = GameCamera.instance;
            if (cam != null) cam.m_distance = 5f;

            Line("  old zones removed: " + CorruptZones.Clear(p.transform.position, 2000f));
            yield return new WaitForSecondsRealtime(4.0f);
            string refused;
            // refused carries the reason when Spawn returns null; the printed distance is from the
            // zone's centre to the player, rounded to whole metres.
            GameObject go = CorruptZones.Spawn(p.transform.position, SweepRadius, false, out refused);
            Line("  spawned: " + (go != null) + (refused != null ? " (" + refused + ")" : "") + (go != null ? ", centre " + (go.transform.position - p.transform.position).magnitude.ToString("0") + " m away" : ""));
            // Both early exits turn m_debugTimeOfDay back off first, so a failed spawn does not
            // leave the clock frozen.
            if (go == null) { if (env != null) env.m_debugTimeOfDay = false; yield break; }
            yield return new WaitForSecondsRealtime(4.0f);

            CorruptZone z = go.GetComponent<CorruptZone>();
            CorruptZones.Shape sh = z != null ? z.Shape : null;
            Line("  shape: " + (sh == null ? AgNone : ("radius " + sh.Min.ToString("0") + "-" + sh.Max.ToString("0") + " m, player depth " + sh.Depth(p.transform.position).ToString("0.0")))
                + ", live zones " + CorruptZones.Live.Count);
            if (sh == null) { if (env != null) env.m_debugTimeOfDay = false; yield break; }

            CorruptRift horizon = go.GetComponent<CorruptRift>();
            int pieces = 0;
            // Counts every Transform in the loaded scene named PT_CorruptRift, so pieces left by
            // other zones are counted as well.
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (t.name == "PT_CorruptRift") pieces++;
            Line("  rift pieces built: " + pieces);

            // 1: Stand just outside the mist's nearest edge, looking at it.
            Vector3 me = p.transform.position;
            // Samples the edge at each whole degree from 0 to 359 and keeps the angle whose edge
            // point is closest to the player; comparing squared distances gives the same winner
            // without square roots. For example, i = 90 tests a = π/2 radians.
            float best = float.MaxValue; float aim = 0f;
            for (int i = 0; i < 360; i++) { float a = i * Mathf.Deg2Rad; Vector3 e = sh.Edge(a); float d2 = (e - me).sqrMagnitude; if (d2 < best) { best = d2; aim = a; } }
            Vector3 edge = sh.Edge(aim);
            Vector3 look = edge - me; look.y = 0f;
            // look is flattened to the horizontal first, so this point lies 25 m from the edge
            // back along the level line toward where the player stood, and the step size is not
            // shortened by height differences.
            Vector3 outside = edge - look.normalized * 25f;
            // Ground height plus 0.3 m puts the player just above the terrain instead of inside
            // it; the same offset is used for the inside point.
            outside.y = ZoneSystem.instance.GetGroundHeight(outside) + 0.3f;
            Move(p, outside); me = outside;
            yield return new WaitForSecondsRealtime(3f);
            p.transform.rotation = Quaternion.LookRotation(look);
            // The view is tilted up slightly by adding 0.08 of Vector3.up before normalising, so
            // the shot shows some sky above the mist edge.
            p.SetLookDir((look.normalized + Vector3.up * 0.08f).normalized);
            Line("  sky weight outside: " + CorruptSky.Weight.ToString("0.00"));
            yield return Shot("corrupt-outside", 1.5f);

            // 2: Inside, 12 m past the edge towards the centre.
            Vector3 inside = edge + (sh.Center - edge).normalized * 12f;
            inside.y = ZoneSystem.instance.GetGroundHeight(inside) + 0.3f;
            Move(p, inside);
            yield return new WaitForSecondsRealtime(0.5f);
            // Inside and depth are read after half a second; the sky weight and fog values are
            // read after four more seconds.
            Line("  inside: " + CorruptZones.Inside(p.transform.position) + ", depth " + sh.Depth(p.transform.position).ToString("0.0"));
            yield return new WaitForSecondsRealtime(4f);
            Line("  sky weight inside: " + CorruptSky.Weight.ToString("0.00") + ", fog " + RenderSettings.fogColor + " density " + RenderSettings.fogDensity.ToString("0.000"));

            // Two shots from the same place: towards the centre, then back out at the rift.
            Vector3 away = sh.Center - inside; away.y = 0f;
            p.transform.rotation = Quaternion.LookRotation(away);
            p.SetLookDir((away.normalized + Vector3.up * 0.35f).normalized);
            yield return Shot("corrupt-inside", 1.0f);
            p.transform.rotation = Quaternion.LookRotation(-away);
            p.SetLookDir((-away.normalized + Vector3.down * 0.15f).normalized);
            yield return Shot("corrupt-rift-from-inside", 1.0f);

            // 3: The same at evening and at night, then mid-day again.
            if (env != null)
                foreach (var step in new[] { ("corrupt-evening", 0.73f), ("corrupt-night", 0.95f) })
                {
                    Traverse.Create(env).Field("m_debugTime").SetValue(step.Item2);
                    yield return Shot(step.Item1, 3f);
                }
            if (env != null) Traverse.Create(env).Field("m_debugTime").SetValue(0.5f);

            // 4: Walk back out.
            Move(p, me + Vector3.up * 0.3f);
            yield return new WaitForSecondsRealtime(4f);
            Line("  sky weight after leaving: " + CorruptSky.Weight.ToString("0.00"));

            // Clears only within 300 m of that outside point before releasing the clock.
            Line("  cleared: " + CorruptZones.Clear(me, 300f));
            if (env != null) env.m_debugTimeOfDay = false;
        }

        /// <summary>
        /// For every build definition at levels 1 and 5, applies it to the player, times the call
        /// in real seconds, and prints allocated tree nodes by category, keystone titles, listed
        /// items and the resulting pools.
        /// </summary>
        private static IEnumerator BuildsStep(Player p)
        {
            foreach (CharBuilds.Def def in CharBuilds.All)
            {
                foreach (int level in new[] { 1, 5 })
                {
                    float started = Time.realtimeSinceStartup;
                    Line("  " + def.Key + " " + level + ": " + CharBuilds.Apply(p, def, level, null) + string.Format(" [{0:0.0} s]", Time.realtimeSinceStartup - started));
                    Progress progress = Progress.Get(p);
                    Dictionary<string, int> byCategory = new Dictionary<string, int>();
                    foreach (string id in progress.Allocated)
                    {
                        Node node;
                        // Ids missing from Tree.Nodes and nodes with no category are skipped, so
                        // they never form a group.
                        if (Tree.Nodes.TryGetValue(id, out node) && !string.IsNullOrEmpty(node.Category))
                        {
                            int count;
                            // A category seen for the first time starts from 0, so its third
                            // matching node leaves a count of 3.
                            byCategory[node.Category] = (byCategory.TryGetValue(node.Category, out count) ? count : 0) + 1;
                        }
                    }
                    // Only the twelve largest categories are printed, largest count first.
                    Line("    tree: " + string.Join(AgComma, byCategory.OrderByDescending(x => x.Value).Take(12).Select(x => x.Key + " " + x.Value)));
                    Line("    keystones: " + string.Join(AgComma, progress.Allocated
                        .Where(id => { Node n; return Tree.Nodes.TryGetValue(id, out n) && n.Size == NodeSize.Keystone; })
                        .Select(id => Tree.Nodes[id].Title)));
                    // Lists equipped items plus every item in grid row 0, whether or not it is
                    // equipped.
                    foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().Where(x => x.m_equipped || x.m_gridPos.y == 0))
                    {
                        GearEnvelope envelope = GearEnvelope.Of(item);
                        Line(string.Format("    {0} [{1},{2}] {3} x{4} q{5} {6}", item.m_equipped ? "E" : " ", item.m_gridPos.x, item.m_gridPos.y, item.m_dropPrefab?.name, item.m_stack, item.m_quality, Rarity.Of(item))
                            + (envelope != null ? ": " + string.Join("; ", envelope.Affixes.Select(x => x.Def + " " + x.Tier)) : ""));
                    }
                    Line(string.Format("    bag: {0} stacks, hp {1:0}, stamina {2:0}, eitr {3:0}", p.GetInventory().GetAllItems().Count, p.GetMaxHealth(), p.GetMaxStamina(), p.GetMaxEitr()));
                    yield return new WaitForSecondsRealtime(0.3f);
                }
            }
        }

        /// <summary>
        /// Calls LootCatalog.Ensure before reading Tables so the list is filled before anyone uses
        /// it.
        /// </summary>
        private static List<LootCatalog.TableDef> LootCatalog_Tables()
        {
            LootCatalog.Ensure();
            return LootCatalog.Tables;
        }

        /// <summary>
        /// Uses the live stats, so the Cooldowns results reflect the mods added here. Expected
        /// values: with no mods a 10 s passive stays 10 and the Forsaken rate is 1; +100% increased
        /// recovery halves it to 5 with rate 2; another +100% limited to ForsakenPower leaves the
        /// passive at 5 and raises only that rate to 3.
        /// </summary>
        private static IEnumerator CooldownsStep(Player p)
        {
            StatSet stats = Progress.Current.Stats;
            Line("  none: passive 10 s -> " + Cooldowns.Of(10f, Subject.PassiveEffect).ToString("0.##") + ", forsaken rate " + Cooldowns.Rate(Subject.ForsakenPower).ToString("0.##") + " (expected 10, 1)");
            stats.AddAll(new[] { new Mod(Stat.CooldownRecoveryPct, 1f, false) { Form = Form.Inc } });
            Line("  +100% any: passive 10 s -> " + Cooldowns.Of(10f, Subject.PassiveEffect).ToString("0.##") + ", forsaken rate " + Cooldowns.Rate(Subject.ForsakenPower).ToString("0.##") + " (expected 5, 2)");
            stats.AddAll(new[] { new Mod(Stat.CooldownRecoveryPct, 1f, false) { Form = Form.Inc, Overs = new[] { Subject.ForsakenPower } } });
            Line("  + 100% Forsaken only: passive 10 s -> " + Cooldowns.Of(10f, Subject.PassiveEffect).ToString("0.##") + ", forsaken rate " + Cooldowns.Rate(Subject.ForsakenPower).ToString("0.##") + " (expected 5, 3)");

            p.m_guardianPowerCooldown = 100f;
            float t0 = Time.time;
            // WaitForSeconds and Time.time both follow game time here, so the cooldown drop is
            // compared against scaled elapsed time: at rate 3, 2 s should take 100 down to about
            // 94.
            yield return new WaitForSeconds(2f);
            Line("  Forsaken power cooldown after " + (Time.time - t0).ToString("0.0") + " s: " + p.m_guardianPowerCooldown.ToString("0.0") + " (expected about 100 - 3 x elapsed)");
            // Clears the power cooldown and rebuilds the live stats after the test mods were
            // pushed into them.
            p.m_guardianPowerCooldown = 0f;
            Progress.Current.RecomputeStats();
        }

        /// <summary>
        /// Works on a new StatSet, so nothing here touches the player. The check is that
        /// SkillSpeedPct counts toward both attack and cast speed: 0.1 everywhere, plus 0.2 only
        /// for staves, gives 0.3 with staves and 0.1 with swords.
        /// </summary>
        private static IEnumerator SkillSpeedStep()
        {
            StatSet stats = new StatSet();
            stats.AddAll(new[] { new Mod(Stat.SkillSpeedPct, 0.1f, false), Mod.Over_(Stat.SkillSpeedPct, 0.2f, new[] { Subject.Staves }) });
            Subjects staves = Subjects.Of(new[] { Subject.Staves });
            Subjects swords = Subjects.Of(new[] { Subject.Swords });
            Line("  plain: attack " + stats.Get(Stat.AttackSpeedPct).ToString("0.###") + ", cast " + stats.Get(Stat.CastSpeedPct).ToString("0.###") + " (expected 0.1, 0.1)");
            Line("  staves: attack " + stats.Get(Stat.AttackSpeedPct, staves).ToString("0.###") + ", cast " + stats.Get(Stat.CastSpeedPct, staves).ToString("0.###")
                + "; swords: attack " + stats.Get(Stat.AttackSpeedPct, swords).ToString("0.###") + " (expected 0.3, 0.3; 0.1)");
            // Adds a flat +5% attack speed and a ×1.5 More on skill speed; the expected attack sum
            // is 0.15 and MulOf should show the 1.5 multiplier for both attack and cast.
            stats.AddAll(new[] { new Mod(Stat.AttackSpeedPct, 0.05f, false), new Mod(Stat.SkillSpeedPct, 0.5f, false) { Form = Form.More } });
            Line("  with +5% attack and x1.5 skill: attack " + stats.Get(Stat.AttackSpeedPct).ToString("0.###") + " (sum 0.15, MulOf " + stats.MulOf(Stat.AttackSpeedPct).ToString("0.##")
                + "), cast mul " + stats.MulOf(Stat.CastSpeedPct).ToString("0.##") + ", skill speed itself " + stats.Get(Stat.SkillSpeedPct).ToString("0.###") + " (expected MulOf 1.5, 1.5)");
            yield break;
        }

        private static IEnumerator RunecarvingStep(Player p)
        {
            // The expected values match 60^(1−k)·1000^k: k = 0 gives 60, k = 0.5 gives √60000 ≈
            // 244.9, k = 1 gives 1000, and k = 3 is expected to stay at 1000.
            Line("  rare bias w=60 top=1000: k 0 -> " + LootRoller.Biased(60f, 1000f, 0f).ToString("0.#") + ", k 0.5 -> " + LootRoller.Biased(60f, 1000f, 0.5f).ToString("0.#")
                + ", k 1 -> " + LootRoller.Biased(60f, 1000f, 1f).ToString("0.#") + ", k 3 -> " + LootRoller.Biased(60f, 1000f, 3f).ToString("0.#") + " (expected 60, 244.9, 1000, 1000)");
            // The raw products are 13.5, 11.25 and 0.75, against expected costs of 14, 11 and 1.
            Line("  rune cost 15 dust: -10% -> " + Runecarver.Cheaper(15, -0.1f) + ", -25% -> " + Runecarver.Cheaper(15, -0.25f) + "; 1 blank at -25% -> " + Runecarver.Cheaper(1, -0.25f) + " (expected 14, 11, 1)");
            StatSet stats = Progress.Current.Stats;
            stats.AddAll(new[] { Mod.Over_(Stat.RecipeMaterialsPct, -0.6f, new[] { Subject.Rune }) });
            // A −60% rune cost row is expected to be held to a −0.25 cut.
            Line("  -60% rune cost rows -> cut " + Runecarver.CostCut().ToString("0.##") + " (expected -0.25 cap)");

            LootCatalog.Ensure();
            // Picks the first affix with more than one tier and orders its tiers by absolute Max;
            // the weakest should move up one tier, and the strongest should yield null, printed as
            // AgNone.
            LootCatalog.AffixDef affix = LootCatalog.Affixes.Find(d => d.Tiers != null && d.Tiers.Count > 1);
            if (affix != null)
            {
                LootCatalog.TierDef lowest = affix.Tiers.OrderBy(t => Mathf.Abs(t.Max)).First();
                LootCatalog.TierDef highest = affix.Tiers.OrderBy(t => Mathf.Abs(t.Max)).Last();
                Line("  tier up " + affix.Id + ": " + lowest.Id + " -> " + (LootRoller.Better(affix, lowest.Id, false)?.Id ?? AgNone)
                    + AgComma + highest.Id + " -> " + (LootRoller.Better(affix, highest.Id, false)?.Id ?? AgNone) + " (expected next tier, none)");
            }

            ItemDrop.ItemData sword = Give(p, "SwordIron");
            if (sword != null)
            {
                // Sets every related chance to 100% on the live stats, so spark should tier up and
                // roll at maximum, and runic punch should add divine sockets.
                stats.AddAll(new[]
                {
                    new Mod(Stat.AffixTierUpChance, 1f, false),
                    new Mod(Stat.AffixMaxRollChance, 1f, false),
                    Mod.Over_(Stat.ExtraChance, 1f, new[] { Subject.Socket }),
                    Mod.Over_(Stat.DivineChance, 1f, new[] { Subject.Socket })
                });
                string why, message;
                bool spark = RuneActions.Apply("PT_RuneOfSpark", sword, out why, out message, null);
                Line("  spark with 100% tier-up and max roll: applied " + spark + (why != null ? " (" + why + ")" : "") + ", tier up " + RuneActions.LastTierUp
                    + ", affixes " + string.Join(" ", (GearEnvelope.Of(sword)?.Affixes ?? new List<GearEnvelope.Affix>()).Select(a => a.Def + ":" + a.Tier).ToArray()));
                bool punch = RuneActions.Apply("PT_RunicPunch", sword, out why, out message, null);
                Line("  runic punch with 100% extra + divine: applied " + punch + ", sockets '" + ItemSockets.Kinds(sword) + "' (expected 'dd' or more d)");
            }
            // Rebuilds the live stats once the rune checks are done.
            Progress.Current.RecomputeStats();
            yield break;
        }

        /// <summary>
        /// Removes the blight world keys and existing mists, places a bed owned by the local player
        /// 3 m to the right, reports a boss kill and waits for a new mist. It then prints the
        /// resulting keys and the live zone closest to the bed.
        /// </summary>
        private static IEnumerator BlightNaturalStep(Player p)
        {
            // ToList copies the keys first, so WorldKeys.Remove can run while the copy is being
            // iterated.
            foreach (string key in WorldKeys.Lines().ToList())
                if (key.StartsWith("pov_blight_since_") || key.StartsWith("pov_blight_week_")) WorldKeys.Remove(key);
            Line("  closed old mists: " + CorruptZones.Clear(p.transform.position, 20000f) + ", mists on the map " + CorruptMap.Count());

            GameObject bed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), p.transform.position + p.transform.right * 3f, Quaternion.identity);
            // The bed's creator is set to the local player's id and platform user id.
            bed.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), ((IUser)PlatformManager.DistributionPlatform.LocalUser).PlatformUserID);
            yield return new WaitForSeconds(2f);
            Line("  before the boss: interest keys " + WorldKeys.Lines().Count(k => k.StartsWith("pov_blight_since_")));

            BlightSpawner.BossDefeated();
            float until = Time.time + 45f;
            int before = CorruptMap.Count();
            while (Time.time < until && CorruptMap.Count() <= before) yield return new WaitForSeconds(1f);

            string[] keys = WorldKeys.Lines().Where(k => k.StartsWith("pov_blight")).ToArray();
            Line("  after the boss: keys [" + string.Join(AgComma, keys) + "], mists on the map " + CorruptMap.Count() + " (expected one more, 500-1500 m from the bed)");
            // Nearest is measured from each zone's base centre to the bed; with no live zones
            // FirstOrDefault gives null and nothing is printed.
            CorruptZone nearest = CorruptZones.Live.OrderBy(z => (z.Base.Center - bed.transform.position).magnitude).FirstOrDefault();
            if (nearest != null)
                Line("  mist at " + (nearest.Base.Center - bed.transform.position).magnitude.ToString("0") + " m from the bed, level " + nearest.Level + ", need " + nearest.Need);
            ZNetScene.instance.Destroy(bed);
        }

        /// <summary>
        /// Spawns 12 copies of each of six chest prefabs and runs WorldChests.FirstLook on each. A
        /// chest counts as vanilla if any item's prefab name appears in the prefab's own drop
        /// table; as gear if any item has a GearEnvelope; and as ours for a PT_ prefix or a
        /// GearEnvelope.
        /// </summary>
        private static IEnumerator ChestLootStep(Player p)
        {
            foreach (string name in new[] { "TreasureChest_meadows", "TreasureChest_blackforest", "TreasureChest_swamp", "TreasureChest_mountains", "TreasureChest_plains_stone", "TreasureChest_mistlands" })
            {
                GameObject pf = ZNetScene.instance.GetPrefab(name);
                if (pf == null) { Line("  " + name + ": no prefab"); continue; }

                HashSet<string> table = new HashSet<string>();
                // Names from the prefab's default drop list are collected before spawning, so they
                // can be compared with what each spawned chest holds.
                foreach (DropTable.DropData d in pf.GetComponent<Container>().m_defaultItems.m_drops)
                    if (d.m_item != null) table.Add(d.m_item.name);

                int n = 12;
                int withVanilla = 0, withGear = 0, withOurs = 0, items = 0;
                for (int i = 0; i < n; i++)
                {
                    // Spawns 4 m ahead of the player and SweepRadius above, then waits two frames
                    // before reading its container.
                    GameObject go = UnityEngine.Object.Instantiate(pf, p.transform.position + p.transform.forward * 4f + Vector3.up * SweepRadius, Quaternion.identity);
                    yield return null; yield return null;
                    Container chest = go.GetComponent<Container>();
                    WorldChests.FirstLook(chest);
                    bool hasVanilla = false, hasGear = false, hasOurs = false;
                    foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                    {
                        items++;
                        // Items with no drop prefab get an empty name, so the table lookup and
                        // StartsWith still work and match nothing.
                        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                        if (table.Contains(prefab)) hasVanilla = true;
                        if (GearEnvelope.Has(item)) hasGear = true;
                        if (prefab.StartsWith("PT_") || GearEnvelope.Has(item)) hasOurs = true;
                    }
                    if (hasVanilla) withVanilla++;
                    if (hasGear) withGear++;
                    if (hasOurs) withOurs++;
                    ZNetScene.instance.Destroy(go);
                }
                // The first three counts are numbers of chests out of n, while items is the total
                // across all 12 chests.
                Line("  " + name + ": " + n + " chests, vanilla table items in " + withVanilla + ", our gear in " + withGear + ", any PoV loot in " + withOurs + ", items " + items);
            }
        }

        /// <summary>
        /// Checks two ways of writing +27% food duration, the older FoodDurationPct row and a
        /// DurationPct row limited to FoodEffect, by eating a stew under each. Both rows are
        /// expected to give the base burn time ×1.27.
        /// </summary>
        private static IEnumerator FoodDurStep(Player p)
        {
            foreach ((string label, Mod mod) in new[]
            {
                ("old row", new Mod(Stat.FoodDurationPct, 0.27f, false) { Form = Form.Inc }),
                ("new row", new Mod(Stat.DurationPct, 0.27f, false) { Form = Form.Inc, Overs = new[] { Subject.FoodEffect } })
            })
            {
                // Food is cleared and the dev affixes replaced for each row, so the rows never
                // stack.
                p.ClearFood();
                Progress.DevAffixes.Clear();
                Progress.DevAffixes.Add(mod);
                Progress.DevAffixesChanged();
                yield return new WaitForSecondsRealtime(0.5f);

                GameObject pf = ObjectDB.instance.GetItemPrefab("TurnipStew");
                // Works on a clone, so setting the stack and drop prefab does not change the
                // prefab's own item data.
                ItemDrop.ItemData stew = pf.GetComponent<ItemDrop>().m_itemData.Clone();
                stew.m_stack = 1;
                stew.m_dropPrefab = pf;
                bool ate = p.EatFood(stew);
                yield return null;

                // Stays −1 when no active food has the stew's name, which shows up in the output
                // as a failed eat.
                float time = -1f;
                foreach (Player.Food food in p.GetFoods())
                    if (food.m_item?.m_shared.m_name == stew.m_shared.m_name) time = food.m_time;
                Line(string.Format("  {0}: read FoodDurationPct {1:0.###}, ate {2}, time {3:0} s of base {4:0} (expected x1.27 = {5:0})",
                    label, Progress.Current.Stats.Get(Stat.FoodDurationPct), ate, time, stew.m_shared.m_foodBurnTime, stew.m_shared.m_foodBurnTime * 1.27f));
            }
            // Removes the dev affix and the eaten food so later steps start without them.
            Progress.DevAffixes.Clear();
            Progress.DevAffixesChanged();
            p.ClearFood();
        }

        /// <summary>
        /// Prints the text for conversion mods with different subject lists and forms, showing both
        /// the full mod line and the node line built from a bracketed head plus tail, then heavy
        /// grip and four wiki pages. A page that Find returns as null prints as blank.
        /// </summary>
        private static IEnumerator TextsStep()
        {
            foreach (Mod mod in new[]
            {
                new Mod(Stat.Conversion, 0.5f, false) { Overs = new[] { Subject.Blunt, Subject.Fire, Subject.Clubs } },
                new Mod(Stat.Conversion, 0.5f, false) { Overs = new[] { Subject.Piercing, Subject.Fire, Subject.Thorns } },
                new Mod(Stat.Conversion, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Blunt, Subject.Fire, Subject.Attack } },
                new Mod(Stat.Conversion, 0.5f, false) { Overs = new[] { Subject.Physical, Subject.Fire } }
            })
            {
                Line("  mod: " + StatText.DescribeMod(mod));
                Line("  node: " + StatText.DescribeHead(mod, x => "[" + x + "]") + StatText.DescribeTail(mod));
            }
            Line("  heavy grip: " + StatText.DescribeMod(new Mod(Stat.HeavyGrip, 1f, false)));
            foreach (string page in new[] { "rage", "resist", "item-rarity", "item-quantity" })
                Line("  wiki " + page + ": " + Wiki.Find(page)?.Read);
            yield break;
        }
    }
}
