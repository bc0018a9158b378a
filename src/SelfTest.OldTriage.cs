/*
 * Runs in-game self tests as coroutines that yield waits between steps. TriageAStep and
 * TriageBStep each walk a fixed list of titled steps and reset the player with Clear and an empty
 * Rows before every step, so no test inherits rows or gear from the previous one. Each step runs
 * under Safe, reports through Line, and counts its own failures. TriageA steps each open and close
 * their own error capture with ErrStart and ErrStop. TriageB opens one capture for the whole group
 * and reports its total from tbBad. T1787Ring is a separate ring test outside both lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Adds the first ring prefab to the inventory, assigns it to Slot.Ring0, then polls until
        /// UtilitySlots.Rings lists it. It requires the ring to be in that cell and in the equipped
        /// list while its m_equipped flag stays false, and requires GearEvaluatorCount to count it
        /// exactly once.
        /// </summary>
        private static IEnumerator T1787Ring(Player p)
        {
            // The search stops at the first prefab whose ItemDrop data State.IsRingItem accepts;
            // when there is none, the test reports failure and ends.
            GameObject ringPf = ObjectDB.instance.m_items.FirstOrDefault(g =>
                g != null && g.GetComponent<ItemDrop>() != null
                && State.IsRingItem(g.GetComponent<ItemDrop>().m_itemData));
            if (ringPf == null) { Ac(false, "t1787 no ring item"); yield break; }
            Inventory inv = p.GetInventory();
            var given = inv.AddItem(ringPf.name, 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            State.Assign(p, Slot.Ring0, given); yield return null;
            // Reads back the item EquipRows reports for Ring0, falling back to the added item, so
            // later checks use the instance the slot actually holds.
            ItemDrop.ItemData ring = EquipRows.At(p, Slot.Ring0) ?? given;
            // The loop ends when the ring appears or after 30 waits (6 s in 0.2 s steps),
            // whichever comes first; the lines after it re-read the state rather than trusting the
            // loop.
            for (float w = 0f; w < 6f
                && !UtilitySlots.Rings(p).Contains(ring); w += 0.2f) yield return W(0.2f);
            bool inUtility = UtilitySlots.Rings(p).Contains(ring);
            bool real      = inv.GetEquippedItems().Contains(ring);
            Ac(inUtility && real && !ring.m_equipped,
                $"t1787 {ringPf.name} in its cell {inUtility}, listed as worn {real}, "
              + $"game flag still off {!ring.m_equipped}");
            // a second reader must still count it ONCE - our own
            int counted = GearEvaluatorCount(p, ring);
            Ac(counted == 1, $"t1787 our own gear stats count the ring once: {counted}");
            // The slot is cleared and a short wait passes before the item is removed from the
            // inventory.
            State.Clear(p, Slot.Ring0); yield return W(0.2f); inv.RemoveItem(ring);
        }

        /// <summary>
        /// Runs the first triage group in the listed order. Each step starts from a fresh player
        /// state with no tree rows and runs inside Safe under its title.
        /// </summary>
        private static IEnumerator TriageAStep(Player p)
        {
            // Each entry pairs the title passed to Safe with the coroutine to run, so adding a
            // test means adding a row here.
            var steps = new (string, Func<Player, IEnumerator>)[]
            {
                ("t1272 tooltip without a window prefab", TriageTooltip),
                ("t1247 salvage list skips gear in use, rows show the item", TriageSalvage),
                ("t1264 equipment window fits beside the backpack", TriageEquipLayout),
                ("t1245 tree tiles wake without stalls", TriageTreeTiles),
                ("t1208 no numeric tree row worth 0", TriageZeroRows),
            };
            foreach (var (title, step) in steps)
            {
                Clear(p);
                Rows(Array.Empty<Mod>());
                yield return Safe(title, step(p));
            }
        }

        /// <summary>
        /// Builds a UITooltip in code under the inventory GUI with no prefab and hovers it. It
        /// passes only when the prefab started null, the hover threw nothing, a prefab was filled
        /// in, this tooltip became current, and TooltipPrefabs.Filled rose by exactly one.
        /// </summary>
        private static IEnumerator TriageTooltip(Player p)
        {
            ErrStart();
            int bad = 0;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
            {
                Line("  t1272: no InventoryGui  ! FAIL");
                Line("  errors: " + ErrStop());
                yield break;
            }
            // The inventory window is opened and given half a second, so the GUI exists before the
            // tooltip host is parented to it.
            gui.Show(null, 1);
            yield return W(0.5f);
            // Hides any tooltip already showing, so the later m_current check can only match this
            // one.
            UITooltip.HideTooltip();
            GameObject host = new GameObject("PT_Test_TooltipNoPrefab", typeof(RectTransform));
            host.transform.SetParent(gui.transform, false);
            UITooltip tip = host.AddComponent<UITooltip>();
            tip.m_topic = "Test";
            tip.m_text = "No prefab given";
            bool prefabMissing = tip.m_tooltipPrefab == null;
            // AgNone doubles as the no-exception marker; the ok test compares error against it.
            string error = AgNone;
            int filledBefore = TooltipPrefabs.Filled;
            // An exception from the hover is captured as type and message instead of ending the
            // coroutine, so the cleanup below still runs.
            try
            {
                tip.OnHoverStart(host);
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
            }
            bool shown = UITooltip.m_tooltip != null && UITooltip.m_current == tip;
            bool ok = prefabMissing && error == AgNone && tip.m_tooltipPrefab != null
                && shown && TooltipPrefabs.Filled == filledBefore + 1;
            if (!ok) bad++;
            Line("  t1272 hover on a tooltip added in code: prefab before " + (prefabMissing ? AgNone : "set")
                + ", after " + (tip.m_tooltipPrefab != null ? tip.m_tooltipPrefab.name : AgNone) + AgComma
                + string.Format("exception {0}, window shown {1}, filled by the rule {2} (expected: no exception, prefab filled 1, window shown){3}",
                    error, shown, TooltipPrefabs.Filled - filledBefore, ok ? "" : "  ! FAIL"));
            // Hides the tooltip before destroying its host, then closes the window.
            UITooltip.HideTooltip();
            UnityEngine.Object.Destroy(host);
            gui.Hide();
            Line("  t1272 tooltip prefab guard: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Measures the equipment panel against the backpack three times: as laid out, with the
        /// crafting panel shifted left and laid out again, and after the shift is undone. Each
        /// failed stage adds one to bad, and the first two stages are screenshotted.
        /// </summary>
        private static IEnumerator TriageEquipLayout(Player p)
        {
            ErrStart();
            int bad = 0;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
            {
                Line("  t1264: no InventoryGui  ! FAIL");
                Line("  errors: " + ErrStop());
                yield break;
            }
            gui.Show(null, 1);
            yield return W(0.8f);
            // If no live sheet exists after the GUI opens, the test is reported as skipped rather
            // than failed.
            Sheet sheet = Module.CurrentSheet;
            if (sheet == null || !sheet.Alive)
            {
                Line("  t1264: equipment window not open (equipment system off or another equipment mod) - skipped");
                gui.Hide();
                Line("  errors: " + ErrStop());
                yield break;
            }
            var edges = sheet.TestEdges();
            float gap0 = sheet.LastGap;
            float scale0 = sheet.LastScale;
            // Item1 is the backpack's right edge and Item2 is the panel's left edge; one unit of
            // overlap is tolerated.
            bool fits = edges.Item2 >= edges.Item1 - 1f;
            if (!fits) bad++;
            Line(string.Format("  t1264 as is: backpack right {0:0}, panel left {1:0}, gap {2:0}, scale {3:0.00} (expected panel left >= backpack right){4}",
                edges.Item1, edges.Item2, gap0, scale0, fits ? "" : "  ! FAIL"));
            yield return Shot("triagea-equip-normal", 0.2f);
            RectTransform craft = gui.m_crafting;
            // The old position is kept in was so that it can be restored after the narrow check.
            Vector2 was = craft.anchoredPosition;
            // Crafting moves left only by how far the gap exceeds 236. A gap of 300 gives 300 + 24
            // - 260 = 64, while any gap of 236 or less gives 0 and leaves the layout as it was.
            float shift = Mathf.Max(0f, gap0 + 24f - 260f);
            craft.anchoredPosition = was - new Vector2(shift, 0f);
            sheet.TestLayout();
            var narrow = sheet.TestEdges();
            float scaleNarrow = sheet.LastScale;
            // In the narrow layout the panel must still clear the backpack, and the scale must not
            // grow (0.001 slack). The scale must also stay at or above 0.449, which is the 0.45
            // floor from the message with rounding slack.
            bool narrowOk = narrow.Item2 >= narrow.Item1 - 1f && scaleNarrow < scale0 + 0.001f && scaleNarrow >= 0.449f;
            if (!narrowOk) bad++;
            Line(string.Format("  t1264 narrow (crafting moved {0:0} left): gap {1:0}, scale {2:0.00} (was {3:0.00}), backpack right {4:0}, panel left {5:0} ",
                    shift, sheet.LastGap, scaleNarrow, scale0, narrow.Item1, narrow.Item2)
                + "(expected panel left >= backpack right, scale smaller but >= 0.45)" + (narrowOk ? "" : "  ! FAIL"));
            yield return Shot("triagea-equip-narrow", 0.2f);
            // After restoring the position and laying out again, the scale must return to within
            // 0.001 of the first reading.
            craft.anchoredPosition = was;
            sheet.TestLayout();
            bool restored = Mathf.Abs(sheet.LastScale - scale0) < 0.001f;
            if (!restored) bad++;
            Line(string.Format("  t1264 crafting back: scale {0:0.00} (expected {1:0.00}){2}",
                sheet.LastScale, scale0, restored ? "" : "  ! FAIL"));
            gui.Hide();
            Line("  t1264 equipment layout: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Walks each node's mods and each non-null option's mods, collecting every non-flag mod
        /// whose value is exactly 0. The message lists at most the first eight hits, each with node
        /// id, option id where present, name and stat key.
        /// </summary>
        private static IEnumerator TriageZeroRows(Player p)
        {
            ErrStart();
            var zeros = new List<string>();
            foreach (Node node in Tree.Nodes.Values)
            {
                foreach (Mod mod in node.Mods)
                {
                    // Flag stats are excluded, so only numeric rows are checked. The comparison is
                    // exact, so a value such as 0.0001 passes.
                    if (!StatText.IsFlag(mod.Key) && mod.Value == 0f)
                        zeros.Add(node.Id + " '" + node.Name + "' " + mod.Key.ToString());
                }
                if (node.Options != null)
                {
                    foreach (NodeOption opt in node.Options)
                    {
                        // Null options and options with no mod list are skipped rather than
                        // failing.
                        if (opt?.Mods == null) continue;
                        foreach (Mod mod in opt.Mods)
                        {
                            if (!StatText.IsFlag(mod.Key) && mod.Value == 0f)
                                zeros.Add(node.Id + "/" + opt.Id + " '" + opt.Name + "' " + mod.Key.ToString());
                        }
                    }
                }
            }
            bool ok = zeros.Count == 0;
            Line(string.Format("  t1208 numeric tree rows worth 0: {0} [{1}] (expected 0; fix: a tier for that mechanic in the panel's Attributes tab, then fetch the tree){2}",
                zeros.Count, string.Join("; ", zeros.Take(8).ToArray()), ok ? "" : "  ! FAIL"));
            Line("  t1208 zero rows: " + (ok ? "OK" : zeros.Count + " problem(s)"));
            Line("  errors: " + ErrStop());
            // This step needs no waits; yield break only makes the method a coroutine that Safe
            // can run.
            yield break;
        }

        /// <summary>
        /// Waits in unscaled real time, so these waits still elapse when the game's time scale
        /// changes.
        /// </summary>
        private static WaitForSecondsRealtime TbW(float s)
        {
            return new WaitForSecondsRealtime(s);
        }

        /// <summary>
        /// Runs the second triage group. It resets tbBad, opens one error capture for the whole
        /// group, and turns god mode on before each step. After the last step it clears the state
        /// once more and reports the total from tbBad.
        /// </summary>
        private static IEnumerator TriageBStep(Player p)
        {
            tbBad = 0;
            ErrStart();
            var steps = new (string, Func<Player, IEnumerator>)[]
            {
                ("t1156 shield throw: bounce off the ground, return, worn again", TbShieldBounce),
                ("t1150 tower shield block power in the tooltip", TbTowerBlock),
                ("t1121 two-handed rows vs a one-handed sceptre", TbSceptreTwoHanded),
                ("t1175 vanilla skill growth with progression on/off", TbSkillGrowth),
                ("trinket seats are equipment-window cells", TbTrinketSeats),
                ("t1125 shield charge reach finds bosses by body", TbBossBodies),
            };
            foreach (var (title, step) in steps)
            {
                Clear(p);
                Rows(Array.Empty<Mod>());
                // God mode is set after Clear on every step, so the player takes no damage while
                // the tests throw, block or attack.
                p.SetGodMode(true);
                yield return Safe(title, step(p));
            }
            // A final reset keeps the last step's rows and gear from outlasting the run.
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  triageb: " + (tbBad == 0 ? "OK" : tbBad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Gives thrown weapons return-on-impact and one flat bounce, throws a wood shield, and
        /// forces a ground ricochet. It then checks for one flight per projectile and a flight
        /// marked as a continuation, and finally checks that the shield returns to its old cell,
        /// worn and no longer locked.
        /// </summary>
        private static IEnumerator TbShieldBounce(Player p)
        {
            Rows(new[]
            {
                new Mod(Stat.ShieldThrow, 1f, false),
                new Mod(Stat.ThrownReturnOnImpact, 1f, false),
                new Mod(Stat.ProjectileBounce, 1f, false) { Form = Form.Flat },
            });
            yield return TbW(0.4f);
            ItemDrop.ItemData shield = Give(p, "ShieldWood");
            if (shield == null)
            {
                TbCheck(false, "t1156 no ShieldWood");
                yield break;
            }
            // The starting grid cell is saved so the shield's return position can be compared with
            // it.
            Vector2i pos = shield.m_gridPos;
            yield return Wield(p, shield, 4f);
            RcLook(p, RcOpen(p, 20f));
            bool started = p.StartAttack(null, false);
            ThrownFlight flight = null;
            float t = 0f;
            // Looks for a flight owned here whose projectile carries this shield, waiting one
            // fixed update between tries until the loop's limit.
            while (t < 2f && flight == null)
            {
                flight = UnityEngine.Object.FindObjectsByType<ThrownFlight>(FindObjectsSortMode.None).FirstOrDefault(f =>
                    f != null && f.Authority && f.Projectile != null && f.Projectile.m_weapon == shield);
                if (flight == null) yield return new WaitForFixedUpdate();
                t += LumClipMax;
            }
            if (flight == null)
            {
                TbCheck(false, string.Format("t1156 throw started {0}, no flight carrying the shield within 2 s", started));
                yield break;
            }
            Projectile proj = flight.Projectile;
            bool attackCurrent = p.m_currentAttack != null;
            bool hasMods = proj.GetComponent<ProjMods>() != null;
            Line(string.Format("  t1156 in flight: speed {0:0.#} m/s, bounce rows on the projectile {1}, throw attack still current {2} (the old fault needed it)",
                proj.m_vel.magnitude, hasMods, attackCurrent));
            // Simulates striking flat ground (normal Vector3.up) at the projectile's current
            // position instead of waiting for a real impact.
            ProjectileMods.TestRicochet(proj, proj.transform.position, Vector3.up);
            yield return null;
            yield return new WaitForFixedUpdate();
            List<ThrownFlight> flights = UnityEngine.Object.FindObjectsByType<ThrownFlight>(FindObjectsSortMode.None)
                .Where(f => f != null).ToList();
            // Grouping flights by GameObject exposes duplicates: two flights on one projectile
            // give 2 and fail, and an empty list gives 0, which also fails.
            int mostOnOne = flights.Count == 0 ? 0 : flights.GroupBy(f => f.gameObject).Max(g => g.Count());
            bool continuation = flights.Any(f => ProjMods.IsContinuation(f.Projectile));
            TbCheck(hasMods && continuation && mostOnOne == 1,
                string.Format("t1156 after the ground bounce: flights {0}, most flights on one projectile {1}, child marked as continuation {2} (expected bounce rows True, continuation True, 1 flight per projectile)",
                    flights.Count, mostOnOne, continuation));
            t = 0f;
            // Waits up to 8 s in 0.1 s steps while the shield's cell stays locked, then waits 1.5
            // s more before checking.
            while (t < 8f && ThrownSlots.Locked(shield))
            {
                yield return TbW(0.1f);
                t += 0.1f;
            }
            yield return TbW(1.5f);
            Inventory inv = p.GetInventory();
            TbCheck(inv.ContainsItem(shield) && shield.m_gridPos == pos && p.IsItemEquiped(shield) && !ThrownSlots.Locked(shield),
                string.Format("t1156 returned: in bag {0}, same cell {1}, worn {2}, cell still reserved {3}, shields total {4} (expected True, True, True, False, 1)",
                    inv.ContainsItem(shield), shield.m_gridPos == pos, p.IsItemEquiped(shield), ThrownSlots.Locked(shield), CountOf(p, "ShieldWood")));
            // Destroys any ShieldWood lying in the world so a dropped copy cannot carry into later
            // steps.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (drop != null && drop.m_itemData?.m_dropPrefab?.name == "ShieldWood")
                    ZNetScene.instance.Destroy(drop.gameObject);
            }
        }

        /// <summary>
        /// Compares tooltip block values of a tower shield and a round wood shield before and after
        /// adding a +50% increased block power row limited to tower shields.
        /// </summary>
        private static IEnumerator TbTowerBlock(Player p)
        {
            ItemDrop.ItemData tower = Give(p, "ShieldWoodTower");
            ItemDrop.ItemData round = Give(p, "ShieldWood");
            if (tower == null || round == null)
            {
                TbCheck(false, "t1150 no ShieldWoodTower/ShieldWood");
                yield break;
            }
            Line(string.Format("  t1150 families: ShieldWoodTower {0}, ShieldWood {1} (expected TowerShield, None)",
                ShieldOps.Family(tower), ShieldOps.Family(round)));
            yield return TbW(0.3f);
            float tower0 = Preview.Block(tower, tower.m_quality, Progress.Current.Stats);
            float round0 = Preview.Block(round, round.m_quality, Progress.Current.Stats);
            Rows(new[]
            {
                new Mod(Stat.BlockPowerPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.TowerShield } },
            });
            yield return TbW(0.4f);
            float tower1 = Preview.Block(tower, tower.m_quality, Progress.Current.Stats);
            float round1 = Preview.Block(round, round.m_quality, Progress.Current.Stats);
            // A zero base gives a ratio of 0, so the check fails instead of dividing by zero. For
            // example, a tower going from 40 to 60 gives x1.5 and passes, while the round shield
            // must stay within 0.001 of x1.
            float towerRatio = tower0 > 0f ? tower1 / tower0 : 0f;
            float roundRatio = round0 > 0f ? round1 / round0 : 0f;
            TbCheck(Mathf.Abs(towerRatio - 1.5f) < LumClipMax && Mathf.Abs(roundRatio - 1f) < 0.001f,
                string.Format("t1150 +50% tower shield block power: tower tooltip {0:0.#} -> {1:0.#} (x{2:0.###}, expected x1.5), round {3:0.#} -> {4:0.#} (x{5:0.###}, expected x1)",
                    tower0, tower1, towerRatio, round0, round1, roundRatio));
            // Recomputes tower block from its base block power through ShieldBlock; the result
            // must match the tooltip within 0.01, so the tooltip and the rule agree.
            float ruled = Preview.ShieldBlock(Progress.Current.Stats, tower, tower.GetBaseBlockPower(tower.m_quality));
            TbCheck(Mathf.Abs(ruled - tower1) < 0.01f,
                string.Format("t1150 block rule on the same base: {0:0.#} vs tooltip {1:0.#} (expected equal)", ruled, tower1));
        }

        /// <summary>
        /// Checks that increased damage and area rows limited to two-handed melee leave a sceptre's
        /// hit unchanged when its profile lacks TwoHanded. It also logs the effect of a +15
        /// AttrMight row for comparison.
        /// </summary>
        private static IEnumerator TbSceptreTwoHanded(Player p)
        {
            ItemDrop.ItemData sc = Give(p, "PT_SceptrePious");
            if (sc == null)
            {
                TbCheck(false, "t1121 no sceptre PT_SceptrePious");
                yield break;
            }
            yield return Wield(p, sc, 4f);
            WeaponProfile prof = WeaponAffixes.For(sc, false, false, null);
            Line(string.Format("  t1121 sceptre: item type {0}, groups {1}, kind {2}, combat {3}",
                sc.m_shared.m_itemType, prof.Groups, prof.Kind, prof.Combat));
            yield return TbW(0.3f);
            float h0 = Preview.Hit(sc, Progress.Current.Stats, null);
            Rows(new[]
            {
                new Mod(Stat.DamagePct, 0.15f, false) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded, Subject.Melee } },
                new Mod(Stat.AreaPct, 0.1f, false) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded, Subject.Melee } },
            });
            yield return TbW(0.4f);
            float h1 = Preview.Hit(sc, Progress.Current.Stats, null);
            Rows(new[]
            {
                new Mod(Stat.AttrMight, 15f, false) { Form = Form.Flat },
            });
            yield return TbW(0.4f);
            float hMight = Preview.Hit(sc, Progress.Current.Stats, null);
            // Passes only if the profile's group flags lack TwoHanded and the hit changed by less
            // than 0.01.
            TbCheck((prof.Groups & WeaponGroup.TwoHanded) == 0 && Mathf.Abs(h1 - h0) < 0.01f,
                string.Format("t1121 Giant's Sweep two-handed rows on the sceptre: hit {0:0.##} -> {1:0.##} (expected unchanged, not two-handed)", h0, h1));
            // This reading is informational only; the Might result takes no part in any pass
            // check.
            Line(string.Format("  t1121 +15 Strength alone: hit {0:0.##} -> {1:0.##} (x{2:0.###}) - the change the player saw comes from this row",
                h0, hMight, h0 > 0f ? hMight / h0 : 0f));
        }

    }
}
