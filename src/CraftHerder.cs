/*
 * Harmony patches that extend tamed-creature behaviour for the local player when the matching
 * stats are unlocked: commanding one animal spreads the command to nearby animals, animals that
 * fall out of range are released, tamed animals are carried through teleports, and tended animals
 * near player-built pieces stay fed longer. The herd set links the command patch to the range
 * check in Player.Update. The walking list is filled in the TeleportTo postfix and emptied by the
 * arrival patch, which runs only once the destination area is ready and only within the walkUntil
 * window.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class CraftHerder
{
    /// <summary>
    /// Stops recursion: the postfix calls Command on other creatures, which would re-enter this
    /// same postfix without the flag.
    /// </summary>
    [ThreadStatic] private static bool calling;
    /// <summary>
    /// Lets the range check run at most once per second.
    /// </summary>
    private static float nextTick;
    // Recently teleported people carry the herd behind them for a while.
    private static float walkUntil;
    private const string Stable = "stable";
    private static StatSet S => Progress.Current?.Stats;
    private static bool Has(Stat s) => S?.Has(s) ?? false;
    /// <summary>
    /// Returns the follow-target name stored on the creature's ZDO, or "" when the creature has no
    /// valid network view.
    /// </summary>
    private static string Follow(Character c) => c?.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO().GetString(ZDOVars.s_follow, "") : "";
    /// <summary>
    /// True if any piece within stable.range has a creator id other than 0; pieceBuf is reused for
    /// each query.
    /// </summary>
    private static bool NearBuilding(Vector3 at)
    {
        foreach (WearNTear w in Registry.Near(Registry.Pieces, pieceBuf, at, Tunables.Of("stable.range")))
        {
            Piece p = w != null ? w.GetComponent<Piece>() : null;
            if (p != null && p.GetCreator() != 0) return true;
        }
        return false;
    }
    private static readonly HashSet<ZDOID> herd = ZdoSession.Forget(new HashSet<ZDOID>());
    private static readonly List<WearNTear> pieceBuf = new();

    // Herd called: giving one tamed animal a command gives the same command
    // to the other tamed animals nearby.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Command))]
    private static class Tame_Command
    {
        /// <summary>
        /// Command toggles following, so the prefix records whether the creature followed this
        /// player before the call.
        /// </summary>
        private static void Prefix(Tameable __instance, Humanoid user, out bool __state) =>
            __state = Follow(__instance.m_character) == (user as Player)?.GetPlayerName();
        private static void Postfix(Tameable __instance, Humanoid user, bool __state)
        {
            if (calling || user is not Player p || p != Player.m_localPlayer || !Has(Stat.HerdCall)) return;
            // If it was following, the command made it stay, so the rest of the herd is told to
            // stay too; otherwise they follow.
            bool follow = !__state;
            string name = p.GetPlayerName();
            calling = true;
            try
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == __instance.m_character || !c.IsTamed() || c.IsDead()) continue;
                    if (Vector3.Distance(c.transform.position, p.transform.position) > Tunables.Of("herd.range")) continue;
                    Tameable t = c.GetComponent<Tameable>();
                    if (t == null || t.m_monsterAI == null) continue;
                    string owner = Follow(c);
                    // Creatures following someone else are left alone.
                    if (owner != "" && owner != name) continue;
                    // Because Command toggles, only creatures whose state differs from the target
                    // get it; with follow true, a creature already following reads (true != true)
                    // and is skipped.
                    if (Follow(c) == name != follow) t.Command(p, false);
                    if (follow) herd.Add(c.GetZDOID());
                    else herd.Remove(c.GetZDOID());
                }
                // The clicked creature is skipped in the loop, so its herd membership is set here.
                if (follow) herd.Add(__instance.m_character.GetZDOID());
                else herd.Remove(__instance.m_character.GetZDOID());
            }
            finally { calling = false; }
            p.Message(MessageHud.MessageType.Center, follow ? L.Id("ui.herd.follow", "The herd follows") : L.Id("ui.herd.stay", "The herd stays"));
        }
    }

    // Losing the player ends the herd.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Player_Update
    {
        private static void Postfix(Player __instance)
        {
            Player p = __instance;
            // nextTick is set before the teleport check, so a teleporting frame still uses up that
            // second.
            if (p != Player.m_localPlayer || herd.Count == 0 || Time.time < nextTick) return;
            nextTick = Time.time + 1f;
            string name = p.GetPlayerName();
            float far = Tunables.Of("herd.range");
            if (p.IsTeleporting()) return;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || !herd.Contains(c.GetZDOID()) || Follow(c) != name) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) <= far) continue;
                // Toggles a straying herd member out of following, then drops it from the herd.
                c.GetComponent<Tameable>()?.Command(p, false);
                herd.Remove(c.GetZDOID());
            }
        }
    }

    /// <summary>
    /// Radius is never below 0.5 and sets the spacing of the line on arrival.
    /// </summary>
    private sealed class Walker { public ZDOID Id; public float Radius; }
    private static readonly List<Walker> walking = new();

    // Stepping through a Beastmaster's portal brings their herd along: your
    // own animal companions and anyone keyed to you.
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    private static class Player_Teleport
    {
        private static void Postfix(Player __instance, bool __result)
        {
            Player p = __instance;
            if (!__result || p != Player.m_localPlayer || !Has(Stat.BeastPortal)) return;
            string name = p.GetPlayerName();
            float far = Tunables.Of("herd.range");
            walking.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || !c.IsTamed() || c.IsDead()) continue;
                // Own companions that follow the player come along whatever their distance; other
                // creatures must follow by name and be within herd.range, measured to their edge.
                bool mine = Companions.IsMine(c) && Companions.Follows(c, p);
                if (!mine && Follow(c) != name) continue;
                if (!mine && Vector3.Distance(c.transform.position, p.transform.position) - c.GetRadius() > far) continue;
                ZNetView view = c.m_nview;
                if (view == null || !view.IsValid()) continue;
                // Ownership is taken so the arrival patch can move the creature.
                if (!view.IsOwner()) view.ClaimOwnership();
                walking.Add(new Walker { Id = view.GetZDO().m_uid, Radius = Mathf.Max(0.5f, c.GetRadius()) });
            }
            walkUntil = Time.time + 60f;
        }
    }

    // Once the area around the player has loaded, set the herd down in a line
    // behind them, staggered to either side.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static class Player_Arrive
    {
        private static readonly int Ground = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        private static void Postfix(Player __instance)
        {
            Player p = __instance;
            if (walking.Count == 0 || p != Player.m_localPlayer) return;
            if (Time.time > walkUntil) { walking.Clear(); return; }
            // Waits while teleporting or until the destination area has loaded, up to the 60 s
            // window.
            if (p.IsTeleporting() || ZNetScene.instance == null || ZDOMan.instance == null || !ZNetScene.instance.IsAreaReady(p.transform.position)) return;
            // Horizontal direction behind the player; when it nearly vanishes, world back is used.
            Vector3 at = -(p.transform.rotation * Vector3.forward); at.y = 0f;
            if (at.sqrMagnitude < 0.01f) at = Vector3.back;
            at.Normalize();
            Vector3 across = Vector3.Cross(Vector3.up, at);
            float offset = 1.5f;
            for (int i = 0; i < walking.Count; i++)
            {
                Walker w = walking[i];
                ZDO zdo = ZDOMan.instance.GetZDO(w.Id);
                if (zdo == null) continue;
                offset += w.Radius;
                // offset accumulates along the line: radii 0.5 then 1 give 2.0 then 4.25 behind.
                // The sideways shift alternates sign and grows by 0.75 per index, capped at 1.5:
                // 0, -0.75, +1.5, -1.5.
                Vector3 spot = p.transform.position + at * offset + across * ((i % 2 == 0 ? 1f : -1f) * Mathf.Min(1.5f, i * 0.75f));
                spot.y = Floor(spot, p.transform.position.y);
                offset += w.Radius + 0.75f;
                // The ZDO is owned before its position is written.
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.SetPosition(spot);
                GameObject live = ZNetScene.instance.FindInstance(w.Id);
                Character c = live != null ? live.GetComponent<Character>() : null;
                if (c != null)
                {
                    // The live instance and its rigidbody are moved too, and velocity is zeroed so
                    // the body does not carry momentum.
                    c.transform.position = spot;
                    if (c.m_body != null) { c.m_body.position = spot; c.m_body.linearVelocity = Vector3.zero; }
                }
            }
            // A single placement pass: walkers whose ZDO is not found are dropped, not retried.
            walking.Clear();
        }

        /// <summary>
        /// Tries zone solid height outside interiors, then a 6 m downward raycast from 1.2 m above
        /// the player, then the player's height. Each result is raised slightly.
        /// </summary>
        private static float Floor(Vector3 at, float playerY)
        {
            if (!Character.InInterior(at) && ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float solid))
                return solid + 0.2f;
            if (Physics.Raycast(new Vector3(at.x, playerY + 1.2f, at.z), Vector3.down, out RaycastHit hit, 6f, Ground, QueryTriggerInteraction.Ignore))
                return hit.point.y + 0.2f;
            return playerY + 0.3f;
        }
    }

    // Stable keeper: tended beasts are marked, and marked beasts near a built
    // piece stay fed longer.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    private static class Tame_Interact
    {
        private static void Postfix(Tameable __instance, Humanoid user)
        {
            if (user != Player.m_localPlayer || !Has(Stat.StableKeeper) || __instance.m_nview == null) return;
            // The stable mark is stamped only once, when no bonus is present yet.
            if (Credit.Bonus(__instance.m_nview, Stable) <= 0f)
                Credit.Stamp(__instance.m_nview, Player.m_localPlayer, (Stable, 1f));
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.IsHungry))]
    private static class Tame_Hungry
    {
        private static void Postfix(Tameable __instance, ref bool __result)
        {
            // Only a hungry result is reconsidered, so the patch can only turn hungry into fed.
            if (!__result || __instance.m_nview == null || Credit.Bonus(__instance.m_nview, Stable) <= 0f) return;
            ZDO zdo = __instance.m_nview.GetZDO();
            if (zdo == null || !NearBuilding(__instance.transform.position)) return;
            DateTime fed = new(zdo.GetLong(ZDOVars.s_tameLastFeeding, 0));
            // The last feeding is stored as ticks. With m_fedDuration 600 and stable.mult 2, the
            // creature counts as hungry only after 1200 s.
            __result = (ZNet.instance.GetTime() - fed).TotalSeconds > __instance.m_fedDuration * Tunables.Of("stable.mult");
        }
    }
}
