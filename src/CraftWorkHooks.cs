/*
 * Harmony hooks and helpers turn game events into CraftWork credits: crafting, salvaging, fishing,
 * harvesting, mining, smelting, brewing, honey extraction and opening world chests. Credits for
 * the local player go to CraftWorkCredit.Give, and credits for a recorded producer go to
 * CraftWorkOutbox.Give. BeforeCraft must run before Crafted, because Crafted compares the
 * inventory against the snapshot and upgrade fields that BeforeCraft stores in shared static
 * state. Smelters and fermenters store the id of whoever fed them in their ZDO and pay that id
 * when output completes. Most patches pair a Prefix that captures state in __state with a Postfix
 * that credits only if that state changed as expected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
    public static class CraftWorkHooks {
        /// <summary>
        /// Inventory snapshot from BeforeCraft; Crafted treats any matching item missing from this
        /// set as newly made.
        /// </summary>
        static HashSet<ItemDrop.ItemData> beforeCraft = new HashSet<ItemDrop.ItemData>();
        static int upgradeQuality;
        /// <summary>
        /// Kept as a reference so Crafted can see whether this item's own quality rose above
        /// upgradeQuality after the upgrade.
        /// </summary>
        static ItemDrop.ItemData upgrading;
        public static Player Me { get { return Player.m_localPlayer; } }
        /// <summary>
        /// A null component yields an empty name, which Ore maps to "stone".
        /// </summary>
        static string Name(Component c) { return c == null ? "" : Utils.GetPrefabName(c.gameObject); }
        /// <summary>
        /// Returns null unless the net view is valid, so callers that first pass Owner can use the
        /// result directly.
        /// </summary>
        static ZDO Data(Component c) { ZNetView z = c?.GetComponent<ZNetView>(); return z == null || !z.IsValid() ? null : z.GetZDO(); }
        /// <summary>
        /// Owner checks ensure that only the peer owning the object records producers or grants
        /// credit.
        /// </summary>
        static bool Owner(Component c) { ZNetView z = c?.GetComponent<ZNetView>(); return z != null && z.IsValid() && z.IsOwner(); }
        /// <summary>
        /// Resolves an RPC sender to a loaded Player by matching ZDO owner; yields null if no such
        /// player is loaded.
        /// </summary>
        static Player Peer(long sender) { return Player.GetAllPlayers().FirstOrDefault(
            p => p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetOwner() == sender); }
        /// <summary>
        /// A null player drops the credit silently; the subject is normalized before building the
        /// context.
        /// </summary>
        static void Send(Player p, string prof, string action, string subject, int count = 1, Component obj = null) {
            if (p != null) CraftWorkCredit.Give(p, CraftWorkCredit.Context(p, prof, action, CraftWorkRuntime.Normalize(subject), count, obj));
        }
        /// <summary>
        /// Call before the craft happens; a null upgrade records quality 0.
        /// </summary>
        public static void BeforeCraft(ItemDrop.ItemData upgrade) {
            beforeCraft = Me == null ? new HashSet<ItemDrop.ItemData>() : new HashSet<ItemDrop.ItemData>(Me.GetInventory().GetAllItems());
            upgradeQuality = upgrade == null ? 0 : upgrade.m_quality; upgrading = upgrade; }
        /// <summary>
        /// Runs only in Balanced mode. Each rated profession except cook and brewer gets one
        /// salvage credit, and the station level is at least 1.
        /// </summary>
        public static void Salvaged(Recipe r, ItemDrop.ItemData it) {
            if ((Progress.Current?.Craft.Balanced != true) || r?.m_item == null || Me == null) return;
            string[] all = CraftWorkRuntime.Professions(r).Where(p => CraftProfessionRates.Of(p) > 0).ToArray();
            if (all.Length == 0) return; string name = Utils.GetPrefabName(r.m_item.gameObject);
            foreach (string prof in all) {
                if (prof == "cook" || prof == "brewer") continue;
                // Any profession that is not smith, armorer or runecarver falls through to
                // "salvage-woodgear"; for example, armorer gives "salvage-armor".
                string action = "salvage-" + (prof == "smith" ? "gear" : prof == "armorer" ? "armor" :
                    prof == "runecarver" ? "runic" : "woodgear");
                CraftWork credit = CraftWorkCredit.Context(Me, prof, action, name, 1, null);
                if (CraftEquipment.IsEquipment(r.m_item.m_itemData.m_shared) &&
                        CraftAttributes.IsArmor(r.m_item.m_itemData.m_shared)) credit.Facts.Add("equipment-armor");
                credit.Station = Math.Max(1, r.m_minStationLevel);
                CraftWorkCredit.Give(Me, credit);
            }
        }
        /// <summary>
        /// Also requires Balanced mode and at least one profession with a positive rate.
        /// </summary>
        public static void Crafted(Recipe r, int amount, bool upgrade) {
            if ((Progress.Current?.Craft.Balanced != true)) return;
            string[] all = CraftWorkRuntime.Professions(r).Where(p => CraftProfessionRates.Of(p) > 0).ToArray();
            if (all.Length == 0 || Me == null) return; string name = Utils.GetPrefabName(r.m_item.gameObject);
            // New items are those whose drop prefab name equals the recipe item's name and that
            // were absent from the BeforeCraft snapshot.
            ItemDrop.ItemData[] made = Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name &&
                !beforeCraft.Contains(i)).ToArray();
            // An upgrade earns nothing unless a new item exceeds the recorded quality or the
            // upgraded item's quality rose in place.
            if (upgrade && !made.Any(i => i.m_quality > upgradeQuality) &&
                (upgrading == null || upgrading.m_quality <= upgradeQuality)) return;
            // Only fresh crafts are stamped with the current network time and a random id;
            // upgrades keep their existing stamps.
            if (!upgrade) foreach (ItemDrop.ItemData it in made) { it.m_customData["pt.work.made"] =
                ZNet.instance.GetTimeSeconds().ToString(CultureInfo.InvariantCulture); it.m_customData["pt.work.made.id"] =
                Guid.NewGuid().ToString("N"); }
            foreach (string prof in all) {
                // Brewer gives "oil" for PT_Oil names and "mead-base" otherwise. A runecarver
                // making non-equipment gives "craft-rune". Every other case joins "craft-" or
                // "upgrade-" with a category.
                string action; if (prof == "brewer") action = name.StartsWith("PT_Oil") ? "oil" : "mead-base";
                else if (prof == "cook") action = "cook";
                else if (prof == "runecarver" && !upgrade && !CraftEquipment.IsEquipment(r.m_item.m_itemData.m_shared))
                    action = "craft-rune"; else action = (upgrade ? "upgrade-" : "craft-") + (prof == "smith" ? "gear" :
                        prof == "armorer" ? "armor" : prof == "runecarver" ? "runic" : "woodgear");
                // Upgrades count 1. Cook and brewer count amount times the recipe yield, so amount
                // 2 with m_amount 3 gives 6; the others count amount.
                CraftWork credit = CraftWorkCredit.Context(Me, prof, action, name, upgrade ? 1 :
                    amount * ((prof == "cook" || prof == "brewer") ? Math.Max(1, r.m_amount) : 1), null);
                // The shares fact holds how many professions split this item, such as
                // "equipment-shares:2".
                if (CraftEquipment.IsEquipment(r.m_item.m_itemData.m_shared)) {
                    credit.Facts.Add("equipment-shares:" + all.Length);
                    if (CraftAttributes.IsArmor(r.m_item.m_itemData.m_shared)) credit.Facts.Add("equipment-armor");
                }
                // Adds one material fact per requirement that has a resource item; null entries
                // and a null array are skipped.
                foreach (Piece.Requirement x in r.m_resources ?? Array.Empty<Piece.Requirement>()) if (x?.m_resItem != null)
                    credit.Facts.Add("material:" + CraftWorkRuntime.Normalize(x.m_resItem.name));
                // "own-kitchen" applies when the current station's creator is this player. For an
                // upgrade from quality 2, the station level is GetRequiredStationLevel(3).
                if (prof == "cook" && Me.GetCurrentCraftingStation()?.GetComponent<Piece>()?.GetCreator() == Me.GetPlayerID())
                    credit.Facts.Add("own-kitchen"); credit.Station = Math.Max(1, upgrade ?
                    r.GetRequiredStationLevel(upgradeQuality + 1) : r.m_minStationLevel);
                CraftWorkCredit.Give(Me, credit);
            }
            // Records the network time of the last craft per item name.
            Progress.Current?.Craft.Work.Set("crafted:" + name, ZNet.instance.GetTimeSeconds());
        }
        internal static void FishLanded(Player p, string fish) {
            if (p != null && !string.IsNullOrEmpty(fish)) Send(p, "fisher", "fish", fish);
        }
        // Award mining to the player who earlier damaged this rock.
        static readonly Dictionary<MineRock5, (ZDOID Id, float At)> lastMiner =
            new Dictionary<MineRock5, (ZDOID, float)>();
        /// <summary>
        /// A direct player hit is remembered and returned. Otherwise a credit is given only for a
        /// Structural hit within 60 seconds of a remembered miner who is still loaded.
        /// </summary>
        static Player Miner(MineRock5 rock, HitData hit) {
            Player direct = hit.GetAttacker() as Player;
            if (direct != null) {
                // Pruning starts only above 64 entries and drops destroyed rocks and entries older
                // than 60 seconds.
                if (lastMiner.Count > 64) foreach (MineRock5 old in lastMiner.Where(kv => kv.Key == null ||
                        Time.time - kv.Value.At > 60).Select(kv => kv.Key).ToList()) lastMiner.Remove(old);
                lastMiner[rock] = (direct.GetZDOID(), Time.time);
                return direct;
            }
            // Structural collapse carries no attacker; credit the recent miner of this rock.
            if (hit.m_hitType != HitData.HitType.Structural || !lastMiner.TryGetValue(rock, out var last) ||
                    Time.time - last.At > 60) return null;
            return Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetZDOID() == last.Id);
        }
        /// <summary>
        /// Any normalized name outside the listed ores becomes "stone".
        /// </summary>
        static string Ore(string s) { string n = CraftWorkRuntime.Normalize(s);
            return new[] { "copper", "tin", "silver", "iron", "blackmetal",
                "flametal", "obsidian", "blackmarble" }.Contains(n) ? n : "stone"; }
        /// <summary>
        /// The Prefix records the honey level only on the owner. The Postfix credits the hive's
        /// creator through the outbox when the level dropped, even if that creator is not loaded
        /// and p is null.
        /// </summary>
        [HarmonyPatch(typeof(Beehive), "RPC_Extract")] static class Honey {
            static void Prefix(Beehive __instance, out int __state) { __state = Owner(__instance) ? __instance.GetHoneyLevel() : 0; }
            static void Postfix(Beehive __instance, int __state) { if (__state <= 0 || __instance.GetHoneyLevel() >= __state) return;
                long maker = __instance.GetComponent<Piece>()?.GetCreator() ?? 0; Player p = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerID() == maker);
                CraftWorkOutbox.Give(__instance, maker, CraftWorkCredit.Context(p, "beekeeper", "honey", "honey", __state, __instance));
                // The full-hive bonus applies only when the extracted level had reached
                // m_maxHoney.
                if (__state >= __instance.m_maxHoney) CraftWorkOutbox.Give(__instance, maker, CraftWorkCredit.Context(p, "beekeeper", "full-hive", "honey", 1, __instance));
                CraftWorkOutbox.Give(__instance, maker, CraftWorkCredit.Context(p, "beekeeper", "working-hive", "hive", 1, __instance));}
        }
        /// <summary>
        /// Stores the feeder's player id in the slot numbered by the queue size before the add. If
        /// the queue held 3, the key is pt.work.queue.3; an unknown sender stores 0.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "RPC_AddOre")] static class OreQueue {
            static void Prefix(Smelter __instance, out int __state) { __state = __instance.GetQueueSize(); }
            static void Postfix(Smelter __instance, long sender, int __state) {
                if (!Owner(__instance) || __instance.GetQueueSize() <= __state) return;
                Data(__instance).Set("pt.work.queue." + __state, Peer(sender)?.GetPlayerID() ?? 0);
            }
        }
        /// <summary>
        /// Reads slot 0 as the producer, then moves every slot down one so the next ore's feeder
        /// reaches slot 0. The shift happens even when no credit follows.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "QueueProcessed")] static class Smelt {
            static void Prefix(Smelter __instance, string ore) { try {
                if (!Owner(__instance)) return;
                ZDO z = Data(__instance);
                long producer = z.GetLong("pt.work.queue.0");
                // In a Prefix the processed ore is still counted, so i reaches the old size and
                // the last slot copies from one past the end.
                for (int i = 1; i <= __instance.GetQueueSize(); i++) z.Set("pt.work.queue." + (i - 1),
                    z.GetLong("pt.work.queue." + i)); // shift the first-in-first-out producer ZDOs
                Smelter.ItemConversion c = __instance.m_conversion.FirstOrDefault(
                    m => m?.m_from != null && m.m_to != null && m.m_from.name == ore);
                if (c == null || producer == 0) return;
                string to = c.m_to.name;
                // LinenThread credits the armorer with "thread"; the listed metals credit the
                // smith with "smelt", and any other output gives nothing.
                bool thread = to == "LinenThread";
                if (!thread && !new[] { "Copper", "Tin", "Iron", "Silver", "BlackMetal", "Flametal",
                     "FlametalNew", "Bronze" }.Contains(to)) return;
                CraftWorkOutbox.Give(__instance, producer, new CraftWork(thread ? "armorer" : "smith",
                 thread ? "thread" : "smelt", CraftWorkRuntime.Normalize(to), 1));
            } catch (System.Exception e) { LogOnce.Say("[Smelt]", e.Message, true); }}
        }
        /// <summary>
        /// Records the feeder only when an empty fermenter becomes non-empty, so later additions do
        /// not replace the first brewer.
        /// </summary>
        [HarmonyPatch(typeof(Fermenter), "RPC_AddItem")] static class BrewAdd {
            static void Prefix(Fermenter __instance, out int __state) { __state = __instance.GetContent(); }
            static void Postfix(Fermenter __instance, long sender, int __state) {
                if (Owner(__instance) && __state == 0 && __instance.GetContent() != 0) Data(__instance).Set("pt.work.brewer", Peer(sender)?.GetPlayerID() ?? 0);
            }
        }
        [HarmonyPatch(typeof(Fermenter), "RPC_Tap")] static class BrewTap {
            /// <summary>
            /// Captures the content only when the owner taps a Ready fermenter; that content is
            /// then looked up as an item prefab.
            /// </summary>
            static void Prefix(Fermenter __instance, out int __state) { __state = Owner(__instance) && __instance.GetStatus() ==
                    Fermenter.Status.Ready ? __instance.GetContent() : 0; }
            /// <summary>
            /// Credits only if tapping emptied the fermenter. The station comes from a recipe
            /// producing the input item, with a minimum of 1.
            /// </summary>
            static void Postfix(Fermenter __instance, int __state) { if (__state == 0 || __instance.GetContent() != 0) return;
                GameObject input = ObjectDB.instance.GetItemPrefab(__state); if (input == null) return;
                Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == input.name);
                Fermenter.ItemConversion c = __instance.m_conversion.FirstOrDefault(x => x.m_from != null && x.m_from.gameObject == input);
                if (c?.m_to == null) return;
                CraftWork credit = new CraftWork("brewer", "brew", c.m_to.name, c.m_producedItems) {
                    Station = Math.Max(1, recipe?.m_minStationLevel ?? 1)
                };
                CraftWorkOutbox.Give(__instance, Data(__instance).GetLong("pt.work.brewer"), credit);
            }
        }
        /// <summary>
        /// Gathering.Standing is checked before the interaction and Harvested after it, so only a
        /// real harvest by the local player counts.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "Interact")] static class Pick {
            static void Prefix(Pickable __instance, out bool __state) { __state = Gathering.Standing(__instance); }
            static void Postfix(Pickable __instance, Humanoid character, bool __state) { if (!__state ||
                    character != Me || !Gathering.Harvested(__instance)) return;
                string item = Utils.GetPrefabName(__instance.m_itemPrefab); bool sown = Farming.WasSown(__instance);
                // Sown crops credit the farmer only when the stored planter matches this player,
                // and a name containing "Seeds" gives "seed-crop". Unsown picks count as foraging
                // only at height 3000 or below.
                if (sown && Data(__instance)?.GetLong("pt.work.planter") == Me.GetPlayerID())
                    Send(Me, "farmer", item.Contains("Seeds") ? "seed-crop" : "crop", item, 1, __instance);
                else if (!sown && __instance.transform.position.y <= 3000 && !string.IsNullOrEmpty(item))
                    Send(Me, "forager", "forage", item, 1, __instance); }
        }
        [HarmonyPatch(typeof(MineRock5), "DamageArea")] static class Ore5 {
            /// <summary>
            /// The area is tracked only on the owner, for non-Azurite rock, with a valid index and
            /// health left; a player hit also refreshes the remembered miner.
            /// </summary>
            static void Prefix(MineRock5 __instance, int hitAreaIndex, HitData hit, out bool __state) {
                __state = Owner(__instance) && !RuneVein.IsAzurite(__instance) &&
                    hitAreaIndex >= 0 && hitAreaIndex < __instance.m_hitAreas.Count &&
                    __instance.m_hitAreas[hitAreaIndex].m_health > 0;
                if (__state && hit?.GetAttacker() is Player) Miner(__instance, hit);
            }
            /// <summary>
            /// Credits only when this hit took the tracked area to zero health.
            /// </summary>
            static void Postfix(MineRock5 __instance, int hitAreaIndex, HitData hit, bool __state) { if (!__state ||
                __instance.m_hitAreas[hitAreaIndex].m_health > 0) return;
                Player p = Miner(__instance, hit);
                if (p != null) { CraftWork credit = CraftWorkCredit.Context(p, "miner", "mine", CraftWorkRuntime.Normalize(
                    Ore(Name(__instance))), 1, __instance);
                    // Appends the area index to the group claim, so "group:x" becomes "group:x:2"
                    // and each area is claimed separately.
                    string claim = credit.Facts.FirstOrDefault(f => f.StartsWith("group:"));
                    if (claim != null) { credit.Facts.Remove(claim); credit.Facts.Add(claim + ":" + hitAreaIndex); }
                    CraftWorkCredit.Give(p, credit); }
                // The silver vein bonus fires once every area is destroyed; with a null p, Send
                // drops it.
                if (Ore(Name(__instance)) == "silver" && __instance.m_hitAreas.All(a => a.m_health <= 0)) Send(p, "miner", "vein",
                    "silver", 1, __instance); }
        }
        [HarmonyPatch(typeof(MineRock), "RPC_Hit")] static class OreOld {
            /// <summary>
            /// The Prefix captures the area collider only if its stored health, which defaults to
            /// the rock's health, is still positive.
            /// </summary>
            static void Prefix(MineRock __instance, int hitAreaIndex, out Collider __state) {
                __state = Owner(__instance) && Data(__instance).GetFloat(
                    "Health" + hitAreaIndex, __instance.GetHealth()) > 0 ?
                        __instance.GetHitArea(hitAreaIndex) : null;
            }
            static void Postfix(MineRock __instance, int hitAreaIndex, HitData hit, Collider __state) {
                // A deactivated collider after the hit means the area broke; a non-player attacker
                // gives a null player and no credit.
                if (__state != null && !__state.gameObject.activeSelf) Send(
                    hit.GetAttacker() as Player, "miner", "mine", Ore(Name(__instance)), 1, __instance);
    }}
        [HarmonyPatch(typeof(Player), "OnDeath")]
        static class Death {
            static void Prefix(Player __instance) {
                // Only the local player's death resets runtime work, with the reason "death".
                if (__instance == Me) CraftWorkRuntime.Reset("death");
            }
        }

        [HarmonyPatch(typeof(Container), "RPC_OpenResponse")] static class Chest {
            /// <summary>
            /// Only granted opens of world chests that have a loot table count.
            /// </summary>
            static void Postfix(Container __instance, bool granted) { if (!granted || Me == null ||
                    !WorldChests.IsWorld(__instance) || WorldChests.TableOf(__instance) == null) return;
                CraftWork credit = CraftWorkCredit.Context(Me, "delver", "chest", Name(__instance), 1, __instance);
                credit.Facts.Add("kind:" + CraftQuestItemAdapters.LocationKind(__instance));
                // An empty object id cancels the credit; otherwise the token "chest:" plus that id
                // marks this chest.
                if (credit.Object.Length == 0) return;
                credit.Token = "chest:" + credit.Object; CraftWorkCredit.Give(Me, credit);
            }
        }
    }
}
