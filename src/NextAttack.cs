using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using static PassiveTree.Stat;

namespace PassiveTree;

// A charge armed by an ability, usable by the next attack and released after
// the use. The condition itself lives in the tree file.
public static class NextAttack
{
    private sealed class Tok { public bool Armed; public int Bound; }
    private static readonly Dictionary<Trigger, Tok> toks = new();

    // Per Attack object: a start whose stamina was refunded, or one that already
    // rolled and paid. Both are forgotten when the object starts again.
    private static readonly ConditionalWeakTable<Attack, object> free = new();
    // free wins over everything, the paid branch stops the roll.
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
    private static class Cost
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Attack __instance, ref float __result)
        {
            var me = __instance;
            if (__result <= 0f || me == null || me.m_character != Player.m_localPlayer) return;
            if (free.TryGetValue(me, out _)) { __result = 0f; return; }
            if (paid.TryGetValue(me, out _)) return;
            StatSet s = Progress.Current?.Stats;
            if (s == null) return;
            float chance = Mathf.Clamp01(s.Get(RefundChance,
                Subjects.Of(new[] { Subject.Attack, Subject.OfStamina }).Require(Subject.OfStamina, Subject.None)));
            if (chance <= 0f) return;
            // The refund roll happens once per start; both outcomes are stored.
            if (UnityEngine.Random.value < chance)
            {
                free.Add(me, free);
                __result = 0f;
                return;
            }
            paid.Add(me, paid);
        }
    }
    private static readonly ConditionalWeakTable<Attack, object> paid = new();

    // Every start rolls afresh.
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    private static class Forget
    {
        private static void Prefix(Attack __instance)
        {
            free.Remove(__instance);
            paid.Remove(__instance);
        }
    }

    public static string State
    {
        get
        {
            var sb = new System.Text.StringBuilder();
            foreach (var p in toks)
                sb.Append(p.Key).Append(p.Value.Armed
                    ? p.Value.Bound == 0 ? ":armed " : ":bound " : ":off ").Append(' ');
            return sb.ToString();
        }
    }

    // Drop every charge.
    public static void Clear() => toks.Clear();

    public static bool Armed(Trigger t)
    {
        if (!toks.TryGetValue(t, out var tok) || !tok.Armed) return false;
        int action = Series.CurrentAttack;
        return tok.Bound == 0 || tok.Bound == action || (action == 0 && tok.Bound < 0);
    }

    // Arm one charge on its own trigger. Re-applying while armed is a no-op.
    internal static void Arm(Trigger t, StatSet s)
    {
        if (s == null || !s.Arms(t)) return;
        if (!toks.TryGetValue(t, out var tok)) toks[t] = tok = new Tok();
        // A charge that is already bound can be re-armed; its earlier binding is lost.
        if (tok.Armed && tok.Bound == 0) return;
        if (!s.SpendArming(t)) return;
        tok.Armed = true; tok.Bound = 0;
    }

    // A new attack releases every charge bound to an earlier one, then binds
    // the armed charges to itself.
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    private static class Bind
    {
        /// <summary>
        /// Releases charges that the previous attack used, whether or not it landed.
        /// </summary>
        private static void Prefix(Humanoid character)
        {
            if (character != Player.m_localPlayer) return;
            foreach (Tok tok in toks.Values)
                if (tok.Armed && tok.Bound != 0) { tok.Armed = false; tok.Bound = 0; }
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Humanoid character, bool __result)
        {
            if (!__result || character != Player.m_localPlayer) return;
            int action = Series.CurrentAttack;
            // Matches Tokens.Action, so that attacks outside a series still bind.
            if (action == 0) action = -Time.frameCount;
            foreach (Tok tok in toks.Values)
                if (tok.Armed && tok.Bound == 0) tok.Bound = action;
        }
    }

}
