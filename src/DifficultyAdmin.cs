using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Lets a server admin change the difficulty and world settings in the middle of a run.  A host can always do so locally,
    // while a client must be in the current server's adminlist.txt, which the server checks for every message it receives.
    public static class DifficultyAdmin
    {
        /// <summary>
        /// These names are the routed RPC channels; client and server must use the same strings, or
        /// the messages are never matched.
        /// </summary>
        private const string Ask = "PoV_DifficultyAsk";
        private const string State = "PoV_DifficultyState";
        private const string Pick = "PoV_DifficultyPick";
        private const string Change = "PoV_DifficultyChange";
        private const string Denied = "PoV_DifficultyDenied";
        private const string Role = "PoV_DifficultyRole";

        private static ZRoutedRpc registered;
        private static bool active;
        private static bool subscribed;
        /// <summary>
        /// Time of the next state request from a client; set to zero on Start so the first Update
        /// asks right away.
        /// </summary>
        private static float next;
        private static bool adminByServer;
        private static float nextOutgoing;
        /// <summary>
        /// A test hook: when set, queued edits go here instead of over the network.
        /// </summary>
        internal static Action<string> OutgoingSink;
        internal static int BroadcastsSent;
        private static readonly Dictionary<string, string> outgoing = new Dictionary<string, string>(StringComparer.Ordinal);

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Start
        {
            private static void Postfix()
            {
                active = true;
                Ready = false;
                adminByServer = false;
                next = 0f;
                Register();
                // The subscription is kept across worlds and added only once, so a second Start
                // never sends each change twice.
                if (!subscribed) { RuntimeSettings.Changed += Broadcast; subscribed = true; }
            }
        }

        [HarmonyPatch(typeof(Game), "Update")]
        private static class Poll
        {
            private static void Postfix()
            {
                if (!active) return;
                Register();
                if (!IsClient)
                {
                    // A host sends state but never asks for it.
                    Ready = true;    // a host owns its own state, so a stale truth from a previous world never applies to it
                    FlushBroadcast();
                    return;
                }
                FlushOutgoing();
                if (ZRoutedRpc.instance == null || Time.unscaledTime < next) return;
                // Two seconds while waiting for the first state, thirty once Ready.
                next = Time.unscaledTime + (Ready ? 30f : 2f);                   // re-pull periodically so a missed broadcast heals
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Ask, new object[] { "" });
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            private static void Prefix()
            {
                active = false;
                Ready = false;
                adminByServer = false;
                // Clearing the stored instance makes the next world's routed RPC register its
                // handlers afresh.
                registered = null;
                dirty = false;
                outgoing.Clear();
                // No difficulty state survives the world: a stale truth applied to the next joined game would reset the level
                // and message an admin who never asked, so the host half is cleared with the client half.
                RuntimeSettings.ClearDifficultyHost();
            }
        }

        // Whether this game knows the server's real state - false between scenes, and while a client waits for it.
        public static bool Ready { get; private set; }

        // Whether this game may edit the settings: the server, or a client that already knows the server's state.
        public static bool CanEdit
        {
            get
            {
                ZNet net = ZNet.instance;
                return net != null && (net.IsServer() || Ready);
            }
        }

        // Whether this player may send a change to the actual authority.  A host owns the session, while a client asks the
        // server whose adminlist.txt answers for the running world.
        public static bool IsAdmin
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null) return false;
                if (net.IsServer()) return true;
                if (adminByServer) return true;
                // A failure inside the game's admin check is treated as not admin.
                try { return net.LocalPlayerIsAdminOrHost(); } catch { return false; }
            }
        }

        public static bool IsClient
        {
            get { return ZNet.instance != null && !ZNet.instance.IsServer(); }
        }

        // Whether this cfg row (section/key) is a difficulty setting.
        public static bool IsDifficulty(string key)
        {
            // Keys are "section/key"; every row in the enemy difficulty section counts, plus the
            // creature density row alone.
            return key.StartsWith("7. Enemy difficulty/", StringComparison.Ordinal)
                || key == "8. World creatures/Creature density";
        }

        // Picks a preset from the menu, which only ever carries one.
        public static bool Select(int value)
        {
            // Preset values run 0 to 5; out-of-range values and a missing preset entry are refused
            // before anything is sent.
            if (value < 0 || value > DifficultyPreset.AbsoluteEvil || !CanEdit || DifficultyPreset.Chosen == null) return false;
            if (IsClient)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Pick, new object[] { value });
            else
                Apply(value);
            return true;
        }

        // Applies a decision that has already been made, on the host's own copy and anyone who joins later.
        private static void Apply(int value)
        {
            // Switching to preset mode comes before the value is written so the preset, not custom
            // values, governs what Lay spreads out.
            EnemyDifficulty.UsePreset();
            DifficultyPreset.Chosen.Value = value;
            DifficultyPreset.Lay();
            VanillaCombat.PresetPicked(value);
            Broadcast();
        }

        // A cfg entry's "section/key".
        private static string Key(ConfigEntryBase entry) { return entry.Definition.Section + "/" + entry.Definition.Key; }

        private static bool IsWorldSetting(string key)
        {
            // Besides schema rows, the listed plugin multipliers count as world settings; a null
            // entry among them is skipped.
            if (IsDifficulty(key) || RuntimeSettings.Schema().ContainsKey(key)) return true;
            foreach (ConfigEntryBase e in new ConfigEntryBase[] { Plugin.XpMultiplier, Plugin.CombatXpMultiplier,
                Plugin.WorkXpMultiplier, Plugin.TravelXpMultiplier, Plugin.FoodBaseMultiplier, Plugin.RestedBaseMultiplier,
                Plugin.RestedDurationMultiplier, Plugin.TreePower, TreePause.Enabled, Plugin.DeathXpLossPct })
                if (e != null && Key(e) == key) return true;
            return false;
        }

        // Records one world-setting edit: a client queues it, so a burst coalesces into one message per key instead of
        // a routed RPC for every write, and a host applies it.  Returns whether this game may write at all.
        public static bool Set<T>(ConfigEntry<T> entry, T value)
        {
            if (entry == null || !CanEdit || !IsWorldSetting(Key(entry))) return false;
            // Invariant culture keeps decimal points as '.', so the server parses a float the same
            // way whatever the client's locale.
            string raw = Convert.ToString(value, CultureInfo.InvariantCulture);
            // A later write to the same key replaces the queued one, so only the last value of a
            // burst is sent.
            if (IsClient) { outgoing[Key(entry)] = raw; FlushOutgoing(); }
            else ApplySetting(Key(entry), raw);
            return true;
        }

        // Sent at most every quarter second; the Update poll keeps a queued edit draining after the caller stops writing.
        private static void FlushOutgoing()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (outgoing.Count == 0 || Time.unscaledTime < nextOutgoing) return;
            // With no sink and no network, the queue is kept for a later pass rather than lost.
            if (OutgoingSink == null && (rpc == null || !IsClient)) return;
            nextOutgoing = Time.unscaledTime + 0.25f;
            foreach (var kv in outgoing)
            {
                string payload = kv.Key + "=" + kv.Value;
                if (OutgoingSink != null) { OutgoingSink(payload); continue; }
                rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), Change, new object[] { payload });
            }
            outgoing.Clear();
        }
        internal static void QueueForTest(string key, string raw) { outgoing[key] = raw; FlushOutgoing(); }
        internal static void PumpForTest() { FlushOutgoing(); }
        internal static void ResetOutgoingForTest() { outgoing.Clear(); nextOutgoing = 0f; }
        internal static void BroadcastForTest() { Broadcast(); }

        // Whether the sending peer is in this server's adminlist; the role is checked against what the server reads,
        // never trusted from the caller.
        private static bool SenderCanEdit(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return false;
            ZNetPeer peer = net.GetPeer(sender);
            // The host name of the peer's socket is what the adminlist is checked against.
            return peer != null && peer.m_socket != null && net.IsAdmin(peer.m_socket.GetHostName());
        }

        private static void Deny(long sender)
        {
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            string id = (peer != null && peer.m_socket != null) ? peer.m_socket.GetHostName() : "?";
            Plugin.Log?.LogWarning("[Сложность] отказ в смене сложности: id " + id + " (" + (peer != null ? peer.m_playerName : "?") + ") нет в adminlist.txt");
            ZRoutedRpc.instance?.InvokeRoutedRPC(sender, Denied, new object[] { id });
            // After a refusal the server resends its real state, so the client's menu snaps back
            // from the rejected edit.
            Send(sender);
        }

        // The server's refusal, so the menu tells the requester why nothing changed.
        private static void ReceiveDenied(long sender, string id)
        {
            // A refusal is shown only when it comes from the server.
            if (!IsClient || ZRoutedRpc.instance == null || !EnemyDifficulty.TrustedSender(sender, ZRoutedRpc.instance.GetServerPeerID())) return;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                string.Format(L.Id("difficulty.admin.rejected", "The server did not accept the change: your ID {0} is not in its adminlist.txt."), id),
                0, null, false, true);
        }

        private static void ReceivePick(long sender, int value)
        {
            // Range is rechecked on the server; the client's check is not relied on.
            if (value < 0 || value > DifficultyPreset.AbsoluteEvil) return;
            if (!SenderCanEdit(sender)) { Deny(sender); return; }
            Apply(value);
        }

        // One exact cfg row from a client's edit, applied only when its key is a known world setting and its value parses.
        private static void ReceiveChange(long sender, string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;
            if (!SenderCanEdit(sender)) { Deny(sender); return; }
            int sep = payload.IndexOf('=');
            // The key must be non-empty and the value too; one without '=' is rejected. Only the
            // first '=' splits, so a value may itself hold '='.
            if (sep <= 0 || sep == payload.Length - 1 || !ApplySetting(payload.Substring(0, sep), payload.Substring(sep + 1)))
                Plugin.Log?.LogWarning("Rejected a world-setting change requested by server peer " + sender + ".");
        }

        // The only writer of a world setting's value, shared by a host's own menu and a forwarded change.
        private static bool ApplySetting(string key, string raw)
        {
            if (!IsWorldSetting(key)) return false;
            // A world setting outside the schema, such as one of the plugin multipliers, is still
            // refused here because it has no parser.
            if (!RuntimeSettings.Schema().TryGetValue(key, out RuntimeSettings.Spec spec)) return false;
            if (!spec.Parse(raw, out object value)) return false;
            ConfigEntryBase entry = null;
            foreach (ConfigEntryBase e in RuntimeSettings.EffectiveEntries()) if (Key(e) == key) { entry = e; break; }
            if (entry == null) return false;
            // Editing a row the preset owns switches to custom mode first, so the preset cannot
            // overwrite the edit.
            if (DifficultyPreset.Owns(key)) EnemyDifficulty.UseCustom();
            entry.BoxedValue = value;
            // The lever row feeds its own module too, which is where the shown value reads from.
            if (entry == VanillaCombat.Level && value is int picked) VanillaCombat.Picked(picked);
            // Difficulty rows go out through this class's throttled broadcast; other world rows go
            // through the general settings sync.
            if (IsDifficulty(key)) Broadcast();
            else ConfigSync.BroadcastWorldSettings();
            return true;
        }

        private static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Registered once per routed-RPC instance; a later Update pass catches one that was not there yet at Start.
            if (!active || rpc == null || ReferenceEquals(registered, rpc)) return;
            rpc.Register<int>(Pick, delegate(long sender, int value) { ReceivePick(sender, value); });
            rpc.Register<string>(Change, delegate(long sender, string id) { ReceiveChange(sender, id); });
            rpc.Register<string>(Ask, delegate(long sender, string _) { Send(sender); SendRole(sender); });
            rpc.Register<bool>(Role, delegate(long sender, bool admin) { ReceiveRole(sender, admin); });
            rpc.Register<string>(State, delegate(long sender, string payload) { ReceiveState(sender, payload); });
            rpc.Register<string>(Denied, delegate(long sender, string id) { ReceiveDenied(sender, id); });
            registered = rpc;
        }

        // Serializes the host's difficulty entries as cfg text and sends them to one peer, or to everyone when target is 0.
        private static void Send(long target)
        {
            if (!active || ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            var lines = new List<string>();
            string last = null;
            foreach (ConfigEntryBase e in RuntimeSettings.EffectiveEntries())
            {
                string section = e.Definition.Section + "/" + e.Definition.Key;
                if (!IsDifficulty(section)) continue;
                // A section header is written whenever the section changes between consecutive
                // entries, so rows are grouped as they come.
                if (last != e.Definition.Section) { last = e.Definition.Section; lines.Add("[" + last + "]"); }
                lines.Add(e.Definition.Key + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture));
            }
            // Target 0 sends the state to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, State, new object[] { string.Join("\n", lines) });
        }

        // Tells a peer whether the server counts it as an admin.
        private static void SendRole(long target)
        {
            if (!active || ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            // The role comes from the server's own adminlist check, never from the client.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Role, new object[] { SenderCanEdit(target) });
        }

        // The server's answer on whether this client is an admin, accepted only from the server.
        private static void ReceiveRole(long sender, bool admin)
        {
            if (!IsClient || ZRoutedRpc.instance == null || !EnemyDifficulty.TrustedSender(sender, ZRoutedRpc.instance.GetServerPeerID())) return;
            adminByServer = admin;
        }

        private static void ReceiveState(long sender, string payload)
        {
            if (!active || !IsClient || ZRoutedRpc.instance == null || !EnemyDifficulty.TrustedSender(sender, ZRoutedRpc.instance.GetServerPeerID())) return;
            var want = new Dictionary<string, RuntimeSettings.Spec>();
            foreach (var kv in RuntimeSettings.Schema()) if (IsDifficulty(kv.Key)) want.Add(kv.Key, kv.Value);
            Dictionary<string, object> got;
            // A payload that does not parse at all is dropped and Ready stays false, so the poll
            // keeps asking every two seconds.
            if (!RuntimeSettings.ParseCfg(payload, want, out got, out int damaged, out _)) return;
            // A difficulty key the server did not send falls back to its factory default and is counted,
            // so a version skew is visible in the log.
            int fallback = 0;
            foreach (KeyValuePair<string, RuntimeSettings.Spec> kv in want)
            {
                if (got.ContainsKey(kv.Key)) continue;
                object d = RuntimeSettings.FactoryDefault(kv.Key);
                if (d != null) { got[kv.Key] = d; fallback++; }
            }
            if (fallback > 0 || damaged > 0) Plugin.Log?.LogWarning("[Сложность] у сервера другая версия мода: не прислал " + fallback + ", лишних " + damaged + " - недостающее взято заводским");
            // Ready only once the values are actually set.
            if (RuntimeSettings.SetDifficultyHost(got)) Ready = true;
        }

        // A burst of changes is sent as one message, at most every half second.
        private static bool dirty;
        private static float nextBroadcast;
        private static void Broadcast() { dirty = true; }
        private static void FlushBroadcast()
        {
            // Only the server sends; at most once every half second, and a change made during the
            // wait goes out on a later Update.
            if (!dirty || !active || ZNet.instance == null || !ZNet.instance.IsServer() || Time.unscaledTime < nextBroadcast) return;
            // The flag is cleared before sending, so a change made while sending is picked up next
            // time.
            dirty = false;
            nextBroadcast = Time.unscaledTime + 0.5f;
            BroadcastsSent++;
            Send(0);
        }
    }
}
