/*
 * Downloads a text of per-node stat values from a configured address on a background task, and on
 * the main thread turns each new text into a table keyed by node id and stat whose values
 * overwrite matching mods on built nodes. Begin registers a status channel and starts polling
 * through Restart, which bumps a generation counter and cancels the previous loop so its results
 * are ignored. Tick must be called repeatedly on the main thread: it hashes each received text,
 * skips one equal to the last accepted, parses it and calls Plugin.RefreshNumbers. Apply then
 * writes the table onto Tree.Nodes, options included.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;

namespace PassiveTree
{
    /// <summary>
    /// The tree's numbers from the web shelf: lines "node id/Stat = value" that set that stat's
    /// value on that node (its options included), over the stock tree, before power scaling.
    /// Polled like the web config and the tree; a build without an address polls nothing and the
    /// stock numbers stand.
    /// </summary>
    public static class TreeValues
    {
        public const string DefaultUrl = "";
        /// <summary>
        /// Texts over 1,048,576 UTF-8 bytes are dropped without being queued.
        /// </summary>
        private const int MaxBytes = 1024 * 1024;
        /// <summary>
        /// Carries downloads from the background loop to Tick, each tagged with the generation that
        /// started its loop.
        /// </summary>
        private static readonly ConcurrentQueue<(int gen, string text)> done = new ConcurrentQueue<(int, string)>();
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private static Dictionary<string, Dictionary<Stat, float>> values = new Dictionary<string, Dictionary<Stat, float>>(StringComparer.Ordinal);
        private static CancellationTokenSource cancellation;
        private static RemoteStatus.Channel say;
        private static string source, hash, cacheDir;
        /// <summary>
        /// Clock seconds at which the next poll is due; the status reset callback sets it to 0,
        /// which ends the wait loop so the next download starts within half a second.
        /// </summary>
        private static double next;
        private static int generation;
        private static bool started;

        /// <summary>The balance tag of the numbers in force ("# pt-balance:"), or empty.</summary>
        public static string Balance = "";

        public static void Bind(ConfigFile config)
        {
            cacheDir = System.IO.Path.GetDirectoryName(config.ConfigFilePath);
        }

        public static void Begin()
        {
            started = true;
            say = RemoteStatus.Register("числа", () => source == null ? 0 : next - clock.Elapsed.TotalSeconds, () => next = 0);
            WebConfig.DevChanged += Restart;
            Restart();
        }

        private static void Restart()
        {
            // DevChanged can fire before Begin; this guard keeps Restart from polling then.
            if (!started) return;
            // Texts already queued by the old loop still carry the old generation, so Tick skips
            // them.
            generation++;
            cancellation?.Cancel();
            // With source null the status callback reports 0 seconds, since nothing is polled.
            source = null;
            next = 0;
            string where = WebConfig.Shelf(DefaultUrl);
            if (!WebConfig.AutoUpdate || string.IsNullOrWhiteSpace(where))
            {
                Plugin.Log?.LogInfo("[Tree values] No address polled: the tree keeps the numbers of its build.");
                return;
            }
            if (!WebConfig.Url(where, out Uri address))
            {
                Plugin.Log?.LogWarning("[Tree values] The address in the build is not valid; the tree keeps the numbers of its build.");
                return;
            }
            source = address.AbsoluteUri;
            cancellation = new CancellationTokenSource();
            // The loop captures these copies, so a later Restart cannot redirect or un-cancel it.
            int gen = generation;
            var token = cancellation.Token;
            string url = source;
            Task.Run(async () =>
            {
                using (var http = new System.Net.Http.HttpClient())
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            string text = await http.GetStringAsync(url, token);
                            if (System.Text.Encoding.UTF8.GetByteCount(text) <= MaxBytes) done.Enqueue((gen, text));
                        }
                        catch (Exception e) when (!token.IsCancellationRequested) { Plugin.Log?.LogWarning("[Tree values] " + e.Message); }
                        // Success or failure, the loop waits a spread interval, checking every 500
                        // ms for cancellation or a reset of next.
                        next = clock.Elapsed.TotalSeconds + WebConfig.Spread(WebConfig.TreeSeconds);
                        while (!token.IsCancellationRequested && clock.Elapsed.TotalSeconds < next) await Task.Delay(500);
                    }
            });
        }

        /// <summary>Takes in numbers that came from the shelf; a change rescales the tree.</summary>
        public static void Tick()
        {
            while (done.TryDequeue(out var r))
            {
                // Stale generations are skipped until the queue is empty.
                if (r.gen != generation || !started) continue;
                string h = WebConfig.Hash(r.text);
                if (h == hash) { RemoteStatus.Say(say, L.Id("ui.tree-remote.no-changes", "no changes")); continue; }
                hash = h;
                // The whole table and Balance are replaced by the new text.
                values = Parse(r.text, out Balance, out int count);
                Plugin.Log?.LogInfo("[Tree values] " + count + " numbers, version " + h.Substring(0, 12));
                RemoteStatus.Say(say, count.ToString(CultureInfo.InvariantCulture));
                Plugin.RefreshNumbers();
            }
        }

        private static Dictionary<string, Dictionary<Stat, float>> Parse(string text, out string balance, out int count)
        {
            var read = new Dictionary<string, Dictionary<Stat, float>>(StringComparer.Ordinal);
            balance = "";
            count = 0;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // Only the first tag line counts; 13 is the length of "# pt-balance:".
                if (line.StartsWith("# pt-balance:") && balance.Length == 0) { balance = line.Substring(13).Trim(); continue; }
                int slash = line.IndexOf('/'), eq = line.IndexOf('=');
                // eq < slash also rejects a line without '=' (eq is -1). For "A1/Speed = 5", slash
                // is 2 and eq is 9, giving "Speed" as the stat and "5" as the value.
                if (line.StartsWith("#") || slash <= 0 || eq < slash) continue;
                // Unknown stat names, unparsable numbers, NaN and magnitudes above 10000 (infinity
                // included) are skipped; a repeated id and stat keeps the later value but both
                // lines are counted.
                if (!Enum.TryParse(line.Substring(slash + 1, eq - slash - 1).Trim(), out Stat stat)
                    || !float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                    || float.IsNaN(v) || Math.Abs(v) > 10000f) continue;
                string id = line.Substring(0, slash).Trim();
                if (!read.TryGetValue(id, out var row)) read[id] = row = new Dictionary<Stat, float>();
                row[stat] = v;
                count++;
            }
            // A tag longer than 16 characters is discarded entirely.
            if (balance.Length > 16) balance = "";
            return read;
        }

        /// <summary>Sets the shelf's numbers on the built nodes.</summary>
        public static void Apply()
        {
            foreach (var kv in values)
            {
                // Ids absent from the built tree are ignored.
                if (!Tree.Nodes.TryGetValue(kv.Key, out Node node)) continue;
                Set(node.Mods, kv.Value);
                // The node's row also applies to every option's mods.
                if (node.Options != null) foreach (var o in node.Options) Set(o.Mods, kv.Value);
            }
        }

        private static void Set(List<Mod> mods, Dictionary<Stat, float> row)
        {
            for (int i = 0; i < mods.Count; i++)
            {
                // Mods whose key has no entry keep their value; several mods with the same key all
                // get it.
                if (!row.TryGetValue(mods[i].Key, out float v)) continue;
                Mod m = mods[i];
                m.Value = v;
                // Writing the element back stores the changed value in the list.
                mods[i] = m;
            }
        }
    }
}
