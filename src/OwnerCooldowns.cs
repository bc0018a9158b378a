using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Cooldown start times kept in the player's custom data under one key, each an absolute time on the world's
    /// clock, so they survive a reload. Entries older than an hour, or lying in the future, are dropped on save.
    /// </summary>
    public static class OwnerCooldowns
    {
        public const string Key = "pt.icd";

        /// <summary>Entries older than this many seconds are not saved, so the record cannot grow without bound.</summary>
        private const double Keep = 3600d;

        private static readonly Dictionary<string, double> started
            = new Dictionary<string, double>(StringComparer.Ordinal);

        private static Player cachedFor;

        private static double Now
        {
            // Falls back to Unity time when no network clock exists.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }
        }

        private static void Load(Player p)
        {
            // The parsed record is cached for one player; a different player reloads it from their
            // data.
            if (ReferenceEquals(cachedFor, p)) return;
            cachedFor = p;
            started.Clear();
            string raw;
            if (p?.m_customData == null || !p.m_customData.TryGetValue(Key, out raw) || string.IsNullOrEmpty(raw))
                return;
            foreach (var part in raw.Split(';'))
            {
                // The last '=' splits the name from the time, so names may themselves hold '=';
                // entries without a name or with a bad number are skipped.
                int at = part.LastIndexOf('=');
                double t;
                if (at > 0 && double.TryParse(part.Substring(at + 1), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out t))
                    started[part.Substring(0, at)] = t;
            }
        }

        private static void Save(Player p)
        {
            if (p?.m_customData == null) return;
            double now = Now;
            var kept = new List<string>();
            // Only entries between zero and one hour old are written; an empty record removes the
            // key.
            foreach (var kv in started)
                if (kv.Value <= now && now - kv.Value < Keep)
                    kept.Add(kv.Key + "=" + kv.Value.ToString("R", CultureInfo.InvariantCulture));
            if (kept.Count == 0) p.m_customData.Remove(Key);
            else p.m_customData[Key] = string.Join(";", kept.ToArray());
        }

        /// <summary>Seconds since the cooldown last started, or infinity if it has not. Does not change the
        /// record.</summary>
        public static double Since(Player p, string family)
        {
            if (p == null || string.IsNullOrEmpty(family)) return double.PositiveInfinity;
            Load(p);
            double t;
            if (!started.TryGetValue(family, out t)) return double.PositiveInfinity;
            double since = Now - t;
            return since < 0d ? double.PositiveInfinity : since;   // a clock that ran backwards owes no wait
        }

        public static bool Ready(Player p, string family, float seconds)
        {
            return Since(p, family) >= seconds;
        }

        /// <summary>What is still owed: zero when it is ready.</summary>
        public static float Remaining(Player p, string family, float seconds)
        {
            double since = Since(p, family);
            // A cooldown never started owes nothing.
            return double.IsInfinity(since) ? 0f : Mathf.Max(0f, seconds - (float)since);
        }

        public static void Start(Player p, string family)
        {
            if (p == null || string.IsNullOrEmpty(family)) return;
            Load(p);
            started[family] = Now;
            Save(p);
        }

        /// <summary>Starts the cooldown if it is ready, and tells whether it did.</summary>
        public static bool TryStart(Player p, string family, float seconds)
        {
            if (p == null || string.IsNullOrEmpty(family) || !Ready(p, family, seconds)) return false;
            Start(p, family);
            return true;
        }

        /// <summary>Forgets one cooldown, or every cooldown with the given prefix; saves only if something was
        /// removed.</summary>
        public static void Reset(Player p, string familyOrPrefix, bool prefix = false)
        {
            if (p == null || string.IsNullOrEmpty(familyOrPrefix)) return;
            Load(p);
            if (prefix ? RemoveWhere(k => k.StartsWith(familyOrPrefix, StringComparison.Ordinal))
                       : started.Remove(familyOrPrefix))
                Save(p);
        }

        private static bool RemoveWhere(Func<string, bool> match)
        {
            var drop = new List<string>();
            foreach (var k in started.Keys) if (match(k)) drop.Add(k);
            foreach (var k in drop) started.Remove(k);
            return drop.Count > 0;
        }

        /// <summary>Forgets the cached player and its record, so the next access reloads it.</summary>
        public static void ForgetCache() { cachedFor = null; started.Clear(); }
    }
}
