using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Meads
    {

        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        static partial class Drink
        {
        }
    }
}
