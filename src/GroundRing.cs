/*
 * Gives heights for outline points drawn just above the ground around a centre. Under decides
 * whether the feet stand on terrain or on a built floor, Height lifts each point over the cached
 * terrain relief or over the feet, Circle fills a point array through Height, and Gap, Rise and
 * Worst measure how far a drawn LineRenderer strays from the terrain.
 */
using UnityEngine;
namespace PassiveTree {
    public static class GroundRing {
        public const float GrassClear = 0.32f, FloorLift = 0.2f; private const float Near = 0.45f;
        /// <summary>
        /// Terrain less than 0.45 m below the feet, or above them, wins and is returned with flat
        /// false. Otherwise the spot counts as flat when no terrain is read or the surface probe
        /// finds a built floor, and a flat spot returns the feet height itself.
        /// </summary>
        public static float Under(Vector3 at, out bool flat) {
            float below = GroundSurface.Relief(at.x, at.z, at.y, Time.time);
            if (!float.IsNaN(below) && at.y - below < Near) { flat = false; return below; }
            flat = float.IsNaN(below) || GroundSurface.At(at).OnFloor;
            if (!flat) return below;
            return at.y;
        }
        public static float Height(float x, float z, float feet, bool flat) {
            if (flat) return feet + FloorLift;
            float ground = GroundSurface.Relief(x, z, feet, Time.time);
            if (!float.IsNaN(ground)) return ground + GrassClear;
            return feet + FloorLift;
        }
        /// <summary>
        /// pts must hold at least count entries. A closed ring divides span by count, so the last
        /// point stops one step before the first; an open arc divides by count - 1, so it ends on
        /// start + span. Four closed points over a full turn sit at 0, π/2, π and 3π/2.
        /// </summary>
        public static void Circle(Vector3[] pts, int count, Vector3 centre, float radius, float feet, bool flat, float lift = 0f, float start = 0f, float span = Mathf.PI * 2, bool closed = true) {
            float step = span / (closed ? count : count - 1);
            for (int i = 0; i < count; i++) {
                float a = start + i * step;
                float x = centre.x + Mathf.Cos(a) * radius, z = centre.z + Mathf.Sin(a) * radius;
                pts[i] = new Vector3(x, Height(x, z, feet, flat) + lift, z);
            }
        }
        /// <summary>
        /// Takes the largest vertical distance between any point and its raycast terrain plus
        /// GrassClear plus lift. Points with no terrain under them are skipped, and NaN comes back
        /// when no point is read.
        /// </summary>
        public static float Gap(LineRenderer l, float lift = 0f) {
            if (l == null || !l.enabled || l.positionCount == 0) return float.NaN;
            float worst = 0f; int seen = 0;
            for (int i = 0; i < l.positionCount; i++) {
                Vector3 v = l.GetPosition(i);
                float ground = GroundSurface.TerrainAt(v);
                if (float.IsNaN(ground)) continue;
                worst = Mathf.Max(worst, Mathf.Abs(v.y - (ground + GrassClear + lift)));
                seen++;
            }
            return seen > 0 ? worst : float.NaN;
        }
        public static float Rise(LineRenderer l) {
            if (l == null || !l.enabled || l.positionCount == 0) return 0f;
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < l.positionCount; i++) { float y = l.GetPosition(i).y; lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y); }
            return hi - lo;
        }
        /// <summary>
        /// NaN means no reading here, so one missing gap yields the other.
        /// </summary>
        public static float Worst(float a, float b) {
            if (float.IsNaN(a)) return b;
            if (float.IsNaN(b)) return a;
            return Mathf.Max(a, b);
        }
    }
}
