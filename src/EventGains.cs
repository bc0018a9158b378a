using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static class EventGains
{
    public static void Fire(Trigger t, StatSet s = null)
    {
        s ??= Progress.Current?.Stats;
        var p = Player.m_localPlayer;
        // A zero trigger is no event and grants nothing.
        if (s == null || p == null || p.IsDead() || t == 0) return;

        // Gains are read per resource for this trigger only.
        float Gain(Subject r) => s.Get(Stat.Restore, Subjects.Of(r).Slotted().On(t));
        bool Overflows(Subject r, float have, float max) =>
            s.Get(Stat.OverflowToShield, Subjects.Of(r).Slotted()) > 0f && have >= max - 0.01f;

        float h = Gain(Subject.OfHealth);
        float st = Gain(Subject.OfStamina);
        float e = Gain(Subject.OfEitr);
        float shield = Gain(Subject.OfShield);

        // A gain into a full meter that overflows to the shield feeds the shield instead.
        if (h > 0f)
        {
            if (Overflows(Subject.OfHealth, p.GetHealth(), p.GetMaxHealth())) shield += h;
            else p.Heal(h, true);
        }
        if (st > 0f)
        {
            if (Overflows(Subject.OfStamina, p.GetStamina(), p.GetMaxStamina())) shield += st;
            else p.AddStamina(st);
        }
        if (e > 0f)
        {
            if (Overflows(Subject.OfEitr, p.GetEitr(), p.GetMaxEitr())) shield += e;
            else p.AddEitr(e);
        }
        if (shield > 0f) EnergyShield.Feed(shield);
        // Spent whenever any gain fired, overflow included.
        if (h > 0f || st > 0f || e > 0f || shield > 0f) s.Spend(Stat.Restore, t);

        NewResources.RestoreOn(t);
        // Restore over time is spent only when the unique effect reports that it fired.
        if (UniqueOps.RestoreOn(t, s)) s.Spend(Stat.RestoreOverTime, t);
        Shield(t, s);
        NextAttack.Arm(t, s);
        InventoryBombActions.Fire(t, s);

        // Rage gain, told whether the event was a hit.
        float rage = s.Get(Stat.RageGain, Subjects.None.On(t));
        if (rage > 0f) Rage.Gain(rage, IsHitEvent(t));
    }

    /// <summary>
    ///     The Shield effects bound to an event: starting the recharge, guarding recovery for a
    ///     while, and spending a share of the shield.
    /// </summary>
    private static void Shield(Trigger t, StatSet s)
    {
        // A row with a zero or negative value does not start the recharge or spend the row.
        if (s.HasEventRow(Stat.RechargeStart, t) && s.Get(Stat.RechargeStart, Subjects.None.On(t)) > 0f)
        {
            EnergyShield.StartRecharge();
            s.Spend(Stat.RechargeStart, t);
            // The confirming cue, played at the player.
            WaveFx.Play(WaveFx.Cue.ShieldRecharge, Player.m_localPlayer.GetCenterPoint(), default, 1f);
        }
        float guard = s.HasEventRow(Stat.RecoveryGuard, t) ? s.Get(Stat.RecoveryGuard, Subjects.None.On(t)) : 0f;
        // The guard only ever extends the keep-until time; a shorter guard never cuts it short.
        if (guard > 0f) { EnergyShield.KeepRecoveryUntil = Mathf.Max(EnergyShield.KeepRecoveryUntil, Time.time + guard); s.Spend(Stat.RecoveryGuard, t); }
        // The spent share is held between 0 and 1 of the shield.
        float spend = s.HasEventRow(Stat.ShieldSpend, t) ? Mathf.Clamp01(s.Get(Stat.ShieldSpend, Subjects.None.On(t))) : 0f;
        if (spend > 0f) { UniqueOps.SpendShield(spend); s.Spend(Stat.ShieldSpend, t); }
    }

    private static readonly Dictionary<Trigger, int> paidFor = new();

    /// <summary>
    ///     <see cref="Fire" /> once per action: the first call with this action id pays, every later
    ///     one with the same id for the same trigger is ignored. Zero (none offered) pays every time.
    /// </summary>
    public static void FireOnce(Trigger t, int action, StatSet s = null)
    {
        // An id is only remembered for the last action of each trigger, so an older id coming back
        // pays again.
        if (action != 0 && paidFor.TryGetValue(t, out int paid) && paid == action) return;
        paidFor[t] = action;
        Fire(t, s);
    }

    /// <summary>The hit half of the gain lists: a hit, or a block.</summary>
    private static bool IsHitEvent(Trigger t) =>
        t == Trigger.WasHit || t == Trigger.Hit || t == Trigger.Crit
        || t == Trigger.PrimaryAttackHit || t == Trigger.WasCrit || t == Trigger.Block;
}
