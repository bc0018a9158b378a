/*
 * Summons tamed bat minions for a gem and makes their bites deal a stored amount of damage. When
 * ZNetScene wakes, the Make patch clones the game's Bat prefab under the name PT_GemBat; Bats
 * returns without summoning while ZNetScene has no prefab by that name. Bats works out each bat's
 * health multiplier and bite and spawns the bats. It writes the bite and the owner's ID into each
 * bat's ZDO and tracks the bats oldest first in the shared mine list. The Damage prefix reads the
 * bite back from the ZDO of any attacker whose name starts with the prefab name, and rescales that
 * hit to it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.FX;
using PassiveTree.Support;
using UnityEngine;

namespace PassiveTree.Gems
{
	// The summoners' minions: tamed clones of the game's Bat prefab. The bite damage and the owner's
	// player ID ride in the bat's ZDO; the summoner keeps the living bats for the limit and the count.
	public static class GemSummons
	{
		public const string BatPrefab = "PT_GemBat";
		/// <summary>
		/// The Bats loop writes the bite under this key and the Damage prefix reads it back, so
		/// both sides must use the same key.
		/// </summary>
		private const string BiteKey = "pt.gem.bite";
		private const string OwnerKey = "pt.gem.owner";

		/// <summary>
		/// Time.time from which the next summon may start. It is set before the prefab lookup, so a
		/// failed lookup still starts the cooldown.
		/// </summary>
		private static float ready;
		public static int Summoned;
		public static float LastLife;
		public static float LastBite;
		/// <summary>
		/// Values of the most recent summon, written once the prefab is found and before any bat
		/// spawns.
		/// </summary>
		public static float LastSeconds;
		public static Character LastBat;
		/// <summary>
		/// Inactive parent object for the clone. It is created on the first Make call and reused by
		/// later ones.
		/// </summary>
		private static GameObject shelf;

		/// <summary>
		/// Bats summoned by this client, oldest first. Entries can be destroyed or dead, so every
		/// reader prunes the list first.
		/// </summary>
		private static readonly List<Character> mine = new List<Character>();

		public static int Alive
		{
			get
			{
				mine.RemoveAll(c => c == null || c.IsDead());
				return mine.Count;
			}
		}

		// Calls the gem's bats around the player; the oldest bats go first when the limit is reached.
		public static void Bats(Player me, Node e, float weaponBase)
		{
			// ForceProc bypasses only the cooldown; a null player still returns.
			if (me == null || (Time.time < ready && !GemRuntime.ForceProc))
			{
				return;
			}
			GemDef def = e.Def;
			SupportMods mods = e.Mods;
			int rank = e.Gem.Rank;
			ready = Time.time + Cooldowns.Of(def.P("cooldown") * mods.CooldownMore, Subject.PassiveEffect);
			mine.RemoveAll(c => c == null || c.IsDead());
			// Both values are rounded and then held to at least 1. For example, a limit of 2.4
			// gives 2 and a count of 0.3 gives 1.
			int limit = Mathf.Max(1, Mathf.RoundToInt(def.P("limit")));
			int count = Mathf.Max(1, Mathf.RoundToInt(def.P("count")));
			GameObject prefab = ZNetScene.instance?.GetPrefab(BatPrefab);
			if (prefab == null)
			{
				return;
			}
			float seconds = GemCast.Duration(e, def.P("duration"), GemCast.Scope(def));
			StatSet own = GemCast.Own(e);
			Subjects minion = Subjects.Of(new Subject[] { Subject.Minion });
			float healthInc = own.Total(Stat.MaxHealthPct, minion) + own.Alt(Stat.MaxHealthPct, Form.Inc, minion);
			// life is a multiplier on the bat's own max health, applied further down, not an
			// absolute health value.
			float life = GemCatalog.Value(def, "health", rank) * Effects.LayerOn(CreatureBonuses.MinionHealthFactor(Progress.Current?.Stats) - 1f, healthInc) * own.MulOf(Stat.MaxHealthPct, minion);
			// A quarter of the weapon base, scaled by rank, support and minion damage factors. For
			// example, a base of 40 with every factor at 1 gives a bite of 10.
			float bite = weaponBase * 0.25f * GemCatalog.Rank(1f, rank) * mods.MinionDamageMore * own.MulOf(Stat.MinionDamagePct) * own.MulOf(Stat.DamagePct, minion);
			LastLife = life;
			LastBite = bite;
			LastSeconds = seconds;
			for (int n = 0; n < count; n++)
			{
				// Makes room before each spawn by dropping the oldest bat. With a limit of 2, a
				// count of 3 and no bats alive, the third spawn evicts the first bat of the same
				// call. The entry leaves the list even when Despawn does not destroy the bat.
				while (mine.Count >= limit)
				{
					Character oldest = mine[0];
					mine.RemoveAt(0);
					Despawn(oldest);
				}
				// A random bearing, 1.5 m out from the player and 1.8 m up.
				Vector3 at = me.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 1.5f + Vector3.up * 1.8f;
				GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
				Character bat = go.GetComponent<Character>();
				// A clone without a Character is destroyed and skipped, and it is not counted.
				if (bat == null)
				{
					UnityEngine.Object.Destroy(go);
					continue;
				}
				// Without a valid net view no ZDO is written, so the bat's hits keep their own
				// damage.
				ZDO zdo = bat.m_nview != null && bat.m_nview.IsValid() ? bat.m_nview.GetZDO() : null;
				zdo?.Set(BiteKey, bite);
				zdo?.Set(OwnerKey, me.GetPlayerID());
				bat.SetTamed(true);
				EnemyDifficulty.Ensure(bat);
				// The multiplier is floored at 0.1, so a life of 0 still gives a tenth of the
				// bat's base health.
				EnemyDifficulty.SetScaledMaxHealth(bat, bat.GetMaxHealth() * Mathf.Max(0.1f, life));
				bat.SetHealth(bat.GetMaxHealth());
				MonsterAI ai = bat.GetComponent<MonsterAI>();
				if (ai != null)
				{
					ai.MakeTame();
					ai.SetFollowTarget(me.gameObject);
				}
				CharacterTimedDestruction timer = go.GetComponent<CharacterTimedDestruction>();
				if (timer != null)
				{
					// The prefab's timer does not start on awake, so this call alone starts the
					// countdown, with the gem's duration.
					timer.Trigger(seconds);
				}
				mine.Add(bat);
				Summoned++;
				LastBat = bat;
				WaveFx.Play(WaveFx.Cue.GemSummon, at, Vector3.up, 0.6f);
			}
		}

		private static void Despawn(Character c)
		{
			// Only the owner of the net view destroys the bat through ZNetScene; for any other
			// client the bat stays in the world.
			if (c == null || c.m_nview == null || !c.m_nview.IsValid())
			{
				return;
			}
			if (c.m_nview.IsOwner())
			{
				ZNetScene.instance?.Destroy(c.gameObject);
			}
		}

		// A summoned bat bites for the amount stored in its ZDO, whatever its own attack carries.
		[HarmonyPatch(typeof(Character), "Damage")]
		private static class Bite
		{
			/// <summary>
			/// Runs ahead of lower-priority Damage prefixes, so those see the rescaled hit.
			/// </summary>
			[HarmonyPriority(Priority.First)]
			private static void Prefix(HitData hit)
			{
				Character attacker = hit?.GetAttacker();
				if (attacker == null || attacker.m_nview == null || !attacker.m_nview.IsValid())
				{
					return;
				}
				// Matched by prefix because instances carry a suffix such as "(Clone)" after the
				// name.
				if (!attacker.gameObject.name.StartsWith(BatPrefab))
				{
					return;
				}
				float bite = attacker.m_nview.GetZDO().GetFloat(BiteKey, 0f);
				if (bite <= 0f)
				{
					return;
				}
				// If the hit carries damage, every damage type is scaled by bite/total, which
				// keeps the mix of types. For example, a total of 8 and a bite of 12 scale each
				// type by 1.5. A hit with no damage gets the whole bite as pierce.
				float total = hit.m_damage.GetTotalDamage();
				if (total <= 0f)
				{
					hit.m_damage.m_pierce = bite;
					return;
				}
				hit.m_damage.Modify(bite / total);
			}
		}

		// Clones the game's bat once per scene onto an inactive shelf, so the clone never wakes there.
		[HarmonyPatch(typeof(ZNetScene), "Awake")]
		private static class Make
		{
			private static void Postfix(ZNetScene __instance)
			{
				try
				{
					// A second Awake finds the clone already present and does not clone it again.
					if (__instance.GetPrefab(BatPrefab) != null)
					{
						return;
					}
					GameObject source = __instance.GetPrefab("Bat");
					if (source == null)
					{
						return;
					}
					if (shelf == null)
					{
						shelf = new GameObject("PT_GemSummonShelf");
						// The inactive parent keeps the clone's components from running, and
						// DontDestroyOnLoad keeps the clone across scene loads.
						shelf.SetActive(false);
						UnityEngine.Object.DontDestroyOnLoad(shelf);
					}
					GameObject clone = UnityEngine.Object.Instantiate(source, shelf.transform);
					clone.name = BatPrefab;
					Character c = clone.GetComponent<Character>();
					if (c != null)
					{
						c.m_faction = Character.Faction.PlayerSpawned;
						c.m_name = L.Id("gem.bat.name", "Brood Bat");
						c.m_boss = false;
					}
					CharacterDrop drop = clone.GetComponent<CharacterDrop>();
					if (drop != null)
					{
						// Removed at once so the bats drop no loot, and the component is gone
						// before the clone is handed to Content.Prefab.
						UnityEngine.Object.DestroyImmediate(drop);
					}
					CharacterTimedDestruction timer = clone.GetComponent<CharacterTimedDestruction>() ?? clone.AddComponent<CharacterTimedDestruction>();
					timer.m_triggerOnAwake = false;
					// 12 s is only the timer's fallback timeout; Bats triggers the timer with the
					// gem's own duration.
					timer.m_timeoutMin = timer.m_timeoutMax = 12f;
					clone.AddComponent<Minions.Mark>();
					Content.Prefab(clone);
				}
				catch (Exception ex)
				{
					// After a failure the prefab stays missing, so Bats summons nothing.
					Plugin.Log?.LogError("Gems: bat prefab " + ex);
				}
			}
		}
	}
}
