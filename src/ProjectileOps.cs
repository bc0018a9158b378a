using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
	/// <summary>Projectile behaviors: thorns on arrows, sticky bombs, and the widened bomb detonation.
	/// State set on a live projectile is kept as components on it.</summary>
	public static class ProjectileOps
	{
		// ------------------------------- shared ------------------------------

		// The bomb mastery detonation, the client-side signal. Counter, not a flag: the Finalizer must
		// clear exactly what the Prefix set, even if another patch short-circuits the original.
		static int detonating;

		static StatSet S => Progress.Current?.Stats;

		static bool IsBomb(Projectile p) => p != null && p.m_weapon != null
			&& WeaponAffixes.For(p.m_weapon).Kind == WeaponKind.Bombs;

		/// <summary>True once this projectile has stuck to something.</summary>
		public static bool IsStuck(Projectile p) => p != null && p.GetComponent<Stuck>() != null;

		/// <summary>True while a stuck projectile fires its own hit once its window closes.</summary>
		public static bool StuckFiring(Projectile p) {
			Stuck st = p != null ? p.GetComponent<Stuck>() : null;
			return st != null && st.Firing;
		}

		/// <summary>Inside a bomb mastery detonation on this client.</summary>
		public static bool Detonating => detonating > 0;

		/// <summary>Whether this OnHit of a local player's bomb counts as a mastery detonation: a firing
		/// sticker or mine, a bounce-touch bomb, or any bomb while the bounce-burst stat is held. A sticker
		/// still in flight never counts.</summary>
		static bool MasteryDetonation(Projectile p) {
			if (!IsBomb(p) || p.m_owner == null || p.m_owner != Player.m_localPlayer) return false;
			if (StuckFiring(p) || Bombs.MineFiring(p)) return true;
			// A sticker that hasn't fired yet falls here, after the firing checks above have
			// passed over it.
			if (p.GetComponent<Stuck>() != null) return false; // a sticker in flight — its hit fires in place, not in a window
			var mods = p.GetComponent<ProjMods>();
			if (mods != null && mods.BounceTouch) return true;
			StatSet s = S;
			return s != null && s.Has(Stat.BombBounceBurst);
		}

		/// <summary>True when a bomb is riding the native AoE-release mechanism on this item: a ladder arc
		/// (<see cref="BombLadder.BorrowsBlast"/>) or a starter rung (<see cref="StarterBomb.BorrowsBlast"/>).</summary>
		public static bool BorrowedBlast(ItemDrop.ItemData item) =>
			StarterBomb.BorrowsBlast(item) || BombLadder.BorrowsBlast(item);

		// ------------------------------- thorns→arrow ------------------------------

		/// <summary>The local player's bow shots launch with the thorns amount rolled into the hit as a
		/// scaled flat add, and fly faster and further for it. Shots already carrying elemental mods are
		/// left alone.</summary>
		[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
		static class ThornArrows
		{
			static void Prefix(Projectile __instance, Character owner, ref Vector3 velocity, HitData hitData, ItemDrop.ItemData item, out bool __state)
			{
				__state = false;
				if (owner == null || owner != Player.m_localPlayer || hitData == null || item == null) return;
				// Checked before the stat lookups so a shot with elemental mods is never doubled
				// up.
				if (__instance.GetComponent<ProjMods>() != null) return; // elemental mods own this shot
				StatSet s = S;
				if (s == null || !s.Has(Stat.ThornsToArrow)) return;
				if (WeaponAffixes.For(item).Kind != WeaponKind.Bows) return;
				float thorns = Combat.Thorns.Amount(s);
				if (thorns <= 0f) return;
				var hit = Conversion.Thorns(thorns, s);
				DamageModel.Scale(ref hit, s, s.Alt(Stat.Thorns, Form.Inc));
				hitData.m_damage.Add(hit);
				// Speed is changed in the prefix because Setup takes velocity by reference; range
				// is applied in the postfix, after Setup has set m_ttl.
				velocity = velocity * Tunables.Of("thorns.arrow-speed");
				__state = true;
			}

			static void Postfix(Projectile __instance, bool __state)
			{
				// __state limits the range boost to shots that received thorns.
				if (__state && __instance.m_ttl > 0f) __instance.m_ttl *= Tunables.Of("thorns.arrow-range");
			}
		}

		// ------------------------------- bomb sticky ------------------------------

		/// <summary>The local player's bombs that land on a living enemy creature stick to it body-relative
		/// and detonate in place once the sticky fuse runs out or the target is gone. The native hit is
		/// dismissed, the bounce count is zeroed, and a <see cref="Stuck"/> component takes over.</summary>
		[HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
		static class Stick
		{
			[HarmonyPriority(Priority.VeryHigh)]
			static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, bool __runOriginal)
			{
				// Respecting an earlier skip keeps this prefix from running stick logic on a hit
				// that will not happen.
				if (!__runOriginal) return false; // another prefix already skipped this OnHit
				Stuck st = __instance.GetComponent<Stuck>();
				// A stuck bomb swallows every natural hit while fusing; only its own Firing hit
				// gets through, so it never detonates twice.
				if (st != null) return st.Firing; // window still fusing: swallow the round's natural hit
				if (water || collider == null) return true;
				if (__instance.m_owner == null || __instance.m_owner != Player.m_localPlayer) return true;
				if (!IsBomb(__instance)) return true;
				StatSet s = S;
				if (s == null || !s.Has(Stat.BombSticky)) return true;
				GameObject go = Projectile.FindHitObject(collider);
				Character c = go != null ? go.GetComponent<Character>() : null; // hit enemy creature only
				if (c == null || c.IsDead() || c.IsPlayer() || !BaseAI.IsEnemy(__instance.m_owner, c)) return true;
				// Setting m_didHit makes the native OnHit treat this frame as already handled.
				__instance.m_didHit = true; // dismiss this frame's native hit
				// The five extra seconds keep the projectile alive past the fuse, so it is not
				// reaped before LateUpdate fires it.
				__instance.m_ttl = Tunables.Of("bomb.sticky-fuse") + 5f; // keep the projectile alive through the stuck window
				var mods = __instance.GetComponent<ProjMods>();
				if (mods != null) mods.Bounce = 0;
				st = __instance.gameObject.AddComponent<Stuck>();
				st.P = __instance;
				st.Target = c;
				// Stored in the target's local space so the bomb follows the body as it turns and
				// moves.
				st.Offset = c.transform.InverseTransformPoint(hitPoint);
				st.FireAt = Time.time + Tunables.Of("bomb.sticky-fuse");
				WaveFx.Play(WaveFx.Cue.BombStick, hitPoint, Vector3.up, 0.7f);
				return false; // stuck: no pierce, no bounce
			}
		}

		/// <summary>Holds a stuck bomb on its creature and, once the fuse time has passed or the target is
		/// gone, fires the projectile's own hit at its current position. Only the projectile's owner runs it.</summary>
		sealed class Stuck : MonoBehaviour
		{
			public Projectile P;
			public Character Target;
			public Vector3 Offset; // hit point in the target's local space
			public float FireAt;
			public bool Firing;

			void LateUpdate()
			{
				// Only the network owner fires, so peers don't each detonate the same bomb; Firing
				// guards a second call in the same frame.
				if (P == null || P.m_nview == null || !P.m_nview.IsValid() || !P.m_nview.IsOwner() || Firing) return;
				bool gone = Target == null || Target.IsDead();
				if (!gone) transform.position = Target.transform.TransformPoint(Offset); // follow the target
				if (!gone && Time.time < FireAt) return;
				Firing = true; // lets the Stick prefix pass this bomb's own hit
				// Cleared because Stick set it; OnHit would otherwise treat the hit as already
				// done.
				P.m_didHit = false;
				P.OnHit(null, transform.position, false, Vector3.up);
				// Removing the component after firing means later OnHits on this projectile take
				// the normal path again.
				UnityEngine.Object.Destroy(this);
			}
		}

		/// <summary>Counts a mastery detonation for the length of one OnHit, so the Aoe.Setup patch can
		/// tell a detonation burst from any other AoE.</summary>
		[HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
		static class FuseWindow
		{
			/// <summary>
			/// Running last means __runOriginal reflects every other prefix, including Stick,
			/// before a detonation is counted.
			/// </summary>
			[HarmonyPriority(Priority.Last)]
			static void Prefix(Projectile __instance, bool __runOriginal, out bool __state)
			{
				// A skipped original never counts, so the Aoe patch cannot see a detonation for a
				// hit that did not run.
				__state = __runOriginal && MasteryDetonation(__instance);
				if (__state) detonating++;
			}

			static Exception Finalizer(Exception __exception, bool __state)
			{
				// The guard keeps the counter from going negative if state was cleared elsewhere.
				if (__state && detonating > 0) detonating--;
				// Returning the exception unchanged rethrows it; the finalizer only balances the
				// counter.
				return __exception;
			}
		}

		/// <summary>During a detonation, or for an item borrowing the native blast, a timed AoE is made to
		/// settle at once: <c>m_hitAfterTtl</c> is cleared and <c>m_initRun</c> set.</summary>
		[HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
		static class BombFuse
		{
			[HarmonyPriority(Priority.First)]
			static void Postfix(Aoe __instance, ItemDrop.ItemData item)
			{
				if (__instance == null || !__instance.m_hitAfterTtl) return;
				// Only detonations and borrowed-blast items lose the fuse; other timed AoEs wait
				// as usual.
				if (!Detonating && !BorrowedBlast(item)) return; // everything else keeps its fuse
				__instance.m_hitAfterTtl = false;
				__instance.m_initRun = true;
			}
		}
	}
}
