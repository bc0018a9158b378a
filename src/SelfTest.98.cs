/*
 * Runs in-game checks for a passive skill tree add-on and prints one result line per check. Each
 * step coroutine calls ErrStart, changes game state (tree rows, spawned mobs, status effects, a
 * cloned UI tab), yields so frames pass, measures the outcome, and writes lines that end in "!
 * FAIL" on a mismatch. Each step closes with ErrStop. Static hooks, shaped as Harmony postfixes by
 * their __instance and __runOriginal parameters, collect blasts, impacts and hits into shared t27
 * lists that a step reads later. Smaller helpers read vanilla staff data and compute damage
 * shares, and one checks by reflection that every name the Link bridge relies on exists in this
 * assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static PassiveTree.Combat;
using static PassiveTree.ProjectileOps;

namespace PassiveTree;

public static partial class SelfTest
{

    /// A projectile of the player's that hit something without sticking counts as an impact.
    static void T27OnHitPost(Projectile __instance, bool __runOriginal)
    {
        // Skips calls where the original method did not run, and projectiles the local player does
        // not own.
        if (!__runOriginal || __instance == null || __instance.m_owner != Player.m_localPlayer) return;
        // A stuck projectile is not an impact. Only the time of an impact is stored.
        if (!__instance.m_didHit || ProjectileOps.IsStuck(__instance)) return;
        t27Impacts.Add(Time.time);
    }

    // ---------------------------------------------------------------------------- t1291

    static int T1291Bridge()
    {
        Assembly mine = typeof(Plugin).Assembly;
        List<string> missing = new();
        // Each entry is split at its last dot into a type name and a member, so "A.B.C" checks
        // type "A.B" for member "C".
        foreach (string use in LinkUses)
        {
            int dot = use.LastIndexOf('.');
            var type = mine.GetType(use.Substring(0, dot));
            // A missing type is recorded once, and its member is not looked up.
            if (type == null) { missing.Add(use.Substring(0, dot)); continue; }
            string member = use.Substring(dot + 1);
            // An entry ending in a dot checks only that the type exists.
            if (member.Length == 0) continue;
            if (type.GetMember(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Length == 0)
                missing.Add(use);
        }

        MethodInfo openCorner = typeof(Link).GetMethod("CompanionCorner", BindingFlags.Public | BindingFlags.Static);
        ParameterInfo[] pn = openCorner?.GetParameters();
        // CompanionCorner must return bool and take exactly two out parameters. GetElementType
        // unwraps each by-ref type to GameObject and RectTransform.
        if (openCorner == null || openCorner.ReturnType != typeof(bool) || pn.Length != 2
            || pn.Any(p => !p.IsOut) || pn[0].ParameterType.GetElementType() != typeof(GameObject)
            || pn[1].ParameterType.GetElementType() != typeof(RectTransform))
            missing.Add("Link.CompanionCorner(out GameObject, out RectTransform) signature");

        // The found count subtracts only missing names, not the signature entry, while the
        // returned total includes that entry too.
        Line($"  t1291 bridge: {LinkUses.Length - missing.Count(m => !m.EndsWith("signature"))} of {LinkUses.Length} names Link uses are here, contract {Link.Contract}" + (missing.Count == 0 ? "" : "  ! FAIL missing: " + string.Join(AgComma, missing)));
        return missing.Count;
    }
}
