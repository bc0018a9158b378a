using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // The host hands its clients the tree it is actually using, so every machine in one world plays the same tree.
    public static partial class TreeSync
    {
    }
}
