/*
 * Feeds the local player's passive-tree stats into crafting, smelting, cooking, forging and
 * fermenting through Harmony patches. At the crafting bench, a DoCrafting prefix raises a shared
 * flag that lets the resource-removal patches roll a material refund. A second DoCrafting patch
 * records the inventory before the craft and afterwards stamps, levels up and multiplies whatever
 * is new. Smelters and cooking stations are stamped through Credit with the bonuses of the player
 * who fed them, and later reads of those bonuses speed up timers, add bars or extra food, and
 * stamp cooked or forged items. Several static fields carry context from a prefix into nested
 * calls in the same frame, so their set and restore order matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Crafting
    {
        /// <summary>
        /// When true, the per-removal refund roll in Inventory_RemoveItem_Crafting stands aside, so
        /// removals made while it is raised are never refunded by that patch.
        /// </summary>
        public static bool SpendingFromChests;
        /// <summary>
        /// Raised only while InventoryGui.DoCrafting runs; both refund patches do nothing unless it
        /// is set.
        /// </summary>
        internal static bool crafting;
        /// <summary>
        /// Keys into an item's m_customData. Values are written as round-trip ("R")
        /// invariant-culture float strings and read back through Stamped.
        /// </summary>
        public const string BrewKey = "pt.brew";
        public const string KeepKey = "pt.keep";
        public const string FoodKey = "pt.food";
        public const string DurKey = "pt.dur";
        public const string FoodDurKey = "pt.fooddur";
        public const string FreshKey = "pt.foodfresh";

        /// <summary>
        /// Null when no progress is loaded; Get then returns 0, so every bonus falls back to none.
        /// </summary>
        static StatSet S => Progress.Current?.Stats;

        static float Get(Stat s) => S?.Get(s) ?? 0f;
        static float Get(Stat s, Subjects doing) => S?.Get(s, doing) ?? 0f;

        /// <summary>
        /// True only when a local player exists, the component is still alive, and the two are
        /// closer than range metres, which defaults to 30.
        /// </summary>
        static bool Near(Component c, float range = 30f)
        {
            var p = Player.m_localPlayer;
            return p && c && Vector3.Distance(p.transform.position, c.transform.position) < range;
        }

        /// <summary>
        /// Builds the subject scope for the refund-chance lookup. It holds Bombs while a bomb is
        /// being made, and Brew is added when the selected recipe makes a mead or an oil; potions
        /// and other items add nothing to the scope.
        /// </summary>
        static Subjects RecipeScope()
        {
            var scope = Bombs.MakingBomb ? Subjects.Of(Subject.Bombs) : Subjects.None;
            var made = InventoryGui.instance?.m_craftRecipe?.m_item;
            var kind = made != null ? Brewing.Kind(Utils.GetPrefabName(made.gameObject)) : BrewKind.None;
            if (kind == BrewKind.Mead || kind == BrewKind.Oil) scope.Add(Subject.Brew);
            return scope;
        }

        /// <summary>
        /// The finalizer runs even if DoCrafting throws, so the crafting flag cannot stay raised
        /// after an exception.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        static class InventoryGui_DoCrafting
        {
            static void Prefix()
            {
                crafting = true;
            }

            static void Finalizer()
            {
                crafting = false;
            }
        }

        /// <summary>
        /// Rolls once for each ConsumeResources call made by the local player during a craft. On a
        /// win, the full requirement list is handed back after the game has removed it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        static class Player_ConsumeResources
        {
            /// <summary>
            /// High priority puts this prefix ahead of normal-priority prefixes on the same method.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            static void Prefix(Player __instance, out bool __state)
            {
                __state = false;
                // Tells the RemoveItem patch that the removals now happening belong to this call,
                // so the same materials are not rolled a second time per item.
                insideConsume = __instance == Player.m_localPlayer;
                if (!crafting || __instance != Player.m_localPlayer) return;

                Subclasses.OnCraft();

                // The chance is the scoped refund stat plus the attribute save chance, clamped to
                // the stat's limits. For example, 0.10 + 0.05 gives 0.15, and any Random.value
                // below 0.15 wins.
                var chance = StatText.Clamp(Stat.RefundChance,
                    Get(Stat.RefundChance, RecipeScope()) + CraftAttributes.SaveChance());
                // A chance of zero or less never wins; __state stays false, and the finalizer then
                // only clears insideConsume.
                if (chance <= 0f || UnityEngine.Random.value >= chance) return;

                __state = true;
            }

            /// <summary>
            /// A finalizer rather than a postfix, so insideConsume is cleared even when
            /// ConsumeResources throws.
            /// </summary>
            static void Finalizer(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier, bool __state)
            {
                insideConsume = false;
                if (!__state) return;

                // The refund is added after the originals are gone, so the player ends up holding
                // what they had before the craft.
                GiveBack(__instance, requirements, qualityLevel, multiplier, byStation: true);
                if (Plugin.NotifyCraft.Value)
                    __instance.Message(MessageHud.MessageType.TopLeft, L.Id("ui.crafting.materials-saved", "Materials saved!"));
            }
        }

        /// <summary>
        /// Covers removals by name from the player's own inventory during a craft that do not come
        /// through ConsumeResources. A win returns false, which skips the removal itself instead of
        /// giving items back later.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
        static class Inventory_RemoveItem_Crafting
        {
            static bool Prefix(Inventory __instance)
            {
                // Any of these cases leaves the game's removal untouched: no craft running, a
                // removal inside ConsumeResources, spending from chests, no local player, or
                // another inventory.
                if (!crafting || insideConsume || SpendingFromChests || !Player.m_localPlayer
                    || __instance != Player.m_localPlayer.GetInventory()) return true;

                var chance = StatText.Clamp(Stat.RefundChance,
                    Get(Stat.RefundChance, RecipeScope()) + CraftAttributes.SaveChance());
                if (chance <= 0f || UnityEngine.Random.value >= chance) return true;

                if (Plugin.NotifyCraft.Value)
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                        L.Id("ui.crafting.materials-saved", "Materials saved!"));
                // Skipping the original leaves the items in the bag, and this call's caller sees
                // no removal at all.
                return false;
            }
        }

        /// <summary>
        /// True for the whole of the local player's ConsumeResources call, whether or not a craft
        /// is running.
        /// </summary>
        static bool insideConsume;

        /// <summary>
        /// Gives back each requirement's amount for qualityLevel, times multiplier, to the player's
        /// inventory; whatever does not fit is dropped in front of them. With byStation,
        /// requirements whose upgrader flag does not match the current station are skipped. With no
        /// station, upgrader-only requirements are skipped.
        /// </summary>
        internal static void GiveBack(Player p, Piece.Requirement[] requirements, int qualityLevel, int multiplier, bool byStation = true)
        {
            if (p == null || requirements == null) return;

            var station = byStation ? p.GetCurrentCraftingStation() : null;
            var inv = p.GetInventory();
            foreach (var req in requirements)
            {
                if (req?.m_resItem == null) continue;
                if (byStation && station != null && station.m_upgrader != req.m_upgraderResource) continue;
                if (byStation && station == null && req.m_upgraderResource) continue;

                // A multiplier of 0 or less counts as 1, so a requirement of 5 at that quality
                // still returns 5. Amounts of zero or less are skipped.
                var amount = req.GetAmount(qualityLevel) * Mathf.Max(1, multiplier);
                if (amount <= 0) continue;

                // Items go back in chunks no larger than the max stack size, which is at least 1.
                // For example, 120 wood with a cap of 50 is added as 50, 50 and 20.
                var cap = Mathf.Max(1, req.m_resItem.m_itemData.m_shared.m_maxStackSize);
                var left = amount;
                while (left > 0 && inv != null && inv.AddItem(req.m_resItem.gameObject, Mathf.Min(left, cap))) left -= Mathf.Min(left, cap);
                // Each leftover chunk becomes its own clone, dropped one metre ahead of and one
                // metre above the player and tagged with the current world level.
                while (left > 0)
                {
                    var chunk = Mathf.Min(left, cap);
                    left -= chunk;
                    var copy = req.m_resItem.m_itemData.Clone();
                    copy.m_dropPrefab = req.m_resItem.gameObject;
                    copy.m_stack = chunk;
                    copy.m_worldLevel = (byte)Game.m_worldLevel;
                    ItemDrop.DropItem(copy, chunk, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                }
            }
        }

        /// <summary>
        /// A missing custom-data map, a missing key or an unparsable value all read as 0, so
        /// callers treat any value of 0 or less as not stamped.
        /// </summary>
        public static float Stamped(ItemDrop.ItemData it, string key)
        {
            if (it?.m_customData == null) return 0f;
            return it.m_customData.TryGetValue(key, out var s)
                   && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? v
                : 0f;
        }

        public static float Brewed(ItemDrop.ItemData it) => Stamped(it, BrewKey);

        /// <summary>
        /// Stamps an item only when its shared name matches the recipe currently selected in the
        /// crafting GUI, and only when it is stackable or a brew. Brewing stamps go on first.
        /// Cooked food then gets the nourishment, duration and no-decay stats, and each is written
        /// only when positive after clamping.
        /// </summary>
        internal static void StampNewStack(ItemDrop.ItemData item)
        {
            var shared = InventoryGui.instance?.m_craftRecipe?.m_item?.m_itemData?.m_shared;
            if (item?.m_shared == null || shared == null || item.m_shared.m_name != shared.m_name) return;

            if (!StackRules.Stackable(item) && Brewing.Kind(item) == BrewKind.None) return;

            Brewing.Stamp(item, S);
            if (!ServedFood.Cooked(shared)) return;
            // Each tuple pairs a custom-data key with the stat stored under it.
            foreach (var kv in new[] { (FoodKey, Stat.FoodCraftPct), (FoodDurKey, Stat.FoodCraftDurationPct), (FreshKey, Stat.FoodCraftNoDecay) })
            {
                var v = StatText.Clamp(kv.Item2, Get(kv.Item2));
                if (v > 0f) item.m_customData[kv.Item1] = v.ToString("R", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Makes one quality-1 item of the selected recipe, credited to the player and put through
        /// the same stamping as a real craft. Returns null when there is no GUI recipe or no
        /// player.
        /// </summary>
        internal static ItemDrop.ItemData CraftedCopy(InventoryGui gui, Player player)
        {
            var prefab = gui ? gui.m_craftRecipe?.m_item : null;
            if (prefab == null || player == null) return null;
            var copy = prefab.m_itemData.Clone();
            copy.m_stack = 1;
            copy.m_quality = 1;
            copy.m_variant = gui.m_craftVariant;
            copy.m_crafterID = player.GetPlayerID();
            copy.m_crafterName = player.GetPlayerName();
            copy.m_worldLevel = (byte)Game.m_worldLevel;
            StampNewStack(copy);
            ItemAffixes.Stamp(copy);
            PassiveTree.Loot.ItemBaseRolls.Stamp(copy, newEquipment: true);
            return copy;
        }

        /// <summary>
        /// A rolled durability affix takes precedence. Otherwise the local player's
        /// craft-durability stat applies only to items they crafted themselves, never below 0.
        /// Items with crafter ID 0 get nothing.
        /// </summary>
        internal static float MakersDurability(ItemDrop.ItemData item)
        {
            var rolled = ItemAffixes.Durability(item);
            if (rolled > 0f) return rolled;
            var p = Player.m_localPlayer;
            if (p == null || item == null || item.m_crafterID == 0 || item.m_crafterID != p.GetPlayerID()) return 0f;
            return Mathf.Max(0f, Get(Stat.CraftDurabilityPct));
        }

        /// <summary>
        /// Works out what a craft produced in two ways: by the rise in the total count of the
        /// recipe's item, and by treating any inventory item missing from the before set as newly
        /// made.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        static class InventoryGui_DoCrafting_Brew
        {
            /// <summary>
            /// Sums the stack sizes of every inventory item that shares the recipe item's name, so
            /// a craft that merges into an existing stack still shows up as an increase.
            /// </summary>
            static int Count(InventoryGui gui, Player player)
            {
                var shared = gui.m_craftRecipe?.m_item?.m_itemData?.m_shared;
                if (shared == null || player == null) return 0;
                var n = 0;
                foreach (var it in player.GetInventory().GetAllItems())
                    if (it?.m_shared?.m_name == shared.m_name) n += it.m_stack;
                return n;
            }

            /// <summary>
            /// Holds references to the items present before the craft. Prefix, Postfix and
            /// MadeTemplate share it, and it is cleared at the start and at the end.
            /// </summary>
            static readonly HashSet<ItemDrop.ItemData> before = new HashSet<ItemDrop.ItemData>();

            static void Prefix(InventoryGui __instance, Player player, out int __state)
            {
                // __state carries the count from before the craft into Postfix.
                __state = Count(__instance, player);
                before.Clear();
                var inv = player ? player.GetInventory() : null;
                if (inv != null) foreach (var it in inv.GetAllItems()) if (it != null) before.Add(it);
            }

            static void Postfix(InventoryGui __instance, Player player, int __state)
            {
                // Nothing happens unless the local player's count rose. On that early return,
                // before stays filled until the next Prefix clears it.
                if (player == null || player != Player.m_localPlayer || Count(__instance, player) <= __state) return;
                var shared = __instance.m_craftRecipe?.m_item?.m_itemData?.m_shared;
                var inv = player.GetInventory();
                if (shared == null || inv == null) return;

                // Counts units, not crafts: 10 before and 30 after gives 20.
                var crafted = Count(__instance, player) - __state;

                var bench = __instance.m_craftRecipe?.m_item;
                var extra = 0;

                // For an oil recipe, one chain roll is made per unit crafted, and the results are
                // summed into extra.
                if (bench != null && Brewing.Kind(Utils.GetPrefabName(bench.gameObject)) == BrewKind.Oil)
                {
                    var victualler = Get(Stat.ExtraChance, Subjects.Of(Subject.Oil).Slotted());
                    if (victualler > 0f) for (var i = 0; i < crafted; i++) extra += ChainRolls.Roll(victualler);
                }

                if (crafted > 0)
                {
                    // Rune-carver crafts report the unit count to RuneStats only when something
                    // was made.
                    if (RuneCarverTable.Is(__instance.m_craftRecipe?.m_craftingStation)) RuneStats.Crafted(__instance.m_craftRecipe, crafted);
                }

                // Rune recipes roll their own extra chance once per unit, adding to the same extra
                // total.
                if (bench != null && Runecarver.IsRune(bench.m_itemData))
                {
                    var chance = Get(Stat.ExtraChance, Subjects.Of(Subject.Rune).Slotted());
                    if (chance > 0f) for (var i = 0; i < crafted; i++) extra += ChainRolls.Roll(chance);
                }

                // Only non-food items that have durability get the craft-durability stamp. It goes
                // only on new items that have no stamp yet, so older stacks keep their values.
                if (shared.m_food <= 0f && shared.m_maxDurability > 0f)
                {
                    var handed = StatText.Clamp(Stat.CraftDurabilityPct, CraftAttributes.Durability(shared));
                    if (handed > 0f)
                        foreach (var it in inv.GetAllItems())
                            if (it != null && !before.Contains(it) && it.m_shared != null
                                && it.m_shared.m_name == shared.m_name && it.m_customData != null
                                && Stamped(it, DurKey) <= 0f)
                                it.m_customData[DurKey] = handed.ToString("R", CultureInfo.InvariantCulture);
                }

                // Every new item of the recipe gets affixes and base rolls. It may also gain extra
                // quality levels, and the message is shown once per such item.
                foreach (var it in inv.GetAllItems())
                    if (it != null && !before.Contains(it) && it.m_shared != null && it.m_shared.m_name == shared.m_name)
                    {
                        ItemAffixes.Stamp(it);
                        PassiveTree.Loot.ItemBaseRolls.Stamp(it, newEquipment: true);
                        var boost = CraftAttributes.ExtraLevels(shared);
                        if (boost > 0) { it.m_quality += boost; player.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("ui.craft.extra-level", "Extra level! +{0}"), boost)); }
                    }

                // For ammo, the count is checked again before rolling, and the roll is made once
                // per craft rather than per unit.
                if (CraftAttributes.IsAmmo(shared))
                {
                    var arrows = Get(Stat.FletchExtraChance);
                    var now = Count(__instance, player);
                    // Because one craft yields a bundle, the roll is multiplied by the recipe's
                    // output amount, which is at least 1. For example, a roll of 2 on a recipe
                    // making 20 arrows adds 40.
                    if (arrows > 0f && now - __state > 0) extra += ChainRolls.Roll(arrows) * Mathf.Max(1, __instance.m_craftRecipe.m_amount);
                }

                // All bonus units from oil, runes and ammo are paid out in a single drop, cloned
                // from an item that was actually made.
                if (extra > 0 && bench != null)
                    Gathering.BonusDrop(player, bench.gameObject, null, extra,
                        template: MadeTemplate(__instance, player, inv, shared));

                // Food is handled apart from the other bonuses. It recounts units, rolls the meal
                // chance once per unit, and drops its own bonus batch.
                if (shared.m_food > 0f)
                {
                    var made = Count(__instance, player) - __state;
                    var feast = 0;
                    var food = Get(Stat.ExtraChance, Subjects.Of(Subject.Meal).Slotted());
                    if (food > 0f) for (var i = 0; i < made; i++) feast += ChainRolls.Roll(food);
                    var dish = __instance.m_craftRecipe?.m_item != null ? __instance.m_craftRecipe.m_item.gameObject : null;
                    if (feast > 0 && dish != null)
                        Gathering.BonusDrop(player, dish, null, feast,
                            template: MadeTemplate(__instance, player, inv, shared));
                }

                // Clearing here keeps old item references from being held between crafts.
                before.Clear();
            }

            // The clone handed to bonus drops: the real item the recipe just made, so its stamps and
            // base rolls survive.
            static ItemDrop.ItemData MadeTemplate(InventoryGui gui, Player player, Inventory inv, ItemDrop.ItemData.SharedData shared)
            {
                // Picks the first new item in inventory order. When the crafted units merged into
                // an older stack, nothing counts as new, so it falls back to a freshly built
                // crafted copy.
                foreach (var it in inv.GetAllItems())
                    if (it != null && !before.Contains(it) && it.m_shared != null && it.m_shared.m_name == shared.m_name)
                    {
                        var m = it.Clone();
                        m.m_stack = 1;
                        m.m_equipped = false;
                        return m;
                    }

                return CraftedCopy(gui, player);
            }
        }
        /// <summary>
        /// Adds brew, aging and cooking lines to an item's tooltip, each only when its stamp is
        /// positive.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        static class ItemData_GetTooltip_Brew
        {
            static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                var kind = Brewing.Kind(item); 
                if (kind != BrewKind.None)
                {
                    var power = Brewing.Power(item);
                    // Mead and potion get their own wording, and any other brew kind is described
                    // as oil.
                    var line = kind == BrewKind.Mead ? L.Id("ui.crafting.brewed-mead-strength", "Brewed by a master: +{0}% mead strength")
                               : kind == BrewKind.Potion ? L.Id("ui.crafting.brewed-potion-power", "Brewed by a master: +{0}% potion power")
                               : L.Id("ui.crafting.brewed-oil-strength", "Brewed by a master: +{0}% oil strength");
                    Line(ref __result, power, line);
                }
                Line(ref __result, Brewing.Keep(item), L.Id("ui.crafting.aged-duration", "Aged by a master: +{0}% duration"));
                Line(ref __result, Stamped(item, FoodKey), L.Id("ui.crafting.cooked-nourishment", "Cooked by a master: +{0}% nourishment"));
            }

            // Appends one coloured line showing v as a whole percentage, so 0.25 shows as 25.
            // Values of zero or less add nothing.
            static void Line(ref string tip, float v, string fmt)
            {
                if (v > 0f) tip += "\n<color=#c9dca8>" + string.Format(fmt, Mathf.RoundToInt(v * 100f)) + "</color>";
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new[] { typeof(int) })]
        static class ItemData_GetMaxDurability
        {
            // The flat bonus is applied first and floored at 1, then the percentage multiplier,
            // floored at 0.1. For example, base 200 with flat +20 and pct 0.5 gives 220 × 1.5 =
            // 330, while pct -0.95 still keeps 10%.
            static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (__instance == null) return;
                var pct = DurabilityAffixes.Increased(__instance) + MakersDurability(__instance);
                var flat = DurabilityAffixes.Flat(__instance);
                if (flat != 0f) __result = Mathf.Max(1f, __result + flat);
                if (pct != 0f) __result *= Mathf.Max(0.1f, 1f + pct);
            }
        }

        [HarmonyPatch(typeof(Smelter), "Awake")]
        static class Smelter_Awake
        {
            static void Postfix(Smelter __instance)
            {
                // Registers the smelter's network view with Credit when the object wakes.
                Credit.Listen(__instance.m_nview);
            }
        }

        [HarmonyPatch(typeof(Piece), "SetCreator")]
        static class Piece_SetCreator_Furnace
        {
            /// <summary>
            /// When the local player places a piece, it is stamped with their bonuses at once.
            /// StampFurnace ignores pieces that have no Smelter component.
            /// </summary>
            static void Postfix(Piece __instance, long uid)
            {
                var p = Player.m_localPlayer;
                if (p == null || uid != p.GetPlayerID()) return;
                StampFurnace(__instance.GetComponent<Smelter>(), p);
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        static class Smelter_OnAddOre
        {
            /// <summary>
            /// A successful ore load by the local player always re-stamps the smelter with their
            /// current bonuses.
            /// </summary>
            static void Postfix(Smelter __instance, Humanoid user, bool __result)
            {
                if (!__result || user != Player.m_localPlayer) return;
                StampFurnace(__instance, Player.m_localPlayer);
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        static class Smelter_OnAddFuel
        {
            static void Postfix(Smelter __instance, Humanoid user, bool __result)
            {
                if (!__result || user != Player.m_localPlayer) return;
                // Fuel stamps only when Credit.Known is false, so adding fuel does not take over a
                // smelter someone has already stamped.
                if (Credit.Known(__instance.m_nview)) return;
                StampFurnace(__instance, Player.m_localPlayer);
            }
        }

        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        static class Smelter_UpdateSmelter
        {
            /// <summary>
            /// Refreshes the stamped bonuses, then shortens m_secPerProduct by the smelt bonus
            /// through Borrowed. Bathtubs get no bonus. The finalizer gives the original value
            /// back, so the change lasts only for this update.
            /// </summary>
            static void Prefix(Smelter __instance, out Borrowed __state)
            {
                RefreshFurnace(__instance);
                var bonus = Bathtub(__instance) ? 0f : Credit.Bonus(__instance.m_nview, "smelt");
                __state = Borrowed.Faster(ref __instance.m_secPerProduct, bonus);
                // Marks the smelter whose timer was shortened, so the SetBakeTimer patch acts only
                // during this update.
                sped = bonus > 0f ? __instance : null;
            }

            static void Finalizer(Smelter __instance, Borrowed __state)
            {
                sped = null;
                __state.Give(ref __instance.m_secPerProduct);
            }
        }

        /// <summary>
        /// When the game resets the bake timer to 0 on the sped-up smelter, the time already run
        /// past one product is carried over, capped at one product's time. For example, 25 s stored
        /// against 10 s per product carries 10, not 15.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "SetBakeTimer")]
        static class Smelter_CarryBake
        {
            static void Prefix(Smelter __instance, ref float t)
            {
                if (t != 0f || sped == null || __instance != sped || !__instance.m_nview || !__instance.m_nview.IsValid()) return;
                // Read from the ZDO before SetBakeTimer writes over it.
                var would = __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_bakeTimer, 0f);
                if (would >= __instance.m_secPerProduct)
                    t = Mathf.Min(would - __instance.m_secPerProduct, __instance.m_secPerProduct);
            }
        }

        [HarmonyPatch(typeof(Smelter), "Spawn")]
        static class Smelter_Spawn
        {
            /// <summary>
            /// Adds one bar to the spawned stack when Random.value falls under the stamped bar
            /// bonus. The azurite kiln is excluded. Any exception is logged through LogOnce and the
            /// spawn goes on.
            /// </summary>
            static void Prefix(Smelter __instance, ref int stack)
            {
                try
                {
                    if (AzuriteKiln.Is(__instance)) return;
                    var chance = Credit.Bonus(__instance.m_nview, "bar");
                    if (chance > 0f && UnityEngine.Random.value < chance) stack += 1;
                }
                catch (Exception e) { LogOnce.Say("[Печь]", "лишний слиток: " + e.Message, true); }
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
        static class Smelter_HoverAddOre
        {
            /// <summary>
            /// All three hover texts append the same credit block.
            /// </summary>
            static void Postfix(Smelter __instance, ref string __result)
            {
                __result += FurnaceCredit(__instance);
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
        static class Smelter_HoverAddFuel
        {
            static void Postfix(Smelter __instance, ref string __result)
            {
                __result += FurnaceCredit(__instance);
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnHoverEmptyOre")]
        static class Smelter_HoverEmpty
        {
            static void Postfix(Smelter __instance, ref string __result)
            {
                __result += FurnaceCredit(__instance);
            }
        }

        /// <summary>
        /// Set only inside UpdateSmelter, between its prefix and its finalizer.
        /// </summary>
        static Smelter sped;

        /// <summary>
        /// Matched by a case-insensitive search of the prefab name; these smelters are never
        /// credited or sped up.
        /// </summary>
        static bool Bathtub(Smelter s) => s != null && Utils.GetPrefabName(s.gameObject).ToLowerInvariant().Contains("bathtub");

        /// <summary>
        /// Reads the extra-bar chance for the smelter's subject, which is the kiln or a regular
        /// smelter.
        /// </summary>
        static float ExtraOf(Smelter furnace)
        {
            return Get(Stat.ExtraChance, Subjects.Of(AzuriteKiln.Is(furnace) ? Subject.AzuriteKiln : Subject.Smelter).Slotted());
        }

        /// <summary>
        /// A spinning wheel stores spin speed and thread chance under the same smelt and bar keys,
        /// so the readers above treat every kind of smelter alike.
        /// </summary>
        static void StampFurnace(Smelter furnace, Player by)
        {
            if (furnace == null || by == null || Bathtub(furnace)) return;
            if (CraftAttributes.IsSpinningWheel(furnace))
                Credit.Stamp(furnace.m_nview, by, ("smelt", Get(Stat.SpinSpeedPct)), ("bar", Get(Stat.ThreadExtraChance)));
            else
                Credit.Stamp(furnace.m_nview, by,
                    ("smelt", StatText.Clamp(Stat.SmeltSpeedPct, Get(Stat.SmeltSpeedPct))),
                    ("bar", ExtraOf(furnace)));
        }

        static void RefreshFurnace(Smelter furnace)
        {
            // Only a smelter that Credit.Mine reports for this player is refreshed, so one
            // player's stats never overwrite another's.
            if (furnace == null || Bathtub(furnace) || !Credit.Mine(furnace.m_nview)) return;
            if (CraftAttributes.IsSpinningWheel(furnace))
                Credit.Refresh(furnace.m_nview, ("smelt", Get(Stat.SpinSpeedPct)), ("bar", Get(Stat.ThreadExtraChance)));
            else
                Credit.Refresh(furnace.m_nview,
                    ("smelt", StatText.Clamp(Stat.SmeltSpeedPct, Get(Stat.SmeltSpeedPct))),
                    ("bar", ExtraOf(furnace)));
        }

        static string FurnaceCredit(Smelter furnace)
        {
            if (Bathtub(furnace)) return "";
            // Refreshing before describing makes the hover text show the current stats.
            RefreshFurnace(furnace);
            return Credit.Describe(furnace.m_nview, "credit.stoked", "Stoked by",
                ("credit.smelt-speed", "Smelting speed", "smelt", true),
                ("credit.extra-bar", "Chance of an extra bar", "bar", true));
        }

        [HarmonyPatch(typeof(CookingStation), "Awake")]
        static class CookingStation_Awake
        {
            /// <summary>
            /// Replaces the add-food switch hover so it shows the station text plus the forge or
            /// cook credit line.
            /// </summary>
            static void Postfix(CookingStation __instance)
            {
                Credit.Listen(__instance.m_nview);
                var sw = __instance.m_addFoodSwitch;
                if (sw == null) return;
                sw.m_onHover = () => Localization.instance.Localize(__instance.HoverText()) + (IsForge(__instance) ? ForgeLine(__instance) : CookLine(__instance));
            }
        }

        [HarmonyPatch(typeof(CookingStation), "CookItem")]
        static class CookingStation_AddItem
        {
            /// <summary>
            /// Runs after CookItem; a successful add by the local player stamps forge or cook
            /// bonuses depending on the station kind.
            /// </summary>
            static void Postfix(CookingStation __instance, Humanoid user, bool __result)
            {
                if (!__result || user != Player.m_localPlayer) return;
                Credit.Stamp(__instance.m_nview, Player.m_localPlayer, IsForge(__instance) ? SmithBonuses() : CookBonuses());
            }
        }

        [HarmonyPatch(typeof(CookingStation), "GetHoverText")]
        static class CookingStation_Hover
        {
            static void Postfix(CookingStation __instance, ref string __result)
            {
                __result += IsForge(__instance) ? ForgeLine(__instance) : CookLine(__instance);
            }
        }

        /// <summary>
        /// Cached per prefab name, so the first instance of a prefab decides for every later one.
        /// </summary>
        static readonly Dictionary<string, bool> forges = new Dictionary<string, bool>();

        /// <summary>
        /// A station counts as a forge when any of its conversions outputs equipment.
        /// </summary>
        internal static bool IsForge(CookingStation c)
        {
            if (c == null || c.m_conversion == null) return false;
            var prefab = Utils.GetPrefabName(c.gameObject);
            if (forges.TryGetValue(prefab, out var known)) return known;
            var made = false;
            foreach (var conv in c.m_conversion)
                if (conv?.m_to != null && CraftEquipment.IsEquipment(conv.m_to.m_itemData.m_shared)) { made = true; break; }
            return forges[prefab] = made;
        }

        /// <summary>
        /// For cooking stations, the prefix can turn off overcooking and divide each conversion's
        /// cook time by 1 + bonus; the postfix puts both back. For example, a bonus of 0.25 turns
        /// 20 s into 16 s. Forges only get refreshed.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        static class CookingStation_UpdateCooking
        {
            static bool savedOvercook;
            static float[] savedTimes;

            static void Prefix(CookingStation __instance)
            {
                savedOvercook = __instance.m_canOvercookItems;
                savedTimes = null;
                if (IsForge(__instance))
                {
                    Credit.Refresh(__instance.m_nview, SmithBonuses());
                    return;
                }

                Credit.Refresh(__instance.m_nview, CookBonuses());
                if (Credit.Bonus(__instance.m_nview, "nochar") > 0f) __instance.m_canOvercookItems = false;
                var quicken = Credit.Bonus(__instance.m_nview, "cook");
                if (quicken <= 0f || __instance.m_conversion == null) return;
                // Original times are kept per index so the postfix can restore them in the same
                // order.
                savedTimes = new float[__instance.m_conversion.Count];
                for (var i = 0; i < __instance.m_conversion.Count; i++)
                {
                    savedTimes[i] = __instance.m_conversion[i].m_cookTime;
                    __instance.m_conversion[i].m_cookTime /= 1f + quicken;
                }
            }

            static void Postfix(CookingStation __instance)
            {
                __instance.m_canOvercookItems = savedOvercook;
                if (savedTimes == null) return;
                for (var i = 0; i < savedTimes.Length && i < __instance.m_conversion.Count; i++)
                    __instance.m_conversion[i].m_cookTime = savedTimes[i];
                savedTimes = null;
            }
        }

        /// <summary>
        /// Cooking context read by StampCooked. SpawnItem and StampFrom set it, and it is put back
        /// afterwards.
        /// </summary>
        static float cookedFood, cookedDur, cookedFresh;
        static string cookedBy;
        static long cookedById;

        /// <summary>
        /// Set only during a forge's SpawnItem, so the forged OnCreateNew patch can stamp the
        /// equipment it spawns.
        /// </summary>
        static bool forged;
        static float forgedDamage, forgedArmour, forgedDur;

        /// <summary>
        /// Damage is the smith-equipment damage stat plus a tunable bonus when BalancedBlade is
        /// positive. Durability sums the general and weapon craft-durability stats and then clamps
        /// the total.
        /// </summary>
        static (string, float)[] SmithBonuses()
        {
            var s = Progress.Current?.Stats;
            var damage = (s?.Get(Stat.DamagePct, Subjects.Of(Subject.SmithEquipment).Slotted()) ?? 0f)
                       + (s?.Get(Stat.BalancedBlade) > 0f ? Tunables.Of("balanced.damage") : 0f);
            var armour = s?.Get(Stat.ArmorPct, Subjects.Of(Subject.SmithEquipment).Slotted()) ?? 0f;
            var dura = StatText.Clamp(Stat.CraftDurabilityPct,
                Get(Stat.CraftDurabilityPct) + Get(Stat.WeaponCraftDurabilityPct));
            return new[] { ("smith.damage", damage), ("smith.armour", armour), ("smith.dur", dura) };
        }

        /// <summary>
        /// Hover block listing the credited forger's damage, armour and durability bonuses.
        /// </summary>
        static string ForgeLine(CookingStation station)
            => Credit.Describe(station.m_nview, "credit.forged-by", "Forged by",
                ("credit.smith-damage", "Weapon damage", "smith.damage", true),
                ("credit.smith-armour", "Armour", "smith.armour", true),
                ("credit.smith-durability", "Durability", "smith.dur", true));

        /// <summary>
        /// The keys here are read back by UpdateCooking, SpawnItem and StampFrom through
        /// Credit.Bonus.
        /// </summary>
        static (string, float)[] CookBonuses()
        {
            return new[]
            {
                ("cook", StatText.Clamp(Stat.CookSpeedPct, Get(Stat.CookSpeedPct))),
                ("food", StatText.Clamp(Stat.FoodCraftPct, Get(Stat.FoodCraftPct))),
                ("nochar", Get(Stat.NoOvercook)),
                ("extra", Get(Stat.ExtraChance, Subjects.Of(Subject.Meal).Slotted())),
                ("fooddur", Get(Stat.FoodCraftDurationPct)),
                ("fresh", Get(Stat.FoodCraftNoDecay)),
            };
        }

        /// <summary>
        /// Hover block listing the credited cook's speed, nourishment and extra-food bonuses.
        /// </summary>
        static string CookLine(CookingStation station)
            => Credit.Describe(station.m_nview, "credit.cooked-by", "Cooked by",
                ("credit.cook-speed", "Cooking speed", "cook", true),
                ("credit.nourishment", "Nourishment", "food", true),
                ("credit.extra-food", "Chance of extra food", "extra", true));

        [HarmonyPatch(typeof(CookingStation), "SpawnItem")]
        static class CookingStation_SpawnItem
        {
            static void Prefix(CookingStation __instance, out float __state)
            {
                // __state keeps only the old nourishment value; the finalizer zeroes the other
                // context fields instead of restoring them.
                __state = cookedFood;
                forged = IsForge(__instance);
                if (forged)
                {
                    forgedDamage = Credit.Bonus(__instance.m_nview, "smith.damage");
                    forgedArmour = Credit.Bonus(__instance.m_nview, "smith.armour");
                    forgedDur = Credit.Bonus(__instance.m_nview, "smith.dur");
                    cookedBy = Credit.By(__instance.m_nview);
                    cookedById = Credit.Id(__instance.m_nview);
                    return;
                }
                cookedFood = Credit.Bonus(__instance.m_nview, "food");
                cookedDur = Credit.Bonus(__instance.m_nview, "fooddur");
                cookedFresh = Credit.Bonus(__instance.m_nview, "fresh");
                cookedBy = Credit.By(__instance.m_nview);
                cookedById = Credit.Id(__instance.m_nview);
            }

            /// <summary>
            /// Returning __exception unchanged lets any error propagate after the context is
            /// cleared.
            /// </summary>
            static Exception Finalizer(Exception __exception, float __state)
            {
                cookedFood = __state;
                cookedDur = cookedFresh = 0f;
                cookedBy = null;
                cookedById = 0;
                forged = false;
                forgedDamage = forgedArmour = forgedDur = 0f;
                return __exception;
            }

            /// <summary>
            /// Because Harmony runs postfixes before finalizers, the cooked context is still set
            /// here. Near the player, the bonus comes as a stamped template through BonusDrop.
            /// Farther away, plain prefabs spawn above the point and are stamped by the cooked
            /// OnCreateNew patch.
            /// </summary>
            static void Postfix(CookingStation __instance, string name, Vector3 userPoint)
            {
                if (forged) return;
                var extra = Credit.Bonus(__instance.m_nview, "extra");
                if (extra <= 0f) return;
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_food <= 0f) return;
                var bonus = ChainRolls.Roll(extra);
                if (bonus <= 0) return;
                var player = Player.m_localPlayer;
                if (player != null && Vector3.Distance(player.transform.position, userPoint) < 4f)
                {
                    var stamped = drop.m_itemData.Clone();
                    StampCooked(stamped);
                    Gathering.BonusDrop(player, prefab, null, bonus, template: stamped);
                    return;
                }
                for (var i = 0; i < bonus; i++)
                    ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(prefab, userPoint + Vector3.up * 0.5f, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f)).GetComponent<ItemDrop>(), false);
            }
        }

        /// <summary>
        /// Credits the local sender when an RPC actually filled another slot, judged by the number
        /// of filled slots before and after.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "RPC_AddItem")]
        static class CookingStation_RpcAdd_Credit
        {
            static void Prefix(CookingStation __instance, out int __state) => __state = Filled(__instance);

            static void Postfix(CookingStation __instance, long sender, int __state)
            {
                var p = Player.m_localPlayer;
                // Applies only when the RPC came from this client's own session.
                if (p == null || ZDOMan.instance == null || sender != ZDOMan.GetSessionID()) return;
                if (Filled(__instance) <= __state) return;
                Credit.Stamp(__instance.m_nview, p, IsForge(__instance) ? SmithBonuses() : CookBonuses());
            }

            /// <summary>
            /// Counts slots whose ZDO string "slot" + index is non-empty; an invalid view or no
            /// slots counts as 0.
            /// </summary>
            static int Filled(CookingStation c)
            {
                var zdo = c && c.m_nview && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
                if (zdo == null || c.m_slots == null) return 0;
                var n = 0;
                for (var i = 0; i < c.m_slots.Length; i++)
                    if (!string.IsNullOrEmpty(zdo.GetString("slot" + i, ""))) n++;
                return n;
            }
        }

        /// <summary>
        /// Swaps the station's bonuses into the cooking context, stamps the item, and restores the
        /// previous context in a finally block, so a surrounding SpawnItem keeps its own values.
        /// </summary>
        static void StampFrom(CookingStation station, ItemDrop.ItemData item)
        {
            var food = cookedFood;
            var dur = cookedDur;
            var fresh = cookedFresh;
            var by = cookedBy;
            var byId = cookedById;
            try
            {
                cookedFood = Credit.Bonus(station.m_nview, "food");
                cookedDur = Credit.Bonus(station.m_nview, "fooddur");
                cookedFresh = Credit.Bonus(station.m_nview, "fresh");
                cookedBy = Credit.By(station.m_nview);
                cookedById = Credit.Id(station.m_nview);
                StampCooked(item);
            }
            finally
            {
                cookedFood = food;
                cookedDur = dur;
                cookedFresh = fresh;
                cookedBy = by;
                cookedById = byId;
            }
        }

        /// <summary>
        /// Stamps only food. Put never lowers a value, and the cook is credited only when the item
        /// has no crafter yet.
        /// </summary>
        static void StampCooked(ItemDrop.ItemData item)
        {
            void Put(string key, float v)
            {
                // An existing 0.2 is kept against a new 0.1, while a new 0.3 replaces it.
                if (v <= 0f || Stamped(item, key) >= v) return;
                item.m_customData[key] = v.ToString("R", CultureInfo.InvariantCulture);
            }
            if (item?.m_shared == null || item.m_shared.m_food <= 0f) return;
            Put(FoodKey, cookedFood);
            Put(FoodDurKey, cookedDur);
            Put(FreshKey, cookedFresh);
            if (cookedById != 0 && !string.IsNullOrEmpty(cookedBy) && item.m_crafterID == 0)
            {
                item.m_crafterName = cookedBy;
                item.m_crafterID = cookedById;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "OnCreateNew", new[] { typeof(ItemDrop), typeof(bool) })]
        static class ItemDrop_OnCreateNew_Forged
        {
            // Stamps forged bonuses onto equipment spawned while a forge's SpawnItem is running,
            // and credits the smith when the item has no crafter yet.
            static void Postfix(ItemDrop item)
            {
                if (!forged || item?.m_itemData?.m_shared == null || !CraftEquipment.IsEquipment(item.m_itemData.m_shared)) return;
                ItemAffixes.StampForged(item.m_itemData, forgedDamage, forgedArmour, forgedDur);
                if (cookedById != 0 && !string.IsNullOrEmpty(cookedBy) && item.m_itemData.m_crafterID == 0)
                {
                    item.m_itemData.m_crafterID = cookedById;
                    item.m_itemData.m_crafterName = cookedBy;
                }
            }
        }

        /// <summary>
        /// Carry a done-item sighting from IsItemDone to an AddItem by name in the same frame, and
        /// the item that add produced back out.
        /// </summary>
        static CookingStation doneAt;
        static string doneName;
        static int doneFrame = -1;
        static CookingStation bornFrom;
        static ItemDrop.ItemData bornStamped;
        internal static ItemDrop.ItemData LastBornStamped => bornStamped;

        [HarmonyPatch(typeof(CookingStation), "IsItemDone")]
        static class CookingStation_IsItemDone_Seen
        {
            /// <summary>
            /// Records only real finished items from credited cooking stations, skipping overcooked
            /// output and forges.
            /// </summary>
            static void Postfix(CookingStation __instance, string itemName, bool __result)
            {
                if (!__result || string.IsNullOrEmpty(itemName) || IsForge(__instance)) return;
                if (__instance.m_overCookedItem != null && itemName == __instance.m_overCookedItem.name) return;
                if (!Credit.Known(__instance.m_nview)) return;
                doneAt = __instance;
                doneName = itemName;
                doneFrame = Time.frameCount;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
        static class Inventory_AddByName_Cooked
        {
            // Links the add to a station only when that same name was seen done in this frame. The
            // previous link is saved so that nested adds can restore it.
            static void Prefix(string name, out CookingStation __state)
            {
                __state = bornFrom;
                bornStamped = null;
                if (doneFrame == Time.frameCount && doneAt != null && name == doneName) bornFrom = doneAt;
            }

            // Only the outermost add, which has no saved station, pays the extra roll. It clones
            // the item the inner AddItem patch stamped; if nothing was stamped, nothing extra is
            // given.
            static void Postfix(Inventory __instance, string name, CookingStation __state)
            {
                var made = bornFrom;
                var stamped = bornStamped;
                bornFrom = __state;
                if (made == null || stamped == null || __state != null) return;
                var more = ChainRolls.Roll(Credit.Bonus(made.m_nview, "extra"));
                if (more <= 0) return;
                var extra = stamped.Clone();
                extra.m_stack = more;
                if (__instance.CanAddItem(extra))
                    __instance.AddItem(extra);
                else
                    // Full bags don't lose the bonus food; it lands at the station.
                    ItemDrop.DropItem(extra, more, made.transform.position + Vector3.up, Quaternion.identity);
            }

            // Restores the link even when AddItem throws.
            static void Finalizer(CookingStation __state) { bornFrom = __state; }
        }

        /// <summary>
        /// Catches the ItemData overloads that the add-by-name call reaches, and stamps the food
        /// while the station link is set.
        /// </summary>
        [HarmonyPatch]
        static class Inventory_AddItem_Born
        {
            static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) });
                yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) });
            }

            /// <summary>
            /// Priority 1100 is above Harmony's named First level (800), so this prefix runs ahead
            /// of the others on these methods.
            /// </summary>
            [HarmonyPriority(1100)]
            static void Prefix(ItemDrop.ItemData __0)
            {
                // Skips non-food items and items that already carry a nourishment stamp.
                if (bornFrom == null || __0?.m_shared == null || __0.m_shared.m_food <= 0f || Stamped(__0, FoodKey) > 0f) return;
                StampFrom(bornFrom, __0);
                bornStamped = __0;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "OnCreateNew", new[] { typeof(ItemDrop), typeof(bool) })]
        static class ItemDrop_OnCreateNew_Cooked
        {
            // Stamps every newly created drop with the current cooking context. StampCooked writes
            // only positive values and a non-zero cook ID.
            static void Postfix(ItemDrop item) { StampCooked(item?.m_itemData); }
        }
        /// <summary>
        /// While the status is read, it divides the fermentation duration by 1 + the ferment bonus
        /// and then restores it. For example, 2400 s with a bonus of 0.5 reads as 1600 s.
        /// </summary>
        [HarmonyPatch(typeof(Fermenter), "GetStatus")]
        static class Fermenter_Status
        {
            static float saved;
            static int depth;

            static void Prefix(Fermenter __instance)
            {
                // The depth counter makes only the outermost call save and shorten the duration,
                // so re-entrant calls don't shorten it twice.
                if (depth++ > 0) return;
                saved = __instance.m_fermentationDuration;
                var ferment = Credit.Bonus(__instance.m_nview, "ferment");
                if (ferment > 0f) __instance.m_fermentationDuration /= 1f + ferment;
            }

            static void Postfix(Fermenter __instance)
            {
                if (--depth > 0) return;
                __instance.m_fermentationDuration = saved;
            }

            static Exception Finalizer(Exception __exception)
            {
                // Resets depth after a call that threw, so a failure cannot leave the counter
                // stuck above zero.
                depth = 0;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Fermenter), "SlowUpdate")]
        static class Fermenter_SlowUpdate
        {
            /// <summary>
            /// Refreshes the barrel's brewing state before each slow update.
            /// </summary>
            static void Prefix(Fermenter __instance) { Brewing.RefreshBarrel(__instance); }
        }
    }
}
