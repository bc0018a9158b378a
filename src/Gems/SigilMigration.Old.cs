using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.Support;
using UnityEngine;

namespace PassiveTree.Gems
{
	// The old sigils had an action inside the item; that action now lives on the skill board. Once per
	// character, every such sigil in the bag (each one of a stack) and every such sigil in a socket is
	// paid back once with the gems and items of its former action, gems at rank 3. The sigils stay.
	public static class SigilMigration
	{
		public const string ReceiptKey = "pt.sigil.migrated";
		public const string StampKey = "pt.sigil.v2";
		public const string Version = "2";
		private const int Rank = 3;

		public static int Paid;

		// Returns how many sigils were compensated; 0 when the character was already done.
		public static int Run(Player p)
		{
			string receipt;
			// The receipt matches only the current version, so a character holding another value
			// runs the migration again.
			if (p.m_customData.TryGetValue(ReceiptKey, out receipt) && receipt == Version)
			{
				return 0;
			}
			Inventory inv = p.GetInventory();
			if (inv == null)
			{
				return 0;
			}
			int count = 0;
			List<string> given = new List<string>();
			foreach (ItemDrop.ItemData item in inv.GetAllItems())
			{
				if (item?.m_dropPrefab == null)
				{
					continue;
				}
				string[] entries;
				if (Compensation.TryGetValue(item.m_dropPrefab.name, out entries))
				{
					if (item.m_customData == null)
					{
						item.m_customData = new Dictionary<string, string>();
					}
					// A per-item stamp keeps a sigil from paying twice even if the receipt is
					// lost; the stamp covers the whole stack.
					if (!item.m_customData.ContainsKey(StampKey))
					{
						item.m_customData[StampKey] = Version;
						// Pays once per sigil in the stack, and at least once for a stack of 0.
						for (int i = 0; i < Mathf.Max(1, item.m_stack); i++)
						{
							foreach (string entry in entries)
							{
								Give(p, entry, given);
							}
							count++;
						}
					}
				}
				else
				{
					// Any other item is checked socket by socket, each socket carrying its own
					// stamp keyed by its index.
					string[] sockets = ItemSockets.Contents(item);
					for (int s = 0; s < sockets.Length; s++)
					{
						string[] socketEntries;
						if (sockets[s] != null && Compensation.TryGetValue(sockets[s], out socketEntries))
						{
							string key = StampKey + "." + s;
							if (!item.m_customData.ContainsKey(key))
							{
								item.m_customData[key] = Version;
								foreach (string entry in socketEntries)
								{
									Give(p, entry, given);
								}
								count++;
							}
						}
					}
				}
			}
			// The receipt is written even when nothing was paid, so the bag is searched only once
			// per character.
			p.m_customData[ReceiptKey] = Version;
			if (count > 0)
			{
				inv.Changed(false, false);
				Paid += count;
				Plugin.Log?.LogInfo("Sigils: " + count + " sigils with a former action compensated: " + string.Join(", ", given.ToArray()));
				// The count shown is entries given, not sigils: a First Storm sigil queues three.
				p.Message(MessageHud.MessageType.Center, string.Format(L.Id("gem.migrate.done", "Sigils now give properties only. Their former actions live on the skill board: {0} items are on the way to the bag."), given.Count), 0, null, false);
			}
			return count;
		}

		// "gem:<id>" queues a new gem of that kind; any other entry is queued as it stands.
		private static void Give(Player p, string entry, List<string> log)
		{
			if (entry.StartsWith("gem:"))
			{
				// Drops the four-character "gem:" prefix; an id not in the catalog is skipped
				// without a log entry.
				GemDef def = GemCatalog.Find(entry.Substring(4));
				if (def == null)
				{
					return;
				}
				GemPlayer.Queue(p, "gem:" + new GemInstance { Def = def, Iid = GemInstance.NewIid(), Rank = Rank, Rev = 1 }.Raw);
				log.Add(def.Id);
				return;
			}
			GemPlayer.Queue(p, entry);
			log.Add(entry);
		}

		// Sigil prefab to the entries it is paid back with, in the order they are given.
		public static readonly Dictionary<string, string[]> Compensation = new Dictionary<string, string[]>
		{
			{ "PT_SigilFirstStorm", new[] { "gem:activate-hit", "gem:storm-proc", "gem:activate-air-aura" } },
			{ "PT_SigilAshenCrown", new[] { "gem:effect-retort" } },
			{ "PT_SigilMistHive", new[] { "gem:effect-rain" } },
			{ "PT_SigilLastFlame", new[] { "gem:activate-kill-burning", "gem:effect-death-fire" } },
			{ "PT_SigilCrimsonBrood", new[] { "gem:activate-kill-bleeding", "gem:effect-death-bleed" } },
			{ "PT_SigilOathDevourer", new[] { "gem:activate-hit", "gem:effect-target-life" } },
			{ "PT_SigilFrostWing", new[] { "item:PT_GemPatternChisel:2:1", "item:PT_GemUncutEffect:1:3" } }
		};

		[HarmonyPatch(typeof(Player), "OnSpawned")]
		private static class Spawn
		{
			/// <summary>
			/// Low priority lets the other spawn postfixes run first.
			/// </summary>
			[HarmonyPriority(Priority.Low)]
			private static void Postfix(Player __instance)
			{
				// Only the local player is migrated, as remote players are handled on their own
				// clients.
				if (__instance != Player.m_localPlayer || __instance.m_customData == null)
				{
					return;
				}
				try
				{
					Run(__instance);
				}
				catch (Exception ex)
				{
					Guard.Report("sigils: migration", ex);
				}
			}
		}
	}
}
