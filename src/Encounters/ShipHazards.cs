/*
 * Sends ground hazards through one routed rpc and lets each receiving client draw the warning and
 * deal the damage to its own local player. Strike packs the hazard into a package, the handler
 * bound by Register unpacks it, and Show draws the marks and starts Resolve as a coroutine on the
 * local player. Resolve then calls Hit once, or once a second for Frost. Register runs both before
 * a send and from a Game.Start postfix, and binds again whenever the routed rpc instance changes.
 * EmberPoints and ChainLine build the point lists that callers hand to Strike.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Ground hazards around the ship. Embers strike points after a warning; Frost is a lasting storm
    /// that bites once a second; Chain lightning strikes a line of points. Each client shows the warning
    /// and resolves the damage for its own player.
    /// </summary>
    public static class ShipHazards
    {
        public enum Fx
        {
            Embers,
            Frost,
            Chain
        }

        private const string Rpc = "PoV_ShipHazard";
        /// <summary>
        /// The routed rpc instance the handler is bound to; when the game creates a new instance,
        /// the next Register binds the handler to it.
        /// </summary>
        private static ZRoutedRpc registered;

        /// <summary>Sends a ground threat to everyone, so each client shows and resolves it.</summary>
        public static void Strike(Fx kind, int level, float radius, float warn, List<Vector3> at)
        {
            if (ZRoutedRpc.instance == null || at.Count == 0) return;
            Register();
            // The write order (kind, level, radius, warn, count, points) must match the read order
            // in the handler exactly, or every later field is misread.
            var package = new ZPackage();
            package.Write((int)kind);
            package.Write(level);
            package.Write(radius);
            package.Write(warn);
            package.Write(at.Count);
            foreach (var p in at) package.Write(p);
            // 0L is the routed rpc's everybody target, so this client also receives the rpc and
            // resolves it for its own player.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, package);
        }

        // registered once per routed rpc instance
        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (_, pkg) =>
            {
                var kind = (Fx)pkg.ReadInt();
                var level = pkg.ReadInt();
                var r = pkg.ReadSingle();
                var warn = pkg.ReadSingle();
                var n = pkg.ReadInt();
                // A package with a zero or negative count is dropped before any point is read.
                if (n <= 0) return;
                var pts = new List<Vector3>();
                for (var i = 0; i < n; i++) pts.Add(pkg.ReadVector3());
                Show(kind, level, r, warn, pts);
            });
        }

        private static void Show(Fx kind, int level, float r, float warn, List<Vector3> pts)
        {
            if (pts == null || pts.Count == 0) return;
            var theme = kind == Fx.Frost ? DangerTheme.Frost
                : kind == Fx.Embers ? DangerTheme.Fire
                : DangerTheme.Lightning;
            var p = Player.m_localPlayer;
            // Only the first point is measured: a player more than 120 m from it sees no warning
            // and takes no damage, even if a later point is nearer.
            if (p == null || Vector3.Distance(p.transform.position, pts[0]) > 120f) return;

            foreach (var pt in pts)
            {
                if (kind == Fx.Frost) GroundTelegraph.Zone(pt, r, warn, theme);
                else GroundTelegraph.Windup(pt, r, warn, theme);
            }
            // The sound is spawned at the first point only when the warning lasts over 0.5 s.
            Sound(kind == Fx.Frost ? "sfx_Frost_Start" : kind == Fx.Embers ? "sfx_imp_fireball_explode" : "sfx_wraith_attack", pts[0], warn > 0.5f);
            p.StartCoroutine(Resolve(kind, level, r, warn, pts));
        }

        private static System.Collections.IEnumerator Resolve(Fx kind, int level, float r, float warn, List<Vector3> pts)
        {
            if (kind == Fx.Frost)
            {
                // a lasting storm: one bite a second for as long as the warning lasts
                for (var t = 0f; t < warn; t += 1f)
                {
                    Hit(kind, level, r, pts, 0.35f);
                    yield return new WaitForSeconds(1f);
                }
                yield break;
            }

            // Embers and Chain wait out the whole warning, then play the effect at every point and
            // hit once, with shares of 0.8 and 0.6.
            yield return new WaitForSeconds(warn);
            foreach (var pt in pts) Effect(kind == Fx.Embers ? "vfx_FireballHit" : "vfx_wraith_death", pt);
            Hit(kind, level, r, pts, kind == Fx.Embers ? 0.8f : 0.6f);
        }

        private static void Hit(Fx kind, int level, float r, List<Vector3> pts, float share)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            var me = p.transform.position;
            Vector3 nearest = pts[0];
            var near = false;
            // The loop stops at the first point within r horizontally and under 3 m vertically, so
            // overlapping points still give a single hit.
            foreach (var pt in pts)
                if (Utils.DistanceXZ(me, pt) <= r && Mathf.Abs(me.y - pt.y) < 3f) { near = true; nearest = pt; break; }
            if (!near) return;

            var amount = CreatureLevels.HazardHit(level, share);
            // The direction runs from the struck point to the player; a player standing exactly on
            // the point gets a zero vector.
            var h = new HitData { m_point = me, m_dir = (me - nearest).normalized, m_hitType = HitData.HitType.EnemyHit };
            if (kind == Fx.Embers) h.m_damage.m_fire = amount;
            else if (kind == Fx.Frost) h.m_damage.m_frost = amount;
            else
            {
                h.m_damage.m_spirit = amount * 0.5f;
                h.m_damage.m_blunt = amount * 0.5f;
                h.m_pushForce = 40f;
            }
            p.Damage(h);
        }

        private static void Effect(string prefab, Vector3 at)
        {
            var src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (src != null) UnityEngine.Object.Instantiate(src, at, Quaternion.identity);
        }

        private static void Sound(string prefab, Vector3 at, bool now) { if (now) Effect(prefab, at); }

        // ---- where to strike ------------------------------------------

        /// <summary>Embers: a few impact points around the ship, set on the ground below.</summary>
        public static List<Vector3> EmberPoints(Transform ship, int wave)
        {
            var pts = new List<Vector3>();
            // The same wave and ship x always give the same points; for wave 2 at x 10.4 the seed
            // is 2*7919+(int)135.2 = 15973.
            var rng = new System.Random(wave * 7919 + (int)(ship.position.x * 13));
            // Wave 0 gives 3 impacts, wave 4 gives 4 and wave 5 gives 5.
            var n = 3 + wave % 3;              // 3..5 impacts per wave
            for (var i = 0; i < n; i++)
            {
                var a = (float)rng.NextDouble() * Mathf.PI * 2f;
                var d = 4f + (float)rng.NextDouble() * 6f;
                var p = ship.position + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * d;
                // If no solid ground is found, the point keeps the ship's height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out var gh)) p.y = gh;
                pts.Add(p);
            }
            return pts;
        }

        /// <summary>Chain lightning: a line of points through the ship, shifted sideways at random.</summary>
        public static List<Vector3> ChainLine(Transform ship, int seed)
        {
            var pts = new List<Vector3>();
            var rng = new System.Random(seed);
            // An angle in 0..π is enough because the line reaches equally far in both directions.
            var f = (float)rng.NextDouble() * Mathf.PI;
            var dir = new Vector3(Mathf.Sin(f), 0f, Mathf.Cos(f));
            var lane = Vector3.Cross(Vector3.up, dir) * (((float)rng.NextDouble() * 8f) - 4f);
            // 11 points spaced 2.2 m apart span 22 m centred on the shifted ship position, with a
            // sideways offset of -4..4 m.
            for (var i = -5; i <= 5; i++)
            {
                var p = ship.position + lane + dir * (i * 2.2f);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out var gh)) p.y = gh;
                pts.Add(p);
            }
            return pts;
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class OnGame
        {
            private static void Postfix() => Register();
        }
    }
}
