using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree
{
	/// <summary>Череда стрелков: если у оружия параметр «колесо стрелков» выше нуля,
	/// каждый выстрел берёт следующую подходящую ячейку расходников. Снаряды залпа
	/// распределяются по ячейкам заранее, а урон, толчок, эффект и модель каждого снаряда
	/// пересчитываются под его стрелок.</summary>
	public static class AmmoRotation
	{
		private static int cursor;
		private static string lastFired;
		public static int Picks;
		public static string LastPick = "";

		/* ------------------------------------------------------------------ череда */

		private static readonly List<ItemDrop.ItemData> cells = new List<ItemDrop.ItemData>();

		private static StatSet S => Progress.Current?.Stats;

		public static string LastFired => lastFired;

		private static bool On(Player p, ItemDrop.ItemData weapon)
		{
			StatSet s = S;
			return s != null && weapon?.m_shared != null
				&& !string.IsNullOrEmpty(weapon.m_shared.m_ammoType)
				&& s.Get(Stat.CellRotation, Subjects.Fighting(WeaponAffixes.For(weapon, true))) > 0f;
		}

		/// <summary>Ячейки расходников в порядке череды: под модулем снаряжения — слоты
		/// полосы стрелков по порядку, иначе стрелки инвентаря сверху вниз, слева направо.</summary>
		public static List<ItemDrop.ItemData> Cells(Player p)
		{
			cells.Clear();
			if (p == null)
			{
				return cells;
			}
			if (Gear.Module.On)
			{
				/* полоса: столько ячеек, сколько показано, начиная со слота 13 */
				int shown = State.ArrowCount(p);
				for (int i = 0; i < shown; i++)
				{
					cells.Add(Gear.Cells.At(p, (Slot)(13 + i)));
				}
				return cells;
			}
			/* без модуля — стрелки инвентаря по позиции в сетке */
			List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>();
			foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
			{
				if (it?.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
				{
					all.Add(it);
				}
			}

			all.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y)
				: a.m_gridPos.x.CompareTo(b.m_gridPos.x));
			cells.AddRange(all);
			return cells;
		}

		private static bool Fits(Player p, ItemDrop.ItemData it, string type)
		{
			return it?.m_shared != null && it.m_stack > 0
				&& it.m_shared.m_ammoType == type
				&& p.GetInventory().ContainsItem(it);
		}

		public static ItemDrop.ItemData Next(Player p, ItemDrop.ItemData weapon)
		{
			List<ItemDrop.ItemData> all = Cells(p);
			string type = weapon.m_shared.m_ammoType;
			int n = all.Count;
			if (n == 0)
			{
				return null;
			}
			// The double modulo keeps the index within 0..n-1 even when the cell count has shrunk
			// since the cursor was set.
			int idx = ((cursor % n) + n) % n;
			for (int a = 0; a < n; a++)
			{
				int i = (idx + a) % n;
				if (Fits(p, all[i], type))
				{
					// The cursor moves past the taken cell, so the next shot starts from the cell
					// after it.
					cursor = i + 1;
					Picks++;
					LastPick = $"cell {i + 1}/{n} ({all[i].m_dropPrefab?.name}), from {idx + 1}";
					return all[i];
				}
			}
			LastPick = $"no fitting ammunition in {n} cell(s)";
			return null;
		}

		public static void ResetOrder()
		{
			cursor = 0;
			lastFired = null;
		}
		private static string Id(ItemDrop.ItemData ammo)
		{
			return ammo?.m_dropPrefab != null ? ammo.m_dropPrefab.name : ammo?.m_shared?.m_name;
		}

		/* ----------------------------------------------------------------- выстрел */

		private static Attack burst;
		private static int index;

		/// <summary>Распределить снаряды залпа по ячейкам до первого выстрела: первый
		/// берёт стрелок в руке, остальные — следующие подходящие ячейки по череде
		/// с учётом уже взятого из каждой.</summary>
		private static int Plan(Player p, Attack a, int count)
		{
			// Planning runs once per burst. Later calls return the stored count, and outside the
			// current burst they return 0.
			if (planned >= 0 || a != burst)
			{
				return Mathf.Max(0, planned);
			}

			// The count is clamped to 1..64 to fit the plan array. With a count of 80, only 64
			// projectiles get their own entry.
			count = Mathf.Clamp(count, 1, plan.Length);
			plan[0] = a.m_ammoItem;
			planned = 1;
			// With a single shot, no ammunition in hand, or rotation off, every projectile uses
			// the ammunition in hand.
			if (count == 1 || a.m_ammoItem == null || !On(p, a.m_weapon))
			{
				for (int i = 1; i < count; i++)
				{
					plan[i] = a.m_ammoItem;
				}

				planned = count;
				return planned;
			}
			List<ItemDrop.ItemData> all = Cells(p);
			// Cells beyond the size of used are not considered.
			int n = Mathf.Min(all.Count, used.Length);
			string type = a.m_weapon.m_shared.m_ammoType;
			for (int a0 = 0; a0 < n; a0++)
			{
				used[a0] = 0;
			}

			for (int i = 1; i < count; i++)
			{
				ItemDrop.ItemData pick = null;
				if (n > 0)
				{
					int idx = ((cursor % n) + n) % n;
					for (int a0 = 0; a0 < n && pick == null; a0++)
					{
						int k = (idx + a0) % n;
						ItemDrop.ItemData it = all[k];
						// used counts what the plan has already taken from each cell. A stack of 2
						// can then serve at most two projectiles of one volley.
						if (Fits(p, it, type) && it.m_stack - used[k] > 0)
						{
							used[k]++;
							pick = it;
							cursor = k + 1;
						}
					}
				}

				// When no cell fits, the projectile falls back to the ammunition in hand.
				plan[i] = pick ?? a.m_ammoItem;
			}

			planned = count;
			return planned;
		}
		private static readonly ItemDrop.ItemData[] plan = new ItemDrop.ItemData[64];
		private static readonly int[] used = new int[64];
		private static int planned = -1;

		/// <summary>Списать стрелки залпа по распределению: каждый снаряд — из своей ячейки,
		/// а если её уже нет — любой стрелок того же названия. Сбережённые выстрелы
		/// не списываются. Возвращает true, если траты теперь ведёт этот путь.</summary>
		internal static bool PayPlanned(Player p, Attack a, int shots, Func<bool> saved,
			out int paid, out int free)
		{
			paid = 0;
			free = 0;
			if (a != burst || !On(p, a.m_weapon))
			{
				return false;
			}

			int count = Plan(p, a, a.m_projectiles);
			Inventory inv = p.GetInventory();
			// Entry 0 is the ammunition in hand and is never charged here. Only the last shots
			// entries are charged: with count 5 and shots 2, i runs over 3 and 4.
			for (int i = Mathf.Max(1, count - shots); i < count; i++)
			{
				if (saved())
				{
					free++;
					continue;
				}

				ItemDrop.ItemData prior = plan[i];
				// If the planned stack is gone, one item with the same name is taken from anywhere
				// in the inventory.
				if (prior != null && inv.ContainsItem(prior) && prior.m_stack > 0)
				{
					inv.RemoveItem(prior, 1);
					paid++;
				}
				else if (prior != null && inv.CountItems(prior.m_shared.m_name) > 0)
				{
					inv.RemoveItem(prior.m_shared.m_name, 1);
					paid++;
				}
			}
			return true;
		}

		[HarmonyPatch(typeof(Attack), "UseAmmo")]
		private static class Pay
		{
			[HarmonyPriority(Priority.First)]
			private static void Prefix(Attack __instance)
			{
				/* до списания: в руке должен стоять тот стрелок, чья очередь */
				Player p = __instance.m_character as Player;
				if (p == null || p != Player.m_localPlayer || !On(p, __instance.m_weapon))
				{
					return;
				}
				try
				{
					ItemDrop.ItemData ammo = Next(p, __instance.m_weapon);
					if (ammo != null && p.GetAmmoItem() != ammo)
					{
						/* снарядить через EquipItem, чтобы игра сама сняла прежний стрелок */
						p.EquipItem(ammo, false);
						// If EquipItem did not take the item, the ammunition slot is set directly
						// and the equipped flags are kept consistent.
						if (p.GetAmmoItem() != ammo)
						{
							/* предмет не принят на эту руку — ведём вручную */
							ItemDrop.ItemData prev = p.m_ammoItem;
							if (prev != null)
							{
								prev.m_equipped = false;
							}

							p.m_ammoItem = ammo;
							ammo.m_equipped = true;
						}
					}

					LastPick += "; in hand " + p.GetAmmoItem()?.m_dropPrefab?.name;
				}
				catch (Exception ex)
				{
					Guard.Report("ammo rotation", ex);
				}
			}
		}

		[HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
		private static class Burst
		{
			[HarmonyPriority(Priority.First)]
			private static void Prefix(Attack __instance)
			{
				burst = null;
				planned = -1;
				if (__instance.m_character == null || __instance.m_character != Player.m_localPlayer)
				{
					return;
				}
				if (string.IsNullOrEmpty(Id(__instance.m_ammoItem)))
				{
					return;
				}

				burst = __instance;
				index = 0;
				LastVolley.Clear();
			}

			private static void Finalizer()
			{
				burst = null;
				planned = -1;
				/* пометка живёт только в пределах залпа, иначе её забрал бы
				 * следующий удар, не связанный с этим снарядом */
				HitContext.Set(HitTag.AmmoSwitched | HitTag.AmmoRepeated, HitTag.None);
			}
		}

		public static readonly List<string> LastVolley = new List<string>();

		private const HitTag Mask = HitTag.AmmoSwitched | HitTag.AmmoRepeated;

		[HarmonyPatch(typeof(SEMan), "ModifyAttack")]
		private static class PerProjectile
		{
			[HarmonyPriority(Priority.First)]
			private static void Prefix(SEMan __instance, ref HitData __1)
			{
				Attack a = burst;
				if (a == null || __instance.m_character != a.m_character || __1 == null)
				{
					return;
				}

				int n = Plan(a.m_character as Player, a, a.m_projectiles);
				ItemDrop.ItemData prior = a.m_ammoItem;
				// Projectiles beyond the plan keep the ammunition in hand.
				ItemDrop.ItemData mine = index < n ? plan[index] : prior;
				// Different items with the same shared data hit the same way, so nothing needs
				// recalculating.
				if (mine != null && prior != null && mine != prior && mine.m_shared != prior.m_shared)
				{
					Swap(a, __1, prior, mine);
				}

				string id = Id(mine);
				HitContext.Set(Mask,
					string.IsNullOrEmpty(lastFired) ? HitTag.None
						: id == lastFired ? HitTag.AmmoRepeated
						: HitTag.AmmoSwitched);
				lastFired = id;
				// The debug list is capped at 32 entries.
				if (LastVolley.Count < 32)
				{
					LastVolley.Add(id);
				}

				index++;
			}
		}

		/// <summary>Пересчитать удар снаряда под выбранный для него стрелок: урон, толчок,
		/// эффект, возможность блока и уклонения.</summary>
		private static void Swap(Attack a, HitData hit, ItemDrop.ItemData was, ItemDrop.ItemData now)
		{
			/* доля — какая часть полного урона оружия и прежнего стрелка досталась этому удару */
			HitData.DamageTypes basis = a.m_weapon.GetDamage();
			HitData.DamageTypes full = basis;
			full.Add(was.GetDamage(), 1);
			float wf = full.GetTotalDamage();
			// For example, weapon 20 plus old arrow 30 makes 50. A hit of 25 gives a share of 0.5,
			// and with a new arrow of 40 the hit becomes (20+40)*0.5 = 30. With no full damage,
			// the share is 1.
			float share = wf > 0f ? hit.m_damage.GetTotalDamage() / wf : 1f;

			/* та же доля, но от урона оружия с выбранным стрелком */
			HitData.DamageTypes whole = basis;
			whole.Add(now.GetDamage(), 1);
			whole.Modify(share);
			hit.m_damage = whole;

			/* толчок — в той же пропорции, с силой выбранного стрелка */
			float selfForce = a.m_weapon.m_shared.m_attackForce * a.m_forceMultiplier;
			float fullForce = selfForce + was.m_shared.m_attackForce;
			if (fullForce > 0f)
			{
				// For example, own force 10 and old arrow 5 with a new arrow of 20 scale the push
				// by 30/15 = 2.
				hit.m_pushForce *= (selfForce + now.m_shared.m_attackForce) / fullForce;
			}

			StatusEffect wasSE = was.m_shared.m_attackStatusEffect;
			// Only the old arrow's effect is removed. An effect from another source stays on the
			// hit.
			if (wasSE != null && hit.m_statusEffectHash == wasSE.NameHash())
			{
				hit.m_statusEffectHash = 0;
			}

			StatusEffect nowSE = now.m_shared.m_attackStatusEffect;
			if (nowSE != null)
			{
				// A chance of 1 or more always applies, with no roll.
				if (now.m_shared.m_attackStatusEffectChance >= 1f
					|| UnityEngine.Random.value < now.m_shared.m_attackStatusEffectChance)
				{
					hit.m_statusEffectHash = nowSE.NameHash();
					hit.m_variant = now.m_shared.m_hitVariant;
				}
			}

			hit.m_blockable = a.m_weapon.m_shared.m_blockable && now.m_shared.m_blockable;
			hit.m_dodgeable = a.m_weapon.m_shared.m_dodgeable && now.m_shared.m_dodgeable;
		}

		/// <summary>Если у выбранного стрелка другой снаряд, вместо игрового создаётся снаряд
		/// этого стрелка с тем же ударом, а игровой уничтожается.</summary>
		[HarmonyPatch(typeof(Projectile), "Setup")]
		private static class Model
		{
			[HarmonyPriority(Priority.First)]
			private static bool Prefix(Projectile __instance, Character owner,
				Vector3 velocity, float hitNoise, HitData hitData,
				ItemDrop.ItemData item, ItemDrop.ItemData ammo)
			{
				Attack a = burst;
				// This relies on ModifyAttack having run for this projectile just before, so index
				// - 1 is its plan entry. swapping stops this prefix from acting again on the
				// replacement's own Setup.
				if (swapping || a == null || owner != a.m_character || index <= 0 || index - 1 >= planned)
				{
					return true;
				}

				ItemDrop.ItemData pick = plan[index - 1];
				ItemDrop.ItemData prior = a.m_ammoItem;
				if (pick == null || prior == null || pick == prior || pick.m_shared == prior.m_shared)
				{
					return true;
				}

				GameObject proj = pick.m_shared.m_attack?.m_attackProjectile;
				if (proj == null || proj == prior.m_shared.m_attack?.m_attackProjectile)
				{
					return true;
				}

				/* скорость — в пропорции суммы скоростей атаки и стрелка */
				float differSum = a.m_projectileVel + prior.m_shared.m_attack.m_projectileVel;
				float mineSum = a.m_projectileVel + pick.m_shared.m_attack.m_projectileVel;
				// For example, attack 10 with old arrow 30 and new arrow 50 scales the velocity by
				// 60/40 = 1.5. Sums of 0.1 or less leave it unchanged.
				Vector3 vel = differSum > 0.1f ? velocity * (mineSum / differSum) : velocity;

				GameObject go = UnityEngine.Object.Instantiate(proj, __instance.transform.position,
					__instance.transform.rotation);
				Projectile np = go.GetComponent<Projectile>();
				if (np == null)
				{
					UnityEngine.Object.Destroy(go);
					return true;
				}

				swapping = true;
				try
				{
					np.Setup(owner, vel, hitNoise, hitData, item, pick);
				}
				finally
				{
					swapping = false;
				}

				ZNetView znv = __instance.m_nview;
				if (znv != null && znv.IsValid())
				{
					// A networked object is destroyed through ZNetScene so the removal reaches
					// other peers.
					ZNetScene.instance.Destroy(__instance.gameObject);
				}
				else
				{
					UnityEngine.Object.Destroy(__instance.gameObject);
				}

				// Returning false skips Setup on the replaced projectile.
				return false;
			}
		}

		private static bool swapping;

		[HarmonyPatch(typeof(Player), "OnSpawned")]
		private static class Spawn
		{
			private static void Postfix(Player __instance)
			{
				if (__instance == Player.m_localPlayer)
				{
					ResetOrder();
				}
			}
		}
	}
}
