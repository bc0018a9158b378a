/*
 * Two coroutine self-tests drive the live game and log each result through Expect or Check,
 * counting failures in a local bad counter. Scene tames and names a Wolf companion, kills it,
 * inspects the grave it leaves, then revives it with the resurrection rune: first by releasing
 * early, then by holding to the end, then with no charges, and again after recharging and raising
 * quality at the Rune Carver Table. OneRing stages every ring model on an invisible platform, on
 * the equipment doll and on the ground, taking screenshots. Both set static test hooks on
 * Resurrection or Rings and clear them in finally blocks, so an early exit never leaves a hook
 * set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// ErrStart here and ErrStop on every exit path bracket the whole run.
        /// </summary>
        static IEnumerator Scene(Player p)
        {
            ErrStart();
            var bad = 0;
            // Collects objects to destroy in the finally block; the table is added here, and the
            // companion and any graves are added during cleanup.
            var spawned = new List<GameObject>();
            try
            {
                var at = Fw(p);
                var u = 0;
                // Graves from earlier runs are removed first, so FindGrave later can only find
                // graves made by this run.
                foreach (var y in UnityEngine.Object.FindObjectsByType<Resurrection.Grave>(FindObjectsSortMode.None))
                {
                    var t2 = y != null ? y.GetComponent<ZNetView>() : null;
                    if (!(t2 == null) && t2.IsValid())
                    {
                        // Ownership is claimed before ZNetScene.Destroy, matching the grave and
                        // attachment removals elsewhere in this file.
                        if (!t2.IsOwner())
                        {
                            t2.ClaimOwnership();
                        }
                        ZNetScene.instance.Destroy(y.gameObject);
                        u++;
                    }
                }
                if (u > 0)
                {
                    Line($"    removed {u} gravestone(s) left by earlier runs");
                    // Removal only waits when something was removed.
                    yield return W(0.5f);
                }
                // The wolf is spawned three units along the vector returned by Fw, away from the
                // player.
                var companion = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), p.transform.position + at * 3f, Quaternion.identity).GetComponent<Character>();
                // SetLevel(3) gives two stars; the log reports stars as level - 1, so 3 is shown
                // as 2.
                companion.SetLevel(3);
                yield return W(1f);
                companion.GetComponent<Tameable>()?.Tame();
                yield return W(0.5f);
                Companions.MakeCompanion(companion, "Vali");
                yield return W(1f);
                // Level and prefab hash are captured before death so the revived companion and the
                // grave's stored prefab can be compared with them.
                var level = companion.GetLevel();
                var prefab = companion.m_nview.GetZDO().GetPrefab();
                Expect("companion", Companions.Mine() == companion && Companions.NameOf(companion) == "Vali", $"mine {Companions.Mine() == companion}, name '{Companions.NameOf(companion)}', stars {level - 1} (expected True, 'Vali', 2)", ref bad);
                yield return Kill(companion);
                var grave = FindGrave(p);
                var val = grave != null ? grave.Zdo : null;
                // Null-conditional steps make num null when there is no grave, no ZDO or no stored
                // data, and num2 then falls back to 0, which fails the > 0 check.
                var num = val != null ? val.GetByteArray("pt.grave.data", null)?.Length : null;
                var num2 = num ?? 0;
                Expect("death leaves a gravestone", grave != null && grave.Name == "Vali" && grave.Owner == p.GetPlayerID() && num2 > 0 && val.GetInt("pt.grave.prefab", 0) == prefab && Companions.Mine() == null, $"grave {grave != null}, name '{grave?.Name}', owner mine {grave != null && grave.Owner == p.GetPlayerID()}, data {num2} bytes, prefab Wolf {val != null && val.GetInt("pt.grave.prefab", 0) == prefab}, companion loaded {Companions.Mine() != null} (expected True, 'Vali', True, >0, True, False)", ref bad);
                if (grave != null)
                {
                    Line($"  revive grave hover: '{grave.GetHoverText().Replace("\n", " | ")}'");
                }
                // Without a grave the remaining steps have nothing to target. The errors line is
                // printed here because yield break skips the final one, while the finally block
                // still runs.
                if (grave == null)
                {
                    Line("  ! revive: no grave, stop");
                    Line($"  errors: {ErrStop()}");
                    yield break;
                }
                // GiveRaw returning null means the rune could not be given, which counts as one
                // problem before stopping.
                var item = GiveRaw(p, "PT_RuneOfResurrection");
                if (item == null)
                {
                    Line("  ! revive: no rune item");
                    bad++;
                    Line($"  errors: {ErrStop()}");
                    yield break;
                }
                p.EquipItem(item, true);
                yield return W(0.5f);
                string tooltip = item.GetTooltip(-1);
                // At quality 1 the rune is expected to hold 3 of 3 charges with a 10 second
                // channel, and to be the current weapon.
                Expect("rune q1", Resurrection.Charges(item) == 3 && Resurrection.MaxCharges(item) == 3 && tooltip.Contains("3/3") && Mathf.Approximately(Resurrection.Seconds(item), 10f) && p.GetCurrentWeapon() == item, $"charges {Resurrection.Charges(item)}/{Resurrection.MaxCharges(item)}, time {Resurrection.Seconds(item)} s, tooltip has 3/3 {tooltip.Contains("3/3")}, in hand {p.GetCurrentWeapon() == item} (expected 3/3, 10 s, True, True)", ref bad);
                yield return Shot("revive-rune-glow", 0.4f);
                // TestTarget points the channel at this grave, and TestHold stands in for holding
                // the attack, so releasing the hold is just setting it false.
                Resurrection.TestTarget = grave;
                Resurrection.TestHold = true;
                var flag3 = p.StartAttack(null, secondaryAttack: false);
                // 2.5 s is about a quarter of the 10 s channel, so Progress should be well over
                // 0.1 but not complete.
                yield return W(2.5f);
                var comp = Resurrection.Progress;
                yield return Shot("revive-beam", 0.1f);
                Resurrection.TestHold = false;
                yield return W(0.5f);
                // An interrupted channel must keep the grave and use no charge, so charges stay at
                // 3.
                Expect("released early", flag3 && comp > 0.1f && !Resurrection.Channeling && grave != null && grave.Zdo != null && Resurrection.Charges(item) == 3, $"started {flag3}, progress at release {comp:0.00}, channeling {Resurrection.Channeling}, grave kept {grave != null && grave.Zdo != null}, charges {Resurrection.Charges(item)} (expected True, >0.1, False, True, 3)", ref bad);
                Resurrection.TestHold = true;
                var t1 = Time.time;
                flag3 = p.StartAttack(null, secondaryAttack: false);
                // Waits frame by frame until the channel ends, capped at 15 s so a channel that
                // never finishes cannot hang the test.
                while (Resurrection.Channeling && Time.time - t1 < 15f)
                {
                    yield return null;
                }
                var secs = Time.time - t1;
                Resurrection.TestHold = false;
                yield return W(1.5f);
                Character companion2 = Companions.Mine();
                // The window 9 to 11.5 s brackets the 10 s channel plus frame timing. The revived
                // companion must keep its stars, be tamed and alive, the grave must be gone, and
                // one charge is spent, leaving 2.
                Expect("held to the end", flag3 && companion2 != null && Companions.NameOf(companion2) == "Vali" && companion2.GetLevel() == level && companion2.IsTamed() && !companion2.IsDead() && companion2.GetHealth() > 0f && FindGrave(p) == null && Resurrection.Charges(item) == 2 && secs > 9f && secs < 11.5f, $"took {secs:0.0} s, companion back {companion2 != null}, name '{(companion2 != null ? Companions.NameOf(companion2) : "-")}', stars {(companion2 != null ? companion2.GetLevel() - 1 : -1)}, tamed {companion2 != null && companion2.IsTamed()}, health {(companion2 != null ? companion2.GetHealth() : 0f):0}, grave gone {FindGrave(p) == null}, charges {Resurrection.Charges(item)}/{Resurrection.MaxCharges(item)} (expected ~10 s, True, 'Vali', 2, True, >0, True, 2/3)", ref bad);
                if (companion2 != null)
                {
                    // Killing the revived companion leaves a second grave for the no-charge case
                    // and the q2 revive.
                    yield return Kill(companion2);
                }
                var second = FindGrave(p);
                Resurrection.TestTarget = second;
                // Zeroing durability is expected to leave no charges, so StartAttack must refuse;
                // the recharge below expects three charges back from repair.
                item.m_durability = 0f;
                Resurrection.TestHold = true;
                var refused = !p.StartAttack(null, secondaryAttack: false);
                yield return W(0.5f);
                Resurrection.TestHold = false;
                Expect("no charges", second != null & refused && !Resurrection.Channeling, $"second grave {second != null}, refused {refused}, channeling {Resurrection.Channeling} (expected True, True, False)", ref bad);
                // The table is placed 2.5 units opposite the direction the wolf was spawned in.
                var table = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"), p.transform.position - at * 2.5f, Quaternion.identity);
                spawned.Add(table);
                yield return W(0.8f);
                var station = table.GetComponentInChildren<CraftingStation>();
                var gui = Traverse.Create(InventoryGui.instance);
                var azurite = ObjectDB.instance.GetItemPrefab("PT_DivineAzurite").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                // All azurite is removed first (up to 999) so the first CanRepair call sees none
                // and must return false.
                p.GetInventory().RemoveItem(azurite, 999, -1, true);
                if (station != null)
                {
                    // The private SetCraftingStation is called through Traverse, and again before
                    // each repair call below, so every CanRepair and RepairOneItem call runs with
                    // the table set as the player's station.
                    Traverse.Create(p).Method("SetCraftingStation", station).GetValue();
                }
                var without = gui.Method("CanRepair", item).GetValue<bool>();
                // Two azurite are added; one repair should use exactly one, leaving 1.
                p.GetInventory().AddItem("PT_DivineAzurite", 2, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                if (station != null)
                {
                    Traverse.Create(p).Method("SetCraftingStation", station).GetValue();
                }
                var with = gui.Method("CanRepair", item).GetValue<bool>();
                gui.Method("RepairOneItem").GetValue();
                var left = p.GetInventory().CountItems(azurite, -1, true);
                // Recharging must need azurite, restore the full 3 charges and consume one unit: 2
                // becomes 1.
                Expect("recharge at the Rune Carver Table", !without & with && Resurrection.Charges(item) == 3 && left == 1, $"station {station != null}, repair without azurite {without}, with {with}, charges {Resurrection.Charges(item)}/{Resurrection.MaxCharges(item)}, azurite 2 -> {left} (expected False, True, 3/3, 1)", ref bad);
                // Raising quality to 2 with durability at 0 checks that repair fills the larger
                // maximum.
                item.m_quality = 2;
                item.m_durability = 0f;
                if (station != null)
                {
                    Traverse.Create(p).Method("SetCraftingStation", station).GetValue();
                }
                gui.Method("RepairOneItem").GetValue();
                // Together with the q1 check this expects one extra charge and one second less per
                // quality step: q1 is 3 charges and 10 s, q2 is 4 charges and 9 s.
                Expect("rune q2", Resurrection.MaxCharges(item) == 4 && Resurrection.Charges(item) == 4 && Mathf.Approximately(Resurrection.Seconds(item), 9f) && item.GetTooltip(-1).Contains("4/4"), $"charges {Resurrection.Charges(item)}/{Resurrection.MaxCharges(item)}, time {Resurrection.Seconds(item)} s (expected 4/4, 9 s)", ref bad);
                var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == "PT_RuneOfResurrection");
                // Each requirement is formatted as name and amount, with "(+n/level)" only when
                // m_amountPerLevel is positive, joined by AgComma; AgNone is used when no recipe
                // exists.
                var needs = recipe != null ? string.Join(AgComma, recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount + (r.m_amountPerLevel > 0 ? " (+" + r.m_amountPerLevel + "/level)" : "")).ToArray()) : AgNone;
                // Crafting and repair must both use the Rune Carver Table, and even quality 4 must
                // need only station level 1.
                Expect("recipe", recipe != null && RuneCarverTable.Is(recipe.m_craftingStation) && RuneCarverTable.Is(recipe.m_repairStation) && needs.Contains("PT_DivineAzurite") && recipe.GetRequiredStationLevel(4) == 1, $"at the Rune Carver Table {recipe != null && RuneCarverTable.Is(recipe.m_craftingStation)}, repair there {recipe != null && RuneCarverTable.Is(recipe.m_repairStation)}, [{needs}], station level for q4 {recipe?.GetRequiredStationLevel(4)} (expected True, True, Divine Azurite, 1)", ref bad);
                if (second != null)
                {
                    // The rune is re-equipped only if it left the hand during the table steps,
                    // since StartAttack uses the current weapon.
                    if (!p.IsItemEquiped(item))
                    {
                        p.EquipItem(item, true);
                        yield return W(0.5f);
                    }
                    Line($"    rune in hand before the q2 revive: {p.IsItemEquiped(item)}, charges {Resurrection.Charges(item)}");
                    Resurrection.TestTarget = second;
                    Resurrection.TestHold = true;
                    t1 = Time.time;
                    p.StartAttack(null, secondaryAttack: false);
                    while (Resurrection.Channeling && Time.time - t1 < 15f)
                    {
                        yield return null;
                    }
                    secs = Time.time - t1;
                    Resurrection.TestHold = false;
                    yield return W(1.5f);
                    // At q2 the 9 s channel is bracketed by 8 to 10.5 s, and one of 4 charges is
                    // spent, leaving 3.
                    Expect("q2 revive", Companions.Mine() != null && secs > 8f && secs < 10.5f && Resurrection.Charges(item) == 3, $"took {secs:0.0} s, companion back {Companions.Mine() != null}, charges {Resurrection.Charges(item)}/4 (expected ~9 s, True, 3/4)", ref bad);
                }
                Line($"  revive: {((bad == 0) ? "OK" : bad.ToString() + " problem(s)")}");
            }
            finally
            {
                // Hooks are reset first so normal rune use works again even if the test stopped
                // part way.
                Resurrection.TestHold = false;
                Resurrection.TestTarget = null;
                var mine = Companions.Mine();
                if (mine != null)
                {
                    spawned.Add(mine.gameObject);
                }
                // Graves are collected here, including the second one if it was never revived.
                foreach (var g in UnityEngine.Object.FindObjectsByType<Resurrection.Grave>(FindObjectsSortMode.None))
                {
                    if (g != null)
                    {
                        spawned.Add(g.gameObject);
                    }
                }
                foreach (var s in spawned)
                {
                    // Only objects with a valid ZNetView go through ZNetScene.Destroy; destroyed
                    // or unnetworked entries are skipped.
                    if (s != null && s.GetComponent<ZNetView>() != null && s.GetComponent<ZNetView>().IsValid())
                    {
                        ZNetScene.instance.Destroy(s);
                    }
                }
            }
            Line($"  errors: {ErrStop()}");
        }
        public static IEnumerator OneRing(Player p)
        {
            ErrStart();
            var bad = 0;
            // Previous debug time settings are saved so the finally block can restore them.
            var dayWas = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            var timeWas = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0f;
            if (EnvMan.instance != null)
            {
                // Time of day is pinned to 0.5 so the lighting matches across all screenshots.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            Clear(p);
            var at = p.transform.position;
            // An invisible cube, 6 by 6 and 0.2 thick, is placed SweepRadius above the player as a
            // flat stage; its renderer is disabled so it does not appear in shots.
            var gameObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            gameObject.name = "PT_RingLookStage";
            gameObject.transform.position = at + Vector3.up * SweepRadius;
            gameObject.transform.localScale = new Vector3(6f, 0.2f, 6f);
            var component = gameObject.GetComponent<MeshRenderer>();
            if (component != null)
            {
                component.enabled = false;
            }
            // The player is set 0.2 above the stage, and velocity is zeroed so motion from before
            // the move does not carry over.
            p.transform.position = gameObject.transform.position + Vector3.up * 0.2f;
            var component2 = p.GetComponent<Rigidbody>();
            if (component2 != null)
            {
                component2.linearVelocity = Vector3.zero;
            }
            yield return W(1.5f);
            try
            {
                foreach (var target in Rings.All)
                {
                    // TestKey repeats one ring's key six times, one per seat, joined by commas, so
                    // all six seats show the same model.
                    Rings.TestKey = string.Join(",", Enumerable.Repeat(KeyOf(target), 6));
                    yield return W(ArenaFlat);
                    Fits(p, $"{target.Id} ({target.ModelName}) on all six seats");
                    yield return RingShots(p, ntBase + "-ringlook-" + target.ModelName);
                }
                // The mixed key lists each ring once, in the order of Rings.All.
                Rings.TestKey = string.Join(",", Rings.All.Select(KeyOf));
                yield return W(ArenaFlat);
                Fits(p, "one of each");
                yield return RingShots(p, ntBase + "-ringlook-mixed");
                // Clearing TestKey before the doll pass keeps it from affecting the rings that are
                // actually worn.
                Rings.TestKey = null;
                yield return W(0.5f);
                foreach (var target2 in Rings.All)
                {
                    // ToList snapshots the worn rings so PutRing can change the slots while this
                    // loop runs.
                    foreach (var old in PassiveTree.Gear.UtilitySlots.Rings(p).ToList())
                    {
                        PassiveTree.Gear.UtilitySlots.PutRing(p, old);
                    }
                    Clear(p);
                    var item = Give(p, target2.Id);
                    // wear is true only when the item exists and PutRing accepts it.
                    var wear = item != null && PassiveTree.Gear.UtilitySlots.PutRing(p, item);
                    yield return W(0.8f);
                    InventoryGui.instance?.Show(null, 1);
                    yield return W(ArenaFlat);
                    PassiveTree.Gear.Portrait component3 = PassiveTree.Gear.Module.CurrentSheet?.Doll;
                    Check(wear && component3 != null, $"{target2.ModelName}: worn in Ring0 {wear}, equipment window doll {component3 != null}", ref bad);
                    // The doll is focused on Ring0, where the check above expects the ring, then
                    // unfocused before the window is hidden.
                    component3?.Focus(PassiveTree.Gear.Slot.Ring0);
                    yield return W(1.3f);
                    yield return Shot("ringlook-" + target2.ModelName + "-doll", 0.3f);
                    component3?.Focus(null);
                    InventoryGui.instance?.Hide();
                    yield return W(0.4f);
                }
                foreach (var old2 in PassiveTree.Gear.UtilitySlots.Rings(p).ToList())
                {
                    PassiveTree.Gear.UtilitySlots.PutRing(p, old2);
                }
                Clear(p);
                var gameObject2 = ObjectDB.instance.GetItemPrefab(Rings.All[0].Id);
                var val3 = p.transform.forward;
                // The forward vector is flattened and normalized so the ring is dropped ArenaFlat
                // units ahead at ground level, plus 0.3 up, whatever the view pitch.
                val3.y = 0f;
                val3.Normalize();
                var val4 = p.transform.position + val3 * ArenaFlat + Vector3.up * 0.3f;
                var attachment = gameObject2 != null ? UnityEngine.Object.Instantiate(gameObject2, val4, Quaternion.identity) : null;
                yield return W(2f);
                if (attachment != null && GameCamera.instance != null)
                {
                    var transform = GameCamera.instance.transform;
                    var val5 = attachment.transform.position;
                    // A dropped ring must not show PT_ring_skin: the child is either absent or
                    // inactive.
                    var transform2 = attachment.transform.Find("PT_ring_skin");
                    Check(transform2 == null || !transform2.gameObject.activeSelf, "ring on the ground: skin child " + ((transform2 != null) ? $"present, inactive {!transform2.gameObject.activeSelf}" : AgNone) + " (expected inactive)", ref bad);
                    var prev = GameCamera.instance.enabled;
                    // GameCamera is disabled while the camera is placed by hand, and its earlier
                    // enabled state is restored after the shot.
                    GameCamera.instance.enabled = false;
                    // The offset sets the camera 0.25 to the side, 0.2 up and 0.25 back from the
                    // ring, looking at it.
                    transform.position = val5 + new Vector3(0.25f, 0.2f, -0.25f);
                    transform.LookAt(val5);
                    yield return Shot("ringlook-ground", 0.3f);
                    GameCamera.instance.enabled = prev;
                    var nview = attachment.GetComponent<ZNetView>();
                    // A networked drop is removed through ZNetScene after claiming ownership;
                    // otherwise a plain Unity Destroy is used.
                    if (nview != null && nview.IsValid())
                    {
                        nview.ClaimOwnership();
                        ZNetScene.instance.Destroy(attachment);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(attachment);
                    }
                }
            }
            finally
            {
                Rings.TestKey = null;
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = dayWas;
                    EnvMan.instance.m_debugTime = timeWas;
                }
                // The player returns to the saved start position even if a step threw.
                p.transform.position = at;
                if (gameObject != null)
                {
                    UnityEngine.Object.Destroy(gameObject);
                }
            }
            yield return W(1f);
            Line($"  ringlook: {((bad == 0) ? "OK" : bad.ToString() + " problem(s)")}");
            Line($"  errors: {ErrStop()}");
        }
    }
}
