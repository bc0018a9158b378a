/*
 * Pays out once for each sigil that still stood for a former action, once per player and once per
 * item. On the local player's spawn, Run checks a receipt in the player's custom data and then
 * walks the inventory. Loose sigils pay per stack unit and are stamped, and items holding sigils
 * pay per socket under a stamp keyed by the socket index. Give turns each entry into a queued gem
 * or a raw item string. The receipt is written at the end even when nothing was paid.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    // Sigils give properties only now. A sigil made before that still stood for a
    // former action, so each one (loose, per stack unit, or in a socket) is
    // compensated once with gems or items queued for the player.
    public static class SigilMigration
    {
        /// <summary>
        /// The receipt skips the whole run for a player at this version; the stamps skip items or
        /// sockets that were already paid.
        /// </summary>
        public const string ReceiptKey = "pt.sigil.migrated";
        public const string StampKey = "pt.sigil.v2";
        public const string Version = "2";

        // The rank the compensation gems are given at.
        private const int Rank = 3;

        // What each sigil pays out, by its item name.
        public static readonly Dictionary<string, string[]> Compensation =
            new Dictionary<string, string[]>
        {
            { "PT_SigilFirstStorm", new[] { "gem:activate-hit", "gem:storm-proc", "gem:activate-air-aura" } },
            { "PT_SigilAshenCrown", new[] { "gem:effect-retort" } },
            { "PT_SigilMistHive", new[] { "gem:effect-rain" } },
            { "PT_SigilLastFlame", new[] { "gem:activate-kill-burning", "gem:effect-death-fire" } },
            { "PT_SigilCrimsonBrood", new[] { "gem:activate-kill-bleeding", "gem:effect-death-bleed" } },
            { "PT_SigilOathDevourer", new[] { "gem:activate-hit", "gem:effect-target-life" } },
            { "PT_SigilFrostWing", new[] { "item:PT_GemUncutEffect:1:3" } },
        };

        public static int Paid;

        public static int Run(Player p)
        {
            // Only a receipt equal to Version skips the run. A missing or different receipt runs
            // it again, and the item stamps then keep paid sigils from paying twice.
            if (p.m_customData.TryGetValue(ReceiptKey, out var ver) && ver == Version) return 0;
            var inv = p.GetInventory();
            if (inv == null) return 0;
            int items = 0;
            var given = new List<string>();
            foreach (var it in inv.GetAllItems())
            {
                if (it == null || it.m_dropPrefab == null) continue;
                if (Compensation.TryGetValue(it.m_dropPrefab.name, out var own))
                {
                    if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
                    // The stamp is checked first and written before paying, so a sigil stack is
                    // paid at most once.
                    if (it.m_customData.ContainsKey(StampKey)) continue;
                    it.m_customData[StampKey] = Version;
                    // A stack pays once per unit, and at least once. For example, a stack of 3
                    // First Storm sigils queues 9 gems.
                    for (int s = 0; s < Mathf.Max(1, it.m_stack); s++)
                    {
                        foreach (var entry in own) Give(p, entry, given);
                        items++;
                    }
                    continue;
                }
                // An item with sigils in its sockets pays once for each compensated
                // socket.
                var loaded = PassiveTree.Loot.ItemSockets.Contents(it);
                for (int c = 0; c < loaded.Length; c++)
                {
                    if (loaded[c] == null || !Compensation.TryGetValue(loaded[c], out var cell)) continue;
                    // Each socket gets its own stamp by index, so compensated sockets on one item
                    // are paid independently.
                    string cellKey = StampKey + "." + c;
                    if (it.m_customData.ContainsKey(cellKey)) continue;
                    it.m_customData[cellKey] = Version;
                    foreach (var entry in cell) Give(p, entry, given);
                    items++;
                }
            }
            // The receipt is written even when nothing was found, so the scan runs once per
            // version.
            p.m_customData[ReceiptKey] = Version;
            if (items > 0)
            {
                // The inventory is flagged as changed, and the player is told, only when something
                // was paid.
                inv.Changed(false, false);
                Paid += items;
                Plugin.Log?.LogInfo("Sigils: " + items + " sigils with a former action compensated: "
                    + string.Join(", ", given));
                p.Message(MessageHud.MessageType.Center,
                    string.Format(L.Id("gem.migrate.done",
                        "Sigils now give properties only. Their former actions live on the skill board: {0} items are on the way to the bag."), given.Count));
            }
            return items;
        }

        // A "gem:<id>" entry is an uncut gem, given at the compensation rank;
        // anything else is queued as the raw string ("item:…", "ore:…").
        private static void Give(Player p, string entry, List<string> log)
        {
            if (entry.StartsWith("gem:"))
            {
                // An unknown gem id is dropped without queueing anything.
                var def = GemCatalog.Find(entry.Substring(4));
                if (def == null) return;
                var gem = new GemInstance { Def = def, Iid = GemInstance.NewIid(), Rank = Rank, Rev = 3 };
                // The queued string is "gem:" plus the instance's Raw form, built at the
                // compensation rank.
                GemPlayer.Queue(p, "gem:" + gem.Raw);
                log.Add(def.Id);
                return;
            }
            GemPlayer.Queue(p, entry);
            log.Add(entry);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Spawn
        {
            /// <summary>
            /// Low priority makes this postfix run after postfixes of normal priority on OnSpawned.
            /// </summary>
            [HarmonyPriority(HarmonyLib.Priority.Low)]
            private static void Postfix(Player __instance)
            {
                // The run happens only for the local player, and only when the player's custom
                // data exists.
                if ((__instance != Player.m_localPlayer) || (__instance.m_customData == null)) return;
                try { SigilMigration.Run(__instance); }
                catch (Exception e) { Guard.Report("sigils: migration", e); }
            }
        }
    }
}
