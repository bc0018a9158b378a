/*
 * Runs a set of in-game checks as Unity coroutines, one per numbered case, and logs a pass or fail
 * line for each. Each check places a creature, item or building piece near the player, or drives
 * equipment, the interface or combat. It then waits so the game can settle across frames and reads
 * the result back. The Triage A and B runners walk a table of labelled steps and reset the
 * character and its rows before each step. Triage B counts failures in the shared tbBad field
 * through TbCheck, zeroes it at the start of the run and reports it at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // 1999: the shut form. Set it open, let it swing shut once, and the face it shows sits shut; shutting an
        // already-shut door again changes nothing. The game's own use toggles, so this check is what keeps a feed
        // landing twice from opening it again - judged on the persisted state the player will load, not the
        // transform that may still be mid-swing.
        private static IEnumerator T1999Door(Player p)
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_door"), Ground(p.transform.position + p.transform.forward * 6f), Quaternion.identity);
            yield return W(0.6f);
            var d = go.GetComponent<Door>();
            var zdo = d.m_nview.GetZDO();
            // Writing the state straight into the ZDO opens the door without going through the
            // game's toggling use.
            zdo.Set(ZDOVars.s_state, 1); // open
            // The wait gives the door time to swing open before the first shut.
            yield return W(1.5f);
            d.m_nview.InvokeRPC("PT_DoorShut", Array.Empty<object>());
            yield return W(1.5f);
            // The persisted ZDO state is read, not the door's transform, which may still be
            // moving.
            int once = zdo.GetInt(ZDOVars.s_state);
            d.m_nview.InvokeRPC("PT_DoorShut", Array.Empty<object>());
            yield return W(1.5f);
            int twice = zdo.GetInt(ZDOVars.s_state);
            // Both reads must be 0; a second shut that toggled would leave 1 here.
            Ac(once == 0 && twice == 0, $"t1999 shut is idempotent: state after one shut {once}, after a second {twice} (0, 0; the game's use would reopen it)");
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Counts entries in WornGear that are this exact instance, so copies of the same prefab
        /// are not counted.
        /// </summary>
        private static int GearEvaluatorCount(Player p, ItemDrop.ItemData it)
            => Loot.GearEvaluator.WornGear(p).Count(x => ReferenceEquals(x, it));

        // Triage A: the tooltip prefab guard (t1272), the salvage list (t1247), the equipment window layout (t1264),
        // the tree tiles (t1245) and numeric tree rows worth 0 (t1208). Each runs on a cleared character with no rows.
        private static IEnumerator TriageAStep(Player p)
        {
            // Every step starts from a cleared character with an empty Rows() call and runs
            // through Safe under its label.
            foreach (var step in new (string Label, Func<Player, IEnumerator> Run)[]
            {
                ("t1272 tooltip without a window prefab", TriageTooltip),
                ("t1247 salvage list skips gear in use, rows show the item", q => ByName("TriageSalvage", q)),
                ("t1264 equipment window fits beside the backpack", TriageEquipLayout),
                ("t1245 tree tiles wake without stalls", q => ByName("TriageTreeTiles", q)),
                ("t1208 no numeric tree row worth 0", TriageZeroRows)
            })
            {
                Clear(p);
                Rows();
                yield return Safe(step.Label, step.Run(p));
            }
        }

        /// <summary>
        /// Hovers a UITooltip created in code with no prefab. It expects no exception, a prefab
        /// filled in, the tooltip shown with this tip as current, and TooltipPrefabs.Filled raised
        /// by exactly one.
        /// </summary>
        private static IEnumerator TriageTooltip(Player p)
        {
            ErrStart();
            int bad = 0;
            var gui = InventoryGui.instance;
            // The early exit still calls ErrStop, so every ErrStart is closed.
            if (gui == null) { Line("  t1272: no InventoryGui  ! FAIL"); Line("  errors: " + ErrStop()); yield break; }
            gui.Show(null, 1);
            yield return W(0.5f);
            // Hiding any open tooltip first means m_current can only point at this tip if the
            // hover below set it.
            UITooltip.HideTooltip();
            var go = new GameObject("PT_Test_TooltipNoPrefab", typeof(RectTransform));
            go.transform.SetParent(gui.transform, false);
            var tip = go.AddComponent<UITooltip>();
            tip.m_topic = "Test";
            tip.m_text = "No prefab given";
            // The prefab state and the Filled counter are taken before the hover, so the log can
            // show the change it makes.
            bool wasEmpty = tip.m_tooltipPrefab == null;
            string exc = AgNone;
            int filled = PassiveTree.UI.TooltipPrefabs.Filled;
            // The exception is caught and recorded, so a throw fails the check instead of ending
            // the coroutine.
            try { tip.OnHoverStart(go); } catch (Exception e) { exc = e.GetType().Name + ": " + e.Message; }
            bool shown = UITooltip.m_tooltip != null && UITooltip.m_current == tip;
            bool hedged = wasEmpty && exc == AgNone && tip.m_tooltipPrefab != null && shown && PassiveTree.UI.TooltipPrefabs.Filled == filled + 1;
            if (!hedged) bad++;
            Line("  t1272 hover on a tooltip added in code: prefab before " + (wasEmpty ? AgNone : "set") +
                ", after " + (tip.m_tooltipPrefab != null ? tip.m_tooltipPrefab.name : AgNone) +
                $", exception {exc}, window shown {shown}, filled by the rule {PassiveTree.UI.TooltipPrefabs.Filled - filled} (expected: no exception, prefab filled 1, window shown){(hedged ? "" : "  ! FAIL")}");
            // The tooltip, its object and the inventory window are all torn down whether the check
            // passed or not.
            UITooltip.HideTooltip();
            UnityEngine.Object.Destroy(go);
            gui.Hide();
            Line("  t1272 tooltip prefab guard: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // 1264: the equipment window must sit beside the backpack. The window is opened, its gap and scale read,
        // the crafting panel moved left by what the gap needs, and the window checked to stay beside the backpack
        // at a scale of at least 0.45; then the panel is put back and the scale checked to be restored.
        private static IEnumerator TriageEquipLayout(Player p)
        {
            ErrStart();
            int bad = 0;
            var gui = InventoryGui.instance;
            if (gui == null) { Line("  t1264: no InventoryGui  ! FAIL"); Line("  errors: " + ErrStop()); yield break; }
            gui.Show(null, 1);
            yield return W(0.8f);
            var sheet = Gear.Module.CurrentSheet;
            // A missing or dead sheet is logged as skipped, not as a failure, and bad is left
            // unchanged.
            if (sheet == null || !sheet.Alive) { Line("  t1264: equipment window not open (equipment system off or another equipment mod) - skipped"); gui.Hide(); Line("  errors: " + ErrStop()); yield break; }
            var (bagRight, panelLeft) = sheet.TestEdges();
            float gap0 = sheet.LastGap, scale0 = sheet.LastScale;
            // One pixel of overlap is tolerated when comparing the panel edge with the backpack
            // edge.
            bool asIs = panelLeft >= bagRight - 1f;
            if (!asIs) bad++;
            Line($"  t1264 as is: backpack right {bagRight:0}, panel left {panelLeft:0}, gap {gap0:0}, scale {scale0:0.00} (expected panel left >= backpack right){(asIs ? "" : "  ! FAIL")}");
            yield return Shot("triagea-equip-normal");
            var craft = gui.m_crafting;
            var was = craft.anchoredPosition;
            // The shift is the gap plus 24 minus 260, floored at 0. For example, a gap of 300
            // moves the crafting panel 64 left, while a gap of 200 moves it 0.
            float shift = Mathf.Max(0f, gap0 + 24f - 260f);
            craft.anchoredPosition = was - new Vector2(shift, 0f);
            // TestLayout is run again so that the edges and LastScale reflect the moved panel.
            sheet.TestLayout();
            var (bagRight1, panelLeft1) = sheet.TestEdges();
            float scale1 = sheet.LastScale;
            // The new scale may not exceed the old one, within 0.001, and must be at least 0.449
            // so that 0.45 passes despite rounding.
            bool moved = panelLeft1 >= bagRight1 - 1f && scale1 < scale0 + 0.001f && scale1 >= 0.449f;
            if (!moved) bad++;
            Line($"  t1264 narrow (crafting moved {shift:0} left): gap {sheet.LastGap:0}, scale {scale1:0.00} (was {scale0:0.00}), backpack right {bagRight1:0}, panel left {panelLeft1:0} " +
                $"(expected panel left >= backpack right, scale smaller but >= 0.45){(moved ? "" : "  ! FAIL")}");
            yield return Shot("triagea-equip-narrow");
            // The panel is put back and laid out again, so the scale can be compared with its
            // first reading.
            craft.anchoredPosition = was;
            sheet.TestLayout();
            bool restored = Mathf.Abs(sheet.LastScale - scale0) < 0.001f;
            if (!restored) bad++;
            Line($"  t1264 crafting back: scale {sheet.LastScale:0.00} (expected {scale0:0.00}){(restored ? "" : "  ! FAIL")}");
            gui.Hide();
            Line("  t1264 equipment layout: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // 1208: any numeric row worth 0, on a node or on one of its options, is a bug.
        private static IEnumerator TriageZeroRows(Player p)
        {
            // Walks every node and every non-null option, collecting non-flag rows whose value is
            // exactly 0.
            ErrStart();
            var zeros = new List<string>();
            foreach (var node in Tree.Nodes.Values)
            {
                foreach (var m in node.Mods)
                    if (!StatText.IsFlag(m.Key) && m.Value == 0f)
                        zeros.Add($"{node.Id} '{node.Name}' {m.Key}");
                if (node.Options != null)
                    foreach (var o in node.Options)
                        if (o?.Mods != null)
                            foreach (var m in o.Mods)
                                if (!StatText.IsFlag(m.Key) && m.Value == 0f)
                                    zeros.Add($"{node.Id}/{o.Id} '{o.Name}' {m.Key}");
            }
            bool clean = zeros.Count == 0;
            // Only the first 8 offenders are written out, while the count covers all of them.
            Line($"  t1208 numeric tree rows worth 0: {zeros.Count} [{string.Join("; ", zeros.Take(8).ToArray())}] " +
                $"(expected 0; fix: a tier for that mechanic in the panel's Attributes tab, then fetch the tree){(clean ? "" : "  ! FAIL")}");
            Line("  t1208 zero rows: " + (clean ? "OK" : zeros.Count + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield break;
        }

        /// <summary>
        /// Every Triage B step reports through this, so one tbBad total covers the whole run.
        /// </summary>
        private static void TbCheck(bool ok, string text)
        {
            if (!ok) tbBad++;
            Line("  " + text + (ok ? "" : "  ! FAIL"));
        }
        /// <summary>
        /// Waits in real time, so a changed Time.timeScale does not stretch them.
        /// </summary>
        private static WaitForSecondsRealtime TbW(float s) => new WaitForSecondsRealtime(s);

        // Triage B: the shield throw's bounce and return (t1156), tower shield block power in the tooltip (t1150),
        // two-handed rows on a one-handed sceptre (t1121), vanilla skill growth (t1175), the trinket seats, and the
        // shield charge reaching bosses by body (t1125). Each runs on a cleared character with no rows, in god mode.
        private static IEnumerator TriageBStep(Player p)
        {
            // The counter is zeroed before the first step so an earlier run cannot leak into this
            // total.
            tbBad = 0;
            ErrStart();
            foreach (var step in new (string Label, Func<Player, IEnumerator> Run)[]
            {
                ("t1156 shield throw: bounce off the ground, return, worn again", TbShieldBounce),
                ("t1150 tower shield block power in the tooltip", TbTowerBlock),
                ("t1121 two-handed rows vs a one-handed sceptre", TbSceptreTwoHanded),
                ("t1175 vanilla skill growth with progression on/off", TbSkillGrowth),
                ("trinket seats are equipment-window cells", q => ByName("TbTrinketSeats", q)),
                ("t1125 shield charge reach finds bosses by body", TbBossBodies),
            })
            {
                Clear(p);
                Rows();
                // God mode is set again before each step in case an earlier step left it off.
                p.SetGodMode(true);
                yield return Safe(step.Label, step.Run(p));
            }
            // The character is cleared once more after the last step, so no test rows stay behind.
            Clear(p);
            Rows();
            Line("  triageb: " + (tbBad == 0 ? "OK" : tbBad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator TbShieldBounce(Player p)
        {
            // Throw Shields, return on impact and one bounce.
            Rows(new Mod(Stat.ShieldThrow, 1f), new Mod(Stat.ThrownReturnOnImpact, 1f), new Mod(Stat.ProjectileBounce, 1f) { Form = Form.Flat });
            yield return TbW(0.4f);
            var shield = Give(p, "ShieldWood");
            if (shield == null) { TbCheck(false, "t1156 no ShieldWood"); yield break; }
            // The shield's grid cell is stored to check that it comes back to the same place.
            var pos = shield.m_gridPos;
            yield return Wield(p, shield, 4f);
            RcLook(p, RcOpen(p, 20f));
            bool started = p.StartAttack(null, false);
            ThrownFlight flight = null;
            // Checks once per physics step for up to 2 s, looking for an authoritative flight
            // whose projectile carries this shield.
            for (float t = 0f; t < 2f && flight == null; t += 0.02f)
            {
                flight = UnityEngine.Object.FindObjectsByType<ThrownFlight>(FindObjectsSortMode.None)
                    .FirstOrDefault(f => f != null && f.Authority && f.Projectile != null && f.Projectile.m_weapon == shield);
                if (flight == null) yield return new WaitForFixedUpdate();
            }
            if (flight == null) { TbCheck(false, $"t1156 throw started {started}, no flight carrying the shield within 2 s"); yield break; }
            var proj = flight.Projectile;
            bool current = p.m_currentAttack != null;
            bool hasMods = proj.GetComponent<ProjMods>() != null;
            // This line is only logged; none of its values is checked.
            Line($"  t1156 in flight: speed {proj.m_vel.magnitude:0.#} m/s, bounce rows on the projectile {hasMods}, throw attack still current {current} (the old fault needed it)");
            // Forces a ricochet at the projectile's own position with an upward normal, as if it
            // had struck flat ground.
            ProjectileMods.TestRicochet(proj, proj.transform.position, Vector3.up);
            // Give the bounced child a frame and a physics step before counting the flights.
            yield return null;
            yield return new WaitForFixedUpdate();
            var flights = UnityEngine.Object.FindObjectsByType<ThrownFlight>(FindObjectsSortMode.None).Where(f => f != null).ToList();
            // The largest number of flights attached to one game object; 1 means no projectile
            // carries two. With no flights at all it is 0, and the check fails.
            int pairs = flights.Count == 0 ? 0 : flights.GroupBy(f => f.gameObject).Max(g => g.Count());
            bool continuation = flights.Any(f => ProjMods.IsContinuation(f.Projectile));
            TbCheck(hasMods && continuation && pairs == 1,
                $"t1156 after the ground bounce: flights {flights.Count}, most flights on one projectile {pairs}, child marked as continuation {continuation} (expected bounce rows True, continuation True, 1 flight per projectile)");
            float slots = 0f;
            // Waits up to 8 s for the reserved cell to be released, then a further 1.5 s for the
            // shield to be worn again.
            while (slots < 8f && ThrownSlots.Locked(shield)) { yield return TbW(0.1f); slots += 0.1f; }
            yield return TbW(1.5f);
            TbCheck(p.GetInventory().ContainsItem(shield) && shield.m_gridPos == pos && p.IsItemEquiped(shield) && !ThrownSlots.Locked(shield) && CountOf(p, "ShieldWood") == 1,
                $"t1156 returned: in bag {p.GetInventory().ContainsItem(shield)}, same cell {shield.m_gridPos == pos}, worn {p.IsItemEquiped(shield)}, cell still reserved {ThrownSlots.Locked(shield)}, shields total {CountOf(p, "ShieldWood")} (expected True, True, True, False, 1)");
            // Any ShieldWood left lying in the world is destroyed, so it cannot be picked up by a
            // later check.
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (d != null && d.m_itemData?.m_dropPrefab?.name == "ShieldWood") ZNetScene.instance.Destroy(d.gameObject);
        }

        private static IEnumerator TbTowerBlock(Player p)
        {
            var tower = Give(p, "ShieldWoodTower");
            var round = Give(p, "ShieldWood");
            if (tower == null || round == null) { TbCheck(false, "t1150 no ShieldWoodTower/ShieldWood"); yield break; }
            Line($"  t1150 families: ShieldWoodTower {ShieldOps.Family(tower)}, ShieldWood {ShieldOps.Family(round)} (expected TowerShield, None)");
            yield return TbW(ArenaBumpsMax);
            // The baseline tooltip values are read with no rows, because the runner has just
            // cleared them.
            float tp0 = Preview.Block(tower, tower.m_quality, Progress.Current.Stats);
            float rp0 = Preview.Block(round, round.m_quality, Progress.Current.Stats);
            // A 50% increased block power row limited to tower shields: the tower value should
            // scale and the round shield should not.
            Rows(new Mod(Stat.BlockPowerPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.TowerShield } });
            yield return TbW(0.4f);
            float tp1 = Preview.Block(tower, tower.m_quality, Progress.Current.Stats);
            float rp1 = Preview.Block(round, round.m_quality, Progress.Current.Stats);
            // For example, a tower value going from 40 to 60 gives 1.5. A zero baseline yields 0,
            // which fails.
            float ratio = tp0 > 0f ? tp1 / tp0 : 0f;
            float others = rp0 > 0f ? rp1 / rp0 : 0f;
            TbCheck(Mathf.Abs(ratio - 1.5f) < 0.02f && Mathf.Abs(others - 1f) < 0.001f,
                $"t1150 +50% tower shield block power: tower tooltip {tp0:0.#} -> {tp1:0.#} (x{ratio:0.###}, expected x1.5), round {rp0:0.#} -> {rp1:0.#} (x{others:0.###}, expected x1)");
            // The block rule is run on the tower's base block power to confirm that it matches the
            // tooltip figure.
            float due = Preview.ShieldBlock(Progress.Current.Stats, tower, tower.GetBaseBlockPower(tower.m_quality));
            TbCheck(Mathf.Abs(due - tp1) < 0.01f, $"t1150 block rule on the same base: {due:0.#} vs tooltip {tp1:0.#} (expected equal)");
        }

        private static IEnumerator TbSceptreTwoHanded(Player p)
        {
            var scep = Give(p, "PT_SceptrePious");
            if (scep == null) { TbCheck(false, "t1121 no sceptre PT_SceptrePious"); yield break; }
            yield return Wield(p, scep, 4f);
            // The weapon profile is taken only for the log and for the two-handed group test
            // below.
            var prof = WeaponAffixes.For(scep, false, false, null);
            Line($"  t1121 sceptre: item type {scep.m_shared.m_itemType}, groups {prof.Groups}, kind {prof.Kind}, combat {prof.Combat}");
            yield return TbW(ArenaBumpsMax);
            float h0 = Preview.Hit(scep, Progress.Current.Stats);
            // Both rows are limited to two-handed melee, so a sceptre outside the TwoHanded group
            // should not change.
            Rows(new Mod(Stat.DamagePct, 0.15f) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded, Subject.Melee } },
                new Mod(Stat.AreaPct, 0.10f) { Form = Form.Inc, Overs = new[] { Subject.TwoHanded, Subject.Melee } });
            yield return TbW(0.4f);
            float h1 = Preview.Hit(scep, Progress.Current.Stats);
            // The change the player saw: a row with no Subject at all also reaching the sceptre.
            Rows(new Mod(Stat.AttrStrength, 15f) { Form = Form.Flat });
            yield return TbW(0.4f);
            float h2 = Preview.Hit(scep, Progress.Current.Stats);
            // Both must hold: the profile lacks the TwoHanded group, and the hit moved by less
            // than 0.01.
            TbCheck((prof.Groups & WeaponGroup.TwoHanded) == 0 && Mathf.Abs(h1 - h0) < 0.01f,
                $"t1121 Giant's Sweep two-handed rows on the sceptre: hit {h0:0.##} -> {h1:0.##} (expected unchanged, not two-handed)");
            Line($"  t1121 +15 Strength alone: hit {h0:0.##} -> {h2:0.##} (x{(h0 > 0f ? h2 / h0 : 0f):0.###}) - the change the player saw comes from this row");
        }

        private static IEnumerator TbSkillGrowth(Player p)
        {
            Skills skills = p.GetSkills();
            // GetSkill is reached through reflection, since the test needs the live Skill object
            // to write its level and accumulator directly.
            var getSkill = HarmonyLib.AccessTools.Method(typeof(Skills), "GetSkill");
            Skills.Skill sword = (Skills.Skill)getSkill.Invoke(skills, new object[] { Skills.SkillType.Swords });
            float lvlWas = sword.m_level;
            float accWas = sword.m_accumulator;
            bool offWas = Plugin.DisableVanillaSkills.Value;
            string rulesWas = SkillLimits.Rules?.Value ?? "";
            try
            {
                // A custom swords limit would cap or block growth and make the first check fail,
                // so a non-default rule is set to Free for the test.
                if (!SkillLimits.Get(Skills.SkillType.Swords).IsDefault)
                    SkillLimits.Set(Skills.SkillType.Swords, SkillLimits.Rule.Free);
                yield return TbW(0.3f);

                Plugin.DisableVanillaSkills.Value = false;
                sword.m_level = 5f;
                sword.m_accumulator = 0f;
                for (int i = 0; i < 10; i++)
                    skills.RaiseSkill(Skills.SkillType.Swords, 50f);
                float grown = sword.m_level;
                float grownRead = skills.GetSkillLevel(Skills.SkillType.Swords);
                TbCheck(grown > 5f && Mathf.Abs(grownRead - grown) < 0.01f,
                    string.Format("t1175 progression on (Disable vanilla progression = false): Swords 5 -> {0:0.##}, game reads {1:0.##} (expected > 5, equal)", grown, grownRead));

                Plugin.DisableVanillaSkills.Value = true;
                sword.m_level = 5f;
                sword.m_accumulator = 0f;
                for (int i = 0; i < 10; i++)
                    skills.RaiseSkill(Skills.SkillType.Swords, 50f);
                float frozen = sword.m_level;
                float frozenRead = skills.GetSkillLevel(Skills.SkillType.Swords);
                // Only the stored level is checked when frozen; the read value may include the
                // base level and gear, so it is logged but not compared.
                TbCheck(frozen == 5f,
                    string.Format("t1175 progression frozen (= true): Swords 5 -> {0:0.##}, game reads {1:0.##} (frozen level {2:0} + gear) (expected 5)",
                        frozen, frozenRead, Plugin.BaseSkillLevel.Value));
            }
            finally
            {
                Plugin.DisableVanillaSkills.Value = offWas;
                if ((SkillLimits.Rules?.Value ?? "") != rulesWas)
                    DifficultyAdmin.Set(SkillLimits.Rules, rulesWas);
                sword.m_level = lvlWas;
                sword.m_accumulator = accWas;
            }
        }

        private static IEnumerator TbBossBodies(Player p)
        {
            Vector3 fwd = RcOpen(p, 14f);
            RcLook(p, fwd);
            foreach (string name in new[] { "Bonemass", "Dragon" })
            {
                Character boss = RcSpawn(name, p.transform.position + fwd * 6f, -fwd);
                if (boss == null)
                {
                    TbCheck(false, "t1125 no prefab " + name);
                    continue;
                }
                yield return TbW(1.5f);
                if (boss == null || boss.IsDead())
                {
                    TbCheck(false, "t1125 " + name + " gone after spawning");
                    continue;
                }
                // Speed and AI are switched off so the boss stays where it is placed while the
                // probe distance is measured.
                boss.m_speed = boss.m_runSpeed = boss.m_walkSpeed = 0f;
                MonsterAI ai = boss.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;
                // Only enabled, solid colliders on character layers are used, matching what the
                // charge search can hit.
                List<Collider> cols = boss.GetComponentsInChildren<Collider>()
                    .Where(c => c != null && c.enabled && !c.isTrigger
                        && ((1 << c.gameObject.layer) & Blasts.CharMask) != 0)
                    .ToList();
                float dist = 99f;
                Vector3 probe = Vector3.zero;
                for (int tries = 0; tries < 6 && boss != null; tries++)
                {
                    Vector3 face = RcFlat(boss.transform.position - p.transform.position).normalized;
                    // When the boss root is almost on top of the player, the flat direction is
                    // near zero and normalizing it gives nothing useful, so the opening direction
                    // is used instead.
                    if (face.sqrMagnitude < 0.5f) face = fwd;
                    RcLook(p, face);
                    yield return new WaitForFixedUpdate();
                    if (boss == null) break;
                    probe = p.GetCenterPoint() + p.transform.forward * 1.1f;
                    dist = cols.Count == 0 ? 99f : cols.Min(c => Vector3.Distance(Blasts.SurfacePoint(c, probe), probe));
                    if (dist <= 1f) break;
                    // Moves the boss toward the player by the measured gap minus 0.6 m, at most 6
                    // m per try, so a large body is not pulled through the player. With six tries
                    // a far body may still end up out of reach, which is then logged as a skip.
                    RcPut(boss, boss.transform.position - face * Mathf.Min(dist - 0.6f, 6f));
                    yield return new WaitForFixedUpdate();
                }
                if (boss == null)
                {
                    TbCheck(false, "t1125 " + name + " gone while placing");
                    continue;
                }
                var byRoot = new List<Character>();
                Character.GetCharactersInRange(probe, 1.3f, byRoot);
                var byBody = new List<Character>();
                Blasts.Touching(probe, 1.3f, byBody, null);
                // A body that is still farther than the 1.3 m search radius is skipped, not
                // failed, because neither search could be expected to find it.
                if (dist > 1.3f)
                {
                    Line(string.Format("  t1125 {0}: could not bring its body within reach (body {1:0.0} m from the ram point, colliders on character layers {2}) - SKIP",
                        name, dist, cols.Count));
                }
                else
                {
                    // Only the body search is checked. The root-distance result is logged to show
                    // that big bosses whose root lies far from their surface are missed by it.
                    TbCheck(byBody.Contains(boss),
                        string.Format("t1125 {0}: body {1:0.0} m from the ram point, root {2:0.0} m, colliders on character layers {3}; root-distance search {4}, body search (charge) {5} (expected body search True)",
                            name, dist, Vector3.Distance(boss.transform.position, probe), cols.Count, byRoot.Contains(boss), byBody.Contains(boss)));
                }
                ZNetScene.instance.Destroy(boss.gameObject);
                yield return TbW(0.5f);
            }
        }
    }
}
