using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    // The crowd that follows once boss trophies are offered, per biome stage: creature and boss strength, and the
    // ambient hostile population. A world with no offerings spawns unchanged.
    public static partial class MonsterPower
    {
    }
}
