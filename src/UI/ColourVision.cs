/*
 * Lists colour-vision modes, Standard = 0 through HighContrast = 4. BuildColors.HighContrast is 3,
 * so the two enums don't map by number.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PathOfSelnotix.AilmentHud;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
	public enum ColourVision { Standard, Deuteranopia, Protanopia, Tritanopia, HighContrast }
}
