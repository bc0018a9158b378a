/*
 * Hides map pins that registered sources supply, remembering the hidden keys per world and
 * character, and rounds minimap reveal radii to the texture's pixel step. MapForget loads the
 * hidden keys lazily from the local player's custom data. It picks the nearest visible sourced pin
 * within a radius, hides every key among the pins MapSnap.MembersOf returns for it, trims the list
 * to a cap and saves it back. MapReveal patches Minimap.Explore so each radius is a whole number
 * of pixels, with the fractional remainder carried across calls.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using PassiveTree.UI;
namespace PassiveTree
{
	public static class MapForget
	{
		const int Max = 2000;
		/// <summary>
		/// Keeps the insertion order of the keys in hidden so the oldest can be trimmed first and
		/// the save string stays stable; both collections are changed together.
		/// </summary>
		static readonly List<string> order = new List<string>();
		static readonly HashSet<string> hidden = new HashSet<string>(StringComparer.Ordinal);
		static readonly List<Func<IEnumerable<KeyValuePair<Minimap.PinData, string>>>> sources = new List<Func<IEnumerable<KeyValuePair<Minimap.PinData, string>>>>();
		static string loadedFor;
		/// <summary>
		/// The world UID keeps hidden pins separate per world; without a network instance every
		/// save shares the "0" key.
		/// </summary>
		static string SaveKey => $"pt.map.hidden.{(ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "0")}";
		public static void Source(Func<IEnumerable<KeyValuePair<Minimap.PinData, string>>> list)
		{ if (!sources.Contains(list)) sources.Add(list); }
		static void Load()
		{
			var p = Player.m_localPlayer; var key = SaveKey;
			// Reloads only when the world key or the character changes.
			if (p == null || loadedFor == key + "|" + p.GetPlayerID()) return;
			loadedFor = key + "|" + p.GetPlayerID(); order.Clear(); hidden.Clear();
			if (p.m_customData != null && p.m_customData.TryGetValue(key, out var raw) && !string.IsNullOrEmpty(raw))
				foreach (var k in raw.Split(';')) if (k.Length > 0 && hidden.Add(k)) order.Add(k);
		}
		public static bool Hidden(string key) { Load(); return key != null && hidden.Contains(key); }
		internal static bool ForgetNear(Minimap map, Vector3 pos, float radius)
		{
			var p = Player.m_localPlayer; if (p == null || map == null) { return false; }
			Load();
			// Starting close at radius admits only pins strictly inside the radius, then it
			// shrinks to the nearest one found.
			Minimap.PinData best = null; var close = radius;
			foreach (var src in sources) foreach (var kv in src())
			{
				var d = MapSnap.DisplayOf(kv.Key);
				if (d?.m_uiElement == null || !d.m_uiElement.gameObject.activeInHierarchy || string.IsNullOrEmpty(kv.Value)) continue;
				var t = Utils.DistanceXZ(pos, d.m_pos); if (t >= close) continue;
				close = t; best = d;
			}
			if (best == null) { return false; }
			foreach (var real in map.m_pins)
				if (real.m_save && real.m_uiElement != null && real.m_uiElement.gameObject.activeInHierarchy && Utils.DistanceXZ(pos, real.m_pos) < close) return false;
			var members = new HashSet<Minimap.PinData>(MapSnap.MembersOf(best));
			foreach (var src in sources) foreach (var kv in src())
				if (members.Contains(kv.Key) && !string.IsNullOrEmpty(kv.Value) && hidden.Add(kv.Value)) order.Add(kv.Value);
			// Drops the oldest keys once more than Max are stored.
			while (order.Count > Max) { hidden.Remove(order[0]); order.RemoveAt(0); }
			if (p.m_customData != null) p.m_customData[SaveKey] = string.Join(";", order);
			map.RemovePin(best); MapSnap.Refresh(); map.m_pinUpdateRequired = true;
			return true;
		}
	}
	public static class MapReveal
	{
		static float carry;
		public static int Pixels(float radius, float pixelSize, ref float carry)
		{
			if (pixelSize <= 0f || radius <= 0f) return 0;
			var exact = radius / pixelSize; var floor = Mathf.FloorToInt(exact);
			// With radius 10 and pixelSize 4, exact is 2.5, so one call returns 2 and the next
			// returns 3, averaging 2.5; radius 1 still yields at least 1 pixel.
			carry += exact - floor; if (carry >= 1f) { floor++; carry -= 1f; }
			return Mathf.Max(1, floor);
		}
		/// <summary>
		/// Rounds up to whole pixels, so radius 10 with pixelSize 4 gives 12.
		/// </summary>
		public static float Whole(float radius, float pixelSize) => pixelSize > 0f ? Mathf.Ceil(radius / pixelSize) * pixelSize : radius;
		public static float Radius(float radius, float pixelSize, ref float carry) => Pixels(radius, pixelSize, ref carry) * pixelSize;

		[HarmonyPatch(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) })]
		static class Minimap_Explore_Steps
		{
			// Round the reveal radius to the texture's step. Skipped before Progress boots.
			static void Prefix(Minimap __instance, ref float radius)
			{ if (Progress.Current != null) radius = Radius(radius, __instance.m_pixelSize, ref carry); }
		}
	}
}
