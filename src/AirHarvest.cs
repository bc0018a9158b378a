/*
 * While the player is airborne with the GlideHarvest stat, it harvests pickables and beehives
 * beneath them. It runs at most once every 0.4 s and interacts with at most six objects per run.
 * Objects must lie within a circle around the ground point below the player and within 4 m of it
 * vertically. Pickables are tried before hives and share the same budget of six.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static class AirHarvest
    {
        public static float BaseRadius => Tunables.Of("air.radius");

        private static bool Under(Vector3 what, Vector3 floor, float radius)
        {
            Vector3 d = what - floor;
            // Objects more than 4 m above or below the floor point are skipped, so a glider does
            // not reach terraces far off the ground level.
            if (Mathf.Abs(d.y) > Layer) return false;
            d.y = 0f;
            return d.sqrMagnitude <= radius * radius;
        }
        private const float Period = 0.4f;
        private const float Layer = 4f;
        private const int PerTick = 6;
        private static float next;

        /// <summary>
        /// Example: base 5, AreaPct 0.2 and multiplier 1.5 give 5 × 1.2 × 1.5 = 9; the result is
        /// never below 0.5.
        /// </summary>
        public static float Radius(StatSet s)
            => Mathf.Max(0.5f, BaseRadius * (s == null ? 1f : (1f + s.Get(Stat.AreaPct)) * s.MulOf(Stat.AreaPct)));

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            StatSet s = Progress.Current?.Stats;
            if (s == null || !s.Has(Stat.GlideHarvest)) return;
            if (p.IsOnGround() || p.IsSwimming() || p.IsAttached() || p.InBed()) return;
            if (Time.time < next) return;
            next = Time.time + Period;
            Vector3 pos = p.transform.position;
            // Measured from the floor below, not from the glider's own height.
            Vector3 floor = pos;
            // If no solid height is found, the player's own height is used as the floor.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float ground, 1000) && ground > -1000f) floor.y = ground;
            float radius = Radius(s);
            int spent = 0;
            // The search is widened by the layer height, and Under then applies the exact circle
            // and vertical limit.
            foreach (Pickable pk in Registry.Near(Registry.Pickables, buf, floor, radius + Layer))
            {
                if (pk == null || !pk.CanBePicked() || !Under(pk.transform.position, floor, radius)) continue;
                pk.Interact(p, false, false);
                if (++spent >= PerTick) break;
            }
            foreach (Beehive hive in Registry.Near(Registry.Hives, hiveBuf, floor, radius + Layer))
            {
                if (spent >= PerTick) break;
                if (hive == null || hive.GetHoneyLevel() <= 0 || !Under(hive.transform.position, floor, radius)) continue;
                hive.Interact(p, false, false);
                spent++;
            }
        }

        /// <summary>
        /// Buffers are reused on every tick and passed to Registry.Near to be filled.
        /// </summary>
        private static readonly List<Pickable> buf = new List<Pickable>();
        private static readonly List<Beehive> hiveBuf = new List<Beehive>();
    }

}
