using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Experience from fighting, building, mining, woodcutting and foraging.
public static partial class XpSources
{

    // Awarded once per creature. `ownBlow` says whether the local player struck it; only then do the kill
    // events and on-kill effects fire.
    static void Award(Character c, bool ownBlow = true)
    {
        if (PlayerMade(c) || RarityMods3.IsMinion(c)) return;
        var id = c.GetZDOID();
        // The awarded set is shared with AllyKill, so a creature pays at most once, whichever path
        // reaches it first. Only the last 300 ids are kept.
        if (awarded.Contains(id)) return;
        awarded.Add(id);
        awardedOrder.Enqueue(id);
        while (awardedOrder.Count > 300) awarded.Remove(awardedOrder.Dequeue());
        // The credited id and whether the kill was the local player's own blow are recorded before
        // any experience or kill handling runs.
        LastCredited = id;
        LastCreditedOwnBlow = ownBlow;
        var boss = CreatureStars.RealBoss(c);
        var xp = SharedXp.LocalShare(KillXp(c), c.transform.position, boss);
        Progress.Current?.AddXp(xp, c.m_name, true, c.transform.position, false, "убийства");
        SharedXp.Kill(xp, c.m_name, c.transform.position, boss);
        Subclasses.OnKill(c, lastSkill.TryGetValue(c.GetZDOID(), out var sk) ? sk : Skills.SkillType.None,
            lastFire.Contains(c.GetZDOID()), lastSpirit.Contains(c.GetZDOID()));
        CraftHunter.OnKill(c);
        CraftWorkChallenges.Killed(c);
        CraftHuntEvents.Killed(c);
        if (!ownBlow) return;
        var p = Player.m_localPlayer;
        var s = Progress.Current?.Stats;
        if (p == null || s == null) return;
        if ((HitFlags.Of(c.m_lastHit) & 8) != 0) return; // a flagged hit pays the XP but fires no kill events
        Events.Mark(Trigger.Kill);
        foreach (var subj in TargetSubjects.List(c, c.m_lastHit)) Events.Mark(Trigger.Kill, subj);
        CurseOps.Killed(c, s);
        StormLord.Killed(c); HuginsMemory.OnKill(c); UniqueBelts.OnKill(c); MovementOps.Killed();
        EventGains.Fire(Trigger.Kill, s);
        if (UnityEngine.Random.value < StatText.Clamp(Stat.OnslaughtChance, s.Get(Stat.OnslaughtChance)))
        {
            // For example, 0.5 buff duration and 0.2 status duration give 12 × 1.7 = 20.4 seconds
            // of Onslaught.
            var dur = 12 * (1 + s.Get(Stat.BuffDurationPct) + s.Get(Stat.StatusDurationPct));
            Effects.OnslaughtUntil = Time.time + dur;
            TimedStatus.Onslaught(dur);
            Effects.Refresh(p);
        }
    }
}
