/*
 * Routes shared progress awards through the host. A boss death seen on the owning client, or a
 * dungeon, monolith or runestone key shared by the local player, is either granted at once when
 * running as the server or sent to it as a request RPC. The server checks the package again, picks
 * the recipient mode from its own config, applies the award locally and broadcasts a grant that
 * each client tests against its own player with Eligible. Pack and Read must keep the same field
 * order. Register must run before either RPC is sent or received, and Send calls it every time.
 */
using BepInEx.Configuration;
using System;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // The host decides who a shared achievement belongs to. A client can
    // invoke only a request: the server chooses the recipient set from the
    // recorded actor and grants on that identity.
    internal static partial class ProgressAwards
    {
        /// <summary>
        /// Each source has its own recipient setting. Classify maps a key to one of these, and Read
        /// rejects a package whose declared source disagrees with that mapping.
        /// </summary>
        internal enum Source { Boss, Dungeon, Monolith, Runestone }
        /// <summary>
        /// These stay null until Bind runs, and Mode treats a null entry as 2.
        /// </summary>
        internal static ConfigEntry<int> Boss, Dungeon, Monolith, Runestone;
        private const string RequestRpc = "PoV_ProgressRequest";
        private const string GrantRpc = "PoV_ProgressGrant";
        /// <summary>
        /// Holds the routed RPC instance the handlers were last registered on. A new instance fails
        /// the equality check in Register and gets fresh handlers.
        /// </summary>
        private static ZRoutedRpc registered;
        // harness: exercise reception without a network and the authority
        // decision with a chosen ServerMod state
        internal static bool TestAsClient;
        internal static bool? TestServerMod;

        internal static void Bind(ConfigFile config)
        {
            Boss = BindOne(config, "Boss reward recipients");
            Dungeon = BindOne(config, "Dungeon reward recipients");
            Monolith = BindOne(config, "Monolith reward recipients");
            Runestone = BindOne(config, "Runestone reward recipients");
        }

        // The default is everyone online.
        private static ConfigEntry<int> BindOne(ConfigFile config, string key)
            => RuntimeSettings.Bind(config, "1. Balance", key, 2,
                new ConfigDescription(
                    "Who receives a new achievement: 0 = the acting character, 1 = " +
                    "players within 50 metres, 2 = everyone currently online. Saved on " +
                    "each character; never inherited on joining a world.",
                    new AcceptableValueRange<int>(0, 2)));

        /// <summary>
        /// A stored value outside the range is clamped, so 5 becomes 2 and -1 becomes 0.
        /// </summary>
        internal static int Mode(Source source)
        {
            var entry = source == Source.Monolith ? Monolith
                : source == Source.Dungeon ? Dungeon
                : source == Source.Boss ? Boss : Runestone;
            return Mathf.Clamp(entry != null ? entry.Value : 2, 0, 2);
        }

        /// <summary>
        /// With no network object the code acts as the host.
        /// </summary>
        private static bool Server => ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>
        /// Mode 1 compares squared distance with 2500, so a player 40 m away (1600) qualifies and
        /// one 51 m away (2601) does not. Mode 0 matches on player ID when the actor is known,
        /// otherwise on a nonzero session, so two zero sessions never match.
        /// </summary>
        internal static bool Eligible(int mode, Vector3 eventPosition,
            Vector3 playerPosition, long actor, long actorSession, long player,
            long session)
        {
            if (mode == 2) return true;
            if (mode == 1) return (eventPosition - playerPosition).sqrMagnitude <= 50f * 50f;
            return actor != 0 ? actor == player : actorSession != 0 && actorSession == session;
        }

        // Packages carry the sender's world and are dropped in any other.
        private static long World => ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;

        /// <summary>
        /// Dungeon keys are tested first, then monolith and runestone keys. Only if all of these
        /// fail is the key compared with each boss key and its final-phase key. The out value is
        /// Boss whenever false is returned, so callers check the result first.
        /// </summary>
        private static bool Classify(string key, out Source source)
        {
            source = Source.Dungeon;
            if (Dungeons.PaysPoints(key) || Dungeons.KindKey(key)) return true;
            if (Monoliths.PaysPoints(key)) { source = Source.Monolith; return true; }
            if (Runestones.PaysPoints(key)) { source = Source.Runestone; return true; }
            source = Source.Boss;
            foreach (string boss in Dungeons.BossKeys)
                if (key == boss || key == BossPhases.FinalKey(boss)) return true;
            return false;
        }

        /// <summary>
        /// Boss keys return false here because boss awards are sent only from the BossDeath patch.
        /// False is also returned when there is no local player.
        /// </summary>
        internal static bool Share(string key, string value)
        {
            Source source;
            if (!Classify(key, out source) || source == Source.Boss) return false;
            Player local = Player.m_localPlayer;
            if (local == null) return false;
            Send(source, key, value, local.transform.position, local.GetPlayerID(), ZDOMan.GetSessionID());
            return true;
        }

        /// <summary>
        /// In a request, mode stays -1 because the server chooses it, while a grant carries the
        /// chosen 0 to 2. A null value is written as an empty string, so Read always gets a string.
        /// </summary>
        private static ZPackage Pack(
            Source source, string key, string value, Vector3 at, long actor,
            long session, int mode = -1)
        {
            var pkg = new ZPackage();
            pkg.Write(World);
            pkg.Write((int)source);
            pkg.Write(key);
            pkg.Write(value ?? "");
            pkg.Write(at);
            pkg.Write(actor);
            pkg.Write(session);
            pkg.Write(mode);
            return pkg;
        }

        private static bool Read(
            ZPackage pkg, out Source source, out string key, out string value,
            out Vector3 at, out long actor, out long session, out int mode)
        {
            long world = pkg.ReadLong();
            source = (Source)pkg.ReadInt();
            key = pkg.ReadString();
            value = pkg.ReadString();
            at = pkg.ReadVector3();
            actor = pkg.ReadLong();
            session = pkg.ReadLong();
            mode = pkg.ReadInt();
            Source classified;
            // Every field is read before any check, so the stream is consumed in Pack order. The
            // key may not contain a comma, space or line break, and the value may not contain a
            // comma or line break; both are capped at 128 characters. A NaN or infinite position,
            // or a key whose source differs from the declared one, is also rejected.
            return world == World && key.Length <= 128 && value.Length <= 128
                && key.IndexOfAny(new char[] { ',', ' ', '\n', '\r' }) < 0
                && value.IndexOfAny(new char[] { ',', '\n', '\r' }) < 0
                && !float.IsNaN(at.sqrMagnitude) && !float.IsInfinity(at.sqrMagnitude)
                && Classify(key, out classified) && classified == source;
        }

        private static void Send(
            Source source, string key, string value, Vector3 at, long actor, long session)
        {
            Register();
            // The host grants at once, while a client sends a request to the server peer.
            if (Server && !TestAsClient)
            {
                Grant(source, key, value, at, actor, session);
                return;
            }
            if (!TestAsClient && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    ZRoutedRpc.instance.GetServerPeerID(), RequestRpc,
                    Pack(source, key, value, at, actor, session));
            // When the host runs no mod, nothing answers the request. The client then applies the
            // award to itself with mode 0, the actor only.
            if (!TestServerMod ?? !ConfigSync.ServerModPresent)
                Apply(source, key, value, at, actor, session, 0); // old-host fallback
        }

        /// <summary>
        /// Applies a boss award to the local player alone, without going through the network.
        /// </summary>
        internal static void TestBossReward(string key, Vector3 at)
        {
            Player player = Player.m_localPlayer;
            if (player != null)
                Apply(Source.Boss, key, "", at, player.GetPlayerID(), ZDOMan.GetSessionID(), 0);
        }

        private static void Grant(
            Source source, string key, string value, Vector3 at,
            long actor, long session)
        {
            // The mode always comes from the host's config, never from the package.
            int mode = Mode(source);
            Apply(source, key, value, at, actor, session, mode);
            // The grant handler returns at once on the server, so the host is not awarded twice;
            // its own award comes from the Apply call above.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    ZRoutedRpc.Everybody, GrantRpc,
                    Pack(source, key, value, at, actor, session, mode));
        }

        private static void Apply(
            Source source, string key, string value, Vector3 at, long actor,
            long session, int mode)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Eligible(
                mode, at, player.transform.position, actor, session,
                player.GetPlayerID(), ZDOMan.GetSessionID())) return;
            // An error while revealing the boss's halls is reported and swallowed, so AfterChange
            // still runs.
            if (source == Source.Boss)
            {
                Dungeons.RecordBoss(player, key);
                try { Encounters.Halls.HallsVegvisir.RevealKill(key, at); }
                catch (Exception ex) { Guard.Report("halls of a boss", ex); }
            }
            else WorldKeys.ApplyPersonalAward(key, value);
            Progress.Current?.AfterChange();
        }

        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Registering again on the same instance is skipped.
            if (rpc == null || registered == rpc) return;
            registered = rpc;
            rpc.Register<ZPackage>(RequestRpc, (long sender, ZPackage pkg) =>
            {
                // Requests are handled only on the server and only from a peer it knows.
                if (!Server || ZNet.instance == null) return;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null) return;
                try
                {
                    Source source;
                    string key, value;
                    Vector3 at;
                    long actor, session;
                    int ignored;
                    // The requesting peer is the actor: its session and its
                    // reference position stand in for what the package claims.
                    if (Read(pkg, out source, out key, out value, out at,
                        out actor, out session, out ignored))
                        Grant(source, key, value, peer.m_refPos, 0L, sender);
                }
                catch (Exception ex) { Guard.Report("progress request", ex); }
            });
            rpc.Register<ZPackage>(GrantRpc, (long sender, ZPackage pkg) =>
            {
                // The host ignores grants, and a client drops any grant whose sender TrustedSender
                // rejects given the server's peer ID.
                if (Server || !EnemyDifficulty.TrustedSender(sender, rpc.GetServerPeerID())) return;
                try
                {
                    Source source;
                    string key, value;
                    Vector3 at;
                    long actor, session;
                    int mode;
                    // A grant must carry a mode from 0 to 2, so a request package with -1 is
                    // refused here.
                    if (Read(pkg, out source, out key, out value, out at,
                        out actor, out session, out mode) && mode >= 0 && mode <= 2)
                        Apply(source, key, value, at, actor, session, mode);
                }
                catch (Exception ex) { Guard.Report("progress award", ex); }
            });
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class BossDeath
        {
            private static void Prefix(Character __instance)
            {
                Character enemy = __instance;
                // Only the instance that owns the boss reports its death, so one award is sent per
                // kill. Intermediate phases of a multi-phase boss are skipped.
                if (enemy == null || !enemy.IsBoss() || enemy.m_nview == null
                    || !enemy.m_nview.IsValid() || !enemy.m_nview.IsOwner()
                    || BossPhases.Intermediate(enemy)) return;
                string key = (enemy.m_defeatSetGlobalKey ?? "").ToLowerInvariant();
                Source source;
                if (!Classify(key, out source) || source != Source.Boss) return;
                // Credit goes to the player from KillCredit, or else to a minion's keeper when the
                // last attacker is a minion.
                Character attacker = enemy.m_lastHit != null ? enemy.m_lastHit.GetAttacker() : null;
                Player player = KillCredit.OfKill(enemy);
                if (player == null && attacker != null)
                    player = attacker.GetComponent<MinionLife>()?.Keeper;
                long actorSession = player != null && player.m_nview != null && player.m_nview.IsValid()
                    ? player.m_nview.GetZDO().GetOwner() : 0L;
                // When no player session is known, the user part of the last hit's attacker ID
                // stands in as the session.
                if (actorSession == 0L && enemy.m_lastHit != null) actorSession = enemy.m_lastHit.m_attacker.UserID;
                Send(
                    source, key, "", enemy.transform.position,
                    player != null ? player.GetPlayerID() : 0L, actorSession);
            }
        }
    }
}
