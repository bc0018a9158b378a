/*
 * Converts packet lists to and from one string: ';' separates records, '|' separates fields and
 * ',' separates facts. Text fields are URI-escaped so separators inside values survive. Ready and
 * Trim apply per-owner caps to delivery and storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree
{
    public static class CraftWorkQueue
    {
        /// <summary>
        /// Maximum packets per owner handed over by one Ready call.
        /// </summary>
        public const int PerPump = 20;
        public const int MaxPerOwner = 200;

        public sealed class Packet
        {
            public long Owner;
            public CraftWork Work;
            public bool Sent;
        }

        static string E(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// Skips bad records silently: wrong field count, zero owner, amount outside 1..10000,
        /// non-integer station or bad escaping. Nine-field records get an empty Object, and an
        /// empty string yields an empty list.
        /// </summary>
        public static List<Packet> Parse(string value)
        {
            var list = new List<Packet>();
            foreach (var record in (value ?? "").Split(';'))
            {
                var p = record.Split('|');
                if (p.Length != 9 && p.Length != 10)
                {
                    continue;
                }

                try
                {
                    if (!long.TryParse(p[0], out var owner) || owner == 0 || !int.TryParse(p[4], out var amount) || amount <= 0 || amount > 10000 || !int.TryParse(p[5], out var station))
                    {
                        continue;
                    }

                    var work = new CraftWork(Uri.UnescapeDataString(p[1]), Uri.UnescapeDataString(p[2]), Uri.UnescapeDataString(p[3]), amount) {Station = station, Token = Uri.UnescapeDataString(p[7]), Object = p.Length == 10 ? Uri.UnescapeDataString(p[9]) : ""};
                    foreach (var fact in p[6].Split(','))
                    {
                        // An empty fact list serializes as "", which would otherwise parse as one
                        // empty fact.
                        if (fact.Length > 0)
                        {
                            work.Facts.Add(Uri.UnescapeDataString(fact));
                        }
                    }

                    list.Add(new Packet {Owner = owner, Work = work, Sent = p[8] == "1"});
                }
                catch (UriFormatException)
                {
                }
            }

            return list;
        }

        public static string Serialize(IEnumerable<Packet> list)
        {
            // Facts are written sorted, so order after a round trip can differ; Object is always
            // written, giving ten fields.
            return string.Join(";", list.Select(p => string.Join("|", p.Owner, E(p.Work.Profession), E(p.Work.Action), E(p.Work.Subject), p.Work.Amount, p.Work.Station, string.Join(",", p.Work.Facts.OrderBy(x => x).Select(E)), E(p.Work.Token), p.Sent ? 1 : 0, E(p.Work.Object))));
        }

        public static Packet[] Ready(IEnumerable<Packet> list, ISet<long> online)
        {
            // Grouping keeps list order, so an online owner with 25 packets gets the oldest 20.
            return list.GroupBy(p => p.Owner).Where(g => online.Contains(g.Key)).SelectMany(g => g.Take(PerPump)).ToArray();
        }

        /// <summary>
        /// Removes each owner's earliest packets above MaxPerOwner: 205 packets lose the first 5,
        /// and the method returns 5.
        /// </summary>
        public static int Trim(List<Packet> list)
        {
            var removed = 0;
            foreach (var group in list.GroupBy(p => p.Owner).Where(g => g.Count() > MaxPerOwner).ToList())
            {
                foreach (var packet in group.Take(group.Count() - MaxPerOwner).ToList())
                {
                    list.Remove(packet);
                    removed++;
                }
            }

            return removed;
        }
    }
}
