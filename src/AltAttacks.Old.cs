using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
	public static class AltAttacks
	{
		public sealed class Provider
		{
			public string Id;
			public Func<ItemDrop.ItemData, StatSet, bool> Applies;
			public Func<ItemDrop.ItemData, Attack, Attack> Make;
			public Func<string> Name;
		}

		private static readonly List<Provider> providers = new List<Provider>();

		static AltAttacks()
		{
			providers.Add(JotunHeir.LeapProvider);
			providers.Add(GroundStrike.Provider);
			providers.Add(Gems.StaffCurse.Provider);
			providers.Add(Bells.Provider);
			providers.Add(MinionSacrifice.Provider);
			providers.Add(MovementOps.HookProvider);
		}

		/// <summary>
		/// This maps every attack built by a provider, or marked in Mark, back to that provider.
		/// The table holds its keys weakly, so discarded attacks and clones are not kept alive.
		/// </summary>
		private static readonly ConditionalWeakTable<Attack, Provider> made
			= new ConditionalWeakTable<Attack, Provider>();

		/// <summary>Построить атаку без собственного действия: ни снаряда, ни урона,
		/// ни отдачи — только цена в эйтре.</summary>
		public static Attack Cast(ItemDrop.ItemData.SharedData sh, float eitr)
		{
			// A weapon whose secondary attack has no animation is treated as having none, so the
			// primary attack is cloned instead.
			Attack src = (sh.m_secondaryAttack != null && !string.IsNullOrEmpty(sh.m_secondaryAttack.m_attackAnimation))
				? sh.m_secondaryAttack : sh.m_attack;
			// The clone keeps the chosen attack's animation and timing. Only its effects and costs
			// are cleared, so the shared attack is left untouched.
			Attack a = src.Clone();
			a.m_attackType = Attack.AttackType.None;
			a.m_attackProjectile = null;
			a.m_spawnOnTrigger = null;
			a.m_attackEitr = Mathf.Max(0f, eitr);
			a.m_attackHealth = 0f;
			a.m_attackHealthPercentage = 0f;
			a.m_selfDamage = 0;
			a.m_recoilPushback = 0f;
			a.m_damageMultiplier = 0f;
			return a;
		}

		public static Provider MadeBy(Attack a)
		{
			Provider p;
			return a != null && made.TryGetValue(a, out p) ? p : null;
		}

		public static string NameOf(Attack a)
		{
			Provider p = MadeBy(a);
			return p?.Name?.Invoke();
		}
		private static readonly Dictionary<ItemDrop.ItemData.SharedData, Attack> originals
			= new Dictionary<ItemDrop.ItemData.SharedData, Attack>();

		private static readonly Dictionary<ItemDrop.ItemData.SharedData,
			Dictionary<Provider, Made>> cache = new Dictionary<ItemDrop.ItemData.SharedData, Dictionary<Provider, Made>>();

		private sealed class Made
		{
			public Attack Own;
			public Attack Attack;
		}

		/// <summary>Собственная вторичная атака — не наша переустановка. ItemData.m_shared
		/// разделён между копиями, так что оригинал запоминается по хэндлу, а не по значению.</summary>
		public static Attack Own(ItemDrop.ItemData.SharedData sh)
		{
			if (sh == null)
			{
				return null;
			}

			Attack remembered;
			if (originals.TryGetValue(sh, out remembered))
			{
				// The remembered original is valid only while the slot still holds one of our
				// attacks. Anything else means the item was rebuilt and the slot now holds its own
				// attack.
				if (MadeBy(sh.m_secondaryAttack) != null)
				{
					return remembered;
				}

				/* предмет собрали заново, а запись осталась — она устарела */
				originals.Remove(sh);
			}

			return sh.m_secondaryAttack;
		}

		/// <summary>Провайдер, чьи условия выполняются, — или null. Условие одно и то же
		/// для экипировки, представления и обмена ударами.</summary>
		private static Provider Pick(ItemDrop.ItemData it, StatSet s)
		{
			if (it?.m_shared == null || s == null)
			{
				return null;
			}

			// List order is priority: the first provider whose condition holds wins. A provider
			// that throws is reported and skipped, so later ones still get a chance.
			foreach (Provider p in providers)
			{
				try
				{
					if (p.Applies(it, s))
					{
						return p;
					}
				}
				catch (Exception ex)
				{
					Guard.Report("альтернативная атака " + p.Id, ex);
				}
			}

			return null;
		}

		private static Attack Get(ItemDrop.ItemData it, Provider p, Attack own)
		{
			ItemDrop.ItemData.SharedData sh = it.m_shared;
			Dictionary<Provider, Made> m;
			if (!cache.TryGetValue(sh, out m))
			{
				cache[sh] = m = new Dictionary<Provider, Made>();
			}

			Made entry;
			// The cached attack is reused only if it was built from the same own attack. A new own
			// attack forces a rebuild.
			if (m.TryGetValue(p, out entry) && entry.Own == own && entry.Attack != null)
			{
				return entry.Attack;
			}

			Attack built = null;
			try
			{
				built = p.Make(it, own);
			}
			catch (Exception ex)
			{
				Guard.Report("альтернативная атака " + p.Id, ex);
			}

			if (built != null)
			{
				// Add throws on an existing key, so any earlier entry is removed first.
				made.Remove(built);
				made.Add(built, p);
			}

			// A null result is cached as well. A failing Make is then not retried on every refresh
			// until the own attack changes.
			m[p] = new Made { Own = own, Attack = built };
			return built;
		}

		/// <summary>Атака, по которой сервер узнаёт само действие: найденная по имени анимации,
		/// иначе — выбранная. Один источник для обоих запросов.</summary>
		public static Attack Effective(ItemDrop.ItemData it, StatSet s)
		{
			ItemDrop.ItemData.SharedData sh = it?.m_shared;
			if (sh == null)
			{
				return null;
			}

			Attack own = Own(sh);
			Provider p = Pick(it, s);
			// If the provider built nothing, the weapon's own attack is used.
			Attack a = p != null ? (Get(it, p, own) ?? own) : own;
			/* бросок — другая форма снаряда; заменить снаряд значит не дать бросить */
			if (ThrownWeapons.Throws(it, s))
			{
				Attack t = ThrownWeapons.ThrowShape(it, a);
				if (t != null)
				{
					return t;
				}
			}

			return a;
		}

		/// <summary>Сколько орудий сейчас подменено — для молчания журнала.</summary>
		public static int Applied => originals.Count;

		/// <summary>Подставить атаку всем оружиям игрока, кого затронуло изменение,
		/// и вернуть любому.</summary>
		public static void Refresh(StatSet s)
		{
			Player p = Player.m_localPlayer;
			if (s == null || p == null)
			{
				RestoreAll();
				return;
			}
			Inventory inv = p.GetInventory();
			if (inv == null)
			{
				return;
			}
			seen.Clear();
			foreach (ItemDrop.ItemData it in inv.GetAllItems())
			{
				if (it?.m_shared == null || !it.IsWeapon())
				{
					continue;
				}
				seen.Add(it.m_shared);
				ItemDrop.ItemData.SharedData sh = it.m_shared;
				if (sh == null)
				{
					continue;
				}
				Attack own = Own(sh);
				Provider pr = Pick(it, s);
				Attack a = pr == null ? null : Get(it, pr, own);
				if (a == null)
				{
					Restore(sh);
					continue;
				}
				if (sh.m_secondaryAttack != a)
				{
					// Only the first original is kept. A later swap would otherwise record our own
					// previous attack as the original.
					if (!originals.ContainsKey(sh))
					{
						originals[sh] = own;
					}

					sh.m_secondaryAttack = a;
				}
			}

			/* предмет выбросили или убрали условие — возвращаем оригинал;
			 * иначе срабатывало бы и у бывшего орудия, и у другого такого же */
			drop.Clear();
			// Keys are gathered into a list first because Restore changes the dictionary, which
			// cannot happen while it is being enumerated.
			foreach (ItemDrop.ItemData.SharedData sh in originals.Keys)
			{
				if (!seen.Contains(sh))
				{
					drop.Add(sh);
				}
			}

			foreach (ItemDrop.ItemData.SharedData sh in drop)
			{
				Restore(sh);
			}

			Prune();
		}

		private static readonly HashSet<ItemDrop.ItemData.SharedData> seen
			= new HashSet<ItemDrop.ItemData.SharedData>();
		private static readonly List<ItemDrop.ItemData.SharedData> drop
			= new List<ItemDrop.ItemData.SharedData>();

		/// <summary>Забыть кэш, чьё оружие ушло. На многих оружиях игрок бывает в игре
		/// долго, а новые копии появляются непрерывно — без этого словарь растёт
		/// без границ.</summary>
		private static void Prune()
		{
			drop.Clear();
			foreach (ItemDrop.ItemData.SharedData sh in cache.Keys)
			{
				// A cache entry is kept while its weapon is in the inventory or its original is
				// still remembered.
				if (!seen.Contains(sh) && !originals.ContainsKey(sh))
				{
					drop.Add(sh);
				}
			}

			foreach (ItemDrop.ItemData.SharedData sh in drop)
			{
				cache.Remove(sh);
			}
		}

		public static void Refresh()
		{
			Refresh(Progress.Peek(Player.m_localPlayer)?.Stats);
		}

		private static void Restore(ItemDrop.ItemData.SharedData sh)
		{
			Attack original;
			if (!originals.TryGetValue(sh, out original))
			{
				return;
			}
			originals.Remove(sh);
			/* если предмет собрали заново, вернуть старый хэндл
			 * значило бы отменить чужое переоборудование */
			if (MadeBy(sh.m_secondaryAttack) != null)
			{
				sh.m_secondaryAttack = original;
			}
		}

		/// <summary>Вернуть все подменённые вторичные атаки.</summary>
		public static void RestoreAll()
		{
			if (originals.Count == 0)
			{
				return;
			}

			// This is a copy, because Restore removes keys from originals.
			List<ItemDrop.ItemData.SharedData> all = new List<ItemDrop.ItemData.SharedData>(originals.Keys);
			foreach (ItemDrop.ItemData.SharedData sh in all)
			{
				Restore(sh);
			}
		}

		/* ------------------------------------------------------------------ наблюдение */

		[HarmonyPatch(typeof(Humanoid), "StartAttack")]
		private static class Start
		{
			[HarmonyPriority(Priority.First)]
			private static void Prefix(Humanoid __instance, bool secondaryAttack, out Provider __state)
			{
				// The outer value goes into __state, so a nested StartAttack cannot lose it. The
				// Finalizer puts it back even when the call throws.
				__state = starting;
				starting = null;
				startingWeapon = null;
				if (!secondaryAttack || __instance == null || __instance != Player.m_localPlayer)
				{
					return;
				}

				ItemDrop.ItemData w = __instance.GetCurrentWeapon();
				starting = MadeBy(w?.m_shared?.m_secondaryAttack);
				startingWeapon = starting != null ? w : null;
			}

			private static void Finalizer(Provider __state)
			{
				starting = __state;
				startingWeapon = null;
			}
		}

		[ThreadStatic] private static Provider starting;
		[ThreadStatic] private static ItemDrop.ItemData startingWeapon;

		[HarmonyPatch(typeof(Attack), "Start")]
		private static class Mark
		{
			[HarmonyPriority(Priority.First + 1)]
			private static void Prefix(Attack __instance, ItemDrop.ItemData weapon)
			{
				if (starting == null || weapon == null || weapon != startingWeapon)
				{
					return;
				}
				/* Атака выдаётся клоном оружия — значит понести её может любая
				 * другая атака, её клон тоже. Метка ставится только свежему клону
				 * именно этого вторичного удара. */
				Attack sel = weapon.m_shared?.m_secondaryAttack;
				// The shared attack itself is never marked, and neither is a clone with a
				// different animation.
				if (sel == null || __instance == sel
					|| __instance.m_attackAnimation != sel.m_attackAnimation)
				{
					return;
				}
				made.Remove(__instance);
				made.Add(__instance, starting);
			}
		}

		/* ------------------------------------------------------------------- действие */

		private static void Forget()
		{
			RestoreAll();
			cache.Clear();
		}

		[HarmonyPatch(typeof(ObjectDB), "Awake")]
		private static class DbAwake
		{
			[HarmonyPriority(Priority.First)]
			private static void Prefix()
			{
				// Everything is undone before the database reloads. The Postfix then reapplies it
				// to the fresh item data.
				Forget();
			}

			[HarmonyPriority(Priority.Last)]
			private static void Postfix()
			{
				Refresh();
			}
		}

		[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
		private static class DbCopy
		{
			[HarmonyPriority(Priority.First)]
			private static void Prefix()
			{
				Forget();
			}

			[HarmonyPriority(Priority.Last)]
			private static void Postfix()
			{
				Refresh();
			}
		}

		[HarmonyPatch(typeof(Inventory), "Changed")]
		private static class InventoryChanged
		{
			private static void Postfix(Inventory __instance)
			{
				Player p = Player.m_localPlayer;
				if (p != null && __instance == p.GetInventory())
				{
					Refresh();
				}
			}
		}

		[HarmonyPatch(typeof(Player), "OnSpawned")]
		private static class Spawned
		{
			private static void Postfix(Player __instance)
			{
				if (__instance == Player.m_localPlayer)
				{
					Refresh();
				}
			}
		}

		[HarmonyPatch(typeof(Player), "OnDestroy")]
		private static class Gone
		{
			private static void Prefix(Player __instance)
			{
				if (__instance == Player.m_localPlayer)
				{
					RestoreAll();
				}
			}
		}

		/// <summary>В мир входят во второй раз тем же процессом — иначе те же статики
		/// ссылались бы на бывший объект.</summary>
		[HarmonyPatch(typeof(ZNet), "Shutdown")]
		private static class ExitWorld
		{
			[HarmonyPriority(Priority.First)]
			private static void Prefix()
			{
				RestoreAll();
			}
		}
	}
}
