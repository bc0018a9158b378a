using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Impale: a pierce ailment. Each pierce hit that grips drives a barb into the
// target; a barb holds for a few seconds and then loosens. While barbs are in,
// every later hit deals more blunt, slash and pierce damage.
public static partial class Impale
{
    // Barbs per target. Expired entries are swept, so the table cannot grow
    // without bound.
    readonly static Dictionary<ZDOID, State> marks = new Dictionary<ZDOID, State>();

    /// <summary>
    /// Until is in local Time.time, unlike the shared deadline, which is on the network clock.
    /// </summary>
    class State { public int Stacks; public float Until; }

    static Impale()
    {
        MemoryWatch.Watch("проколы", () => marks.Count);
        // Session reset drops every entry, because ZDOIDs from an old session mean nothing in a
        // new one.
        ZdoSession.Reset += Forget;
    }

    // The barbs a hit lands on a creature, published to its ZDO with an absolute
    // deadline so a plain count decays by itself wherever it is read, on any
    // client.
    const string StacksKey = "pt.impale";
    const string UntilKey = "pt.impale.till";

    static StatSet S => Progress.Current?.Stats;
    static Subjects Slot => Subjects.Of(Subject.Impale).Slotted();

    // A thorns hit answers to the Thorns subject as well as Impale.
    static Subjects SlotOf(bool thorns)
        => thorns ? Subjects.Of(Subject.Impale, Subject.Thorns).Slotted() : Slot;

    static double Now => ZNet.instance != null
        ? ZNet.instance.GetTimeSeconds() : (double)Time.timeAsDouble;

    // The published barbs on this target, if they are still within their
    // deadline; expired ones ignore the count rather than clearing it.
    static bool Shared(Character target, out int stacks)
    {
        stacks = 0;
        var nview = target != null ? target.m_nview : null;
        if (nview == null || !nview.IsValid()) return false;
        ZDO zdo = nview.GetZDO();
        long deadline = zdo.GetLong(UntilKey, 0L);
        // The deadline is in milliseconds of network time; zero means never published.
        if (deadline <= 0L || Now * 1000.0 >= deadline) return false;
        // Stored as a float on the ZDO and rounded back to a whole count.
        stacks = Mathf.RoundToInt(zdo.GetFloat(StacksKey, 0f));
        return stacks > 0;
    }

    // Publishes the count together with its deadline in milliseconds.
    static void Publish(Character target, int stacks, float seconds)
    {
        var nview = target != null ? target.m_nview : null;
        if (nview == null || !nview.IsValid()) return;
        AilmentShare.Write(nview, StacksKey, stacks, UntilKey,
                           (long)((Now + seconds) * 1000.0));
    }

    public static int On(Character target)
    {
        int shared;
        Shared(target, out shared);
        // A local entry past its window counts as zero even before Sweep removes it.
        int own = target != null && marks.TryGetValue(target.GetZDOID(), out var state)
                  && Time.time < state.Until ? state.Stacks : 0;
        // Taking the larger avoids double counting when this client's own barbs are also the
        // published ones.
        return Mathf.Max(shared, own);
    }

