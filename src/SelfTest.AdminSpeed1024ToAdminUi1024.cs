/*
 * Runs three coroutine checks against a live player, and each one adds failed Ok assertions into a
 * problem count that it prints along with the errors collected between ErrStart and ErrStop. The
 * speed step writes loot speed affixes onto spawned weapons and a ring, then compares speed
 * factors, saved envelope data and worn character stats with the rolled values. The stacking step
 * builds plain and stamped copies of food and mead and checks how they stack, transfer and cook.
 * The UI step cycles the inventory screen while raycasting a grid cell, then measures the buff
 * strip against the stamina and eitr bars. Every step calls Clear and Rows at its start and again
 * in its cleanup, so later checks start from the same player state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree
{
    // Contract self-test: exercises equip/loot/item-power/crafting/UI seams with synthetic gear.
    public static partial class SelfTest
    {
        /// <summary>
        /// Only the last statement waits a frame, so every check sees the items exactly as
        /// WriteLootAffix or the envelope left them.
        /// </summary>
        private static IEnumerator AdminSpeed1024Step(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            Rows();
            LootCatalog.Ensure();
            var sword = GiveRaw(p, "SwordBronze");
            var iron = GiveRaw(p, "SwordIron");
            var staff = GiveRaw(p, "StaffFireball");
            var ring = GiveRaw(p, "PT_Ring_Physical");
            var helm = GiveRaw(p, "HelmetBronze");
            var rng = new System.Random(1767);
            var bn = new Bn { rng = rng };
            // Keeps affixes whose id ends in ".w" and whose mods are all attack or cast speed,
            // skipping mods shaped to apply over minions; at least nine must exist and all must be
            // local.
            var speed = LootCatalog.Affixes.FindAll(d => d.Id.EndsWith(".w") && d.Mods.Count > 0 &&
                d.Mods.All(m => (m.Stat == Stat.AttackSpeedPct || m.Stat == Stat.CastSpeedPct) &&
                    (!m.HasShape || m.Shape.Overs == null || System.Array.IndexOf(m.Shape.Overs, Subject.Minion) < 0)));
            bad += Ok(speed.Count >= 9 && speed.All(d => d.Target == LootCatalog.Target.Local), "t1767 all weapon speed definitions are local: " + speed.Count);
            var globalSpeed = LootCatalog.Find("ring.attack-speed");
            // At item level 200 the ring affix must fit the ring's tags but not the sword's or the
            // helmet's.
            bad += Ok(globalSpeed != null && globalSpeed.Fits(ItemTags.Of(ring), 200) &&
                !globalSpeed.Fits(ItemTags.Of(sword), 200) && !globalSpeed.Fits(ItemTags.Of(helm), 200),
                "t1767 global speed rolls only on rings");
            var localSpeed = LootCatalog.Find("weapon.local-attack-speed");
            var swingSpeed = LootCatalog.Find("tree.attackspeedpct.w");
            // Find results are used without a null check, so a missing id throws here instead of
            // counting as a problem.
            bad += Ok(localSpeed.Group == swingSpeed.Group, "t1767 unconditional local speed cannot roll twice");

            var swingG = Pin(sword, "tree.attackspeedpct.w", ref bn);
            var swing = swingG.Mods[0].Value;
            // Both contexts use the same sword and differ only in the fourth argument, which is
            // false for swinging and true for heavy; the alternative-only affix below must affect
            // heavy alone.
            var swinging = HitContext.Of(WeaponAffixes.For(sword, false, false, p), HitSource.Attack, false, false, false, HitTag.None).Slotted();
            var heavy = HitContext.Of(WeaponAffixes.For(sword, false, false, p), HitSource.Attack, true, false, false, HitTag.None).Slotted();
            // A local roll of 0.08 should give a factor of 1.08, compared within a 0.0001
            // tolerance.
            bad += Ok(Mathf.Abs(ItemAffixes.SpeedFactor(sword, Stat.AttackSpeedPct, swinging) - 1f - swing) < .0001f,
                "t1767 local sword speed factor matches roll: " + swing);
            // The iron sword has no affix written, so its factor must be exactly 1.
            bad += Ok(ItemAffixes.SpeedFactor(iron, Stat.AttackSpeedPct, swinging) == 1f, "t1767 speed does not leak to other weapon");
            // Changes the written roll into a character-target affix with empty Overs and saves it
            // through GearEnvelope as a saved roll.
            swingG.Target = LootCatalog.Target.Character;
            swingG.Mods[0].Overs = new int[0];
            var speedEnvelope = new GearEnvelope { Guid = "old-speed", Origin = "saved", ItemLevel = 200, Affixes = { swingG } };
            speedEnvelope.Write(sword);
            // The raw string is kept so the check can confirm that reading through Of leaves the
            // stored pt.gear data unchanged.
            var speedRaw = sword.m_customData["pt.gear"];
            var speedRead = GearEnvelope.Of(sword);
            bad += Ok(speedRead.Affixes[0].Target == LootCatalog.Target.Character && speedRead.Affixes[0].Mods[0].Value == swing &&
                sword.m_customData["pt.gear"] == speedRaw, "t1767 saved global weapon speed remains global and preserves its roll");
            // After equipping, GearEvaluator must carry the sword's character-target roll into the
            // worn StatSet unchanged.
            p.EquipItem(sword, false);
            var wornSpeed = new StatSet();
            GearEvaluator.AddStats(wornSpeed, p);
            bad += Ok(Mathf.Abs(wornSpeed.Get(Stat.AttackSpeedPct) - swing) < .0001f, "t1767 legacy worn weapon retains its global speed");
            // Replaces the sword's affix with the alternative-only variant: swinging must now give
            // exactly 1, and heavy must give 1 plus the new roll.
            swingG = Pin(sword, "tree.attackspeedpct-altattack.w", ref bn);
            swing = swingG.Mods[0].Value;
            bad += Ok(ItemAffixes.SpeedFactor(sword, Stat.AttackSpeedPct, swinging) == 1f &&
                Mathf.Abs(ItemAffixes.SpeedFactor(sword, Stat.AttackSpeedPct, heavy) - 1f - swing) < .0001f,
                "t1767 alternative-only local speed respects attack context");
            var castG = Pin(staff, "tree.castspeedpct.w", ref bn);
            var castSwing = castG.Mods[0].Value;
            // The staff context is built as a spell, so only CastSpeedPct may change and
            // AttackSpeedPct must stay at 1.
            var casting = HitContext.Of(WeaponAffixes.For(staff, true, false, p), HitSource.Spell, false, true, false, HitTag.None).Slotted();
            bad += Ok(Mathf.Abs(ItemAffixes.SpeedFactor(staff, Stat.CastSpeedPct, casting) - 1f - castSwing) < .0001f &&
                ItemAffixes.SpeedFactor(staff, Stat.AttackSpeedPct, casting) == 1f, "t1767 staff uses local cast speed, not attack speed");
            var ringG = Pin(ring, "ring.attack-speed", ref bn);
            var ringSwing = ringG.Mods[0].Value;
            // The ring roll must fall in 0.03 to 0.04, with the upper bound padded for float
            // error, and the affix multiplier must equal the plain slot multiplier for ring tags.
            bad += Ok(ringG.Target == LootCatalog.Target.Character && ringSwing >= .03f && ringSwing <= .04001f &&
                LootRoller.MultFor(globalSpeed, ItemTags.Of(ring)) == LootRoller.SlotMult(ItemTags.Of(ring)),
                "t1767 ring global speed uses ring scaling: " + ringSwing);
            Clear(p);
            Rows();
            yield return W(0.2f);
            Line("  adminspeed1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Each item is tested as an unstamped copy and a copy stamped with its pair key; different
        /// stamps must never merge, and equal stamps must still merge.
        /// </summary>
        private static IEnumerator AdminStacks1024Step(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            Rows();
            foreach (var pair in new[] { ("MinceMeatSauce", "pt.food"), ("MeadHealthMinor", "pt.brew"), ("MeadStaminaMinor", "pt.potionPower") })
            {
                var pf = ObjectDB.instance.GetItemPrefab(pair.Item1);
                bad += Ok(pf != null, "t1754 prefab " + pair.Item1);
                if (pf == null) continue;
                // Local factory: clones the prefab's item data, sets the stack to 2 and, when
                // powered, stamps the pair's key with ArenaBump.
                ItemDrop.ItemData make(bool powered)
                {
                    var item = pf.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_stack = 2;
                    if (powered) item.m_customData[pair.Item2] = ArenaBumpsMax.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return item;
                }
                var first = make(false);
                var second = make(true);
                var stacks = new Inventory("stack-test", null, 4, 1);
                stacks.AddItem(first);
                stacks.AddItem(second);
                // Two slots of 2 each are expected; a merge would raise one stack and drop the
                // other stamp.
                bad += Ok(stacks.NrOfItems() == 2 && first.m_stack == 2 && second.m_stack == 2,
                    "t1754 " + pair.Item1 + " pickup keeps distinct properties");
                bad += Ok(!first.IsSameType(second) && !second.IsSameType(first),
                    "t1754 drag in either direction cannot erase bonuses");
                // A third stamped stack must join the second one, raising it to 4 while the slot
                // count stays at 2.
                stacks.AddItem(make(true));
                bad += Ok(stacks.NrOfItems() == 2 && second.m_stack == 4, "t1754 matching bonuses still merge");

                // The single cell already holds a plain stack, so a stamped item must be refused
                // while another plain item can still stack onto it.
                var tight = new Inventory("full-stack-test", null, 1, 1);
                tight.AddItem(make(false));
                bad += Ok(!tight.CanAddItem(make(true), -1) && tight.CanAddItem(make(false), -1),
                    "t1754 capacity only counts compatible stacks");
                var chest = new Inventory("chest-stack-test", null, 4, 1);
                chest.AddItem(make(false));
                // The chest starts with a plain stack of 2; moving the 2 and 4 over must leave two
                // slots totalling 8 and an empty source.
                chest.StackAll(stacks, false);
                bad += Ok(chest.NrOfItems() == 2 && chest.GetAllItems().Sum(i => i.m_stack) == 8 && stacks.NrOfItems() == 0,
                    "t1754 chest transfer preserves quantities and separate bonuses");
            }
            // Exercise the real recipe path: a stamped new batch must not change the old food.
            var recipe = ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab("MinceMeatSauce").GetComponent<ItemDrop>().m_itemData);
            var ui = InventoryGui.instance;
            // Saves the selected recipe and the placement-cost flag so the finally block restores
            // them even if crafting throws.
            var oldRecipe = ui.m_craftRecipe;
            bool oldFree = p.m_noPlacementCost;
            try
            {
                var old = GiveRaw(p, "MinceMeatSauce");
                old.m_stack = 2;
                p.m_noPlacementCost = true;
                // Rows is given a FoodCraftPct mod at ArenaBumpsMax, so the cooked batch is
                // expected to carry a stamp.
                Rows(new Mod(Stat.FoodCraftPct, ArenaBumpsMax));
                ui.m_craftRecipe = recipe;
                ui.m_craftUpgradeItem = null;
                ui.m_multiCrafting = false;
                // DoCrafting is not public, so it is invoked by reflection with the player as its
                // only argument; the wait after it lets the new item land in the inventory.
                AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(ui, new object[] { p });
                yield return W(0.2f);
                var made = p.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == old.m_shared.m_name).ToList();
                // The old stack must still be 2 and unstamped, and at least one item with the same
                // name must carry a food stamp above 0.29.
                bad += Ok(made.Count >= 2 && old.m_stack == 2 && Crafting.Stamped(old, "pt.food") == 0 && made.Any(i => Crafting.Stamped(i, "pt.food") > 0.29f),
                    "t1754 actual cooking stamps the new batch without changing old food");
            }
            finally
            {
                ui.m_craftRecipe = oldRecipe;
                p.m_noPlacementCost = oldFree;
                Clear(p);
                Rows();
            }
            Line("  adminstacks1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Opens and closes the inventory ten times, checking each pass that a raycast at the first
        /// visible player-grid cell lands on that cell, and then checks where the buff strip sits.
        /// </summary>
        private static IEnumerator AdminUi1024Step(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            Rows();
            InventoryGui ui = InventoryGui.instance;
            // The null-conditional operator makes a missing method count as a problem instead of
            // throwing.
            bad += Ok(AccessTools.Method(typeof(ChestRadius), "Reach")?.GetParameters().Length == 1,
                "TalmeVik can resolve the single-argument chest radius API unambiguously");
            // Spawns a wood chest two units in front of the player and waits for it to initialise.
            var chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                p.transform.position + p.transform.forward * 2, Quaternion.identity);
            yield return W(0.5f);
            var container = chest.GetComponent<Container>();
            // The chest gets 20 stone and the player a stack of 20 wood, so the split dialog has a
            // stack to open on.
            container.GetInventory().AddItem("Stone", 20, 1, 0, 0, "", false);
            var stack = GiveRaw(p, "Wood");
            stack.m_stack = 20;
            try
            {
                // Exercise repeated opens, split dialogs and closes against the real pointer path.
                for (int i = 0; i < 10; i++)
                {
                    // Even passes open with the chest and odd passes open the player inventory
                    // alone; passes 0, 3, 6 and 9 also open and close the split dialog.
                    ui.Show(i % 2 == 0 ? container : null);
                    yield return W(0.4f);
                    if (i % 3 == 0)
                    {
                        ui.ShowSplitDialog(stack, p.GetInventory());
                        yield return W(0.2f);
                        ui.HideSplitDialog();
                        yield return W(0.2f);
                    }
                    var cell = ui.m_playerGrid.m_elements.FirstOrDefault(e => e != null && e.gameObject.activeInHierarchy);
                    var hits = new List<RaycastResult>();
                    if (cell != null && EventSystem.current != null)
                    {
                        var rt = cell.transform as RectTransform;
                        var canvas = cell.GetComponentInParent<Canvas>();
                        Camera cam = canvas != null ? canvas.worldCamera : null;
                        // Projects the cell centre to screen space through the canvas camera,
                        // which is null for overlay canvases, and raycasts there; an overlay left
                        // on top of the cell would make the first hit fail.
                        var point = RectTransformUtility.WorldToScreenPoint(cam, rt.TransformPoint(rt.rect.center));
                        EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = point }, hits);
                        bad += Ok(hits.Count > 0 && (hits[0].gameObject.transform == cell.transform || hits[0].gameObject.transform.IsChildOf(cell.transform)),
                            $"t1705 open/close/split cycle {i}: first cell hit={(hits.Count > 0 ? hits[0].gameObject.name : "none")}");
                    }
                    else bad += Ok(false, "t1705 native item cell remains available");
                    // Takes a screenshot on pass 8 only.
                    if (i == 8) yield return Shot("t1705-inventory");
                    ui.Hide();
                    yield return W(0.2f);
                }
            }
            finally
            {
                // Runs whether the loop completes or the coroutine is disposed early, so the
                // dialog, screen and spawned chest never outlive the step.
                ui.HideSplitDialog();
                ui.Hide();
                ZNetScene.instance.Destroy(chest);
                Clear(p);
                Rows();
            }
            var hud = Hud.instance;
            // Runs only when no HUD API has claimed "buffs" and a Hud exists.
            if (!Selnotix.Api.HudPieces.Claimed("buffs") && hud != null)
            {
                var patch = new Harmony("pov.selftest.adminbuff");
                // Shows a 30-second timed status so the buff strip has content to position.
                TimedStatus.Show("SelfTest1630", "Self-test", "", "onslaught", 30f, false);
                try
                {
                    yield return W(0.4f);
                    // Adds a first-priority postfix on Hud.Update that runs T1630Lift; t1630Lift
                    // is then set to 35% of the screen height.
                    patch.Patch(AccessTools.Method(typeof(Hud), "Update"),
                        postfix: new HarmonyMethod(typeof(SelfTest), nameof(T1630Lift)) { priority = Priority.First });
                    t1630Lift = Screen.height * .35f;
                    yield return W(0.5f);
                    // Reads the static strip field of UI.BuffStrip by reflection; a null value
                    // fails the check.
                    var buffs = AccessTools.Field(typeof(UI.BuffStrip), "strip").GetValue(null) as RectTransform;
                    var stamina = new Vector3[4]; hud.m_staminaBar2Root.GetWorldCorners(stamina);
                    // GetWorldCorners lists corners from bottom-left clockwise, so indices 1 and 2
                    // are the top edge; the strip must be vertically closer to the stamina bar's
                    // top than to the eitr bar's top.
                    var staminaY = (stamina[1].y + stamina[2].y) * .5f;
                    var eitr = new Vector3[4]; hud.m_eitrBarRoot.GetWorldCorners(eitr);
                    var eitrY = (eitr[1].y + eitr[2].y) * .5f;
                    bad += Ok(buffs != null && Mathf.Abs(buffs.position.y - staminaY) < Mathf.Abs(buffs.position.y - eitrY),
                        "t1695 buffs stay over stamina when hidden eitr bar moves away");
                    yield return Shot("t1695-buffs");
                }
                finally
                {
                    // Resets the lift before unpatching and hides the status, so neither outlasts
                    // the step.
                    t1630Lift = 0f;
                    patch.UnpatchSelf();
                    TimedStatus.Hide("SelfTest1630");
                }
            }
            else Line("  t1695 buff position is owned by the external HUD through API");
            Line("  adminui1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

    }
}
