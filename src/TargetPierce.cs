using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
	/// <summary>Projectile pierce with a target condition: a <c>ProjectilePierce</c> rule that only
	/// counts when one of its subjects belongs to the target group.</summary>
	public static class TargetPierce
	{
		static bool Targeted(Subject[] overs) {
			if (overs == null) return false;
			// One target-group subject is enough for a rule to count.
			for (int i = 0; i < overs.Length; i++) if (SubjectGroups.Of(overs[i]) == SubjectGroup.Target) return true;
			return false;
		}

		/// <summary>Is there any <c>ProjectilePierce</c> vs Target rule in <paramref name="s"/> at all.</summary>
		public static bool Any(StatSet s) {
			if (s == null) return false;
			foreach (var r in s.Rules)
				if (r.Key == Stat.ProjectilePierce && Targeted(r.Overs)) return true;
			return false;
		}

		/// <summary>The conditional pierce the weapon carries against <paramref name="target"/>: 0 when
		/// <paramref name="s"/> carries no such rule, else the summed facts with the weapon kind's and the
		/// projectile tokens folded in; floored, because a pierce is spent whole.</summary>
		public static int At(StatSet s, WeaponKind kind, Character target) {
			// The Any check skips building the target context when no conditional rule exists.
			if (s == null || target == null || !Any(s)) return 0;
			var ctx = TargetSubjects.Of(target, null);
			ctx.Add(Subject.Projectile);
			Subject pk = ProjectileMods.KindOf(kind);
			if (pk != default(Subject)) ctx.Add(pk);
			Subject wk = Subjects.OfKind(kind);
			if (wk != default(Subject)) ctx.Add(wk);
			// Only slotted subjects in the target group are passed, so the weapon, kind and
			// projectile tokens shape the context without themselves meeting the target condition.
			float total = s.Get(Stat.ProjectilePierce, ctx.Slotted().Where(Targeted));
			// The 0.001 nudge keeps a sum like 0.999 from float drift flooring to 0; e.g. 1.9995
			// floors to 2, 1.4 to 1. Negative totals clamp to 0.
			return Mathf.Max(0, Mathf.FloorToInt(total + 0.001f));
		}
	}
}
