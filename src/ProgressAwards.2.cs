using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace PassiveTree;

// Who is credited with a new achievement. Each kind of source has its own recipient
// setting, and the setting says WHO is eligible (0 = the player who did it, 1 = players
// within fifty metres, 2 = everyone online). Bosses, dungeons, monoliths and runestones
// each get their own answer rather than a shared one.
internal static class ProgressAwards
{
    internal enum Source { Boss, Dungeon, Monolith, Runestone }

    internal static ConfigEntry<int> Boss, Dungeon, Monolith, Runestone;

    internal static void Bind(ConfigFile config)
    {
        Boss = BindOne(config, "Boss reward recipients");
        Dungeon = BindOne(config, "Dungeon reward recipients");
        Monolith = BindOne(config, "Monolith reward recipients");
        Runestone = BindOne(config, "Runestone reward recipients");
    }

    static ConfigEntry<int> BindOne(ConfigFile config, string key)
        => RuntimeSettings.Bind(config, "1. Balance", key, 2,
            new ConfigDescription(
                "Who receives a new achievement: 0 = the acting character, 1 = players within 50 metres, 2 = everyone currently online. Saved on each character; never inherited on joining a world.",
                new AcceptableValueRange<int>(0, 2)));

    internal static int Mode(Source source) => Mathf.Clamp(source switch
    {
        Source.Monolith => Monolith?.Value ?? 2,
        Source.Dungeon => Dungeon?.Value ?? 2,
        Source.Boss => Boss?.Value ?? 2,
        _ => Runestone?.Value ?? 2
    }, 0, 2);

    const string RequestRpc = "PoV_ProgressRequest", GrantRpc = "PoV_ProgressGrant";
    // One registration per RPC manager. Standalone/direct-connect keeps the same manager
    // across hosting restarts; a dedicated client can leave and rejoin.
    static ZRoutedRpc registered;
    internal static bool TestAsClient;
    internal static bool? TestServerMod;
    static bool Server => ZNet.instance == null || ZNet.instance.IsServer();
    static long World => ZNet.instance ? ZNet.instance.GetWorldUID() : 0;

    internal static bool Eligible(int mode, Vector3 eventPosition, Vector3 playerPosition,
        long actor, long actorSession, long player, long session)
        => mode == 2 || (mode == 1
            ? (eventPosition - playerPosition).sqrMagnitude <= 50f * 50f
            : actor != 0 ? actor == player : actorSession != 0 && actorSession == session);

    static bool Classify(string key, out Source source)
    {
        source = Source.Dungeon;
        if (Dungeons.PaysPoints(key) || Dungeons.KindKey(key)) return true;
        if (Monoliths.PaysPoints(key)) { source = Source.Monolith; return true; }
        if (Runestones.PaysPoints(key)) { source = Source.Runestone; return true; }
        source = Source.Boss;
        foreach (var boss in Dungeons.BossKeys)
            if (key == boss || key == BossPhases.FinalKey(boss)) return true;
        return false;
    }

    // A locally earned non-boss achievement is shared through the same authority and uses
    // the same source's mode; the request supplies the acting character.
    internal static bool Share(string key, string value)
    {
        if (!Classify(key, out var source) || source == Source.Boss) return false;
        var player = Player.m_localPlayer;
        if (!player) return false;
        Send(source, key, value, player.transform.position, player.GetPlayerID(), ZDOMan.GetSessionID());
        return true;
    }

    static ZPackage Pack(Source source, string key, string value, Vector3 at, long actor, long session, int mode = -1)
    {
        var package = new ZPackage();
        package.Write(World); package.Write((int)source); package.Write(key);
        package.Write(value ?? ""); package.Write(at); package.Write(actor); package.Write(session);
        package.Write(mode);
        return package;
    }

