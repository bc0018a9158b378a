/*
 * Swallows any exception from Pickable.Interact so the call returns normally, logging a warning
 * only for the first one.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

[HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
internal static class PickGuard
{
    static bool told;

    [HarmonyPriority(Priority.First)]
    static Exception Finalizer(Exception __exception)
    {
        if (__exception == null) return null;
        if (!told)
        {
            told = true;
            Debug.LogWarning("[PassiveTree] Pickable.Interact threw; skipped so bulk picking continues: " + __exception);
        }
        return null;
    }
}
