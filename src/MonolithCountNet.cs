/*
 * Answers a console request for the monolith count either locally or through a routed RPC round
 * trip. On the server, Ask prints the lines directly. On a client, it stores the requesting
 * terminal in asker and sends the ask RPC to the server, whose OnAsk builds the same lines and
 * routes them back to OnAnswer. Register binds both handlers once per ZRoutedRpc instance, and the
 * Game.Start postfix clears that record so each world binds again.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Counts the Monoliths of Power in the world on request from the console.
    // On a client the server is asked; it sends the answer as a package, one line
    // per string, and at most 8 lines of it are shown.
    public static class MonolithCountNet
    {
        private const string RpcAsk = "PT_MonolithCountAsk";
        private const string RpcAnswer = "PT_MonolithCountAnswer";

        /// <summary>
        /// The instance the handlers were last bound to, which lets Register skip binding twice on
        /// the same instance.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Only one pending request is remembered, so a newer Ask replaces the older terminal
        /// before any answer arrives.
        /// </summary>
        private static Terminal asker;

        private static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || registered == rpc) return;
            rpc.Register<int>(RpcAsk, OnAsk);
            rpc.Register<ZPackage>(RpcAnswer, OnAnswer);
            registered = rpc;
        }

        private static string[] Lines()
        {
            int count = MonolithPrefab.CountInWorld();
            // Picks one of three status lines: the zone system is missing, the placement key is
            // present in the world keys, or it is absent.
            string completion = ZoneSystem.instance == null
                ? "  the world is not ready yet"
                : WorldKeys.Has(MonolithPrefab.PlacementKey(Monoliths.InWorld, Monoliths.Apart))
                    ? "  placement is marked complete"
                    : "  automatic placement is not finished yet";
            return new[]
            {
                "monoliths in the world: " + count + ", expected " + Monoliths.InWorld,
                completion,
            };
        }

        public static void Ask(Terminal t)
        {
            // Binds the handlers here as well, in case the current instance has not been
            // registered yet.
            Register();
            ZNet net = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (net == null || rpc == null)
            {
                t.AddString("no world loaded");
                return;
            }

            if (net.IsServer())
            {
                foreach (string line in Lines()) t.AddString(line);
                return;
            }

            asker = t;
            t.AddString("asking the server... no answer means the server lacks the mod or runs an older version");
            // The int argument 0 carries nothing, because OnAsk ignores it.
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), RpcAsk, 0);
        }

        private static void OnAsk(long sender, int _)
        {
            // Only a server replies, so a client that receives the ask does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZPackage pkg = new ZPackage();
            string[] lines = Lines();
            // The count is written first so that the reader knows how many strings follow.
            pkg.Write(lines.Length);
            foreach (string line in lines) pkg.Write(line);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, pkg);
        }

        private static void OnAnswer(long sender, ZPackage pkg)
        {
            // Drops any answer that does not come from the server peer.
            if (pkg == null || ZRoutedRpc.instance == null
                || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            // Falls back to the game console when no asker is stored.
            Terminal target = asker != null ? asker : Console.instance;
            asker = null;
            if (target == null) return;
            // A count of 2 reads both strings, while a count of 20 reads only 8 and leaves the
            // rest unread.
            int count = Mathf.Min(pkg.ReadInt(), 8);
            target.AddString("server:");
            for (int i = 0; i < count; i++) target.AddString(pkg.ReadString());
        }

        // Re-registration in every world: Game.Start fires on entering a world.
        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStart
        {
            /// <summary>
            /// Clearing registered forces binding even when the instance object is unchanged.
            /// </summary>
            private static void Postfix() { registered = null; Register(); }
        }
    }
}
