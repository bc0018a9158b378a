/*
 * Declares the ZDO flag that Tick sets when the waiting wanderer stands more than WetDepth below
 * the water level.
 */
namespace PassiveTree.Encounters {
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;
using PassiveTree.Loot;


public partial class Wanderer : MonoBehaviour, Hoverable, Interactable {
    internal const string WetKey = "pt.wand.wet";
    internal const float WetDepth = 0.5f;
}
}
