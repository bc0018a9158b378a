/*
 * Records, per trade, the first time each milestone is reached, and serializes those stamps
 * together with deed counters, pick bits and a pick count into an event JSON fragment. Mark writes
 * a "seconds|biome|level" string built by Now, but only when its key is still absent. Took stamps
 * a specific node pick through Mark and then increments that trade's pick counter. Append reads
 * those same keys back, splitting each stamp on '|'.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    // Per-trade progress stamps kept in Player.m_customData, so they ride the player-file save.
    // Each mark records play seconds, current biome and progression level the first time it is hit.
    public static class ProfStats
    {
        /// <summary>
        /// Stamps live under "pt.prof.&lt;trade&gt;.t.&lt;what&gt;" and the pick counter under
        /// "pt.prof.&lt;trade&gt;.pickcount"; Append rebuilds both patterns, so they must stay in
        /// step.
        /// </summary>
        const string Key = "pt.prof.";

        // Play seconds from Valheim's own stats (time in base + time out of base), best across
        // the profile's stat sets; 0 when no profile is loaded.
        public static float PlaySeconds()
        {
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (prof?.m_playerStats == null)
                return 0f;
            float secs = 0f;
            foreach (PlayerProfile.PlayerStats stat in prof.m_playerStats)
                if (stat?.m_stats != null)
                {
                    // TryGetValue leaves the value at 0 when a stat is missing. The sets are
                    // compared, not summed: a set with 100+50 and another with 120 gives 150.
                    stat.m_stats.TryGetValue(PlayerStatType.TimeInBase, out float play);
                    stat.m_stats.TryGetValue(PlayerStatType.TimeOutOfBase, out float session);
                    secs = Mathf.Max(secs, play + session);
                }
            return secs;
        }

        static string Now(Player p)
        {
            string biome = p != null ? p.GetCurrentBiome().ToString() : "";
            // Builds a value such as "3600|Meadows|2". The player is null gives an empty biome,
            // and no current Progress gives level 0. Invariant digits let Append copy the numbers
            // straight into JSON.
            return Mathf.RoundToInt(PlaySeconds()).ToString(CultureInfo.InvariantCulture) + "|"
                + biome + "|" + (Progress.Current?.Level ?? 0).ToString(CultureInfo.InvariantCulture);
        }

        public static void Mark(Player p, string trade, string what)
        {
            if (p?.m_customData == null) return;
            string k = Key + trade + ".t." + what;
            // Only the first hit is stored; later calls for the same mark leave the original stamp
            // untouched.
            if (!p.m_customData.ContainsKey(k))
                p.m_customData[k] = Now(p);
        }

        public static void Took(Player p, string trade, string nodeId, int pick)
        {
            if (p?.m_customData == null) return;
            Mark(p, trade, "took." + nodeId + "." + pick);
            string k = Key + trade + ".pickcount";
            p.m_customData.TryGetValue(k, out var cur);
            // A missing or unparsable count is treated as 0, so the first pick stores "1".
            int.TryParse(cur, out var n);
            p.m_customData[k] = (n + 1).ToString(CultureInfo.InvariantCulture);
        }

        // Appends play time and, when any trade has progress, the `prof` block to the event JSON.
        public static void Append(StringBuilder sb, Player p, Progress pr)
        {
            if (p?.m_customData == null || pr == null) return;
            var lists = new StringBuilder();
            bool any = false;
            foreach (var def in Professions.All)
            foreach (var trade in def.Trades)
            {
                if (trade == null) continue;
                // Keeps only counters with a positive count, so "did" lists just deeds actually
                // done.
                var counters = Deeds.Counters(trade.Id).Select(c => (c, Deeds.Count(p, trade.Id, c)))
                    .Where(x => x.Item2 > 0).ToList();
                int halves = Professions.TotalHalves(pr, trade.Id);
                // A trade with no deeds and no halves is left out entirely, even if it has stamps.
                if (counters.Count == 0 && halves == 0) continue;
                // The comma goes before every trade entry except the first one written.
                if (any) lists.Append(',');
                any = true;
                lists.Append('"').Append(trade.Id).Append("\":{\"h\":").Append(halves);
                var bits = Professions.Bits(pr, trade.Id);
                lists.Append(",\"pick\":{");
                bool first = true;
                foreach (var bit in bits)
                {
                    // Zero-valued bits are omitted from "pick".
                    if (bit.Value == 0) continue;
                    if (!first) lists.Append(','); first = false;
                    lists.Append('"').Append(bit.Key).Append("\":").Append(bit.Value);
                }
                lists.Append("},\"did\":{");
                first = true;
                foreach (var (c, cnt) in counters) { if (!first) lists.Append(','); first = false; lists.Append('"').Append(c).Append("\":").Append(cnt); }
                lists.Append("},\"t\":{");
                first = true;
                string pfx = Key + trade.Id + ".t.";
                foreach (var kv in p.m_customData)
                {
                    if (!kv.Key.StartsWith(pfx)) continue;
                    string[] v = kv.Value.Split('|');
                    // Any stamp that does not split into exactly three parts is skipped. Seconds
                    // and level are copied unquoted, and the biome is quoted.
                    if (v.Length != 3) continue;
                    if (!first) lists.Append(','); first = false;
                    lists.Append('"').Append(kv.Key.Substring(pfx.Length)).Append("\":[")
                         .Append(v[0]).Append(",\"").Append(v[1]).Append("\",").Append(v[2]).Append(']');
                }
                lists.Append("},\"n\":");
                p.m_customData.TryGetValue(Key + trade.Id + ".pickcount", out var cur);
                lists.Append(int.TryParse(cur, out var n) ? n : 0).Append('}');
            }
            // Play time is appended whenever the guard passes, even when no trade qualifies for
            // the "prof" block.
            sb.Append(",\"play\":").Append(Mathf.RoundToInt(PlaySeconds()).ToString(CultureInfo.InvariantCulture));
            if (any)
                sb.Append(",\"prof\":{").Append(lists).Append('}');
        }
    }
}