    static bool Read(ZPackage pkg, out Source source, out string key, out string value,
        out Vector3 at, out long actor, out long session, out int mode)
    {
        var world = pkg.ReadLong();
        source = (Source)pkg.ReadInt();
        key = pkg.ReadString();
        value = pkg.ReadString();
        at = pkg.ReadVector3();
        actor = pkg.ReadLong();
        session = pkg.ReadLong();
        mode = pkg.ReadInt();
        return world == World && key.Length <= 128 && value.Length <= 128
            && key.IndexOfAny(new[] { ',', ' ', '\n', '\r' }) < 0
            && value.IndexOfAny(new[] { ',', '\n', '\r' }) < 0
            && !float.IsNaN(at.sqrMagnitude) && !float.IsInfinity(at.sqrMagnitude) && Classify(key, out var known) && known == source;
    }

    static void Send(Source source, string key, string value, Vector3 at, long actor, long session)
    {
        Register();
        if (Server && !TestAsClient) { Grant(source, key, value, at, actor, session); return; }
        if (!TestAsClient) ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RequestRpc,
            Pack(source, key, value, at, actor, session));
        var serverMod = TestServerMod ?? ConfigSync.ServerModPresent;
        if (!serverMod) Apply(source, key, value, at, actor, session, 0);
    }

    static void Grant(Source source, string key, string value, Vector3 at, long actor, long session)
    {
        var mode = Mode(source);
        Apply(source, key, value, at, actor, session, mode);
        ZRoutedRpc.instance?.InvokeRoutedRPC(0, GrantRpc, Pack(source, key, value, at, actor, session, mode));
    }

    static void Apply(Source source, string key, string value, Vector3 at, long actor, long session, int mode)
    {
        var player = Player.m_localPlayer;
        if (!player || !Eligible(mode, at, player.transform.position, actor, session, player.GetPlayerID(), ZDOMan.GetSessionID())) return;
        if (source == Source.Boss) Dungeons.RecordBoss(player, key); else WorldKeys.ApplyPersonalAward(key, value);
        Progress.Current?.AfterChange();
    }

    internal static void Register()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null || registered == rpc) return;
        registered = rpc;
        rpc.Register<ZPackage>(RequestRpc, (sender, pkg) =>
        {
            if (!Server || ZNet.instance == null || ZNet.instance.GetPeer(sender) == null) return;
            try { if (Read(pkg, out var source, out var key, out var value, out var at, out var actor, out var session, out _)) Grant(source, key, value, at, actor, session); }
            catch (Exception e) { Guard.Report("progress request", e); }
        });
        rpc.Register<ZPackage>(GrantRpc, (sender, pkg) =>
        {
            if (Server || !EnemyDifficulty.TrustedSender(sender, rpc.GetServerPeerID())) return;
            try { if (Read(pkg, out var source, out var key, out var value, out var at, out var actor, out var session, out var mode) && mode is >= 0 and <= 2) Apply(source, key, value, at, actor, session, mode); }
            catch (Exception e) { Guard.Report("progress award", e); }
        });
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class BossDeath
    {
        static void Prefix(Character __instance)
        {
            var character = __instance;
            if (!character || !character.IsBoss() || !character.m_nview || !character.m_nview.IsValid()
                || !character.m_nview.IsOwner() || BossPhases.Intermediate(character)) return;
            var key = (character.m_defeatSetGlobalKey ?? "").ToLowerInvariant();
            if (!Classify(key, out var source) || source != Source.Boss) return;
            var killer = character.m_lastHit?.GetAttacker();
            var credited = KillCredit.OfKill(character);
            if (!credited && killer) credited = killer.GetComponent<MinionLife>()?.Keeper;
            long actorSession = credited && credited.m_nview && credited.m_nview.IsValid() ? credited.m_nview.GetZDO().GetOwner() : 0;
            if (actorSession == 0 && character.m_lastHit != null) actorSession = character.m_lastHit.m_attacker.UserID;
            Send(source, key, "", character.transform.position, credited ? credited.GetPlayerID() : 0, actorSession);
        }
    }
}
