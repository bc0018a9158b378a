using UnityEngine;

namespace PassiveTree
{
    // Carried-over points from the earlier content. Held points are counted up to the tree's free
    // room on every check; what does not fit is noted aside as spare. Wipe takes them away for good.
    public static class LegacyPoints
    {
        private const string Key = "pt.legacy.points";   // carried-over balance
        private const string Extra = "pt.legacy.extra";  // held back while the tree was full
        private const string Done = "pt.legacy.done";    // the old levels were added up, only once per character

        private static int Read(Player p, string key)
        {
            // A missing entry, a missing dictionary or text that is not a whole number all read as
            // 0, so callers never see a parse failure.
            return p?.m_customData != null
                && p.m_customData.TryGetValue(key, out var raw)
                && int.TryParse(raw, out var v) ? v : 0;
        }

        public static int Held(Player p) => Read(p, Key);
        public static int Spare(Player p) => Read(p, Extra);
        public static int All(Player p) => Held(p) + Spare(p);

        // Once per character: the old content's points are stored as the carried-over balance.
        public static void Remember(Player p, int old)
        {
            // Done is set before the zero check, so a character with no old points is also marked
            // and never counted again.
            if (p?.m_customData == null || p.m_customData.ContainsKey(Done)) return;
            p.m_customData[Done] = "1";
            if (old <= 0) return;
            p.m_customData[Key] = old.ToString();
            Plugin.Log?.LogInfo($"[Очки] прежний контент: {old} очков перенесено за персонажем");
        }

        // What may go into the tree right now.
        public static int Counted(Player p, int room) => Mathf.Clamp(Held(p), 0, Mathf.Max(0, room));

        // Notes how much of the carried balance does not fit into the free room.
        public static void KeepSpare(Player p, int room)
        {
            if (p?.m_customData == null) return;
            // Only the part above the free room is spare; with Held 12 and room 5 the spare is 7,
            // and a negative room counts as 0.
            var extra = Mathf.Max(0, Held(p) - Mathf.Max(0, room));
            // Unchanged spare is left alone, so frequent checks do not rewrite the custom data.
            if (extra == Spare(p)) return;
            if (extra > 0) p.m_customData[Extra] = extra.ToString();
            else p.m_customData.Remove(Extra);
        }

        // The player's answer to the old points: they are taken from this character for good.
        public static int Wipe(Player p)
        {
            // The total is read before the keys go, so the caller gets what was taken; Done stays
            // set so Remember cannot bring the points back.
            var had = All(p);
            if (p?.m_customData == null) return 0;
            p.m_customData.Remove(Key);
            p.m_customData.Remove(Extra);
            p.m_customData[Done] = "1";
            return had;
        }
    }
}
