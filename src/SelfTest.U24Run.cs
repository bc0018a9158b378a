/*
 * Runs a coroutine self test inside the live game. It patches Character.Damage, Projectile.Setup,
 * Projectile.OnHit and Player.GetRandomSkillFactor with SelfTest hooks, then checks five things in
 * turn: how staff attacks are classified, clusterbomb splinter hits under projectile modifiers,
 * the tree panel's bow damage against the bow tooltip, where a click lands on an inventory cell
 * with its tooltip beside it, and whether a world-only dungeon key is restored into the player's
 * copy. Steps yield waits so the game can apply equips, rows and UI changes before anything is
 * measured. Static fields (u24Target, u24Other, u24Rec, sgFreeze) carry state between these steps
 * and the patched hooks. The finally blocks remove the patches and reset the rows if the run ends
 * early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Yields timed waits and nested coroutines, so it must run as a Unity coroutine. The
        /// problem count is read from scope.bad at the end.
        /// </summary>
        static IEnumerator u24Run(Player p)
        {
            U24Scope scope = new U24Scope();
            scope.p = p;
            // Pairs with ErrStop on the last line, which reports the errors collected in between.
            ErrStart();
            scope.bad = 0;
            // All four patches share this one Harmony instance, so the single UnpatchSelf in the
            // outer finally removes them together.
            Harmony h = new Harmony("pov.selftest.ui1024");
            h.Patch(AccessTools.Method(typeof(Character), "Damage"), prefix: new HarmonyMethod(typeof(SelfTest), "U24Damage"));
            h.Patch(AccessTools.Method(typeof(Projectile), "Setup"), postfix: new HarmonyMethod(typeof(SelfTest), "U24Setup"));
            // The finalizer runs even when OnHit throws, so the hook can close whatever the prefix
            // opened.
            h.Patch(AccessTools.Method(typeof(Projectile), "OnHit"),
                prefix: new HarmonyMethod(typeof(SelfTest), "U24OnHit"), finalizer: new HarmonyMethod(typeof(SelfTest), "U24OnHitEnd"));
            h.Patch(AccessTools.Method(typeof(Player), "GetRandomSkillFactor"), prefix: new HarmonyMethod(typeof(SelfTest), "U24SkillFactor"));
            try
            {
                // Which staffs count as projectile attacks: the summoning ones don't (t1584).
                foreach ((string item, bool expected) in new[] { ("StaffSkeleton", false), ("StaffRedTroll", false), ("StaffGreenRoots", true), ("StaffClusterbomb", true), ("StaffFireball", true) })
                {
                    // A missing prefab or ItemDrop is logged as skipped rather than counted as a
                    // problem.
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                    ItemDrop drop = prefab?.GetComponent<ItemDrop>();
                    if (drop == null) { Line("  t1584 " + item + ": no such item, skipped"); continue; }
                    bool shows = ProjectileMods.IsProjectileAttack(drop.m_itemData.m_shared.m_attack);
                    scope.Check(shows == expected, string.Format("t1584 {0}: projectile {1} (expected {2})", item, shows, expected));
                }
                Clear(p);
                // Rows with no arguments runs before the baseline volley, so that volley carries
                // no added modifier.
                Rows();
                p.SetGodMode(true);
                yield return W(.3f);

                {
                    ItemDrop.ItemData pill = Give(p, "YggdrasilPorridge");
                    if (pill != null) p.EatFood(pill);
                    yield return W(ArenaFlat);
                }

                // Clusterbomb splinters against a troll: they hit as projectiles and take projectile mods (t1584).
                {
                    ItemDrop.ItemData stick = Give(p, "StaffClusterbomb");
                    if (stick == null) scope.Check(false, "t1584 no StaffClusterbomb");
                    else
                    {
                        U24Volley volley = new U24Volley();
                        volley.Outer = scope;
                        yield return Wield(p, stick, 4f);
                        // The troll is placed 7 units along the open direction RcOpen returns,
                        // facing back toward the player through -dir.
                        volley.dir = RcOpen(p, 12f);
                        yield return W(.3f);
                        Vector3 aim = p.transform.position + volley.dir * 7f;
                        u24Target = RcSpawn("Troll", aim, -volley.dir);
                        if (u24Target != null)
                        {
                            // Keep the troll still and alive through all three volleys.
                            foreach (BaseAI ai in u24Target.GetComponentsInChildren<BaseAI>()) ai.enabled = false;
                            // Health is raised far above anything three volleys deal, so the
                            // target survives to the last measurement.
                            u24Target.SetMaxHealth(1000000f); u24Target.SetHealth(1000000f);
                        }
                        yield return W(.8f);
                        yield return volley.Recover();
                        // Reading the format strings below, the fields are Item1 bombs, Item2
                        // splinters, Item3 median hit, Item4 whether every hit was a projectile,
                        // and Item5 hits.
                        ValueTuple<int, int, float, bool, int> baseline = u24Measure();
                        // Captured before the modifier rows change and printed only with the
                        // baseline line.
                        int othersBefore = u24Other;
                        // Each later volley runs under exactly one Rows modifier, so its change
                        // from the baseline belongs to that modifier alone.
                        Rows(new Mod(Stat.DamagePct, 1f, false) { Overs = new[] { Subject.Projectile } });
                        yield return W(.3f);
                        yield return volley.Recover();
                        ValueTuple<int, int, float, bool, int> damaged = u24Measure();
                        Rows(new Mod(Stat.ExtraProjectiles, 1f, false) { Form = Form.Flat });
                        yield return W(.3f);
                        yield return volley.Recover();
                        ValueTuple<int, int, float, bool, int> more = u24Measure();
                        Rows();
                        yield return W(.2f);
                        Line(string.Format("  t1584 no rows: bombs {0}, splinters {1}, hits {2}, median hit {3:0.#}, all projectile {4} (other hits by the player, not splinters: {5})", baseline.Item1, baseline.Item2, baseline.Item5, baseline.Item3, baseline.Item4, othersBefore));
                        Line(string.Format("  t1584 +100% projectile damage: bombs {0}, splinters {1}, hits {2}, median hit {3:0.#}, all projectile {4}", damaged.Item1, damaged.Item2, damaged.Item5, damaged.Item3, damaged.Item4));
                        Line(string.Format("  t1584 +1 projectile: bombs {0}, splinters {1}, hits {2}, median hit {3:0.#}", more.Item1, more.Item2, more.Item5, more.Item3));
                        scope.Check(baseline.Item2 >= 10 && baseline.Item5 > 0 && baseline.Item4, string.Format("t1584 splinters hit the troll as projectiles: splinters {0}, hits {1}, all projectile {2} (expected >=10, >0, True)", baseline.Item2, baseline.Item5, baseline.Item4));
                        // +100% should roughly double the median hit. With a baseline of 50, the
                        // damaged median must fall strictly between 85 and 115.
                        scope.Check(baseline.Item3 > 0f && damaged.Item3 > baseline.Item3 * 1.7f && damaged.Item3 < baseline.Item3 * 2.3f, string.Format("t1584 +100% projectile damage on a splinter hit: {0:0.#} -> {1:0.#} (expected about x2)", baseline.Item3, damaged.Item3));
                        // One extra projectile should double the bomb count. With 12 baseline
                        // splinters, at least 22 are required, which leaves room for two lost
                        // splinters.
                        scope.Check(more.Item1 >= 2 && more.Item2 >= baseline.Item2 * 2 - 2, string.Format("t1584 +1 projectile: bombs {0}, splinters {1} (expected 2, about {2})", more.Item1, more.Item2, baseline.Item2 * 2));
                        // Removed through ZNetScene, then the static is reset to null.
                        if (u24Target != null) ZNetScene.instance.Destroy(u24Target.gameObject);
                        u24Target = null;
                    }
                }
                p.SetGodMode(false);
                Clear(p);
                // The bow section runs with a flat Finesse row, and SkillCenter folds it into the
                // expected value.
                Rows(new Mod(Stat.AttrFinesse, 120f, false) { Form = Form.Flat });
                yield return W(.3f);

                // The tree panel's bow damage against the bow's own tooltip, worn and in the bag (t1581).
                {
                    ItemDrop.ItemData bow = GiveRaw(p, "Bow");
                    ItemDrop.ItemData globalBow = GiveRaw(p, "BowFineWood");
                    if (bow == null || globalBow == null) scope.Check(false, "t1581 no bows");
                    else
                    {
                        // Builds a rare item envelope holding one prefix affix with a 0.30 rolled
                        // mod, so the second bow carries a global bonus while staying in the bag.
                        GearEnvelope envelope = new GearEnvelope { Guid = System.Guid.NewGuid().ToString("N"), Origin = "selftest", ItemLevel = 60 };
                        GearEnvelope.Affix aff = new GearEnvelope.Affix { Def = "tree.damagepct.w", Tier = "T4", Place = LootCatalog.Place.Prefix, Target = LootCatalog.Target.Character };
                        aff.Mods.Add(new GearEnvelope.RawMod { Stat = 12, Form = 2, Value = .30f, Rolled = 30f });
                        envelope.Affixes.Add(aff);
                        envelope.Write(globalBow);
                        // Invalidate follows the envelope write and rarity change.
                        Rarity.Set(globalBow, ItemRarity.Rare); ItemAffixes.Invalidate(globalBow);
                        p.EquipItem(bow);
                        yield return W(.6f);
                        // Stats are recomputed after the equip wait, so the panel reads the worn
                        // plain bow.
                        Progress.Current?.RecomputeStats();
                        yield return W(.3f);

                        TreeWindow dwin = TreeWindow.Instance;
                        if (dwin == null) scope.Check(false, "t1581 no tree window");
                        else
                        {
                            U24NodePick pick = new U24NodePick();
                            // Polls every 0.5 s for up to 60 s while the window is still building,
                            // then opens it only if it is closed.
                            for (float dt = 0f; dt < 60f && dwin.Building; dt += .5f) yield return W(.5f);
                            if (!TreeWindow.IsOpen) dwin.ToggleTree(false);
                            yield return W(1f);
                            pick.pr = Progress.Current;
                            Node dCore = Tree.Nodes.Values.FirstOrDefault(pick.IsBowDamage);
                            if (dCore == null) scope.Check(false, "t1581 no bow damage node");
                            else
                            {
                                dwin.TestDmgPanel(dCore);
                                yield return null;
                                foreach ((ItemDrop.ItemData inst, string label) in new[] { (bow, "worn plain bow"), (globalBow, "unworn rare bow +30% global") })
                                {
                                    U24LineName byName = new U24LineName();
                                    // Panel lines are matched against the item's localized name,
                                    // because that is the text the panel shows.
                                    byName.name = Localization.instance.Localize(inst.m_shared.m_name);
                                    Preview.Line line = Preview.Lines.FirstOrDefault(byName.Matches);
                                    ValueTuple<int, int> probe = u24Probe(ItemTooltip.DamageProbe(inst));
                                    int baseDmg = probe.Item1, modDmg = probe.Item2;
                                    // A negative base damage from the probe is treated as a failed
                                    // tooltip read. It is reported, and the loop moves on to the
                                    // next bow.
                                    if (line == null || baseDmg < 0)
                                    {
                                        scope.Check(false, string.Format("t1581 {0}: panel line {1}, tooltip {2}", label, line != null, baseDmg));
                                        continue;
                                    }
                                    float center = StatText.SkillCenter(inst.m_shared.m_skillType, Progress.Current?.Stats, inst);
                                    // Example: base 22, global bonus 7 and center 1.2 give 34.8,
                                    // so HitNow must lie between 33.3 and 36.3. The "+" sign is
                                    // added only for a non-negative bonus, because a negative
                                    // value already prints its own minus.
                                    scope.Check(Mathf.Abs(line.HitNow - (baseDmg + modDmg) * center) <= 1.5f, string.Format("t1581 {0} (node {1}): panel final damage {2:0.#} -> {3:0.#}, its tooltip {4} {5}{6} = {7} (expected the panel's 'now' = base plus global bonus, scaled by attribute factor)", label, dCore.Id, line.HitNow, line.HitNext, baseDmg, modDmg < 0 ? "" : "+", modDmg, baseDmg + modDmg));
                                }
                                yield return Shot("ui1024-tree-panel", .2f);
                            }
                            // The window is closed here so it does not cover the inventory test
                            // that follows.
                            if (TreeWindow.IsOpen) { dwin.Close(); yield return W(.5f); }
                        }
                        p.UnequipItem(bow, false);
                        yield return W(.3f);
                    }
                }
                Clear(p); Rows();
                yield return W(.3f);

                // A shield in the last column of the top row: a click on its cell must reach the cell, not the tooltip beside it (t1580).
                {
                    ItemDrop.ItemData shield = GiveRaw(p, "ShieldWood");
                    InventoryGui.instance?.Show(null, 1);
                    // Waits in 0.2 s steps, for at most 4 s, until the inventory is visible and
                    // the player grid has elements.
                    for (float dt = 0f; dt < 4f && (!InventoryGui.IsVisible() || InventoryGui.instance.m_playerGrid == null || InventoryGui.instance.m_playerGrid.m_elements.Count <= 0); dt += .2f) yield return W(.2f);
                    yield return W(.6f);
                    InventoryGrid grid = InventoryGui.instance.m_playerGrid;
                    Inventory own = p.GetInventory();
                    if (shield == null || grid == null) scope.Check(false, "t1580 no shield or grid");
                    else
                    {
                        // Moves the shield to the last column of the top row. Changed makes the
                        // grid redraw it there.
                        shield.m_gridPos = new Vector2i(own.GetWidth() - 1, 0); own.Changed(false, false);
                        yield return W(.4f);
                        // Uses its own Harmony instance, so its UnpatchSelf leaves the four outer
                        // patches in place. If patching fails, the error is logged and the test
                        // continues with sgFreeze still false.
                        Harmony hf = new Harmony("pov.selftest.ui1024.freeze");
                        try { hf.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), prefix: new HarmonyMethod(typeof(SelfTest), "SgFreezeTip")); sgFreeze = true; }
                        catch (Exception ex) { Line("  ! patch: " + ex.Message); }
                        try
                        {
                            yield return SgShow(grid, shield);
                            UITooltip tip = UITooltip.m_current;
                            if (tip == null || UITooltip.m_tooltip == null) scope.Check(false, "t1580 no tooltip");
                            else
                            {
                                // After Place, a frame is yielded so the new layout applies before
                                // ClickThrough and the raycast.
                                TooltipBeside.Place(tip);
                                yield return null;
                                TooltipBeside.ClickThrough(UITooltip.m_tooltip);
                                Rect rect = TooltipBeside.ScreenRect(tip.transform as RectTransform);
                                // The click point is the center of the cell's screen rect; tip is
                                // the cell's UITooltip component, which is why onCell tests
                                // against tip.transform.
                                PointerEventData click = new PointerEventData(EventSystem.current) { position = rect.center };
                                List<RaycastResult> hits = new List<RaycastResult>();
                                EventSystem.current?.RaycastAll(click, hits);
                                // RaycastAll returns sorted results, so hits[0] is the topmost
                                // object under the point.
                                GameObject top = hits.Count > 0 ? hits[0].gameObject : null;
                                bool onTip = top != null && UITooltip.m_tooltip != null && top.transform.IsChildOf(UITooltip.m_tooltip.transform);
                                bool onCell = top != null && top.transform.IsChildOf(tip.transform);
                                scope.Check(!onTip && onCell, string.Format("t1580 a click on the cell reaches: {0} (tooltip {1}, cell {2}; expected the cell)", top != null ? top.name : "nothing", onTip, onCell));
                                yield return Shot("ui1024-cell-tooltip", .2f);
                            }
                        }
                        finally
                        {
                            // Freeze is cleared and the tooltip hidden before unpatching, so
                            // nothing is left frozen on screen after the test.
                            sgFreeze = false;
                            UITooltip.HideTooltip();
                            hf.UnpatchSelf();
                        }
                    }
                    InventoryGui.instance?.Hide();
                    yield return W(.3f);
                }

                // A cleared dungeon known only to the world (old save) comes back into the player's copy on restore (t1513).
                const string probeKey = "pov_dng_81234_-35678";
                WorldKeys.Set(probeKey);
                yield return null;
                // Removes the key from the player's remembered copy only, so the world alone still
                // knows it.
                WorldKeys.TestDropCopy(p, probeKey);
                bool dropped = WorldKeys.Remembered(p).Contains(probeKey);
                WorldKeys.Restore(p);
                bool restored = WorldKeys.Remembered(p).Contains(probeKey);
                // Expects the key absent after the drop, present after Restore, and still set in
                // the world.
                scope.Check(!dropped && restored && WorldKeys.Has(probeKey),
                     string.Format("t1513 a cleared dungeon only in the world (old save): in the copy before {0}, after entering {1}, still in the world {2} (expected False, True, True)", dropped, restored, WorldKeys.Has(probeKey)));
                // The world key is removed again, so the test leaves no key behind.
                WorldKeys.Remove(probeKey);
                yield return null;
            }
            finally
            {
                // Runs when the iterator completes or is disposed, so the patches and rows are
                // reset even when the run stops partway.
                u24Rec = false;
                h.UnpatchSelf();
                Rows();
            }
            Line("  ui1024: " + (scope.bad != 0 ? scope.bad + " problem(s)" : "OK"));
            Line("  errors: " + ErrStop());
        }
    }
}
