/*
 * Runs a revive scenario as a Unity coroutine: each step drives real game objects, yields so
 * frames pass, then reports a pass or fail through Check. Resurrection's static TestTarget and
 * TestHold fields are shared with the beam code and steer which grave is channelled and for how
 * long, so they are set before every StartAttack and reset in finally. Order matters: the grave is
 * read only after the companion exists, charges are emptied before the refusal step, and the
 * quality 2 revive reuses the second grave found earlier. A try/finally destroys the table, the
 * companion and every gravestone, even when a step ends the coroutine early.
 */
using PassiveTree;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator ReviveStep(Player p)
    {
        ErrStart();
        // Feeds the summary line at the end; in this method it is raised only when the rune item
        // cannot be given.
        int bad = 0;

        // Collects objects for the finally block to destroy; only the table is added inside try,
        // and the companion and graves are added during cleanup.
        List<GameObject> made = new List<GameObject>();
        void Check(string name, bool ok, string detail) => SelfTest.Check(ok, name + ": " + detail);
        Resurrection.Grave FindGrave() => Object.FindObjectsByType<Resurrection.Grave>(FindObjectsSortMode.None).FirstOrDefault(g => g != null);
        try
        {
            // Clear gravestones left by earlier runs.
            Vector3 fwd = Fw(p);
            int removed = 0;
            foreach (Resurrection.Grave g in Object.FindObjectsByType<Resurrection.Grave>(FindObjectsSortMode.None))
            {
                ZNetView zns = g != null ? g.GetComponent<ZNetView>() : null;
                if (zns != null && zns.IsValid())
                {
                    // Ownership is claimed first so this client owns the networked object it asks
                    // the scene to destroy.
                    if (!zns.IsOwner()) zns.ClaimOwnership();
                    ZNetScene.instance.Destroy(g.gameObject);
                    removed++;
                }
            }
            // The log line and the pause happen only when at least one stale grave was removed.
            if (removed > 0)
            {
                SelfTest.Line($"    removed {removed} gravestone(s) left by earlier runs");
                yield return W(0.5f);
            }

            // A tame level-3 wolf to turn into a companion.
            Character wolf = Object.Instantiate(
                ZNetScene.instance.GetPrefab("Wolf"),
                p.transform.position + fwd * 3f,
                Quaternion.identity).GetComponent<Character>();
            // Level 3 is two stars, which is why the message prints starLevel - 1.
            wolf.SetLevel(3);
            yield return W(1f);
            wolf.GetComponent<Tameable>()?.Tame();
            yield return W(0.5f);
            Companions.MakeCompanion(wolf, "Vali");
            yield return W(1f);
            // Level and prefab hash are saved now, while the wolf exists, so the grave and the
            // revived beast can be compared against them later.
            int starLevel = wolf.GetLevel();
            int wolfPrefab = wolf.m_nview.GetZDO().GetPrefab();
            Check("companion", Companions.Mine() == wolf && Companions.NameOf(wolf) == "Vali",
                $"mine {Companions.Mine() == wolf}, name '{Companions.NameOf(wolf)}', " +
                $"stars {starLevel - 1} (expected True, 'Vali', 2)");
            yield return Kill(wolf);

            // --- The player dies; a gravestone is left that remembers the beast ---
            Resurrection.Grave grave = FindGrave();
            ZDO gd = grave != null ? grave.Zdo : null;
            // Falls back to 0 when the grave, its ZDO or the byte array is missing, so the check
            // fails instead of throwing.
            int blobSize = gd?.GetByteArray("pt.grave.data", (byte[])null)?.Length ?? 0;
            Check("death leaves a gravestone", grave != null && grave.Name == "Vali" &&
                grave.Owner == p.GetPlayerID() && blobSize > 0 &&
                gd.GetInt("pt.grave.prefab", 0) == wolfPrefab &&
                Companions.Mine() == null,
                $"grave {grave != null}, name '{grave?.Name}', owner mine " +
                $"{grave != null && grave.Owner == p.GetPlayerID()}, data {blobSize} bytes, " +
                $"prefab Wolf {gd != null && gd.GetInt("pt.grave.prefab", 0) == wolfPrefab}, " +
                $"companion loaded {Companions.Mine() != null} (expected True, 'Vali', True, >0, True, False)");
            if (grave != null) Line("  revive grave hover: '" +
                grave.GetHoverText().Replace("\n", " | ") + "'");
            // Every later step needs a grave; yield break here still runs the finally cleanup.
            if (grave == null) { Line("  ! revive: no grave, stop"); Line("  errors: " + ErrStop()); yield break; }

            // --- A quality-1 Rune of Resurrection: 3 revives, 10 seconds each ---
            ItemDrop.ItemData rune = GiveRaw(p, "PT_RuneOfResurrection");
            if (rune == null) { Line("  ! revive: no rune item"); bad++; Line("  errors: " + ErrStop()); yield break; }
            // Equipping makes the rune the current weapon, which the check below requires.
            p.EquipItem(rune);
            yield return W(0.5f);
            string tip = rune.GetTooltip();
            Check("rune q1",
                Resurrection.Charges(rune) == 3 && Resurrection.MaxCharges(rune) == 3 &&
                tip.Contains("3/3") && Mathf.Approximately(Resurrection.Seconds(rune), 10f) &&
                p.GetCurrentWeapon() == rune,
                $"charges {Resurrection.Charges(rune)}/{Resurrection.MaxCharges(rune)}, " +
                $"time {Resurrection.Seconds(rune)} s, tooltip has 3/3 {tip.Contains("3/3")}, " +
                $"in hand {p.GetCurrentWeapon() == rune} (expected 3/3, 10 s, True, True)");
            yield return Shot("revive-rune-glow", 0.4f);

            // --- Hold 10 s on the grave: raised, quality 2 ---
            Resurrection.TestTarget = grave;
            Resurrection.TestHold = true;
            bool started = p.StartAttack(null, false);
            yield return W(2.5f);
            // Sampled 2.5 s into a 10 s channel; the check asks only for more than 0.1, so the
            // exact scale is not pinned down.
            float progressHalf = Resurrection.Progress;
            yield return Shot("revive-beam", 0.1f);
            // Letting go mid-channel must cancel it, keep the grave and spend no charge, so
            // charges stay at 3.
            Resurrection.TestHold = false;
            yield return W(0.5f);
            Check("released early", started && progressHalf > 0.1f &&
                !Resurrection.Channeling && grave != null && grave.Zdo != null &&
                Resurrection.Charges(rune) == 3,
                $"started {started}, progress at release {progressHalf:0.00}, " +
                $"channeling {Resurrection.Channeling}, grave kept {grave != null && grave.Zdo != null}, " +
                $"charges {Resurrection.Charges(rune)} (expected True, >0.1, False, True, 3)");

            Resurrection.TestHold = true;
            // The loop ends when channelling stops or after a 15 s cap, so a stuck channel cannot
            // hang the coroutine; elapsed must land between 9 and 11.5 s around the 10 s channel.
            float t0 = Time.time;
            started = p.StartAttack(null, false);
            while (Resurrection.Channeling && Time.time - t0 < 15f) yield return null;
            float elapsed = Time.time - t0;
            Resurrection.TestHold = false;
            yield return W(1.5f);
            // The revived beast must match the saved level, keep the name, be tamed and alive, the
            // grave must be gone, and one charge is spent, 3 to 2.
            Character revived = Companions.Mine();
            Check("held to the end", started && revived != null &&
                Companions.NameOf(revived) == "Vali" && revived.GetLevel() == starLevel &&
                revived.IsTamed() && !revived.IsDead() && revived.GetHealth() > 0f &&
                FindGrave() == null && Resurrection.Charges(rune) == 2 &&
                elapsed > 9f && elapsed < 11.5f,
                $"took {elapsed:0.0} s, companion back {revived != null}, name '{(revived != null ? Companions.NameOf(revived) : "-")}', " +
                $"stars {(revived != null ? revived.GetLevel() - 1 : -1)}, tamed {revived != null && revived.IsTamed()}, " +
                $"health {(revived != null ? revived.GetHealth() : 0f):0}, grave gone {FindGrave() == null}, " +
                $"charges {Resurrection.Charges(rune)}/{Resurrection.MaxCharges(rune)} (expected ~10 s, True, 'Vali', 2, True, >0, True, 2/3)");

            if (revived != null) { yield return Kill(revived); }

            // --- Out of charges: a second grave, and the beam refuses ---
            Resurrection.Grave grave2 = FindGrave();
            Resurrection.TestTarget = grave2;
            // Durability is used to force zero charges; the later repair brings them back to 3/3.
            rune.m_durability = 0f;
            Resurrection.TestHold = true;
            // True when StartAttack refuses, which is the outcome this step expects.
            bool started2 = !p.StartAttack(null, false);
            yield return W(0.5f);
            Resurrection.TestHold = false;
            Check("no charges", grave2 != null && started2 && !Resurrection.Channeling,
                $"second grave {grave2 != null}, refused {started2}, channeling {Resurrection.Channeling} (expected True, True, False)");

            // --- The recipe, the Rune Carver Table, the repair station ---
            GameObject table = Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"),
                p.transform.position - fwd * 2.5f, Quaternion.identity);
            // Added so the finally block removes the table.
            made.Add(table);
            yield return W(0.8f);
            CraftingStation station = table.GetComponentInChildren<CraftingStation>();
            Traverse ig = Traverse.Create(InventoryGui.instance);
            string azurite = ObjectDB.instance.GetItemPrefab("PT_DivineAzurite")
                .GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // Removes up to 999 azurite so the first CanRepair call sees none in the inventory.
            p.GetInventory().RemoveItem(azurite, 999);
            // SetCraftingStation is not public and is invoked through Traverse; it is called again
            // before each repair query so InventoryGui sees the player at the table.
            if (station != null)
                Traverse.Create(p).Method("SetCraftingStation", new object[] { station }).GetValue();
            // CanRepair and RepairOneItem are reached by reflection on InventoryGui.instance.
            bool repairNo = ig.Method("CanRepair", new object[] { rune }).GetValue<bool>();
            // Two azurite are given, so one repair that takes one leaves a count of 1.
            p.GetInventory().AddItem("PT_DivineAzurite", 2, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            if (station != null)
                Traverse.Create(p).Method("SetCraftingStation", new object[] { station }).GetValue();
            bool repairYes = ig.Method("CanRepair", new object[] { rune }).GetValue<bool>();
            ig.Method("RepairOneItem").GetValue();
            // Holds the azurite still in the inventory, not the amount spent; 1 left means one was
            // used.
            int azuriteUsed = p.GetInventory().CountItems(azurite);
            Check("recharge at the Rune Carver Table", !repairNo && repairYes &&
                Resurrection.Charges(rune) == 3 && azuriteUsed == 1,
                $"station {station != null}, repair without azurite {repairNo}, with {repairYes}, " +
                $"charges {Resurrection.Charges(rune)}/{Resurrection.MaxCharges(rune)}, " +
                $"azurite 2 -> {azuriteUsed} (expected False, True, 3/3, 1)");

            // Quality 2: four revives.
            rune.m_quality = 2;
            rune.m_durability = 0f;
            if (station != null)
                Traverse.Create(p).Method("SetCraftingStation", new object[] { station }).GetValue();
            ig.Method("RepairOneItem").GetValue();
            Check("rune q2", Resurrection.MaxCharges(rune) == 4 && Resurrection.Charges(rune) == 4 &&
                Mathf.Approximately(Resurrection.Seconds(rune), 9f) && rune.GetTooltip().Contains("4/4"),
                $"charges {Resurrection.Charges(rune)}/{Resurrection.MaxCharges(rune)}, " +
                $"time {Resurrection.Seconds(rune)} s (expected 4/4, 9 s)");

            // The recipe is found by the name of the item it makes; if none matches, mats becomes
            // "none" and the check fails.
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
                r != null && r.m_item != null && r.m_item.name == "PT_RuneOfResurrection");
            string mats = recipe != null
                ? string.Join(", ", recipe.m_resources.Select(r =>
                    r.m_resItem.name + " " + r.m_amount.ToString() +
                    (r.m_amountPerLevel > 0 ? " (+" + r.m_amountPerLevel.ToString() + "/level)" : "")).ToArray())
                : "none";
            // A required station level of 1 for quality 4 means the table needs no upgrades to
            // reach that quality.
            Check("recipe", recipe != null && RuneCarverTable.Is(recipe.m_craftingStation) &&
                RuneCarverTable.Is(recipe.m_repairStation) && mats.Contains("PT_DivineAzurite") &&
                recipe.GetRequiredStationLevel(4) == 1,
                $"at the Rune Carver Table {recipe != null && RuneCarverTable.Is(recipe.m_craftingStation)}, " +
                $"repair there {recipe != null && RuneCarverTable.Is(recipe.m_repairStation)}, " +
                $"[{mats}], station level for q4 {recipe?.GetRequiredStationLevel(4)} (expected True, True, Divine Azurite, 1)");

            // Skipped when no second grave was found; the rune is equipped again only if it is not
            // already in hand.
            if (grave2 != null)
            {
                if (!p.IsItemEquiped(rune)) { p.EquipItem(rune); yield return W(0.5f); }
                Line($"    rune in hand before the q2 revive: {p.IsItemEquiped(rune)}, charges {Resurrection.Charges(rune)}");
                Resurrection.TestTarget = grave2;
                Resurrection.TestHold = true;
                float t1 = Time.time;
                p.StartAttack(null, false);
                while (Resurrection.Channeling && Time.time - t1 < 15f) yield return null;
                float e2 = Time.time - t1;
                Resurrection.TestHold = false;
                yield return W(1.5f);
                // Expects about 9 s, within 8 to 10.5, and one charge spent from the refilled 4,
                // leaving 3.
                Check("q2 revive", Companions.Mine() != null && e2 > 8f && e2 < 10.5f &&
                    Resurrection.Charges(rune) == 3,
                    $"took {e2:0.0} s, companion back {Companions.Mine() != null}, charges {Resurrection.Charges(rune)}/4 (expected ~9 s, True, 3/4)");
            }

            SelfTest.Line("  revive: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        }
        finally
        {
            // Leave no stray companion or gravestone behind.
            Resurrection.TestHold = false; Resurrection.TestTarget = null;
            // The companion and all gravestones are gathered now; objects whose ZNetView is
            // missing or invalid are skipped rather than destroyed.
            Character mine = Companions.Mine();
            if (mine != null) made.Add(mine.gameObject);
            foreach (Resurrection.Grave g in Object.FindObjectsByType<Resurrection.Grave>(FindObjectsSortMode.None))
                if (g != null) made.Add(g.gameObject);
            foreach (GameObject go in made)
                if (go != null && go.GetComponent<ZNetView>() != null && go.GetComponent<ZNetView>().IsValid())
                    ZNetScene.instance.Destroy(go);
        }
        // Reached only when the try block runs to its end; the early yield break exits print
        // this line themselves.
        SelfTest.Line("  errors: " + ErrStop());
    }
}
