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
        /// <summary>
        /// Sends a hit of 30 poison and 10 slash into the ward on a calmed greydwarf. It passes
        /// only if poison comes out at exactly 30 and slash comes out below 10.
        /// </summary>
        private static IEnumerator T1924Ward(Player p)
        {
            Vector3 f = p.transform.forward;
            // The target stands 5 m ahead of the player, turned to face back toward them.
            var t = RcSpawn("Greydwarf", p.transform.position + f * 5f, -f);
            // Without a target the check logs a failure and stops, so nothing below dereferences a
            // null character.
            if (t == null) { Ac(false, "t1924 no target"); yield break; }
            Calm(new List<Character> { t });
            RuneWard.Give(t, 0.5f, false);
            // The wait lets RuneWard.Give take hold before the ward is looked up.
            yield return W(0.4f);
            var ward = RuneWard.Of(t);
            var hp = new HitData();
            hp.m_damage.m_poison = 30f;
            hp.m_damage.m_slash = 10f;
            // A missing ward leaves the hit untouched at 30 and 10, so the check still fails
            // through ward != null and slash < 10 instead of throwing.
            ward?.Absorb(hp);
            Ac(ward != null && Mathf.Approximately(hp.m_damage.m_poison, 30f) && hp.m_damage.m_slash < 10f,
                $"t1924 poison passes the ward whole: poison {hp.m_damage.m_poison:0.#} (30), slash {hp.m_damage.m_slash:0.#} (eaten, <10)");
            ZNetScene.instance.Destroy(t.gameObject);
        }

        // 1997: the careful builder. A cart and a ram built by the player are not protected from the player's
        // blow; a wall is.
        private static IEnumerator T1997Careful(Player p)
        {
            // A single flat CarefulBuilder row is set, then the wait lets it apply before any
            // piece is tested.
            Rows(new Mod(Stat.CarefulBuilder, 1f) { Form = Form.Flat });
            yield return W(ArenaBumpsMax);
            var hit = new HitData();
            // The attacker is the player, so Blocks is asked whether the player's own blow on
            // their own piece is stopped.
            hit.SetAttacker(p);
            // Each tuple pairs a prefab name with the expected answer: false for the cart and ram,
            // true for the wall.
            foreach (var (name, protect) in new[] { ("Cart", false), ("BatteringRam", false), ("woodwall", true) })
            {
                var prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) { Ac(false, $"t1997 no {name}"); continue; }
                var go = UnityEngine.Object.Instantiate(prefab, Ground(p.transform.position + p.transform.forward * 6f), Quaternion.identity);
                // Recording the player as creator makes each piece count as built by that player.
                go.GetComponent<Piece>().SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                yield return W(ArenaBumpsMax);
                var got = CarefulBuilder.Blocks(go.GetComponent<WearNTear>(), hit);
                Ac(got == protect, $"t1997 {name}: protected {got} (expected {protect})");
                // Each piece is destroyed before the next is placed, because all three use the
                // same spot 6 m ahead.
                ZNetScene.instance.Destroy(go);
            }
        }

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

        // 1950: the ram's striking area. The test is only that a body search on the ram's nose finds a
        // training dummy standing in front of it.
        private static IEnumerator T1950Dummy(Player p)
        {
            // The dummy stands 2 m ahead of the player, rotated to face them.
            var go = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("piece_TrainingDummy"),
                Ground(p.transform.position + p.transform.forward * 2f),
                Quaternion.LookRotation(-p.transform.forward));
            yield return W(0.8f);
            // The Character found among the dummy's children is the body the search must return.
            var inside = go.GetComponentInChildren<Character>();
            // The search sphere is centred 1.1 m ahead of the player's centre point with a 1.3 m
            // radius. It reaches about 2.4 m out, which covers a dummy placed 2 m ahead.
            var found = new List<Character>();
            // The ram's own reach, just in front of the player.
            Blasts.Touching(p.GetCenterPoint() + p.transform.forward * 1.1f, 1.3f, found);
            Ac(inside != null && found.Contains(inside), $"t1950 the ram's body search finds the training dummy: {found.Count} body(ies), dummy {inside != null && found.Contains(inside)}");
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Equips two battleaxes under Free Dual Wield and Heavy Grip rows. It passes if the second
        /// becomes the off-hand and the animator's statei value equals DualAxes.
        /// </summary>
        private static IEnumerator T1994Stance(Player p)
        {
            Rows(new Mod(Stat.FreeDualWield, 1f) { Form = Form.Flat }, new Mod(Stat.HeavyGrip, 1f) { Form = Form.Flat });
            yield return W(ArenaBumpsMax);
            var inv = p.GetInventory();
            // Removing all gear first keeps an earlier weapon from taking a hand.
            p.UnequipAllItems();
            var first = inv.AddItem("Battleaxe", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            var second = inv.AddItem("Battleaxe", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            // The first axe is equipped and allowed to settle before the second, so that the
            // second equip is the one expected to pair.
            p.EquipItem(first);
            yield return W(ArenaBumpsMax);
            p.EquipItem(second);
            yield return W(0.6f);
            bool paired = Grips.OffHand(p) != null;
            // statei is the animator integer compared against the DualAxes animation state.
            int anim = p.m_animator.GetInteger("statei");
            Ac(paired && anim == (int)ItemDrop.ItemData.AnimationState.DualAxes,
                $"t1994 two greataxes with Heavy Grip + Free Pair: pair {paired}, stance {(ItemDrop.ItemData.AnimationState)anim} (DualAxes)");
            // The gear is unequipped before both axes are removed from the inventory.
            p.UnequipAllItems();
            inv.RemoveItem(first);
            inv.RemoveItem(second);
        }

        /// <summary>
        /// Checks that health stays level while the Grace shelter is on and drops once it has
        /// ended.
        /// </summary>
        private static IEnumerator T1989Grace(Player p)
        {
            // Leave debug god mode for this check: every other check keeps it, and god mode would keep the
            // blows from doing any damage.
            p.SetGodMode(false);
            // Full health gives the 10 blunt hit room to show as a drop.
            p.SetHealth(p.GetMaxHealth());
            yield return W(ArenaBumpsMax);
            float h0 = p.GetHealth();
            RuntimeDiagnostics.Grace.Begin(p);
            // The hit is placed at the player's centre point and reused for both blows, so the
            // only difference between them is the shelter.
            var hit = new HitData { m_point = p.GetCenterPoint() };
            hit.m_damage.m_blunt = 10f;
            p.Damage(hit);
            yield return W(ArenaBumpsMax);
            float h1 = p.GetHealth();
            // Grace.On is read before End, for the log only; it plays no part in the pass
            // condition.
            bool pre = RuntimeDiagnostics.Grace.On;
            RuntimeDiagnostics.Grace.End();
            p.Damage(hit);
            yield return W(ArenaBumpsMax);
            float after = p.GetHealth();
            // Passes only if the first blow left health unchanged and the second lowered it.
            Ac(Mathf.Approximately(h0, h1) && after < h1, $"t1989 after the stuck-teleport rescue: health {h0:0}->{h1:0} under the shelter (on {pre}; " +
                $"ends at once on an arena that is loaded), then {after:0} after it ends");
            // God mode is restored and health refilled, because the other checks rely on god mode.
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
        }

        private static IEnumerator T1787Ring(Player p)
        {
            // Picks the first prefab in ObjectDB that has an ItemDrop whose item data IsRingItem
            // accepts.
            var ringPf = ObjectDB.instance.m_items.FirstOrDefault(g => g != null && g.GetComponent<ItemDrop>() != null && Gear.State.IsRingItem(g.GetComponent<ItemDrop>().m_itemData));
            if (ringPf == null) { Ac(false, "t1787 no ring item"); yield break; }
            var inv = p.GetInventory();
            var given = inv.AddItem(ringPf.name, 1, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            // The ring is assigned to the Ring0 seat directly, not equipped through the game.
            Gear.State.Assign(p, Gear.Slot.Ring0, given);
            yield return null;
            // When EquipRows.At returns null for the seat, the item that was added is used.
            var ring = Gear.EquipRows.At(p, Gear.Slot.Ring0) ?? given;
            // Polls every 0.2 s for up to 6 s, at most 30 waits, until the ring appears among the
            // utility-slot rings.
            for (float w = 0f; w < 6f && !Gear.UtilitySlots.Rings(p).Contains(ring); w += 0.2f)
                yield return W(0.2f);
            bool seated = Gear.UtilitySlots.Rings(p).Contains(ring);
            bool aspect = inv.GetEquippedItems().Contains(ring);
            // The ring must sit in its cell and be listed by GetEquippedItems while the game's own
            // m_equipped flag stays false.
            Ac(seated && aspect && !ring.m_equipped,
                $"t1787 {ringPf.name} in its cell {seated}, listed as worn {aspect}, game flag still off {!ring.m_equipped}");
            int counted = GearEvaluatorCount(p, ring);
            // A count of 2 would mean the same ring instance reaches the gear stats twice.
            Ac(counted == 1, $"t1787 our own gear stats count the ring once: {counted}");
            // The seat is cleared and given a moment before the item is removed from the
            // inventory.
            Gear.State.Clear(p, Gear.Slot.Ring0);
            yield return W(0.2f);
            inv.RemoveItem(ring);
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
                ("t1247 salvage list skips gear in use, rows show the item", TriageSalvage),
                ("t1264 equipment window fits beside the backpack", TriageEquipLayout),
                ("t1245 tree tiles wake without stalls", TriageTreeTiles),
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
                ("trinket seats are equipment-window cells", TbTrinketSeats),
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
            TbCheck(p.GetInventory().ContainsItem(shield) && shield.m_gridPos == pos && p.IsItemEquiped(shield) && !ThrownSlots.Locked(shield),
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
    }
}
