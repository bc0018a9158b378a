/*
 * Maps each equipped gem socket to a chip subject in a 64-slot table and tags modifier rows with
 * that chip. It also keeps a per-thread window naming the gem that the running code acts for.
 * Handlers open the window with Enter or EnterRaw and restore it by passing the returned value to
 * Leave. Harmony prefixes on the local player's attack start, update and trigger, and on damage
 * the player deals, set the window from the attack's cached chip or the hit's gem; finalizers
 * restore the previous value. Triggered attacks are bound in a 16-entry ring, so Current can
 * resolve a gem through HitContext.ActionOverride when no window is open.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems;

// Tracks which socketed gem an effect came from. Each gem socket gets a chip: a Subject
// value in a reserved range that rides along in a row's Overs.
public static class GemScope
{
    /// <summary>
    /// Chips occupy Subject values 512 through 575, the exact range IsChip accepts.
    /// </summary>
    public const int First = 512;
    public const int Count = 64;
    public const int Open = 0;
    public const int None = -1;

    // The gem window of the current thread: Open lifts nothing, None means no gem.
    [System.ThreadStatic] private static int window;
    /// <summary>
    /// Ring position that Bind overwrites for an attack not yet bound; it wraps at 16.
    /// </summary>
    private static int ringNext;

    public static bool IsChip(Subject s)
    { int i = (int)s; return i >= First && i < First + Count; }

    // One gem equipped in two sockets is two chips; a gem in hand is keyed as "hand".
    private static string Key(Node n) => n.Def.Id + "@" + (n.Cell?.Id ?? "hand");
    public static Subject Chip(Node n)
    {
        if (n?.Gem == null) return Subject.None;
        string key = Key(n);
        // A key that already holds a slot keeps the same chip, so repeated calls for one socket
        // agree.
        if (slotOf.TryGetValue(key, out int keep)) return (Subject)(First + keep);
        int slot = -1;
        for (int i = 0; i < Count; i++) if (keyOf[i] == null) { slot = i; break; }
        if (slot < 0)
        {
            // Full: reuse the slot of a gem that is no longer equipped.
            HashSet<string> alive = new();
            Scheme? live = GemPlayer.Scheme;
            if (live != null)
            {
                foreach (var v in live.Nodes.Values) if (v.Gem != null) alive.Add(Key(v));
                foreach (var v in live.Hands) if (v.Gem != null) alive.Add(Key(v));
            }
            // Example: all 64 slots are bound, slots 0 to 2 are still equipped and slot 3 is not,
            // so slot 3 is taken. With no live Scheme nothing counts as alive and slot 0 is taken.
            for (int i = 0; i < Count; i++) if (!alive.Contains(keyOf[i])) { slot = i; break; }
            // The last slot's previous gem then loses its chip, which now names the new gem.
            if (slot < 0) slot = Count - 1;   // all 64 still bound
            slotOf.Remove(keyOf[slot]);
        }
        keyOf[slot] = key;
        slotOf[key] = slot;
        return (Subject)(First + slot);
    }

    public static string GemOf(Subject chip)
    {
        // Non-chips and unbound slots both give an empty string.
        if (!IsChip(chip)) return "";
        string key = keyOf[(int)chip - First];
        if (key == null) return "";
        // Drops the socket suffix, so a key "X@hand" yields "X".
        int at = key.IndexOf('@');
        return at >= 0 ? key.Substring(0, at) : key;
    }

    // Adds the gem's chip to every row that already names subjects.
    public static List<Mod> Own(Node n, List<Mod> rows)
    {
        Subject chip = Chip(n);
        if (chip == Subject.None || rows == null) return rows!;
        for (int i = 0; i < rows.Count; i++)
        {
            Mod m = rows[i];
            Subject[]? over = m.Overs;
            // Rows with null or empty Overs are skipped, so a chip never becomes a row's only
            // subject.
            if (over is not { Length: > 0 }) continue;
            // A fresh array with the chip appended replaces Overs, and the row is written back
            // into the list.
            Subject[] plus = new Subject[over.Length + 1];
            System.Array.Copy(over, plus, over.Length);
            plus[over.Length] = chip;
            m.Overs = plus; rows[i] = m;
        }
        return rows!;
    }

    // Removes every chip from a row.
    public static Mod Strip(Mod m)
    {
        Subject[] all = m.Overs ?? System.Array.Empty<Subject>();
        int n = 0;
        foreach (Subject s in all) if (IsChip(s)) n++;
        if (n == 0) return m;
        Subject[] keep = new Subject[all.Length - n];
        int i = 0;
        foreach (Subject s in all) if (!IsChip(s)) keep[i++] = s;
        // A row whose subjects were all chips ends with null Overs rather than an empty array.
        m.Overs = keep.Length == 0 ? null : keep;
        return m;
    }

    // The equipped node a chip stands for, if it is still equipped.
    public static Node? NodeOf(int ctx)
    {
        // Takes a raw int, so window values such as Open (0) or None (-1) return null.
        if (ctx < First || ctx >= First + Count) return null;
        string key = keyOf[ctx - First];
        Scheme? s = GemPlayer.Scheme;
        if (key == null || s == null) return null;
        // Socketed nodes are searched before hand nodes, and only a node still holding a gem
        // matches.
        foreach (var v in s.Nodes.Values) if (v.Gem != null && Key(v) == key) return v;
        foreach (var v in s.Hands) if (v.Gem != null && Key(v) == key) return v;
        return null;
    }

    public static bool Names(Mod m)
    {
        if (m.Overs == null) return false;
        foreach (var s in m.Overs) if (IsChip(s)) return true;
        return false;
    }

    // The open window, or the gem bound to the overriding action.
    public static int Current
    {
        get
        {
            // None (-1) is nonzero, so a no-gem window is returned and also blocks the ring
            // lookup.
            if (window != 0) return window;
            int a = HitContext.ActionOverride;
            if (a != 0)
                for (int i = 0; i < attackOf.Length; i++)
                    if (attackOf[i] == a) return gemOf[i];
            return 0;
        }
    }

    /// <summary>True when no gem window is open or the window is this chip's.</summary>
    public static bool Fits(Subject chip)
    { int w = Current; return w == 0 || w == (int)chip; }

    // ---------------------------------------------------------------------------
    // The window, as a call a handler makes

    public static int Enter(Node n)
    {
        int was = window;
        Subject chip = Chip(n);
        // A node without a gem sets None, so no chip fits while this window is open.
        window = chip == Subject.None ? None : (int)chip;
        // Callers hand this value to Leave, which lets windows nest.
        return was;
    }

    public static int EnterRaw(int ctx)
    {
        int was = window;
        // A zero ctx leaves the window as it was instead of opening it.
        if (ctx != 0) window = ctx;
        return was;
    }

    public static void Leave(int was) => window = was;

    public static int EnterRow(Stat row, ItemDrop.ItemData? it = null) =>
        Enter(GemTechniques.NodeOfRow(row, it));

    private static void Bind(int attack, int ctx)
    {
        // Attack id 0 is never bound, because Current reads 0 as no override.
        if (attack == 0) return;
        for (int i = 0; i < attackOf.Length; i++)
        {
            // Rebinding an attack that is already present overwrites its gem in place.
            if (attackOf[i] == attack) { gemOf[i] = ctx; return; }
        }
        // Otherwise the oldest entry is replaced, so 16 newer attacks push out the first.
        attackOf[ringNext] = attack;
        gemOf[ringNext] = ctx;
        ringNext = (ringNext + 1) % attackOf.Length;
    }

    private static readonly string[] keyOf = new string[Count];
    private static readonly Dictionary<string, int> slotOf = [];
    private static readonly int[] attackOf = new int[16];
    private static readonly int[] gemOf = new int[16];
    /// <summary>
    /// Caches one gem context per Attack; the weak table drops an entry once its Attack is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, Of> attacks = [];
    private sealed class Of { public int Ctx; }

    // The gem of the last hit the local player dealt.
    public static int LastImpact = 0;

    public static int OfAttack(Attack a)
    {
        if (a == null) return -1;
        if (attacks.TryGetValue(a, out Of? found)) return found.Ctx;
        // Defaults to an open chip window (512 or more), otherwise -1.
        int open = window >= First ? window : -1;
        try
        {
            // A chip from the attack's own node takes precedence; any exception is reported and
            // the default is kept.
            Subject chip = Chip(
                GemTechniques.NodeOfAttack(a, AltAttacks.MadeBy(a), a.m_weapon));
            if (chip != Subject.None) open = (int)chip;
        }
        catch (System.Exception ex) { Guard.Report("gem scope: attack", ex); }
        // The first result is cached, so later calls return it even if the equipment has changed.
        attacks.Add(a, new Of { Ctx = open });
        return open;
    }

    private static bool Mine(Attack a) =>
        a != null && a.m_character != null && a.m_character == Player.m_localPlayer;

    public static string Say(int ctx) => ctx switch
    {
        Open => "open",
        None => "none",
        _ => GemOf((Subject)ctx),
    };

    [HarmonyPatch(typeof(Attack), "Start")]
    private static class AttackStart
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Attack __instance, Humanoid character, out int __state)
        {
            __state = window;
            // Also claims an attack not counted as the local player's, when a chip window is open
            // and the starting character is the local player.
            if (Mine(__instance) ||
                (window >= First && character != null && character == Player.m_localPlayer))
                window = OfAttack(__instance);
        }

        private static System.Exception Finalizer(System.Exception __exception, int __state)
        {
            // Runs even when Start throws, so the window never outlives the call; the exception is
            // passed on unchanged.
            window = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Attack), "Update")]
    private static class AttackUpdate
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Attack __instance, out int __state)
        {
            __state = window;
            if (Mine(__instance))
                window = OfAttack(__instance);
        }

        private static System.Exception Finalizer(System.Exception __exception, int __state)
        {
            window = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    private static class AttackTrigger
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Attack __instance, out int __state)
        {
            __state = window;
            if (!Mine(__instance)) return;
            window = OfAttack(__instance);
            // Ties the current Series attack id to this gem, so Current can find it later through
            // ActionOverride.
            Bind(Series.CurrentAttack, window);
        }

        private static System.Exception Finalizer(System.Exception __exception, int __state)
        {
            window = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class Impact
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance, HitData hit, out int __state)
        {
            __state = window;
            // Only hits the local player deals to another character pick a gem.
            if (hit == null || Player.m_localPlayer == null ||
                hit.GetAttacker() != Player.m_localPlayer || __instance == Player.m_localPlayer)
                return;
            int gem = CriticalHits.GemOf(hit);
            // Updated on every such hit, even when its gem is 0.
            LastImpact = gem;
            // A gem of 0 keeps whatever window was already open.
            if (gem != 0) window = gem;
        }

        private static System.Exception Finalizer(System.Exception __exception, int __state)
        {
            window = __state;
            return __exception;
        }
    }
}
