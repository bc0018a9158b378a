/*
 * Runs in-game loot checks as coroutines and writes each result as a report line. L20Recipes
 * checks that the gear pool follows the character's fully known recipes and that a character who
 * knows no materials gets no equipment. L20Currency compares currency drops against the base rate.
 * Loot1137 wraps L1137, which checks that kills and chests give no Common equipment. Each check
 * that changes the player's known recipes, materials, stations or the drop rate setting copies
 * them first and restores them in a finally block, so an exception mid-test still leaves the
 * character as it was.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree {
    public static partial class SelfTest {
        /// <summary>
        /// Output path prefix; Loot1137 uses it as the base for its report file when it is set.
        /// </summary>
        static string Out;

        static string ntBase;
        /// <summary>
        /// Created on the first call and kept afterwards; its contents are written to the loot1137
        /// report file.
        /// </summary>
        static StringBuilder nt;
    }
}
