/*
 * Names four build colour schemes, with Moonlight = 0 as the default through HighContrast = 3.
 */
using BepInEx;
using HarmonyLib;
using PathOfSelnotix.AilmentHud;
using PassiveTree;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
	public enum BuildColors {
		Moonlight, Crimson, Violet, HighContrast
	}
}
