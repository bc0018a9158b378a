/*
 * Runs as a Harmony finalizer after Inventory.UpdateTotalWeight. With no exception it passes the
 * result through unchanged. Otherwise it reports the error, stores a rebuilt sum in m_totalWeight
 * and returns null so the exception is suppressed.
 */
using System;
using HarmonyLib;

namespace PassiveTree
{
    // Если UpdateTotalWeight бросает, вес сумки пересчитывается по каждому предмету;
    // предмет, на котором GetWeight падает, считается по весу из m_shared.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.UpdateTotalWeight))]
    internal static class InventoryWeightGuard
    {
        static readonly AccessTools.FieldRef<Inventory, float> total = AccessTools.FieldRefAccess<Inventory, float>("m_totalWeight");
        static Exception Finalizer(Inventory __instance, Exception __exception)
        {
            if (__exception == null || __instance == null) return __exception;
            Guard.Report("вес сумки (UpdateTotalWeight)", __exception);
            float w = 0f;
            foreach (var item in __instance.GetAllItems())
                if (item != null)
                    try { w += item.GetWeight(); } catch { w += (item.m_shared != null ? item.m_shared.m_weight : 0f) * Math.Max(1, item.m_stack); }
            total(__instance) = w;
            return null;
        }
    }
}
