/*
 * Mirrors the host's gameplay settings onto clients over two routed RPCs. When a world starts, the
 * client registers the RPCs and asks the server for its values. It retries every five seconds
 * until an answer is applied, and every five minutes after that. The server answers with a
 * ';'-separated list of name=value pairs built from Shared. Host-side changes to runtime settings
 * only mark a pending broadcast, and the per-frame Game.Update postfix sends one debounced
 * broadcast for them. The client parses each pair against the RuntimeSettings schema and hands the
 * accepted set to RuntimeSettings.SetHost, while the AutoUpdate value goes to WebConfig instead.
 * Leaving the world resets every flag, so the next world starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Sends the server's gameplay settings to the clients, so everyone plays by the host's balance.</summary>
    public static class ConfigSync
    {
        /// <summary>
        /// RPC names are matched as strings, so the client and the server must use the same ones.
        /// </summary>
        private const string RpcRequest = "PassiveTree_ConfigRequest";
        private const string RpcApply = "PassiveTree_ConfigApply";
        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on. It is compared by reference, so
        /// a new session's instance gets registered again and the same instance is never registered
        /// twice.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Set by Game.Start and cleared by ZNetScene.OnDestroy. Every send, request, flush and
        /// apply returns early while it is false.
        /// </summary>
        private static bool active;
        /// <summary>
        /// Guards the RuntimeSettings.Changed subscription, which outlives worlds, so the handler
        /// is added only once.
        /// </summary>
        private static bool subscribed;
        /// <summary>
        /// Game time before which Request does nothing unless it is forced. It is 5 s ahead while
        /// waiting for an answer and 300 s ahead once one was applied.
        /// </summary>
        private static float requestAt;
        /// <summary>
        /// Becomes true only after RuntimeSettings.SetHost accepts a payload. serverSeen, by
        /// contrast, is set by any trusted payload, even one that is then rejected.
        /// </summary>
        private static bool received;
        private static bool serverSeen;
        /// <summary>
        /// dirty marks a pending broadcast; nextBroadcast is the unscaled time until which
        /// FlushBroadcast waits.
        /// </summary>
        private static bool dirty;
        private static float nextBroadcast;
        /// <summary>
        /// Counts only the sends made by FlushBroadcast; replies to requests are not counted.
        /// </summary>
        internal static int BroadcastsSent;

        /// <summary>False means the remote server has not sent this mod's settings.</summary>
        public static bool ServerModPresent => ZNet.instance == null || ZNet.instance.IsServer() || serverSeen;

        /// <summary>False until the remote host has answered. The menu must not offer local values as its editable inputs then.</summary>
        public static bool HostConfigKnown => ZNet.instance == null || ZNet.instance.IsServer() || received;

        /// <summary>
        /// Drops null entries and repeats of the same ConfigEntryBase object, keeping the first
        /// name SharedRaw yielded for it.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, ConfigEntryBase>> Shared()
        {
            var once = new HashSet<ConfigEntryBase>();
            foreach (var pair in SharedRaw()) if (pair.Value != null && once.Add(pair.Value)) yield return pair;
        }

        private static IEnumerable<KeyValuePair<string, ConfigEntryBase>> SharedRaw()
        {
            // Filled with LegacyEntries only after the named pairs have been yielded, so that the
            // runtime pass below can skip them.
            var sent = new HashSet<ConfigEntryBase>();
            // Short wire names. Both sides build this list, so a name must match on client and
            // server for OnApply to find its entry.
            yield return Pair("TreePower", Plugin.TreePower);
            yield return Pair("XpMultiplier", Plugin.XpMultiplier);
            yield return Pair("PointsPerLevel", Plugin.PointsPerLevel);
            yield return Pair("MaxLevel", Plugin.MaxLevel);
            yield return Pair("LevelBaseXp", Plugin.LevelBaseXp);
            yield return Pair("LevelExponent", Plugin.LevelExponent);
            yield return Pair("DeathXpLossPct", Plugin.DeathXpLossPct);
            yield return Pair("RecommendedLevels", Plugin.RecommendedLevels);
            yield return Pair("BiomeXpGrace", Plugin.BiomeXpGrace);
            yield return Pair("BiomeXpFullGap", Plugin.BiomeXpFullGap);
            yield return Pair("BiomeXpFloor", Plugin.BiomeXpFloor);
            yield return Pair("XpPerSkillGain", Plugin.XpPerSkillGain);
            yield return Pair("MovementXpShare", Plugin.MovementXpShare);
            yield return Pair("PeacefulXpShare", Plugin.PeacefulXpShare);
            yield return Pair("PeacefulXpTail", Plugin.PeacefulXpTail);
            yield return Pair("CraftPointsPerLevel", Plugin.CraftPointsPerLevel);
            yield return Pair("CraftXpMultiplier", Plugin.CraftXpMultiplier);
            yield return Pair("CraftTaskPoints", Plugin.CraftTaskPoints);
            yield return Pair("CraftLevelPoints", Plugin.CraftLevelPoints);
            yield return Pair("EurekaChance", Plugin.EurekaChance);
            yield return Pair("EurekaStartChance", Plugin.EurekaStartChance);
            yield return Pair("EurekaPoints", Plugin.EurekaPoints);
            yield return Pair("CraftAreaPoints", Plugin.CraftAreaPoints);
            yield return Pair("KillXpPerHealth", Plugin.KillXpPerHealth);
            // AutoUpdate is included only when its entry exists, and OnApply routes it to
            // WebConfig instead of the runtime schema.
            if (WebConfig.AutoUpdateEntry != null) yield return Pair("AutoUpdate", WebConfig.AutoUpdateEntry);
            yield return Pair("BossXpMultiplier", Plugin.BossXpMultiplier);
            yield return Pair("BuildXp", Plugin.BuildXp);
            yield return Pair("PickXp", Plugin.PickXp);
            yield return Pair("HarvestXpPerHealth", Plugin.HarvestXpPerHealth);
            yield return Pair("StarXpBonus", Plugin.StarXpBonus);
            yield return Pair("ExploreXpPerPixel", Plugin.ExploreXpPerPixel);
            yield return Pair("NightXpBonus", Plugin.NightXpBonus);
            yield return Pair("ShareXp", Plugin.ShareXp);
            yield return Pair("ShareXpRadius", Plugin.ShareXpRadius);
            yield return Pair("RespecCostPerPoint", Plugin.RespecCostPerPoint);
            yield return Pair("RespecFree", Plugin.RespecFree);
            // Entries listed in LegacyEntries are kept out of the section/key pass, so they travel
            // only under the short names above, if at all.
            foreach (ConfigEntryBase entry in LegacyEntries()) sent.Add(entry);
            // Every other effective runtime entry is sent as "Section/Key", except those in the
            // enemy difficulty section.
            foreach (var e in RuntimeSettings.EffectiveEntries())
                if (!sent.Contains(e) && e.Definition.Section != "7. Enemy difficulty")
                    yield return Pair(e.Definition.Section + "/" + e.Definition.Key, e);
        }

        private static IEnumerable<ConfigEntryBase> LegacyEntries()
        {
            // The fixed list of entries that the generic pass must skip; Alive removes the nulls.
            return Alive(new ConfigEntryBase[] { WebConfig.AutoUpdateEntry, Plugin.TreePower, Plugin.XpMultiplier, Plugin.PointsPerLevel,
                Plugin.RecommendedLevels, Plugin.BiomeXpGrace, Plugin.BiomeXpFullGap, Plugin.BiomeXpFloor, Plugin.MaxLevel, Plugin.LevelBaseXp, Plugin.LevelExponent, Plugin.DeathXpLossPct,
                Plugin.XpPerSkillGain, Plugin.MovementXpShare, Plugin.PeacefulXpShare, Plugin.PeacefulXpTail, Plugin.CraftPointsPerLevel,
                Plugin.CraftXpMultiplier, Plugin.KillXpPerHealth, Plugin.BossXpMultiplier, Plugin.BuildXp, Plugin.PickXp, Plugin.HarvestXpPerHealth,
                Plugin.StarXpBonus, Plugin.ExploreXpPerPixel, Plugin.NightXpBonus, Plugin.ShareXp, Plugin.ShareXpRadius,
                Plugin.DisableVanillaSkills, Plugin.BaseSkillLevel, Plugin.RespecCostPerPoint, Plugin.RespecFree });
        }

        private static IEnumerable<ConfigEntryBase> Alive(IEnumerable<ConfigEntryBase> all)
        {
            // Lazily yields the non-null entries in their original order.
            foreach (var entry in all) if (entry != null) yield return entry;
        }

        private static KeyValuePair<string, ConfigEntryBase> Pair(string k, ConfigEntryBase e) => new KeyValuePair<string, ConfigEntryBase>(k, e);

        private static void Register()
        {
            // Registers both handlers once per ZRoutedRpc instance. It does nothing before
            // Game.Start sets active or while no instance exists.
            if (!active || ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<string>(RpcRequest, OnRequest);
            ZRoutedRpc.instance.Register<string>(RpcApply, OnApply);
            registered = ZRoutedRpc.instance;
        }

        private static void Send(long target)
        {
            // Server only. Values are written with the invariant culture, so 0.5 is never written
            // as "0,5" on a comma locale, and the whole set goes to the target as one string.
            if (!active || ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            var parts = new List<string>();
            foreach (var kv in Shared()) parts.Add(kv.Key + "=" + Encode(Convert.ToString(kv.Value.BoxedValue, CultureInfo.InvariantCulture)));
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcApply, string.Join(";", parts.ToArray()));
        }

        private static string Encode(string raw)
        {
            // Escapes values that would break the name=value;... framing. Example: "a;b" becomes
            // "~a%3Bb". A value that already starts with "~" is escaped too, so decoding stays
            // unambiguous.
            return raw != null && (raw.IndexOf(';') >= 0 || raw.IndexOf('=') >= 0 || raw.StartsWith("~", StringComparison.Ordinal))
                ? "~" + Uri.EscapeDataString(raw) : raw;
        }

        private static string Decode(string raw, RuntimeSettings.Spec spec)
        {
            // Only string-typed specs are unescaped. If the escape sequence is malformed, the raw
            // text is returned unchanged.
            if (spec.Type != typeof(string) || raw == null || !raw.StartsWith("~", StringComparison.Ordinal)) return raw;
            try { return Uri.UnescapeDataString(raw.Substring(1)); } catch { return raw; }
        }

        /// <summary>
        /// Answers a client's request by sending the current set to that sender only.
        /// </summary>
        private static void OnRequest(long sender, string _) { Send(sender); }

        /// <summary>
        /// Both methods only mark a pending broadcast; FlushBroadcast sends at most one every half
        /// second, however many changes arrive.
        /// </summary>
        private static void Broadcast() { dirty = true; }
        public static void BroadcastWorldSettings() { dirty = true; }

        // The settings manager can change many rows in a burst; a short debounce sends them together.
        private static void FlushBroadcast()
        {
            // Waits until something is pending, this peer is the server and the half-second window
            // has passed. The flag stays set while waiting, so no change is dropped.
            if (!dirty || !active || ZNet.instance == null || !ZNet.instance.IsServer() ||
                Time.unscaledTime < nextBroadcast) return;
            dirty = false;
            nextBroadcast = Time.unscaledTime + 0.5f;
            ++BroadcastsSent;
            // Target 0 addresses every peer rather than a single client.
            Send(0L);
        }

        private static void OnApply(long sender, string payload)
        {
            // A payload is applied only on a client, only when it comes from the server peer, and
            // only if it is non-empty and at most 65536 characters long.
            if (!active || ZNet.instance == null || ZNet.instance.IsServer() ||
                ZRoutedRpc.instance == null || !EnemyDifficulty.TrustedSender(sender, ZRoutedRpc.instance.GetServerPeerID()) ||
                string.IsNullOrEmpty(payload) || payload.Length > 65536) return;
            serverSeen = true;
            var byKey = new Dictionary<string, ConfigEntryBase>();
            // Built from this client's own list, so any name the client does not know is skipped
            // silently.
            foreach (var kv in Shared()) byKey[kv.Key] = kv.Value;
            var runtimeSchema = RuntimeSettings.Schema();
            var clientRuntime = new Dictionary<string, object>();
            bool? autoUpdate = null;
            foreach (string pair in payload.Split(';'))
            {
                int cut = pair.IndexOf('=');
                // A pair with no '=', or with '=' as its first character, is skipped.
                if (cut <= 0 || !byKey.TryGetValue(pair.Substring(0, cut), out ConfigEntryBase entry)) continue;
                // Schema lookups and the result both use "Section/Key", whatever wire name the
                // pair arrived under.
                string key = entry.Definition.Section + "/" + entry.Definition.Key;
                if (entry == WebConfig.AutoUpdateEntry)
                {
                    // Example: "AutoUpdate=true" sets autoUpdate to true. A value that
                    // bool.TryParse rejects leaves it unset.
                    if (bool.TryParse(pair.Substring(cut + 1), out bool hostAutoUpdate)) autoUpdate = hostAutoUpdate;
                    continue;
                }
                // Never let one unknown key reject the whole set.
                if (!runtimeSchema.TryGetValue(key, out RuntimeSettings.Spec spec))
                {
                    LogOnce.Say("[ConfigSync]", "Server config setting unknown here, skipped: " + key, true);
                    continue;
                }
                // A single value that fails its spec's parse drops the whole payload before
                // anything is applied, including AutoUpdate.
                if (!spec.Parse(Decode(pair.Substring(cut + 1), spec), out object boxed)) { Plugin.Log?.LogWarning("Server config rejected: " + key); return; }
                if (clientRuntime.ContainsKey(key)) LogOnce.Say("[ConfigSync]", "Duplicate server config setting, kept the first: " + key, true);
                else clientRuntime.Add(key, boxed);
            }
            // Applied even when no runtime rows end up accepted.
            if (autoUpdate.HasValue) WebConfig.SetHostAutoUpdate(autoUpdate);
            // An empty set or a refusal by SetHost leaves received false, so Request keeps
            // retrying every five seconds.
            if (clientRuntime.Count == 0 || !RuntimeSettings.SetHost(clientRuntime)) return;
            // Count the rows that were actually accepted, not the incoming payload.
            if (!received) Plugin.Log?.LogInfo("Server gameplay config applied: " + clientRuntime.Count);
            // After success, the next refresh request waits 300 s.
            received = true; requestAt = Time.time + 300f;
        }

        private static void Request(bool force = false)
        {
            // Client only, and skipped before requestAt unless forced. It registers first, so the
            // reply handler exists before the request goes out.
            if (!active || ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null ||
                (!force && Time.time < requestAt)) return;
            Register();
            long server = ZRoutedRpc.instance.GetServerPeerID();
            // 0 means no server peer is known yet. requestAt is left unchanged, so the next frame
            // tries again.
            if (server == 0L) return;
            // Retrying every five seconds until answered closes the race when the first request arrived before the server was ready.
            requestAt = Time.time + (received ? 300f : 5f);
            ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcRequest, "");
        }

        [HarmonyPatch(typeof(Game), "Update")]
        private static class Poll
        {
            /// <summary>
            /// Runs every game frame: on a client Request polls, and on the server FlushBroadcast
            /// sends any pending change.
            /// </summary>
            static void Postfix() { Request(); FlushBroadcast(); }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            static void Prefix()
            {
                // Clearing active first stops all RPC work between worlds. The host's runtime
                // values and AutoUpdate override are then dropped.
                active = false; registered = null; received = false; serverSeen = false; dirty = false;
                RuntimeSettings.EndWorld();
                WebConfig.SetHostAutoUpdate(null);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Game_Start
        {
            static void Postfix()
            {
                // Starts a world: resets the flags, begins the runtime settings, registers this
                // module's RPCs and those of the other network modules, and sends an immediate
                // request.
                active = true; received = false; serverSeen = false; requestAt = 0f;
                RuntimeSettings.BeginWorld();
                Register();
                SharedXp.Register();
                Cartography.Register();
                LevitateStorm.Register();
                DamageNet.Register();
                if (!subscribed) { RuntimeSettings.Changed += Broadcast; subscribed = true; }
                Request(force: true);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned
        {
            static void Postfix(Player __instance)
            {
                // For the local player only, each notice is shown once and its counter is zeroed
                // straight after showing it.
                if (__instance == Player.m_localPlayer)
                {
                    var progress = Progress.Peek(__instance);
                    if (progress != null && progress.RefundedByUpdate > 0)
                    {
                        __instance.Message(MessageHud.MessageType.Center,
                            string.Format(L.Id("ui.config-sync.the-tree-changed-points-refunded", "The tree changed: {0} points refunded"), progress.RefundedByUpdate) + progress.TakeRefundedList(false), 0, null, false);
                        progress.RefundedByUpdate = 0; Progress.ClearNotice();
                    }
                    if (progress != null && progress.TrimmedByBudget > 0)
                    {
                        __instance.Message(MessageHud.MessageType.Center,
                            string.Format(L.Id("ui.config-sync.this-world-has-fewer-points", "This world has fewer points than the build: {0} nodes have gone dormant - they wake when there are enough points"), progress.TrimmedByBudget), 0, null, false);
                        progress.TrimmedByBudget = 0; Progress.ClearNotice();
                    }
                }
                // Every local spawn re-registers the network modules and forces a fresh config
                // request, even if one was already answered.
                if (__instance != Player.m_localPlayer) return;
                SharedXp.Register();
                Cartography.Register();
                LevitateStorm.Register();
                DamageNet.Register();
                Request(force: true);
            }
        }
    }
}
