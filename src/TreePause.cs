/*
 * Pauses the world while the passive tree window is open, and in multiplayer only while every
 * connected player has it open. A Game.Update postfix polls the local window each frame and passes
 * changes to Mine. A client reports its state to the server over the open RPC, while a server
 * folds its own state in directly. Recount on the server compares the reported states with the
 * connected peers, and Decide broadcasts a pause order that each machine applies through Told and
 * Apply. Game.Start resets the shared static state and registers the RPCs, and ZNetScene.OnDestroy
 * clears it and unpauses.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    public static class TreePause
    {

        /// <summary>
        /// Name of the RPC a client uses to report to the server whether its tree is open, sent as
        /// 1 or 0.
        /// </summary>
        private const string Tell = "PoV_TreeOpen";

        /// <summary>
        /// Name of the RPC the server broadcasts to carry the pause decision, sent as 1 or 0.
        /// </summary>
        private const string Order = "PoV_TreePause";

        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Server-only map from peer uid to that peer's last reported tree state; Recount drops
        /// entries whose peer is no longer connected.
        /// </summary>
        private static readonly Dictionary<long, bool> open = new Dictionary<long, bool>();

        /// <summary>
        /// Compared by reference so that a new routed RPC instance, as after reconnecting, gets its
        /// handlers registered again.
        /// </summary>
        private static ZRoutedRpc registered;

        /// <summary>
        /// Set from Game.Start until scene teardown; per-frame polling does nothing outside that
        /// span.
        /// </summary>
        private static bool active;

        private static bool mine;

        /// <summary>
        /// Whether this machine has actually called Game.Pause.
        /// </summary>
        private static bool paused;

        /// <summary>
        /// Last decision the server sent out; Decide only sends again when the decision changes.
        /// </summary>
        private static bool said;

        /// <summary>
        /// Forces the first decision of a session to be sent even when it equals the default false
        /// in said.
        /// </summary>
        private static bool toldOnce;

        public static bool On
        {
            get
            {
                ConfigEntry<bool> enabled = Enabled;
                // With no config bound yet, the feature counts as enabled.
                return enabled == null || enabled.Value;
            }
        }

        public static void Bind(ConfigFile config, string section)
        {
            Enabled = config.Bind<bool>(section, "Pause while the tree is open", true, new ConfigDescription("Stop the world while the passive tree is open. Alone, it pauses at once. With others, it pauses only when every player on the server has the tree open, and starts again the moment one of them closes it. A player without the mod never lets it pause.", null, new object[0]));
        }

        /// <summary>
        /// The host's own state lives only in mine, never in the open map, so a server recounts
        /// directly instead of messaging itself.
        /// </summary>
        public static void Mine(bool shown)
        {
            if (mine == shown)
            {
                return;
            }
            mine = shown;
            ZNet instance = ZNet.instance;
            if (instance == null)
            {
                return;
            }
            if (instance.IsServer())
            {
                Recount();
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "PoV_TreeOpen", new object[1] { shown ? 1 : 0 });
            }
        }

        /// <summary>
        /// The sender's peer id becomes the key, so each peer can only set its own entry.
        /// </summary>
        private static void Heard(long sender, int shown)
        {
            ZNet instance = ZNet.instance;
            if (instance == null || !instance.IsServer())
            {
                return;
            }
            open[sender] = shown != 0;
            Recount();
        }

        private static void Recount()
        {
            ZNet instance = ZNet.instance;
            if (instance == null || !instance.IsServer())
            {
                return;
            }
            // First prune entries for peers that have left, so a departed player's stale "open"
            // cannot count.
            List<ZNetPeer> peers = instance.GetPeers();
            List<long> gone = new List<long>();
            foreach (KeyValuePair<long, bool> entry in open)
            {
                bool present = false;
                if (peers != null)
                {
                    foreach (ZNetPeer peer in peers)
                    {
                        if (peer != null && peer.m_uid == entry.Key)
                        {
                            present = true;
                            break;
                        }
                    }
                }
                if (!present)
                {
                    gone.Add(entry.Key);
                }
            }
            foreach (long uid in gone)
            {
                open.Remove(uid);
            }
            bool dedicated = instance.IsDedicated();
            // A listening server with no local player yet never pauses.
            if (Player.m_localPlayer == null && !dedicated)
            {
                Decide(want: false);
                return;
            }
            // Starts true, and any counted peer without an entry or with false clears it; a peer
            // without the mod never reports, so it blocks the pause. Example: host open, peer A
            // reported 1, peer B never reported, giving false.
            bool want = true;
            int count = 0;
            if (peers != null)
            {
                foreach (ZNetPeer peer in peers)
                {
                    if (peer != null && peer.m_uid != 0L)
                    {
                        count++;
                        if (!open.TryGetValue(peer.m_uid, out var value) || !value)
                        {
                            want = false;
                            break;
                        }
                    }
                }
            }
            // With no peers the loop leaves want true, so an empty dedicated server is forced not
            // to pause.
            if (dedicated && count == 0)
            {
                want = false;
            }
            // On a host, its own closed tree blocks the pause too.
            if (Player.m_localPlayer != null && !mine)
            {
                want = false;
            }
            Decide(want);
        }

        private static void Decide(bool want)
        {
            if (!toldOnce || said != want)
            {
                said = want;
                toldOnce = true;
                if (ZRoutedRpc.instance == null)
                {
                    Apply(want);
                }
                else
                {
                    // Target id 0 is the routed broadcast id, so every machine, the server
                    // included, gets the order through Told; without an RPC layer the decision is
                    // applied locally instead.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PoV_TreePause", new object[1] { want ? 1 : 0 });
                }
            }
        }

        private static void Told(long sender, int want)
        {
            ZNet instance = ZNet.instance;
            // A client acts only on a pause order from the server's peer id. The server likewise
            // acts only on its own orders.
            if (instance != null && (ZRoutedRpc.instance == null || !EnemyDifficulty.TrustedSender(sender, ZRoutedRpc.instance.GetServerPeerID())))
            {
                return;
            }
            Apply(want != 0);
        }

        private static void Apply(bool want)
        {
            // A machine with the option off ignores pause orders, even ones it receives.
            bool pause = want && On;
            if (pause != paused)
            {
                paused = pause;
                if (paused)
                {
                    Game.Pause();
                }
                else
                {
                    Game.Unpause();
                }
            }
        }

        /// <summary>
        /// Used inside ZNet.Update in place of Time.deltaTime. While paused it returns unscaled
        /// frame time capped at half a second, so a 2 second hitch counts as 0.5.
        /// </summary>
        public static float NetDelta()
        {
            if (!paused)
            {
                return Time.deltaTime;
            }
            return Mathf.Min(Time.unscaledDeltaTime, 0.5f);
        }

        private static void Register()
        {
            ZRoutedRpc instance = ZRoutedRpc.instance;
            if (instance != null && registered != instance)
            {
                instance.Register<int>("PoV_TreeOpen", Heard);
                instance.Register<int>("PoV_TreePause", Told);
                registered = instance;
            }
        }

        [HarmonyPatch(typeof(PresentManager), "GetLimitedFrameRate")]
        private static class Present_Limit
        {
            private static void Postfix(int targetFrameRate, ref int __result)
            {
                if (!TreePause.paused)
                {
                    return;
                }
                // A negative target means unlimited; it is widened to int.MaxValue so Min works,
                // then turned back into -1. Example: target -1, unfocused with background
                // reduction on, gives 30; focused gives -1.
                int limit = ((targetFrameRate < 0) ? int.MaxValue : targetFrameRate);
                if (Settings.ReduceBackgroundUsage && !Application.isFocused)
                {
                    limit = Mathf.Min(limit, 30);
                }
                __result = ((limit >= int.MaxValue) ? (-1) : limit);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        private static class ZNet_Update_NetClock
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                // If either method lookup fails, every instruction passes through unchanged.
                MethodInfo delta = AccessTools.PropertyGetter(typeof(Time), "deltaTime");
                MethodInfo ours = AccessTools.Method(typeof(TreePause), "NetDelta", null, null);
                foreach (CodeInstruction instruction in code)
                {
                    if (delta != null && ours != null && instruction.Calls(delta))
                    {
                        CodeInstruction replacement = new CodeInstruction(System.Reflection.Emit.OpCodes.Call, ours);
                        // Labels and exception blocks move to the replacement so that jumps and
                        // try regions that pointed at the old call still land on the new one.
                        replacement.labels.AddRange(instruction.labels);
                        replacement.blocks.AddRange(instruction.blocks);
                        yield return replacement;
                    }
                    else
                    {
                        yield return instruction;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Game), "CanPause")]
        private static class Game_CanPause
        {
            private static void Postfix(ref bool __result)
            {
                // While this code holds a pause, Game.CanPause always reports pausing as allowed.
                if (TreePause.paused)
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Start
        {
            private static void Postfix()
            {
                // Starts each session with the tree counted as closed, no pause, and no peer
                // reports.
                TreePause.active = true;
                TreePause.mine = false;
                TreePause.paused = false;
                TreePause.open.Clear();
                TreePause.Register();
            }
        }

        [HarmonyPatch(typeof(Game), "Update")]
        private static class Poll
        {
            /// <summary>
            /// Unscaled time of the next periodic server recount.
            /// </summary>
            private static float next;

            private static void Postfix()
            {
                if (!TreePause.active)
                {
                    return;
                }
                TreePause.Register();
                // If the option is switched off mid-pause, unpause at once; clearing paused first
                // keeps later Apply calls comparing against the true state.
                if (!TreePause.On && TreePause.paused)
                {
                    TreePause.paused = false;
                    Game.Unpause();
                }
                Player localPlayer = Player.m_localPlayer;
                // A dead player's tree counts as closed.
                bool shown = TreeWindow.IsOpen && localPlayer != null && !localPlayer.IsDead();
                if (shown != TreePause.mine)
                {
                    TreePause.Mine(shown);
                }
                ZNet instance = ZNet.instance;
                // Reruns Recount once a second on unscaled time, which keeps running while paused,
                // so joins and leaves are noticed without any RPC.
                if (!(instance == null) && instance.IsServer() && !(Time.unscaledTime < next))
                {
                    next = Time.unscaledTime + 1f;
                    TreePause.Recount();
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            private static void Prefix()
            {
                TreePause.active = false;
                // Cleared so the next session's RPC instance is registered again, and toldOnce is
                // reset so its first decision is always sent.
                TreePause.registered = null;
                TreePause.open.Clear();
                TreePause.mine = false;
                TreePause.toldOnce = false;
                if (TreePause.paused)
                {
                    TreePause.paused = false;
                    Game.Unpause();
                }
            }
        }
    }
}
