/*
 * Gives three size classes, Normal = 0, Large = 1, Long = 2; Normal is 0, so a field that is never
 * set holds Normal.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Selnotix.Api;
using PassiveTree;
using PassiveTree.Encounters.Halls;
using PassiveTree.UI;
using PassiveTree.Gear;
using PassiveTree.RunicCraft;

namespace PassiveTree.Encounters.Halls
{
	public enum SizeClass { Normal, Large, Long }
}
