/*
 * Moves the player's own living minions and followers to the player's side of the mirror line,
 * checking every half second, or at once after a crossing. Tick walks every character and keeps
 * those whose keeper is the given player. It compares each one's side from MirrorRules.Far with
 * whether the active room is flipped. One on the other side within Reach is brought over, a far
 * one left behind on the way back has its ZDO side flag reset, and one near the room's wall is
 * pulled back in. Bring writes the side flag, picks the arrival point with Spot and moves
 * transform, rigidbody and ZDO together.
 */
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// Brings your own things over.
    ///
    /// Every creature that is really yours comes with you, to the side you are
    /// on, if it is within Reach. One of yours left on the far side when you
    /// step back has its side cleared.
    /// </summary>
    public static class MirrorAllies
    {
        /// <summary>How close a pet must be to travel.</summary>
        public const float Reach = 60f;

        /// <summary>
        /// Running count of Bring calls; only ever increased in this class, never reset.
        /// </summary>
        public static int Brought;
        /// <summary>
        /// Time.time at which the next Tick pass may run; due lets one pass through early.
        /// </summary>
        private static float next;
        private static bool due;

        /// <summary>
        /// A creature that is tagged as a minion and is not a player.
        /// </summary>
        public static bool Of(Character c)
        {
            return c != null && !(c is Player) && CreatureTags.Minion(c);
        }

        /// <summary>
        /// Yours, here -- the whole of it. A living thing only counts as yours
        /// if it names the player as its keeper and is a minion or follows
        /// the player.
        /// </summary>
        public static bool Goes(Character c, Player p)
        {
            // Dead creatures and non-minions never travel, whoever keeps them.
            if (p == null || c == null || c.IsDead() || !Of(c))
            {
                return false;
            }
            CreatureBonuses.Role r = CreatureBonuses.Of(c);
            if (r.Keeper != p)
            {
                return false;
            }
            // A keeper match alone is not enough: the role must be a minion, or Companions.Follows
            // must report it following p.
            return r.Minion || Companions.Follows(c, p);
        }

        /// <summary>Yours, on the far side, and so is its keeper.</summary>
        public static bool Across(Character c)
        {
            if (!Of(c) || !MirrorRules.Far(c))
            {
                return false;
            }
            // Both ends must be far: a pet across while its keeper is still on the near side is
            // not counted.
            Player keeper = CreatureBonuses.Of(c).Keeper;
            return keeper != null && MirrorRules.Far(keeper);
        }

        /// <summary>Called the moment the player crosses, so the first pass does
        /// not wait out its own cadence before anything follows.</summary>
        public static void Stepped()
        {
            due = true;
        }

        internal static void Tick(Player me)
        {
            // Runs at most every 0.5 s, unless Stepped set due, which lets the very next frame
            // through.
            if (me == null || (!due && Time.time < next))
            {
                return;
            }
            next = Time.time + 0.5f;
            due = false;
            // flipped means a room is active and flipped; otherwise room stays null, and Bring
            // then treats the near side as the target.
            MirrorRoom room = MirrorRoom.Flipped ? MirrorRoom.Active : null;
            bool flipped = room != null;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player || c.m_nview == null || !c.m_nview.IsValid() || c.IsDead())
                {
                    continue;
                }
                bool far = MirrorRules.Far(c);
                if (!flipped && !far)
                {
                    continue;           // nothing of ours is across the line
                }
                // Only creatures kept by this player are touched; others are left to their own
                // keeper's pass.
                if (!Of(c) || CreatureBonuses.Of(c).Keeper != me)
                {
                    continue;
                }
                bool goes = Goes(c, me);

                float d = Utils.DistanceXZ(c.transform.position, me.transform.position);
                // Creature and player are on different sides. Example: the player is back on the
                // near side (flipped false) and a pet that goes is far at 40 m, inside the Reach
                // of 60, so it is brought; at 70 m it only has its far flag cleared.
                if (far != flipped)
                {
                    if (goes && d <= Reach)
                    {
                        Bring(c, me, room);
                    }
                    else if (!flipped)
                    {
                        /* Stepping back: a creature that does not come along
                         * has its side cleared on the way out. */
                        Side(c, false);
                    }
                }
                else if (flipped && goes && Utils.DistanceXZ(c.transform.position, room.Centre) > MirrorRoom.Radius - 1.5f)
                {
                    // Same side inside the room, but within 1.5 of the wall radius: moved back to
                    // a spot no further than Radius - 3 from the centre.
                    Bring(c, me, room);
                }
            }
        }

        /// <summary>Which side a creature is on, written to its ZDO after
        /// claiming ownership.</summary>
        private static void Side(Character c, bool far)
        {
            ZNetView v = c.m_nview;
            // Ownership is claimed first, so the side flag is written by the owner of the ZDO.
            if (!v.IsOwner())
            {
                v.ClaimOwnership();
            }
            v.GetZDO().Set("pt.mirror.side", far);
        }

        private static void Bring(Character c, Player me, MirrorRoom room)
        {
            // A null room means the near side, so the flag is set false.
            Side(c, room != null);
            Vector3 p = Spot(c, me, room);
            c.transform.position = p;
            if (c.m_body != null)
            {
                c.m_body.position = p;
                // Body position is set and velocity zeroed as well, so physics does not carry the
                // old motion on from the new point.
                c.m_body.linearVelocity = Vector3.zero;
            }
            // The ZDO position is updated too, so other peers see the move.
            c.m_nview.GetZDO().SetPosition(p);
            if (!c.gameObject.activeSelf)
            {
                c.gameObject.SetActive(true);
            }
            Brought++;
        }

        /// <summary>
        /// Where it should stand on arrival. Near you, on a safe spot -- and,
        /// in a room, kept inside its wall, set down on the ground there.
        /// </summary>
        private static Vector3 Spot(Character c, Player me, MirrorRoom room)
        {
            Vector3 at = me.transform.position;
            Vector3 p;
            // With no safe spot found, the player's own position is used.
            if (!Companions.SafeSpot(at, c, out p))
            {
                p = at;
            }
            if (room == null)
            {
                return p;
            }

            Vector3 d = p - room.Centre;
            d.y = 0f;
            float keep = MirrorRoom.Radius - 3f;
            // Example with a Radius of 20: keep is 17, so a spot 25 m out becomes the point 17 m
            // out on the same bearing, keeping p's height.
            if (d.magnitude <= keep)
            {
                return p;
            }
            Vector3 q = room.Centre + d.normalized * keep;
            q.y = p.y;
            float g;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(q, out g))
            {
                // Set 0.1 above the ground height found there; if none is found, p's height stays.
                q.y = g + 0.1f;
            }
            return q;
        }
    }
}