    // The barb cap, data-driven: the knob plus every Limit stat, never below one.
    public static int LimitOf(StatSet s)
    {
        // The slotted Limit stat and the unscoped one add together; for example a knob of 5 with
        // +2 gives 7.
        float extra = s == null ? 0f : s.Get(Stat.Limit, Slot) + s.Get(Stat.Limit);
        return Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("impale.limit") + extra));
    }

    // The subjects a hit answers to: Impale (and Thorns), plus the hit's own
    // context and its target.
    static Subjects HitSlot(bool thorns, HitData hit, Character target = null)
    {
        var slot = SlotOf(thorns);
        if (hit != null) { slot.AddAll(HitContext.Of(hit)); slot.AddAll(TargetSubjects.Of(target, hit)); }
        return slot;
    }

    // Each barb adds this fraction, raised by Ailment Damage %, floored at zero.
    public static float PerStack(StatSet s, HitData hit = null, Character target = null)
    {
        var slot = HitSlot(false, hit, target);
        float pct = s == null ? 0f : s.Get(Stat.AilmentDamagePct, slot) + s.Get(Stat.AilmentDamagePct);
        return Mathf.Max(0f, Tunables.Of("impale.stack") * (1f + pct));
    }

    // Scaled by Ailment Duration % as a multiplier on the window, floored at
    // half a second so a negative duration cannot collapse the window to instant.
    static float Window(StatSet s, HitData hit = null, Character target = null)
    {
        var slot = HitSlot(false, hit, target);
        float pct = s == null ? 0f : s.Get(Stat.AilmentDurationPct, slot) + s.Get(Stat.AilmentDurationPct);
        // A duration of -150% multiplies by zero, so the window settles at the 0.5 s floor.
        return Mathf.Max(0.5f, Tunables.Of("impale.window") * Mathf.Max(0f, 1f + pct));
    }

    // How much the next hit is worth: 1 bare, rising with every barb still in.
    public static float Softness(Character target, StatSet s)
        => 1f + On(target) * PerStack(s);

    // The chance a pierce drove a barb in, from the hit's pierce grip on the
    // target, scaled by ailment build.
    public static float Chance(float pierce, Character target, StatSet s,
        bool thorns = false, float hitBuild = 0f, HitData hit = null)
    {
        if (pierce <= 0f || target == null) return 0f;
        var slot = HitSlot(thorns, hit, target);
        float flat = s == null ? 0f : s.Alt(Stat.AilmentBuildPct, Form.Flat, slot) + s.Alt(Stat.AilmentBuildPct, Form.Flat);
        float pct = (s == null ? 0f : s.Total(Stat.AilmentBuildPct, slot) + s.Total(Stat.AilmentBuildPct, Subjects.None)) + hitBuild;
        float more = s == null ? 1f : s.MulOf(Stat.AilmentBuildPct, slot) * s.MulOf(Stat.AilmentBuildPct);
        // For example grip 0.2 plus flat 0.1 at +50% build and a 1.2 more multiplier gives 0.54.
        return Mathf.Clamp01((Ailments.Grip(pierce, target, 0f) + flat) * Mathf.Max(0f, 1f + pct) * more);
    }

    public static void Strike(Character target, HitData hit)
    {
        var s = S;
        if (target == null || hit == null || target.IsDead()) return;
        // A bleed tick or an echoed hit neither rolls nor softens.
        if (Combat.BleedTick || Combat.Echo.Is(hit)) return;
        float pierce = AilmentDamage.Component(hit.m_damage, Subject.Impale);
        if (pierce > 0f && !CritAilments.Blocked(hit)
            && UnityEngine.Random.value < Chance(pierce, target, s,
                   Combat.Thorns.IsHit(hit), ChargedAilments.Bonus(hit), hit))
        {
            Sweep();
            var id = target.GetZDOID();
            // An expired local entry restarts from zero instead of reviving its old count.
            if (!marks.TryGetValue(id, out var state) || Time.time >= state.Until)
                marks[id] = state = new State();
            int shared;
            // Building on the published count lets barbs from other players' hits keep stacking,
            // up to this player's cap.
            int have = Shared(target, out shared) ? Mathf.Max(shared, state.Stacks) : state.Stacks;
            state.Stacks = Mathf.Min(LimitOf(s), have + 1);
            state.Until = Time.time + Window(s, hit, target);
            // Window is computed again with the same inputs, so the local and published windows
            // match.
            Publish(target, state.Stacks, Window(s, hit, target));
        }
        // Runs whether or not a barb landed, so existing barbs still raise this hit.
        Soften(target, hit, s);
    }

    // The barbs in, including one just added by this hit, multiply the hit's
    // blunt, slash and pierce damage.
    static void Soften(Character target, HitData hit, StatSet s)
    {
        int stacks = On(target);
        if (stacks <= 0) return;
        float softness = 1f + stacks * PerStack(s, hit, target);
        // Guards against a zero per-stack value doing pointless multiplication.
        if (softness <= 1f) return;
        hit.m_damage.m_blunt *= softness;
        hit.m_damage.m_slash *= softness;
        hit.m_damage.m_pierce *= softness;
    }

    // The barbs a target carries as a fraction of the cap. Zero when there are
    // no barbs on it.
    public static float Share(Character target)
    {
        int n = On(target);
        // The cap comes from the local player's stats, so shared barbs beyond it still read as 1.
        return n > 0 ? Mathf.Clamp01(n / (float)LimitOf(S)) : 0f;
    }

    static void Sweep()
    {
        if (Time.time < sweepAt) return;
        // Sweeps at most every 5 seconds, and only when a barb lands.
        sweepAt = Time.time + 5f;
        stale.Clear();
        foreach (var pair in marks)
            if (Time.time >= pair.Value.Until) stale.Add(pair.Key);
        foreach (var id in stale) marks.Remove(id);
    }

    public static void Forget()
    {
        marks.Clear();
        stale.Clear();
        sweepAt = 0f;
    }

    /// <summary>
    /// Scene teardown also clears the table, as ids from the closed scene are no longer valid.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    static class Leave { static void Prefix() => Forget(); }

    static float sweepAt;
    static readonly List<ZDOID> stale = new List<ZDOID>();
}
