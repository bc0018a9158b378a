using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Holds back part of the local player's eitr, or health, for each summoned thrall or
    /// construct. The share is released when the minion dies, expires or stays missing.
    /// </summary>
    public static partial class MinionReserve
    {
    }
}
