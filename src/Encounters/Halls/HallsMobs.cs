/*
 * Gives halls enemies their stored stat boosts and strips their loot. Hook subscribes once to
 * CreatureLevels.Extra, whose handler reads the hp or damage multiplier from each character's
 * network record. Speed is scaled in the Character.Start postfix when the record carries a run id;
 * Apply does the same on demand. Two drop patches empty loot for non-player, untamed characters
 * that are run mobs or stand inside a run.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree.Encounters.Halls;

// Hp and damage multipliers for halls enemies come from their stored values.
public static class HallsMobs
{
    static bool hooked;

    public static void Hook()
    {
        // The flag keeps the handler from being added again on later Game.Start calls.
        if (hooked) return;
        hooked = true;

        CreatureLevels.Extra += (c, hp) =>
        {
            ZNetView nv = c != null ? c.m_nview : null;
            if (nv == null || !nv.IsValid()) return 1f;
            float v = nv.GetZDO().GetFloat(hp ? "pt.halls.hp" : "pt.halls.dmg", 0f);
            // A missing or non-positive value gives 1, leaving the stat unchanged.
            return v > 0f ? v : 1f;
        };
    }

    public static void Apply(Character c)
    {
        ZNetView nv = c != null ? c.m_nview : null;
        if (nv == null || !nv.IsValid()) return;
        float spd = nv.GetZDO().GetFloat("pt.halls.spd", 0f);
        if (spd <= 0f) return;
        // The stored value is a fraction added to 1: 0.25 scales every speed to 1.25 times.
        c.m_speed *= 1f + spd;
        c.m_runSpeed *= 1f + spd;
        c.m_walkSpeed *= 1f + spd;
    }

    static bool Halls(CharacterDrop d)
    {
        // Falls back to the Character component when m_character is unset.
        Character c = d != null ? (d.m_character != null ? d.m_character : d.GetComponent<Character>()) : null;
        return c != null && !c.IsPlayer() && !c.IsTamed()
            && (HallsRun.IsMob(c) || HallsRun.At(c.transform.position) != null);
    }

    [HarmonyPatch(typeof(Character), "Start")]
    static class OnStart
    {
        static void Postfix(Character __instance)
        {
            ZNetView nv = __instance != null ? __instance.m_nview : null;
            if (nv == null || !nv.IsValid() || __instance.IsPlayer()) return;
            ZDO z = nv.GetZDO();
            // An empty run id marks an ordinary creature, which keeps its speed.
            if (z.GetString("pt.halls.run", "").Length == 0) return;
            float spd = z.GetFloat("pt.halls.spd", 0f);
            if (spd <= 0f) return;
            __instance.m_speed *= 1f + spd;
            __instance.m_runSpeed *= 1f + spd;
            __instance.m_walkSpeed *= 1f + spd;
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    static class OnGame
    {
        static void Postfix() => HallsMobs.Hook();
    }

    // Halls mobs drop nothing from the vanilla drop table.
    [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    static class NoVanillaDrops
    {
        /// <summary>
        /// Runs before other prefixes, so the table is already cleared when they run.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(CharacterDrop __instance)
        {
            if (Halls(__instance))
            {
                __instance.m_drops?.Clear();
                __instance.m_dropsEnabled = false;
            }
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    static class NoRagdollLoot
    {
        static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            // Empties the list after vanilla has built it.
            if (Halls(__instance)) __result?.Clear();
        }
    }
}
