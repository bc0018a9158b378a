/*
 * Reads ground heights by raycasting. At classifies a point as terrain or a built floor and fixes
 * a reference height, and Height then samples nearby points against that reference, returning NaN
 * where no matching surface lies. Relief interpolates terrain heights over a 1 m grid whose corner
 * samples are cached for a few seconds. Top corrects hits on terrain colliders with their
 * Heightmap offset, and Floor keeps the highest gentle, non-moving surface under a ray.
 */
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree {
    public struct GroundSurface {
        private const float Near = 0.45f, Keep = 0.55f;
        private static int terrainMask = -1, floorMask = -1, landLayer = -1;
        /// <summary>
        /// The mask fields start at -1 and are filled on first use.
        /// </summary>
        private static int TerrainMask => terrainMask < 0 ? terrainMask = LayerMask.GetMask("terrain") : terrainMask;
        private static int FloorMask => floorMask < 0
            ? floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle")
            : floorMask;
        private bool floor;
        private float refY;
        public float Reference => refY;
        public bool OnFloor => floor;
        public static GroundSurface At(Vector3 c) {
            // Terrain within 0.45 m below the point, or above it, wins. Failing that, a ray from
            // 0.6 m above the point reaching 1.8 m down looks for a surface whose normal has y
            // above 0.6. A hit not on the terrain layer marks a floor. When both probes miss, the
            // point's own height becomes the floor reference.
            float terrain = Terrain(c, c.y);
            if (!float.IsNaN(terrain) && c.y - terrain < Near) return new GroundSurface { floor = false, refY = terrain };
            RaycastHit hit;
            if (Floor(c + Vector3.up * 0.6f, 1.8f, 0.6f, float.NaN, out hit))
                return new GroundSurface { floor = ((Component)hit.collider).gameObject.layer != LandLayer, refY = Top(hit) };
            if (!float.IsNaN(terrain)) return new GroundSurface { floor = false, refY = terrain };
            return new GroundSurface { floor = true, refY = c.y };
        }
        /// <summary>
        /// On terrain this simply follows the terrain from the reference height. On a floor, a ray
        /// from 0.7 m above the reference takes the highest gentle surface within 0.55 m of it;
        /// terrain is used only when it is equally close, and anything else gives NaN.
        /// </summary>
        public float Height(Vector3 p) {
            if (!floor) return Terrain(p, refY);
            RaycastHit hit;
            if (Floor(new Vector3(p.x, refY + 0.7f, p.z), 1.4f, Keep, refY, out hit)) return Top(hit);
            float terrain = Terrain(p, refY);
            return !float.IsNaN(terrain) && Mathf.Abs(terrain - refY) < Keep ? terrain : float.NaN;
        }
        public static float TerrainAt(Vector3 p) { return Terrain(p, p.y); }
        private const float Cell = 1f;
        private const float ReliefLife = 4f;
        private static readonly Dictionary<long, Vector2> relief = new Dictionary<long, Vector2>();
        private static float Corner(int ix, int iz, float around, float now) {
            // The corner's ix fills the high 32 bits of the key and iz the low ones. The key holds
            // only the corner, so a cached height is reused whatever around value a later call
            // passes.
            long key = ((long)ix << 32) ^ (uint)iz;
            // Each corner gets its own lifetime of 4 to 6 seconds from its indices, so cached
            // corners do not all expire in the same frame.
            float jitter = 4f + ((ix * 73856093 ^ iz * 19349663) & 1023) / 1023f * 2f;
            Vector2 kept;
            if (relief.TryGetValue(key, out kept) && now - kept.y < jitter) return kept.x;
            // Past 40000 entries the whole cache is dropped rather than trimmed.
            if (relief.Count > 40000) relief.Clear();
            float y = TerrainAt(new Vector3(ix * Cell, around, iz * Cell));
            relief[key] = new Vector2(y, now);
            return y;
        }
        /// <summary>
        /// Each 1 m cell is split along its diagonal into two triangles, and the height is
        /// interpolated over the triangle holding the point. For x 3.25 and z 7.5, fx is 0.25 and
        /// fz is 0.5, and the sum of 0.75 selects the p00 triangle: p00 + 0.25(p10 - p00) + 0.5(p01
        /// - p00). Unreadable corners take the mean of the readable ones, and NaN comes back only
        /// when all four are missing.
        /// </summary>
        public static float Relief(float x, float z, float around, float now) {
            float cx = x / Cell, cz = z / Cell;
            int bx = Mathf.FloorToInt(cx), bz = Mathf.FloorToInt(cz);
            float fx = cx - bx, fz = cz - bz;
            float p00 = Corner(bx, bz, around, now), p10 = Corner(bx + 1, bz, around, now);
            float p01 = Corner(bx, bz + 1, around, now), p11 = Corner(bx + 1, bz + 1, around, now);
            if (float.IsNaN(p00) || float.IsNaN(p10) || float.IsNaN(p01) || float.IsNaN(p11)) {
                float sum = 0f; int count = 0;
                if (!float.IsNaN(p00)) { sum += p00; count++; }
                if (!float.IsNaN(p10)) { sum += p10; count++; }
                if (!float.IsNaN(p01)) { sum += p01; count++; }
                if (!float.IsNaN(p11)) { sum += p11; count++; }
                if (count == 0) return float.NaN;
                float mean = sum / count;
                if (float.IsNaN(p00)) p00 = mean;
                if (float.IsNaN(p10)) p10 = mean;
                if (float.IsNaN(p01)) p01 = mean;
                if (float.IsNaN(p11)) p11 = mean;
            }
            return fx + fz <= 1f
                ? p00 + (p10 - p00) * fx + (p01 - p00) * fz
                : p11 + (p01 - p11) * (1f - fx) + (p10 - p11) * (1f - fz);
        }
        private static float Terrain(Vector3 p, float around) {
            RaycastHit hit;
            // The ray starts 80 m above around and reaches 400 m, so it finds terrain from 80 m
            // above to 320 m below that height.
            return !Physics.Raycast(new Vector3(p.x, around + 80f, p.z), Vector3.down, out hit,
                400f, TerrainMask, QueryTriggerInteraction.Ignore)
                ? float.NaN
                : Top(hit);
        }
        private static Collider lastLand;
        private static Heightmap lastMap;
        private static float Top(RaycastHit hit) {
            Collider col = hit.collider;
            if (col == null || col.gameObject.layer != LandLayer) return hit.point.y;
            // The Heightmap of the last terrain collider is kept, so repeated hits on the same
            // collider skip GetComponent.
            if (col != lastLand) { lastLand = col; lastMap = col.GetComponent<Heightmap>(); }
            return lastMap != null ? hit.point.y + lastMap.GetHeightOffset(hit.point) : hit.point.y;
        }
        private static int LandLayer => landLayer < 0 ? landLayer = LayerMask.NameToLayer("terrain") : landLayer;
        private static readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Hits go into one shared 16-slot buffer. Surfaces whose normal y is at most flat are
        /// dropped, and so are moving bodies. When near is given, hits 0.55 m or more from it are
        /// dropped too. The highest remaining hit is returned.
        /// </summary>
        private static bool Floor(Vector3 from, float dist, float flat, float near, out RaycastHit best) {
            best = default(RaycastHit);
            bool any = false;
            int n = Physics.RaycastNonAlloc(from, Vector3.down, hits, dist, FloorMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) {
                RaycastHit h = hits[i];
                if (h.normal.y <= flat || Living(h.collider)) continue;
                if (!float.IsNaN(near) && Mathf.Abs(h.point.y - near) >= Keep) continue;
                if (!any || h.point.y > best.point.y) { best = h; any = true; }
            }
            return any;
        }
        private static bool Living(Collider c) {
            // A collider with an attached rigidbody counts as moving unless it sits under a Ship,
            // so ship decks still count as floor.
            return c == null || (c.attachedRigidbody != null && ((Component)c).GetComponentInParent<Ship>() == null);
        }
    }
}
