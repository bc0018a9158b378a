using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class TailwindClock
    {

        public partial struct Decision
        {
        }
    }

    public static partial class SpawnDensity
    {

        partial class Kept
        {
        }
    }
}
