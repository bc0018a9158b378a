/*
 * Runs one step of the self-test as a coroutine. It hooks character damage, projectile setup and
 * hit, and the player's random skill factor under one Harmony id, then runs four checks in order,
 * each adding failures to one shared counter through Check. The checks are: staff projectile flags
 * and cluster-bomb splinter scaling; the tree damage panel against bow tooltips; a raycast on an
 * inventory cell against its tooltip; and a world-only dungeon key coming back to the player's
 * copy. The outer finally removes the hooks, clears u24Rec and empties the rows, even when a step
 * throws.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Each yield lets frames pass, so spawned objects, equipped items and UI can update before
        /// the next probe reads them.
        /// </summary>
        private static System.Collections.IEnumerator Ui1024Step(Player p)
        {
            // Paired with ErrStop at the end, whose result is printed on the final errors line.
            ErrStart();
            // Passed by ref into every Check; the summary prints OK only when it is still zero.
            int bad = 0;
            // One Harmony id owns all four hooks, so the single UnpatchSelf in the outer finally
            // removes them together.
            var patchDamage = new Harmony("pov.selftest.ui1024");
            patchDamage.Patch(AccessTools.Method(typeof(Character), "Damage"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(U24Damage)));
            patchDamage.Patch(AccessTools.Method(typeof(Projectile), "Setup"), postfix: new HarmonyMethod(typeof(SelfTest), nameof(U24Setup)));
            // A Harmony finalizer runs after OnHit whether OnHit returns or throws, so it always
            // follows the U24OnHit prefix.
            patchDamage.Patch(AccessTools.Method(typeof(Projectile), "OnHit"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(U24OnHit)), finalizer: new HarmonyMethod(typeof(SelfTest), nameof(U24OnHitEnd)));
            patchDamage.Patch(AccessTools.Method(typeof(Player), nameof(Player.GetRandomSkillFactor)), prefix: new HarmonyMethod(typeof(SelfTest), nameof(U24SkillFactor)));
            try
            {
                // t1584: which staffs fire projectiles
                var wands = new[] { ("StaffSkeleton", false), ("StaffRedTroll", false), ("StaffGreenRoots", true), ("StaffClusterbomb", true), ("StaffFireball", true) };
                // Each entry pairs a staff prefab with whether its attack should count as a
                // projectile attack.
                for (int i = 0; i < wands.Length; i++)
                {
                    var (name, expect) = wands[i];
                    var wand = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                    // A missing prefab is only logged and skipped, not counted as a failure.
                    if (wand == null) { Line($"  t1584 {name}: no such item, skipped"); continue; }
                    // Reads the shared attack definition of the prefab, so no staff has to be
                    // wielded for this part.
                    bool isProjectile = ProjectileMods.IsProjectileAttack(wand.m_itemData.m_shared.m_attack);
                    Check(ref bad, isProjectile == expect, $"t1584 {name}: projectile {isProjectile} (expected {expect})");
                }
                Clear(p);
                Rows();
                // God mode keeps the player alive while the troll round runs; it is switched off
                // again after the round.
                p.SetGodMode(true);
                yield return W(ArenaBumpsMax);
                var food = Give(p, "YggdrasilPorridge");
                if (food != null) { p.EatFood(food); }
                yield return W(ArenaFlat);

                // t1584: cluster bomb splinters against a troll, with no rows, +100% projectile damage and +1 projectile
                var wand2 = Give(p, "StaffClusterbomb");
                // A failed Give counts as one problem, and the whole splinter round is skipped.
                if (wand2 == null) { Check(ref bad, false, "t1584 no StaffClusterbomb"); }
                else
                {
                    yield return Wield(p, wand2, 4f);
                    var dir = RcOpen(p, GbClear);
                    yield return W(ArenaBumpsMax);
                    // The troll is spawned 7 units along the direction RcOpen returned, facing
                    // back toward the player (-dir).
                    var target = p.transform.position + dir * 7f;
                    u24Target = RcSpawn("Troll", target, -dir);
                    if (u24Target != null)
                    {
                        // With its AI disabled and a million health, the troll stays in place and
                        // survives all three volleys.
                        foreach (var ai in u24Target.GetComponentsInChildren<BaseAI>()) { ai.enabled = false; }
                        u24Target.SetMaxHealth(1000000f);
                        u24Target.SetHealth(1000000f);
                    }
                    yield return W(0.8f);
                    yield return RcClose();
                    // Three measurements use the same target: no rows, then +100% projectile
                    // damage, then +1 flat projectile. Each one is read after RcClose.
                    var none = U24ProjHits();
                    // Copied here so the log shows the no-rows value rather than whatever the
                    // field holds after the later rounds.
                    int t1584otherNone = u24Other;
                    // Overs limits the damage bonus to the Projectile subject, so only projectile
                    // hits should double.
                    Rows(new Mod(Stat.DamagePct, 1f) { Overs = new[] { Subject.Projectile } });
                    yield return W(ArenaBumpsMax);
                    yield return RcClose();
                    var splow = U24ProjHits();
                    Rows(new Mod(Stat.ExtraProjectiles, 1f) { Form = Form.Flat });
                    yield return W(ArenaBumpsMax);
                    yield return RcClose();
                    var spsplit = U24ProjHits();
                    // Empties the rows before logging, so the +1 projectile row does not carry
                    // into later steps.
                    Rows();
                    yield return W(0.2f);
                    Line($"  t1584 no rows: bombs {none.bombs}, splinters {none.splinters}, hits {none.hits}, median hit {none.med:0.#}, all projectile {none.all} (other hits by the player, not splinters: {t1584otherNone})");
                    Line($"  t1584 +100% projectile damage: bombs {splow.bombs}, splinters {splow.splinters}, hits {splow.hits}, median hit {splow.med:0.#}, all projectile {splow.all}");
                    Line($"  t1584 +1 projectile: bombs {spsplit.bombs}, splinters {spsplit.splinters}, hits {spsplit.hits}, median hit {spsplit.med:0.#}");
                    // The baseline must show at least 10 splinters and at least one hit, and every
                    // recorded hit must be a projectile.
                    Check(ref bad, none.splinters >= 10 && none.hits > 0 && none.all, $"t1584 splinters hit the troll as projectiles: splinters {none.splinters}, hits {none.hits}, all projectile {none.all} (expected >=10, >0, True)");
                    // The ratio must lie between 1.7 and 2.3. For example, a baseline median of 40
                    // passes only if the boosted median is between 68 and 92.
                    Check(ref bad, none.med > 0 && splow.med > none.med * 1.7f && splow.med < none.med * 2.3f, $"t1584 +100% projectile damage on a splinter hit: {none.med:0.#} -> {splow.med:0.#} (expected about x2)");
                    // Two bombs are expected, with splinters allowed to fall two short of double.
                    // A baseline of 12 splinters needs at least 22.
                    Check(ref bad, spsplit.bombs >= 2 && spsplit.splinters >= none.splinters * 2 - 2, $"t1584 +1 projectile: bombs {spsplit.bombs}, splinters {spsplit.splinters} (expected 2, about {none.splinters * 2})");
                    // Removed through ZNetScene, the game's route for destroying networked
                    // objects, and the field is cleared.
                    if (u24Target != null) { ZNetScene.instance.Destroy(u24Target.gameObject); }
                    u24Target = null;
                }
                p.SetGodMode(false);
                Clear(p);
                Rows(new Mod(Stat.AttrDexterity, 120f) { Form = Form.Flat });
                yield return W(ArenaBumpsMax);

                // t1581: the tree damage panel against the bows' own tooltips
                var bow = GiveRaw(p, "Bow");
                var rareBow = GiveRaw(p, "BowFineWood");
                if (bow == null || rareBow == null) { Check(ref bad, false, "t1581 no bows"); }
                else
                {
                    // A fresh GUID gives the envelope a unique identity. It carries one prefix
                    // affix at tier T5 targeting the character.
                    var env = new PassiveTree.Loot.GearEnvelope { Guid = Guid.NewGuid().ToString("N"), Origin = "selftest", ItemLevel = 60 };
                    var affix = new PassiveTree.Loot.GearEnvelope.Affix { Def = "tree.damagepct.w", Tier = "T5", Place = PassiveTree.Loot.LootCatalog.Place.Prefix, Target = PassiveTree.Loot.LootCatalog.Target.Character };
                    // Rolled 30 matches the "+30% global" label used for this bow below.
                    affix.Mods.Add(new PassiveTree.Loot.GearEnvelope.RawMod { Stat = 12, Form = 2, Value = ArenaBumpsMax, Rolled = 30f });
                    env.Affixes.Add(affix);
                    // Writing the envelope, setting Rare and invalidating cached affixes, in that
                    // order, makes the rare bow's tooltip read the new affix.
                    env.Write(rareBow);
                    Rarity.Set(rareBow, ItemRarity.Rare);
                    ItemAffixes.Invalidate(rareBow);
                    // Only the plain bow is worn. The rare bow stays in the inventory, so the
                    // panel must report both a worn and an unworn bow.
                    p.EquipItem(bow, true);
                    yield return W(0.6f);
                    Progress.Current?.RecomputeStats();
                    yield return W(ArenaBumpsMax);
                    var tree = PassiveTree.UI.TreeWindow.Instance;
                    if (tree == null) { Check(ref bad, false, "t1581 no tree window"); }
                    else
                    {
                        float t = 0f;
                        // Waits at most 60 seconds, in 0.5 second steps, for the tree to finish
                        // building.
                        while (t < 60f && tree.Building) { yield return W(0.5f); t += 0.5f; }
                        // Opens the tree only if it is closed; a second toggle could close it.
                        if (!PassiveTree.UI.TreeWindow.IsOpen) { tree.ToggleTree(false); }
                        yield return W(1f);
                        var pr = Progress.Current;
                        // Picks the first node with a passive Stats feature whose level index from
                        // L2I is in range and whose stat is DamagePct, SkillDamage or MainDamage
                        // with MgkChance at or below zero.
                        var node = Tree.Nodes.Values.FirstOrDefault(n =>
                        {
                            for (int i = 0; i < n.Features.Passive.Length; i++)
                            {
                                var f = n.Features.Passive[i];
                                int s = pr.L2I(n.Level);
                                if (f.Tag != FeatureTag.Stats || s < 0 || s >= f.Stats.Length) { continue; }
                                var code = f.Stats[s];
                                if (code.Unknown) { continue; }
                                var st = code.Known;
                                if ((st.Type == Stat.DamagePct || st.Type == Stat.SkillDamage || st.Type == Stat.MainDamage) && st.MgkChance <= 0f) { return true; }
                            }
                            return false;
                        });
                        if (node == null) { Check(ref bad, false, "t1581 no bow damage node"); }
                        else
                        {
                            tree.TestDmgPanel(node);
                            // One frame passes before Preview.Lines is read.
                            yield return null;
                            foreach (var (it, what) in new[] { (bow, "worn plain bow"), (rareBow, "unworn rare bow +30% global") })
                            {
                                var name = Localization.instance.Localize(it.m_shared.m_name);
                                // Accepts a label that equals the localized name or starts with
                                // the name and a space, so a suffix after the name still matches.
                                var row = Preview.Lines.FirstOrDefault(l => l.Label == name || l.Label.StartsWith(name + " "));
                                var (tip, extra) = ProbeHit(PassiveTree.UI.ItemTooltip.DamageProbe(it));
                                // A tip below zero is treated as no tooltip value and counts as
                                // one problem for that bow.
                                if (row == null || tip < 0) { Check(ref bad, false, $"t1581 {what}: panel line {row != null}, tooltip {tip}"); continue; }
                                float center = StatText.SkillCenter(it.m_shared.m_skillType, Progress.Current?.Stats, it);
                                // The panel's now value must be at least (tip + extra) × center,
                                // less 1.5. For example, tip 30, extra 6 and center 1.2 require at
                                // least 41.7.
                                Check(ref bad, row.HitNow >= (tip + extra) * center - 1.5f, $"t1581 {what} (node {node.Id}): panel final damage {row.HitNow:0.#} -> {row.HitNext:0.#}, its tooltip {tip} {(extra < 0 ? "" : "+")}{extra} = {tip + extra} (expected the panel's 'now' at least the bow's own, scaled by attribute factor)");
                            }
                            yield return Shot("ui1024-tree-panel", 0.2f);
                        }
                        if (PassiveTree.UI.TreeWindow.IsOpen) { tree.Close(); yield return W(0.5f); }
                    }
                    ((Humanoid)p).UnequipItem(bow, false);
                    yield return W(ArenaBumpsMax);
                }
                Clear(p);
                Rows();
                yield return W(ArenaBumpsMax);

                // t1580: a click on the shield's cell must reach the cell, not its tooltip
                var shield = GiveRaw(p, "ShieldWood");
                InventoryGui.instance?.Show(null, 1);
                float waited = 0f;
                // Waits up to 4 seconds, in 0.2 second steps, until the inventory is visible and
                // its player grid has elements.
                while (waited < 4f && (!InventoryGui.IsVisible() || InventoryGui.instance.m_playerGrid == null || InventoryGui.instance.m_playerGrid.m_elements.Count <= 0))
                {
                    yield return W(0.2f);
                    waited += 0.2f;
                }
                yield return W(0.6f);
                var grid = InventoryGui.instance.m_playerGrid;
                var inv = ((Humanoid)p).GetInventory();
                if (shield == null || grid == null) { Check(ref bad, false, "t1580 no shield or grid"); }
                else
                {
                    // Moves the shield to the last column of row 0. Changed then makes the
                    // inventory report the new position.
                    shield.m_gridPos = new Vector2i(inv.GetWidth() - 1, 0);
                    inv.Changed();
                    yield return W(0.4f);
                    const string tipBlock = "pov.selftest.ui1024.freeze";
                    // A separate Harmony id lets the inner finally remove only the freeze patch
                    // while the damage hooks stay in place.
                    var freeze = new Harmony(tipBlock);
                    // If patching fails, the error is logged and the check still runs. sgFreeze is
                    // set only after the patch succeeds.
                    try { freeze.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip))); sgFreeze = true; }
                    catch (System.Exception e) { Line("  ! patch: " + e.Message); }
                    try
                    {
                        yield return SgShow(grid, shield);
                        var cell = UITooltip.m_current;
                        if (cell == null || UITooltip.m_tooltip == null) { Check(ref bad, false, "t1580 no tooltip"); }
                        else
                        {
                            // Positions the tooltip first, then applies click-through one frame
                            // later.
                            PassiveTree.Gear.TooltipBeside.Place(cell);
                            yield return null;
                            PassiveTree.Gear.TooltipBeside.ClickThrough(UITooltip.m_tooltip);
                            {
                                // Casts a UI ray at the center of the cell's screen rectangle;
                                // only the topmost result is judged.
                                var rc = PassiveTree.Gear.TooltipBeside.ScreenRect(cell.transform as RectTransform);
                                var ed = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = rc.center };
                                var results = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
                                UnityEngine.EventSystems.EventSystem.current?.RaycastAll(ed, results);
                                var top0 = results.Count > 0 ? results[0].gameObject : null;
                                // The check passes only when the topmost hit is inside the cell's
                                // hierarchy and not inside the tooltip's.
                                bool onTip0 = top0 != null && UITooltip.m_tooltip != null && top0.transform.IsChildOf(UITooltip.m_tooltip.transform);
                                bool onCell0 = top0 != null && top0.transform.IsChildOf(cell.transform);
                                Check(ref bad, !onTip0 && onCell0, $"t1580 a click on the cell reaches: {(top0 != null ? top0.name : "nothing")} (tooltip {onTip0}, cell {onCell0}; expected the cell)");
                            }
                            yield return Shot("ui1024-cell-tooltip", 0.2f);
                        }
                    }
                    finally
                    {
                        // Clears the freeze flag before hiding the tooltip and unpatching, whether
                        // or not the check ran.
                        sgFreeze = false;
                        UITooltip.HideTooltip();
                        freeze.UnpatchSelf();
                    }
                }
                InventoryGui.instance?.Hide();
                yield return W(ArenaBumpsMax);

                // t1513: a cleared dungeon known only to the world is copied back to the player
                WorldKeys.Set("pov_dng_81234_-35678");
                yield return null;
                WorldKeys.TestDropCopy(p, "pov_dng_81234_-35678");
                var inCopy = WorldKeys.Remembered(p).Contains("pov_dng_81234_-35678");
                WorldKeys.Restore(p);
                var inSel = WorldKeys.Remembered(p).Contains("pov_dng_81234_-35678");
                // The key must be absent from the copy before Restore, present after it, and still
                // set in the world.
                Check(ref bad, !inCopy && inSel && WorldKeys.Has("pov_dng_81234_-35678"), $"t1513 a cleared dungeon only in the world (old save): in the copy before {inCopy}, after entering {inSel}, still in the world {WorldKeys.Has("pov_dng_81234_-35678")} (expected False, True, True)");
                // Removes the test key so it does not remain in the world.
                WorldKeys.Remove("pov_dng_81234_-35678");
                yield return null;
            }
            finally
            {
                // Stops recording before the hooks are removed.
                u24Rec = false;
                patchDamage.UnpatchSelf();
                Rows();
            }
            Line($"  ui1024: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line("  errors: " + ErrStop());
        }
    }
}
