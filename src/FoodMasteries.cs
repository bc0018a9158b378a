/*
 * Recomputes the health, stamina and eitr each eaten food gives, and lets the local player eat raw
 * meat and fish while the RawFoodSafe stat is held. Value scales a food's base numbers by a base
 * multiplier, a freshness curve, a crafted bonus and an optional doubling. Total sums these over a
 * player's foods and applies per-resource nourishment multipliers, and the stat helpers turn those
 * totals into stepped bonuses. RawView builds a consumable copy of a raw item whose food values
 * come from its cooked counterpart scaled by RawShare, or from a fixed table. Harmony prefixes
 * swap that copy into the game's use, consume, eat, tooltip and food-total paths.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static class FoodMasteries
    {
        /// <summary>
        /// Per-resource amounts; default(Values) is all zero and is what the lookups return when
        /// nothing applies.
        /// </summary>
        public struct Values
        {
            public float Health;
            public float Stamina;
            public float Eitr;
        }

        /// <summary>
        /// Falls back to 1 when the config entry is not bound, so food keeps its game values.
        /// </summary>
        public static float BaseMultiplier => Plugin.FoodBaseMultiplier?.Value ?? 1f;

        /// <summary>
        /// Pays bonus once for each whole block of per in amount, with negative inputs clamped to
        /// zero; e.g. amount 47, per 15, bonus 2 gives floor(3.13) = 3 blocks, so 6.
        /// </summary>
        public static float Steps(float amount, float per, float bonus)
        {
            return Mathf.Floor(Mathf.Max(0f, amount) / per) * Mathf.Max(0f, bonus);
        }

        /// <summary>
        /// Returns 0 once the timer is spent and 1 when decay is off. Otherwise it returns
        /// (time/duration)^0.3, with duration floored at 1 and the ratio clamped to 0..1. The low
        /// exponent keeps food near full until late: half the time left gives 0.5^0.3 ≈ 0.81.
        /// </summary>
        public static float Freshness(float time, float duration, bool noDecay)
        {
            if (time <= 0f) return 0f;
            return noDecay ? 1f : Mathf.Pow(Mathf.Clamp01(time / Mathf.Max(1f, duration)), 0.3f);
        }

        /// <summary>
        /// All three stats share one factor: baseMultiplier × freshness × (1 + crafted), with a
        /// negative crafted value treated as 0. For example, base 1, freshness 0.81 and crafted 0.5
        /// give 1.215, so 30 health becomes about 36.5.
        /// </summary>
        public static Values Value(float hp, float stamina, float eitr, float time, float duration,
                                   float crafted, bool noDecay, float baseMultiplier = 1f)
        {
            float factor = baseMultiplier * Freshness(time, duration, noDecay) * (1f + Mathf.Max(0f, crafted));
            return new Values { Health = hp * factor, Stamina = stamina * factor, Eitr = eitr * factor };
        }

        /// <summary>
        /// Works on one slot of the player's food list. A raw entry is first replaced in place by
        /// its RawView copy. RawView returns an item that already carries the view marker
        /// unchanged, so later calls do not clone again. The crafted bonus, no-decay flag and
        /// doubling are looked up in FoodDouble by the food's name for the local player.
        /// </summary>
        private static Values Value(Player.Food food, StatSet s)
        {
            ItemDrop.ItemData item = food?.m_item;
            if (item?.m_shared == null) return default(Values);
            if (RawProfile(food.m_name, out _) || IsRaw(item))
            {
                item = RawView(item, food.m_name);
                food.m_item = item;
            }

            ItemDrop.ItemData.SharedData sd = item.m_shared;
            Values v = Value(sd.m_food, sd.m_foodStamina, sd.m_foodEitr, food.m_time,
                             sd.m_foodBurnTime, FoodDouble.Crafted(Player.m_localPlayer, food.m_name),
                             s?.Has(Stat.FoodNoDecay) == true || FoodDouble.Fresh(Player.m_localPlayer, food.m_name), BaseMultiplier);
            // Doubling multiplies the already combined result, so it stacks on top of freshness
            // and the crafted bonus.
            if (FoodDouble.IsDoubled(Player.m_localPlayer, food.m_name))
            {
                float factor = FoodDouble.Strength;
                v.Health *= factor;
                v.Stamina *= factor;
                v.Eitr *= factor;
            }

            return v;
        }

        /// <summary>
        /// Returns zeros for a null player or stat set. Each resource is scaled by its
        /// FoodNourishment multiplier once, after summing, so the power bonus applies to the total
        /// rather than to each food.
        /// </summary>
        public static Values Total(Player player, StatSet s)
        {
            Values v = default(Values);
            if (player == null || s == null) return v;
            foreach (Player.Food food in player.m_foods)
            {
                Values one = Value(food, s);
                v.Health += one.Health;
                v.Stamina += one.Stamina;
                v.Eitr += one.Eitr;
            }

            v.Health *= FoodNourishment.Multiplier(s, Subject.OfHealth);
            v.Stamina *= FoodNourishment.Multiplier(s, Subject.OfStamina);
            v.Eitr *= FoodNourishment.Multiplier(s, Subject.OfEitr);
            return v;
        }

        /// <summary>
        /// Pays the FoodPhysicalPerHealth amount per full 15 food health of the local player; e.g.
        /// 100 health and a stat of 1 give 6.
        /// </summary>
        public static float Physical(StatSet s)
        {
            return s != null && s.Has(Stat.FoodPhysicalPerHealth)
                ? Steps(Total(Player.m_localPlayer, s).Health, 15f, s.Get(Stat.FoodPhysicalPerHealth))
                : 0f;
        }

        public static float Elemental(StatSet s)
        {
            return s != null && s.Has(Stat.FoodElementalPerEitr)
                ? Steps(Total(Player.m_localPlayer, s).Eitr, 15f, s.Get(Stat.FoodElementalPerEitr))
                : 0f;
        }

        /// <summary>
        /// Same 15-health steps as Physical, but it reads only the stat's flat part and returns 0
        /// unless that part is positive.
        /// </summary>
        public static float PhysicalFlat(StatSet s)
        {
            return s != null && s.Flat(Stat.FoodPhysicalPerHealth) > 0f
                ? Steps(Total(Player.m_localPlayer, s).Health, 15f, s.Flat(Stat.FoodPhysicalPerHealth))
                : 0f;
        }

        public static float ElementalFlat(StatSet s)
        {
            return s != null && s.Flat(Stat.FoodElementalPerEitr) > 0f
                ? Steps(Total(Player.m_localPlayer, s).Eitr, 15f, s.Flat(Stat.FoodElementalPerEitr))
                : 0f;
        }

        /// <summary>
        /// Steps on stamina in blocks of 30, so 95 food stamina with a stat of 0.02 gives 3 × 0.02
        /// = 0.06.
        /// </summary>
        public static float AttackSpeed(StatSet s)
        {
            return s != null && s.Has(Stat.FoodSpeedPerStamina)
                ? Steps(Total(Player.m_localPlayer, s).Stamina, 30f, s.Get(Stat.FoodSpeedPerStamina))
                : 0f;
        }

        /// <summary>
        /// Recognises raw foods by prefab name after removing "(Clone)". It returns their fallback
        /// health and stamina, which RawView uses only when no cooking recipe is found. Names not
        /// in the table still match if they are "Fish" followed by a number from 1 to 12. The last
        /// clause assigns v inside the expression, and its Health &gt; 0 test then holds, so a
        /// matching number returns true with the 10/5 profile.
        /// </summary>
        public static bool RawProfile(string prefab, out Values v)
        {
            v = default(Values);
            if (string.IsNullOrEmpty(prefab)) return false;
            prefab = prefab.Replace("(Clone)", "");
            switch (prefab)
            {
                case "RawMeat":
                case "DeerMeat":
                case "NeckTail":
                    v = new Values { Health = 10f, Stamina = 5f }; return true;
                case "WolfMeat":
                case "HareMeat":
                case "ChickenMeat":
                    v = new Values { Health = 20f, Stamina = 8f }; return true;
                case "LoxMeat":
                case "SerpentMeat":
                case "AsksvinMeat":
                    v = new Values { Health = 30f, Stamina = 10f }; return true;
                case "FishRaw":
                    v = new Values { Health = 10f, Stamina = 5f }; return true;
            }
            return prefab.StartsWith("Fish", StringComparison.Ordinal)
                && int.TryParse(prefab.Substring(4), out int fish) && fish >= 1 && fish <= 12
                && (v = new Values { Health = 10f, Stamina = 5f }).Health > 0f;
        }

        /// <summary>
        /// Prefers the drop prefab's name and otherwise looks the shared data up in ObjectDB. It
        /// returns null when neither is available, which RawProfile treats as not raw.
        /// </summary>
        private static string Prefab(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return null;
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            return ObjectDB.instance != null && ObjectDB.instance.TryGetItemPrefab(item.m_shared, out var p)
                ? p.name : null;
        }

        public static bool IsRaw(ItemDrop.ItemData item)
        {
            return RawProfile(Prefab(item), out _);
        }

        /// <summary>
        /// Gate for the raw-food patches: it passes only for the local player, only while current
        /// progress has RawFoodSafe, and only for items RawProfile recognises.
        /// </summary>
        private static bool Allowed(Player p, ItemDrop.ItemData item)
        {
            return p == Player.m_localPlayer
                && Progress.Current?.Stats?.Has(Stat.RawFoodSafe) == true
                && IsRaw(item);
        }

        /// <summary>
        /// Fraction of the cooked food's values a raw item gets; it is read from tunables on each
        /// access.
        /// </summary>
        public static float RawShare => Tunables.Of("food.raw.share");

        /// <summary>
        /// Maps a raw prefab name to the cooked ItemDrop a cooking station turns it into. It is
        /// built on first use once a ZNetScene exists and is not rebuilt afterwards.
        /// </summary>
        private static Dictionary<string, ItemDrop> cooked;

        /// <summary>
        /// Returns null while no ZNetScene exists and leaves the cache unset, so a later call can
        /// still build it. Only outputs with positive food health are kept, and when two stations
        /// convert the same input the last one scanned wins. Any "Fish…" name without its own entry
        /// falls back to the FishRaw recipe.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Cooked(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            if (cooked == null)
            {
                ZNetScene zs = ZNetScene.instance;
                if (zs == null || zs.m_prefabs == null) return null;
                cooked = new Dictionary<string, ItemDrop>();
                foreach (GameObject go in zs.m_prefabs)
                {
                    CookingStation station = go != null ? go.GetComponent<CookingStation>() : null;
                    if (station?.m_conversion == null) continue;
                    foreach (CookingStation.ItemConversion conv in station.m_conversion)
                    {
                        if (conv?.m_from == null || conv.m_to == null) continue;
                        if (conv.m_to.m_itemData?.m_shared == null || conv.m_to.m_itemData.m_shared.m_food <= 0f) continue;
                        cooked[Utils.GetPrefabName(conv.m_from.gameObject)] = conv.m_to;
                    }
                }
            }

            if (cooked.TryGetValue(prefab, out ItemDrop pot)) return pot.m_itemData.m_shared;
            return prefab.StartsWith("Fish", StringComparison.Ordinal) && cooked.TryGetValue("FishRaw", out pot)
                ? pot.m_itemData.m_shared : null;
        }

        private const string KeyRawView = "pt.rawFoodView";

        /// <summary>
        /// Returns the item itself when it is null, not raw, or already a view. Otherwise it clones
        /// the item and gives the copy a shallow MemberwiseClone of the shared data, so edits do
        /// not reach the SharedData the original points to. The copy becomes a Consumable with no
        /// consume status effect. Its food values come from Cooked scaled by RawShare (cooked 40
        /// health at share 0.5 gives 20), or else from the RawProfile table with a 600 s burn time.
        /// </summary>
        public static ItemDrop.ItemData RawView(ItemDrop.ItemData item, string prefab = null)
        {
            prefab = prefab ?? Prefab(item);
            if (item == null || !RawProfile(prefab, out Values v) || item.m_customData.ContainsKey(KeyRawView)) return item;
            ItemDrop.ItemData view = item.Clone();
            if (view.m_dropPrefab == null && ObjectDB.instance != null) view.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop.ItemData.SharedData shared = HarmonyLib.Traverse.Create(item.m_shared).Method("MemberwiseClone").GetValue<ItemDrop.ItemData.SharedData>();
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_consumeStatusEffect = null;
            ItemDrop.ItemData.SharedData ck = Cooked(prefab?.Replace("(Clone)", ""));
            if (ck != null)
            {
                shared.m_food = ck.m_food * RawShare;
                shared.m_foodStamina = ck.m_foodStamina * RawShare;
                shared.m_foodEitr = ck.m_foodEitr * RawShare;
                // Burn time is left unscaled, so raw food lasts as long as its cooked form.
                shared.m_foodBurnTime = ck.m_foodBurnTime;
                shared.m_foodRegen = ck.m_foodRegen * RawShare;
            }
            else
            {
                shared.m_food = v.Health;
                shared.m_foodStamina = v.Stamina;
                shared.m_foodEitr = 0f;
                shared.m_foodBurnTime = 600f;
                shared.m_foodRegen = 1f;
            }

            view.m_shared = shared;
            view.m_customData[KeyRawView] = "1";
            return view;
        }

        /// <summary>
        /// Before the game totals food, overwrites every stored food's health, stamina and eitr
        /// with Value, so the game's own sum uses the adjusted numbers. Priority.First puts it
        /// ahead of prefixes of normal priority.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class FoodValues
        {
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
            private static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                StatSet s = Progress.Current?.Stats;
                if (s == null) return;
                foreach (Player.Food food in __instance.m_foods)
                {
                    Values v = Value(food, s);
                    food.m_health = v.Health;
                    food.m_stamina = v.Stamina;
                    food.m_eitr = v.Eitr;
                }
            }
        }

        /// <summary>
        /// Swaps a raw item's shared data and drop prefab for the view's, keeping the originals in
        /// __state. It changes the passed object instead of substituting a copy, so UseItem still
        /// acts on the inventory's own item. The Finalizer restores the originals whether or not
        /// UseItem throws.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class Use
        {
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out Tuple<ItemDrop.ItemData.SharedData, GameObject> __state)
            {
                __state = null;
                if (!Allowed(__instance as Player, item)) return;
                __state = Tuple.Create(item.m_shared, item.m_dropPrefab);
                ItemDrop.ItemData view = RawView(item);
                item.m_shared = view.m_shared;
                item.m_dropPrefab = view.m_dropPrefab;
            }

            private static void Finalizer(ItemDrop.ItemData item, Tuple<ItemDrop.ItemData.SharedData, GameObject> __state)
            {
                if (__state != null && item != null)
                {
                    item.m_shared = __state.Item1;
                    item.m_dropPrefab = __state.Item2;
                }
            }
        }

        /// <summary>
        /// Substitutes the view only as this call's argument through the ref parameter; the item
        /// object itself is not modified.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "CanConsumeItem")]
        private static class CanConsume
        {
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
            private static void Prefix(Player __instance, ref ItemDrop.ItemData item)
            {
                if (Allowed(__instance, item))
                {
                    item = RawView(item);
                }
            }
        }

        /// <summary>
        /// Same swap-and-restore as Use, around ConsumeItem.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "ConsumeItem")]
        private static class Consume
        {
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
            private static void Prefix(Player __instance, ItemDrop.ItemData item, out Tuple<ItemDrop.ItemData.SharedData, GameObject> __state)
            {
                __state = null;
                if (!Allowed(__instance, item)) return;
                __state = Tuple.Create(item.m_shared, item.m_dropPrefab);
                ItemDrop.ItemData view = RawView(item);
                item.m_shared = view.m_shared;
                item.m_dropPrefab = view.m_dropPrefab;
            }

            private static void Finalizer(ItemDrop.ItemData item, Tuple<ItemDrop.ItemData.SharedData, GameObject> __state)
            {
                if (__state != null && item != null)
                {
                    item.m_shared = __state.Item1;
                    item.m_dropPrefab = __state.Item2;
                }
            }
        }

        /// <summary>
        /// Hands EatFood the view copy instead of the inventory item.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "EatFood")]
        private static class Eat
        {
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
            private static void Prefix(Player __instance, ref ItemDrop.ItemData item)
            {
                if (Allowed(__instance, item)) item = RawView(item);
            }
        }

        /// <summary>
        /// Uses the raw view when allowed. Then, for any item with food values and a BaseMultiplier
        /// other than 1, it uses a further copy with the three values scaled: 30 health at 1.5
        /// shows 45. Freshness, crafted and doubling are not shown here.
        /// </summary>
        [HarmonyLib.HarmonyPatch(
            typeof(ItemDrop.ItemData),
            "GetTooltip",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tooltip
        {
            private static void Prefix(ref ItemDrop.ItemData item)
            {
                if (Allowed(Player.m_localPlayer, item)) item = RawView(item);
                ItemDrop.ItemData.SharedData sd = item?.m_shared;
                if (sd == null || (sd.m_food <= 0f && sd.m_foodStamina <= 0f && sd.m_foodEitr <= 0f)) return;
                float mult = BaseMultiplier;
                if (mult == 1f) return;
                ItemDrop.ItemData view = item.Clone();
                view.m_shared = HarmonyLib.Traverse.Create(sd).Method("MemberwiseClone").GetValue<ItemDrop.ItemData.SharedData>();
                view.m_shared.m_food *= mult;
                view.m_shared.m_foodStamina *= mult;
                view.m_shared.m_foodEitr *= mult;
                item = view;
            }
        }
    }
}
