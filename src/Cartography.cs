using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

// The Cartography node works the map. When it is chosen, standing beside another player who also has it
// trades maps both ways: the lands you have each seen, and the pins you each pinned.
//
// The trade is a free pooling of knowledge, with nothing spent and nothing lost. Only somebody who has
// actually picked the node sends a map.
//
// The whole exchange happens in one routed RPC: both sides reply with their merged map the first time
// they are asked, and remember who they already sent one to for a while, which is what stops a pair
// from answering each other forever.
//
// Pins travel as data. The merge keeps our pin where another one lies within a metre of it.
public static class Cartography
{
    private const string Rpc = "PassiveTree_Map";

    // Who counts as within reach to swap with.
    private const float Radius = 20f;

    // How often the local player scans for somebody new in range.
    private const float Every = 2f;

    // Once we have sent a map to somebody, do not send again until this many seconds have passed.
    private const float Again = 180f;

    // A bound on what we will accept before touching it.
    private const int MaxPacked = 400000;
    private const int MaxRaw = 8388608;
    private const int MaxPins = 20000;
    private const int MaxZones = 64000;

    public static bool On => Progress.Current?.Stats?.Has(Stat.MapExchange) == true;

    /// <summary>
    /// Register only once per routed RPC instance; a new instance after reconnecting gets the
    /// handler again, while the same instance is skipped so the handler is not added twice.
    /// </summary>
    private static ZRoutedRpc registeredOn;
    /// <summary>
    /// Peer id to the time before which we send that peer nothing. Entries are pruned only once the
    /// table reaches 64.
    /// </summary>
    private static readonly Dictionary<long, float> quiet = new Dictionary<long, float>();
    private static float next;

