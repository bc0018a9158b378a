using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// The reward of making it through the Halls of Oaths: every tier reached marks a pair of points,
    /// kept in the player's own custom data so the bank follows the character.
    ///
    /// A finished run is recorded in the world per player ("runid x tier" codes); each character
    /// picks its grants up by itself, and each run counts only once.
    /// </summary>
    public static class HallsPoints
    {
        /// <summary>Player custom data: the tiers reached, comma-separated.</summary>
        const string MarksKey = "pt.halls.marks";
        /// <summary>Ids of the runs already counted, so the same grant cannot count twice.</summary>
        const string AppliedKey = "pt.halls.applied";
        /// <summary>World key prefix, followed by the player id: the run codes granted to that player.</summary>
        const string GrantPrefix = "pov_hallsgrant_";

        /// <summary>Points per tier reached.</summary>
        public const int PerTier = 2;
        public const int Tiers = 4;

        public static HashSet<int> Marks(Player p)
        {
            var set = new HashSet<int>();
            // A missing key or player yields an empty set; entries that are not numbers or fall
            // outside 1..Tiers are dropped on read.
            if (p?.m_customData == null || !p.m_customData.TryGetValue(MarksKey, out var raw))
            {
                return set;
            }
            foreach (var part in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part, out var t) && t >= 1 && t <= Tiers)
                {
                    set.Add(t);
                }
            }
            return set;
        }

        /// <summary>The bank in points: tiers reached x 2, capped at all tiers.</summary>
        public static int Granted(Player p) => Mathf.Min(PerTier * Tiers, Marks(p).Count * PerTier);

        public static bool Has(Player p, int tier) => Marks(p).Contains(tier);

        /// <summary>Writes a reached tier into the saved player data; returns how many new tiers were marked. Idempotent by run id.</summary>
        public static int Apply(Player p, string runId, int tier)
        {
            if (p == null || tier < 1)
            {
                return 0;
            }

            // Characters that have no custom data yet get an empty dictionary, so the writes below
            // have somewhere to go.
            p.m_customData ??= new Dictionary<string, string>();
            p.m_customData.TryGetValue(AppliedKey, out var applied);
            applied ??= "";
            var seen = new HashSet<string>(applied.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            // A run id already counted returns at once, so the grant codes that Tick re-reads
            // every 2 seconds add nothing a second time.
            if (seen.Contains(runId))
            {
                return 0;
            }

            var marks = Marks(p);
            var before = marks.Count;
            // A tier above Tiers still marks the run as applied, but adds no mark.
            if (tier >= 1 && tier <= Tiers)
            {
                marks.Add(tier);
            }
            p.m_customData[MarksKey] = string.Join(",", marks.OrderBy(x => x));
            seen.Add(runId);
            // Bounded: a player can reset dungeons dozens of times over a career; old ids are never asked for again.
            p.m_customData[AppliedKey] = string.Join(",", seen.Skip(Math.Max(0, seen.Count - 40)));
            var gained = marks.Count - before;
            Plugin.Log?.LogInfo($"[Чертоги] очки посвящения: ступень {tier}, новых пар {gained}, всего {Granted(p)}");
            Progress.Current?.RecomputeStats();
            return gained;
        }

        /// <summary>
        /// Registers the grant in the world for every given player; each keeps its last 12 run codes.
        /// </summary>
        public static void Record(string runId, int tier, IEnumerable<long> players)
        {
            foreach (var id in players)
            {
                var key = GrantPrefix + id.ToString(CultureInfo.InvariantCulture);
                WorldKeys.Get(key, out var raw);
                var runs = (raw ?? "").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Dashes in the run id become x, so the run code is run id, x, tier; Tick splits
                // at the last x to get the tier back.
                var code = runId.Replace("-", "x") + "x" + tier;
                if (!runs.Contains(code))
                {
                    runs.Add(code);
                }
                // The key and the value are passed as one string split by a space, so neither may
                // contain a space; only the last 12 codes are kept.
                WorldKeys.Set(key + " " + string.Join(".", runs.Skip(Math.Max(0, runs.Count - 12))));
            }
        }

        static float next;

        public static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null || Time.time < next)
            {
                return;
            }
            // The world keys are polled at most every 2 seconds of game time rather than every
            // frame.
            next = Time.time + 2f;
            if (!WorldKeys.Get(GrantPrefix + p.GetPlayerID().ToString(CultureInfo.InvariantCulture), out var raw)
                || string.IsNullOrEmpty(raw))
            {
                return;
            }
            foreach (var code in raw.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // cut > 0 rejects codes that start with x or have none, since they hold no run id.
                var cut = code.LastIndexOf('x');
                if (cut > 0 && int.TryParse(code.Substring(cut + 1), out var t))
                {
                    var id = code.Substring(0, cut);
                    var gained = Apply(p, id, t);
                    if (gained > 0)
                    {
                        HallsUI.Points(gained, Granted(p));
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        static class OnUpdate
        {
            static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    // An error here is logged and swallowed, so a bad grant code can never break
                    // the player's Update.
                    try { Tick(); }
                    catch (Exception ex) { LogOnce.Say("[Чертоги]", "очки: " + ex.Message, true); }
                }
            }
        }
    }
}
