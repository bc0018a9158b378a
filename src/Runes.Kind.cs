using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Runes
    {

        public sealed partial class Kind
        {
        }

    }
}
