using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    // what the tree's Curse stat does: on a kill, the player's curses move on to a nearby enemy.
    public static class CurseOps
    {
        public static int Transferred;    // curses moved this session, for the diagnostic

        // reach in metres about a dead target, raised by the tree's range
        public static float Presence(StatSet s)
            => Mathf.Max(1f, s == null ? Tunables.Of("storm.presence")
                : s.Apply(Stat.RangePct, Tunables.Of("storm.presence"), Subjects.Of(Subject.VsNear)));

        // the nearest living enemy inside the presence of a kill that carried the player's curses takes them over.
        public static void Killed(Character victim, StatSet s)
        {
            var local = Player.m_localPlayer;
            if (victim == null || local == null || s == null) return;
            // Only a kill with a kill-triggered Curse stat passes curses on.
            if (s.Get(Stat.Curse, Subjects.Of(Subject.Curse).Slotted().On(Trigger.Kill)) <= 0f) return;

            long me = local.GetPlayerID();
            // Only curses this player applied are counted and moved.
            if (Gems.Curses.CountBy(victim, me) == 0) return;
            float presence = Presence(s);
            // Distances are compared squared, so the search starts at presence squared and needs
            // no square roots.
            Character target = null; float best = presence * presence;
            var hits = new List<Character>();
            Character.GetCharactersInRange(victim.transform.position, presence, hits);
            AreaReach.Filter(victim.GetCenterPoint(), hits);
            // Dead characters, players, tamed creatures, this player's minions and anything that
            // is not an enemy are skipped.
            foreach (var h in hits)
                if (h != null && h != victim && !h.IsDead() && !h.IsPlayer() && !h.IsTamed() && !MinionSacrifice.Mine(h, local) && BaseAI.IsEnemy(local, h))
                    { float d = (h.transform.position - victim.transform.position).sqrMagnitude;
                      if (d < best) { best = d; target = h; } }
            if (target == null) return;
            // With no Transfers stat, a single hop is used.
            float hops = s.Get(Stat.Transfers, Subjects.Of(Subject.Curse, Subject.Transferred).Require(Subject.Transferred, Subject.None));
            Transferred += Gems.Curses.Transfer(victim, target, me, hops > 0f ? hops : 1f, s);
        }
    }
}
