/*
 * Gives ailments to creatures, sending the request to the creature's owner by RPC when this peer
 * does not own it, and applying them on the owner through the damaging-ailment, wound or frost
 * paths after an immunity check. On an owned creature's death it can move part of the remaining
 * burn, and part of the remaining wound after a qualifying killing blow, onto the nearest enemy of
 * the credited player. A postfix on RPC_Damage detonates part of a burning creature's fire into
 * one extra fire hit when a triggered hit lands, and a player FixedUpdate postfix spends the local
 * player's own burning to lay fire pools while running. Pool is the shared helper that turns a
 * per-second rate into ground effects.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// The bare ailment verbs, their RPC, and the gauge panel's glue.
///
/// <para>
/// Owner-authoritative: every path that gives an ailment routes to the
/// creature's owner, and only that peer's copy of the effect ever damages.
/// </para>
/// </summary>
public static partial class AilmentOps
{
	/// <summary>
	/// One-slot layer buffer refilled before each GroundEffects.Legacy call and passed with a count
	/// of 1.
	/// </summary>
	private static readonly GroundLayer[] one = new GroundLayer[1];

	/// <summary>
	/// Null when no progress is loaded; every reader treats that as having no stats.
	/// </summary>
	private static StatSet S { get { return Progress.Current?.Stats; } }

	private const string GiveRpc = "PT_AilmentGive";

	/// <summary>
	/// Earliest Time.time at which the next ember pool may be laid.
	/// </summary>
	private static float trailNext;

	/// <summary>
	/// Give an ailment to anyone. Locally victimed: decided here - an immune
	/// creature never receives it. Otherwise the victim's owner decides, and
	/// only that peer's copy of the effect ever damages.
	/// </summary>
	public static void Give(Character c, AilmentGauges.Kind kind, float left, Player from)
	{
		// Dead targets and non-positive amounts are dropped before any network traffic.
		if (c == null || c.IsDead() || left <= 0f || c.m_nview == null || !c.m_nview.IsValid()) return;

		if (c.m_nview.IsOwner())
		{
			Apply(c, kind, left, from);
			return;
		}

		// The attacker travels as a player ID; 0 is sent when there is none, and the owner then
		// resolves it to no player.
		c.m_nview.InvokeRPC(GiveRpc, (int)kind, left, from != null ? from.GetPlayerID() : 0L);
	}

	private static void Apply(Character c, AilmentGauges.Kind kind, float left, Player from)
	{
		// Immune is true only for the local player, so creatures and other players are never
		// refused here.
		if (Immune(c, kind)) return; // ailment immunity survives gems: emerald still has nothing to spread
		// The gauge is held before the ailment is given, for every kind including Chill.
		AilmentGauges.Hold(c, kind);
		switch (kind)
		{
			case AilmentGauges.Kind.Ignite: DamagingAilments.Give(Subject.Burning, c, from, left); break;
			case AilmentGauges.Kind.Poison: DamagingAilments.Give(Subject.Poisoning, c, from, left); break;
			case AilmentGauges.Kind.Bleed: Combat.GiveWound(c, left, from); break;
			case AilmentGauges.Kind.Chill:
				c.GetSEMan()?.AddStatusEffect(SEMan.s_statusEffectFrost, true, 0, 0f, -1);
				break;
		}
	}

	/// <summary>The owner's side of <see cref="Give"/>: registered on every creature, answered only by its owner.</summary>
	[HarmonyPatch(typeof(Character), "Awake")]
	private static class Listen
	{
		private static void Postfix(Character __instance)
		{
			ZNetView view = __instance != null ? __instance.m_nview : null;
			if (view == null || !view.IsValid()) return;

			view.Register<int, float, long>(GiveRpc, (sender, kind, left, pid) =>
			{
				// Every peer registers the handler, but only the owner acts, matching Give's rule
				// that only the owner applies.
				if (!view.IsOwner()) return;

				// The sender's ID is resolved by scanning loaded players; an unknown ID leaves
				// from null and the ailment is still applied, just without an attacker.
				Player from = null;
				foreach (Player p in Player.GetAllPlayers())
				{
					if (p != null && p.GetPlayerID() == pid) { from = p; break; }
				}

				Apply(__instance, (AilmentGauges.Kind)kind, left, from);
			});
		}
	}

	/// <summary>The living creature nearest another within range - burning spreads with no type rule.</summary>
	private static Character Nearest(Character from, Player owner, float range)
	{
		Character best = null;
		// Squared distances avoid square roots; a candidate must be strictly closer, e.g. range 5
		// accepts 4 m (16 < 25) but not exactly 5 m.
		float bestd = range * range;

		foreach (Character c in Character.GetAllCharacters())
		{
			// Players, tamed creatures, the dead and the source itself are never chosen.
			if (c == null || c == from || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
			// With an owner, only that owner's enemies qualify; with no owner any remaining
			// creature can.
			if (owner != null && !BaseAI.IsEnemy(owner, c)) continue;

			float d = (c.transform.position - from.transform.position).sqrMagnitude;
			if (d < bestd) { bestd = d; best = c; }
		}

		return best;
	}

	/// <summary>
	/// Ground that damages whoever stands in it, for however long the gauge
	/// allows. Burning for a fire gauge - one rune, walked through, not struck
	/// on every third blow - and slashing for a bleed gauge.
	/// </summary>
	public static void Pool(Vector3 at, float firePerSecond, float slashPerSecond, float seconds,
		GroundSource source)
	{
		Player owner = Player.m_localPlayer;
		// Pools are attributed to the local player, so without one nothing is placed.
		if (owner == null) return;

		// A rune lies on the ground. Placed at mid-chest it reads as hanging in the
		// air when the ground is beaten shut underneath it.
		at = Floor.Under(at, 0.5f, 2f);

		// Two calls, never both elements in one pool
		if (firePerSecond > 0f)
		{
			one[0] = new GroundLayer { Type = GroundType.Fire, Dps = firePerSecond };
			// Fire and physical go in separate Legacy calls, each with the same radius and
			// duration.
			GroundEffects.Legacy(owner, source, at, Tunables.Of("ground.radius"), seconds, one, 1);
		}
		if (slashPerSecond > 0f)
		{
			one[0] = new GroundLayer { Type = GroundType.Physical, Dps = slashPerSecond };
			GroundEffects.Legacy(owner, source, at, Tunables.Of("ground.radius"), seconds, one, 1);
		}
	}

	/// <summary>A wound your tempo cleanses with what was left of it becomes cutting ground, off the same gauge rule - for the hit pass a riposte would have fed the reflect back to.</summary>
	public static void BleedCleansed(Player p, float left)
	{
		// Needs the MasteryBleed2 stat; a missing stat set counts as not having it.
		if (p == null || left <= 0f || !(S?.Has(Stat.MasteryBleed2) ?? false)) return;

		float seconds = EffectDuration.Area(Tunables.Of("ground.seconds"));
		// Turns a remaining amount into a rate: with a share of 0.5, left 20 over 4 seconds gives
		// 10 / 4 = 2.5 per second, 10 in total. The 0.5 s floor keeps a very short duration from
		// inflating the rate.
		Pool(p.transform.position, 0f, left * Tunables.Of("bleed.ground-share") / Mathf.Max(0.5f, seconds), seconds,
			GroundSource.WoundToGround);
	}

	/// <summary>Which ailment chip agrees with a gauge's kind - the three buildups are disjoint (ash sparks, weapon scores, the tempo swing), Chill is frost.</summary>
	private static Subject GaugeChip(AilmentGauges.Kind k)
	{
		switch (k)
		{
			case AilmentGauges.Kind.Ignite: return Subject.Burning;
			case AilmentGauges.Kind.Poison: return Subject.Poisoning;
			case AilmentGauges.Kind.Bleed: return Subject.Bleeding;
			case AilmentGauges.Kind.Chill: return Subject.Chill;
			// Any other gauge kind, including Shock, maps to the Shock chip.
			default: return Subject.Shock;
		}
	}

	/// <summary>
	/// Total ailment immunity for the local player (grand chip): nothing can be
	/// given, and a ground pool or a tempo swing reads this before dealing.
	/// Section-scoped chips count, so a gem can grant it where no bonus totals.
	/// </summary>
	public static bool Immune(Character target, AilmentGauges.Kind kind)
	{
		// Only the local player can be immune; any other target, or null, reads false.
		if (target == null || target != Player.m_localPlayer) return false;

		StatSet s = S;
		// Mentions is checked first so a player with no immunity source skips the subject lookup.
		return s != null && s.Mentions(Stat.Immunity) &&
			s.Get(Stat.Immunity, Subjects.Of(GaugeChip(kind)).Slotted()) > 0f;
	}

	/// <summary>
	/// A death ends its status effect without cleansing, so a burning death
	/// must be read before vanilla clears it, and an enemy dying of burning
	/// must be the one whose remainder rolls - the bounty is the killer's.
	///
	/// <para>
	/// Higher than the weapon-art writer because these may deal: the elements
	/// written back run the death cast's postfixes, the art writer's poison
	/// included, and those find the effect already gone and deal nothing.
	/// </para>
	/// </summary>
	public static string LastDeath = "";

	[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
	private static class Deaths
	{
		/// <summary>
		/// Harmony runs higher priorities first, so this prefix sees the burning effect and last
		/// hit before lower-priority prefixes act on them.
		/// </summary>
		[HarmonyPriority(600)] // before the art writer's Existing.Take - what this captures must match what that writes back, at default its returns win
		private static void Prefix(Character __instance)
		{
			try
			{
				// Only the owner of a non-player creature transfers ailments, so one death spreads
				// once.
				if (__instance == null || __instance.IsPlayer() || __instance.m_nview == null ||
					!__instance.m_nview.IsOwner()) return;

				HitData last = __instance.m_lastHit;

				// The burn ran between the killing blow and this event. And the local player is not always the
				// strike's owner: a keystone's ash rides it to a companion, whoever swung.
				Player first = KillCredit.Own(last, KillCredit.KillKind.Kill);
				// A kill with no credited player spreads nothing.
				if (first == null) return;

				float radius = Tunables.Of("ailment.spread-range");

				// Read in the prefix, before vanilla death handling ends the status effect.
				SE_Burning se = __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
				// A readable summary of the last transfer, overwritten on each death this peer
				// handles.
				AilmentOps.LastDeath = "burning " + (se != null ? Ailments.FireLeft(se).ToString("0.#") : "none") +
					", ash " + ElementalBonuses.Read(first, Stat.MasteryIgnite1);

				// Failures degrade to nothing, never break the death
				if (se != null && ElementalBonuses.Read(first, Stat.MasteryIgnite1) > 0f)
				{
					// The share of the burn's remaining fire that moves; the dying creature's own
					// effect is not reduced here.
					float give = Ailments.FireLeft(se) * Tunables.Of("ignite.spread-share");
					Character to = AilmentOps.Nearest(__instance, first, radius);

					AilmentOps.LastDeath += ", next " + (to != null
							? to.m_name + " " + Vector3.Distance(to.transform.position, __instance.transform.position).ToString("0.0") + " m"
							: "none") + ", gives " + give.ToString("0.#");

					// Nothing nearby is not a failure: the remainder stays exactly as it was.
					if (to != null && give > 0f)
					{
						// Give routes to the target's owner, so the spread works even when this
						// peer does not own the neighbour.
						AilmentOps.Give(to, AilmentGauges.Kind.Ignite, give, first);
						WaveFx.Play(WaveFx.Cue.EmberTrail, to.GetCenterPoint(), Vector3.up, 0.8f);
					}
				}

				// Physical and killed by the bleed they struck with - not by a strike after it: the killing blow landing is what makes the bleed transplantable
				if ((HitFlags.Of(last) & HitFlags.Primary) != 0 &&
				    KillCredit.Own(last, KillCredit.KillKind.KillingBlow) != null &&
					ElementalBonuses.Read(first, Stat.MasteryBleed1) > 0f)
				{
					// Bleed moves only when the last hit was stamped Primary and the credited
					// player also dealt the killing blow.
					float give = Combat.WoundLeft(__instance) * Tunables.Of("bleed.transplant-share");
					Character to = AilmentOps.Nearest(__instance, first, radius);

					if (to != null && give > 0f)
					{
						AilmentOps.Give(to, AilmentGauges.Kind.Bleed, give, first);
						WaveFx.Play(WaveFx.Cue.BleedPool, to.GetCenterPoint(), Vector3.up, 0.6f);
					}
				}
			}
			catch (System.Exception ex)
			{
				// Any exception is reported and swallowed so the vanilla death still runs.
				Guard.Report("death: ailment transfer", ex);
			}
		}
	}

	/// <summary>
	/// Kindle: the instant a burning creature finishes being hurt by a triggered
	/// hit, the fire it carries is detonated into that hurt.
	///
	/// <para>
	/// Applied through RPC_Damage itself, not a delayed event: a delay would
	/// have just spread the same hit over two instead of stacking peaks,
	/// which is not what is being promised.
	/// </para>
	///
	/// <para>
	/// A ram re-applies a flat bonus-less impact table too, and the two share
	/// the attacker exactly: without this gate every ram consumed another slice
	/// of its victim's fire, at a derivative of it, into damage the ram then
	/// dealt - a snowball whose only limit was how quickly each player's own
	/// cadence decayed.
	/// </para>
	/// </summary>
	[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
	private static class Flash
	{
		private static void Postfix(Character __instance, HitData hit)
		{
			// IncomingHit.Avoided skips hits that were avoided; only the owner's copy detonates,
			// matching owner-only damage.
			if (__instance == null || hit == null || IncomingHit.Avoided || __instance.IsDead() ||
				__instance.m_nview == null || !__instance.m_nview.IsOwner()) return;

			// Only hits stamped Triggered detonate, which rules out ordinary swings and rams.
			if ((HitFlags.Of(hit) & HitFlags.Triggered) == 0) return;

			Player attacker = hit.GetAttacker() as Player;
			// Needs a player attacker holding MasteryIgnite2; creature attackers never detonate
			// fire.
			if (attacker == null || ElementalBonuses.Read(attacker, Stat.MasteryIgnite2) <= 0f) return;

			SE_Burning se = __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
			if (se == null) return;

			// A share of what the burn still has; a zero share or an exhausted burn stops here.
			float take = Ailments.FireLeft(se) * Tunables.Of("ignite.flash-share");
			if (take <= 0f) return;

			// Taken out of the burn before the extra hit, so the same fire is not also dealt later
			// by its ticks.
			Ailments.Consume(se, take);

			// A fresh hit with fire damage only and no HitFlags, so it would fail the Triggered
			// check above and cannot detonate again.
			HitData extra = new HitData
			{
				m_point = __instance.GetCenterPoint(),
				m_hitType = HitData.HitType.PlayerHit
			};
			extra.m_damage.m_fire = take;
			extra.SetAttacker(attacker);
			// Noted before ApplyDamage so the damage number shown belongs to this spike.
			DamageNumbers.Note(extra, __instance); // mark before it lands, so the pop reads as the spike
			__instance.ApplyDamage(extra, true, false, HitData.DamageModifier.Normal);
			WaveFx.Play(WaveFx.Cue.EmberTrail, __instance.GetCenterPoint(), Vector3.up, 1.1f);
		}
	}

	/// <summary>
	/// Burning ground: ember under your feet in motion. It rides on burning you
	/// actually have - the trail is a residue of it being used, not generation.
	/// </summary>
	[HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
	private static class Ground
	{
		private static void Postfix(Player __instance)
		{
			// Only the local player lays trails; other players' copies do nothing here.
			if (__instance != Player.m_localPlayer) return;

			Player p = __instance;
			StatSet s = AilmentOps.S;
			if (s == null) return;

			// Running, on the ground: walking away is the whole point of it. Except Sparked to Flame holds the trail open at full strength
			if (s.Has(Stat.MasteryFire1) && p.IsRunning() && p.IsOnGround() && Time.time >= AilmentOps.trailNext)
			{
				// The player's own burning effect feeds the trail.
				SE_Burning se = p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
				// With the AlwaysBurning grant, an effect with no fire left still keeps the trail
				// going.
				bool pinned = PassiveTree.Gems.GemGrants.Working(Stat.AlwaysBurning);

				// The effect itself must exist even when pinned; pinning only waives the need for
				// fire left.
				if (se != null && (Ailments.FireLeft(se) > 0f || pinned))
				{
					// The next pool is allowed only after the interval, measured from this one.
					AilmentOps.trailNext = Time.time + Tunables.Of("ember.interval");

					float use;
					if (se != null && Ailments.FireLeft(se) > 0f)
					{
						// Normal case: a share of the remaining fire is spent, shortening the
						// player's own burn.
						use = Ailments.FireLeft(se) * Tunables.Of("ember.share");
						Ailments.Consume(se, use);
					}
					else
					{
						// Pinned: the trail is fed with the rate the gem holds up, owed over the ailment's length like any other ignite, and the burning you keep stays all there is.
						use = Keystones.OwnBurnPerSecond(p, s) * Mathf.Max(1f, se.m_ttl) * Tunables.Of("ember.share");
					}

					// Same per-second conversion and 0.5 s floor as BleedCleansed, applied to the
					// spent amount times the power factor.
					float secs = EffectDuration.Area(Tunables.Of("ground.seconds"));
					AilmentOps.Pool(p.transform.position, use * Tunables.Of("ember.power") / Mathf.Max(0.5f, secs), 0f, secs,
						GroundSource.EmberTrail);
				}
			}

		}
	}
}
