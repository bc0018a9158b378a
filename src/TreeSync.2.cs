using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // The host hands its clients the tree it is actually using, so every machine in one world plays the same tree.
    public static class TreeSync
    {
        private const string RpcAsk = "PassiveTree_TreeAsk";   // client -> host: "what are you playing?" with the version you hold
        private const string RpcHead = "PassiveTree_TreeHead"; // host -> client: how many parts, and the version you will be served
        private const string RpcPart = "PassiveTree_TreePart"; // host -> client: one part

        /// <summary>
        /// Each part carries at most 48 KiB of compressed tree, so a 100,000-byte blob goes out as
        /// (100000 + 49151) / 49152 = 3 parts.
        /// </summary>
        private const int Chunk = 49152;
        /// <summary>
        /// A cap checked on both ends: the host refuses to slice past it and a client drops a head
        /// that announces more, so a head cannot make a client allocate an unbounded array.
        /// </summary>
        private const int MaxParts = 64;
        private const float Wait = 30f;     // how long a client waits out an answer that does not come before playing its own

        private static ZRoutedRpc registered;
        private static bool active;
        private static float askAt;
        private static float giveUpAt;
        private static bool got;

        // The host's half: it sends the tree it is using.
        private static string madeFor;
        private static byte[][] made;

        // The client's half
        private static string wantHash;
        private static string wantRevision;
        private static byte[][] parts;
        private static int partsLeft;
        private static bool subscribed;

        public static void Register()
        {
            // The Applied subscription is taken once per process and outlives sessions, unlike the
            // RPC handlers.
            if (!subscribed)
            {
                TreeRemote.Applied += Changed;
                subscribed = true;
            }

            // Registration is tied to one ZRoutedRpc instance; a new instance after a reconnect
            // gets the handlers again, while the same one is never registered twice.
            if (!active || ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
            {
                return;
            }

            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcHead, OnHead);
            ZRoutedRpc.instance.Register<ZPackage>(RpcPart, OnPart);
            registered = ZRoutedRpc.instance;
        }

        private static bool Alone { get { return ZNet.instance == null || ZRoutedRpc.instance == null; } }
        private static bool IAmHost { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }
        private static bool Wanted { get { return !Alone && !IAmHost && Plugin.ServerSync.Value; } }

        // ---------------------------------------------------------------------
        // The client's half
        // ---------------------------------------------------------------------
        private static void Ask(bool force = false)
        {
            if (!active)
            {
                return;
            }

            if (!Wanted)
            {
                // Not asking is not the same as being refused: nothing held over the host stays valid without a host.
                TreeRemote.Hold = false;
                TreeRemote.AwaitHost = false;
                return;
            }

            Register();

            long server = ZRoutedRpc.instance.GetServerPeerID();
            if (server == 0)
            {
                return;
            }

            // Once the wait has run out without an answer, the local tree is released; giveUpAt
            // drops to zero so later asks use the slow interval and this warning is logged once.
            if (!got && giveUpAt > 0f && Time.time > giveUpAt)
            {
                giveUpAt = 0f;
                TreeRemote.AwaitHost = false;
                TreeRemote.Hold = false;
                Plugin.Log?.LogWarning("[Tree] Хозяин мира не ответил про дерево: играем своим. Если у него мод старее, деревья могут разойтись.");
            }

            if (!force && Time.time < askAt)
            {
                return;
            }

            // While still waiting on the host: every 5s. After giving up: every 60s.
            askAt = Time.time + (giveUpAt > 0f ? 5f : 60f);

            // Until the host's answer lands, hold off the local tree.
            if (giveUpAt > 0f)
            {
                TreeRemote.Hold = true;
                TreeRemote.AwaitHost = true;
            }

            var want = new ZPackage();
            // An empty hash still asks, but can never equal a host hash, so the host then serves
            // the full tree.
            want.Write(TreeRemote.TextHash ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcAsk, new object[] { want });
        }

        private static void OnHead(long sender, ZPackage pkg)
        {
            if (!active || IAmHost || pkg == null) { return; }
            // Only the host may hand over a tree.
            if (!EnemyDifficulty.TrustedSender(sender, ZRoutedRpc.instance.GetServerPeerID())) { return; }

            int kind = pkg.ReadInt();
            string revision = pkg.ReadString();
            string hash = pkg.ReadString();
            int count = pkg.ReadInt();

            if (kind == (int)Kind.Same)
            {
                Done("Дерево хозяина мира совпало с нашим (" + Short(revision) + ")");
                return;
            }

            if (kind == (int)Kind.Builtin)
            {
                got = true;
                TreeRemote.AwaitHost = false;
                TreeRemote.Hold = false;
                askAt = Time.time + 300f;
                Plugin.Log?.LogInfo("[Tree] У хозяина мира дерево из кода - играем своим");
                return;
            }

            // Any other kind, or a count outside 1..MaxParts, is ignored and leaves any transfer
            // already under way untouched.
            if (kind != (int)Kind.Tree || count <= 0 || count > MaxParts) { return; }

            wantHash = hash;
            wantRevision = revision;
            // A new head throws away parts gathered for an earlier head, so pieces of two versions
            // are never joined.
            parts = new byte[count][];
            partsLeft = count;
        }

        private static void OnPart(long sender, ZPackage pkg)
        {
            if (!active || IAmHost || pkg == null || parts == null) { return; }
            if (!EnemyDifficulty.TrustedSender(sender, ZRoutedRpc.instance.GetServerPeerID())) { return; }

            int index = pkg.ReadInt();
            byte[] bytes = pkg.ReadByteArray();

            // Out of range, null or repeated indexes are dropped so partsLeft only counts each
            // slot once.
            if (index < 0 || index >= parts.Length || bytes == null || parts[index] != null) { return; }

            parts[index] = bytes;
            partsLeft--;

            if (partsLeft > 0) { return; }

            // All in: join, decompress, and take it only if it is the one the head said was coming.
            int total = 0;
            foreach (byte[] p in parts) { total += p.Length; }

            byte[] blob = new byte[total];
            int at = 0;
            for (int i = 0; i < parts.Length; i++) { Array.Copy(parts[i], 0, blob, at, parts[i].Length); at += parts[i].Length; }

            // Cleared before decoding so a failed or mismatched blob can never be joined again by
            // a late part.
            parts = null;

            string text;
            try
            {
                // Decoding does not throw on bad UTF-8 here; a corrupt text is caught by the hash
                // check below instead.
                text = new System.Text.UTF8Encoding(false, false).GetString(Utils.Decompress(blob));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Tree] Дерево от хозяина мира не разжалось: " + ex.Message);
                Done(null);
                return;
            }

            // A mismatch leaves got false and resets askAt, so the next poll asks again at once.
            if (WebConfig.Hash(text) != wantHash)
            {
                Plugin.Log?.LogWarning("[Tree] Дерево от хозяина мира приехало битым - спрашиваем заново.");
                askAt = 0f;
                return;
            }

            // Only the text whose hash matched the head is adopted.
            TreeRemote.Take(text, "Дерево хозяина мира (" + Short(wantRevision) + ")", false, true);
            Done("Дерево хозяина мира принято: " + Short(wantRevision));
        }

        private static void Done(string say)
        {
            got = true;
            TreeRemote.AwaitHost = false;
            // Hold stays on after an answer: the host's tree, or the equal local one, is what this
            // client plays until the session ends.
            TreeRemote.Hold = true;
            // After an answer the client re-asks only every 5 minutes.
            askAt = Time.time + 300f;
            if (say != null)
            {
                Plugin.Log?.LogInfo("[Tree] " + say);
            }
        }

        // Whatever the host is using is what it must hand over - including a tree it picks up later.
        private static void Changed()
        {
            if (!active || !IAmHost || !Plugin.ServerSync.Value || ZRoutedRpc.instance == null) { return; }
            // The cached slices belong to the old tree; dropping them forces Give to recompress.
            made = null;
            madeFor = null;
            // Target 0 with no hash sends the new tree to every peer rather than one joiner.
            Give(0L, null);
        }

        private static void OnAsk(long sender, ZPackage pkg)
        {
            if (!active || !IAmHost || pkg == null || !Plugin.ServerSync.Value || ZRoutedRpc.instance == null) { return; }
            // The first string of the ask is the hash the client already holds.
            Give(sender, pkg.ReadString());
        }

        private static void Give(long target, string theirs)
        {
            string text = TreeRemote.Text;
            string hash = TreeRemote.TextHash;
            var head = new ZPackage();

            // With no tree text the host stays silent, leaving the client to fall back once its
            // wait runs out.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(hash)) { return; }

            // A matching hash costs one small head instead of the whole tree.
            if (theirs == hash)
            {
                head.Write((int)Kind.Same);
                head.Write(TreeRemote.Revision);
                head.Write(hash);
                head.Write(0);
                ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcHead, new object[] { head });
                return;
            }

            byte[][] slice = Slice(text, hash);
            if (slice == null) { return; }

            head.Write((int)Kind.Tree);
            head.Write(TreeRemote.Revision);
            head.Write(hash);
            head.Write(slice.Length);
            // The head goes before the parts because a client drops parts that arrive with no head
            // in place.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcHead, new object[] { head });

            for (int i = 0; i < slice.Length; i++)
            {
                var part = new ZPackage();
                part.Write(i);
                part.Write(slice[i]);
                ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcPart, new object[] { part });
            }

            Plugin.Log?.LogInfo(string.Format("[Tree] Дерево роздано: {0} кусков, версия {1}", slice.Length, Short(TreeRemote.Revision)));
        }

        // Computed once per tree, not once per joiner.
        private static byte[][] Slice(string text, string hash)
        {
            // Cache keyed by hash; a changed tree has a different hash and is sliced anew.
            if (made != null && madeFor == hash) { return made; }

            try
            {
                byte[] blob = Utils.Compress(new System.Text.UTF8Encoding(false).GetBytes(text));
                // Rounds up, so a blob of exactly 49152 bytes is one part and 49153 bytes is two.
                int count = (blob.Length + Chunk - 1) / Chunk;

                if (count <= 0 || count > MaxParts)
                {
                    Plugin.Log?.LogWarning("[Tree] Дерево слишком велико, чтобы раздать его по сети.");
                    return null;
                }

                var slice = new byte[count][];
                for (int i = 0; i < count; i++)
                {
                    int at = i * Chunk;
                    // Only the last part may be shorter than Chunk.
                    int size = Mathf.Min(Chunk, blob.Length - at);
                    slice[i] = new byte[size];
                    Array.Copy(blob, at, slice[i], 0, size);
                }

                madeFor = hash;
                made = slice;
                return slice;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Tree] Дерево не нарезалось: " + ex.Message);
                return null;
            }
        }

        private static string Short(string revision)
        {
            if (string.IsNullOrEmpty(revision)) { return "без версии"; }
            // Keeps the last 40 characters of a long revision for log lines.
            return revision.Length > 40 ? revision.Substring(revision.Length - 40) : revision;
        }

        // ---------------------------------------------------------------------
        // Lifecycle
        // ---------------------------------------------------------------------
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Game_Start
        {
            private static void Postfix()
            {
                active = true;
                got = false;
                askAt = 0f;
                // The client waits until Wait seconds past start for a host reply before playing
                // its own tree.
                giveUpAt = Time.time + Wait;
                madeFor = null;
                made = null;
                parts = null;
                Register();
                // force skips the interval gate so the first ask goes out immediately.
                Ask(true);
            }
        }

        // Polled every frame; Ask itself is interval-gated.
        [HarmonyPatch(typeof(Game), "Update")]
        private static class Poll
        {
            private static void Postfix()
            {
                Ask();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            private static void Prefix()
            {
                // Clearing registered lets the next world register on its own ZRoutedRpc instance.
                active = false;
                registered = null;
                got = false;
                parts = null;
                made = null;
                madeFor = null;
                // Leaving a world releases any hold so the next session starts from the local
                // tree.
                TreeRemote.Hold = false;
                TreeRemote.AwaitHost = false;
            }
        }

        /// <summary>
        /// The order fixes the int values sent over the wire, so host and client must share it.
        /// </summary>
        private enum Kind { Tree, Same, Builtin }
    }
}
