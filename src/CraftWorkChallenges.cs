/*
 * Feeds hunter and shipwright events and work interruptions into the craft work system. The
 * Character.Damage patch records, per target ZDOID, how the local player's hits landed. Killed
 * reads and removes that record to add first-hit, stealth and projectile facts to a hunt credit.
 * Damage taken by the local player and a successful teleport reset the current work through
 * CraftWorkRuntime.Reset. Ship repairs done at sea earn credit equal to the health restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree;

public static class CraftWorkChallenges
{
    static Player Me => Player.m_localPlayer;
    static ZDO Z(Component c) => c?.GetComponent<ZNetView>() is { } v && v.IsValid() ? v.GetZDO() : null;
    static bool Own(Component c) => c?.GetComponent<ZNetView>() is { } v && v.IsValid() && v.IsOwner();

    // --- Monster hunter: normalized targets and challenge facts.
    public static void Killed(Character c)
    {
        if (c == null || c.IsTamed() || c.IsPlayer() || Me == null) return;
        if (RunicEvent.IsMob(c)) return; // a runic creature is the event's creature, not a hunted one
        var species = CraftWorkRuntime.Normalize(RunicBiomeKin.Species(c.gameObject));
        // Only these normalized species count as hunt targets; any other kill returns without
        // credit.
        if (!new[] { "boar", "deer", "neck", "seagal", "crow", "serpent", "wolf", "bat", "hatchling", "lox", "hare", "hen", "asksvin", "volture", "bonemawserpent", "bjorn" }.Contains(species))
            return;
        var w = CraftWorkCredit.Context(Me, "hunter", "hunt", species, 1, c);
        var lvl = Mathf.Max(1, c.GetLevel());
        // Star level and rarity share raise the value, which is then clamped to 1–4. With a star
        // bonus of 0.5, a level 3 creature with share 0 gives 1 + 0.5 × 2 = 2, written as
        // difficulty:2.
        var difficulty = 1f + Plugin.StarXpBonus.Value * (lvl - 1) + RarityRoll.ModRewardShare(c);
        w.Facts.Add("difficulty:" + Mathf.Clamp(difficulty, 1f, 4f).ToString("0.###", CultureInfo.InvariantCulture));
        if (hits.TryGetValue(c.GetZDOID(), out var h))
        {
            // A count of 1 means the kill followed a single recorded hit by the local player.
            if (h.Count == 1) w.Facts.Add("first-hit");
            if (h.Stealth) w.Facts.Add("stealth");
            if (h.Projectile) w.Facts.Add("projectile");
            // The record is removed so a later target with the same ZDOID starts fresh.
            hits.Remove(c.GetZDOID());
        }
        w.Token = "hunt:" + w.Object;
        CraftWorkCredit.Give(Me, w);
    }
    class Hit { public int Count; public bool Stealth; public bool Projectile; }
    static readonly Dictionary<ZDOID, Hit> hits = ZdoSession.Forget(new Dictionary<ZDOID, Hit>());

    [HarmonyPatch(typeof(Character), "Damage")]
    static class Strike
    {
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit?.GetAttacker() != Me || __instance.IsPlayer()) return;
            var id = __instance.GetZDOID();
            // Stealth is decided once, on the first hit: the target was at full health and its AI
            // was not alerted.
            if (!hits.TryGetValue(id, out var h))
                hits[id] = h = new Hit { Stealth = __instance.GetHealthPercentage() >= 0.999f && __instance.m_baseAI != null && !__instance.m_baseAI.IsAlerted() };
            h.Count++;
            // Reflects only the most recent hit.
            h.Projectile = hit.m_ranged;
            // Keeps the table bounded: past 2048 entries every record is dropped, including those
            // for targets still alive.
            if (hits.Count > 2048) hits.Clear();
        }
    }

    // Owner hurt is an interruption of a suitable craft task. Actual health loss is measured around
    // Character.RPC_Damage.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class PlayerDamage
    {
        static void Prefix(Character __instance, out float __state) => __state = __instance == Me ? __instance.GetHealth() : 0f;
        static void Postfix(Character __instance, float __state)
        {
            // Only an actual drop in health counts, so hits that take no health do not reset the
            // work.
            if (__instance == Me && __state > __instance.GetHealth()) { CraftWorkRuntime.Reset("damage"); CraftQuestScenes.Hurt(); }
        }
    }

    // --- Shipwright: health actually restored at sea. Repair on shore earns no Work.
    [HarmonyPatch(typeof(WearNTear), "RPC_Repair")]
    static class Repaired
    {
        /// <summary>
        /// Stores absolute health before the repair, or -1 when this peer does not own the piece;
        /// the Postfix skips on -1.
        /// </summary>
        static void Prefix(WearNTear __instance, out float __state) => __state = Own(__instance) ? __instance.GetHealthPercentage() * __instance.m_health : -1f;
        static void Postfix(WearNTear __instance, long sender, float __state)
        {
            if (__state < 0 || !Own(__instance) || __instance.GetComponent<Ship>() == null) return;
            // The sender is a peer id, so the repairer is the player whose ZDO that peer owns.
            var repairer = Player.GetAllPlayers().FirstOrDefault(x => x.m_nview != null && x.m_nview.IsValid() && x.m_nview.GetZDO().GetOwner() == sender);
            var where = __instance.transform.position;
            // Both the repairer's biome and the generated biome at the ship's position must be
            // Ocean.
            if (repairer == null || repairer.GetCurrentBiome() != Heightmap.Biome.Ocean || WorldGenerator.instance.GetBiome(where.x, where.z, 0.02f) != Heightmap.Biome.Ocean)
                return;
            // With m_health 1000, 40% before and 70% after gives 700 − 400 = 300 restored;
            // fractions are truncated.
            var restored = Math.Max(0, (int)(__instance.GetHealthPercentage() * __instance.m_health - __state));
            if (restored <= 0) return;
            var w = CraftWorkCredit.Context(repairer, "shipwright", "repair-ocean", Utils.GetPrefabName(__instance.gameObject), restored, __instance);
            w.Facts.Add("ocean");
            CraftWorkCredit.Give(repairer, w);
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    static class Teleport
    {
        static void Postfix(Player __instance, bool __result)
        {
            if (__instance == Me & __result) CraftWorkRuntime.Reset("teleport");
        }
    }
}
