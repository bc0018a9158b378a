/*
 * Once a second, the Publish postfix computes one float per entry in names from the local player's
 * tree stats. It writes each to the player's own ZDO under a hashed key, then writes per-gem
 * differences under keys built from the row name and the gem's id hash. The damage, ailment and
 * regeneration patches and the public getters classify a creature with Of and read those floats
 * back from the keeper's ZDO by the same index. The order of names, the v[] assignments in Compute
 * and the index passed to Read must therefore stay in step. Gem rows are found through the hash
 * MarkGem stores on a creature's ZDO, and through actingFor, which ActFor sets and ActDone
 * restores.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Applies what the tree says about pets, companions and minions to those creatures.
///
/// A tamed creature reads the keeper's Pet rows, plus the Companion rows when it has an owner; a summoned
/// creature reads the keeper's Minion rows. Rows are published onto the keeper's own ZDO on an ownership
/// tick and read back from the replicated copy, so every peer sees the same bonuses for the keeper's creatures.
/// </summary>
public static class CreatureBonuses
{
	/// <summary>
	/// The flags are not exclusive: a Companion is always also a Pet, a Minion is never a Pet, and
	/// a skeleton minion may also be marked Companion. A null Keeper means no rows apply at all.
	/// </summary>
	public struct Role
	{
		public Player Keeper;
		public bool Pet;
		public bool Companion;
		public bool Minion;
	}

	// Test hooks added to the published minion damage and health rows.
	internal static float TestMinionDamage;
	internal static float TestMinionHealth;

	/// <summary>
	/// The position in this array is the row number used everywhere: Compute writes v[i], and Read
	/// and GemSlot hash names[i]. Inserting or reordering an entry shifts every row after it.
	/// </summary>
	private static readonly string[] names = {
		"dmg.c", "dmg.p", "dmg.m", "hp.c", "hp.p", "hp.m", "tk.c", "tk.p", "tk.m", "rg.c", "ar.c", "ar.m",
		"gd.c", "gh.c", "gd.m", "gh.m", "rs.m", "am.m", "as.m", "ms.m", "sh.m", "cc.m", "cd.m", "ag.m", "rg.m",
		"rs.c", "rs.p", "dl.m", "dx.m", "th.m", "sk.d", "sk.h"
	};
	/// <summary>
	/// Lazily filled cache of hashed keys, where zero means not yet hashed.
	/// </summary>
	private static readonly int[] keys = new int[names.Length];

	/// <summary>
	/// Row count, matching the length of every published vector.
	/// </summary>
	public static int Slots { get => names.Length; }

		// One cached ZDO key per published value.
		private static int K(int i, string name)
		{
			// An index outside the cache still gets the same key, just uncached.
			if (i < 0 || i >= keys.Length) return StringExtensionMethods.GetStableHashCode("pt.cb." + name);
			if (keys[i] == 0) keys[i] = StringExtensionMethods.GetStableHashCode("pt.cb." + name);
			return keys[i];
		}

		/// <summary>
		/// Folds added rows and multiplicative rows into one added-style number, so readers only
		/// ever use 1 + row. With added 0.5 and more 1.2 this gives 1.5 * 1.2 - 1 = 0.8. When more
		/// is about 1, added is returned unchanged.
		/// </summary>
		private static float Slot(StatSet s, Stat stat, Subject who)
		{
			var rows = Subjects.Of(who).Slotted();
			var added = s.Get(stat, rows);
			var more = MoreOf(s, stat, who);
			return Mathf.Approximately(more, 1) ? added : (1 + added) * more - 1;
		}

		private static float MoreOf(StatSet s, Stat stat, Subject who)
		{
			// Only stats in MoreDamage.Hand have a multiplicative part; every other stat gets a
			// factor of 1.
			return MoreDamage.Hand.Contains(stat) ? s.MulOf(stat, Subjects.Of(who).Slotted()) : 1;
		}

		/// <summary>
		/// Passes a share of the keeper's own unscoped stat to the subject, scaled by the subject's
		/// more factor. With transfer 0.25, own 0.4 and more 1, the result is 0.1. A negative
		/// transfer is floored to 0, giving no row rather than a penalty.
		/// </summary>
		private static float Gift(StatSet s, Subject who, Subject what, Stat own)
		{
			var rows = Subjects.Of(who, what);
			var pct = Mathf.Max(0, s.Get(Stat.ModifierTransferPct, rows.Slotted()));
			return pct > 0 ? pct * s.Get(own) * MoreOf(s, own, who) : 0;
		}

		/// <summary>
		/// Makes the next publish happen on the next tick instead of waiting for the regular interval.
		/// </summary>
		public static void PublishSoon()
		{
			Publish.Soon();
		}

	[HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
	private static class Publish
	{
		private static float next;

		internal static void Soon()
		{
			// A zero deadline lets the Time.time check pass on the very next FixedUpdate.
			next = 0;
		}

		/// <summary>
		/// Gem hashes written by the last publish, compared with this round's set to find whose
		/// rows must be zeroed.
		/// </summary>
		private static readonly HashSet<int> published = new();
		private static readonly List<int> stale = new();

		private static void Postfix(Player __instance)
		{
				// Only the local player's owned ZDO is written, throttled to once per second of
				// game time.
				if (__instance != Player.m_localPlayer || Time.time < next || __instance.m_nview == null
					|| !__instance.m_nview.IsOwner()) return;
				// The deadline is moved before the ZDO null check, so a missing ZDO also waits a
				// full second.
				next = Time.time + 1;
				var zdo = __instance.m_nview.GetZDO();
				var s = Progress.Current?.Stats;
			if (zdo == null) return;
			// When the player is dead or has no stats, v stays zero except the minion crit chance
			// row, which keeps its base, and the loop below writes them, clearing the bonuses.
			var v = new float[names.Length];
			var live = s != null && !__instance.IsDead();
			// The common rows are computed outside any gem's scope.
			int a = Gems.GemScope.Enter(null);
			// Leave runs in finally so that an exception in Compute cannot leave the null scope
			// entered.
			try { if (live) Compute(s, v); } finally { Gems.GemScope.Leave(a); }
			if (!live) v[21] = MinionChance(null);
			for (var i = 0; i < v.Length; i++)
			{
				var key = K(i, names[i]);
				// Only changed values are written, so an unchanged row causes no ZDO update.
				if (!Mathf.Approximately(zdo.GetFloat(key, 0), v[i])) zdo.Set(key, v[i]);
			}
			// The common rows are handed on so each gem's rows can be stored as differences from
			// them.
			PublishGems(zdo, live ? s : null, v);
		}

			/// <summary>
			/// Fills v by row index, once for the common rows and once per minion gem with that
			/// gem's stat set.
			/// </summary>
			private static void Compute(StatSet s, float[] v)
			{
				v[0] = Slot(s, Stat.DamagePct, Subject.Companion);
				v[1] = Slot(s, Stat.DamagePct, Subject.Pet);
				v[2] = Slot(s, Stat.DamagePct, Subject.Minion);
				v[3] = Slot(s, Stat.MaxHealthPct, Subject.Companion);
				v[4] = Slot(s, Stat.MaxHealthPct, Subject.Pet);
				v[5] = Slot(s, Stat.MaxHealthPct, Subject.Minion);
				v[6] = Slot(s, Stat.DamageTakenPct, Subject.Companion);
				v[7] = Slot(s, Stat.DamageTakenPct, Subject.Pet);
				v[8] = Slot(s, Stat.DamageTakenPct, Subject.Minion);
				v[9] = Slot(s, Stat.HealthRegenPct, Subject.Companion);
				// Row 10 uses only the flat part of the companion armour rows, without the more
				// factor.
				v[10] = s.Flat(Stat.ArmorPct, Subjects.Of(Subject.Companion).Slotted());
				v[11] = Slot(s, Stat.AilmentResistPct, Subject.Minion);
				v[12] = Gift(s, Subject.Companion, Subject.DamageBonuses, Stat.DamagePct);
				v[13] = Gift(s, Subject.Companion, Subject.HealthBonuses, Stat.MaxHealthPct);
				v[14] = Gift(s, Subject.Minion, Subject.DamageBonuses, Stat.DamagePct);
				v[15] = Gift(s, Subject.Minion, Subject.HealthBonuses, Stat.MaxHealthPct);
				v[16] = Slot(s, Stat.ResistancePct, Subject.Minion);
				v[17] = Slot(s, Stat.ArmorFlat, Subject.Minion);
				v[18] = Slot(s, Stat.AttackSpeedPct, Subject.Minion);
				v[19] = Slot(s, Stat.MoveSpeedPct, Subject.Minion);
				v[20] = Slot(s, Stat.ShieldFlat, Subject.Minion);
				v[21] = MinionChance(s);
				v[22] = Slot(s, Stat.CritDamagePct, Subject.Minion);
				// Row 23 reads the unslotted minion rows directly, with no more factor.
				v[23] = s.Get(Stat.AggressionPct, Subjects.Of(Subject.Minion));
				// Flat rows only, never below zero.
				v[24] = Mathf.Max(0, s.Flat(Stat.HealthRegenPct, Subjects.Of(Subject.Minion).Slotted()));
				v[25] = Slot(s, Stat.ResistancePct, Subject.Companion);
				v[26] = Slot(s, Stat.ResistancePct, Subject.Pet);
				// The minion rows that only apply at low health: the difference between the rows read under
				// that condition and the rows read without it.
				Subjects rows = Subjects.Of(Subject.Minion).Slotted();
				// Baseline added and multiplicative minion damage without the low-health
				// condition.
				float addedDmg = s.Get(Stat.DamagePct, rows), moreDmg = s.MulOf(Stat.DamagePct, rows);
				var b = Conditions.As(Condition.ReceiverLowHealth,
					() => (s.Get(Stat.DamagePct, rows), s.MulOf(Stat.DamagePct, rows)));
				// Row 27 is the extra added damage at low health. Row 28 is the ratio of the more
				// factors minus 1: a baseline of 1.2 and a low-health value of 1.5 give 0.25. The
				// 0.01 floor keeps a zero baseline from dividing by zero.
				v[27] = b.Item1 - addedDmg;
				v[28] = b.Item2 / Mathf.Max(0.01f, moreDmg) - 1;
				// A flag row, read by Of to let skeleton minions count as companions.
				v[29] = s.Has(Stat.LoneThrall) ? 1 : 0;
				v[30] = Slot(s, Stat.DamagePct, Subject.Skeleton);
				v[31] = Slot(s, Stat.MaxHealthPct, Subject.Skeleton);
				// The test hooks reach only rows 2 and 5, after every other row is set.
				v[2] += TestMinionDamage;
				v[5] += TestMinionHealth;
			}

			// Per-gem rows: what each working minion gem's own scope adds on top of the common rows.
			private static void PublishGems(ZDO zdo, StatSet s, float[] common)
			{
				var seen = new HashSet<int>();
				// With no stats no gem is computed, so every previously published gem's rows are
				// cleared below.
				var g = s != null ? Gems.GemPlayer.Scheme : null;
				if (g != null)
					foreach (var node in g.Nodes.Values)
						if (node.Works && node.Def.Chips.Length > 0 && (node.Def.Tags & Gems.Tag.Minion) != 0)
						{
							// A gem is identified by the stable hash of its Id, the same hash
							// MarkGem and ActFor use.
							int id = StringExtensionMethods.GetStableHashCode(node.Def.Id);
							if (!seen.Add(id)) continue;            // a second node of the same gem: the first already carries it
							var own = new float[names.Length];
							int b = Gems.GemScope.Enter(node);
							try
							{
								// SkillReach.Rows may supply a gem-specific stat set; otherwise
								// the shared stats are used.
								Compute(Gems.SkillReach.Rows(node) ?? s, own);
								// This gem's row 2 also gains FirstSwarm.Dexterity(s) * 0.01 times
								// the minion more factor: 40 with a factor of 1 adds 0.4.
								if (node.Def.Id == "granted-lesser-blood-swarm")
									own[2] += FirstSwarm.Dexterity(s) * 0.01f * MoreOf(s, Stat.DamagePct, Subject.Minion);
							}
							finally { Gems.GemScope.Leave(b); }
							// Storing own minus common lets Read add the two back together. Common
							// 0.3 and gem 0.5 store 0.2, and a reader sums 0.5.
							for (int i = 0; i < own.Length; i++)
								SetIf(zdo, GemSlot(i, id), own[i] - common[i]);
						}
				// Gems that are no longer present have their rows cleared.
				stale.Clear();
				// Stale ids go into a separate list because published is modified in the loop
				// below.
				foreach (var id in published) if (!seen.Contains(id)) stale.Add(id);
				foreach (var id in stale)
				{
					for (int i = 0; i < names.Length; i++) SetIf(zdo, GemSlot(i, id), 0);
					published.Remove(id);
				}
				// Recorded only after clearing, so next round's comparison sees exactly this
				// round's gems.
				foreach (var id in seen) published.Add(id);
			}
			private static void SetIf(ZDO zdo, int key, float v)
			{
				// A missing key reads as 0, so writing a zero to a row that was never set is
				// skipped.
				if (!Mathf.Approximately(zdo.GetFloat(key, 0), v)) zdo.Set(key, v);
			}
		}

		// A kept creature's incoming damage. Prefix on the owner only (the damage arrives there).
		[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
		private static class Taken
		{
			/// <summary>
			/// Runs before the damage is applied, on the owner only, so changes to hit alter what
			/// the creature takes. The order is the taken factor, then armour, then resistance.
			/// </summary>
			private static void Prefix(Character __instance, HitData hit)
			{
				if (__instance == null || __instance.IsPlayer() || hit == null || __instance.m_nview == null
					|| !__instance.m_nview.IsOwner()) return;
				var r = Of(__instance);
				if (r.Keeper == null) return;
				var by = TakenFactor(__instance);
				if (!Mathf.Approximately(by, 1)) hit.m_damage.Modify(by);
				// Companions get the keeper's armour row; pets and companions get the resist rows,
				// taken off every elemental and spirit damage type, capped at 75%.
				float armour = r.Companion ? Read(r.Keeper, 10) : 0;
				if (armour > 0) hit.ApplyArmor(armour);
				// Pet and companion resists add, because a companion is also a pet: 0.5 plus 0.4
				// is clamped to 0.75. A negative sum is clamped to 0.
				float res = Mathf.Clamp((r.Pet ? Read(r.Keeper, 26) : 0) + (r.Companion ? Read(r.Keeper, 25) : 0), 0, 0.75f);
				if (res > 0)
				{
					hit.m_damage.m_fire      *= 1 - res;
					hit.m_damage.m_frost     *= 1 - res;
					hit.m_damage.m_lightning *= 1 - res;
					hit.m_damage.m_poison    *= 1 - res;
					hit.m_damage.m_spirit    *= 1 - res;
				}
			}
		}

	// Minions only (row 11): shortens burning, poison, frost and lightning on the owner, by at most 90%.
	[HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
	private static class MinionAilments
	{
		private static readonly int[] Ailments = { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectFrost, SEMan.s_statusEffectLightning };

		private static void Postfix(SEMan __instance, StatusEffect __result)
		{
			var c = __instance?.m_character;
			// Acts only on a non-player creature's effect with a positive duration, on the peer
			// owning that creature.
			if (__result == null || c == null || c.IsPlayer() || __result.m_ttl <= 0 || c.m_nview == null || !c.m_nview.IsOwner()) return;
			var h = __result.NameHash();
			bool ailment = false;
			foreach (var a in Ailments) if (a == h) { ailment = true; break; }
			if (!ailment) return;
			var r = Of(c);
			if (!r.Minion || r.Keeper == null) return;
			// A row of 0.3 turns a 10 second burn into 7 seconds. The 0.9 cap always leaves at
			// least a tenth of the duration.
			float by = Mathf.Clamp(Read(r.Keeper, 11, c), 0, 0.9f);
			if (by > 0) __result.m_ttl *= 1 - by;
		}
	}

		[HarmonyPatch(typeof(BaseAI), "UpdateRegeneration")]
		private static class Regen
		{
			private static void Prefix(BaseAI __instance, out float __state)
			{
				// Health before regeneration, handed to the postfix as state.
				__state = __instance.m_character != null ? __instance.m_character.GetHealth() : 0;
			}
			private static void Postfix(BaseAI __instance, float __state)
			{
				var c = __instance.m_character;
				if (c == null || c.GetHealth() <= __state) return;
				var r = Of(c);
				if (!r.Companion || r.Keeper == null) return;
				float pct = Read(r.Keeper, 9);
				// Adds a share of what regeneration just healed: a gain of 10 with a row of 0.5
				// heals 5 more. Nothing happens when health did not rise.
				if (pct > 0) c.Heal((c.GetHealth() - __state) * pct, false);
			}
		}

		/// <summary>Which of the keeper's rows a creature of this role wears, and who the keeper is.</summary>
		public static Role Of(Character c)
		{
			var r = new Role();
			if (c == null || c.IsPlayer()) return r;
			r.Minion = TamingHunting.IsSummoned(c);
			// Summoned takes precedence over tamed, so a summoned tamed creature is only a Minion.
			r.Pet = !r.Minion && c.IsTamed();
			r.Companion = r.Pet && Companions.OwnerId(c) != 0;
			if (r.Companion) r.Keeper = Companions.Owner(c);
			// The companion owner is tried first; otherwise TamingHunting.Keeper supplies the
			// keeper for pets and minions.
			if (r.Keeper == null && (r.Pet || r.Minion)) r.Keeper = TamingHunting.Keeper(c);
			// With the keeper's row 29 set, skeleton minions also count as companions.
			if (r.Minion && r.Keeper != null && Read(r.Keeper, 29) > 0 && SkeletonForms.IsSkeleton(c)) r.Companion = true;
			return r;
		}

		private static bool LowHealth(Character c) => Levels.IsLow(c);

		/// <summary>True when a living minion is at low health and its keeper has any low-health damage row.</summary>
		public static bool LowHealthRows(Character c)
		{
			var r = Of(c);
			// Either low-health row counts, including a negative one, since the test is non-zero.
			return r.Minion && r.Keeper != null && !c.IsDead() && LowHealth(c)
				&& (Read(r.Keeper, 27, c) != 0 || Read(r.Keeper, 28, c) != 0);
		}

		/// <summary>A minion's damage multiplier: the keeper's low-health "more" row, then the skeleton
		/// damage row for skeletons. Separate from <see cref="DamageIncrease"/>, which holds the added kind.</summary>
		public static float DamageMore(Character c)
		{
			var r = Of(c);
			if (!r.Minion || r.Keeper == null) return 1;
			// Row 28 is stored as a ratio minus 1, so 1 + row restores the multiplier, floored at
			// 0.
			float more = LowHealth(c) ? Mathf.Max(0, 1 + Read(r.Keeper, 28, c)) : 1;
			float dungeons = Read(r.Keeper, 30, c);
			// For skeletons, row 30 multiplies on top: 1.25 * 1.2 = 1.5.
			return dungeons == 0 || !SkeletonForms.IsSkeleton(c) ? more : more * Mathf.Max(0, 1 + dungeons);
		}

		/// <summary>
		/// The skeleton damage multiplier from the given stats, never below zero.
		/// </summary>
		public static float SkeletonDamage(StatSet s)
		{
			// Computed straight from stats rather than a ZDO; with no stats the factor is 1.
			return s != null ? Mathf.Max(0, 1 + Slot(s, Stat.DamagePct, Subject.Skeleton)) : 1;
		}

		public static float SkeletonHealth(StatSet s)
		{
			return s != null ? Mathf.Max(0, 1 + Slot(s, Stat.MaxHealthPct, Subject.Skeleton)) : 1;
		}

		/// <summary>The creature's added damage percent from its keeper's rows for its role.</summary>
		public static float DamageIncrease(Character c)
		{
			var r = Of(c);
			if (r.Keeper == null) return 0;
			float v = 0;
			if (r.Pet) v += Read(r.Keeper, 1);
			// A companion also passes the Pet check above, so it sums row 1 together with rows 0
			// and 12.
			if (r.Companion) v += Read(r.Keeper, 0) + Read(r.Keeper, 12);
			if (r.Minion) v += Read(r.Keeper, 2, c) + Read(r.Keeper, 14, c) + (LowHealth(c) ? Read(r.Keeper, 27, c) : 0);
			// Blades also take the keeper's construct damage rows.
			if (ForgeHost.IsBlade(c)) v += Spores.Read(r.Keeper, Stat.DamagePct, Subject.Construct);
			return v;
		}

		/// <summary>Health multiplier, floored at 0.1 so stacked creature rows can never zero out a creature.</summary>
		public static float HealthFactor(Character c)
		{
			var r = Of(c);
			if (r.Keeper == null) return 1;
			float v = 0;
			if (r.Pet) v += Read(r.Keeper, 4);
			if (r.Companion) v += Read(r.Keeper, 3) + Read(r.Keeper, 13);
			if (r.Minion) v += Read(r.Keeper, 5, c) + Read(r.Keeper, 15, c);
			// The 0.1 floor means that v of -1.5 still leaves 0.1 of health.
			float outer = Mathf.Max(0.1f, 1 + v);
			float dungeons = r.Minion ? Read(r.Keeper, 31, c) : 0;
			// Skeleton minions also wear the skeleton health row.
			return dungeons == 0 || !SkeletonForms.IsSkeleton(c) ? outer : outer * Mathf.Max(0, 1 + dungeons);
		}

		/// <summary>Damage taken multiplier for the creature's role, clamped to 0.4 - 5.</summary>
		public static float TakenFactor(Character c)
		{
			var r = Of(c);
			if (r.Keeper == null) return 1;
			float v = 0;
			if (r.Pet) v += Read(r.Keeper, 7);
			if (r.Companion) v += Read(r.Keeper, 6);
			if (r.Minion) v += Read(r.Keeper, 8, c);
			// A v of -0.8 clamps to 0.4, and a v of 6 clamps to 5.
			return Mathf.Clamp(1 + v, 0.4f, 5f);
		}

		private static readonly int GemKey = StringExtensionMethods.GetStableHashCode("pt.cb.gem");
		private static readonly Dictionary<long, int> gemSlots = new();
		private static int GemSlot(int i, int gem)
		{
			// The gem hash is shifted left 8 bits and the row index fills the low bits, which
			// holds while names has under 256 entries. The string hash is memoised per pair.
			long k = ((long)gem << 8) | (uint)i;
			if (!gemSlots.TryGetValue(k, out int key)) gemSlots[k] = key = StringExtensionMethods.GetStableHashCode("pt.cb." + names[i] + "#" + gem);
			return key;
		}

		/// <summary>Marks a creature's ZDO as spawned by the given gem.</summary>
		public static void MarkGem(ZDO zdo, string gemId)
		{
			if (zdo != null && !string.IsNullOrEmpty(gemId)) zdo.Set(GemKey, StringExtensionMethods.GetStableHashCode(gemId), false);
		}

		private static int GemOf(Character c)
		{
			// 0 when the creature has no valid view or was never marked.
			return c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO().GetInt(GemKey, 0) : 0;
		}

		/// <summary>The gem currently acting, per thread; its rows are read in addition to a creature's own gem.</summary>
		[ThreadStatic] private static int actingFor;

		/// <summary>
		/// Returns the previous value, so calls nest: keep the result of ActFor and pass it to
		/// ActDone. The field is per thread, so other threads do not see it.
		/// </summary>
		public static int ActFor(string gemId)
		{
			int r = actingFor;
			actingFor = string.IsNullOrEmpty(gemId) ? 0 : StringExtensionMethods.GetStableHashCode(gemId);
			return r;
		}

		public static void ActDone(int was) => actingFor = was;

		private static float Read(Player keeper, int i)
		{
			// The common row only, with no gem rows; used for pet and companion rows and for row
			// 29.
			return keeper?.m_nview?.GetZDO()?.GetFloat(K(i, names[i]), 0) ?? 0;
		}

		/// <summary>
		/// The keeper's common row, plus the row of the gem that spawned the creature, plus the row of the
		/// gem currently acting when that is a different one.
		/// </summary>
		private static float Read(Player keeper, int i, Character c)
		{
			var zdo = keeper?.m_nview?.GetZDO();
			if (zdo == null) return 0;
			float v = zdo.GetFloat(K(i, names[i]), 0);
			int own = GemOf(c);
			if (own != 0) v += zdo.GetFloat(GemSlot(i, own), 0);
			// The acting gem is skipped when it is the creature's own, so that row is not counted
			// twice.
			if (actingFor != 0 && actingFor != own) v += zdo.GetFloat(GemSlot(i, actingFor), 0);
			return v;
		}

		/// <summary>A minion character's row i: the keeper's own slot plus its gems' ones.</summary>
		private static float MinionRead(Character c, int i)
		{
			var r = Of(c);
			return r.Minion && r.Keeper != null ? Read(r.Keeper, i, c) : 0;
		}

		public static float MinionDamageIncrease(StatSet s)
		{
			// The same sum as rows 2 and 14 plus the test hook, computed straight from stats
			// without a ZDO.
			return s != null ? Slot(s, Stat.DamagePct, Subject.Minion) + Gift(s, Subject.Minion, Subject.DamageBonuses, Stat.DamagePct) + TestMinionDamage : 0;
		}

		public static float MinionHealthFactor(StatSet s)
		{
			// The same health factor as rows 5 and 15 with the 0.1 floor; with no stats it is 1.
			return s != null ? Mathf.Max(0.1f, 1 + Slot(s, Stat.MaxHealthPct, Subject.Minion) + Gift(s, Subject.Minion, Subject.HealthBonuses, Stat.MaxHealthPct) + TestMinionHealth) : 1;
		}

		public static float MinionCritChance(Character c)
		{
			// Not MinionRead: the base chance defaults to 0.05 and a keeper is not required.
			var r = Of(c);
			if (!r.Minion) return 0;
			var zdo = r.Keeper?.m_nview?.GetZDO();
			if (zdo == null) return 0.05f;
			int gem = GemOf(c);
			// A default of 0.05 applies when the keeper has not published row 21. Gem rows add on
			// top in the same way as in Read.
			return zdo.GetFloat(K(21, names[21]), 0.05f)
				+ (gem != 0 ? zdo.GetFloat(GemSlot(21, gem), 0) : 0)
				+ (actingFor != 0 && actingFor != gem ? zdo.GetFloat(GemSlot(21, actingFor), 0) : 0);
		}

		public static float MinionCritDamage(Character c) => MinionRead(c, 22);

		public static float MinionAggression(Character c) => MinionRead(c, 23);

		public static float MinionRegen(Character c) => MinionRead(c, 24);

		public static float MinionResist(Character c) => MinionRead(c, 16);

		/// <summary>A pet's or companion's resistance from its keeper's rows (0 = none).</summary>
		public static float CompanionResist(Character c)
		{
			var r = Of(c);
			if (r.Keeper == null) return 0;
			return (r.Pet ? Read(r.Keeper, 26) : 0) + (r.Companion ? Read(r.Keeper, 25) : 0);
		}

		public static float MinionArmour(Character c) => MinionRead(c, 17);

		public static float MinionAttackSpeed(Character c)
		{
			float v = MinionRead(c, 18);
			v = ForgeHost.AttackSpeedOf(c, v);
			return v;
		}

		public static float MinionMoveSpeed(Character c) => MinionRead(c, 19);

		public static float MinionShield(Character c) => MinionRead(c, 20);

		/// <summary>Minion critical chance: a base of 0.05 raised by the minion rows, clamped to 0 - 1.</summary>
		public static float MinionChance(StatSet stats) => Mathf.Clamp01(stats?.Apply(Stat.CritChance, 0.05f, Subjects.Of(Subject.Minion).Slotted()) ?? 0.05f);
}
