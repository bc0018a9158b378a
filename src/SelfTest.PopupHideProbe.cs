/*
 * Runs developer self-test steps as coroutines against the local player and writes each result
 * with Line, usually beside the value the step expects. Most steps change live state: they apply
 * builds, add stat rows straight onto Progress.Current.Stats, spawn chests, beds, creatures and
 * altars, or hand out items. They then wait real or game time so the game can react before reading
 * back. Steps that add ad hoc stat rows end with Progress.Current.RecomputeStats, and spawned
 * objects are destroyed at the end of each step, so later steps start from the player's own state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Splatform;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// Logs the caller stack, skipping this frame and cut to 600 characters, only for the first
        /// three calls; popupProbes keeps the count across calls.
        /// </summary>
        static void PopupHideProbe()
        {
            if (popupProbes++ < 3)
            {
                var trace = new System.Diagnostics.StackTrace(1, false).ToString().Replace("\n", " |");
                Line("  popup closed by:" + trace.Substring(0, Math.Min(600, trace.Length)));
            }
        }
    }
}
