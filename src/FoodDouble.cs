/*
 * When the local player eats, rolls the double-food chance and stores three marks per food in
 * `m_customData`. These are a comma-joined list of doubled food names, `food:stamp` pairs holding
 * the eaten item's `pt.food` stamp, and a list of fresh food names. The doubled and crafted lists
 * are read through per-player caches keyed on the raw stored string. Writers change the cached
 * collection and then write it back, so the next read re-parses. The `UpdateFood` postfix drops
 * marks for foods no longer eaten. The HUD postfix shows a multiplier badge on doubled portraits,
 * building each badge once per slot and forgetting them when the `Hud` is destroyed.
 */
namespace PassiveTree;

using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

/// Some foods sometimes give twice as much while eaten.
///
/// The doubled, crafted and fresh marks are kept per food in the player's
/// custom data and dropped once that food is no longer eaten.
public static class FoodDouble
{
	const string Key = "pt.food2";
	const string CraftKey = "pt.foodcraft";
	const string FreshKey = "pt.foodfresh";

	/// Whether the food being eaten was marked fresh when it was eaten.
	public static bool Fresh(Player p, string food)
	{
		// False when there is no custom data, no food name, or no fresh list stored; otherwise an
		// exact match against one comma-separated part.
		if (p?.m_customData == null || string.IsNullOrEmpty(food) ||
			!p.m_customData.TryGetValue(FreshKey, out var raw)) return false;
		foreach (var part in raw.Split(','))
			if (part == food) return true;
		return false;
	}

	static void MarkFresh(Player p, string food, bool on)
	{
		if (p?.m_customData == null || string.IsNullOrEmpty(food)) return;
		p.m_customData.TryGetValue(FreshKey, out var raw);
		// Not cached, unlike the other two lists; built from the stored string on every call.
		var set = new HashSet<string>(string.IsNullOrEmpty(raw) ? new string[0] : raw.Split(','));
		// Drops the empty part that a string such as "a,,b" produces when split.
		set.Remove("");
		if (on) set.Add(food);
		else set.Remove(food);
		// The key is removed rather than left holding an empty string, so an absent key means no
		// fresh foods.
		if (set.Count == 0) p.m_customData.Remove(FreshKey);
		else p.m_customData[FreshKey] = string.Join(",", new List<string>(set).ToArray());
	}

	/// <summary>
	/// 0 when there is no current progress or stat set, so the roll in `EatFood` never succeeds.
	/// </summary>
	static float Chance => Progress.Current?.Stats?.Get(Stat.DoubleFoodChance) ?? 0f;

	/// How much bigger a doubled meal's bonuses are: `food.hearty`'s value as a
	/// multiplier (a value of 2 doubles), never below ×1.
	public static float Strength => Mathf.Max(1f, Tunables.Of("food.hearty"));

	static HashSet<string> cachedSet;
	static Player cachedFor;
	static string cachedRaw;

	/// the save's doubled-food parts, re-parsed only when the stored string changes
	static HashSet<string> Doubled(Player p)
	{
		string raw = null;
		if (p?.m_customData != null)
			p.m_customData.TryGetValue(Key, out raw);
		// The cache is reused only for the same player and the same raw string; a missing key
		// gives a null raw that also matches a cached null.
		if (p == cachedFor && raw == cachedRaw && cachedSet != null)
			return cachedSet;

		var set = new HashSet<string>();
		if (!string.IsNullOrEmpty(raw))
			foreach (var part in raw.Split(','))
				if (part.Length > 0) set.Add(part);
		cachedFor = p;
		cachedRaw = raw;
		cachedSet = set;
		return set;
	}

	/// Whether the player is currently eating this food, doubled.
	public static bool IsDoubled(Player p, string food) =>
		p != null && !string.IsNullOrEmpty(food) && Doubled(p).Contains(food);

	static void Write(Player p, HashSet<string> set)
	{
		if (p?.m_customData == null) return;
		if (set.Count == 0) p.m_customData.Remove(Key);
		else p.m_customData[Key] = string.Join(",", new List<string>(set).ToArray());
	}

	static Dictionary<string, float> cachedCrafts;
	static Player craftFor;
	static string craftRaw;

