/*
 * Keeps a creature that has a BaseAI near its Home point: Start makes it patrol around Home, and
 * Update checks twice a second whether it has gone past Leash and pulls it back.
 */
using UnityEngine;

namespace PassiveTree
{
    public sealed class MonolithGuard : MonoBehaviour
    {
        public Vector3 Home;
        public float Leash = 18f;
        public float Hit = 1f;
        BaseAI ai; float next;
        void Start() { ai = GetComponent<BaseAI>(); if (ai == null) { enabled = false; return; } ai.m_randomMoveRange = 6f; ai.SetPatrolPoint(Home); MonsterAI m = ai as MonsterAI; if (m != null) m.m_despawnInDay = false; }
        void Update()
        {
            if (Time.time < next) return; next = Time.time + 0.5f;
            float d = Vector3.Distance(transform.position, Home); if (d <= Leash) return;
            MonsterAI m = ai as MonsterAI; if (m != null) m.m_targetCreature = null;
            ai.SetPatrolPoint(Home);
            // Past twice the leash (36 units at the default 18), the creature is moved to a point
            // half a leash from Home on its own side, e.g. 9 units out, rather than walked back.
            if (d > Leash * 2f)
            {
                Vector3 p = Home + (transform.position - Home).normalized * (Leash * 0.5f);
                ZoneSystem z = ZoneSystem.instance; float g;
                if (z != null && z.GetGroundHeight(p, out g)) p.y = g + 0.15f;
                transform.position = p;
            }
        }
    }
}
