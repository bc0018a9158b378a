/*
 * Keeps the latest known release (Latest, Url, Notes, Newer) and refreshes it on each Tick by
 * draining a concurrent queue of three-string results. Tick then decides whether a new check is
 * due: only after Begin, with the config entry bound and on, WebConfig.AutoUpdate set, at least
 * six hours since the last attempt, and no earlier worker still running. Compare orders dotted
 * version strings numerically, and Field reads a quoted value for a key from JSON-like text.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.UI;

namespace PassiveTree
{
    public static class UpdateNotice
    {
        public static bool Newer;
        public static string Latest = "";
        public static string Url = "";
        public static string Notes = "";

        private const double EverySeconds = 6 * 3600.0;
        /// <summary>
        /// Each entry is {version, url, notes}, read by index in Tick.
        /// </summary>
        private static readonly ConcurrentQueue<string[]> done
            = new ConcurrentQueue<string[]>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static ConfigEntry<bool> enabled;
        private static Task worker;
        private static double next;
        private static bool started;
        public const string DefaultUrl = "";

        public static void Bind(ConfigFile config)
        {
        }

        public static void Begin()
        {
            started = true;
            // Zero makes the first eligible Tick due at once.
            next = 0;
        }

        public static void Tick()
        {
            // Results are drained before the enable checks, so they apply even while checking is
            // off.
            while (done.TryDequeue(out string[] r))
            {
                Latest = r[0];
                Url = r[1];
                Notes = r[2];
                // Only strictly greater counts: "4.12.1-beta2" equals 4.12.1, so Newer stays
                // false.
                Newer = Compare(Latest, "4.12.1") > 0;
                if (Newer)
                    Plugin.Log?.LogInfo("[Update] вышла версия " + Latest
                        + (Url.Length > 0 ? ": " + Url : ""));
            }
            if (!started || enabled == null || !enabled.Value
                || !WebConfig.AutoUpdate) return;
            if (clock.Elapsed.TotalSeconds < next
                || (worker != null && !worker.IsCompleted)) return;
            // The next slot is set before the address lookup, so a failed lookup still waits six
            // hours.
            next = clock.Elapsed.TotalSeconds + EverySeconds;
            if (!WebConfig.Url("", out Uri address)) return;
            _ = address.AbsoluteUri;
        }

        // по точкам, с нуля где нет цифры: "4.8" == "4.8.0"
        // ("4.10" последнего -betaN не обрезаем - "4.10-beta2" == 4.10)
        public static int Compare(string a, string b)
        {
            string[] x = (a ?? "").Split('.'), y = (b ?? "").Split('.');
            // The shorter list is padded with zeros, so "4.8" equals "4.8.0", while "4.10" beats
            // "4.9" because 10 > 9.
            int n = Math.Max(x.Length, y.Length);
            for (int i = 0; i < n; i++)
            {
                // A part too large for int fails TryParse and counts as 0.
                int xi = i < x.Length && int.TryParse(Digits(x[i]),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int v) ? v : 0;
                int yi = i < y.Length && int.TryParse(Digits(y[i]),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int w) ? w : 0;
                if (xi != yi) return xi < yi ? -1 : 1;
            }
            return 0;
        }

        private static string Digits(string s)
        {
            var d = new System.Text.StringBuilder();
            foreach (char c in s ?? "")
            { if (!char.IsDigit(c)) break; d.Append(c); }
            return d.Length > 0 ? d.ToString() : "0"; // "4.12.1-beta1" -> 1, не 111
        }

        // "ключ": "значение" - без JSON-библиотеки
        private static string Field(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Matches the first occurrence of the quoted key anywhere in the text; if any later
            // piece is missing, the result is "".
            int i = text.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (i < 0) return "";
            int q = text.IndexOf(':', i);
            if (q < 0) return "";
            int s = text.IndexOf('"', q + 1);
            if (s < 0) return "";
            int e = text.IndexOf('"', s + 1);
            if (e < 0) return "";
            // The value is everything between the next two quotes after the colon, trimmed, so
            // "tag": " v1 " gives "v1".
            return text.Substring(s + 1, e - s - 1).Trim();
        }
    }
}
