using System.Collections.Generic;

namespace PassiveTree.Loot
{
    // The tier names, in one place.
    public static class TierNames
    {
        /// <summary>
        /// The number of tiers in the current scheme, so T1 through T8.
        /// </summary>
        public const int Scheme = 8;
        /// <summary>
        /// The envelope mark for the eight-tier scheme.
        /// </summary>
        public const string EnvelopeMark = "tiers8";

        // A tier id of the old scheme, renamed to the eight-tier one.
        public static string FromOld(string id)
        {
            // The old five-tier ids move up by three, so old T5 becomes T8. Ids that are not old
            // tiers pass through unchanged.
            switch (id)
            {
                case "T5": return "T8";
                case "T4": return "T7";
                case "T3": return "T6";
                case "T2": return "T5";
                case "T1": return "T4";
                default: return id;
            }
        }

        // The number after the T. No digit after "T": no tier id.
        public static int Number(string id)
        {
            int v;
            // Returns -1 for null, "T", a non-numeric suffix, or anything that does not start with
            // 'T'. For example, "T7" gives 7.
            return id != null && id.Length > 1 && id[0] == 'T' && int.TryParse(id.Substring(1), out v) ? v : -1;
        }

        // T1/T2/T3.
        public static bool Reserved(string id) { int n = Number(id); return n >= 1 && n <= 3; }

        public static readonly HashSet<string> OwnerWeightedTop = new HashSet<string> { "gear.potential" };
    }
}
