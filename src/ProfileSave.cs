/*
 * Defers a character save. Request stores a due time, a ZoneSystem Update postfix polls it every
 * frame, and Now saves once that time has passed with the local player present, not teleporting
 * and alive. Any SavePlayerProfile call, including Now's own, clears the request in its prefix,
 * and ZoneSystem Awake drops a leftover one.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{

/* Deferred character save: a request saves the profile once, Delay seconds later, as soon as the
   player is neither teleporting nor dead. Any profile save in between clears the request. */
public static class ProfileSave
{
    public const float Delay = 1f;

    private static float dueAt = -1f;
    private static string why;

    internal static int Saves;
    internal static float LastSaveAt = -1f;

    public static bool Pending { get { return dueAt >= 0f; } }

    public static void Request(string reason)
    {
        // A pending request keeps its first due time and reason, so asking at 10.0s and again at
        // 10.5s still saves at 11.0s.
        if (dueAt >= 0f) return;
        dueAt = Time.unscaledTime + Delay;
        why = reason;
    }

    public static void Now(string reason)
    {
        Game game = Game.instance;
        if (game == null) return;
        try
        {
            game.SavePlayerProfile(false, false);
            Plugin.Log?.LogInfo("[ProfileSave] character saved: " + reason);
        }
        catch (Exception e) { Guard.Report("character save: " + reason, e); }
    }

    [HarmonyPatch(typeof(ZoneSystem), "Update")]
    private static class TickHook { private static void Postfix() { Tick(); } }

    [HarmonyPatch(typeof(ZoneSystem), "Awake")]
    private static class Fresh { private static void Postfix() { ProfileSave.dueAt = -1f; } }

    [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
    private static class Saved
    {
        private static void Prefix()
        {
            ProfileSave.dueAt = -1f;
            ProfileSave.LastSaveAt = Time.unscaledTime;
            ProfileSave.Saves++;
        }
    }

    private static void Tick()
    {
        if (dueAt < 0f || Time.unscaledTime < dueAt) return;
        Player me = Player.m_localPlayer;
        if (me == null || Game.instance == null) return;
        // A blocked save is not dropped: the due time stays set and is retried every frame until
        // these conditions clear.
        if (me.IsTeleporting() || me.IsDead()) return;
        Now(why);
    }
}
}
