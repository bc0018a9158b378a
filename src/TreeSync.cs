/*
 * Runs the tree handshake as a polling loop: the Game.Start patch arms a wait and asks at once,
 * the Game.Update patch keeps calling Ask, and the ZNetScene.OnDestroy patch clears everything.
 * The host answers in OnAsk through Give, which reuses Slice's cached compressed slices. The
 * joining player rebuilds the tree in OnHead and then OnPart, and Done stops the wait. All state
 * is static and shared by the host and client paths, so the active flag gates every handler.
 */
using HarmonyLib;
using System;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    // Makes the players on a world use the world host's passive tree.
    //
    // A joining player asks the host with the hash of its own tree text. If the hashes match, the host says
    // so; otherwise it sends its tree, compressed, in one message if it fits and in slices of Chunk bytes if
    // it does not. The receiver puts the slices back in order and checks the result against the host's hash.
    // If the host never answers within Wait seconds, the player keeps its own tree. A tree changed while the
    // world is open is sent again whole to everyone.
    public static partial class TreeSync
    {
        /// <summary>
        /// Both sides must register these exact names, or the messages are never delivered to a
        /// handler.
        /// </summary>
        private const string RpcAsk = "PassiveTree_TreeAsk";
        private const string RpcHead = "PassiveTree_TreeHead";
        private const string RpcPart = "PassiveTree_TreePart";

        // Size of one slice of the compressed tree.
        private const int Chunk = 49152;
        /// <summary>
        /// Caps both sending and accepting: 64 slices of 49152 bytes allow at most 3,145,728
        /// compressed bytes.
        /// </summary>
        private const int MaxParts = 64;

        // Seconds to wait for the host's answer before playing our own tree.
        private const float Wait = 30f;

        private enum Kind
        {
            Tree,        // a part, or a whole small tree; the payload is the host's tree text, compressed
            Same,        // you have the host's tree already (matched by the text's own hash)
            Builtin,     // the host has none and is playing what this build built in
        }

        /// <summary>
        /// The RPC instance the handlers were last registered on, so the same instance is never
        /// registered twice.
        /// </summary>
        private static ZRoutedRpc registered;
        private static bool active;
        /// <summary>
        /// askAt is the earliest time of the next ask. giveUpAt is the wait deadline, and 0 means
        /// there is no deadline.
        /// </summary>
        private static float askAt, giveUpAt;
        /// <summary>
        /// Set once the host has answered, so the give-up warning is not logged after an answer.
        /// </summary>
        private static bool got;

        /// <summary>
        /// The hash that made was built for, which lets Slice reuse its result until the tree text
        /// changes.
        /// </summary>
        private static string madeFor;
        private static byte[][] made;

        /// <summary>
        /// Receive state for one transfer. OnHead sets it up, and OnPart fills it and clears it
        /// once every slice has arrived.
        /// </summary>
        private static string wantHash, wantRevision;
        private static byte[][] parts;
        private static int partsLeft;
        /// <summary>
        /// Keeps the Applied handler from being added again on each new world, since Register runs
        /// at every game start.
        /// </summary>
        private static bool subscribed;

        public static void Register()
        {
            if (!subscribed)
            {
                TreeRemote.Applied += Changed;
                subscribed = true;
            }
            // A new world brings a new ZRoutedRpc instance, so the handlers are registered again
            // only when the instance differs.
            if (!active || ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
                return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcHead, OnHead);
            ZRoutedRpc.instance.Register<ZPackage>(RpcPart, OnPart);
            registered = ZRoutedRpc.instance;
        }

        private static bool Alone => ZNet.instance == null || ZRoutedRpc.instance == null;
        private static bool IAmHost => ZNet.instance != null && ZNet.instance.IsServer();
        /// <summary>
        /// True only for a connected client with syncing enabled.
        /// </summary>
        private static bool Wanted => !Alone && !IAmHost && Plugin.ServerSync.Value;

        // === Joining ==================================================================================

        private static void Ask(bool force = false)
        {
            if (!active)
                return;
            if (!Wanted)
            {
                // Nobody to ask (alone, hosting, or syncing switched off): stop waiting for an answer.
                TreeRemote.Hold = false;
                TreeRemote.AwaitHost = false;
                return;
            }
            Register();
            // An id of 0 means no server peer is known yet, so the next Update retries; the
            // give-up check below does not run until a host id is known.
            long host = ZRoutedRpc.instance.GetServerPeerID();
            if (host == 0)
                return;
            if (!got && giveUpAt > 0f && Time.time > giveUpAt)
            {
                // They never did: carry on with our own tree (it is the tree we already play) and say so.
                giveUpAt = 0f;
                TreeRemote.AwaitHost = false;
                TreeRemote.Hold = false;
                Plugin.Log?.LogWarning("[Tree] The world host did not answer about the tree: playing our own. If their mod is older, the trees may differ.");
            }
            // The forced ask at game start skips the timer; Update calls hold off until askAt.
            if (!force && Time.time < askAt)
                return;
            // While the wait is still running, ask again every few seconds rather than once a minute.
            askAt = Time.time + (giveUpAt > 0f ? 5f : 60f);
            if (giveUpAt > 0f)
            {
                // The host's answer is still pending: hold the tree until it arrives.
                TreeRemote.Hold = true;
                TreeRemote.AwaitHost = true;
            }
            ZPackage pkg = new ZPackage();
            // Without a hash of our own, an empty string is sent, and it never equals the host's
            // hash because Give returns early on an empty one; the host then sends its tree.
            pkg.Write(TreeRemote.TextHash ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(host, RpcAsk, pkg);
        }

        private static void OnHead(long sender, ZPackage pkg)
        {
            if (!active || IAmHost || pkg == null)
                return;
            if (!EnemyDifficulty.TrustedSender(sender, ZRoutedRpc.instance.GetServerPeerID()))
                return;
            // The fields are read in the same order Give writes them: kind, revision, hash, count.
            int kind = pkg.ReadInt();
            string revision = pkg.ReadString();
            string hash = pkg.ReadString();
            int count = pkg.ReadInt();
            if (kind == (int)Kind.Same)
            {
                Done("The world host's tree matches ours (" + Short(revision) + ")");
                return;
            }
            if (kind == (int)Kind.Builtin)
            {
                // Marked as answered without calling Done, so Hold ends up false here, and the
                // next ask comes in 300 seconds.
                got = true;
                TreeRemote.AwaitHost = false;
                TreeRemote.Hold = false;
                askAt = Time.time + 300f;
                Plugin.Log?.LogInfo("[Tree] The world host has the tree from code - playing our own");
                return;
            }
            // A count outside 1..MaxParts is dropped before any buffer is allocated.
            if (kind != (int)Kind.Tree || count <= 0 || count > MaxParts)
                return;
            wantHash = hash;
            wantRevision = revision;
            // A new header replaces any half-received transfer.
            parts = new byte[count][];
            partsLeft = count;
        }

        private static void OnPart(long sender, ZPackage pkg)
        {
            // Slices that arrive before a header has set up parts are ignored.
            if (!active || IAmHost || pkg == null || parts == null)
                return;
            if (!EnemyDifficulty.TrustedSender(sender, ZRoutedRpc.instance.GetServerPeerID()))
                return;
            int index = pkg.ReadInt();
            byte[] data = pkg.ReadByteArray();
            // A repeated index is dropped, so partsLeft counts distinct slices only.
            if (index < 0 || index >= parts.Length || data == null || parts[index] != null)
                return;
            parts[index] = data;
            partsLeft--;
            if (partsLeft > 0)
                return;

            int total = 0;
            foreach (byte[] p in parts)
                total += p.Length;
            byte[] whole = new byte[total];
            int copy = 0;
            // Slices are joined in index order, whatever order they arrived in; for example, 49152
            // + 49152 + 1696 bytes rebuild a 100000-byte block.
            for (int i = 0; i < parts.Length; i++)
            {
                Array.Copy(parts[i], 0, whole, copy, parts[i].Length);
                copy += parts[i].Length;
            }
            // Cleared before unpacking, so stray slices are ignored until the next header.
            parts = null;
            string text;
            try
            {
                // This decoder does not throw on invalid bytes, so only Decompress can fail here.
                text = new UTF8Encoding(false, false).GetString(Utils.Decompress(whole));
            }
            catch (Exception e)
            {
                // What arrived could not be unpacked.
                Plugin.Log?.LogWarning("[Tree] The tree from the world host failed to decompress: " + e.Message);
                Done(null);
                return;
            }
            if (WebConfig.Hash(text) != wantHash)
            {
                // Arrived whole but not what was sent.
                Plugin.Log?.LogWarning("[Tree] The tree from the world host arrived broken - asking again.");
                // Setting askAt to 0 makes the next Update ask at once, and the host sends the
                // whole tree again.
                askAt = 0f;
                return;
            }
            TreeRemote.Take(text, "World host's tree (" + Short(wantRevision) + ")", false, true);
            Done("World host's tree accepted: " + Short(wantRevision));
        }

        // The host's answer is in hand: stop waiting and ask again only much later.
        private static void Done(string say)
        {
            got = true;
            TreeRemote.AwaitHost = false;
            TreeRemote.Hold = true;
            askAt = Time.time + 300f;
            if (say != null)
                Plugin.Log?.LogInfo("[Tree] " + say);
        }

        // A host whose tree changes under their world sends it again, whole, to everyone.
        private static void Changed()
        {
            if (!active || !IAmHost || !Plugin.ServerSync.Value || ZRoutedRpc.instance == null)
                return;
            // The cache is dropped so Slice compresses the new text.
            made = null; madeFor = null;
            // Target 0 with no hash of theirs: the null hash never matches, so everyone gets a
            // Tree header and its slices.
            Give(0, null);
        }

        // === Answering (host) =========================================================================

        private static void OnAsk(long sender, ZPackage pkg)
        {
            if (!active || !IAmHost || pkg == null || !Plugin.ServerSync.Value || ZRoutedRpc.instance == null)
                return;
            // The asker's id becomes the target, so only the asker receives the answer.
            Give(sender, pkg.ReadString());
        }

        private static void Give(long target, string theirs)
        {
            string text = TreeRemote.Text;
            string hash = TreeRemote.TextHash;
            ZPackage head = new ZPackage();
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(hash))
                return;
            if (theirs == hash)
            {
                head.Write((int)Kind.Same);
                head.Write(TreeRemote.Revision);
                head.Write(hash);
                // A count of 0 is still written, because OnHead always reads four fields.
                head.Write(0);
                ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcHead, head);
                return;
            }
            byte[][] chunk = Slice(text, hash);
            if (chunk == null)
                return;
            head.Write((int)Kind.Tree);
            head.Write(TreeRemote.Revision);
            head.Write(hash);
            head.Write(chunk.Length);
            // The header goes before the slices because OnPart drops any slice that arrives before
            // parts has been set up.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcHead, head);
            for (int i = 0; i < chunk.Length; i++)
            {
                ZPackage part = new ZPackage();
                part.Write(i);
                part.Write(chunk[i]);
                ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcPart, part);
            }
            Plugin.Log?.LogInfo("[Tree] Tree shared: " + chunk.Length + " slices, revision " + Short(TreeRemote.Revision));
        }

        // The tree text compressed and cut into slices. This is done once for a given text, not once per
        // asking peer.
        private static byte[][] Slice(string text, string hash)
        {
            if (made != null && madeFor == hash)
                return made;
            try
            {
                byte[] data = Utils.Compress(new UTF8Encoding(false).GetBytes(text));
                // This rounds up. For 100000 bytes, (100000 + 49151) / 49152 = 3 slices: two of
                // 49152 bytes and a last one of 1696.
                int count = (data.Length + Chunk - 1) / Chunk;
                // count is 0 only for empty compressed data.
                if (count <= 0 || count > MaxParts)
                {
                    Plugin.Log?.LogWarning("[Tree] The tree is too large to share over the network.");
                    return null;
                }
                byte[][] cut = new byte[count][];
                for (int i = 0; i < count; i++)
                {
                    int at = i * Chunk;
                    int length = Mathf.Min(Chunk, data.Length - at);
                    cut[i] = new byte[length];
                    Array.Copy(data, at, cut[i], 0, length);
                }
                madeFor = hash;
                made = cut;
                return cut;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Tree] The tree failed to slice: " + e.Message);
                // A null result makes Give send nothing, not even a header.
                return null;
            }
        }

        /// <summary>
        /// A revision longer than 40 characters keeps only its last 40; for example, a 50-character
        /// revision drops its first 10.
        /// </summary>
        private static string Short(string revision) => string.IsNullOrEmpty(revision) ? "no revision" : (revision.Length > 40 ? revision.Substring(revision.Length - 40) : revision);

        // === Lifecycle ================================================================================

        // Nothing of the wait carries across two worlds: the next one asks again in full.
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Game_Start
        {
            private static void Postfix()
            {
                active = true;
                got = false;
                askAt = 0f;
                // The 30-second wait starts here, and Ask repeats every 5 seconds while it runs.
                giveUpAt = Time.time + Wait;
                madeFor = null; made = null; parts = null;
                Register();
                Ask(force: true);
            }
        }

        [HarmonyPatch(typeof(Game), "Update")]
        private static class Poll
        {
            /// <summary>
            /// Runs every frame, but Ask returns early until askAt passes.
            /// </summary>
            private static void Postfix() => Ask();
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            private static void Prefix()
            {
                active = false;
                // Cleared so that the next world registers the handlers on its own RPC instance.
                registered = null;
                got = false;
                parts = null; made = null; madeFor = null;
                TreeRemote.Hold = false;
                TreeRemote.AwaitHost = false;
            }
        }
    }
}
