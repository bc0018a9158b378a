using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using Splatform;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{

    static IEnumerator ShipWeight1141(Player p)
    {
        ErrStart();
        var scene = ZNetScene.instance;
        var bad = 0;
        foreach (var (shipName, cargo) in new[]
                     { ("Karve", true), ("Karve", false), ("VikingShip", true) })
        {
            var at = p.transform.position + p.transform.forward * 12f;
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 1f;
            var ship = UnityEngine.Object.Instantiate(scene.GetPrefab(shipName), at, Quaternion.identity);
            var piece = ship.GetComponent<Piece>();
            var hull = ship.GetComponentInChildren<Ship>();
            var hold = ship.GetComponentInChildren<Container>();
            // The creator is set before packing.
            piece.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            yield return new WaitForSecondsRealtime(0.3f);
            var recipe = ShipCrate.RecipeWeight(piece);
            var holdW = 0f;
            var recipeRows = string.Join(", ", piece.m_resources.Select(r =>
                r.m_resItem.name + " " + r.m_amount + "x" + r.m_resItem.m_itemData.m_shared.m_weight.ToString("0.##")));
            // Only a loaded hold adds weight. An empty hold contributes zero, so that crate must
            // weigh exactly the recipe.
            if (cargo && hold != null)
            {
                // like a raid: ore, scrap, a bit of wood and treasure
                foreach (var (item, n) in new[] { ("CopperOre", 30), ("IronScrap", 20), ("Wood", 50), ("Coins", 200) })
                    hold.GetInventory().AddItem(item, n, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                // The container's Save is called through reflection after the items are added,
                // before their weight is summed and the ship is packed.
                Traverse.Create(hold).Method("Save").GetValue();
                foreach (var c in hold.GetInventory().GetAllItems()) holdW += c.GetWeight(-1);
            }
            var bagBefore = p.GetInventory().GetTotalWeight();
            // Pack is called through reflection.
            var packed = Traverse.Create(typeof(ShipCrate)).Method("Pack", p, piece, hull).GetValue<bool>();
            yield return new WaitForSecondsRealtime(0.3f);
            var crate = p.GetInventory().GetAllItems().FirstOrDefault(x =>
                x.m_dropPrefab != null && x.m_dropPrefab.name == "PT_PackedShip_" + shipName);
            var crateW = crate != null ? crate.GetWeight(-1) : -1f;
            var expected = recipe + holdW;
            var bagAfter = p.GetInventory().GetTotalWeight();
            var shown = crate != null ? crate.GetTooltip(-1) : "";
            var inTip = crate != null && shown.Contains(crateW.ToString("0.0"));
            // The crate must match the recipe plus hold within 0.01. The bag total is compared
            // more loosely, within 0.5.
            var ok = packed && crate != null && Mathf.Abs(crateW - expected) < 0.01f &&
                     Mathf.Abs(bagAfter - bagBefore - expected) < 0.5f;
            if (!ok) bad++;
            Line($"  t1141 {shipName} {(cargo ? "with cargo" : "empty hold")}: recipe [{recipeRows}] = {recipe:0.##}, " +
                $"hold {holdW:0.##}, crate weight {crateW:0.##} " +
                $"(expected {expected:0.##}), " +
                $"bag weight {bagBefore:0.#} -> {bagAfter:0.#} (expected +{expected:0.#}), weight in tooltip {inTip}{(ok ? "" : "  ! FAIL")}");
            // The crate is taken out so the next ship's bag weight starts from the same baseline
            // and the crate search cannot find the old one.
            if (crate != null) p.GetInventory().RemoveItem(crate);
        }
        var portal = scene.GetPrefab("portal_wood");
        var portalCrate = ObjectDB.instance.GetItemPrefab("PT_PackedPortal_portal_wood")
            ?.GetComponent<ItemDrop>()?.m_itemData;
        if (portal != null && portalCrate != null)
        {
            var recipe = ShipCrate.RecipeWeight(portal.GetComponent<Piece>());
            var crateW = portalCrate.GetWeight(-1);
            // A portal crate carries no hold, so its weight must equal the recipe alone.
            var ok = Mathf.Abs(crateW - recipe) < 0.01f;
            if (!ok) bad++;
            Line($"  t1141 portal crate: weight {crateW:0.##} (expected recipe {recipe:0.##}){(ok ? "" : "  ! FAIL")}");
        }
        else Line("  ! t1141 portal crate prefab not found");
        Line(bad == 0 ? "  t1141 packed weight: OK" : $"  t1141 packed weight: {bad} problem(s)");
        Line("  errors: " + ErrStop());
    }
}
