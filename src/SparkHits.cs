using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Utils;
namespace PassiveTree
{
    /// <summary>
    /// Component holding the set of characters a spark has already hit.
    /// </summary>
    public class SparkHits : MonoBehaviour
    {
        /// <summary>
        /// HashSet keeps each character at most once, so adding an already hit target changes
        /// nothing.
        /// </summary>
        public readonly HashSet<Character> Targets = new HashSet<Character>();
    }

}