	/// `food:value` parts; `value` is what `pt.food` stamped on the eaten item.
	static Dictionary<string, float> Crafts(Player p)
	{
		string raw = null;
		if (p?.m_customData != null)
			p.m_customData.TryGetValue(CraftKey, out raw);
		if (p == craftFor && raw == craftRaw && cachedCrafts != null)
			return cachedCrafts;
		var map = new Dictionary<string, float>();
		if (!string.IsNullOrEmpty(raw))
			foreach (var part in raw.Split(','))
			{
				// Splits on the last colon, so "Bread:1.5" maps `Bread` to 1.5. An empty name, an
				// unparsable value, zero, negative, NaN or infinite values are skipped.
				int i = part.LastIndexOf(':');
				if (i > 0 && float.TryParse(part.Substring(i + 1),
					    NumberStyles.Float, CultureInfo.InvariantCulture, out float s) &&
					s > 0f && !float.IsInfinity(s))
					map[part.Substring(0, i)] = s;
			}
		craftFor = p;
		craftRaw = raw;
		cachedCrafts = map;
		return map;
	}

	/// `food`'s crafted stamp while it's eaten; `0` once it's gone or if it
	/// was eaten unmade.
	public static float Crafted(Player p, string food)
	{
		return p != null && !string.IsNullOrEmpty(food) &&
			Crafts(p).TryGetValue(food, out float s) ? s : 0f;
	}

	static void WriteCrafts(Player p, Dictionary<string, float> map)
	{
		if (p?.m_customData == null) return;
		if (map.Count == 0) { p.m_customData.Remove(CraftKey); return; }
		var parts = new List<string>();
		foreach (var kv in map)
			parts.Add(kv.Key + ":" +
				kv.Value.ToString("R", CultureInfo.InvariantCulture));
		p.m_customData[CraftKey] = string.Join(",", parts.ToArray());
	}

	[HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
	static class Player_EatFood
	{
		static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
		{
			// A false `__result` means the meal was refused, so no marks change.
			if (!__result || __instance != Player.m_localPlayer ||
				item?.m_shared == null) return;

			// Finds the active food entry by the eaten item's shared name; the marks are then
			// keyed by that entry's `m_name`, which is what `Eaten` compares against.
			var food = __instance.m_foods.Find(f =>
				f?.m_item?.m_shared != null &&
				f.m_item.m_shared.m_name == item.m_shared.m_name);
			if (food == null) return;

			var set = Doubled(__instance);
			var chance = Chance;
			// For example, a chance of 0.3 doubles the meal when the roll is below 0.3. A failed
			// roll removes any earlier double for that food, so eating it again can lose the
			// bonus.
			if (chance > 0f && Random.value < chance)
			{
				set.Add(food.m_name);
				__instance.Message(MessageHud.MessageType.TopLeft,
					L.Id("ui.food-double.hearty-meal", "Hearty Meal!"));
			}
			else set.Remove(food.m_name);
			Write(__instance, set);

			// remember the eaten item's `pt.food` stamp for this food
			var crafts = Crafts(__instance);
			float mine = Crafting.Stamped(item, "pt.food");
			// Eating an unstamped copy clears the stamp left by an earlier stamped one.
			if (mine > 0f) crafts[food.m_name] = mine;
			else crafts.Remove(food.m_name);
			WriteCrafts(__instance, crafts);

			MarkFresh(__instance, food.m_name, Crafting.Stamped(item, FreshKey) > 0f);

			// Called only after the doubled, crafted and fresh marks for this food are all
			// written.
			Effects.RecomputeFood(__instance);

			// this meal's bonuses after nourishment
			var s = Progress.Current?.Stats;
			string line = "";
			// For example, 20 health with a multiplier of 1.5 shows "+30".
			if (food.m_health > 0f) line += $" +{Mathf.RoundToInt(food.m_health * FoodNourishment.Multiplier(s, Subject.OfHealth))} $item_food_health ";
			if (food.m_stamina > 0f) line += $" +{Mathf.RoundToInt(food.m_stamina * FoodNourishment.Multiplier(s, Subject.OfStamina))} $item_food_stamina ";
			if (food.m_eitr > 0f) line += $" +{Mathf.RoundToInt(food.m_eitr * FoodNourishment.Multiplier(s, Subject.OfEitr))} $item_food_eitr ";
			if (line.Length > 0)
				__instance.Message(MessageHud.MessageType.Center, line);
		}
	}

	/// prune the crafted and doubled marks of foods that are no longer eaten.
	[HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
	static class Player_UpdateFood
	{
		/// <summary>
		/// Keys are copied into this reused list first because removing from a dictionary or set
		/// while enumerating it throws.
		/// </summary>
		static readonly List<string> names = new List<string>();

		static void Postfix(Player __instance)
		{
			if (__instance != Player.m_localPlayer || __instance.m_customData == null) return;

			var crafts = Crafts(__instance);
			if (crafts.Count > 0)
			{
				bool pruned = false;
				names.Clear();
				names.AddRange(crafts.Keys);
				foreach (var name in names)
					if (!Eaten(__instance, name)) { crafts.Remove(name); pruned = true; }
				if (pruned) WriteCrafts(__instance, crafts);
			}

			var set = Doubled(__instance);
			// The crafted pruning above has already run, so returning here skips only the doubled
			// list.
			if (set.Count == 0) return;

			bool changed = false;
			names.Clear();
			names.AddRange(set);
			foreach (var name in names)
				if (!Eaten(__instance, name)) { set.Remove(name); changed = true; }
			if (changed) Write(__instance, set);
		}

		static bool Eaten(Player p, string name)
		{
			foreach (var f in p.m_foods)
				if (f != null && f.m_name == name) return true;
			return false;
		}
	}

	/// `×2` on each food portrait that's eaten for double, for the local player.
	[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateFood))]
	static class Hud_UpdateFood
	{
		static void Postfix(Hud __instance, Player player)
		{
			if (player == null || player != Player.m_localPlayer ||
				__instance.m_foodIcons == null) return;

			var foods = player.GetFoods();
			for (int i = 0; i < __instance.m_foodIcons.Length; i++)
			{
				if (__instance.m_foodIcons[i] == null) continue;

				// Portrait slots are matched to foods by index; slots past the end of the food
				// list are never shown as doubled.
				bool doubled = i < foods.Count && foods[i] != null &&
					IsDoubled(player, foods[i].m_name);
				// Slots that were never doubled get no badge object at all.
				if (!doubled && !marks.ContainsKey(i)) continue;

				var mark = Mark(__instance, i);
				if (mark.gameObject.activeSelf != doubled)
					mark.gameObject.SetActive(doubled);
				if (doubled)
				{
					var badge = Badge;
					// Re-set only when `food.hearty` changes the text, avoiding a text rebuild
					// each frame.
					if (mark.text != badge) mark.text = badge;
				}
			}
		}

