/*
 * Turns the game's turret into a ballista construct, adds a siege hammer item that places it, and
 * attributes the ballista's bolt hits. Harmony postfixes on ObjectDB and ZNetScene call Ensure,
 * which builds the piece, then the hammer and its recipe, each only once. At placement, Take
 * freezes the player's stats and a hotbar crossbow into a Snapshot that is written to the piece's
 * ZDO. NotePlaced sends the server a trim request, and the server's list answer fills the static
 * counters that Count and Rank read. While a bolt is in Projectile.OnHit, the thread-static
 * shooter id marks every HitData built without an attacker; the mark is carried through Clone,
 * Serialize and Deserialize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
	public static class Ballista
	{
		/// <summary>
		/// Prefab name of the piece; the ghost, placement, tool-cost and menu patches compare game
		/// object names against it.
		/// </summary>
		public const string PieceId = "PT_Ballista";
		public const string HammerId = "PT_SiegeHammer";
		/// <summary>
		/// Name of the game prefab that MakePiece clones; when it is missing or has no Turret
		/// component, no ballista is made.
		/// </summary>
		const string Source = "piece_turret";
		public const float NotFiringAfter = 3f;

		internal static bool TestNoDrain;
		/// <summary>
		/// When not null, Take uses these rows in place of the crossbow's evaluated rows.
		/// </summary>
		internal static System.Collections.Generic.List<PassiveTree.Mod> TestCrossbowRows;

		/// <summary>
		/// Ask for a builder's list, the server's answer carrying that list, and a request that the
		/// server remove the oldest ballistas over the limit.
		/// </summary>
		const string RpcAsk = "PT_BalList", RpcAnswer = "PT_BalListR", RpcTrim = "PT_BalTrim";
		/// <summary>
		/// The ZRoutedRpc the handlers were last registered on. Register skips when it is still the
		/// current instance, so handlers are added once per instance and again for a new one.
		/// </summary>
		static ZRoutedRpc registered;
		/// <summary>
		/// The server's last answer as (ZDO id, placement time in ms), sorted oldest first by
		/// Answer.
		/// </summary>
		static readonly System.Collections.Generic.List<KeyValuePair<ZDOID, long>> mine = new System.Collections.Generic.List<KeyValuePair<ZDOID, long>>();
		/// <summary>
		/// Starting at -999 makes Fresh false and lets the first Refresh through its two-second
		/// throttle.
		/// </summary>
		static float askedAt = -999f, answeredAt = -999f;
		/// <summary>
		/// Local placements since the last answer. Count adds them to the list size, so placements
		/// made before the server replies still count.
		/// </summary>
		static int placedSinceAnswer;

		static Transform shelf;
		static GameObject piecePrefab, hammerPrefab;
		/// <summary>
		/// MakePiece overwrites this with the source turret's own horizontal angle before widening
		/// the turret to AllAround.
		/// </summary>
		internal static float ScanArc = 50f;
		internal const float AllAround = 180f;
		static Recipe hammerRecipe;
		/// <summary>
		/// Reflective MemberwiseClone, used to give the hammer its own SharedData. The copy is
		/// shallow, so reference fields such as m_attack still point at the source hammer's
		/// objects.
		/// </summary>
		static readonly MethodInfo copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

		/// <summary>
		/// Diagnostic counters: Landed and LandedDamage grow in the OnHit prefix, LandedRpc in the
		/// RPC_Damage prefix.
		/// </summary>
		public static int Landed;
		public static int LandedRpc;
		public static float LandedDamage;
		/// <summary>
		/// Marker int written before the shooter id in serialized hit data; Unwire reads the id
		/// only when the next int equals it.
		/// </summary>
		const int WireTag = 1346522161;

		/// <summary>
		/// The tunable acts as a switch: 0.5 or more means on.
		/// </summary>
		public static bool On { get { return Tunables.Of("ballista.enabled") >= 0.5f; } }
		/// <summary>
		/// Null when there is no current progress; the methods below then fall back to tunables
		/// alone.
		/// </summary>
		static StatSet S { get { return Progress.Current?.Stats; } }

		public static bool IsCrossbow(ItemDrop.ItemData it)
		{
			return CrossbowMagazine.Is(it);
		}

		// --------------------------------------------------------- hooks ----

		public static event Action<BallistaPiece, Player> Placed;
		public static event Action<BallistaPiece, Player> Repaired;
		public static event Action<BallistaPiece, Projectile, HitData> Shot;

		internal static void RaisePlaced(BallistaPiece b, Player p)
		{
			try { if (Placed != null) Placed(b, p); }
			catch (Exception e) { PassiveTree.Guard.Report("ballista placed hook", e); }
		}
		internal static void RaiseRepaired(BallistaPiece b, Player p)
		{
			try { if (Repaired != null) Repaired(b, p); }
			catch (Exception e) { PassiveTree.Guard.Report("ballista repaired hook", e); }
		}
		internal static void RaiseShot(BallistaPiece b, Projectile pr, HitData h)
		{
			try { if (Shot != null) Shot(b, pr, h); }
			catch (Exception e) { PassiveTree.Guard.Report("ballista shot hook", e); }
		}

		// The scope narrowed to the slots that name the ballista or constructs
		static Subjects Own(Subjects scope)
		{
			scope.Add(Subject.Ballista);
			scope.Add(Subject.Construct);
			Subjects own = scope.Slotted();
			return own.Where(delegate (Subject[] o) {
				return o != null && (Array.IndexOf(o, Subject.Ballista) >= 0 || Array.IndexOf(o, Subject.Construct) >= 0);
			});
		}
		/// <summary>
		/// Own over an empty scope: the rows that name only the ballista or constructs.
		/// </summary>
		static Subjects OwnOnly { get { return Own(Subjects.None); } }

		public static int Limit(StatSet s)
		{
			// Ballista on the Head caps it at one
			if (OnHead(s)) return 1;
			// Tunable base plus flat Limit rows, floored, then clamped to 0..99. The tiny addition
			// keeps a sum such as 2.99999 from flooring to 2. Example: base 2 plus one flat row of
			// 1 gives 3.0001, which floors to 3.
			return Mathf.Clamp(Mathf.FloorToInt(Tunables.Of("ballista.limit") + (s != null ? s.Flat(Stat.Limit, OwnOnly) + s.Flat(Stat.Limit) : 0f) + 0.0001f), 0, 99);
		}

		// "<knob> of the receiver's added modifiers are applied to it": the knob plus the player's
		// transfer bonus for that receiver, capped at 200%.
		static float Share(StatSet s, string knob, Subject receiver)
		{
			// With no stats only the knob counts. Example: knob 0.5 plus a 0.3 transfer gives 0.8;
			// knob 1.5 plus 1.0 is clamped to 2.
			return Mathf.Clamp(Tunables.Of(knob) + (s != null ? s.Get(Stat.ModifierTransferPct, Subjects.Of(Subject.Ballista, receiver).Require(Subject.Ballista, receiver)) : 0f), 0f, 2f);
		}

		// The scope of a shot from the copied crossbow: its weapon affixes plus projectile, bolt,
		// shooting, attack and primary attack.
		static Subjects ShotScope(ItemDrop.ItemData xbow)
		{
			Subjects scope = Subjects.Fighting(WeaponAffixes.For(xbow, true, false));
			scope.Add(Subject.Projectile);
			scope.Add(Subject.Bolt);
			scope.Add(Subject.Shooting);
			scope.Add(Subject.Attack);
			scope.Add(Subject.PrimaryAttack);
			return scope;
		}

		// The ballista's own increased and more parts, the copied crossbow's and the shared part of the
		// player's, turned into one factor on a base. When the crossbow is worn its rows are already in
		// the player's totals and are taken back out first. Each part is clamped at -100%.
		static float Layered(StatSet s, Stat stat, Subjects scope, float share, out float inc, out float more, StatSet copied = null, bool worn = false)
		{
			// Null stats give a neutral factor of 1 with zero parts.
			inc = more = 0f;
			if (s == null) return 1f;
			float t = s.Total(stat, scope), m = s.MoreShare(stat, scope);
			float ct = copied?.Total(stat, scope) ?? 0f, cm = copied?.MoreShare(stat, scope) ?? 0f;
			// Worn: the crossbow's increased part is subtracted, and its more part is divided out
			// of the player's product. The .01 floor avoids dividing by zero when the crossbow's
			// more is -100%.
			if (worn) { t -= ct; m = (1f + m) / Mathf.Max(.01f, 1f + cm) - 1f; }
			Subjects own = Own(scope);
			float t0 = s.Total(stat, own), m0 = s.MoreShare(stat, own);
			// Example: player t 0.5 with a worn crossbow ct 0.2 leaves t 0.3. With own t0 0.1 and
			// share 0.5, inc = 0.1 + 0.2 + 0.15 = 0.45. With m 0.2 and no other more, more = 1.1 -
			// 1 = 0.1. The factor is 1.45 × 1.1 = 1.595.
			inc = t0 + ct + share * t;
			more = (1f + m0) * (1f + cm) * Mathf.Max(0f, 1f + share * m) - 1f;
			return Mathf.Max(0f, 1f + inc) * Mathf.Max(0f, 1f + more);
		}

		// The pierce damage totals in the shot scope and in the ballista's own scope, for the tests.
		internal static (float, float, float, float) PierceLayerForTest(StatSet s, ItemDrop.ItemData xbow)
		{
			Subjects scope = ShotScope(xbow);
			scope.Add(DamageModel.SubjectOf(DmgType.Pierce));
			scope.Add(Subject.Physical);
			Subjects own = Own(scope);
			return (s.Total(Stat.DamagePct, scope), s.MoreShare(Stat.DamagePct, scope), s.Total(Stat.DamagePct, own), s.MoreShare(Stat.DamagePct, own));
		}

		// ---------------------------------------------------- from hand ----

		internal static float ShareForTest(StatSet s)
		{
			// The same knob and receiver that Take uses for ShareDamage.
			return Share(s, "ballista.inherit-damage", Subject.DamageBonuses);
		}

		// The crossbows the builder has in hand: the bottom row, which is the hotbar.
		public static System.Collections.Generic.List<ItemDrop.ItemData> HotbarCrossbows(Player p)
		{
			// Never returns null: a missing player or inventory gives an empty list.
			Inventory inv = p?.GetInventory();
			return inv == null ? new System.Collections.Generic.List<ItemDrop.ItemData>()
				: inv.GetAllItems().Where(it => it != null && it.m_gridPos.y == 0 && IsCrossbow(it)).ToList();
		}

		public static ItemDrop.ItemData SourceCrossbow(Player p)
		{
			System.Collections.Generic.List<ItemDrop.ItemData> all = HotbarCrossbows(p);
			// Uniform random pick; null when the hotbar has no crossbow, which CantPlace uses to
			// refuse placement.
			return all.Count == 0 ? null : all[UnityEngine.Random.Range(0, all.Count)];
		}

		// The builder's equipped ammo when it is bolts or matches the given ammo type.
		public static ItemDrop.ItemData ActiveBolt(Player p, string ammoType = null)
		{
			ItemDrop.ItemData bolt = p?.GetAmmoItem();
			if (bolt == null || bolt.m_shared == null || bolt.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) return null;
			// Any "$ammo_bolts" ammo passes; other ammo passes only when ammoType is given and
			// equal to it.
			if (bolt.m_shared.m_ammoType != "$ammo_bolts")
				if (string.IsNullOrEmpty(ammoType) || bolt.m_shared.m_ammoType != ammoType) return null;
			// still in the inventory and not used up
			if (!p.GetInventory().ContainsItem(bolt) || bolt.m_stack <= 0) return null;
			return bolt;
		}

		public static string BoltId(ItemDrop.ItemData bolt)
		{
			// Empty when there is no bolt or it has no drop prefab; the value is stored as
			// Snapshot.Bolt.
			return bolt?.m_dropPrefab != null ? bolt.m_dropPrefab.name : "";
		}

		// Takes the bolt from the inventory; false when it is already gone
		public static bool PayBolt(Player p, ItemDrop.ItemData bolt)
		{
			// ContainsItem is checked first, so a reference to a stack already gone returns false
			// instead of removing anything.
			return p != null && bolt != null && p.GetInventory().ContainsItem(bolt) && p.GetInventory().RemoveItem(bolt, 1);
		}

		public static bool OnHead(StatSet s)
		{
			// A positive RidesOnHead row in the ballista-only scope. It makes Limit return 1 and
			// makes CantPlace refuse building.
			return s != null && s.Get(Stat.RidesOnHead, Subjects.Of(Subject.Ballista).Require(Subject.Ballista, Subject.None)) > 0f;
		}

		// How long a ballista lasts. A copied crossbow that is not worn adds its own effect-duration
		// rows and its more factor.
		static float Lifetime(Player p, StatSet copied, bool worn)
		{
			// A worn crossbow's duration rows are already in the player's totals, so only an
			// unworn copy adds them. The base lifetime is at least one second.
			bool layered = copied != null && !worn;
			return PassiveTree.Constructs.Seconds(Mathf.Max(1f, Tunables.Of("ballista.lifetime")), p, Subject.Ballista,
				layered ? copied.Total(Stat.EffectDurationPct, Subjects.None) : 0f,
				layered ? Mathf.Max(0f, 1f + copied.MoreShare(Stat.EffectDurationPct)) : 1f);
		}

		// The player's ailment ratings that apply to a ballista's bolt.
		internal static void CaptureAilments(Character target, HitData hit)
		{
			StatSet s = S;
			// The target may be null; Take calls this with a bare turret HitData to collect the
			// ratings.
			if (s != null) CrossAilments.Capture(target, hit, s, Subjects.Of(Subject.Construct, Subject.Ballista));
		}

		// Projectile modifiers for crossbows: the copied crossbow's own plus the shared part of the
		// player's, without the crossbow's part when it is worn.
		static float ProjPct(StatSet copied, StatSet s, Stat[] stats, float share, bool worn)
		{
			float fromCopy = 0f, fromPlayer = 0f;
			foreach (Stat stat in stats)
			{
				fromCopy += ProjectileMods.Of(copied, stat, WeaponKind.Crossbows);
				if (s != null) fromPlayer += ProjectileMods.Of(s, stat, WeaponKind.Crossbows);
			}
			// Example: copy 1, player 3 (which includes the worn copy's 1), share 0.5. Worn gives
			// 1 + 0.5 × (3 - 1) = 2; unworn gives 1 + 0.5 × 3 = 2.5.
			return fromCopy + share * (worn ? fromPlayer - fromCopy : fromPlayer);
		}

		/// <summary>
		/// xbow and its shared data must not be null. Base damage, per-type factors, timings,
		/// regen, ailments, magazine, range and projectile parts are computed in turn. The snapshot
		/// hooks run next, and durability and lifetime are set last. PlacedAt is network time in
		/// milliseconds; the server orders ballistas oldest first by it.
		/// </summary>
		public static Snapshot Take(Player p, ItemDrop.ItemData xbow, ItemDrop.ItemData bolt)
		{
			StatSet s = S;
			ItemDrop.ItemData.SharedData sh = xbow.m_shared;
			Attack at = sh.m_attack;
			Snapshot snap = new Snapshot {
				Crossbow = xbow.m_dropPrefab != null ? xbow.m_dropPrefab.name : "",
				Quality = xbow.m_quality, Variant = xbow.m_variant,
				Bolt = BoltId(bolt),
				PlacedAt = ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000) : 0L
			};

			HitData.DamageTypes b = xbow.GetDamage();
			// Slots 0..7 follow DamageModel.All; slot 8 holds the untyped m_damage, so Base and
			// Factor both have nine entries.
			for (int i = 0; i < 8; i++) snap.Base[i] = DamageModel.Get(ref b, DamageModel.All[i]);
			snap.Base[8] = b.m_damage;

			// The crossbow's own rows are read once at placement; when it is worn they are already in
			// the player's totals and are taken back out.
			Subjects xscope = ShotScope(xbow);
			StatSet copied = new StatSet();
			copied.AddAll(TestCrossbowRows ?? PassiveTree.Loot.GearEvaluator.CharacterRows(xbow));
			bool worn = xbow.m_equipped;
			snap.ShareDamage = Share(s, "ballista.inherit-damage", Subject.DamageBonuses);
			snap.ShareFireRate = Share(s, "ballista.inherit-firerate", Subject.AttackSpeedBonuses);
			snap.ShareReload = Share(s, "ballista.inherit-reload", Subject.ReloadSpeedBonuses);

			for (int i = 0; i < 8; i++)
			{
				DmgType dt = DamageModel.All[i];
				Subjects scope = xscope;
				scope.Add(DamageModel.SubjectOf(dt));
				if (DamageModel.IsPhysical(dt)) scope.Add(Subject.Physical);
				else if (DamageModel.IsElemental(dt)) scope.Add(Subject.Elemental);
				// each damage type reads its own subject, plus Physical or Elemental
				snap.Factor[i] = Layered(s, Stat.DamagePct, scope, snap.ShareDamage, out _, out _, copied, worn);
			}
			// The untyped slot is scaled with the physical scope.
			Subjects physScope = xscope;
			physScope.Add(Subject.Physical);
			snap.Factor[8] = Layered(s, Stat.DamagePct, physScope, snap.ShareDamage, out _, out _, copied, worn);

			// A missing attack or a zero reload time falls back to 3.5 seconds.
			float baseReload = (at != null && at.m_reloadTime > 0f) ? at.m_reloadTime : 3.5f;
			// Example: reload 3.5, an interval share of 0.2 and a fire-rate factor of 1.4 give 0.5
			// s. The result never drops below 0.15 s, and the 0.05 floor on the divisor keeps a
			// zero factor from dividing by zero.
			snap.Interval = Mathf.Max(0.15f, baseReload * Tunables.Of("ballista.interval-share")
				/ Mathf.Max(0.05f, Layered(s, Stat.FireRatePct, xscope, snap.ShareFireRate, out _, out _, copied, worn)));
			// A local function, so the same reload computation can also be handed to Conditions.As
			// for ReloadFull, which is stored apart from Reload.
			float SnapReload() { return Mathf.Max(0.3f, baseReload * Tunables.Of("ballista.reload-share")
				/ Mathf.Max(0.05f, Layered(s, Stat.ReloadSpeedPct, xscope, snap.ShareReload, out _, out _, copied, worn))); }
			snap.Reload = SnapReload();
			snap.ReloadFull = Conditions.As(Condition.ReceiverFullDurability, (Func<float>)SnapReload);
			// Regeneration while not firing: a flat share of the builder's health regeneration
			snap.Regen = Mathf.Clamp(Conditions.As(Condition.ReceiverNotFiring, (Func<float>)delegate {
																			return s?.Flat(Stat.HealthRegenPct, OwnOnly) ?? 0f; }), 0f, 1f);
			// The builder's ailment ratings, captured once for the bolts
			HitData dp = new HitData { m_hitType = HitData.HitType.Turret };
			CaptureAilments(null, dp);
			snap.Ailments = CrossAilments.Values(dp);

			// Tunable plus flat LoadedBolts rows, with the same flooring nudge as Limit, clamped
			// to 1..50.
			snap.Magazine = Mathf.Clamp(Mathf.FloorToInt(Tunables.Of("ballista.magazine") + (s?.Flat(Stat.LoadedBolts, OwnOnly) ?? 0f) + 0.0001f), 1, 50);
			// Example: base 40 with +25% range gives 50. The multiplier never goes under 0.1, and
			// the result stays within 5..120.
			snap.Range = Mathf.Clamp(Tunables.Of("ballista.range") * Mathf.Max(0.1f, 1f + (s?.Get(Stat.RangePct, OwnOnly) ?? 0f)), 5f, 120f);
			snap.TurnRate = Mathf.Max(10f, Tunables.Of("ballista.turn-rate"));

			// The refund chance, capped at 90%
			snap.Save = Mathf.Clamp(s?.Get(Stat.RefundChance, OwnOnly) ?? 0f, 0f, .9f);

			// The builder's durability factor for ballistas
			snap.HealthFactor = Constructs.DurabilityFactor(p, Subject.Ballista);
			snap.Push = sh.m_attackForce;
			snap.Backstab = sh.m_backstabBonus;
			snap.Stagger = at != null ? at.m_staggerMultiplier : 1f;
			// Without an attack, stagger and accuracy default to 1; accuracy is clamped to 0..3.
			snap.Accuracy = at != null ? Mathf.Clamp(at.m_projectileAccuracy, 0f, 3f) : 1f;
			snap.ShareProjectile = Share(s, "ballista.inherit-projectile", Subject.ProjectileBonuses);
			// Each group adds a flat stat and its chance stat before the share is applied.
			snap.Extra = ProjPct(copied, s, new[] { Stat.ExtraProjectiles, Stat.AdditionalProjectileChance }, snap.ShareProjectile, worn);
			snap.Pierce = ProjPct(copied, s, new[] { Stat.ProjectilePierce, Stat.ProjectilePierceChance }, snap.ShareProjectile, worn);
			snap.Chain = ProjPct(copied, s, new[] { Stat.ProjectileChain, Stat.ProjectileChainChance }, snap.ShareProjectile, worn);
			snap.Bounce = ProjPct(copied, s, new[] { Stat.ProjectileBounce, Stat.ProjectileBounceChance }, snap.ShareProjectile, worn);
			// crit comes from the crossbow alone
			snap.Crit = copied.Get(Stat.CritChance, xscope);
			snap.CritBonus = copied.Get(Stat.CritDamagePct, xscope);
			// Example: knob 1 with +20% projectile speed gives 1.2; the factor never goes under
			// 0.2.
			snap.SpeedFactor = Mathf.Max(0.2f, Tunables.Of("ballista.bolt-speed")
				* (1f + ProjPct(copied, s, new[] { Stat.ProjectileSpeedPct }, snap.ShareProjectile, worn)));
			// Other systems add their own parts to the snapshot
			foreach (Action<Snapshot, Player, ItemDrop.ItemData> step in SnapshotHooks)
			try { step(snap, p, xbow); } catch (Exception e) { PassiveTree.Guard.Report("ballista snapshot hook", e); }
			// The crossbow's max durability when it uses durability, otherwise the health tunable,
			// times HealthFactor, with a floor of 10.
			snap.Durability = Mathf.Max(10f, (sh.m_useDurability ? xbow.GetMaxDurability() : Tunables.Of("ballista.health")) * snap.HealthFactor);
			snap.Lifetime = Lifetime(p, copied, worn);
			return snap;
		}

		// ------------------------------------------------------ network ----

		static void Register()
		{
			// Registers the handlers once per ZRoutedRpc instance.
			if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
			ZRoutedRpc.instance.Register<long>(RpcAsk, ServerList);
			ZRoutedRpc.instance.Register<long, int, ZDOID>(RpcTrim, ServerTrim);
			ZRoutedRpc.instance.Register<ZPackage>(RpcAnswer, (sender, pkg) => Answer(pkg));
			registered = ZRoutedRpc.instance;
		}

		static System.Collections.Generic.List<ZDO> Own(long playerId)
		{
			// Live ballistas of one builder, oldest first by placement time. A ZDO with no health
			// value reads as 1 and counts as live.
			return ZdoRegistry.Of(PieceId)
				.Where(z => z != null && z.GetLong(ZDOVars.s_creator) == playerId && z.GetFloat(ZDOVars.s_health, 1f) > 0f)
				.OrderBy(z => z.GetLong("pt_bal_t", 0L)).ToList();
		}

		static void ServerTrim(long sender, long playerId, int limit, ZDOID placed)
		{
			// Runs only on the server, and never for a player id of 0.
			if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || playerId == 0L) return;
			System.Collections.Generic.List<ZDO> own = Own(playerId);
			// The ballista just placed is left out, so it is never the one removed.
			own.RemoveAll(z => z.m_uid == placed);
			int trimmed = 0;
			// Removes the oldest while the rest plus the new one exceed the limit. Example: limit
			// 3 with three older ballistas removes one. A limit of 0 removes every older one.
			while (own.Count + 1 > limit && own.Count > 0)
			{
				ZDO old = own[0];
				own.RemoveAt(0);
				// Taking ownership on the server before DestroyZDO.
				old.SetOwner(ZDOMan.GetSessionID());
				ZDOMan.instance.DestroyZDO(old);
				trimmed++;
			}
			if (trimmed > 0) Plugin.Log?.LogInfo($"[Баллисты] лимит {limit}: снята самая старая баллиста строителя {playerId} ({trimmed})");
			// Replies with the updated list, so the client's count catches up after a trim.
			ServerList(sender, playerId);
		}

		static void ServerList(long sender, long playerId)
		{
			if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
			System.Collections.Generic.List<ZDO> own = Own(playerId);
			// Layout: count, then an (id, placement time) pair per ballista; Answer reads the same
			// order.
			ZPackage pkg = new ZPackage();
			pkg.Write(own.Count);
			foreach (ZDO z in own) { pkg.Write(z.m_uid); pkg.Write(z.GetLong("pt_bal_t", 0L)); }
			ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, pkg);
		}

		static void Answer(ZPackage pkg)
		{
			// Replaces the whole list, so ballistas removed on the server drop out here too.
			mine.Clear();
			int n = pkg.ReadInt();
			for (int i = 0; i < n; i++)
			{
				ZDOID id = pkg.ReadZDOID();
				mine.Add(new KeyValuePair<ZDOID, long>(id, pkg.ReadLong()));
			}
			mine.Sort((a, b) => a.Value.CompareTo(b.Value));
			answeredAt = Time.time;
			// The answer already includes earlier local placements, so their extra count is reset.
			placedSinceAnswer = 0;
		}

		public static void Refresh(bool force = false)
		{
			// force skips the two-second throttle, but not the checks for a local player and RPC.
			if (Player.m_localPlayer == null || ZRoutedRpc.instance == null) return;
			// counts may be read every frame by the build menu, so at most one ask per two seconds:
			// otherwise rebuilding the menu is one RPC per frame
			if (!force && Time.time - askedAt < 2f) return;
			askedAt = Time.time;
			Register();
			ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcAsk, Player.m_localPlayer.GetPlayerID());
		}

		/// <summary>
		/// An answer is used for 30 seconds, after which Count and Rank fall back to loaded pieces.
		/// </summary>
		static bool Fresh { get { return Time.time - answeredAt < 30f; } }

		// The server's list while it is fresh, plus those placed since; otherwise the builder's
		// unbroken ballistas that are loaded here.
		public static int Count(Player p)
		{
			// Example: two ballistas in the answer plus one placed since gives 3.
			if (Fresh) return mine.Count + placedSinceAnswer;
			// Fallback: counts only ballistas loaded on this client, and reads p, so p must not be
			// null here.
			return BallistaPiece.All.Count(b => b != null && b.Builder == p.GetPlayerID() && !b.Broken);
		}

		// The place of a ballista among the builder's own, oldest first: from the server's list while
		// it is fresh, otherwise from the loaded ones placed earlier
		public static int Rank(BallistaPiece b)
		{
			if (b == null) return -1;
			if (Fresh)
			{
				ZDOID id = b.Id;
				// A ballista missing from the answer, such as one placed since, falls through to
				// the loaded-piece count.
				int i = mine.FindIndex(kv => kv.Key == id);
				if (i >= 0) return i;
			}
			long t = b.PlacedAt;
			Player p = Player.m_localPlayer;
			if (p == null) return -1;
			return BallistaPiece.All.Count(o => o != null && o != b && o.Builder == p.GetPlayerID() && !o.Broken && o.PlacedAt < t);
		}

		internal static void NotePlaced(ZDOID placed)
		{
			Player p = Player.m_localPlayer;
			int limit = Limit(S);
			// The warning fires when the count before this placement is already at the limit,
			// matching the trim that will remove the oldest.
			if (p != null && Count(p) >= limit)
				p.Message(MessageHud.MessageType.Center, string.Format(L.Id("ballista.limit.oldest", "Ballista limit {0}: your oldest ballista comes down"), limit));
			placedSinceAnswer++;
			if (p == null || ZRoutedRpc.instance == null) return;
			// Setting askedAt makes the next unforced Refresh wait, since the trim reply already
			// brings a list.
			askedAt = Time.time;
			Register();
			ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcTrim, p.GetPlayerID(), limit, placed);
		}

		// =================================================== the hammer ====

		public static GameObject PiecePrefab { get { return piecePrefab; } }
		public static GameObject HammerPrefab { get { return hammerPrefab; } }
		public static bool IsHammer(ItemDrop.ItemData it)
		{
			if (it?.m_shared == null) return false;
			if (it.m_dropPrefab != null && it.m_dropPrefab.name == HammerId) return true;
			// Also matches an item without the hammer's drop prefab when it carries the very same
			// siege table instance.
			return hammerPrefab != null && it.m_shared.m_buildPieces != null
				&& it.m_shared.m_buildPieces == hammerPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
		}

		static Transform Shelf()
		{
			// Clones parented under this inactive object stay inactive in the hierarchy, so they
			// do not run as live objects, and they survive scene loads.
			if (shelf != null) return shelf;
			GameObject go = new GameObject("PT_BallistaShelf");
			go.SetActive(false);
			UnityEngine.Object.DontDestroyOnLoad(go);
			return (shelf = go.transform);
		}

		static void Ensure()
		{
			try
			{
				ZNetScene wn = ZNetScene.instance;
				if (wn == null) return;
				// The piece must exist first: MakeHammer puts piecePrefab into the siege table.
				if (piecePrefab == null) piecePrefab = MakePiece(wn);
				if (piecePrefab == null) return;
				Content.Prefab(piecePrefab);
				if (hammerPrefab == null) hammerPrefab = MakeHammer(wn);
				if (hammerPrefab == null) return;
				Content.Item(hammerPrefab);
				// The recipe looks up item prefabs, so it is built only once ObjectDB holds items;
				// until then a later call retries.
				if (ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0)
				{
					if (hammerRecipe == null) hammerRecipe = MakeRecipe(wn);
					if (hammerRecipe != null) Content.Recipe(hammerRecipe);
				}
			}
			catch (Exception e) { Plugin.Log?.LogError("[Ballista] " + e); }
		}

		static GameObject MakePiece(ZNetScene scene)
		{
			GameObject source = scene.GetPrefab(Source);
			if (source == null || source.GetComponent<Turret>() == null)
			{
				Plugin.Log?.LogWarning("[Ballista] the game's turret is missing, no ballistas");
				return null;
			}
			GameObject go = UnityEngine.Object.Instantiate(source, Shelf());
			go.name = PieceId;
			// the whole machine is scaled; the marker keeps its one-metre size
			float scale = Mathf.Clamp(Tunables.Of("ballista.size"), 0.1f, 2f);
			go.transform.localScale = Vector3.one * scale;
			Turret turret = go.GetComponent<Turret>();
			// Example: size 0.5 scales the marker by 2, keeping it one metre wide in the world.
			if (turret.m_marker != null) turret.m_marker.transform.localScale = Vector3.one / scale;
			turret.m_name = L.Id("piece.PT_Ballista.name", "Ballista");
			// Turrets shoot players and tamed creatures out of the box; a construct that pops the
			// builder later is worse than one that does nothing
			turret.m_targetPlayers = false;
			turret.m_targetTamed = false;
			turret.m_targetTamedConfig = false;
			turret.m_configTargets = new List<Turret.TrophyTarget>();
			turret.m_maxConfigTargets = 0;
			turret.m_returnAmmoOnDestroy = false;
			// bolts come out of the shooter's inventory, so the machine's own load is one token
			turret.m_maxAmmo = 1;
			turret.m_viewDistance = Tunables.Of("ballista.range");
			turret.m_turnRate = Tunables.Of("ballista.turn-rate");
			// the game's scan arc is kept; the ballista itself turns all around
			ScanArc = turret.m_horizontalAngle;
			turret.m_horizontalAngle = AllAround;
			// Caps the source turret's aim threshold at 0.9995, so a stricter value is loosened to
			// that.
			turret.m_shootWhenAimDiff = Mathf.Min(turret.m_shootWhenAimDiff, 0.9995f);

			Piece piece = go.GetComponent<Piece>();
			piece.m_name = turret.m_name;
			piece.m_description = L.Id("piece.PT_Ballista.desc", "A crossbow construct. It copies a random crossbow from your hotbar and shoots your active bolts from your inventory at enemies in its sight while you are near; with no active bolts it waits. Its durability is the crossbow's and runs out by itself: at zero it falls, and a hammer repairs it.");
			piece.m_category = Piece.PieceCategory.Misc;
			// An empty requirement list makes placement free.
			piece.m_resources = new Piece.Requirement[0];
			// free to place and needs no station
			piece.m_craftingStation = null;

			WearNTear wear = go.GetComponent<WearNTear>();
			if (wear != null) wear.m_health = Mathf.Max(10f, Tunables.Of("ballista.health"));
			GameObject small = scene.GetPrefab("vfx_Place_wood_pole");
			// Replaces each vfx_ effect with the small wood-pole effect and keeps the others, such
			// as sounds. Null entries are dropped. When the small prefab is missing, the list is
			// left untouched.
			void Shrink(EffectList list)
			{
				if (list?.m_effectPrefabs == null || small == null) return;
				System.Collections.Generic.List<EffectList.EffectData> kept = new System.Collections.Generic.List<EffectList.EffectData>();
				foreach (EffectList.EffectData e in list.m_effectPrefabs)
				{
					if (e == null || e.m_prefab == null) continue;
					if (!e.m_prefab.name.StartsWith("vfx_", StringComparison.Ordinal))
					{ kept.Add(e); continue; }
					kept.Add(new EffectList.EffectData { m_prefab = small, m_enabled = e.m_enabled, m_variant = e.m_variant, m_attach = false, m_randomRotation = e.m_randomRotation });
				}
				list.m_effectPrefabs = kept.ToArray();
			}
			Shrink(piece.m_placeEffect);
			if (wear != null) { Shrink(wear.m_destroyedEffect); Shrink(wear.m_switchEffect); }

			// Added after the turret and piece are set up.
			go.AddComponent<BallistaPiece>();
			Plugin.Log?.LogInfo("[Ballista] made from piece_turret");
			return go;
		}

		static GameObject MakeHammer(ZNetScene scene)
		{
			GameObject source = ObjectDB.instance?.GetItemPrefab("Hammer") ?? scene.GetPrefab("Hammer");
			PieceTable table = source?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
			if (source == null || table == null) return null;

			GameObject go = UnityEngine.Object.Instantiate(source, Shelf());
			go.name = HammerId;
			ItemDrop drop = go.GetComponent<ItemDrop>();
			// Clones the item data and then shallow-copies its shared data, so renaming and
			// re-tabling here leave the game's hammer as it was.
			drop.m_itemData = drop.m_itemData.Clone();
			drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
			drop.m_itemData.m_dropPrefab = go;
			ItemDrop.ItemData.SharedData item = drop.m_itemData.m_shared;
			item.m_name = L.Id("item.PT_SiegeHammer.name", "Siege hammer");
			item.m_description = L.Id("item.PT_SiegeHammer.desc", "Sets up ballistas through the building menu. A ballista copies a random crossbow from your hotbar, shoots your active bolts and keeps this hammer's properties. It also repairs buildings.");

			PieceTable siege = UnityEngine.Object.Instantiate(table, Shelf());
			siege.name = "PT_SiegeHammerTable";
			// The siege table holds only the game's repair piece, when found, and the ballista.
			GameObject repair = table.m_pieces.FirstOrDefault(x => x != null && x.name == "piece_repair");
			siege.m_pieces = new System.Collections.Generic.List<GameObject>();
			if (repair != null) siege.m_pieces.Add(repair);
			siege.m_pieces.Add(piecePrefab);
			siege.m_categories = new System.Collections.Generic.List<Piece.PieceCategory> { Piece.PieceCategory.Misc };
			siege.m_categoryLabels = new System.Collections.Generic.List<string> { "" };
			siege.m_selectedCategory = Piece.PieceCategory.Misc;
			siege.m_canRemovePieces = true;
			siege.m_skill = Skills.SkillType.None;
			item.m_buildPieces = siege;
			Tint(go);
			return go;
		}

		// Grey-blue clones of the hammer's materials; nothing to do on a headless server
		static void Tint(GameObject go)
		{
			if (Env.Headless) return;
			// Maps each source material to one clone, so renderers that shared a material share
			// its clone.
			System.Collections.Generic.Dictionary<Material, Material> done = new System.Collections.Generic.Dictionary<Material, Material>();
			foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
			{
				if (r is ParticleSystemRenderer) continue;
				Material[] mats = r.sharedMaterials;
				for (int i = 0; i < mats.Length; i++)
				{
					Material m = mats[i];
					if (m == null) continue;
					if (!done.TryGetValue(m, out Material clone))
					{
						clone = new Material(m) { name = m.name + "_siege" };
						if (clone.HasProperty("_Color"))
							clone.SetColor("_Color", Color.Lerp(clone.GetColor("_Color"), new Color(.42f, .50f, .62f), .45f));
						UnityEngine.Object.DontDestroyOnLoad(clone);
						done[m] = clone;
					}
					mats[i] = clone;
				}
				r.sharedMaterials = mats;
			}
		}

		// 10 wood, 2 copper and a deer hide at the forge
		static Recipe MakeRecipe(ZNetScene scene)
		{
			ObjectDB db = ObjectDB.instance;
			// Req reads db only when called, after the null check below.
			Piece.Requirement Req(string id, int n)
			{
				ItemDrop d = db.GetItemPrefab(id)?.GetComponent<ItemDrop>();
				return d == null ? null : new Piece.Requirement { m_resItem = d, m_amount = n, m_amountPerLevel = 0, m_recover = true };
			}
			if (db == null) return null;
			CraftingStation bench = scene.GetPrefab("forge")?.GetComponent<CraftingStation>();
			// Items that cannot be found are dropped; with none left there is no recipe. The bench
			// is null when the forge prefab is missing.
			Piece.Requirement[] cost = new[] { Req("Wood", 10), Req("Copper", 2), Req("DeerHide", 1) }
				.Where(r => r != null).ToArray();
			if (cost.Length == 0) return null;

			Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
			recipe.name = "Recipe_PT_SiegeHammer";
			recipe.m_item = hammerPrefab.GetComponent<ItemDrop>();
			recipe.m_amount = 1;
			recipe.m_craftingStation = bench;
			recipe.m_minStationLevel = 1;
			recipe.m_resources = cost;
			recipe.m_enabled = true;
			return recipe;
		}

		public static bool Is(Piece piece)
		{
			return piece != null && piece.GetComponent<BallistaPiece>() != null;
		}

		/// <summary>
		/// Returns the reason to refuse, or null to allow. Being at the limit is still allowed,
		/// because the server removes the oldest; only a limit of 0 or less refuses.
		/// </summary>
		public static string CantPlace(Player p)
		{
			if (!On) return L.Id("ballista.off", "Ballistas are switched off on this server");
			if (OnHead(S)) return L.Id("ballista.on-head", "Your one ballista rides on your head (Ballista on the Head)");
			if (SourceCrossbow(p) == null) return L.Id("ballista.no-crossbow", "Put a crossbow on your hotbar first: the ballista copies one of them");
			int limit = Limit(S);
			return limit <= 0 ? string.Format(L.Id("ballista.limit", "Ballista limit reached ({0}/{1})"), Count(p), limit) : null;
		}

		// ---------------------------------------------------- diagnosis ----

		// One row per ballista bolt: where it was, where it was going and the target it had, kept for
		// the last 16 shots.
		public sealed class ShotRecord
		{
			public Vector3 From, Velocity, TargetAt;
			public string Target = "";
			/// <summary>
			/// Stays "(flying)" until the OnHit prefix fills it with the struck collider, point and
			/// flight time.
			/// </summary>
			public string Struck = "(flying)";
			public float Ttl, At;
		}
		public static string LastStruck = "";
		public static readonly System.Collections.Generic.List<ShotRecord> ShotLog = new System.Collections.Generic.List<ShotRecord>();

		internal static void LogShot(GameObject go, Vector3 from, Vector3 vel, Character target, float ttl)
		{
			// A null target is logged as "-" at the origin.
			ShotRecord rec = new ShotRecord { From = from, Velocity = vel, TargetAt = target != null ? target.GetCenterPoint() : Vector3.zero,
				Target = target != null ? target.m_name : "-", Ttl = ttl, At = Time.time };
			ShotLog.Add(rec);
			// Keeps the 16 newest records.
			if (ShotLog.Count > 16) ShotLog.RemoveAt(0);
			BallistaShot bb = go != null ? go.GetComponent<BallistaShot>() : null;
			// The projectile's BallistaShot keeps its record so OnHit can complete it.
			if (bb != null) bb.Record = rec;
		}

		public sealed class BallistaShot : MonoBehaviour
		{
			public ZDOID From;
			public ShotRecord Record;
			/// <summary>
			/// Added to LandedDamage only when Record is set.
			/// </summary>
			public float Damage;
		}

		// -------------------- how a shot from the construct is recognised ----

		static readonly ConditionalWeakTable<HitData, ShotId> from = new ConditionalWeakTable<HitData, ShotId>();
		/// <summary>
		/// A class wrapper, because ConditionalWeakTable needs a reference type as its value.
		/// </summary>
		private sealed class ShotId { public ZDOID Id; }

		// The shooter's id while a ballista's bolt is in Projectile.OnHit, so the hit data built there
		// can be marked.
		[ThreadStatic] static ZDOID hitting;

		public static void Mark(HitData h, ZDOID id)
		{
			if (h == null) return;
			// ConditionalWeakTable.Add throws on an existing key, so the old mark is removed
			// first; marking with None just clears.
			from.Remove(h);
			if (!id.IsNone()) from.Add(h, new ShotId { Id = id });
		}
		public static ZDOID ShotFrom(HitData h)
		{
			// ZDOID.None for a null or unmarked hit.
			return h != null && from.TryGetValue(h, out ShotId s) ? s.Id : ZDOID.None;
		}

		// The builder of the ballista a hit came from, the player when the shot was marked with a
		// player, or null
		public static Player BuilderOf(HitData hit)
		{
			ZDOID id = ShotFrom(hit);
			// Works only while the marked object is loaded here; FindInstance finds nothing
			// otherwise.
			if (hit == null || hit.m_hitType != HitData.HitType.Turret || id.IsNone() || ZNetScene.instance == null) return null;
			GameObject go = ZNetScene.instance.FindInstance(id);
			if (go == null) return null;
			BallistaPiece bp = go.GetComponent<BallistaPiece>();
			return bp != null ? Player.GetPlayer(bp.Builder) : go.GetComponent<Player>();
		}

		public static bool IsBallistaHit(HitData hit)
		{
			if (hit == null || hit.m_hitType != HitData.HitType.Turret || ShotFrom(hit).IsNone() || ZNetScene.instance == null) return false;
			// Reads the mark again rather than reusing a local copy.
			GameObject go = ZNetScene.instance.FindInstance(ShotFrom(hit));
			// a bolt fired by a player is marked too, and reads as theirs
			return go != null && (go.GetComponent<BallistaPiece>() != null || go.GetComponent<Player>() != null);
		}
		// Steps that add to a snapshot as it is taken, and hooks for a ballista's hits
		public static readonly System.Collections.Generic.List<Action<Snapshot, Player, ItemDrop.ItemData>> SnapshotHooks = new System.Collections.Generic.List<Action<Snapshot, Player, ItemDrop.ItemData>>();
		public static readonly System.Collections.Generic.List<Action<BallistaPiece, HitData>> ShotHooks = new System.Collections.Generic.List<Action<BallistaPiece, HitData>>();

		// What a ballista keeps from its placement, stored in its ZDO. A shot's damage is the base plus
		// the bolt's, times the factor and the damage knob, per type.
		public sealed class Snapshot
		{
			public int Variant;

			/// <summary>
			/// Layout version: Read returns null for a ZDO written with any other value.
			/// </summary>
			const int V = 1;
			/// <summary>
			/// Rounds at random: 2.3 gives 2, plus 1 with a 30% chance; negative values give 0.
			/// </summary>
			public static int Roll(float v) { int f = Mathf.FloorToInt(Mathf.Max(0f, v) + .0001f); return f + (UnityEngine.Random.value < v - f ? 1 : 0); }

			public string Crossbow = "";
			public int Quality = 1;
			public float[] Base = new float[9];
			public float[] Factor = Enumerable.Repeat(1f, 9).ToArray();
			public float Interval = 1f, Reload = 4f, Range = 40f, TurnRate = 60f;
			public float Save, ReloadFull, Regen, HealthFactor = 1f;
			public float[] Ailments;
			public float Durability, Lifetime;
			public int Magazine = 3;
			public string Bolt = "";
			public float Push, Stagger = 1f, Backstab = 1f, Accuracy = 1f, SpeedFactor = 1f;
			public float ShareDamage, ShareFireRate, ShareReload, ShareProjectile;
			public float Extra, Pierce, Chain, Bounce, Crit, CritBonus;
			public long PlacedAt;

			public void Write(ZDO z)
			{
				// Every key here is read back by Read with a default, so a missing key reads as
				// that default.
				z.Set("pt_bal_v", V);
				z.Set("pt_bal_xb", Crossbow); z.Set("pt_bal_xq", Quality); z.Set("pt_bal_xv", Variant);
				for (int i = 0; i < Base.Length; i++) { z.Set("pt_bal_d" + i, Base[i]); z.Set("pt_bal_f" + i, Factor[i]); }
				z.Set("pt_bal_iv", Interval); z.Set("pt_bal_rl", Reload); z.Set("pt_bal_rg", Range);
				z.Set("pt_bal_tr", TurnRate);
				z.Set("pt_bal_sv", Save);
				z.Set("pt_bal_hpf", HealthFactor);
				z.Set("pt_bal_hp", Durability); z.Set("pt_bal_life", Lifetime); z.Set("pt_bal_mg", Magazine);
				z.Set("pt_bal_pu", Push); z.Set("pt_bal_st", Stagger); z.Set("pt_bal_bs", Backstab); z.Set("pt_bal_ac", Accuracy); z.Set("pt_bal_sp", SpeedFactor);
				z.Set("pt_bal_s1", ShareDamage); z.Set("pt_bal_s2", ShareFireRate); z.Set("pt_bal_s3", ShareReload);
				z.Set("pt_bal_s4", ShareProjectile);
				z.Set("pt_bal_px", Extra); z.Set("pt_bal_pp", Pierce); z.Set("pt_bal_pc", Chain); z.Set("pt_bal_pb", Bounce); z.Set("pt_bal_cc", Crit); z.Set("pt_bal_cb", CritBonus);
				z.Set("pt_bal_bolt", Bolt); z.Set("pt_bal_t", PlacedAt);
				z.Set("pt_bal_rf", ReloadFull); z.Set("pt_bal_rgn", Regen);
				z.Set("pt_bal_ail", PackAilments(Ailments));
			}

			public static string PackAilments(float[] v)
			{
				if (v == null) return "";
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < v.Length; i++)
					if (v[i] != 0f) sb.Append(i).Append(':').Append(v[i].ToString("R", CultureInfo.InvariantCulture)).Append(';');
				// Only nonzero entries are written, prefixed by the array length. Example: [0,
				// 2.5, 0] gives "3;1:2.5;". A null or all-zero array gives an empty string. "R"
				// with the invariant culture keeps each float exact and readable in any locale.
				return sb.Length == 0 ? "" : v.Length + ";" + sb;
			}
			public static float[] UnpackAilments(string s)
			{
				if (string.IsNullOrEmpty(s)) return null;
				string[] p = s.Split(';');
				// Lengths outside 1..256 reject the whole string.
				if (!int.TryParse(p[0], out int n) || n <= 0 || n > 256) return null;
				float[] v = new float[n];
				// Malformed or out-of-range entries are skipped, and so is the empty piece after
				// the last ';'.
				for (int i = 1; i < p.Length; i++)
				{
					int c = p[i].IndexOf(':');
					if (c > 0 && int.TryParse(p[i].Substring(0, c), out int t) && t >= 0 && t < n
						&& float.TryParse(p[i].Substring(c + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float w)) v[t] = w;
				}
				return v;
			}

			public static Snapshot Read(ZDO z)
			{
				// Null for a missing ZDO or a different layout version.
				if (z == null || z.GetInt("pt_bal_v", 0) != V) return null;
				Snapshot s = new Snapshot { Crossbow = z.GetString("pt_bal_xb", ""), Quality = z.GetInt("pt_bal_xq", 1), Variant = z.GetInt("pt_bal_xv", 0) };
				for (int i = 0; i < s.Base.Length; i++) { s.Base[i] = z.GetFloat("pt_bal_d" + i, 0f); s.Factor[i] = z.GetFloat("pt_bal_f" + i, 1f); }
				s.Interval = z.GetFloat("pt_bal_iv", 1f); s.Reload = z.GetFloat("pt_bal_rl", 4f); s.Range = z.GetFloat("pt_bal_rg", 40f);
				s.TurnRate = z.GetFloat("pt_bal_tr", 60f);
				s.Save = z.GetFloat("pt_bal_sv", 0f);
				s.HealthFactor = z.GetFloat("pt_bal_hpf", 1f);
				s.Durability = z.GetFloat("pt_bal_hp", 0f); s.Lifetime = z.GetFloat("pt_bal_life", 0f); s.Magazine = z.GetInt("pt_bal_mg", 3);
				s.Push = z.GetFloat("pt_bal_pu", 0f); s.Stagger = z.GetFloat("pt_bal_st", 1f); s.Backstab = z.GetFloat("pt_bal_bs", 1f); s.Accuracy = z.GetFloat("pt_bal_ac", 1f); s.SpeedFactor = z.GetFloat("pt_bal_sp", 1f);
				s.ShareDamage = z.GetFloat("pt_bal_s1", 0f); s.ShareFireRate = z.GetFloat("pt_bal_s2", 0f); s.ShareReload = z.GetFloat("pt_bal_s3", 0f);
				s.ShareProjectile = z.GetFloat("pt_bal_s4", 0f);
				s.Extra = z.GetFloat("pt_bal_px", 0f); s.Pierce = z.GetFloat("pt_bal_pp", 0f); s.Chain = z.GetFloat("pt_bal_pc", 0f); s.Bounce = z.GetFloat("pt_bal_pb", 0f); s.Crit = z.GetFloat("pt_bal_cc", 0f); s.CritBonus = z.GetFloat("pt_bal_cb", 0f);
				s.Bolt = z.GetString("pt_bal_bolt", ""); s.PlacedAt = z.GetLong("pt_bal_t", 0L);
				s.ReloadFull = z.GetFloat("pt_bal_rf", 0f); s.Regen = z.GetFloat("pt_bal_rgn", 0f);
				s.Ailments = UnpackAilments(z.GetString("pt_bal_ail", ""));
				return s;
			}

			public HitData.DamageTypes Damage(ItemDrop.ItemData bolt)
			{
				HitData.DamageTypes t = new HitData.DamageTypes();
				HitData.DamageTypes b = bolt != null ? bolt.GetDamage() : new HitData.DamageTypes();
				float m = Mathf.Max(0f, Tunables.Of("ballista.damage"));
				for (int i = 0; i < 8; i++)
				{
					DmgType d = DamageModel.All[i];
					// Example: base pierce 20 plus bolt pierce 30, factor 1.5 and a damage knob of
					// 1 gives 75.
					DamageModel.Set(ref t, d, (Base[i] + DamageModel.Get(ref b, d)) * Factor[i] * m);
				}
				t.m_damage = (Base[8] + b.m_damage) * Factor[8] * m;
				return t;
			}
			/// <summary>
			/// A full magazine takes Magazine - 1 intervals plus one reload. Example: 3 bolts, 0.5
			/// s interval and 4 s reload give 3 / 5 = 0.6 shots per second.
			/// </summary>
			public float ShotsPerSecond { get { return Magazine > 0 ? Magazine / Mathf.Max(.05f, (Magazine - 1) * Interval + Reload) : 0f; } }
		}

		// -------------------------------------------------- placement ----

		[HarmonyPatch(typeof(Game), "Start")]
		static class ListenFromStart
		{
			/// <summary>
			/// Clears the stored instance so the handlers are registered on this game's RPC object.
			/// </summary>
			static void Postfix() { registered = null; Register(); }
		}

		[HarmonyPatch(typeof(ObjectDB), "Awake")]
		static class DB_Awake
		{
			/// <summary>
			/// Ensure is called from several hooks because each part waits for what it needs to
			/// exist.
			/// </summary>
			static void Postfix() { Ensure(); }
		}

		[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
		static class DB_Copy
		{
			static void Postfix() { Ensure(); }
		}

		[HarmonyPatch(typeof(ZNetScene), "Awake")]
		static class Scene_Awake
		{
			static void Postfix()
			{
				Ensure();
				// A new scene may bring a new RPC object and another server, so registration and
				// the last answer are dropped.
				registered = null;
				mine.Clear();
				answeredAt = -999f;
			}
		}

		// A ballista's ghost is valid inside no-build zones, other wards and dungeons; every other
		// verdict on the ghost is the game's.
		[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
		static class AnyPlace
		{
			/// <summary>
			/// Only NoBuildZone, PrivateZone and NotInDungeon are turned into valid.
			/// </summary>
			static void Postfix(Player __instance)
			{
				GameObject ghost = __instance.m_placementGhost;
				if (ghost == null || Utils.GetPrefabName(ghost) != PieceId) return;
				Player.PlacementStatus banned = __instance.m_placementStatus;
				if (banned != Player.PlacementStatus.NoBuildZone
					&& banned != Player.PlacementStatus.PrivateZone
					&& banned != Player.PlacementStatus.NotInDungeon) return;
				__instance.m_placementStatus = Player.PlacementStatus.Valid;
				__instance.SetPlacementGhostValid(true);
			}
		}

		// Placing a ballista with the siege hammer costs no stamina and no durability; the hammer's
		// values are restored in the finalizer.
		[HarmonyPatch(typeof(Player), "UpdatePlacement")]
		static class NoToolCost
		{
			/// <summary>
			/// Acts only for the local player in place mode holding the siege hammer with the
			/// ballista selected; otherwise the state stays null and nothing is restored.
			/// </summary>
			static void Prefix(Player __instance, out Tuple<ItemDrop.ItemData.SharedData, float, bool> __state)
			{
				__state = null;
				if (__instance != Player.m_localPlayer || !__instance.InPlaceMode()) return;
				ItemDrop.ItemData held = __instance.GetRightItem();
				Piece sel = __instance.GetSelectedPiece();
				if (!IsHammer(held) || sel == null || sel.gameObject.name != PieceId) return;
				ItemDrop.ItemData.SharedData sh = held.m_shared;
				__state = Tuple.Create(sh, sh.m_attack.m_attackStamina, sh.m_useDurability);
				sh.m_attack.m_attackStamina = 0f;
				sh.m_useDurability = false;
			}
			/// <summary>
			/// A finalizer runs even when UpdatePlacement throws, so the hammer's values are always
			/// put back.
			/// </summary>
			static void Finalizer(Tuple<ItemDrop.ItemData.SharedData, float, bool> __state)
			{
				if (__state == null) return;
				__state.Item1.m_attack.m_attackStamina = __state.Item2;
				__state.Item1.m_useDurability = __state.Item3;
			}
		}

		// The builder may remove his own ballista inside no-build zones and wards; the flag is
		// cleared in the finalizer.
		[HarmonyPatch(typeof(Player), "RemovePiece")]
		static class RemoveOwn
		{
			/// <summary>
			/// True only when the local player hovers a ballista they created. The two postfixes
			/// below read this flag during the removal.
			/// </summary>
			static void Prefix(Player __instance)
			{
				Piece hover = __instance.GetHoveringPiece();
				removingOwn = __instance == Player.m_localPlayer && Is(hover)
					&& hover.GetCreator() == __instance.GetPlayerID();
			}
			static void Finalizer()
			{
				removingOwn = false;
			}
		}

		static bool removingOwn;

		[HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
		static class RemoveInNoBuild
		{
			static void Postfix(ref bool __result)
			{
				// The no-build check is forced false only while the flag is set.
				if (removingOwn) __result = false;
			}
		}

		[HarmonyPatch(typeof(PrivateArea), "CheckAccess")]
		static class RemoveInWard
		{
			static void Postfix(ref bool __result)
			{
				// Ward access is granted only while the flag is set.
				if (removingOwn) __result = true;
			}
		}

		// The one way to build it
		[HarmonyPatch(typeof(Player), "TryPlacePiece")]
		static class Place
		{
			/// <summary>
			/// High priority runs this refusal early. Returning false skips the game's placement,
			/// with a result of false.
			/// </summary>
			[HarmonyPriority(Priority.High)]
			static bool Prefix(Player __instance, Piece piece, ref bool __result)
			{
				if (piece == null || piece.gameObject.name != PieceId) return true;
				string why = CantPlace(__instance);
				if (why == null) return true;
				__instance.Message(MessageHud.MessageType.Center, why);
				__result = false;
				return false;
			}
		}

		// The builder's ballista count and limit under the piece's description in the build menu
		[HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
		static class LimitInMenu
		{
			static void Postfix(Hud __instance, Piece piece)
			{
				Player p = Player.m_localPlayer;
				if (piece == null || p == null || piece.gameObject.name != PieceId || __instance.m_pieceDescription == null) return;
				// The count may lag the server by up to the Refresh throttle.
				__instance.m_pieceDescription.text += "\n" + string.Format(L.Id("ballista.menu.limit", "Ballistas {0}/{1}"), Count(p), Limit(S));
			}
		}

		// Notes what a ballista's bolt struck, counts the hits on enemies and sets the shooter's id
		// for the hit data built during OnHit.
		[HarmonyPatch(typeof(Projectile), "OnHit")]
		static class ProjectileHit
		{
			static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint)
			{
				BallistaShot state = __instance.GetComponent<BallistaShot>();
				// Set for every projectile, to None when it is not a ballista's, so a stale id
				// never carries over.
				hitting = state != null ? state.From : ZDOID.None;
				if (state == null) return;
				LastStruck = collider != null ? collider.transform.root.name.Replace("(Clone)", "") + "/" + collider.name : "(ground/water)";
				Character who = collider != null ? collider.GetComponentInParent<Character>() : null;
				// Counts only live characters that are not friendly to the ballista.
				if (who != null && !who.IsDead() && !BallistaPiece.Friendly(who))
				{
					Landed++;
					LandedDamage += state.Record != null ? state.Damage : 0f;
				}
				if (state.Record != null) state.Record.Struck = LastStruck + string.Format(" at {0:0.0},{1:0.0},{2:0.0} after {3:0.00}s", hitPoint.x, hitPoint.y, hitPoint.z, Time.time - state.Record.At);
			}
			/// <summary>
			/// Clears the id and rethrows any exception unchanged.
			/// </summary>
			static Exception Finalizer(Exception __exception) { hitting = ZDOID.None; return __exception; }
		}

		// Hit data built without an attacker while a ballista's bolt hits is marked with the ballista
		[HarmonyPatch(typeof(HitData), "SetAttacker")]
		static class Attacker
		{
			static void Postfix(HitData __instance, Character attacker)
			{
				// Hits built with an attacker keep their normal attribution.
				if (attacker == null && !hitting.IsNone()) Mark(__instance, hitting);
			}
		}

		[HarmonyPatch(typeof(HitData), "Serialize")]
		static class Wire
		{
			static void Postfix(HitData __instance, ZPackage pkg)
			{
				// the shooter's id travels with the hit behind a tag
				ZDOID id = ShotFrom(__instance);
				if (id.IsNone()) return;
				// The tag and the 12-byte id are appended after the game's own fields.
				pkg.Write(WireTag);
				pkg.Write(id);
			}
		}

		[HarmonyPatch(typeof(HitData), "Deserialize")]
		static class Unwire
		{
			static void Postfix(HitData __instance, ZPackage pkg)
			{
				// Clears any old mark first, so a reused HitData does not keep it.
				from.Remove(__instance);
				int at = pkg.GetPos();
				// Needs 16 bytes, a 4-byte tag and a 12-byte id; with fewer, or with another tag,
				// the read position is left or restored.
				if (pkg.Size() - at < 4 + 12) return;
				if (pkg.ReadInt() != WireTag) { pkg.SetPos(at); return; }
				Mark(__instance, pkg.ReadZDOID());
			}
		}

		[HarmonyPatch(typeof(HitData), "Clone")]
		static class Copy
		{
			static void Postfix(HitData __instance, HitData __result)
			{
				ZDOID id = ShotFrom(__instance);
				// A clone keeps the mark of the hit it was copied from.
				if (!id.IsNone()) Mark(__result, id);
			}
		}

		// --------------------------------------------------- friendly ----

		// A ballista's bolt does not hit players, tamed creatures, minions or ballistas.
		[HarmonyPatch(typeof(Projectile), "IsValidTarget")]
		static class Friendly
		{
			static void Postfix(Projectile __instance, IDestructible destr, ref bool __result)
			{
				// Only narrows a true result, and only for ballista bolts.
				if (!__result || __instance.GetComponent<BallistaShot>() == null) return;
				if (destr is Character c && (c is Player || c.IsTamed() || CreatureTags.Minion(c))) __result = false;
				if (destr is Component go && go.GetComponentInParent<BallistaPiece>() != null) __result = false;
			}
		}

		// Counts the ballista hits that arrive at RPC_Damage
		[HarmonyPatch(typeof(Character), "RPC_Damage")]
		static class Landing
		{
			static void Prefix(Character __instance, HitData hit)
			{
				if (IsBallistaHit(hit)) LandedRpc++;
			}
		}

		// A ballista's hit credits its builder's ailments
		[HarmonyPatch(typeof(Character), "RPC_Damage")]
		static class BuildsAilments
		{
			[HarmonyPriority(Priority.Low)]
			static void Prefix(HitData hit)
			{
				// Only turret hits whose marked source resolves to a ballista's builder, or to a
				// marked player, credit ailments.
				if (hit != null && hit.m_hitType == HitData.HitType.Turret)
				{
					Player p = BuilderOf(hit);
					if (p != null) Ailments.Credit(p);
				}
			}
		}
	}
}
