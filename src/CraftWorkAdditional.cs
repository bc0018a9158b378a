/*
 * Turns world events into profession work credit: tool use, destroying ore, rock or a wild berry
 * bush, removing pieces, and the deaths of crops and tamed creatures each build a CraftWork for
 * CraftWorkCredit.Give. Several Harmony patches share static fields: an outer method's Prefix
 * records who acts, a patched method called inside it reads that record, and a Finalizer clears
 * it. Rock credit depends on rubble, which is set around Destructible.RPC_Damage. Piece removal
 * depends on removing, dismantle and removedMaterial, which are set around Player.RemovePiece and
 * filled by CheckCanRemovePiece. Crops and tamed creatures carry the credited player's id on their
 * ZDO.
 */
using System;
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

public static class CraftWorkAdditional
{
    static Player Me => Player.m_localPlayer;
    static ZDO Z(Component c) => c?.GetComponent<ZNetView>() is { } v && v.IsValid() ? v.GetZDO() : null;
    /// <summary>
    /// True only on the peer that owns the object's ZDO, so one peer gives the credit instead of
    /// every connected client.
    /// </summary>
    static bool Own(Component c) => c?.GetComponent<ZNetView>() is { } v && v.IsValid() && v.IsOwner();

    // --- Tools: using a self-crafted tool counts as smith work while that task is active.
    public static void ToolAction(Player p)
    {
        // Only the local player is handled, and only while the active task is smith/own-tool-used.
        if (p != Me || !CraftQuestEvents.Current("smith", "own-tool-used", out _, out _)) return;
        var tool = p.GetCurrentWeapon();
        if (tool == null || tool.m_crafterID != p.GetPlayerID()) return;
        var k = tool.m_shared.m_skillType;
        // Passes when the tool carries the smith mark, or when it is an axe or pickaxe classed as
        // a Producer item; any other tool returns here.
        if (!CraftEquipment.Has(tool, "smith")
            && (k is not (Skills.SkillType.Axes or Skills.SkillType.Pickaxes)
                || CraftEquipment.Of(tool) != ProfessionKind.Producer))
            return;
        // The subject is the tool's drop prefab name, and the skill type is added as a kind fact
        // so tasks can tell axes from pickaxes.
        var w = CraftWorkCredit.Context(p, "smith", "own-tool-used", tool.m_dropPrefab.name, 1, null);
        w.Facts.Add("kind:" + tool.m_shared.m_skillType);
        CraftWorkCredit.Give(p, w);
    }

