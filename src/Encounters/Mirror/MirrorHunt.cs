/*
 * Moves far-side creatures that hang back from their player to a spot near that player. Tick runs
 * only while some living player is on the far side near the room, and it passes each owned,
 * untamed far-side creature to Hunt. Hunt keeps the creature hunting a valid target and keeps a
 * per-creature Track of its closest distance and the time of its last progress. Once that clock
 * runs past the stuck time, Bring sets the creature down inside the room, near the target. All of
 * this state lives in static fields, so it is shared across rooms and ticks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// The fog has to be a place you can be killed, not just a fog. A hostile far-side creature that keeps its
    /// distance from the player it hunts steps out of the shroud near that player. It does not close in, attack or
    /// get within the "far" distance. This runs only while a living player is on the far side and within the room.
    ///
    /// A creature counts as stuck only once it has come no closer to its player for the "stuck" time. Being
    /// within the "far" distance, attacking recently, being mid-attack or getting clearly closer all restart that
    /// clock. A creature that circles at the same distance therefore still gets moved, and one that is really
    /// fighting does not.
    /// </summary>
    public static class MirrorHunt
    {
        /// <summary>
        /// Counts creatures given a new target by Hunt. It only grows, and nothing here resets it.
        /// </summary>
        public static int Turned;
        /// <summary>
        /// Counts creatures moved by Bring. It only grows, and nothing here resets it.
        /// </summary>
        public static int Brought;

        /// <summary>
        /// Per-creature progress: Since is when the creature last made progress, and Best is the
        /// closest it has been to its target since then.
        /// </summary>
        sealed class Track
        {
            public float Since;
            /// <summary>
            /// Starting at MaxValue makes the first check always count as progress, so the clock
            /// starts when the creature is first seen.
            /// </summary>
            public float Best = float.MaxValue;
        }

        static readonly Dictionary<Character, Track> tracks = new Dictionary<Character, Track>();

        public static void Tick(MirrorRoom room)
        {
            if (room == null) return;
            Vector3 centre = room.Centre;
            float radius = MirrorRoom.Radius;

            // Only living players on the far side, within reach of the room.
            List<Player> outside = new List<Player>();
            // The horizontal distance ignores height. Players get a 4 m margin past the radius,
            // and creatures get 8 m, so creatures at the edge are still handled.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && !p.InGhostMode() && !p.InDebugFlyMode()
                    && MirrorRules.Far(p) && Utils.DistanceXZ(p.transform.position, centre) <= radius + 4f)
                    outside.Add(p);
            if (outside.Count == 0) return;

            // Each tunable has a floor, so a zero or missing value still gives 3 s, 4 m and 3 m.
            // The Knobs defaults give 8 s, 12 m and 7 m.
            float stuck = Mathf.Max(3f, Tunables.Of("mirror.hunt.stuck"));
            float far = Mathf.Max(4f, Tunables.Of("mirror.hunt.far"));
            float near = Mathf.Max(3f, Tunables.Of("mirror.hunt.near"));

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player || c.IsDead() || !MirrorRules.OfMirror(c)) continue;
                // Only the owning client moves the creature, so the clients do not fight over its
                // position.
                if (!c.m_nview.IsOwner()) continue;                        // only the owner moves it
                if (Utils.DistanceXZ(c.transform.position, centre) > radius + 8f) continue;
                MonsterAI ai = c.GetBaseAI() as MonsterAI; if (ai == null) continue;
                if (c.IsTamed()) continue;
                Hunt(c, ai, outside, stuck, far, near, centre, radius);
            }

            // tracks keys by reference and never forgets a creature on its own, so once it has grown past anything
            // a single party would leave behind, clear away the ones that are gone or dead.
            if (tracks.Count > 64)
            {
                var gone = new List<Character>();
                foreach (var kv in tracks) if (kv.Key == null || kv.Key.IsDead()) gone.Add(kv.Key);
                foreach (Character g in gone) tracks.Remove(g);
            }
        }

        /// <summary>
        /// The target is kept if it is a listed far-side player, or a far-side non-player that is
        /// not itself of the mirror. Otherwise the creature is pointed at the nearest listed
        /// player.
        /// </summary>
        static void Hunt(Character c, MonsterAI ai, List<Player> inside, float stuck, float far, float near, Vector3 centre, float radius)
        {
            ai.m_despawnInDay = false;
            if (!ai.m_huntPlayer) ai.SetHuntPlayer(true);

            Character target = ai.m_targetCreature;
            if (target == null || target.IsDead() || !(target is Player ? inside.Contains(target as Player) : (MirrorRules.OnFar(target) && !MirrorRules.OfMirror(target))))
            {
                target = Nearest(inside, c.transform.position);
                ai.m_targetCreature = target;              // no valid target: take the nearest far-side player
                ai.m_targetStatic = null;
                Turned++;
            }
            // Nearest returns null only for an empty list, and Tick returns before calling Hunt in
            // that case.
            if (target == null) return;
            ai.SetAlerted(true);
            if (target is Player) ai.m_timeSinceSensedTargetCreature = 0f;   // keep it aware of the player it hunts

            Track t;
            if (!tracks.TryGetValue(c, out t)) tracks[c] = t = new Track { Since = Time.time };
            // This is a full 3D distance, unlike the flat distances Tick uses.
            float got = Vector3.Distance(c.transform.position, target.transform.position);

            // Example with far 12: Best is 25 and got is 20, so 20 < 23.5 counts as progress and
            // Best becomes 20. If the next reading is 19, then 19 is not below 18.5, so the clock
            // keeps running unless the creature attacks.
            bool working = got <= far || ai.m_timeSinceAttacking < stuck || c.InAttack() || got < t.Best - 1.5f;
            if (working) { t.Best = got; t.Since = Time.time; return; }
            if (Time.time - t.Since < stuck) return;

            Bring(c, target.transform.position, near, centre, radius);
            // Resetting Best to MaxValue makes the next tick count as progress, so the clock
            // restarts after the move.
            t.Best = float.MaxValue; t.Since = Time.time;
        }

        static Player Nearest(List<Player> inside, Vector3 at)
        {
            Player best = null; float d = float.MaxValue;
            foreach (Player p in inside)
            {
                float dd = Vector3.Distance(p.transform.position, at);
                if (dd < d) { d = dd; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Set it down a short way from the player, on the side it was standing, kept inside the room, and face
        /// it at the player.
        /// </summary>
        static void Bring(Character c, Vector3 player, float near, Vector3 centre, float radius)
        {
            Vector3 from = c.transform.position;
            Vector3 back = from - player; back.y = 0f;
            // If the creature stands right on top of the player, a fixed direction is used.
            if (back.sqrMagnitude < 0.01f) back = Vector3.forward;
            back.Normalize();

            // Try the way it was standing, then further off to either side, until the spot lies inside the room;
            // otherwise pull it back to the room's edge.
            Vector3 at = player;
            for (int i = 0; i < 6; i++)
            {
                // The six tries turn the direction by 0, -35, +35, -70, +70 and -105 degrees.
                Vector3 dir = Quaternion.Euler(0f, ((i % 2 == 0) ? 1 : -1) * 35f * ((i + 1) / 2), 0f) * back;
                at = player + dir * near;
                Vector3 flat = at - centre; flat.y = 0f;
                if (flat.magnitude <= radius - 3f) break;
                // If no try fits, the loop ends with the last try pulled in to 3 m inside the
                // edge. That point takes the centre's height.
                at = centre + flat.normalized * (radius - 3f);
            }
            float y;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out y)) at.y = y;

            Fx("vfx_spawn_small", from);
            c.transform.position = at + Vector3.up * 0.2f;
            Rigidbody rb = c.GetComponent<Rigidbody>();
            // Clearing the velocity stops the creature from carrying its old momentum to the new
            // spot.
            if (rb != null) rb.linearVelocity = Vector3.zero;
            Vector3 face = player - at; face.y = 0f;
            if (face.sqrMagnitude > 0.01f) c.transform.rotation = Quaternion.LookRotation(face);
            Fx("vfx_spawn_small", at);

            Brought++;
            Plugin.Log?.LogInfo($"[Mirror] {c.name} stood {Utils.DistanceXZ(from, player):0} m from its player without coming closer: out of the fog {near:0} m from them");
        }

        /// <summary>
        /// Does nothing when the scene or the prefab is missing.
        /// </summary>
        static void Fx(string prefab, Vector3 at)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (p != null) Object.Instantiate(p, at, Quaternion.identity);
        }

        /// <summary>
        /// These are the defaults behind the keys that Tick reads, with their units.
        /// </summary>
        internal static readonly Tunables.Knob[] Knobs =
        {
            new Tunables.Knob("mirror.hunt.stuck", Stat.ItemQuantityPct, "Looking-Glass: a far-side creature that has come no closer to its player for this long steps out of the fog near the player", 8f, false, "s"),
            new Tunables.Knob("mirror.hunt.far", Stat.ItemQuantityPct, "Looking-Glass: only a creature at least this far from its player counts as stuck", 12f, false, "m"),
            new Tunables.Knob("mirror.hunt.near", Stat.ItemQuantityPct, "Looking-Glass: how far from the player a stuck creature steps out of the fog", 7f, false, "m"),
        };
    }
}
