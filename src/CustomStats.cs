/*
 * Registers stats from other mods under numbers computed from their string ids. Add derives the
 * number with a stable hash, records the id and number, and hands the display text to StatText,
 * while Find, Has and Known answer lookups afterwards.
 */
using System.Collections.Generic;

namespace PassiveTree
{
    /// <summary>
    /// Stats another mod registers, behind the numbers they sit at.
    ///
    /// The id is turned into a number the same way for everyone, so the same stat is the same
    /// number wherever it is met.
    /// </summary>
    public static class CustomStats
    {
        const int Base = 2_000_000, Span = 8_000_000;

        static readonly Dictionary<string, Stat> byId = new Dictionary<string, Stat>(System.StringComparer.Ordinal);
        static readonly HashSet<int> numbers = new HashSet<int>();

        public static bool Has(int stat) => numbers.Contains(stat);

        /// <summary>Taken already, by a registered or a built-in stat?</summary>
        public static bool Known(int stat) => numbers.Contains(stat) || System.Enum.IsDefined(typeof(Stat), stat);

        /// <param name="stat">The number the stat was registered as.</param>
        public static bool Find(string id, out Stat stat)
        {
            stat = Stat.MaxHealthFlat;
            return id != null && byId.TryGetValue(id, out stat);
        }

        public static IEnumerable<string> Ids => byId.Keys;

        /// <returns>False when the id or the number is taken already.</returns>
        public static bool Add(string id, string text, bool percent, bool flag)
        {
            if (byId.ContainsKey(id)) return false;
            // The hash is cast to uint before the modulo, so the remainder is never negative and n
            // lies in 2,000,000 to 9,999,999. If two ids land on the same number, the second Add
            // fails and nothing is recorded for it.
            int n = Base + (int)((uint)id.GetStableHashCode() % Span);
            if (!numbers.Add(n)) return false;
            var stat = (Stat)n;
            byId[id] = stat;
            StatText.AddCustom(stat, text, percent, flag);
            return true;
        }
    }
}
