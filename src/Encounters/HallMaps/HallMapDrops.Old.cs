using UnityEngine;
using PassiveTree.Encounters.Halls;

namespace PassiveTree.Encounters.HallMaps {

	/// <summary>Where rooms may not drop: two reserved heights and anywhere inside a hall run.</summary>
	public static class HallMapDrops {
		public static bool RoomsBlockedAt(Vector3 pos) {
			// Two fixed height bands, ±150 around 4400 and ±80 around 5450, plus any spot inside a
			// live hall run.
			return Mathf.Abs(pos.y - 4400f) < 150f
				|| Mathf.Abs(pos.y - 5450f) < 80f
				|| HallsRun.At(pos) != null;
		}
	}
}
