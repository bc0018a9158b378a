using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Which afflictions a creature carries, for the numbers that draw them.
///
/// Status effects live on the machine that owns the creature, and for a monster or someone else's
/// companion that is almost always another machine. So the owner writes a small set of bits into the
/// creature's shared data, where every other machine already receives it, and refreshes it while it lasts.
/// A non-owner reads those bits; when they are missing or stale it reads nothing.
/// </summary>
public static class AilmentMirror
{
    private static readonly int KBits = "pt_ail_bits".GetStableHashCode();
    private static readonly int KStacks = "pt_ail_ps".GetStableHashCode();
    private static readonly int KAt = "pt_ail_t".GetStableHashCode();

    public const int Poison = 0b0001;
    public const int Burning = 0b0010;
    public const int Bleeding = 0b0100;
    public const int Frost = 0b1000;

    /// <summary>
    /// Writes are checked at most four times a second, so a change shows up elsewhere within about
    /// a quarter second.
    /// </summary>
    private const float Every = 0.25f;
    private const float Heartbeat = 1f;
    /// <summary>
    /// A reader drops the bits once they are older than this. At 2.5 seconds against a 1 second
    /// heartbeat, about two heartbeats can go missing before an ailment vanishes for other
    /// machines.
    /// </summary>
    private const float Stale = 2.5f;

    private static readonly Dictionary<Character, Sent> sent = new();
    private static readonly HashSet<Character> look = new();
    private static readonly List<Character> drop = new();
    private static float next;

    /// <summary>
    /// Network time, so that an owner's timestamp and a reader's clock can be compared across
    /// machines. Local time is used only when there is no network instance.
    /// </summary>
    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

    /// <summary>What is upon this creature from here, without a network event: burning is its SE
    /// (local to everyone), poison is the stacks where they arrived, bleeding is the notices.</summary>
    public static int Local(Character c, out int stacks)
    {
        stacks = 0;
        if (c == null || c.IsDead()) return 0;
        SEMan se = c.GetSEMan();
        // The stacks are reported even when the poison status effect is absent, and the bit is set
        // by either source.
        stacks = DamagingAilments.Count(c, Subject.Poisoning);
        int bits = 0;
        if (stacks > 0 || (se != null && se.HaveStatusEffect(SEMan.s_statusEffectPoison)))
            bits |= Poison;
        if (DamagingAilments.Count(c, Subject.Burning) > 0
            || (se != null && se.HaveStatusEffect(SEMan.s_statusEffectBurning)))
            bits |= Burning;
        if (Combat.Bleeding(c)) bits |= Bleeding;
        if (se != null && se.HaveStatusEffect(SEMan.s_statusEffectFrost)) bits |= Frost;
        return bits;
    }

    /// <summary>What is upon this creature, as it stands anywhere: the owner's own view, or what the owner
    /// last wrote, as long as that is recent. Zero when nothing is known.</summary>
    public static int Of(Character c, out int stacks)
    {
        stacks = 0;
        ZNetView v = c?.m_nview;
        if (v == null || !v.IsValid()) return 0;
        if (v.IsOwner()) return Local(c, out stacks);
        ZDO z = v.GetZDO();
        // When no timestamp was ever written, the -100 default makes the entry stale, so a
        // creature that was never written reads as nothing.
        if (z == null || Now - z.GetFloat(KAt, -100f) > Stale) return 0;
        stacks = Mathf.Max(0, z.GetInt(KStacks, 0));
        return z.GetInt(KBits, 0);
    }

    public static bool Has(Character c, int bit) => (Of(c, out _) & bit) != 0;

    /// <summary>Writes the afflictions of the creatures this machine owns into their shared data, when they
    /// change and as a heartbeat while they last, and forgets the ones that have let go.</summary>
    public static void Step()
    {
        if (Time.time < next) return;
        next = Time.time + Every;

        look.Clear();
        DamagingAilments.Creatures(look);
        Combat.Wounded(look);
        // Creatures already written are looked at again even after they leave both ailment lists.
        // Otherwise their last bits would never be cleared to zero, and other machines would keep
        // them until they went stale.
        foreach (Character c in sent.Keys) look.Add(c);

        drop.Clear();
        foreach (Character c in look)
        {
            // Players are skipped, and so are creatures this machine does not own. Only the owner
            // may write the shared data, and a creature that changed owner stops being tracked
            // here.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner() || c.IsPlayer())
            {
                // Destroyed entries and entries that lost ownership are dropped from the record.
                // Creatures never recorded need nothing done.
                if (c == null || sent.ContainsKey(c)) drop.Add(c);
                continue;
            }
            int bits = Local(c, out int stacks);
            sent.TryGetValue(c, out Sent last);
            // A first sighting with no ailment writes nothing. Once recorded, a change in the
            // stack count alone also counts as a change.
            bool changed = last == null ? bits != 0 : last.Bits != bits || last.Stacks != stacks;
            // Heartbeats only run while something is present, so a cleared creature is written
            // once, with zero bits, and then left alone.
            bool beat = last != null && bits != 0 && Time.time - last.At >= Heartbeat;
            if (changed || beat)
            {
                ZDO z = c.m_nview.GetZDO();
                z.Set(KBits, bits);
                z.Set(KStacks, stacks);
                z.Set(KAt, (float)Now);
                last ??= sent[c] = new Sent();
                last.Bits = bits;
                last.Stacks = stacks;
                last.At = Time.time;
            }
            // Forgotten only on the pass after the zero was written. The written zero lasts until
            // the owner writes again.
            if (bits == 0 && last != null && !changed) drop.Add(c);
        }
        foreach (Character c in drop)
        {
            if (c is null) continue;
            sent.Remove(c);
        }
        // A hard bound on the record. Clearing it means every creature still afflicted is written
        // afresh on its next pass.
        if (sent.Count > 256) sent.Clear();
    }

    private sealed class Sent { public int Bits, Stacks; public float At; }
}
