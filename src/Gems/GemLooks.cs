/*
 * Keeps the set of gem ids whose visual effects the local player hides. Hidden parses the stored
 * string into a cached set and rebuilds it only when the local player or the string changes, and
 * IsHidden queries that set. SetHidden writes a new sorted string and refreshes GemAuras. OnBoard
 * lists the board's gems that have a look to hide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Gems
{
    // The gem visual effects the local player hides from her own view. The
    // list lives on the player (Player.m_customData["pt.gemlook"],
    // comma-separated gem ids) and only changes what this client shows.
    public static class GemLooks
    {
        public const string Key = "pt.gemlook";

        /// <summary>
        /// The parsed set, with the player and raw string it was parsed from; only Hidden rewrites
        /// the set.
        /// </summary>
        static readonly HashSet<string> hidden = new HashSet<string>();
        static Player cachedFor;
        static string cachedRaw;
        // How many times a look was toggled.
        public static int Changes { get; private set; }

        static HashSet<string> Hidden()
        {
            var p = Player.m_localPlayer;
            string raw = null;
            if (p != null && p.m_customData != null) p.m_customData.TryGetValue(Key, out raw);
            // With the same player and the same string, the parsed set is reused.
            if (p == cachedFor && raw == cachedRaw) return hidden;
            cachedFor = p; cachedRaw = raw;
            hidden.Clear();
            if (!string.IsNullOrEmpty(raw))
                foreach (var s in raw.Split(',')) if (s.Length > 0) hidden.Add(s);
            return hidden;
        }

        public static bool IsHidden(string gemId)
        { return !string.IsNullOrEmpty(gemId) && Hidden().Contains(gemId); }

        public static void SetHidden(string gemId, bool hide)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.m_customData == null || string.IsNullOrEmpty(gemId)) return;
            // The change is made on a copy, so the cached set changes only when Hidden next reads
            // the new string.
            var h = new HashSet<string>(Hidden());
            // Hiding an id already hidden, or showing one not hidden, changes nothing: no write,
            // no count and no refresh.
            if (hide ? !h.Add(gemId) : !h.Remove(gemId)) return;
            // An empty set removes the key. Otherwise the ids are sorted ordinally, so the same
            // set always gives the same string.
            if (h.Count == 0) p.m_customData.Remove(Key);
            else p.m_customData[Key] = string.Join(",", h.OrderBy(x => x, StringComparer.Ordinal));
            Changes++;
            // Visual effects only: the scheme's shape and levels do not move,
            // so the light, the presentations and the card strip follow the
            // eyes, not GemPlayer.Changed.
            GemAuras.SchemeChanged();
            Plugin.Log?.LogInfo("[GemLooks] " + gemId + " visual effects " + (hide ? "off" : "on"));
        }
        public static bool HasOptions(GemDef d) { return d != null && d.Role == Role.Aura; }
        // The gems that have a look to hide: supports have none.
        public static bool Listed(GemDef d)
        { return d != null && d.Role != Role.Support && d.Role != Role.Hidden; }

        // Every listed gem on the player's board, once each, in board cell
        // order, auras first.
        public static List<GemDef> OnBoard()
        {
            var r = new List<GemDef>();
            var got = new HashSet<string>();
            var st = GemPlayer.State;
            // With no board state, or with the gem system off, the list is empty.
            if (st == null || !GemSystem.On) return r;
            foreach (var c in GemBoard.Cells)
            {
                var g = st.At(c.Id);
                if (g != null && Listed(g.Def) && got.Add(g.Def.Id)) r.Add(g.Def);
            }
            // Where keeps order, so auras come first and each group stays in board cell order.
            return r.Where(HasOptions).Concat(r.Where(d => !HasOptions(d))).ToList();
        }
    }
}
