using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class StarterStaves
    {

        internal sealed partial class Call
        {
            public string Id, Name, About;
            public string Thrall, ThrallName, Fists;
            public string Weapon, Shield;
            public float Health, Blunt, Slash;
            public int[] Amounts, Upgrades;
        }
    }
}
