/*
 * Attaches an integer bitmask of swing-kind flags to individual HitData objects without changing
 * the HitData type, holding them in a weak table keyed by the hit. Mark computes the flags once
 * when a hit is discharged, Of and Set read and replace them, and three Harmony postfixes keep
 * them with the hit: Clone copies them to the copy, Serialize appends them after the vanilla
 * fields, and Deserialize reads them back only when its sentinel is found. A hit with no entry
 * reads as zero, and zero is never stored.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace PassiveTree;

/// <summary>
/// What kind of swing a hit was, carried on the hit itself.
///
/// <para>
/// Which swing discharged a sword is the one fact the vanilla engine will not
/// give up: a two-handed weapon's primary attack starts its blocking-protected
/// second phase before it can hit, so its strikes arrive with the same numeric
/// type as a core swing - and with the alternate-attack flag - and increased
/// type damage, or a keystone that reads which chop was which, could not tell
/// them apart. Reading the equipped weapon at hit time in its place could not
/// be right either: a knockback rebate may strip the item mid-swing, and after
/// it the read would be taken for the secondary-weapon path.
/// </para>
///
/// <para>
/// Stamped at the write-back that discharges a hit (<see cref="Step.ApplyHit"/>)
/// from the fact the attack itself reported, and carried on the hit through
/// every consumer that clones it; the object travels the shard and is read once
/// there, so no client re-derives what the server decided.
/// </para>
/// </summary>
public static class HitFlags
{
	/// <summary>Hit type damage vanilla weapons land with.</summary>
	public const int Primary = 1;
	/// <summary>Type damage through the alternate-attack flag: secondary weapons, two-handed secondary, and tools.</summary>
	public const int Alternate = 2;
	/// <summary>A club's blow - always the light family, whichever swing discharged it.</summary>
	public const int Club = 4;
	/// <summary>The hit was a reflection (pinning the user against a wall), so no counter-reflection of its own.</summary>
	public const int Reflected = 8;
	/// <summary>A ram — discharged by <see cref="TwoHanded.DischargeRam"/>.</summary>
	public const int Ram = 16;
	/// <summary>The hit discharged a two-handed melee attack — a two-handed sword always, and, by the opt-in option, a two-handed axe chop or club swing too.</summary>
	public const int TwoHandedMelee = 32;
	/// <summary>The hit was an axe's slam swing's ground shockwave — and so still a two-handed axe swing by <see cref="TwoHandedMelee"/>, which it always is too.</summary>
	public const int Slam = 64;
	/// <summary>The hit was an Aftershock strike - and no other. Told apart because Slam is never an aftershock, so a sweep on a swing that slams is not denied.</summary>
	public const int Aftershock = 128;
	/// <summary>The hit discharged a pin-against-wall axe chop - the host's line gate was waived for it, so a chop that begins against rock reaches the target it was aimed at; and the charge hold that point-blank chop pays out doubles only when it lands.</summary>
	public const int PinWall = 256;
	/// <summary>The hit was a sword's Weaver's Flame companion strike - its fire share met cold's first, so it isn't re-split.</summary>
	public const int WeaverFlame = 512;
	/// <summary>The hit was a sword's Weaver's Storm companion strike - likewise not re-split.</summary>
	public const int WeaverStorm = 1024;
	/// <summary>Cruel Eye: a lunge that lands prices a first strike behind it.</summary>
	public const int CruelEye = 0x8000;
	/// <summary>The hit was a block's counter - intercepting a strike and putting the weapon's own swing on its attacker. So it books no throw, and does not block again.</summary>
	public const int Riposte = 0x10000;
	/// <summary>Riposte enchant: the first melee hit on the armed attacker counts only 0.75 of armour.</summary>
	public const int Pierce = 0x20000;
	/// <summary>Phantom Blade built this swing: off-hand damage rides it, it links only while a bow or wand is drawn, and ailments dealt through it to the godless also ignite. Set on the swing, prices it as a phantom strike, and is carried by every split copy so the elements stay single-roll.</summary>
	public const int PhantomBuild = 0x1000000;
	/// <summary>Mark its Flame: the building swing's fire share lights a burn.</summary>
	public const int PhantomMarkFire = 0x2000000;
	/// <summary>Mark its Cold: the building swing's cold share chills.</summary>
	public const int PhantomMarkCold = 0x4000000;
	/// <summary>Its linked strikes carry the Mark ailment their share. Stamped on the link only, so the building swing's own roll freezes nothing.</summary>
	public const int PhantomMarkAny = 0x8000000;
	/// <summary>Storm Bolt — the struck creature becomes a conducting link in the bolt's chain.</summary>
	public const int StormBolt = 0x10000000;
	/// <summary>Storm on Flesh — horizontal lightning splits a conducting link into a fork.</summary>
	public const int StormFlesh = 0x20000000;
	/// <summary>The swing that drains a hit's mana, stamped from the hand it was drawn from in Step.cs where it still knows: by the time Sword.GetCost runs its own caller is a closure with nothing of it, and ActiveItem.Current no longer names it.</summary>
	public const int MeadBrew = 0x1000;
	/// <summary>Set by hits the ignite-flash and bleed-into-hit writers themselves discharge, so a defender's hit never feeds what it strikes with.</summary>
	public const int Triggered = 0x4000;
	/// <summary>A mead hit's shove: total, knockback, and the sideways share, off the same impulse the water projectile splashed with - read by Combat.Shove and the reach body, where the strike that carries it is discharged from hits that otherwise bypass Character.RPC_Damage.</summary>
	public const int MeadSlow = 0x2000;
	/// <summary>The hit is an ailment's own tick - not an impact. Strikes that follow impacts (bounceback, triggered residual) ignore these, and `conduit.without-damage` withholds only the extra-damage mention from them, so a boss whose every hit is a lingering burn can still be paid with a cheaper ailment.</summary>
	public const int AilmentTick = 0x200000;

	/// <summary>
	/// Sentinel written just before the flags; Read accepts the following int only when this exact
	/// value is found first.
	/// </summary>
	private const int Tag = 1346913841;

	/// <summary>
	/// Keyed by the live hit, which dies with its second: one that never
	/// reaches a peer never reads a blob, so a sidecar ZDO would only outlive
	/// the thing it names. A ConditionalWeakTable is preferable - dead hits
	/// (bounced / pushback / reflected hits that never reach consumers) don't leak.
	/// </summary>
	private sealed class Box { public int V; }
	/// <summary>
	/// Entries disappear with their HitData once it is garbage collected, so unsent hits need no
	/// cleanup.
	/// </summary>
	private static readonly ConditionalWeakTable<HitData, Box> table = new ConditionalWeakTable<HitData, Box>();

	public static int Of(HitData h)
	{
		Box b;
		// Null hits and hits never stamped both read as 0, so callers test bits without a null
		// check.
		return h != null && table.TryGetValue(h, out b) ? b.V : 0;
	}

	public static void Set(HitData h, int v)
	{
		if (h == null) return;
		// ConditionalWeakTable.Add throws on an existing key, so any old entry is removed first; a
		// value of 0 leaves no entry at all.
		table.Remove(h);
		if (v != 0) table.Add(h, new Box { V = v });
	}

	/// <summary>
	/// Stamp a discharged hit with how it struck. Only the hit the cast
	/// actually discharged - reflections and counters are other hits and run
	/// the hooks again, so a keystone's reach is never loaned to them. The
	/// riposte tag survives the recast (it may travel with it); every other
	/// flag is re-asked of the attack.
	/// </summary>
	public static void Mark(HitData hit)
	{
		// Echo and thorns hits are skipped entirely and keep whatever flags they already carry.
		if (hit == null || Combat.Echo.Is(hit) || Combat.Thorns.IsHit(hit)) return;

		// Every stamped hit gets exactly one of Primary or Alternate, chosen by the attack's
		// alternative flag.
		int f = CriticalHits.IsAlternative(hit) ? Alternate : Primary;

		WeaponProfile w = CriticalHits.WeaponOf(hit);
		// Club is added on top of Primary or Alternate, never replacing them.
		if (w.Kind == WeaponKind.Clubs) f |= Club;

		// Keyed off the weapon the swing was made with, not off .SecondaryAttack, which no discharged hit carries
		// (the output sweep reads it as unset): that read hands a two-handed club or spear chop the one-handed
		// type price.
		if ((w.Groups & WeaponGroup.TwoHanded) != 0 && w.Combat == CombatCategory.Melee &&
			!CriticalHits.IsProjectile(hit)) f |= TwoHandedMelee;

		// Stamped here, where both facts are certain: the attack recorded that this swing discharges on a hit, and
		// knows whether it is the second strike of its own aftershock into the creature it struck.
		HitTag tags = CriticalHits.TagsOf(hit) | HitContext.Current;
		// The else makes Aftershock and Slam exclusive: a hit tagged with both is stamped as an
		// aftershock only.
		if ((tags & HitTag.Aftershock) != 0) f |= Aftershock;         // the second of its strikes - not a slam sweep
		else if ((tags & HitTag.Slam) != 0) f |= Slam;                // an axe slam's ground shockwave...
		// Triggered is independent of the Aftershock/Slam choice and can accompany either.
		if ((tags & HitTag.Triggered) != 0) f |= Triggered;           // ...a follow-on written by a keystone

		// Stamped at the swing, not at the landing: the gate was waived for it, and that holds whether the point-blank swing's creature steps clear or its mob takes the rock.
		if (Progress.Current?.Stats?.Has(Stat.PinAgainstWall) == true) f |= PinWall;

		// Every bit is recomputed except Riposte, which is carried over from the previous stamp if
		// it was set; e.g. previous 0x10001 plus new 0x22 stores 0x10022.
		Set(hit, f | (Of(hit) & Riposte)); // a counter loses nothing it was going to keep
	}

	[HarmonyPatch(typeof(HitData), "Serialize")]
	private static class Write
	{
		/// <summary>
		/// Runs after vanilla has written all its fields, so the envelope sits at the end of the
		/// package.
		/// </summary>
		private static void Postfix(HitData __instance, ZPackage pkg)
		{
			int f = Of(__instance);
			// An unflagged hit writes nothing extra, keeping its bytes identical to a vanilla hit.
			if (f == 0) return;

			// A trailing envelope, never a shifted field: only this file knows the tag
			pkg.Write(Tag);
			// Tag plus flags are two ints, eight bytes in all, which is what Read checks is left.
			pkg.Write(f);
		}
	}

	[HarmonyPatch(typeof(HitData), "Deserialize")]
	private static class Read
	{
		private static void Postfix(HitData __instance, ZPackage pkg)
		{
			// Cleared first so a HitData reused for deserializing never keeps flags from its
			// previous contents.
			Set(__instance, 0);

			int at = pkg.GetPos();
			// Fewer than eight bytes left means no envelope can follow, so the position is left
			// untouched.
			if (pkg.Size() - at < 8) return; // a hit serialized by something that writes nothing
			// A different first int belongs to someone else's trailing data, so the read position
			// is restored for them.
			if (pkg.ReadInt() != Tag) { pkg.SetPos(at); return; } // unknown trailing bytes: leave them

			Set(__instance, pkg.ReadInt());
		}
	}

	[HarmonyPatch(typeof(HitData), "Clone")]
	private static class Clone
	{
		/// <summary>
		/// Without this, every clone of a hit would read as unflagged.
		/// </summary>
		private static void Postfix(HitData __instance, HitData __result) { Set(__result, Of(__instance)); }
	}
}
