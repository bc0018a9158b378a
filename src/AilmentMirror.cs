/*
 * Publishes, from each creature's owning peer, a bitmask of the ailments it wears plus its poison
 * stack count into the creature's ZDO, and lets any peer read that back. Step runs on a
 * quarter-second throttle, gathers candidates from the ailment and wound trackers plus everything
 * it has already published, and writes the three keys only when the mask or the stacks changed or
 * a heartbeat is due. Of answers from local status for owned creatures and from the ZDO otherwise,
 * ignoring records older than the staleness window. Local is the single source of the mask on the
 * owning side, and players are never published.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Status-icon refresh across the wire.
///
/// <para>
/// A status effect is a construct on each peer, and one of the sides runs the
/// sealed re-add that makes the localized withdraw coherent (see
/// <c>AilmentFlicker</c>). When the status belongs to another peer - a boss
/// we did not land the blow on wears the whole party's fire - this side
/// receives the effect through the ordinary mirror and suppresses every ADD
/// the owner announces, so its icon ticks only while the timer crosses its
/// displayed 2-second bucket: slow, and drifting out of phase with the
/// owner's.
/// </para>
///
/// <para>
/// The owner therefore writes down what its own sealed side already computes
/// - which ailments it holds, and how many chip stacks - and the suppressed
/// side refreshes its own sealed copies from that. Every network input is
/// clamped locally: the owner is another player, and restricting what you may
/// do with a peer's state is this codebase's standing rule.
/// </para>
///
/// <para>
/// Deliberately not authority: this never decides a kill, only which ailment
/// icons a peer shows for a creature it did not hit. Players are excluded; no
/// code path gives a player an ailment this way.
/// </para>
/// </summary>
public static class AilmentMirror
{
	/// <summary>
	/// Distinct single bits, so one int carries any combination; Has tests one of them against the
	/// mask Of returns.
	/// </summary>
	public const int Poison = 1, Burning = 2, Bleeding = 4, Frost = 8;

	/// <summary>
	/// Stable string hashes so every peer reads and writes the same three ZDO keys: the mask, the
	/// poison stacks and the network time of the last publish.
	/// </summary>
	private static readonly int KBits = StringExtensionMethods.GetStableHashCode("pt_ail_bits");
	private static readonly int KStacks = StringExtensionMethods.GetStableHashCode("pt_ail_ps");
	private static readonly int KAt = StringExtensionMethods.GetStableHashCode("pt_ail_t");

	/// <summary>
	/// The last values this peer wrote for a creature; At is local Time.time, used only for the
	/// heartbeat, while the ZDO timestamp uses network time.
	/// </summary>
	private sealed class Sent { public int Bits; public int Stacks; public float At; }
	private static readonly Dictionary<Character, Sent> sent = new Dictionary<Character, Sent>();

	/// <summary>
	/// Step does real work at most once per this many seconds.
	/// </summary>
	private const float Every = 0.25f;

	private static float next;

	private const float Heartbeat = 1.0f;
	/// <summary>
	/// Longer than two heartbeats, so a single lost refresh does not blank a peer's icons while the
	/// owner still holds an ailment.
	/// </summary>
	private const float Stale = 2.5f;

	/// <summary>
	/// Scratch collections reused on every Step to avoid allocating; both are cleared before use.
	/// </summary>
	private static readonly HashSet<Character> look = new HashSet<Character>();
	private static readonly List<Character> drop = new List<Character>();

	/// <summary>Our own sealed side's view of one creature's ailments.</summary>
	public static int Local(Character c, out int stacks)
	{
		stacks = 0;
		// A dead creature reports no ailments and zero stacks, whatever its status effects still
		// hold.
		if (c == null || c.IsDead()) return 0;

		SEMan se = c.GetSEMan();
		int bits = 0;

		// Poison is lit either by the tracker's stacks or by the vanilla poison effect alone, in
		// which case stacks stays 0.
		stacks = DamagingAilments.Count(c, Subject.Poisoning);
		if (stacks > 0 || (se != null && se.HaveStatusEffect(SEMan.s_statusEffectPoison))) bits |= Poison;

		if (DamagingAilments.Count(c, Subject.Burning) > 0 ||
			(se != null && se.HaveStatusEffect(SEMan.s_statusEffectBurning))) bits |= Burning;

		if (Combat.Bleeding(c)) bits |= Bleeding;

		if (se != null && se.HaveStatusEffect(SEMan.s_statusEffectFrost)) bits |= Frost;

		return bits;
	}

	/// <summary>
	/// What a creature is known to wear on this peer. Locally owned answers
	/// straight away; anything else comes from the ZDO and discards its own
	/// stale prints, so a dropped refresh cannot stick an icon on forever.
	/// </summary>
	public static int Of(Character c, out int stacks)
	{
		stacks = 0;
		ZNetView view = c != null ? c.m_nview : null;
		if (view == null || !view.IsValid()) return 0;

		// The owner never reads its own ZDO copy; it answers from the live effects through Local.
		if (view.IsOwner()) return Local(c, out stacks);

		ZDO z = view.GetZDO();
		// The -100 default makes a creature that was never published read as stale. Example:
		// written at 10.0 and read at 12.6 gives 2.6 > 2.5, so the peer shows nothing.
		if (z == null || Now - z.GetFloat(KAt, -100f) > Stale) return 0;

		// A negative stack count from the wire is floored to zero.
		stacks = Mathf.Max(0, z.GetInt(KStacks, 0));
		return z.GetInt(KBits, 0);
	}

	public static bool Has(Character c, int bit)
	{
		int stacks;
		return (Of(c, out stacks) & bit) != 0;
	}

	/// <summary>
	/// The owner's side: list the creatures ailments might have been added to,
	/// and publish what each wears when something changed or the heartbeat is
	/// due. A creature that cleans its last ailment is published as empty once
	/// and then dropped from both lists.
	/// </summary>
	public static void Step()
	{
		if (Time.time < next) return;
		// Scheduled from now rather than from the previous deadline, so a long frame skips missed
		// slots instead of running Step several times in a row.
		next = Time.time + Every;

		look.Clear();
		DamagingAilments.Creatures(look);
		Combat.Wounded(look);
		// Creatures already published are re-checked even when no tracker lists them any longer,
		// so their cleared state can still be written once.
		foreach (Character tracked in sent.Keys) look.Add(tracked);

		drop.Clear();
		foreach (Character c in look)
		{
			// Creatures this peer cannot publish for (invalid view, lost ownership, players) are
			// skipped, and are dropped from tracking if they were tracked.
			if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner() || c.IsPlayer())
			{
				if (c == null || sent.ContainsKey(c)) drop.Add(c);
				continue;
			}

			int stacks;
			int bits = Local(c, out stacks);

			Sent prev;
			sent.TryGetValue(c, out prev);

			// A creature seen for the first time counts as changed only if it wears something, so
			// clean creatures never get a ZDO write.
			bool changed = prev == null
				? bits != 0
				: prev.Bits != bits || prev.Stacks != stacks;

			// Heartbeat only while something is lit: re-set the same keys so
			// last write wins, and a peer that dropped a packet recovers
			// within one second. Nothing fresher is being withdrawn from then.
			bool heartbeat = prev != null && bits != 0 && Time.time - prev.At >= Heartbeat;

			if (changed || heartbeat)
			{
				ZDO z = c.m_nview.GetZDO();
				z.Set(KBits, bits);
				z.Set(KStacks, stacks);
				z.Set(KAt, (float)Now);

				// The record is created only when something is actually written, so sent holds
				// exactly the creatures with a published state.
				if (prev == null) sent[c] = prev = new Sent();
				prev.Bits = bits; prev.Stacks = stacks; prev.At = Time.time;
			}

			// Reached on the step after an empty mask was written: e.g. bits go 2 to 0 (changed, 0
			// published), then next step 0 equals the record, so the creature is dropped.
			if (bits == 0 && prev != null && !changed) drop.Add(c);
		}

		foreach (Character d in drop) if ((object)d != null) sent.Remove(d);
		// Bounds the table; a cleared entry is simply treated as first sight on its next Step.
		if (sent.Count > 256) sent.Clear(); // unloaded creatures no longer resolve to a live ZDO
	}

	private static double Now
	{
		// Network time when ZNet exists, so writer and reader compare the same clock for
		// staleness; otherwise local time.
		get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble; }
	}
}
