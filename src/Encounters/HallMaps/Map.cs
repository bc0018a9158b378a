using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using Selnotix.Api;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree.Encounters.HallMaps
{
	/// <summary>
	/// Each delegate is null until assigned. Invoking one unassigned throws NullReferenceException,
	/// so callers should check it or use ?.Invoke.
	/// </summary>
	public static class HallMapApi
	{
		/// <summary>
		/// The last argument is a callback taking a bool and a string.
		/// </summary>
		public static Action<HallMap, List<long>, Action<bool, string>> ServerLaunch;
		public static Action<string> OpenBook;
		public static Action<string, bool> RunEnded;
		public static Action<string> OpenMerchant;
	}

	/// <summary>
	/// None is 0, so an uninitialised cell has no shape.
	/// </summary>
	public enum CellShape { None, End, Line, Corner, Tee, Cross }

	public enum HmKind { Book, Portal, WorldExit, Exit, Chest, Rack, Vein, Urn, Breakable, Forge, Altar, Merchant, SecretPortal, Repair }

	/// <summary>
	/// A default instance has a null Id, Tier 0 and Roll 0.
	/// </summary>
	public struct MapAffix {
		public string Id;
		public int Tier;
		public float Roll;
	}

	/// <summary>
	/// Values rise in declaration order from Board (0) to Spent (4), so ordering comparisons follow
	/// this sequence.
	/// </summary>
	public enum MapPhase { Board, Map, Launching, Running, Spent }

	/// <summary>
	/// A map's own state (HallMap.State): at 0 its halls can still be raised and runes act on it,
	/// at 1 and 2 its halls are open, at 3 it is spent.
	/// </summary>
	public enum MapState : byte { Launchable, Raising, Running, Spent }

	/// <summary>
	/// Count is 0 in a default instance.
	/// </summary>
	public struct Owed {
		public string Id;
		public string Room;
		public int Count;
	}
}
