using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class CraftAttributes
    {
        private static StatSet S => Progress.Current?.Stats;
        private static float G(Stat s) => S?.Get(s) ?? 0f;

        private static Piece placedPiece;
        private static int placedFrame = -1;

        public static bool NearOwnShip;
        private static float shipCheck;

        public static bool IsWeapon(ItemDrop.ItemData.SharedData sh) =>
            sh != null &&
            (sh.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
             sh.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
             sh.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
             sh.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);

        public static bool IsArmor(ItemDrop.ItemData.SharedData sh) =>
            sh != null &&
            (sh.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
             sh.m_itemType == ItemDrop.ItemData.ItemType.Helmet ||
             sh.m_itemType == ItemDrop.ItemData.ItemType.Shoulder ||
             sh.m_itemType == ItemDrop.ItemData.ItemType.Chest ||
             sh.m_itemType == ItemDrop.ItemData.ItemType.Legs ||
             sh.m_itemType == ItemDrop.ItemData.ItemType.Hands);

        public static bool IsEquipment(ItemDrop.ItemData.SharedData sh) =>
            sh != null && (IsWeapon(sh) || IsArmor(sh) ||
                           sh.m_itemType == ItemDrop.ItemData.ItemType.Torch ||
                           sh.m_itemType == ItemDrop.ItemData.ItemType.Utility ||
                           sh.m_itemType == ItemDrop.ItemData.ItemType.Tool ||
                           sh.m_itemType == ItemDrop.ItemData.ItemType.Trinket);

        public static bool IsAmmo(ItemDrop.ItemData.SharedData sh) =>
            sh != null && (sh.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                           sh.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable);

        private static bool Has(Stat s) => S?.Has(s) ?? false;

        // Would these chests do anything? Lets the caller check before paying
        // for a scan of the chests around it.
        public static bool AnyChests =>
            Has(Stat.CraftFromChests) || Has(Stat.ChestsBuilding) || Has(Stat.ChestsWeapons) ||
            Has(Stat.ChestsArmor) || Has(Stat.ChestsAmmo) || Has(Stat.ChestsCooking) || Has(Stat.ChestsBrewing);

        // A placed piece counts as building unless it is a plant.
        public static bool ChestsFor(Piece piece) =>
            piece != null && (Has(Stat.CraftFromChests) ||
                              (Has(Stat.ChestsBuilding) && piece.GetComponent<Plant>() == null));

        // Equipment goes by the equipment chests; anything else by the supply
        // chests, then by the station the recipe is made at.
        public static bool ChestsFor(Recipe r)
        {
            if (r == null) return false;
            if (Has(Stat.CraftFromChests)) return true;
            var sh = r.m_item?.m_itemData?.m_shared;
            if (sh == null) return false;
            // Equipment never falls through to the supply chests or the station checks; it depends
            // only on the weapon and armor perks.
            if (IsEquipment(sh)) return EquipmentChests;
            if (SupplyChests) return true;

            string station = r.m_craftingStation != null ? r.m_craftingStation.m_name : "";
            // Something that is not equipment but is made at a forge still counts as equipment
            // work for the chests.
            if ((station == "$piece_forge" || station == "$piece_blackforge") && EquipmentChests) return true;
            return (station == "$piece_workbench" || station == "$piece_stonecutter") && Has(Stat.ChestsBuilding);
        }

        private static bool EquipmentChests => Has(Stat.ChestsWeapons) || Has(Stat.ChestsArmor);
        private static bool SupplyChests => Has(Stat.ChestsAmmo) || Has(Stat.ChestsCooking) || Has(Stat.ChestsBrewing);

        // Repairing has no recipe to ask about, so any chest perk but the
        // building one lets it use the chests.
        public static bool ChestsForRepair =>
            Has(Stat.CraftFromChests) || EquipmentChests || SupplyChests;

        // The recipe being shown when the station is open, what is being
        // placed when placing, and the piece in hand as a fallback.
        public static bool ChestsNow(Player p, bool? crafting = null)
        {
            if (p == null) return false;
            if (Has(Stat.CraftFromChests)) return true;

            // A piece placed this very frame takes precedence over the open station, so building
            // is never judged by a recipe left showing.
            if (placing != null) return ChestsFor(placing);

            var gui = InventoryGui.instance;
            // An explicit crafting flag from the caller overrides the guess made from the crafting
            // state and the visible inventory window.
            if (crafting ?? (Crafting.crafting || (gui != null && InventoryGui.IsVisible())))
            {
                // The recipe actually being crafted comes first; the one only selected in the list
                // is the fallback.
                return gui != null ? ChestsFor(gui.m_craftRecipe ?? gui.m_selectedRecipe.Recipe) : false;
            }

            return ChestsFor(p.GetSelectedPiece());
        }

        /// <summary>
        /// Placement is noticed only within the frame the piece was placed in; on any other frame
        /// this is null, so a recorded piece never leaks into later crafting or placing decisions.
        /// </summary>
        private static Piece placing => placedFrame == Time.frameCount ? placedPiece : null;

        // The chance to keep the materials depends on what is being made:
        // the piece being placed, or else the recipe open at the station.
        public static float SaveChance()
        {
            StatSet s = S;
            if (s == null) return 0f;

            if (placing != null)
            {
                // A ship is checked before a plant, and anything else placed counts as building.
                if (placing.GetComponent<Ship>() != null) return s.Get(Stat.ShipSaveChance);
                if (placing.GetComponent<Plant>() != null) return s.Get(Stat.SeedSaveChance);
                return s.Get(Stat.BuildSaveChance);
            }

            var item = InventoryGui.instance?.m_craftRecipe?.m_item;
            var sh = item?.m_itemData?.m_shared;
            if (sh == null) return 0f;

            var brewKind = Brewing.Kind(Utils.GetPrefabName(item.gameObject), null);
            // Mead and oil are checked before ammo and food, so a brew that also has food value
            // still uses the brewing chance.
            if (brewKind == BrewKind.Mead || brewKind == BrewKind.Oil) return s.Get(Stat.BrewSaveChance);
            if (IsAmmo(sh)) return s.Get(Stat.FletchSaveChance);
            if (sh.m_food > 0f) return s.Get(Stat.CookSaveChance);

            // Equipment may count as the work of more than one trade; the
            // best of their chances is used.
            var rec = InventoryGui.instance.m_craftRecipe;
            float smith = CraftEquipment.Has(rec, "smith") ? s.Get(Stat.WeaponSaveChance) : 0f;
            float armor = CraftEquipment.Has(rec, "armorer") ? s.Get(Stat.ArmorSaveChance) : 0f;
            float build = CraftEquipment.Has(rec, "builder") ? s.Get(Stat.BuildSaveChance) : 0f;
            // Taking the largest instead of the sum keeps the chance no higher than the best
            // single trade: 0.2, 0.1 and 0 give 0.2.
            return Mathf.Max(smith, Mathf.Max(armor, build));
        }

        // Durability bonus of a crafted item: the general one plus those of
        // the trades it counts as.
        public static float Durability(ItemDrop.ItemData.SharedData sh) =>
            G(Stat.CraftDurabilityPct) +
            (CraftEquipment.Has(sh, "smith") ? G(Stat.WeaponCraftDurabilityPct) : 0f) +
            (CraftEquipment.Has(sh, "armorer") ? G(Stat.ArmorCraftDurabilityPct) : 0f) +
            (CraftEquipment.Has(sh, "builder") ? G(Stat.BuildDurabilityPct) : 0f);

        public static int ExtraLevels(ItemDrop.ItemData.SharedData sh)
        {
            float chance = ExtraLevelChanceOf(sh);
            // A chance of zero or less never rolls, so an item outside both trades never gains
            // levels.
            return chance <= 0f ? 0 : ChainRolls.Roll(chance);
        }

        /// <summary>
        /// The chances add, so an item counted as both smith and armorer work has the two chances
        /// summed before the roll.
        /// </summary>
        public static float ExtraLevelChanceOf(ItemDrop.ItemData.SharedData sh) =>
            (CraftEquipment.Has(sh, "smith") ? G(Stat.ExtraLevelChance) : 0f) +
            (CraftEquipment.Has(sh, "armorer") ? G(Stat.ArmorExtraLevelChance) : 0f);

        // The spinning wheel is a smelter too, so it is told apart by its
        // prefab name.
        public static bool IsSpinningWheel(Smelter s) =>
            s != null && Utils.GetPrefabName(s.gameObject).ToLowerInvariant().Contains("spinningwheel");

        // The prefab's own name where it can be got at, otherwise the shared
        // name without its translation prefix.
        private static string NameOf(ItemDrop.ItemData it) =>
            it?.m_dropPrefab != null ? Utils.GetPrefabName(it.m_dropPrefab)
                : it?.m_shared?.m_name?.Replace("$item_", "") ?? "";

        private static bool IsGame(string n, ItemDrop.ItemData it) => GameItems.Is(n);

        private static System.ValueTuple<string, float>[] ShipBonuses() =>
            new[] { ("shipspeed", G(Stat.BuiltShipSpeedPct)), ("shiphandle", G(Stat.BuiltShipHandlingPct)) };

        public static float ShipSpeed(Ship ship)
        {
            if (ship == null) return 0f;
            // Only the owner of the ship refreshes its credited bonuses; every other client just
            // reads what was stored.
            if (Credit.Mine(ship.m_nview)) Credit.Refresh(ship.m_nview, ShipBonuses());
            // Negative credited values are floored at zero, so a ship is never slowed by this
            // bonus.
            return Mathf.Max(0f, Credit.Bonus(ship.m_nview, "shipspeed"));
        }

        public static float ShipHandling(Ship ship)
        {
            if (ship == null) return 0f;
            return Mathf.Max(0f, Credit.Bonus(ship.m_nview, "shiphandle"));
        }

        // Only wind from behind helps, scaled by how straight behind the
        // ship it blows.
        public static float Tailwind(Ship ship, StatSet s)
        {
            float pct = s.Get(Stat.TailwindPct);
            if (pct <= 0f || ship == null || EnvMan.instance == null) return 0f;
            // The dot product of two unit vectors lies between -1 and 1: wind straight behind
            // gives 1, wind from the side gives 0, and wind from ahead gives nothing.
            float inWind = Vector3.Dot(ship.transform.forward, EnvMan.instance.GetWindDir());
            return inWind > 0f ? pct * inWind : 0f;
        }

        // Marks a chest whose contents were already rolled, so it is rolled
        // only once.
        private const string ChestKey = "pt.chestq";

        // World-made chests: each stack gets one roll for extra quantity, the
        // first time the chest is opened by its owner.
        internal static void ChestMore(Container __instance)
        {
            // Only the owner of the chest's network object writes the rolled flag and changes the
            // contents, so two clients never roll the same chest.
            if (__instance?.m_nview == null || !__instance.m_nview.IsOwner()) return;
            var zdo = __instance.m_nview.GetZDO();
            if (zdo == null || zdo.GetBool(ChestKey)) return;
            if (!WorldChests.IsWorld(__instance)) return;            // not this kind of chest at all
            if (__instance.m_defaultItems == null || __instance.m_defaultItems.m_drops.Count == 0) return;
            // The flag is set before anything is added, so the chest stays rolled even when the
            // perk is zero and adds nothing.
            zdo.Set(ChestKey, true);
            BossFragments.InChest(__instance.GetInventory());
            float pct = G(Stat.ChestQuantityPct);
            if (pct <= 0f) return;

            Inventory inv = __instance.GetInventory();
            int added = 0;
            // The loop walks a copy because adding clones changes the inventory's item list while
            // it is being walked.
            foreach (ItemDrop.ItemData d in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                // Items that cannot stack are skipped, so tools and gear are never copied.
                if (d?.m_dropPrefab == null || d.m_shared.m_maxStackSize <= 1) continue;

                int extra = ItemQuantity.Extra(d.m_stack, pct, UnityEngine.Random.value);
                while (extra > 0)
                {
                    // Extra is split into piles no larger than one full stack; for instance 130
                    // extra of a 50-stack item becomes 50, 50 and 30.
                    int stack = Mathf.Min(extra, Mathf.Max(1, d.m_shared.m_maxStackSize));
                    var c = d.Clone();
                    c.m_stack = stack;
                    // A pile the chest cannot hold is dropped just above it, so the bonus is never
                    // lost.
                    if (!inv.CanAddItem(c) || !inv.AddItem(c))
                        ItemDrop.DropItem(c, c.m_stack, __instance.transform.position + Vector3.up, Quaternion.identity);
                    // Dropped piles count toward the total in the message as well.
                    added += stack;
                    extra -= stack;
                }
            }
            if (added > 0)
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    string.Format(L.Id("ui.craft.chest-more", "The chest held more: +{0}"), added));
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class Player_PlacePiece
        {
            private static void Prefix(Piece piece)
            {
                // Recorded before the game places the piece, so the resource spending that follows
                // within the same frame can tell what is being placed.
                placedPiece = piece;
                placedFrame = Time.frameCount;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class Player_ConsumeResources_Place
        {
            // The decision is made before the requirements are spent, while
            // the placed piece is still the thing in the world to look at,
            // and the refund waits until they actually were.
            private static void Prefix(Player __instance, out bool __state)
            {
                __state = false;
                // Only the local player's own placement rolls, and placing a ship crate is left
                // out; with no piece placed this frame there is nothing to save for.
                if (placing == null || __instance != Player.m_localPlayer || ShipCrate.Placing(__instance)) return;
                // Clamped so a summed chance above 1 saves every time and a negative one never
                // does.
                float chance = Mathf.Clamp01(SaveChance());
                if (chance <= 0f) return;
                // A single roll per placement: with a chance of 0.25, about one placement in four
                // gets its materials back.
                __state = UnityEngine.Random.value < chance;
            }

            private static void Finalizer(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier, bool __state)
            {
                // The refund follows only a successful roll, and it runs in a finalizer so it
                // still happens even where the original method throws.
                if (!__state) return;
                // Given back after the requirements were really taken, so the inventory ends where
                // it began instead of being credited twice.
                Crafting.GiveBack(__instance, requirements, qualityLevel, multiplier, false);
                BuildingEconomy.MarkFree();
                if (Plugin.NotifyCraft.Value) __instance.Message(MessageHud.MessageType.Center, L.Id("ui.crafting.materials-saved", "Materials saved!"));
            }
        }

        // State carried from Prefix to Postfix for the upgrade-quality roll.
        // Holds a reference (not an index) into the inventory at Prefix-capture
        // time so the Postfix can re-resolve the exact item that was upgraded,
        // even if other items moved into or out of the same inventory between
        // the two callbacks.
        private sealed class Upgrade
        {
            public ItemDrop.ItemData Item;
            public int Quality;                 // quality level before upgrade
            public Vector2i Pos;                // grid position before upgrade
            public string Name;                 // shared item name, for last-ditch match
            public Dictionary<string, string> Data;         // custom data before upgrade
            public HashSet<ItemDrop.ItemData> Before;       // items in the inventory before upgrade
        }

        // Upgrading to a higher quality can roll extra levels through ExtraLevelChance.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        private static class InventoryGui_DoCrafting_Upgrade
        {
            private static void Prefix(InventoryGui __instance, Player player, out Upgrade __state)
            {
                var upgrading = __instance.m_craftUpgradeItem;
                // With no item being upgraded the state stays null and the postfix does nothing,
                // so plain crafting never goes through this path.
                __state = upgrading == null ? null : new Upgrade
                {
                    Item = upgrading,
                    Quality = upgrading.m_quality,
                    Pos = upgrading.m_gridPos,
                    Name = upgrading.m_shared?.m_name,
                    Data = upgrading.m_customData != null ? new Dictionary<string, string>(upgrading.m_customData) : null,
                    Before = player?.GetInventory() != null ? new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems()) : null
                };
            }

            // Three resolution paths, in priority order:
            //   1. ReferenceEquals(item) — item is still in the inventory object graph (the common
            //      case: the item never moved within this frame).
            //   2. Grid position match — the grid cell still holds an item with the right shared
            //      name and a higher quality.
            //   3. Name scan — any item that was not there before, with matching name and higher
            //      quality.
            private static ItemDrop.ItemData Upgraded(Inventory inv, Upgrade st)
            {
                if (inv == null) return null;
                // Same object found and its quality rose, which is the usual case.
                if (inv.ContainsItem(st.Item) && st.Item.m_quality > st.Quality) return st.Item;

                var byPos = inv.GetItemAt(st.Pos.x, st.Pos.y);
                // Name and a higher quality must both match, so a different item that now sits in
                // the same grid cell is not taken by mistake.
                if (byPos?.m_shared?.m_name == st.Name && byPos.m_quality > st.Quality) return byPos;

                // Last ditch: scan the inventory for a new item with matching shared name + higher quality.
                foreach (var it in inv.GetAllItems())
                {
                    if (it == null || (st.Before != null && st.Before.Contains(it))) continue;
                    if (it.m_shared?.m_name == st.Name && it.m_quality > st.Quality) return it;
                }

                return null;
            }

            // At high priority, so the roll happens before other postfixes see the item.
            [HarmonyPriority(800)]
            private static void Postfix(Player player, Upgrade __state)
            {
                if (__state == null || player != Player.m_localPlayer) return;
                
                var after = Upgraded(player.GetInventory(), __state);
                if (after == null)
                {
                    Plugin.Log?.LogInfo($"[Craft] upgrade of {__state.Name}: the upgraded item was not found, no extra-level roll");
                    return;
                }
                
                // Where the upgraded item is a new object, the custom data of
                // the one it replaced is carried over without overwriting.
                if (__state.Data != null && !ReferenceEquals(after, __state.Item))
                {
                    if (after.m_customData == null) after.m_customData = new Dictionary<string, string>();
                    foreach (var entry in __state.Data)
                        if (!after.m_customData.ContainsKey(entry.Key)) after.m_customData[entry.Key] = entry.Value;
                }

                // Failure to stamp is logged and the roll still happens, so an affix error never
                // costs the extra-level roll.
                try { ItemAffixes.Stamp(after); }
                catch (Exception e) { Plugin.Log?.LogWarning($"[Craft] upgrade stamp failed: {e.Message}"); }
                int add = CraftAttributes.ExtraLevels(after.m_shared);
                Plugin.Log?.LogInfo($"[Craft] upgrade of {__state.Name} to quality {after.m_quality}: extra-level chance {CraftAttributes.ExtraLevelChanceOf(after.m_shared) * 100f:0.#}%, rolled +{add}");
                if (add <= 0) return;

                // The extra levels are added on top of the quality reached by the upgrade: quality
                // 3 plus 2 gives 5.
                after.m_quality += add;
                player.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.craft.extra-level", "Extra level! +{0}"), add));
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static class InventoryGui_UpdateRecipe
        {
            // Faster crafting feeds the craft timer a larger time step.
            private static void Prefix(InventoryGui __instance, ref float dt)
            {
                var sh = __instance.m_craftRecipe?.m_item?.m_itemData?.m_shared;
                if (sh == null) return;
                var rec = __instance.m_craftRecipe;
                // Ammo uses only the fletching speed; otherwise the smith and armorer speeds add
                // for an item counted as both.
                float pct = IsAmmo(sh) ? G(Stat.FletchSpeedPct)
                    : (CraftEquipment.Has(rec, "smith") ? G(Stat.WeaponCraftSpeedPct) : 0f) +
                      (CraftEquipment.Has(rec, "armorer") ? G(Stat.ArmorCraftSpeedPct) : 0f);
                // A larger time step speeds the craft timer: 0.5 turns 0.02 s into 0.03 s, so
                // crafting takes two thirds of the time.
                if (pct > 0f) dt *= 1f + pct;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight), typeof(int))]
        private static class ItemData_GetWeight
        {
            // Only reductions apply, and never below 5% of the item's weight.
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                StatSet s = S;
                // Weightless items are left unchanged.
                if (s == null || __result <= 0f) return;
                string n = NameOf(__instance);
                float pct = 0f;
                if (WoodItems.Is(n)) pct = s.Get(Stat.ChoppingWeightPct);
                else if (CropItems.Is(n)) pct = s.Get(Stat.HarvestWeightPct);
                else if (MineItems.IsBar(n) || n == "Coal") pct = s.Get(Stat.SmeltingWeightPct);
                else if (IsGame(n, __instance)) pct = s.Get(Stat.GameWeightPct);
                else pct = Runecarver.WeightOf(__instance);
                // Positive values never add weight; -0.3 takes 10 down to 7, while -1.2 stops at
                // the 5% floor, leaving 0.5.
                if (pct < 0f) __result *= Mathf.Max(.05f, 1f + pct);
            }
        }

        [HarmonyPatch(typeof(Ship), "Awake")]
        private static class Ship_Awake
        {
            // Every ship listens for the bonuses credited to it.
            private static void Postfix(Ship __instance)
            {
                Credit.Listen(__instance.m_nview);
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        private static class Piece_SetCreator_Craft
        {
            // A piece built by the local player carries that player's bonuses.
            private static void Postfix(Piece __instance, long uid)
            {
                var local = Player.m_localPlayer;
                // Only pieces whose creator is the local player get stamped, so each client
                // credits its own bonuses alone.
                if (local == null || uid != local.GetPlayerID()) return;

                var ship = __instance.GetComponent<Ship>();
                if (ship != null) Credit.Stamp(ship.m_nview, local, ShipBonuses());

                var fire = __instance.GetComponent<Fireplace>();
                if (fire != null) Credit.Stamp(fire.m_nview, local, new[] { ("fuel", G(Stat.LightFuelPct)) });
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_NearShip
        {
            // The swim clause applies only when swimming near a ship the
            // player built. The check walks the colliders around and runs
            // once a second.
            private static void Postfix(Player __instance)
            {
                // At most one check per second, since the sphere overlap below covers a 30-unit
                // radius.
                if (__instance != Player.m_localPlayer || Time.time < shipCheck) return;
                shipCheck = Time.time + 1f;
                // Reset on every check, so the flag falls back to false once the player stops
                // swimming or leaves.
                NearOwnShip = false;
                if (G(Stat.ShipSwimCostPct) == 0f || !__instance.IsSwimming()) return;

                long id = __instance.GetPlayerID();
                foreach (var c in Physics.OverlapSphere(__instance.transform.position, 30f))
                {
                    var ship = c != null ? c.GetComponentInParent<Ship>() : null;
                    if (ship == null) continue;
                    var piece = ship.GetComponent<Piece>();
                    // The first ship built by this player within range is enough to set the flag.
                    if (piece != null && piece.GetCreator() == id) { NearOwnShip = true; return; }
                }
            }
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake))]
        private static class Fireplace_Awake
        {
            // Watched so the fire can be asked what its builder credited to it.
            private static void Postfix(Fireplace __instance)
            {
                try { Credit.Listen(__instance.m_nview); }
                catch (Exception e) { Guard.Report("огонь: Awake", e); }
            }
        }

        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        private static class Fireplace_Update
        {
            // A fuel reduction credited to the fire stretches the time one
            // piece of fuel lasts for this update, and is put back afterwards.
            private static void Prefix(Fireplace __instance, out Borrowed __state)
            {
                // Left at its default so the finalizer has nothing to put back whenever no scaling
                // took place.
                __state = default;
                try
                {
                    Credit.Refresh(__instance.m_nview, new[] { ("fuel", G(Stat.LightFuelPct)) });
                    float fuel = Credit.Bonus(__instance.m_nview, "fuel");
                    if (fuel < 0f)
                        __state = Borrowed.Scaled(ref __instance.m_secPerFuel, 1f / Mathf.Max(0.15f, 1f + fuel));
                }
                catch (Exception e) { Guard.Report("огонь: топливо светильника", e); }
            }

            private static void Finalizer(Fireplace __instance, Borrowed __state)
            {
                // Put back in a finalizer so the stretched fuel time never stays behind, even if
                // the update throws.
                if (__instance != null) __state.Give(ref __instance.m_secPerFuel);
            }
        }

        // Remembers which hive is being emptied, so the honey it drops can
        // carry the food bonus credited to the hive.
        [HarmonyPatch(typeof(Beehive), nameof(Beehive.RPC_Extract))]
        private static class Beehive_RPC_Extract
        {
            private static void Prefix(Beehive __instance) { extracting = __instance; }
            /// <summary>
            /// Cleared in a finalizer so drops made later are never credited to a hive whose
            /// extraction already ended.
            /// </summary>
            private static void Finalizer() { extracting = null; }
        }

        private static Beehive extracting;

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
        private static class ItemDrop_Awake_Honey
        {
            private static void Postfix(ItemDrop __instance)
            {
                var honey = extracting;
                if (honey == null || __instance?.m_itemData == null) return;
                float food = Credit.Bonus(honey.m_nview, "honeyfood");
                if (food <= 0f) return;
                // Written with round-trip format and the invariant culture, so the value reads
                // back exactly the same whatever the locale.
                __instance.m_itemData.m_customData["pt.food"] = food.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
        private static class Container_Open
        {
            // Only a granted opening rolls the chest's contents.
            private static void Postfix(Container __instance, bool granted) { if (granted) ChestMore(__instance); }
        }

        // Dungeon loot picked by the local player can drop extra copies.
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static class Pickable_Interact_Dungeon
        {
            private static void Prefix(Pickable __instance, out bool __state)
            {
                // Recorded before the interaction, so only a pick that really took the item from
                // an unpicked state can grant extras.
                __state = __instance != null && !__instance.GetPicked();
            }

            private static void Postfix(Pickable __instance, Humanoid character, bool __result, bool __state)
            {
                var local = Player.m_localPlayer;
                if (!__result || !__state || character != local || local == null ||
                    !Gathering.IsDungeonLoot(__instance) || __instance.m_itemPrefab == null) return;
                float chance = CraftAttributes.G(Stat.DungeonPickupExtraChance);
                if (chance <= 0f) return;
                int extra = ChainRolls.Roll(chance);
                if (extra > 0)
                    Gathering.BonusDrop(local, __instance.m_itemPrefab, __instance, extra * Mathf.Max(1, __instance.m_amount), __instance.transform.position);
            }
        }

        // The corpse run multiplies the stat modifiers it grants. Regeneration
        // is scaled as a delta from 1 so the neutral value stays neutral.
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.Setup))]
        private static class SE_Stats_Setup_CorpseRun
        {
            private static void Postfix(SE_Stats __instance, Character character)
            {
                if (character != Player.m_localPlayer || __instance == null || !__instance.name.StartsWith("CorpseRun")) return;
                float pct = CraftAttributes.G(Stat.CorpseRunPct);
                if (pct <= 0f) return;
                // A multiplier of 1.5 with 0.5 gives 1 + 0.5 × 1.5 = 1.75, and a neutral 1 stays
                // 1.
                __instance.m_staminaRegenMultiplier = 1f + (__instance.m_staminaRegenMultiplier - 1f) * (1f + pct);
                __instance.m_healthRegenMultiplier = 1f + (__instance.m_healthRegenMultiplier - 1f) * (1f + pct);
                // These modifiers are scaled as they are, so a modifier of zero remains zero.
                __instance.m_runStaminaDrainModifier *= 1f + pct;
                __instance.m_jumpStaminaUseModifier *= 1f + pct;
                __instance.m_addMaxCarryWeight *= 1f + pct;
                __instance.m_speedModifier *= 1f + pct;
            }
        }
    }
}
