/*
 * Farming perks driven by the current progress stats: scarecrow protection for crops, quick
 * replanting after a pick, and a ripening countdown in a plant's hover text. Stamp yields the
 * scare entry, 1 with the Scarecrow stat and 0 without. Plant_Hit reads the plant's scare value
 * back through Credit.Bonus and, when it is positive and the planter owns a nearby non-plant
 * piece, cancels non-player damage. Replant finds a crop's seed piece through a lazily built map
 * from grown prefab names to seed pieces, charges its resources, and spawns it where the crop was
 * picked.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class CraftFarmer
{
    internal const string Scare = "scare";
    /// <summary>
    /// Null when no progress is loaded, so Has then reports false for every stat.
    /// </summary>
    static StatSet S => Progress.Current?.Stats;
    static bool Has(Stat s) => S?.Has(s) ?? false;

    internal static (string, float)[] Stamp()
        => new[] { (Scare, Has(Stat.Scarecrow) ? 1f : 0f) };

    /// <summary>
    /// A plant with no creator (0) is never guarded. Otherwise it returns true on the first piece
    /// in range built by the same creator that is not itself a plant, so neighbouring crops never
    /// guard each other.
    /// </summary>
    static bool Guarded(Component plant)
    {
        Piece me = plant.GetComponent<Piece>();
        long owner = me != null ? me.GetCreator() : 0;
        if (owner == 0)
        {
            return false;
        }
        foreach (WearNTear near in Registry.Near(
            Registry.Pieces, pieceBuf, plant.transform.position,
            Tunables.Of("scarecrow.range")))
        {
            Piece piece = near != null ? near.GetComponent<Piece>() : null;
            if (piece != null && piece.GetCreator() == owner && piece.GetComponent<Plant>() == null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shared scratch list that Registry.Near fills on each Guarded call.
    /// </summary>
    static readonly List<WearNTear> pieceBuf = new();
    /// <summary>
    /// Built once, on the first SowPiece call made while a scene exists, and never rebuilt.
    /// </summary>
    static Dictionary<string, Piece> sowFor;

    // what a crop sprouts from
    static Piece SowPiece(GameObject crop)
    {
        if (sowFor == null)
        {
            Dictionary<string, Piece> map = new();
            ZNetScene scene = ZNetScene.instance;
            // Returns before caching, so a later call retries once the scene exists.
            if (scene == null)
            {
                return null;
            }
            foreach (GameObject prefab in scene.m_prefabs)
            {
                Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                Piece seed = prefab != null ? prefab.GetComponent<Piece>() : null;
                // Only prefabs that are both a Plant and a Piece and need cultivated ground count
                // as seeds.
                if (plant == null || seed == null || plant.m_grownPrefabs == null || !plant.m_needCultivatedGround)
                {
                    continue;
                }
                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    // The first seed found for a grown prefab wins; later seeds that grow the same
                    // crop are ignored.
                    if (grown != null && !map.ContainsKey(grown.name))
                    {
                        map[grown.name] = seed;
                    }
                }
            }
            sowFor = map;
        }
        // Keys are prefab names, so the instance's name is reduced with Utils.GetPrefabName before
        // the lookup.
        return crop != null && sowFor.TryGetValue(Utils.GetPrefabName(crop), out Piece sow) ? sow : null;
    }

    /// <summary>a picked crop is sown again if you carry the seed</summary>
    internal static void Replant(Pickable picked, Player p)
    {
        if (picked == null || p == null || !Has(Stat.QuickReplant) || !Farming.IsCrop(picked.gameObject))
        {
            return;
        }
        Piece sow = SowPiece(picked.gameObject);
        if (sow == null || sow.m_resources == null || sow.m_resources.Length == 0)
        {
            return;
        }
        Inventory inv = p.GetInventory();
        // First pass only checks that each requirement is covered and returns without spending
        // anything if one is missing or short; items are removed only in the second pass, so a
        // partial charge cannot happen.
        foreach (Piece.Requirement need in sow.m_resources)
        {
            if (need?.m_resItem == null || inv.CountItems(need.m_resItem.m_itemData.m_shared.m_name) < need.m_amount)
            {
                return;
            }
        }
        foreach (Piece.Requirement need in sow.m_resources)
        {
            inv.RemoveItem(need.m_resItem.m_itemData.m_shared.m_name, need.m_amount);
        }
        Vector3 spot = picked.transform.position;
        Quaternion facing = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
        GameObject fresh = Object.Instantiate(sow.gameObject, spot, facing);
        Piece made = fresh.GetComponent<Piece>();
        if (made != null)
        {
            // The replanting player becomes the creator, so Guarded and the hover countdown treat
            // the new plant as theirs.
            made.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            made.m_placeEffect.Create(spot, facing, fresh.transform);
        }
    }

    /// <summary>a crop guarded by a piece of its planter takes no hit but a player's</summary>
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
    static class Plant_Hit
    {
        [HarmonyPriority(Priority.High)]
        static bool Prefix(Destructible __instance, HitData hit)
        {
            Plant p = __instance.GetComponent<Plant>();
            // Returning true runs the original damage; player hits always go through.
            if (p == null || hit == null || hit.GetAttacker() is Player)
            {
                return true;
            }
            // The hit is cancelled only when the plant has a positive scare credit and a guarding
            // piece; returning false skips the original.
            if (Credit.Bonus(p.m_nview, Scare) <= 0f || !CraftFarmer.Guarded(p))
            {
                return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
    static class Plant_Hover
    {
        static void Postfix(Plant __instance, ref string __result)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !CraftFarmer.Has(Stat.BedWatch) || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return;
            }
            Piece seed = __instance.GetComponent<Piece>();
            // Shown only if the local player placed the seed piece or is the id credited on the
            // plant's network view.
            if ((seed == null || seed.GetCreator() != player.GetPlayerID()) && Credit.Id(__instance.m_nview) != player.GetPlayerID())
            {
                return;
            }
            double left = __instance.GetGrowTime() - __instance.TimeSincePlanted();
            // Nothing is added once the grow time has passed.
            if (left <= 0d)
            {
                return;
            }
            int seconds = Mathf.CeilToInt((float)left);
            // Example: 3725 seconds shows as 1:02:05, and 125 seconds as 2:05.
            string clock = seconds >= 3600
                ? $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}"
                : $"{seconds / 60}:{seconds % 60:00}";
            __result += "\n<color=#C9CFD6>" + string.Format(L.Id("ui.farm.ripens-in", "Ripens in {0}"), clock) + "</color>";
        }
    }
}
