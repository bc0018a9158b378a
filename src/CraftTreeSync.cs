/*
 * Keeps a client's craft tree in step with the host's. On joining, the client sends the hash of
 * its own tree text to the server. The host answers with a head message: either Same, or Tree with
 * a part count, followed by numbered compressed chunks. The client fills the chunks into slots by
 * index, joins and decompresses them, checks the result against the announced hash, and then
 * adopts the text. Game.Start resets state, registers the handlers and asks at once. Game.Update
 * asks again every 10 seconds until an answer settles it. ZNetScene.OnDestroy clears all of it.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class CraftTreeSync
    {
        /// <summary>
        /// Sent as an int in the head message: Tree announces a part count, Same says the client's
        /// hash already matches the host's.
        /// </summary>
        private enum Kind { Tree, Same }

        private const string RpcAsk = "PassiveTree_CraftTreeAsk";
        private const string RpcHead = "PassiveTree_CraftTreeHead";
        private const string RpcPart = "PassiveTree_CraftTreePart";
        /// <summary>
        /// With 64 parts of 48 KiB each, the compressed tree is capped at 48*1024*64 = 3,145,728
        /// bytes; Slice refuses anything larger.
        /// </summary>
        private const int Chunk = 48 * 1024;
        private const int MaxParts = 64;

        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on, so Register adds them
        /// again only when a new instance appears.
        /// </summary>
        private static ZRoutedRpc registered;
        private static bool active;

        /// <summary>
        /// Client-side receive state: got marks an answer, askAt is the earliest time of the next
        /// ask, wantHash is the hash from the head, parts holds chunks by index and partsLeft
        /// counts the empty slots.
        /// </summary>
        private static bool got;
        private static float askAt;
        private static string wantHash;
        private static byte[][] parts;
        private static int partsLeft;

        /// <summary>
        /// Host-side cache of the last slicing, keyed by the hash it was made for.
        /// </summary>
        private static string madeFor;
        private static byte[][] made;

        private static bool Alone { get { return ZNet.instance == null || ZRoutedRpc.instance == null; } }
        private static bool IAmHost { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }
        /// <summary>
        /// True only on a connected client, not on the host, and only with the ServerSync option
        /// on.
        /// </summary>
        private static bool Wanted { get { return !Alone && !IAmHost && Plugin.ServerSync.Value; } }
        /// <summary>True when no host tree is wanted, or the host's answer has come.</summary>
        public static bool Settled { get { return !Wanted || got; } }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Game_Start
        {
            private static void Postfix()
            {
                active = true;
                got = false;
                askAt = 0f;
                parts = null; made = null; madeFor = null;
                if (!CraftTree.Loaded) CraftTree.Load();
                Register();
                Ask(true);
            }
        }

        [HarmonyPatch(typeof(Game), "Update")]
        private static class Poll
        {
            private static void Postfix()
            {
                Ask(false);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            private static void Prefix()
            {
                active = false;
                registered = null;
                got = false;
                parts = null; made = null; madeFor = null;
                CraftTree.UseHostText(null);
            }
        }

        private static void Register()
        {
            // Registers nothing after Exit has run or before the routed RPC system exists.
            if (!active || ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcHead, OnHead);
            ZRoutedRpc.instance.Register<ZPackage>(RpcPart, OnPart);
            registered = ZRoutedRpc.instance;
        }

        // Every few seconds until answered: the host's rules file may simply not exist yet when we log in.
        private static void Ask(bool force = false)
        {
            // force skips both the got check and the timer; Game_Start passes true to ask
            // immediately.
            if (!active || !Wanted || (got && !force)) return;
            if (!force && Time.time < askAt) return;
            // The timer is moved before the server check, so while the server peer id is still 0
            // the next try waits 10 seconds.
            askAt = Time.time + 10f;

            Register();
            long server = ZRoutedRpc.instance.GetServerPeerID();
            if (server == 0) return;

            if (!CraftTree.Loaded) CraftTree.Load();
            ZPackage pkg = new ZPackage();
            // With no local hash an empty string is sent; Give never answers with an empty hash,
            // so it cannot be a match.
            pkg.Write(CraftTree.TextHash ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcAsk, new object[] { pkg });
        }

        private static void OnHead(long sender, ZPackage pkg)
        {
            if (!active || IAmHost || pkg == null) return;
            // Heads and parts are taken only from the sender EnemyDifficulty.TrustedSender accepts
            // for the server peer id.
            if (!EnemyDifficulty.TrustedSender(sender, ZRoutedRpc.instance.GetServerPeerID())) return;

            int kind = pkg.ReadInt();
            string hash = pkg.ReadString();
            int count = pkg.ReadInt();

            if (kind == (int)Kind.Same)
            {
                got = true;
                Plugin.Log?.LogInfo("[CraftTree] Ремесленное дерево хозяина совпало с нашим");
                return;
            }
            // A Tree head with 0 parts or more than MaxParts is ignored.
            if (kind != (int)Kind.Tree || count <= 0 || count > MaxParts) return;

            // A new head replaces any half-filled array, so chunks from an earlier transfer are
            // discarded.
            wantHash = hash;
            parts = new byte[count][];
            partsLeft = count;
        }

        private static void OnPart(long sender, ZPackage pkg)
        {
            if (!active || IAmHost || pkg == null || parts == null) return;
            if (!EnemyDifficulty.TrustedSender(sender, ZRoutedRpc.instance.GetServerPeerID())) return;

            int i = pkg.ReadInt();
            byte[] data = pkg.ReadByteArray();
            // Out-of-range indexes, null data and repeated indexes are dropped, so partsLeft falls
            // once per slot; with 3 parts it reaches 0 on the third distinct index.
            if (i < 0 || i >= parts.Length || data == null || parts[i] != null) return;

            parts[i] = data;
            if (--partsLeft > 0) return;

            int size = 0;
            foreach (byte[] p in parts) size += p.Length;
            byte[] all = new byte[size];
            int at = 0;
            for (int k = 0; k < parts.Length; k++)
            {
                Array.Copy(parts[k], 0, all, at, parts[k].Length);
                at += parts[k].Length;
            }

            // Cleared before decoding, so after any failure only a fresh head can start a new
            // transfer.
            parts = null;
            string text;
            // Decompression errors are caught; got stays false, so Ask tries again after its usual
            // 10 seconds.
            try { text = new UTF8Encoding(false, false).GetString(Utils.Decompress(all)); }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[CraftTree] Дерево хозяина не разжалось: " + e.Message);
                return;
            }

            if (WebConfig.Hash(text) != wantHash)
            {
                // A zero timer makes the next Update ask again at once.
                askAt = 0f;
                Plugin.Log?.LogWarning("[CraftTree] Дерево хозяина приехало битым - спрашиваем заново");
                return;
            }

            got = true;
            CraftTree.UseHostText(text);
            Plugin.Log?.LogInfo("[CraftTree] Принято ремесленное дерево хозяина мира: узлов " + CraftTree.Nodes.Count);
        }

        // The host decides whether a client needs the tree at all.
        private static void OnAsk(long sender, ZPackage pkg)
        {
            // The host answers only when its own ServerSync option is on.
            if (!active || !IAmHost || pkg == null || !Plugin.ServerSync.Value) return;
            string theirs = pkg.ReadString();
            Give(sender, theirs);
        }

        private static void Give(long target, string theirs)
        {
            if (!CraftTree.Loaded) CraftTree.Load();
            string text = CraftTree.Text, hash = CraftTree.TextHash;
            // With no tree text or hash the host stays silent and the client keeps asking every 10
            // seconds.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(hash)) return;

            if (theirs == hash)
            {
                // Same revision: a small note, never the whole tree.
                ZPackage note = new ZPackage();
                note.Write((int)Kind.Same);
                note.Write(hash);
                note.Write(0);
                ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcHead, new object[] { note });
                return;
            }

            // Null means the tree was too large or could not be compressed; the client then gets
            // no answer.
            byte[][] cut = Slice(text, hash);
            if (cut == null) return;

            ZPackage head = new ZPackage();
            head.Write((int)Kind.Tree);
            head.Write(hash);
            head.Write(cut.Length);
            // The head goes out before the parts, and OnPart drops any part that arrives while no
            // array exists.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcHead, new object[] { head });

            for (int i = 0; i < cut.Length; i++)
            {
                ZPackage part = new ZPackage();
                part.Write(i);
                part.Write(cut[i]);
                ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcPart, new object[] { part });
            }
            Plugin.Log?.LogInfo("[CraftTree] Ремесленное дерево роздано: " + cut.Length + " кусков");
        }

        private static byte[][] Slice(string text, string hash)
        {
            // Repeated asks for the same revision reuse the cached chunks instead of compressing
            // again.
            if (made != null && madeFor == hash) return made;
            try
            {
                byte[] all = Utils.Compress(new UTF8Encoding(false).GetBytes(text));
                // Ceiling division: 100,000 compressed bytes give (100000+49151)/49152 = 3 parts
                // of 49152, 49152 and 1696 bytes.
                int n = (all.Length + Chunk - 1) / Chunk;
                if (n <= 0 || n > MaxParts) return null;

                byte[][] cut = new byte[n][];
                for (int i = 0; i < n; i++)
                {
                    // Only the last chunk is shorter; it takes the bytes that remain after its
                    // offset.
                    int off = i * Chunk, len = Mathf.Min(Chunk, all.Length - off);
                    cut[i] = new byte[len];
                    Array.Copy(all, off, cut[i], 0, len);
                }
                madeFor = hash; made = cut;
                return cut;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[CraftTree] Дерево не нарезалось: " + e.Message);
                return null;
            }
        }
    }
}