    public static void Register()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null || ReferenceEquals(rpc, registeredOn)) return;
        rpc.Register<ZPackage>(Rpc, OnMap);
        registeredOn = rpc;
    }

    public static void Tick()
    {
        // The throttle advances before the node check, so a player without the node still scans at
        // most every two seconds.
        if (Time.time < next) return;
        next = Time.time + Every;
        if (!On) return;

        var me = Player.m_localPlayer;
        if (me == null || me.IsDead() || Minimap.instance == null) return;
        if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.GetPeers().Count == 0) return;

        // The packed map is built only when there is somebody nearby to send it to.
        byte[] mine = null;
        foreach (var p in Player.GetAllPlayers())
        {
            if (p == null || p == me || p.IsDead()) continue;
            // Squared distances are compared, so the limit is 20 × 20 = 400.
            if ((p.transform.position - me.transform.position).sqrMagnitude > Radius * Radius) continue;

            long peer = Owner(p);
            // A zero owner means the player's view is missing or invalid; our own id is skipped so
            // we never send to ourselves.
            if (peer == 0 || peer == ZRoutedRpc.instance.m_id) continue;
            if (quiet.TryGetValue(peer, out var until) && Time.time < until) continue;

            // The quiet time is set before the send, so a failed build below still holds this peer
            // off for 180 seconds.
            quiet[peer] = Time.time + Again;
            mine ??= Minimap.instance.GetSharedMapData(null);
            // If our own map cannot be built, no other peer can get one this tick either, so the
            // scan stops.
            if (mine == null) return;

            var pkg = Wrap(false, mine);
            if (pkg == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, Rpc, pkg);
        }

        Forget();
    }

    private static void OnMap(long sender, ZPackage pkg)
    {
        if (Player.m_localPlayer == null || Minimap.instance == null || pkg == null || ZRoutedRpc.instance == null) return;
        // Handler only runs for packages from another peer who is nearby.
        if (sender == ZRoutedRpc.instance.m_id) return;
        // The check allows 30 m rather than 20 m, so a sender who drifted a little after sending
        // is still accepted.
        if (!Near(sender)) return;

        // Read everything off first, in the order it was written, before allowing ourselves to reply.
        // Replying recurses into here with the other package.
        bool reply;
        byte[] theirs;
        string theirsZones = "";
        byte[] mine;
        bool learnedMap;
        try
        {
            reply = pkg.ReadBool();
            var packed = pkg.ReadByteArray();
            // The compressed size is checked before decompressing, so an oversized payload is
            // never expanded.
            if (packed == null || packed.Length == 0 || packed.Length > MaxPacked) return;

            // Decompress throws on a corrupt payload, and that throw would otherwise escape this handler.
            theirs = Utils.Decompress(packed);
        }
        catch { return; }

        // The zone string is optional: a sender that does not write it leaves nothing to read.
        try { theirsZones = pkg.ReadString() ?? ""; }
        catch { theirsZones = ""; }
        if (theirsZones.Length > MaxZones) theirsZones = "";

        // The raw bound is checked after decompressing as well, since a small packed array can
        // grow large.
        if (theirs == null || theirs.Length == 0 || theirs.Length > MaxRaw) return;

        try { QuickMark.Import(theirs); }
        catch { /* a map we cannot read here still goes through the merge below */ }
        // Union returns null when either map is unreadable or their explored grids differ in size;
        // then nothing is applied and no reply is sent.
        mine = Union(Minimap.instance.GetSharedMapData(null), theirs);
        if (mine == null) return;

        learnedMap = Minimap.instance.AddSharedMapData(mine);
        int learned = 0;

        // Only a first send is answered. The answer is marked as a reply, so receiving it never
        // triggers another one.
        if (!reply)
        {
            // The sender goes quiet here too, so our own scan does not send them a second map
            // right after this answer.
            quiet[sender] = Time.time + Again;
            var answer = Wrap(true, mine);
            if (answer != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, Rpc, answer);
        }

        if (learnedMap || learned > 0) Say(sender, learned);
    }

    private static ZPackage Wrap(bool reply, byte[] data)
    {
        var packed = Utils.Compress(data);
        if (packed == null || packed.Length > MaxPacked)
        {
            Plugin.Log.LogWarning($"карта не влезла в пакет: {packed?.Length ?? 0} байт");
            return null;
        }

        var pkg = new ZPackage();
        pkg.Write(reply);
        pkg.Write(packed);

        // The zone string travels beside the map, never inside it.
        var zones = "";
        // The zone string is always written, even when empty, so a reader on the other side finds
        // the field in place.
        pkg.Write(zones.Length > MaxZones ? "" : zones);
        return pkg;
    }

    private static void Say(long peer, int stones)
    {
        string who = null;
        foreach (var p in Player.GetAllPlayers())
        {
            if (p == null || p == Player.m_localPlayer) continue;
            if (Owner(p) != peer) continue;
            who = p.GetPlayerName();
            break;
        }

        var line = string.IsNullOrEmpty(who)
            ? L.Id("ui.cartography.you-exchanged-maps", "You exchanged maps")
            : string.Format(L.Id("ui.cartography.you-exchanged-maps-with", "You exchanged maps with {0}"), who);
        if (stones > 0) line += $" · {string.Format(L.Id("ui.cartography.rune-monoliths", "rune monoliths: {0}"), stones)}";
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, line);
    }

    private static long Owner(Player p)
    {
        var view = p != null ? p.m_nview : null;
        // A player whose view is missing or invalid has owner 0, which matches no peer.
        return view != null && view.IsValid() ? view.GetZDO().GetOwner() : 0;
    }

    private static bool Near(long peer)
    {
        var me = Player.m_localPlayer;
        if (me == null) return false;

        const float limit = Radius + 10f;
        foreach (var p in Player.GetAllPlayers())
        {
            if (p == null || p == me) continue;
            if (Owner(p) != peer) continue;
            if ((p.transform.position - me.transform.position).sqrMagnitude <= limit * limit) return true;
        }
        return false;
    }

    private static void Forget()
    {
        // Below 64 entries nothing is pruned; expired entries are harmless because the expiry is
        // checked where they are read.
        if (quiet.Count < 64) return;
        var stale = new List<long>();
        foreach (var kv in quiet) if (Time.time > kv.Value) stale.Add(kv.Key);
        foreach (var id in stale) quiet.Remove(id);
    }

    // ---- the merged map -------------------------------------------------------------------------

    private class Pin
    {
        public long Owner;
        public string Name;
        public Vector3 Pos;
        public int Type;
        public bool Checked;
        public string Author;
    }

    private class Sheet
    {
        public bool[] Explored;
        public List<Pin> Pins = new List<Pin>();

        // The encounters' pins, which ride along after ours.
        public List<Encounters.Pins.Shared> Tail = new List<Encounters.Pins.Shared>();
    }

    private static Sheet Read(byte[] data)
    {
        try
        {
            var pkg = new ZPackage(data);
            var version = pkg.ReadInt();
            // Only versions 2 and 3 are read; version 3 adds an author string after each pin.
            if (version < 2 || version > 3) return null;

            var n = pkg.ReadInt();
            if (n <= 0 || n > MaxRaw) return null;

            var sheet = new Sheet { Explored = new bool[n] };
            for (int i = 0; i < n; i++) sheet.Explored[i] = pkg.ReadBool();

            var count = pkg.ReadInt();
            if (count < 0 || count > MaxPins) return null;

            for (int i = 0; i < count; i++)
            {
                var pin = new Pin
                {
                    Owner = pkg.ReadLong(),
                    Name = pkg.ReadString(),
                    Pos = pkg.ReadVector3(),
                    Type = pkg.ReadInt(),
                    Checked = pkg.ReadBool(),
                };
                pin.Author = version >= 3 ? pkg.ReadString() : "";
                sheet.Pins.Add(pin);
            }

            // The encounter pins follow the plain pins, so they must be read last, in the same
            // order they are written.
            sheet.Tail = Encounters.Pins.ReadTail(pkg);
            return sheet;
        }
        catch (Exception) { return null; } // a corrupt map is worth discarding, not crashing over
    }

    private static byte[] Union(byte[] mine, byte[] theirs)
    {
        var a = Read(mine);
        var b = Read(theirs);
        // The explored grids are combined cell by cell, so they must have the same length.
        if (a == null || b == null || a.Explored.Length != b.Explored.Length) return null;

        var pkg = new ZPackage();
        pkg.Write(3);
        pkg.Write(a.Explored.Length);

        // A cell counts as explored if either map has it explored.
        for (int i = 0; i < a.Explored.Length; i++) pkg.Write(a.Explored[i] || b.Explored[i]);

        var pins = new List<Pin>(a.Pins);
        foreach (var pin in b.Pins)
        {
            bool clashes = false;
            foreach (var mineAtSpot in pins)
            {
                // A pin of theirs within 1 m of one already kept is dropped (squared distance
                // under 1). Theirs are also checked against those of theirs already added.
                if ((mineAtSpot.Pos - pin.Pos).sqrMagnitude >= 1f) continue;
                clashes = true;
                break;
            }
            if (!clashes) pins.Add(pin);
        }

        pkg.Write(pins.Count);
        foreach (var pin in pins)
        {
            pkg.Write(pin.Owner);
            pkg.Write(pin.Name ?? "");
            pkg.Write(pin.Pos);
            pkg.Write(pin.Type);
            pkg.Write(pin.Checked);
            pkg.Write(pin.Author ?? "");
        }

        var extra = Encounters.Pins.Merge(a.Tail, b.Tail);
        // The tail is written only when it has entries; Read passes what follows the pins to
        // ReadTail, which has to handle the tail being absent.
        if (extra.Count > 0) Encounters.Pins.WriteTail(pkg, extra);

        return pkg.GetArray();
    }
}
