/*
 * Shield recharge is the configured base rate times one plus ShieldRegenPct, and a null stat set
 * gives the base rate.
 */
using System;
using HarmonyLib;
using PassiveTree.UI;
using TMPro;
using UnityEngine;

namespace PassiveTree
{
    public static partial class EnergyShield
    {

        public static float RechargeRate(StatSet s) =>
            Plugin.ShieldRate.Value * (1f + (s?.Get(Stat.ShieldRegenPct) ?? 0f));
    }
}
