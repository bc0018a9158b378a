/*
 * Adjusts the local player's cold, freezing and wet status effects by percentages read from the
 * current progress stats, and holds the state for an optional remote settings file. Weather's two
 * Harmony postfixes run after the game's own setup and update methods, so they scale values the
 * game has already filled in. WebConfig stamps each queued Result with a generation number, and
 * Restart and Stop raise that number, so Tick drops anything produced for an older state when it
 * drains the queue. Cached downloads are stored as three header lines (source hash, base64 ETag,
 * body hash) followed by the body, written through a temporary file.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Weather
    {
        /// <summary>
        /// Returns 0 when no progress is loaded, so callers treat a missing profile as no bonus at
        /// all.
        /// </summary>
        public static float Get(Stat s)
        {
            Progress p = Progress.Current;
            return p != null ? p.Stats.Get(s) : 0f;
        }

        [HarmonyPatch(typeof(SE_Stats), "Setup", new Type[] { typeof(Character) })]
        private static class SE_Stats_Setup
        {
            private static void Postfix(SE_Stats __instance, Character character)
            {
                // Only the local player's effects are changed; other characters keep the values
                // the game set.
                if (character == null || character != Player.m_localPlayer)
                    return;
                // The effect's name hash picks the stat: cold and freezing share one resistance,
                // wet has its own, and any other effect returns untouched.
                int h = __instance.NameHash();
                float r;
                if (h == SEMan.s_statusEffectCold || h == SEMan.s_statusEffectFreezing)
                    r = Weather.Get(Stat.ColdResistPct);
                else if (h == SEMan.s_statusEffectWet)
                    r = Weather.Get(Stat.WetResistPct);
                else return;
                // Clamping to 0..1 keeps the factor 1 - r from turning a penalty into a bonus; a
                // stat of 1.4 becomes 1 and removes the penalty, while 0 or less returns with
                // nothing changed.
                r = Mathf.Clamp01(r);
                if (r <= 0f) return;

                // Only harmful values are scaled, so negative health changes shrink toward zero;
                // -2 per tick with r = 0.25 becomes -1.5, and positive values are left alone.
                if (__instance.m_healthPerTick < 0f) __instance.m_healthPerTick *= (1f - r);
                if (__instance.m_healthOverTime < 0f) __instance.m_healthOverTime *= (1f - r);
                // Multipliers below 1 are penalties, and Lerp moves them toward 1 by r; 0.5 with r
                // = 0.5 becomes 0.75. The stamina and eitr multipliers below follow the same rule.
                if (__instance.m_healthRegenMultiplier < 1f)
                    __instance.m_healthRegenMultiplier = Mathf.Lerp(__instance.m_healthRegenMultiplier, 1f, r);
                if (__instance.m_staminaRegenMultiplier < 1f)
                    __instance.m_staminaRegenMultiplier = Mathf.Lerp(__instance.m_staminaRegenMultiplier, 1f, r);
                if (__instance.m_eitrRegenMultiplier < 1f)
                    __instance.m_eitrRegenMultiplier = Mathf.Lerp(__instance.m_eitrRegenMultiplier, 1f, r);
                // A positive drain is the penalty here, so it is reduced by the same 1 - r factor
                // as health loss.
                if (__instance.m_staminaDrainPerSec > 0f)
                    __instance.m_staminaDrainPerSec *= (1f - r);
            }
        }

        [HarmonyPatch(typeof(SE_Wet), "UpdateStatusEffect")]
        private static class SE_Wet_Update
        {
            /// <summary>
            /// After the wet effect's own update, m_time is advanced by an extra dt times the
            /// drying stat as limited by StatText.Clamp, for the local player only and only when
            /// the raw stat is positive.
            /// </summary>
            private static void Postfix(SE_Wet __instance, float dt)
            {
                if (__instance.m_character == null || __instance.m_character != Player.m_localPlayer)
                    return;
                float d = Weather.Get(Stat.DryingPct);
                if (d > 0f)
                    __instance.m_time += dt * StatText.Clamp(Stat.DryingPct, d);
            }
        }
    }

    /// <summary>
    /// Static, shared state for the remote settings file; completed is a concurrent queue so
    /// results can be added from a background task and drained by Tick.
    /// </summary>
    public static class WebConfig
    {
        public const string DefaultUrl = "";
        private static ConfigEntry<bool> dev;
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<int> interval;
        private static ConfigEntry<int> intervalDev;
        private static ConfigEntry<int> tree;
        private static ConfigEntry<int> treeDev;
        private static readonly AcceptableValueRange<int> Seconds = new AcceptableValueRange<int>(5, 3600);
        private static readonly System.Collections.Concurrent.ConcurrentQueue<Result> completed =
            new System.Collections.Concurrent.ConcurrentQueue<Result>();
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private static System.Threading.CancellationTokenSource cancellation;
        private static System.Threading.Tasks.Task worker;
        private static string source;
        private static string hash;
        private static string etag;
        private static string lastText;
        private static string cachePath;
        private static string cacheDir;
        /// <summary>
        /// Time on clock, in seconds, when the next check is due; the status channel reports next
        /// minus elapsed time, and its reset callback sets it to 0.
        /// </summary>
        private static double next;
        private static RemoteStatus.Channel say;
        /// <summary>
        /// Raised by Restart and Stop; any result whose Generation differs is skipped in Tick.
        /// </summary>
        private static int generation;
        private static bool started;

        public static bool Dev { get { return dev != null && dev.Value; } }

        /// <summary>
        /// Does nothing when no entry is bound or the value is unchanged; the progress pool is
        /// switched before the entry is written.
        /// </summary>
        public static void SetDev(bool on)
        {
            ConfigEntry<bool> e = dev;
            if (e == null || e.Value == on) return;
            if (Progress.Current != null) Progress.Current.SwitchPool(on);
            e.Value = on;
        }

        public static event System.Action DevChanged;

        /// <summary>
        /// In dev mode inserts "dev/" after the last slash, so "a/b.cfg" becomes "a/dev/b.cfg"; a
        /// value without a slash, or any value outside dev mode, is returned as is.
        /// </summary>
        public static string Shelf(string url)
        {
            if (!Dev || string.IsNullOrEmpty(url)) return url;
            int i = url.LastIndexOf('/');
            return i >= 0 ? url.Substring(0, i + 1) + "dev/" + url.Substring(i + 1) : url;
        }

        /// <summary>
        /// True when no entry is bound.
        /// </summary>
        public static bool UseAuthorConfig { get { return enabled == null || enabled.Value; } }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters; used for cache headers
        /// and as the version shown in Tick.
        /// </summary>
        public static string Hash(string text)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)))
                    .Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Accepts only absolute addresses of at most 2048 characters with no user info and no
        /// fragment, using https, or http only when the host is loopback.
        /// </summary>
        public static bool Url(string text, out Uri address)
        {
            address = null;
            Uri parsed;
            if (string.IsNullOrWhiteSpace(text) || text.Length > 2048 ||
                !Uri.TryCreate(text, UriKind.Absolute, out parsed) ||
                !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Fragment) ||
                (parsed.Scheme != "https" && !(parsed.Scheme == "http" && parsed.IsLoopback)))
                return false;
            address = parsed;
            return true;
        }

        /// <summary>
        /// Defaults when entries are unbound: 15 seconds in dev mode, otherwise 300 for config
        /// checks and 600 for tree checks.
        /// </summary>
        public static int ConfigSeconds { get { return Dev ? (intervalDev == null ? 15 : intervalDev.Value) : (interval == null ? 300 : interval.Value); } }
        public static int TreeSeconds { get { return Dev ? (treeDev == null ? 15 : treeDev.Value) : (tree == null ? 600 : tree.Value); } }
        public static event System.Action ClockChanged;

        private static ConfigEntry<bool> autoUpdate;
        private static bool? hostAutoUpdate;
        public static event System.Action AutoUpdateChanged;
        /// <summary>
        /// Both the local entry (true when unbound) and the host override must allow it; a null
        /// host value means no override, and only an explicit false disables.
        /// </summary>
        public static bool AutoUpdate { get { return (autoUpdate == null || autoUpdate.Value) && hostAutoUpdate != false; } }

        /// <summary>
        /// Restart runs only when the combined AutoUpdate value flips, not on every change of the
        /// host value.
        /// </summary>
        public static void SetHostAutoUpdate(bool? value)
        {
            if (hostAutoUpdate == value) return;
            bool was = AutoUpdate;
            hostAutoUpdate = value;
            if (AutoUpdate == was) return;
            Restart();
            if (AutoUpdateChanged != null) AutoUpdateChanged();
        }
        public static ConfigEntry<bool> AutoUpdateEntry { get { return autoUpdate; } }

        public static void Bind(ConfigFile config)
        {
            // Places the cache file beside the plugin's config file; Restart later renames it per
            // dev mode.
            cacheDir = System.IO.Path.GetDirectoryName(config.ConfigFilePath);
            cachePath = System.IO.Path.Combine(cacheDir, "prirazo.pathofselnotix.web-cache.cfg");
        }

        /// <summary>
        /// Jitters a period by up to 10 percent either way, so 300 seconds becomes a value in
        /// 270..330; zero or negative periods pass through unchanged.
        /// </summary>
        public static double Spread(double seconds)
        {
            return seconds <= 0 ? seconds : seconds * (0.9d + UnityEngine.Random.value * 0.2d);
        }

        public sealed class Result
        {
            public int Generation;
            public string Text;
            public string Hash;
            public string ETag;
            public string Message;
            public bool Warning;
            public System.Collections.Generic.Dictionary<string, object> Values;
            public int Ignored;
        }

        public static void Begin()
        {
            // started must be set before Restart, which returns at once otherwise; the registered
            // countdown reads 0 while no source is set.
            started = true;
            say = RemoteStatus.Register("конфиг", () => source == null ? 0 : next - clock.Elapsed.TotalSeconds, () => next = 0);
            Restart();
        }

        public static void Stop()
        {
            started = false;
            // Raising generation makes Tick ignore results already queued, and cancellation
            // signals pending work.
            generation++;
            if (cancellation != null) cancellation.Cancel();
        }

        private static void Restart()
        {
            if (!started) return;
            // Clears every remembered value, so the next fetched result cannot match the old null
            // hash and is treated as new; cloud settings fall back to an empty dictionary.
            generation++;
            if (cancellation != null) cancellation.Cancel();
            source = null;
            hash = null;
            etag = null;
            lastText = null;
            Balance = BalanceOf(null);
            next = 0;
            RuntimeSettings.SetCloud(new System.Collections.Generic.Dictionary<string, object>());
            // Checks run in order: auto update off, web config disabled, then address missing or
            // rejected; each leaves source null.
            if (!AutoUpdate)
            {
                if (Plugin.Log != null) Plugin.Log.LogInfo("[Web config] Автообновление выключено: мод играет так, как установлен.");
                return;
            }
            if (enabled == null || !enabled.Value)
            {
                if (Plugin.Log != null) Plugin.Log.LogInfo("[Web config] Отключён: используются локальные настройки/профиль хоста.");
                return;
            }
            // Dev and normal modes use separate cache files so one shelf's download never loads as
            // the other's.
            if (cacheDir != null)
                cachePath = System.IO.Path.Combine(cacheDir,
                    "prirazo.pathofselnotix" + (Dev ? ".dev-web-cache.cfg" : ".web-cache.cfg"));
            string candidate = Shelf(DefaultUrl);
            if (string.IsNullOrWhiteSpace(candidate))
            {
                if (Plugin.Log != null) Plugin.Log.LogInfo("[Web config] Адрес не задан в сборке; сетевых запросов нет.");
                return;
            }

            Uri address;
            if (!Url(candidate, out address))
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[Web config] Требуется прямой HTTPS-адрес .cfg; используются локальные настройки/профиль хоста.");
                return;
            }
            source = address.AbsoluteUri;
            if (Plugin.Log != null) Plugin.Log.LogInfo("[Web config] Проверка общего конфига каждые " + ConfigSeconds.ToString() + " сек"
                + (Dev ? " (дев-полка)" : "") + ": " + address.GetLeftPart(UriPartial.Path));
        }

        public static void Tick()
        {
            RuntimeSettings.FinishWorldExit();
            Result result;
            while (completed.TryDequeue(out result))
            {
                // Results from an older generation, or arriving after Stop, are dropped without a
                // message.
                if (result.Generation != generation || !started) continue;
                // A parsed result with a new hash is applied only if SetCloud accepts it; if
                // SetCloud rejects it, none of the three branches runs and the result is dropped
                // silently.
                if (result.Values != null && result.Hash != hash && RuntimeSettings.SetCloud(result.Values))
                {
                    hash = result.Hash;
                    etag = result.ETag;
                    lastText = result.Text;
                    Balance = BalanceOf(result.Text);
                    if (Plugin.Log != null) Plugin.Log.LogInfo("[Web config] " + result.Message + "; настроек: " + result.Values.Count
                        + ", пропущено: " + result.Ignored
                        + ", версия: " + hash.Substring(0, 12));
                    RemoteStatus.Say(say, string.Format(L.Id("ui.web-config.updated-settings", "updated, {0} settings"), result.Values.Count), false);
                }
                else if (result.Values == null)
                {
                    LogOnce.Say("[Web config]", result.Message, result.Warning);
                    RemoteStatus.Say(say, Short(L.T(result.Message)), result.Warning);
                }
                else if (result.Hash == hash)
                {
                    // Keeps the previous ETag when the unchanged result carries none.
                    etag = result.ETag ?? etag;
                    LogOnce.Say("[Web config]", "Конфиг не изменился; повторное применение не требуется.", false);
                    RemoteStatus.Say(say, L.Id("ui.tree-remote.no-changes", "no changes"), false);
                }
            }
        }

        /// <summary>
        /// Keeps the text before the first period, so "Disk full. Retry" becomes "Disk full"; with
        /// no period, or one at the start, the whole message is returned.
        /// </summary>
        private static string Short(string message)
        {
            int at = message.IndexOf('.');
            return at <= 0 ? message : message.Substring(0, at);
        }

        /// <summary>
        /// The queued Result has no Values, so Tick reports it through the message branch.
        /// </summary>
        private static void Post(int gen, string message, bool warning = false)
        {
            completed.Enqueue(new Result { Generation = gen, Message = message, Warning = warning });
        }

        private static bool Parse(string text, System.Collections.Generic.Dictionary<string, RuntimeSettings.Spec> schema,
            out System.Collections.Generic.Dictionary<string, object> values, out int ignored, out string error)
        {
            return RuntimeSettings.ParseCfg(text, schema, out values, out ignored, out error);
        }

        public static string Balance = "";

        /// <summary>
        /// Uses only the first trimmed line starting with the "# pt-balance:" marker; "#
        /// pt-balance: v2" gives "v2", and a value longer than 16 characters gives "".
        /// </summary>
        private static string BalanceOf(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            foreach (string l in text.Split('\n'))
            {
                string t = l.Trim();
                if (t.StartsWith("# pt-balance:"))
                {
                    string v = t.Substring(13).Trim();
                    return v.Length <= 16 ? v : "";
                }
            }
            return "";
        }

        /// <summary>
        /// Header lines: hash of the address, base64 of the ETag (null becomes empty), hash of the
        /// body; the body follows unchanged.
        /// </summary>
        public static string Cache(string address, string text, string tag)
        {
            return "# pt-source: " + Hash(address) + "\n"
                + "# pt-etag: " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(tag ?? "")) + "\n"
                + "# pt-body-sha: " + Hash(text) + "\n" + text;
        }

        public static bool ReadCache(string raw, string address, int limit, out string text, out string tag)
        {
            text = null;
            tag = null;
            // The extra 2048 bytes over limit leave room for the three header lines.
            if (raw == null || System.Text.Encoding.UTF8.GetByteCount(raw) > limit + 2048) return false;
            int first = raw.IndexOf('\n');
            int second = first < 0 ? -1 : raw.IndexOf('\n', first + 1);
            int third = second < 0 ? -1 : raw.IndexOf('\n', second + 1);
            // The source line must match this address's hash, so a cache written for another
            // address is rejected.
            if (third < 0 || raw.Substring(0, first) != "# pt-source: " + Hash(address) ||
                !raw.Substring(first + 1, second - first - 1).StartsWith("# pt-etag: ") ||
                !raw.Substring(second + 1, third - second - 1).StartsWith("# pt-body-sha: "))
                return false;
            text = raw.Substring(third + 1);
            // A body whose hash differs from the stored one is treated as corrupt and returns
            // false.
            if (raw.Substring(second + 1, third - second - 1) != "# pt-body-sha: " + Hash(text))
            {
                text = null;
                return false;
            }
            try
            {
                // Skips the 11 characters of the "# pt-etag: " prefix before decoding; bad base64
                // lands in the catch and clears both outputs.
                tag = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(
                    raw.Substring(first + 1, second - first - 1).Substring(11)));
                return tag.Length <= 512;
            }
            catch
            {
                text = null;
                tag = null;
                return false;
            }
        }

        private static string ReadLimited(System.IO.Stream stream, int limit)
        {
            using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Throws before writing once the total would pass limit, so memory never holds
                    // more than limit bytes.
                    if (memory.Length + read > limit) throw new System.IO.InvalidDataException("Download size limit exceeded");
                    memory.Write(buffer, 0, read);
                }
                // The decoder throws on invalid UTF-8 rather than substituting characters.
                return new System.Text.UTF8Encoding(false, true).GetString(memory.ToArray());
            }
        }

        private static void Save(string path, string address, string text, string tag, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A uniquely named temp file in the same folder is written first, so the target is
            // only ever swapped whole via Replace or Move.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(temp, Cache(address, text, tag), new System.Text.UTF8Encoding(false));
                // Cancellation is checked again before the swap, so a cancelled save leaves the
                // old cache in place.
                token.ThrowIfCancellationRequested();
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null);
                else System.IO.File.Move(temp, path);
            }
            finally
            {
                // Removes the temp file when a failure or cancellation leaves it behind.
                if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp);
            }
        }
    }
}
