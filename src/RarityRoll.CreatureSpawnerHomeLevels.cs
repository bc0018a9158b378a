using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class RarityRoll
    {

        // The same for creature spawners: both the spawner's maximum and its location's override are
        // raised to 3 for the call and restored afterwards.
        [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
        static partial class CreatureSpawner_HomeLevels
        {
        }
    }
}
