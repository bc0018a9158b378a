/*
 * Delivers craft work credit to the player who earned it and builds the facts that describe that
 * work. Give passes local work to CraftWorkRuntime.Receive and routes another player's work over a
 * routed RPC to the owner of that player's ZDO. That owner's handler receives the work and sends
 * an acknowledgement back for CraftWorkOutbox.Ack. Context creates a CraftWork with time, object
 * group, position, weather and, for the local player, actor facts, and ActorFacts caches its
 * player-dependent part per frame. The package order written in Give must match the read order in
 * the Rpc handler.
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

public static class CraftWorkCredit
{
    const string Rpc = "PT_CraftWorkV2", AckRpc = "PT_CraftWorkAckV2";
    public const string ActorMark = "actor";
    /// <summary>
    /// Holds the instance the handlers were registered on; a new ZRoutedRpc instance gets them
    /// registered again.
    /// </summary>
    static ZRoutedRpc registered;

    // Work for another player is routed to the owner of that player, which acknowledges accepted work to the sender.
    public static void Register()
    {
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        registered = ZRoutedRpc.instance;
        registered.Register<ZPackage>(Rpc, (long sender, ZPackage pkg) =>
        {
            try
            {
                // Fields are read in the order Give writes them: profession, action, subject,
                // amount, source user, source id, token, object, station, then the facts string.
                var w = new CraftWork(pkg.ReadString(), pkg.ReadString(), pkg.ReadString(), pkg.ReadInt())
                {
                    SourceUser = pkg.ReadLong(), SourceId = pkg.ReadUInt(), Token = pkg.ReadString(),
                    Object = pkg.ReadString(), Station = pkg.ReadInt()
                };
                // Facts travel as one comma-joined string, and empty pieces are skipped.
                foreach (var f in pkg.ReadString().Split(','))
                    if (f.Length > 0) w.Facts.Add(f);
                // Only accepted work from a known source is acknowledged.
                if (CraftWorkRuntime.Receive(w) && w.SourceUser != 0)
                {
                    // The acknowledgement echoes source user, source id and token so the sender's
                    // outbox can match it.
                    var k = new ZPackage(); k.Write(w.SourceUser); k.Write(w.SourceId); k.Write(w.Token);
                    registered.InvokeRoutedRPC(sender, AckRpc, k);
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Craft work event rejected: " + e.Message); }
        });
        registered.Register<ZPackage>(AckRpc, (long sender, ZPackage pkg) =>
        {
            try { CraftWorkOutbox.Ack(pkg.ReadLong(), pkg.ReadUInt(), pkg.ReadString(), sender); }
            catch (Exception e) { Plugin.Log?.LogWarning("Craft receipt rejected: " + e.Message); }
        });
    }

    // Local work is received directly; another player's work is sent to the owner of that player's ZDO.
    public static void Give(Player player, CraftWork work)
    {
        if (player == null || work.Amount <= 0) return;
        // Local work skips the network, and the acknowledgement is issued at once with the local
        // player's ZDO owner as sender.
        if (player == Player.m_localPlayer) { if (CraftWorkRuntime.Receive(work) && work.SourceUser != 0) CraftWorkOutbox.Ack(work.SourceUser, work.SourceId, work.Token, player.m_nview.GetZDO().GetOwner()); return; }
        // Registers on demand so sending works even before Register has been called.
        Register();
        var v = player.m_nview;
        if (registered == null || v == null || !v.IsValid()) return;
        var pkg = new ZPackage();
        pkg.Write(work.Profession); pkg.Write(work.Action); pkg.Write(work.Subject); pkg.Write(work.Amount);
        pkg.Write(work.SourceUser); pkg.Write(work.SourceId); pkg.Write(work.Token ?? ""); pkg.Write(work.Object ?? ""); pkg.Write(work.Station);
        // Facts are sorted before joining, so the same set always gives the same string.
        pkg.Write(string.Join(",", work.Facts.OrderBy(x => x)));
        registered.InvokeRoutedRPC(v.GetZDO().GetOwner(), Rpc, pkg);
    }
    /// <summary>
    /// Gives to the first loaded player with that id; with no match nothing is sent.
    /// </summary>
    public static void Give(long owner, CraftWork work) { foreach (var p in Player.GetAllPlayers()) if (p.GetPlayerID() == owner) { Give(p, work); return; } }

    public static string Id(Component c) => (c?.GetComponent<ZNetView>() is { } v && v.IsValid() ? v.GetZDO().m_uid.ToString() : "");

    // A point counts as near water when it is not far above sea level and the terrain there or within 30 m lies below it.
    public static bool NearWater(Vector3 at)
    {
        var world = WorldGenerator.instance;
        if (world == null || ZoneSystem.instance == null) return false;
        var water = ZoneSystem.instance.m_waterLevel;
        // With water level 30, a point at y 43 is above 42 and never counts as near water.
        if (at.y > water + 12f) return false;
        if (world.GetHeight(at.x, at.z) < water) return true;
        // Samples 8 directions at 10, 20 and 30 m, 24 points in all, and stops at the first one
        // below water.
        for (var radius = 10; radius <= 30; radius += 10)
            for (var i = 0; i < 8; i++)
            {
                var angle = i * Mathf.PI / 4f;
                if (world.GetHeight(at.x + Mathf.Cos(angle) * radius, at.z + Mathf.Sin(angle) * radius) < water) return true;
            }
        return false;
    }

    // Player facts are gathered once per frame and player and reused for every work of that frame.
    public static void ActorFacts(CraftWork e, Player p, Vector3? at = null)
    {
        // The actor mark turns repeat calls on the same work into no-ops.
        if (p == null || e.Facts.Contains(ActorMark)) return;
        e.Facts.Add(ActorMark);
        // The cache is rebuilt when the frame or the player changes. A scratch CraftWork collects
        // facts from the world adapters plus the ship, torch, light and height checks.
        if (factsFrame != Time.frameCount || !ReferenceEquals(factsOf, p))
        {
            factsFrame = Time.frameCount;
            factsOf = p;
            facts.Clear();
            var specific = new CraftWork("", "", "");
            CraftQuestWorldAdapters.Facts(specific, p);
            var boat = p.GetStandingOnShip() != null || p.IsAttachedToShip();
            specific.Facts.Add(boat ? "on-ship" : "shore");
            if (p.GetCurrentWeapon()?.m_shared.m_name == "$item_torch") specific.Facts.Add("torch");
            // dark is set when none of the player's child lights is enabled with positive
            // intensity.
            if (!p.GetComponentsInChildren<Light>().Any(l => l.enabled && l.intensity > 0f)) specific.Facts.Add("dark");
            factsNearWater = NearWater(p.transform.position);
            // Positions above 3000 m count as dungeon.
            if (p.transform.position.y > 3000f) specific.Facts.Add("dungeon"); else specific.Facts.Add("surface");
            facts.AddRange(specific.Facts);
        }
        foreach (var f in facts) e.Facts.Add(f);
        // coast uses the cached result for the player's position or, when a position is given, a
        // fresh test at that point.
        if (factsNearWater || (at is { } d && NearWater(d)))
            e.Facts.Add("coast");
    }
    static int factsFrame = -1;
    static Player factsOf;
    static bool factsNearWater;
    static readonly List<string> facts = new List<string>();

    public static Vector3? At(CraftWork e)
    {
        // Expects at:x:y:z as Context writes it; any other shape or an unparsable number returns
        // null.
        var p = e.Facts.FirstOrDefault(f => f.StartsWith("at:"))?.Split(':');
        if (p != null && p.Length == 4 && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) && float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            return new Vector3(x, y, z);
        return null;
    }

    // Work on the same object in the same frame of this session shares a group fact.
    static readonly string session = Guid.NewGuid().ToString("N");
    public static CraftWork Context(Player p, string profession, string action, string subject, int count = 1, Component obj = null)
    {
        var e = new CraftWork(profession, action, subject, count) { Object = Id(obj) };
        if (ZNet.instance != null) e.Facts.Add("time:" + ZNet.instance.GetTimeSeconds().ToString("R", CultureInfo.InvariantCulture));
        if (obj != null)
        {
            // Works with the same session, frame and object share one group fact, so several works
            // from one action can be recognized together.
            e.Facts.Add("group:" + session + ":" + Time.frameCount + ":" + e.Object);
            // The object's position is kept as an `at` fact.
            var at = obj.transform.position;
            var culture = CultureInfo.InvariantCulture;
            e.Facts.Add("at:" + at.x.ToString("R", culture) + ":" + at.y.ToString("R", culture) + ":" + at.z.ToString("R", culture));
        }
        if (EnvMan.instance != null)
        {
            if (EnvMan.IsNight()) e.Facts.Add("night");
            if (EnvMan.IsWet()) e.Facts.Add("rain");
        }
        // Actor facts are added only for the local player, and the object's position feeds the
        // coast test.
        if (p != null && p == Player.m_localPlayer) ActorFacts(e, p, obj != null ? (Vector3?)obj.transform.position : null);
        return e;
    }
}
