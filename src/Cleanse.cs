/*
 * Removes one harmful effect from a player: first any listed ailment, in array order, then an open
 * wound. A parry triggers this behind a cooldown, and a cleanse received as a share also ends
 * here.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Cleanse
    {
        // Ailments only.
        static readonly int[] Ailments = new int[]
        {
            SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison,
            SEMan.s_statusEffectFrost, SEMan.s_statusEffectLightning,
            SEMan.s_statusEffectTared, SEMan.s_statusEffectSmoked,
            SEMan.s_statusEffectWet,
        };

        public static bool RemoveOne(Player p)
        {
            if (p == null) return false;
            var sem = p.GetSEMan();
            // Removal is queued rather than done now, so true means one ailment was found and
            // scheduled; at most one goes per call.
            foreach (var h in Ailments)
                if (sem.HaveStatusEffect(h)) { StatusQueue.Later(() => sem.RemoveStatusEffect(h, true)); return true; }
            // Wounds after ailments.
            float left = Combat.WoundLeft(p);
            if (left > 0f)
            {
                Combat.CloseWound(p);
                AilmentOps.BleedCleansed(p, left);
                return true;
            }
            return false;
        }

        static float readyAt = 0f;

        public static void OnParry(Player p, StatSet s)
        {
            if (p == null || s == null || !s.Has(Stat.MasteryCleanse1)) return;
            if (Time.time < readyAt) return;
            // The cooldown starts before anything is removed, so a parry with nothing to cleanse
            // still spends it; readyAt is static and shared by every caller.
            readyAt = Time.time + Cooldowns.Of(Tunables.Of("cleanse.cooldown"), Subject.PassiveEffect);
            if (s.Has(Stat.MasteryCleanse2) && AllyLinks.Count > 0)
            { AllyLinks.ToLinked(Shares.Kind.Cleanse, 1f); }
            else if (RemoveOne(p)) WaveFx.Play(WaveFx.Cue.Cleanse, p.GetCenterPoint(), Vector3.up, 0.7f);
        }
    }
}
