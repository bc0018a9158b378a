using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// With the ore-sense stat and a pickaxe in hand, the local player feels the nearest minable deposit as the
    /// finder status effect's ping: faster when near, slower when far. The target is searched once a second and
    /// cached in between.
    /// </summary>
    public static class OreDetector
    {
        public const float Range = 75f;                // m
        private const float Retarget = 1f;             // s between searches

        private static Component vein;
        private static float nextFind;
        private static float pingTimer;
        private static SE_Finder finder;
        private static bool looked;

        private static SE_Finder Finder()
        {
            // The search runs once; if no finder effect exists the lookup is not repeated each
            // frame.
            if (finder != null || looked || ObjectDB.instance == null) return finder;
            looked = true;
            finder = ObjectDB.instance.m_StatusEffects.OfType<SE_Finder>().FirstOrDefault();
            return finder;
        }

        /// <summary>Whether the player holds a pickaxe.</summary>
        private static bool Pickaxe(Player p)
        {
            var w = p.GetCurrentWeapon();
            return w != null && w.m_shared.m_skillType == Skills.SkillType.Pickaxes;
        }

        private static readonly System.Collections.Generic.List<MineRock5> veins = new System.Collections.Generic.List<MineRock5>();
        private static readonly System.Collections.Generic.List<MineRock> rocks = new System.Collections.Generic.List<MineRock>();
        private static readonly System.Collections.Generic.List<Destructible> destructs = new System.Collections.Generic.List<Destructible>();

        /// <summary>The nearest deposit within range that drops ore: veins, rocks and ore-bearing destructibles.</summary>
        private static Component Nearest(Vector3 at, float range)
        {
            Component best = null;
            // Starts at the range, so only deposits closer than it are kept.
            float nearest = range;
            foreach (var rock in Registry.Live(Registry.Veins, veins))
            {
                if (ScentCompass.OreOf(rock.m_dropItems) == null) continue;
                // Deposits already mined out are skipped.
                if (MapSight.Spent(rock)) continue;
                float d = Utils.DistanceXZ(at, rock.transform.position);
                if (d < nearest) { nearest = d; best = rock; }
            }
            foreach (var rock in Registry.Live(Registry.Rocks, rocks))
            {
                if (ScentCompass.OreOf(rock.m_dropItems) == null) continue;
                if (MapSight.Spent(rock)) continue;
                float d = Utils.DistanceXZ(at, rock.transform.position);
                if (d < nearest) { nearest = d; best = rock; }
            }
            foreach (var d in Registry.Live(Registry.Destructibles, destructs))
            {
                if (d == null || ScentCompass.OreOf(WeakSpots.OreTable(d)) == null) continue;
                float dist = Utils.DistanceXZ(at, d.transform.position);
                if (dist < nearest) { nearest = dist; best = d; }
            }
            return best;
        }

        /// <summary>
        /// Pings the local player towards the nearest deposit while the ore-sense stat and a pickaxe are held.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        static class Player_Update_Detector
        {
            static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer || __instance.IsDead()) return;

                var stats = Progress.Current?.Stats;
                if (stats == null || !stats.Has(Stat.OreSense) || !Pickaxe(__instance))
                {
                    // Dropping the target means the next qualifying frame searches again instead
                    // of pinging a stale one.
                    vein = null;
                    return;
                }

                var f = Finder();
                if (f == null) return;
                // The range grows with the area stat.
                float range = Range * Blasts.AreaFactor(stats);

                if (Time.time >= nextFind)
                {
                    nextFind = Time.time + Retarget;
                    var found = Nearest(__instance.transform.position, range);
                    // A new target restarts the ping timer.
                    if (found != vein) { vein = found; pingTimer = 0f; }
                }
                if (vein == null) return;

                // Distance as a share of the range, 0 at the deposit and 1 at the edge or beyond.
                float distance = Mathf.Clamp01(Utils.DistanceXZ(__instance.transform.position, vein.transform.position) / range);
                pingTimer += Time.deltaTime;
                // The wait runs from the finder's close frequency at distance 0 to its distant one
                // at the range.
                if (pingTimer <= Mathf.Lerp(f.m_closeFrequency, f.m_distantFrequency, distance)) return;
                pingTimer = 0f;

                // Near under a fifth of the range, medium under three fifths, otherwise far.
                var ping = distance < 0.2f ? f.m_pingEffectNear : distance < 0.6f ? f.m_pingEffectMed : f.m_pingEffectFar;
                var tf = __instance.transform;
                ping?.Create(tf.position, tf.rotation, tf, 1f, -1, __instance.GetZDOID());
            }
        }
    }
}
