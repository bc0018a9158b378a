using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    // Твои приспешники ходят за тобой на этаже. Отстали за дверь — переставляем к тебе.
    //
    // Зачем это скрипту
    //   Пройден этаж — у тебя своя дорога. Твои призванные и последователи ходят за
    //   тобой, как хвост: догоняют, не рассыпаются по полу.
    //   Мы не лезем в их мозг — у каждого класса свой, — а берём кто за тобой шёл,
    //   находим сзади за дверью и ставим за порогом. Их АИ после этого ведёт их сам.
    //
    // Свой (идёт за игроком) или призванный (MinionLife этого игрока).
    public static class HallFollowers
    {
        // свой: призванный этим игроком (MinionLife) или идущий за ним (MonsterAI)
        private static bool Follows(Character c, Player leader)
        {
            // Dead, non-networked or player characters are never moved; the m_nview checks also
            // guard the ownership calls in Bring.
            if (c == null || c.IsPlayer() || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid()) return false;
            MinionLife m = c.GetComponent<MinionLife>();
            // A summon counts only while its MinionLife is active and keyed to this player's ID,
            // so other players' summons are left alone.
            if (m != null && m.Active && m.KeeperId == leader.GetPlayerID()) return true;
            MonsterAI ai = c.GetComponent<MonsterAI>();
            return ai != null && ai.GetFollowTarget() == leader.gameObject;
        }

        // куда ставить: ровный свободный пол вокруг игрока, по спирали
        private static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private static Vector3 SpotBy(Player leader, int i)
        {
            int sol = SolidMask;
            for (int k = 0; k < 6; k++)
            {
                // 2.399 rad is close to the golden angle, so successive followers (i grows with
                // placed) fan out around the player instead of stacking; each retry k also widens
                // the ring by 0.4, from 1.6 up to 3.6.
                float a = (i + k) * 2.399f, r = 1.6f + 0.4f * k; // дальше — если здесь занято
                Vector3 at = leader.transform.position + new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r) + Vector3.up * 1.5f;
                // The probe starts 1.5 above the player's height and looks 4 down, so it only
                // finds floor from about 1.5 above to 2.5 below the player.
                if (!Physics.Raycast(at, Vector3.down, out RaycastHit h, 4f, sol, QueryTriggerInteraction.Ignore)) continue;
                // The capsule spans 0.7 to 1.7 above the hit with radius 0.45; anything solid
                // there means a wall or prop, so the next ring is tried.
                if (Physics.CheckCapsule(h.point + Vector3.up * 0.7f, h.point + Vector3.up * 1.7f, 0.45f, sol, QueryTriggerInteraction.Ignore)) continue;
                return h.point + Vector3.up * 0.1f;
            }
            // After six failed tries the follower goes almost onto the player, slightly raised,
            // rather than not being moved at all.
            return leader.transform.position + Vector3.up * 0.2f;
        }

        // Перетащить тех, кто остался позади.
        public static int Bring(Player leader, System.Func<Vector3, bool> behind)
        {
            if (leader == null) return 0;
            int placed = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                // behind is the caller's test for "left on the other side of the door"; followers
                // already in front are never touched.
                if (!Follows(c, leader) || !behind(c.transform.position)) continue;
                // Only the owner may move a networked object, so an unowned follower is claimed
                // now and skipped; it is placed on a later call once ownership has arrived.
                if (!c.m_nview.IsOwner()) { c.m_nview.ClaimOwnership(); continue; } // чужие — забираем себе, переставим на следующем проходе
                Vector3 spot = SpotBy(leader, placed);
                c.transform.position = spot;
                Rigidbody rb = c.GetComponent<Rigidbody>();
                // The rigidbody is moved too and its velocity cleared, otherwise physics would
                // carry the character back or keep it sliding from its old motion.
                if (rb != null) { rb.position = spot; rb.linearVelocity = Vector3.zero; }
                HallsRun.Fx("vfx_spawn_small", spot);
                placed++;
            }
            // Transform changes are pushed to physics at once so raycasts and collisions in the
            // same frame see the new positions.
            if (placed > 0) Physics.SyncTransforms();
            return placed;
        }
    }
}
