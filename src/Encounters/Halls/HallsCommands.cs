/*
 * Adds the pt_halls console command and the three routed rpcs behind it. Listing and local marking
 * run on the client from HallsGate.KnownSites and Pins. Respawn and mark all are sent as a text
 * line over AdminRpc to the server peer, which checks the sender in CanAdmin, runs Admin and
 * returns the reply over SayRpc to the caller's console and log. Mark all sends MarkRpc to every
 * peer, where MarkMine pins the sites and shows a top-left message. A static flag guards
 * registration so the handlers go on once per world; Game.Start clears it, and the console command
 * also registers before sending.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters;

namespace PassiveTree.Encounters.Halls;

/// <summary>Console commands. "pt_halls" lists the Halls of Oaths entrances
/// of the world we are in; "pt_halls mark" adds them to the local map;
/// "pt_halls respawn" asks the server to respawn the entrances;
/// "pt_halls mark all" makes every connected player mark them.
/// The server checks the caller itself: only its own routed rpc and only a
/// peer listed as admin get served; everything else is answered, not
/// executed.</summary>
public static class HallsCommands
{
    private const string AdminRpc = "PoV_HallsAdmin";
    private const string SayRpc = "PoV_HallsSay";
    private const string MarkRpc = "PoV_HallsMarkAll";
    private const string Usage = "pt_halls [list] | mark | mark all | respawn";
    /// <summary>
    /// Set once the handlers are on the current ZRoutedRpc and cleared at each Game.Start, so a new
    /// world's rpc instance gets them again.
    /// </summary>
    private static bool registered;

    /// Registered at Game.Start once our routes can be this world's.
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    private static class OnGame { private static void Postfix() {
        // The flag must be cleared first; otherwise a later world in the same session would keep
        // the old flag and never register.
        registered = false; Register(); } }

    private static void Register()
    {
        // Does nothing while no routed rpc exists or once registered; the console path calls this
        // again later.
        if (ZRoutedRpc.instance is not { } rpc || registered) return;
        registered = true;
        rpc.Register<string>(AdminRpc, (_, line) =>
        {
            // Only the server acts on admin lines; a client that receives one drops it without a
            // reply.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string reply;
            // The handler's first parameter, named _, is the sender's peer id; it is both checked
            // here and used as the reply target.
            if (!CanAdmin(sender: _)) reply =
                "only the server's admin can do this";
            else
            {
                // An exception from the server action becomes an error reply, so the caller still
                // hears back.
                try { reply = Admin(line); }
                catch (System.Exception e) { reply = "error: " + e.Message; }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(_, SayRpc, reply);
        });
        rpc.Register<string>(SayRpc, (_, text) =>
        {
            // The reply is printed to the console if one exists and is also logged, so it is kept
            // even without a console.
            Console.instance?.Print(text);
            Plugin.Log?.LogInfo("[Чертоги] " + text);
        });
        rpc.Register(MarkRpc, _ =>
        {
            // Runs on each client that receives the broadcast and marks for that client's own
            // local player only.
            int n = MarkMine();
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                string.Format(L.Id("enc.halls.mark-all", "The server marked every {0} on your map ({1} new)"),
                    HallsDefs.Name, n));
        });
    }

    private static bool CanAdmin(long sender)
    {
        ZNet net = ZNet.instance;
        if (net == null || !net.IsServer()) return false;
        // The server's own routed id passes without the admin list, so a host typing the command
        // is served.
        if (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id) return true;
        ZNetPeer peer = net.GetPeer(sender);
        // Any other peer passes only if its socket's host name is on the admin list; an unknown
        // peer or a peer without a socket is refused.
        return peer?.m_socket != null && net.IsAdmin(peer.m_socket.GetHostName());
    }

    private static string Admin(string line)
    {
        // A null line is treated as empty and falls to Usage; matching is exact after trimming, so
        // "mark  all" with two spaces is not recognised.
        switch ((line ?? "").Trim())
        {
            case "respawn":
                return HallsGate.ServerRespawn();
            case "mark all":
                // Target 0 reaches every peer; the reply only confirms that the broadcast went
                // out, not how many players marked.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, MarkRpc);
                return "every player online gets every Halls entrance on the map";
            default:
                return Usage;
        }
    }

    internal static int MarkMine()
    {
        if (Player.m_localPlayer == null) return 0;
        int n = 0;
        foreach (HallsGate.EntranceSite s in HallsGate.KnownSites())
        {
            // Sites that are already pinned are skipped, so marking again adds no duplicates.
            if (Pins.Has(s.Key, out _)) continue;
            Pins.Note(Pins.Kind.Halls, s.Key, s.Pos, float.MaxValue,
                HallsGate.PinLabel(Player.m_localPlayer, s.Level),
                false, false, HallsGate.PinOver(Player.m_localPlayer, s.Level));
            // A site counts only if its pin exists after Note, so a note that made no pin adds
            // nothing to n.
            if (Pins.Has(s.Key, out _)) n++;
        }
        return n;
    }

    private static string List()
    {
        List<HallsGate.EntranceSite> sites = HallsGate.KnownSites();
        // With no sites, WorldKeys.Synced picks the message: after sync the host sent none, before
        // sync the keys may simply not have arrived.
        if (sites.Count == 0) return WorldKeys.Synced
            ? "this world has no Halls of Oaths entrances known to this client - " +
              "the host may run an older Path of Selnotix"
            : "the world's keys have not arrived from the host yet: no " +
              "Halls entrances known (the host may run an older Path of Selnotix or none)";
        Player lp = Player.m_localPlayer;
        // Without a local player, distances are measured from the world origin.
        Vector3 mine = lp != null
            ? lp.transform.position : Vector3.zero;
        StringBuilder sb = new();
        sb.Append(sites.Count).Append(" Halls of Oaths entrances: ")
          .Append(string.Join(", ", sites.GroupBy(s => s.Biome)
              .Select(g => g.Key + " " + g.Count())));
        // Entries are sorted by the biome's enum value, then nearest first on the XZ plane,
        // ignoring height.
        foreach (HallsGate.EntranceSite s in sites
            .OrderBy(s => (int)s.Biome).ThenBy(s => Utils.DistanceXZ(s.Pos, mine)))
        {
            sb.Append("\n ").Append(s.Biome).Append("  ")
              .Append(s.Exact ? "at " : "near ")
              .Append(s.Pos.x.ToString("F0")).Append(", ")
              .Append(s.Pos.z.ToString("F0"))
              .Append("  lvl ").Append(s.Level).Append("  ")
              .Append(Utils.DistanceXZ(s.Pos, mine).ToString("F0")).Append(" m away")
              .Append(s.Exact ? "" : "  (land not visited yet)")
              .Append(Pins.Has(s.Key, out _) ? "  on your map" : "");
        }
        return sb.ToString();
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class Commands
    {
        /// <summary>
        /// Later InitTerminal calls return at once, so the command is created only once.
        /// </summary>
        private static bool added;
        private static void Postfix()
        {
            if (added) return;
            added = true;
            new Terminal.ConsoleCommand("pt_halls",
                "[list] | mark | mark all | respawn - " +
                "Halls of Oaths entrances of this world", args =>
            {
                // Args[0] is the command name and the rest are joined with single spaces, so
                // "pt_halls mark all" gives "mark all"; with no arguments the subcommand is list.
                string sub = (args.Length > 1
                    ? string.Join(" ", args.Args, 1, args.Length - 1) : "list").Trim();
                if (sub == "list") { args.Context?.AddString(List()); return; }
                if (sub == "mark")
                {
                    if (Player.m_localPlayer == null) { args.Context?.AddString("no player"); return; }
                    int n = MarkMine();
                    args.Context?.AddString(string.Format(
                        "{0} new Halls entrance marks on your map ({1} known)", n,
                        HallsGate.KnownSites().Count));
                    return;
                }
                // Only the two server actions are forwarded; any other text gets Usage locally
                // without touching the network.
                if (sub != "respawn" && sub != "mark all")
                { args.Context?.AddString(Usage); return; }

                /// Everything but "list"/"mark" is server authority, asked of
                /// the host over our own rpc route.
                Register();
                if (ZRoutedRpc.instance is not { } rpc)
                { args.Context?.AddString("not in a world"); return; }
                // The answer comes back asynchronously over SayRpc, so the console shows nothing
                // from the server until then.
                rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), AdminRpc, sub);
            });
        }
    }
}
