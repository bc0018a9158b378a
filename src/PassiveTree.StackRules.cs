using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Keeps stacks apart when their custom data differs, while letting simple materials stack
/// regardless of world level.
/// </summary>
public static partial class StackRules
{

    [HarmonyPatch]
    private static partial class StackContext
    {
    }
}
