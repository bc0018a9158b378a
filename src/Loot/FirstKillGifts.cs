/*
 * Gives each player near a creature's death a one-time roll of every first-kill loot table that
 * names that creature. The death goes by routed RPC to every peer, or is handled here directly
 * where there is no routed RPC. Each receiver checks only its own local player for life and
 * distance. Give then rolls each table, stamps a per-table unique key on the player so that table
 * never rolls again for them, and drops the items for that player alone. The handler must be
 * registered before a death arrives, so Register runs at game start and before every announce.
 * Forget removes the keys so the tables roll again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// Loot tables flagged first-kill: the first time a player near the named creature sees
    /// it die, every table flagged for it is rolled for that player alone, once. The death is
    /// announced to everybody, so nothing is passed around between the drop site and the
    /// boss's own kill handler.
    /// </summary>
    public static class FirstKillGifts
    {
        private const string Rpc = "PT_FirstKillGift";
        /// <summary>
        /// Joined with a table id to form the player's key, so a table "troll_first" gives
        /// "pt_loot_firstkill_troll_first".
        /// </summary>
        public const string Key = "pt_loot_firstkill_";
        /// <summary>
        /// Distance in world units from the death to the local player. A player 80 away receives
        /// the gift; one 80.5 away does not.
        /// </summary>
        public const float Range = 80f;

        /// <summary>
        /// The routed RPC instance the handler was bound to. A new instance gets the handler bound
        /// again.
        /// </summary>
        private static ZRoutedRpc registered;

        /// <summary>
        /// Every first-kill table the prefab names.
        /// </summary>
        public static List<LootCatalog.TableDef> Of(string creature)
        {
            LootCatalog.Ensure();
            // An empty name gives a fresh empty list, so no table can match.
            return string.IsNullOrEmpty(creature)
                ? new List<LootCatalog.TableDef>()
                : LootCatalog.Tables.FindAll(t => t.FirstKill && Array.IndexOf(t.Creatures, creature) >= 0);
        }

        /// <summary>
        /// The creature's death, wherever it happened, for the near ones to hear.
        /// </summary>
        internal static void Announce(Character c, string prefab, int level)
        {
            // Bosses are announced even when no table names them, because the cell task reads
            // every boss death. Other creatures are announced only when a table names them.
            if (c == null || (!c.IsBoss() && Of(prefab).Count == 0))
            {
                return;
            }
            Register();
            // Without routed RPCs the death is delivered here directly.
            if (ZRoutedRpc.instance == null)
            {
                Receive(prefab, c.transform.position, level);
                return;
            }
            // Target 0 addresses everybody, so each receiver judges its own player.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, prefab, c.transform.position, level);
        }

        private static void Register()
        {
            // Registering only once per instance keeps the handler from being bound twice.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
            {
                return;
            }
            ZRoutedRpc.instance.Register<string, Vector3, int>(Rpc, (sender, prefab, pos, level) =>
            {
                try
                {
                    Receive(prefab, pos, level);
                }
                catch (Exception ex)
                {
                    // An exception in one delivery is logged instead of leaving the RPC handler.
                    LogOnce.Say("[Loot]", "first-kill gift: " + ex.Message, true);
                }
            });
            registered = ZRoutedRpc.instance;
        }

        private static void Receive(string prefab, Vector3 pos, int level)
        {
            var local = Player.m_localPlayer;
            // Only the local player is considered. A dead player, or one outside Range, gets
            // nothing.
            if (local == null || local.IsDead() || Vector3.Distance(local.transform.position, pos) > Range)
            {
                return;
            }
            CellTasks.SawBoss(local, prefab, level);
            // After the task read: a drop system that is off reads here and does not shut
            // the cell task's part of the same table.
            if (LootSystem.Disabled)
            {
                return;
            }
            Give(local, prefab, pos, level);
        }

        /// <summary>
        /// Rolls every first-kill table the prefab names for the player, once per table.
        /// </summary>
        internal static List<ItemDrop.ItemData> Give(Player p, string prefab, Vector3 pos, int level)
        {
            var given = new List<ItemDrop.ItemData>();
            if (p == null)
            {
                return given;
            }
            var rng = new System.Random();
            foreach (var t in Of(prefab))
            {
                // This table has already been rolled for this player.
                if (p.HaveUniqueKey(Key + t.Id))
                {
                    continue;
                }
                // A table of gems only, while the gem system is off, is left unspent for later.
                if (!GemSystem.On && t.Entries.Count > 0
                    && t.Entries.TrueForAll(e => GemItems.Any(e.Id)))
                {
                    continue;
                }
                // One context per table, with the table id carried in the event id.
                var ctx = new LootDrops.Context { Source = "boss", EventId = "firstkill:" + t.Id, Creature = prefab, Pos = pos, Level = level, Boss = true, Gate = p, Biome = Heightmap.FindBiome(pos).ToString() };
                var rewards = new List<LootDrops.Reward>();
                foreach (var e in t.Entries)
                {
                    // Entries with no weight or outside their level range never drop. Each
                    // remaining entry is kept on its own draw below the table's Chance, so a
                    // Chance of 0.25 keeps it on draws under 0.25.
                    if (e.Weight <= 0 || level < e.MinLevel || level > e.MaxLevel || rng.NextDouble() >= t.Chance)
                    {
                        continue;
                    }
                    var prefabItem = LootDrops.ItemPrefab(e.Id);
                    if (prefabItem == null)
                    {
                        continue;
                    }
                    // Next excludes its upper bound, so StackMax is included: 2 and 4 give 2, 3 or
                    // 4.
                    rewards.Add(new LootDrops.Reward { Prefab = prefabItem, Stack = rng.Next(e.StackMin, e.StackMax + 1) });
                }
                // Stamped before the drops are built, so a throw between the two spends the
                // table instead of repeating it.
                p.AddUniqueKey(Key + t.Id);
                // The table is spent even when no entry passed its roll.
                var items = LootDrops.Materialize(ctx, rewards, rng);
                foreach (var item in items)
                {
                    // Each drop lands within one unit of the death on both ground axes, 1.2 above
                    // it.
                    var land = pos + new Vector3((float)rng.NextDouble() * 2f - 1f, 1.2f, (float)rng.NextDouble() * 2f - 1f);
                    PersonalDrops.Drop(item, p, land);
                }
                given.AddRange(items);
                Plugin.Log?.LogInfo("[Loot] first kill of " + prefab + " (" + t.Id + "): " + string.Join(", ", items.Select(i => i.m_dropPrefab.name + " r" + i.m_quality)));
            }
            // One sound and one message cover every table together, listing each item with its
            // stack where it is above one.
            if (given.Count > 0)
            {
                JewelSfx.Place();
                string names = string.Join(", ", given.Select(i => Localization.instance.Localize(i.m_shared.m_name)
                    + (i.m_stack > 1 ? " x" + i.m_stack : "")));
                p.Message(MessageHud.MessageType.Center,
                    string.Format(L.Id("loot.firstkill.left", "First victory over {0}: {1} left for you"), BossName(prefab), names));
            }
            return given;
        }

        private static string BossName(string prefab)
        {
            // Falls back to the prefab name where the scene, the prefab or its character is
            // missing.
            var prefabGo = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var character = prefabGo != null ? prefabGo.GetComponent<Character>() : null;
            return character != null ? Localization.instance.Localize(character.m_name) : prefab;
        }

        /// <summary>
        /// An uncut gem's drop.
        /// </summary>
        internal static bool IsGem(ItemDrop d)
        {
            return d != null && d.m_itemData?.m_dropPrefab != null && GemItems.IsUncut(d.m_itemData.m_dropPrefab.name);
        }

        /// <summary>
        /// Removed from the player, so the boss's first-kill tables roll for them again.
        /// </summary>
        internal static void Forget(Player p, string prefab)
        {
            foreach (var t in Of(prefab))
            {
                // Removes the key of every first-kill table that names the creature; a null player
                // is left alone.
                p?.RemoveUniqueKey(Key + t.Id);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class OnGameStart
        {
            private static void Postfix()
            {
                // Binds the handler as a game starts, before any death can be announced.
                Register();
            }
        }
    }
}
