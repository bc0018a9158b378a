/*
 * Runs scripted review passes as coroutines. ReviewC and ReviewD move the player to an arena, run
 * each group of checks through Safe, and reset stat rows between groups, logging each observed
 * value beside its expected one. ReviewD installs temporary Harmony prefixes and postfixes that
 * append projectile setups, explosions, hits on others, hits on the player and health drops to
 * shared lists. It can also override run input and body armour through dRun and dArmourOn, and its
 * finally block clears both and unpatches. The remaining helpers place and aim creatures, start
 * attacks with stamina and eitr topped up, wait for attacks to end, and fire projectiles directly,
 * setting dFiring so those shots can be told apart from copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{

    /// <summary>
    /// Eats the listed foods in order and stops as soon as max eitr reaches 60, so a player already
    /// at 60 eats nothing. If all three are eaten and max eitr is still lower, the method goes on
    /// anyway. The final AddEitr fills the pool to whatever maximum was reached.
    /// </summary>
    private static void RcEitr(Player p)
    {
        foreach (string food in new[] { "YggdrasilPorridge", "MushroomMagecap", "MushroomJotunPuffs" })
        {
            if (p.GetMaxEitr() >= 60f) break;
            var item = GiveRaw(p, food);
            if (item != null)
            {
                p.EatFood(item);
                p.GetInventory().RemoveItem(item);
            }
        }
        p.AddEitr(999f);
    }

    private static void RcAmmo(Player p, string prefab, int n)
    {
        // Adds n of the prefab straight into the inventory, stamped with the player's id and name
        // as crafter.
        p.GetInventory().AddItem(prefab, n, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
    }

    /// <summary>
    /// Every group follows the same cycle: ToArena, the guarded check, RcRelease, then empty rows,
    /// so buttons and modifiers from one group do not carry into the next.
    /// </summary>
    private static IEnumerator ReviewC(Player p)
    {
        if (nt == null) nt = new StringBuilder();
        // An existing ntBase is kept. Otherwise Out is used when set, or else a folder under the
        // BepInEx config path.
        if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-reviewc") : Out;
        p.SetGodMode(true);
        if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
        ErrStart();
        yield return ToArena(p); yield return Safe("t918 Auras", RcAuras(p)); RcRelease(); Rows(Array.Empty<Mod>());
        yield return ToArena(p); yield return Safe("t920 Companion and horn", RcCompanion(p)); RcRelease(); Rows(Array.Empty<Mod>());
        yield return ToArena(p); yield return Safe("t926 Shield charge and shield masteries", RcShields(p)); RcRelease(); Rows(Array.Empty<Mod>());
        yield return ToArena(p); yield return Safe("t929 Movement", RcMovement(p)); RcRelease(); Rows(Array.Empty<Mod>());
        Line("  reviewc: OK (observations above; read each line against its expectation)");
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Holds Forward and Run and counts fixedDeltaTime once per fixed update, adding 5 stamina each
    /// step. Both buttons stay pressed after it returns.
    /// </summary>
    private static IEnumerator RcRun(Player p, float seconds)
    {
        RcBtn("Forward", true);
        RcBtn("Run", true);
        float t = 0f;
        while (t < seconds)
        {
            p.AddStamina(5f);
            yield return new WaitForFixedUpdate();
            t += Time.fixedDeltaTime;
        }
    }

    /// <summary>
    /// Polls IsOnGround every 0.1 s for up to max seconds, then waits ArenaBumpsMax so the landing
    /// can settle.
    /// </summary>
    private static IEnumerator RcLand(Player p, float max = 4f)
    {
        float t = 0f;
        while (!p.IsOnGround() && t < max)
        {
            t += 0.1f;
            yield return RcWait(0.1f);
        }
        yield return RcWait(ArenaBumpsMax);
    }

    /// <summary>
    /// Harmony runs higher priorities first, so on RPC_Damage DHitPre (200) runs before DSelfHit
    /// (0). Each patch is found by its method name on SelfTest. A wrong name or target throws here,
    /// and ReviewD catches and logs the exception.
    /// </summary>
    private static void DPatch(Harmony h)
    {
        Post(AccessTools.Method(typeof(Projectile), "Setup"), "DSetupPost", 0);
        Pre(AccessTools.Method(typeof(Projectile), "SpawnOnHit"), "DBoomPre", 400);
        Pre(AccessTools.Method(typeof(Character), "RPC_Damage"), "DHitPre", 200);
        Post(AccessTools.Method(typeof(Character), "Damage"), "TagRecord", 400);
        Pre(AccessTools.Method(typeof(Attack), "DoAreaAttack"), "DAreaPost", 100);
        Pre(AccessTools.Method(typeof(Player), "SetControls"), "DRunCtl", 0);
        Post(AccessTools.Method(typeof(Character), "GetBodyArmor"), "DArmourPost", 0);
        Pre(AccessTools.Method(typeof(Character), "RPC_Damage"), "DSelfHit", 0);
        Pre(AccessTools.Method(typeof(Character), "SetHealth"), "DSelfHealth", 0);

        void Post(MethodInfo target, string patch, int priority) =>
            h.Patch(target, postfix: new HarmonyMethod(typeof(SelfTest), patch) { priority = priority });
        void Pre(MethodInfo target, string patch, int priority) =>
            h.Patch(target, prefix: new HarmonyMethod(typeof(SelfTest), patch) { priority = priority });
    }

    /// <summary>
    /// Polls once per frame for the given span of scaled game time, not real time.
    /// </summary>
    private static IEnumerator Watch(Player p, float seconds)
    {
        float end = Time.time + seconds;
        while (Time.time < end)
        {
            DPoll(p);
            yield return null;
        }
    }

    /// <summary>
    /// Uses its own Harmony id, so UnpatchSelf removes only these patches. Between groups it resets
    /// rows, clears the player and turns god mode back on.
    /// </summary>
    private static IEnumerator ReviewD(Player p)
    {
        if (nt == null) nt = new StringBuilder();
        if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
        p.SetGodMode(true);
        ErrStart();
        var h = new Harmony("pov.selftest.reviewd");
        try
        {
            try
            {
                DPatch(h);
            }
            catch (Exception e)
            {
                // A patching failure is logged and the checks still run, with whichever patches
                // were applied.
                Line("  ! patches: " + e.Message);
            }
            yield return ToArena(p);
            yield return Safe("t930 Projectiles and bombs", T930(p));
            Rows(Array.Empty<Mod>()); Clear(p); p.SetGodMode(true);
            yield return ToArena(p);
            yield return Safe("t931 Ailments", T931(p));
            Rows(Array.Empty<Mod>()); Clear(p); p.SetGodMode(true);
            // Turned off before the attack group, so forced running from earlier groups cannot
            // affect it.
            dRun = false;
            yield return ToArena(p);
            yield return Safe("t932 Attacks and stagger", T932(p));
            Rows(Array.Empty<Mod>()); Clear(p); p.SetGodMode(true);
            yield return ToArena(p);
            yield return Safe("t933 Resources, healing, oils", T933(p));
            Rows(Array.Empty<Mod>()); Clear(p); p.SetGodMode(true);
            // The craft curve needs no arena, so it runs where the player stands.
            yield return Safe("t894 Craft level curve", T894());
        }
        finally
        {
            // The finally block runs when the iterator finishes or is disposed, clearing the input
            // and armour overrides and removing the patches.
            dRun = false;
            dArmourOn = null;
            h.UnpatchSelf();
            Rows(Array.Empty<Mod>());
        }
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Logs the cost at levels 1, 2, 100 and 250 beside the expected values. The 250/1 ratio
    /// divides by at least 1, so a zero or negative level-1 cost cannot cause a division by zero.
    /// </summary>
    private static IEnumerator T894()
    {
        int[] levels = { 1, 2, 100, 250 };
        Line("  t894 craft level cost: "
            + string.Join(AgComma, levels.Select(n => "level " + n + " " + CraftLevelCost(n).ToString("0")).ToArray())
            + ", ratio 250/1 " + (CraftLevelCost(250) / Math.Max(1d, CraftLevelCost(1))).ToString("0.###")
            + " (expected " + string.Join(AgComma, levels.Select(n => ExpectedCraftLevelCost(n).ToString("0.#")).ToArray())
            + " from Linear + Quadratic x (2n-1), ratio ~3)");
        yield break;
    }
}