		/// <summary>
		/// Keyed by portrait slot index; `internal` so the `Hud` destroy patch can clear it.
		/// </summary>
		internal static readonly Dictionary<int, TMPro.TextMeshProUGUI> marks =
			new Dictionary<int, TMPro.TextMeshProUGUI>();

		static TMPro.TextMeshProUGUI Mark(Hud hud, int i)
		{
			// A badge destroyed along with its portrait compares equal to null in Unity, so it is
			// built again.
			if (marks.TryGetValue(i, out var mark) && mark != null) return mark;

			var portrait = hud.m_foodIcons[i];
			var go = new GameObject("PT_FoodX2", typeof(RectTransform));
			var rt = (RectTransform)go.transform;
			rt.SetParent(portrait.transform, false);
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.one;
			rt.offsetMin = rt.offsetMax = Vector2.zero;

			var time = hud.m_foodTime != null && i < hud.m_foodTime.Length
				? hud.m_foodTime[i] : null;
			// Borrows the timer text's font so the badge matches it, falling back to the `UiKit`
			// font.
			var font = time != null && time.font != null ? time.font : UI.UiKit.Font(false);
			mark = UI.UiKit.TextOn(go, font);
			// The material is copied only when the same font is used, since a TextMeshPro material
			// is tied to its font's atlas.
			if (time != null && time.fontSharedMaterial != null && time.font == font)
				mark.fontSharedMaterial = time.fontSharedMaterial;
			mark.text = Badge;
			mark.fontSize = 20f;
			mark.fontStyle = TMPro.FontStyles.Bold;
			mark.alignment = TMPro.TextAlignmentOptions.Center;
			mark.color = new Color(1f, 0.86f, 0.4f);
			mark.raycastTarget = false;
			marks[i] = mark;

			// Outline settings are tried inside a catch so a material that rejects them leaves the
			// badge plain instead of breaking the HUD update.
			if (mark.font != null && mark.fontSharedMaterial != null)
				try
				{
					mark.outlineWidth = 0.25f;
					mark.outlineColor = new Color32(0, 0, 0, 220);
				}
				catch (System.Exception)
				{
				}
			return mark;
		}

		/// tracks `food.hearty`: the value is the multiplier (2 doubles)
		static string Badge =>
			"×" + Strength.ToString("0.##", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Clearing here makes the next `Hud` build its own badges instead of finding entries left from
	/// the destroyed one.
	/// </summary>
	[HarmonyPatch(typeof(Hud), nameof(Hud.OnDestroy))]
	static class Hud_End
	{
		static void Postfix()
		{
			Hud_UpdateFood.marks.Clear();
		}
	}
}