    // --- Miner: credit the attacker who destroys an ore or rock node, or a wild berry bush.
    [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
    static class RockContext
    {
        /// <summary>
        /// Records the attacker only while RPC_Damage runs; a non-player attacker leaves rubble
        /// null, so the Destroy patch gives nothing.
        /// </summary>
        static void Prefix(HitData hit) { rubble = hit?.GetAttacker() as Player; }
        /// <summary>
        /// A Finalizer also runs when RPC_Damage throws, so a stale attacker is never reused by a
        /// later destruction.
        /// </summary>
        static void Finalizer() { rubble = null; }
    }
    static Player rubble;

    [HarmonyPatch(typeof(Destructible), "Destroy")]
    static class RockDestroy
    {
        static void Prefix(Destructible __instance)
        {
            // A Destroy call outside RPC_Damage finds rubble null and is skipped, and only the
            // owner gives credit.
            if (!rubble || !Own(__instance)) return;
            var map = Utils.GetPrefabName(__instance.gameObject).ToLowerInvariant();
            // Names containing tin count as tin, names containing mudpile but not tin count as
            // iron, and anything else falls to the rock test.
            if (map.Contains("tin") || map.Contains("mudpile"))
                CraftWorkCredit.Give(rubble, CraftWorkCredit.Context(rubble, "miner", "mine", map.Contains("tin") ? "tin" : "iron", 1, __instance));
            else if (Rock(__instance))
                CraftWorkCredit.Give(rubble, CraftWorkCredit.Context(rubble, "miner", "mine", "stone", 1, __instance));
            // Checked apart from mining: a destroyed Pickable holding one of the three berry items
            // with creator 0, meaning not built by a player, is forager work.
            if (__instance.GetComponent<Pickable>() is { } pick
                && new[] { "Raspberry", "Blueberries", "Cloudberry" }.Contains(pick.m_itemPrefab.name)
                && (__instance.GetComponent<Piece>()?.GetCreator() ?? 0L) == 0L)
                CraftWorkCredit.Give(rubble, CraftWorkCredit.Context(rubble, "forager", "destroy-bush", CraftWorkRuntime.Normalize(pick.m_itemPrefab.name), 1, __instance));
        }
    }
    /// <summary>
    /// Counts as rock a Default destructible that is neither piece nor pickable, is immune to
    /// chopping and takes pickaxe damage; the chop test rules out trees.
    /// </summary>
    static bool Rock(Destructible d) => d.GetComponent<Piece>() == null
        && d.GetComponent<Pickable>() == null
        && d.m_destructibleType == DestructibleType.Default
        && d.m_damages.m_chop == HitData.DamageModifier.Immune
        && d.m_damages.m_pickaxe != HitData.DamageModifier.Immune
        && d.m_damages.m_pickaxe != HitData.DamageModifier.Ignore;

    // --- Builder: removing an own piece of a balanced craft reopens its material for rebuilding; removing an unowned
    // piece counts as dismantling a ruin.
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    static class Remove
    {
        /// <summary>
        /// Resets the fields so an earlier removal cannot leak in; CheckCanRemovePiece fills them
        /// during this call.
        /// </summary>
        static void Prefix() { removing = true; dismantle = null; removedMaterial = null; }
        static void Postfix(bool __result)
        {
            if (__result && removedMaterial != null)
            {
                var craft = Progress.Current?.Craft;
                if (craft?.Balanced == true)
                {
                    var key = "rebuild:" + removedMaterial;
                    var time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
                    // The rebuild count per material lasts 600 s after the last removal. Removals
                    // at 1000 s and 1300 s add up, because the second sees the window end at 1600.
                    // A removal at 2000 s comes after the 1900 end and restarts the count at 1.
                    var used = time > craft.Work.Get(key + ":until") ? 0.0 : craft.Work.Get(key);
                    craft.Work.Set(key, used + 1);
                    craft.Work.Set(key + ":until", time + 600.0);
                    craft.Save();
                }
            }
            if (__result && dismantle != null)
                CraftWorkCredit.Give(Me, new CraftWork("builder", "ruin-dismantle") { Token = "ruin:" + dismantle });
        }
        static void Finalizer() { removing = false; dismantle = null; }
    }
    static string dismantle;
    static string removedMaterial;
    static bool removing;

    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    static class CanRemove
    {
        static void Postfix(Piece piece, bool __result)
        {
            if (!removing || !__result) return;
            var id = CraftWorkCredit.Id(piece);
            // Creator 0 marks an unowned piece, which is treated as a ruin.
            if (piece.GetCreator() == 0) dismantle = id;
            else if (Me != null && piece.GetCreator() == Me.GetPlayerID())
            {
                var craft = Progress.Current?.Craft;
                var materials = craft?.Work;
                // An own piece reopens its material only in a balanced craft, and only if it was
                // recorded as building or quest-piece work or is flagged as reused on its ZDO.
                if (craft?.Balanced == true &&
                    (materials.Get("building:" + id) > 0 || materials.Get("quest-piece:" + id) > 0
                 || Z(piece)?.GetInt("pt.work.reused") > 0))
                    removedMaterial = CraftWorkWorld.Material(piece);
            }
        }
    }

    // --- Farmer: a grown crop keeps the id of the player who planted it.
    [HarmonyPatch(typeof(Plant), "Grow")]
    static class Planted
    {
        /// <summary>
        /// The creator is read before Grow because the object that Grow returns is a different game
        /// object.
        /// </summary>
        static void Prefix(Plant __instance, out long __state) => __state = __instance.GetComponent<Piece>()?.GetCreator() ?? 0L;
        static void Postfix(GameObject __result, long __state)
        {
            if (__result != null && __state != 0 && __result.GetComponent<ZNetView>() is { } v && v.IsValid() && v.IsOwner())
                v.GetZDO().Set("pt.work.planter", __state);
        }
    }

    [HarmonyPatch(typeof(Plant), "Destroy")]
    static class CropDeath
    {
        static void Prefix(Plant __instance)
        {
            if (!Own(__instance)) return;
            // Credited to the piece's creator; Give(long) does nothing when no loaded player has
            // that id.
            CraftWorkCredit.Give(__instance.GetComponent<Piece>()?.GetCreator() ?? 0L, new CraftWork("farmer", "reset:crop-death"));
        }
    }

    // --- Herder: a tamed creature's death resets the work of the herder recorded on it.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class WardDeath
    {
        static void Prefix(Character __instance)
        {
            try
            {
                // Only the owner of a tamed creature reports its death, addressed to the herder id
                // stored on its ZDO.
                if (Own(__instance) && __instance.IsTamed())
                    CraftWorkCredit.Give(Z(__instance).GetLong("pt.work.herder", 0L), new CraftWork("herder", "reset:ward-death"));
            }
            catch (Exception e) { Guard.Report("смерть: WardDeath", e); }
        }
    }
}
