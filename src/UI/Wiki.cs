/*
 * Declares IWikiHost, whose implementers show a keyed tip at a screen position and hide it. Under
 * HallMaps, it also declares MapCell, which holds two ints, C and R, and a Room string.
 */
using BepInEx;
using HarmonyLib;
using PassiveTree;
using PathOfSelnotix.AilmentHud;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
	public interface IWikiHost {
		void ShowWikiTip(string key, Vector2 screenPos);
		void HideWikiTip();
	}
}

namespace PassiveTree.Encounters.HallMaps
{
	/// <summary>
	/// A default MapCell has C and R at 0 and Room null.
	/// </summary>
	public struct MapCell {
		public int C;
		public int R;
		public string Room;
	}
}
