/*
 * When Jotunn's compatibility RPC hands a client the server's version data, the client compares
 * the version the server reports for this add-on with its own. On a mismatch it logs a warning,
 * invokes a Disconnect RPC on the sender and sets a version error status. The patch target is
 * found by reflection, and Prepare skips patching when the Jotunn type or method is absent. The
 * version data is read by field and property names through Traverse.
 */
using System;
using System.Collections;
using HarmonyLib;

namespace PassiveTree
{
    internal static class VersionGuard
    {
        private static readonly Type Compat = AccessTools.TypeByName("Jotunn.Utils.ModCompatibility");

        [HarmonyPatch]
        private static class OnServerVersions
        {
            private static System.Reflection.MethodBase Target()
            {
                return Compat != null ? AccessTools.Method(Compat, "RPC_Jotunn_ReceiveVersionData") : null;
            }

            static bool Prepare() { return Target() != null; }

            static System.Reflection.MethodBase TargetMethod() { return Target(); }

            /// <summary>
            /// Runs after the original handler, so the version data is already stored. The server
            /// itself and null senders are skipped.
            /// </summary>
            private static void Postfix(ZRpc sender)
            {
                if (ZNet.instance == null || ZNet.instance.IsServer() || sender == null) return;
                System.Version server = ServerVersion();
                // Same treats an unread version as a match, so a missing entry never causes a
                // disconnect.
                if (Same(server)) return;
                Plugin.Log?.LogWarning($"[Version] the server runs Path of Selnotix {server}, this game {"7.5.7"}: the versions must match exactly - leaving the server");
                sender.Invoke("Disconnect");
                ZNet.m_connectionStatus = ZNet.ConnectionStatus.ErrorVersion;
            }
        }

        /// <summary>
        /// Any reflection failure is logged and gives null.
        /// </summary>
        internal static System.Version ServerVersion()
        {
            try
            {
                object data = Traverse.Create(Compat).Field("LastServerVersionData").GetValue();
                if (data == null) return null;
                IEnumerable modules = Traverse.Create(data).Property("moduleVersionData").Property("Modules").GetValue() as IEnumerable;
                if (modules == null) return null;
                foreach (object each in modules)
                {
                    Traverse m = Traverse.Create(each);
                    if ((m.Property("ModID").GetValue() as string) != "prirazo.pathofselnotix") continue;
                    return m.Property("Version").GetValue() as System.Version;
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Version] server version not read: " + e.Message); }
            return null;
        }

        /// <summary>
        /// Revision is ignored and a missing build (-1) counts as 0, so 7.5 matches 7.5.0.
        /// </summary>
        internal static bool Same(System.Version server)
        {
            System.Version mine = new System.Version("7.5.7");
            return server == null || (server.Major == mine.Major && server.Minor == mine.Minor
                && Math.Max(0, server.Build) == Math.Max(0, mine.Build));
        }
    }
}
