/*
 * Holds a one-line helper that squares a float, so 3 gives 9.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree;

public static partial class MassPlant
{

    private static float Sq(float x) => x * x;
}
