using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>Player bases: beds merged into clusters, per-player activity, and ward circles.
    ///
    /// A base is a run of beds where each bed is within <c>merge</c> of another — not a
    /// shared owner. So one player can own several separated bases, while two allies living in the
    /// same house still count as one.
    ///
    /// Two deliberate limits keep it sane:
    ///   - only beds are considered (a lone chest in the wilds is not a base);
    ///   - only prefabs that actually have a Bed / PrivateArea component are even looked at.</summary>
    public static class Bases
    {
        public sealed class Base
        {
            public Vector3 Center;
            public int      Beds;
            public string   Id;            // deterministic, so the screen can keep its prefs across refreshes
            public readonly HashSet<long> Owners = new HashSet<long>();
            public bool     Active;        // an owner is online, or was seen recently
            public bool     Online;

            public string OwnersText()
            {
                return string.Join("_", Owners);
            }
        }

        private const string SeenKey = "pov_enc_seen_";   // last day each player was on the server

        /// <summary>PrefabNames of every bed / ward in the world. Computed once.</summary>
        private static List<string> bedPrefabs, wardPrefabs;

        private static void Prefabs()
        {
            // The lists are built only once and never rebuilt. If the scene is not ready yet,
            // nothing is cached and the next call tries again.
            if (bedPrefabs != null || ZNetScene.instance == null)
            {
                return;
            }
            bedPrefabs = new List<string>();
            wardPrefabs = new List<string>();
            foreach (GameObject g in ZNetScene.instance.m_prefabs)
            {
                // Entries in the prefab list can be null, so they are skipped.
                if (g == null)
                {
                    continue;
                }
                if (g.GetComponent<Bed>() != null)
                {
                    bedPrefabs.Add(g.name);
                }
                if (g.GetComponent<PrivateArea>() != null)
                {
                    wardPrefabs.Add(g.name);
                }
            }
        }

        /// <summary>ZDOs instanced from these prefabs.</summary>
        private static List<ZDO> All(List<string> names)
        {
            List<ZDO> list = new List<ZDO>();
            if (names == null || ZDOMan.instance == null)
            {
                return list;
            }
            // Every name is tracked before any is collected.
            foreach (string n in names)
            {
                ZdoRegistry.Track(n);
            }
            foreach (string n in names)
            {
                ZdoRegistry.Of(n, list);
            }
            return list;
        }

        /// <summary>Record when each online player was last seen. Server-only.</summary>
        public static void Touch()
        {
            if (!EncounterWorld.IsServer)
            {
                return;
            }
            int day = EncounterWorld.Day;
            foreach ((Vector3 _, long id) in EncounterWorld.Players())
            {
                // Id 0 is skipped, so no last-seen key is ever written for it.
                if (id != 0)
                {
                    string key = SeenKey + id.ToString(CultureInfo.InvariantCulture);
                    // The key is only written when the stored day differs from today, so calling
                    // this repeatedly within one day does not rewrite it.
                    if (!WorldKeys.Get(key, out string have) || have != day.ToString(CultureInfo.InvariantCulture))
                    {
                        WorldKeys.Set(key + " " + day.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
        }

        public static int LastSeen(long id)          // -999 = never seen / unknown
        {
            if (WorldKeys.Get(SeenKey + id.ToString(CultureInfo.InvariantCulture), out string v) &&
                int.TryParse(v, out int d))
            {
                return d;
            }
            return -999;
        }

        public static List<Base> Scan(float merge, int activeDays)
        {
            Prefabs();

            // Beds that are actually placed, with their owner.
            List<(Vector3 pos, long owner, string uid)> beds = new List<(Vector3, long, string)>();
            foreach (ZDO z in All(bedPrefabs))
            {
                long owner = z.GetLong(ZDOVars.s_owner);
                // Beds with owner 0 are left out, so unclaimed beds never create or join a base.
                if (owner != 0)
                {
                    beds.Add((z.GetPosition(), owner,
                        z.m_uid.UserID.ToString("x") + "-" + z.m_uid.ID.ToString("x"))); // stable across scans
                }
            }

            // Union-find by proximity: a bed joins the base of each bed within `merge` of it.
            // Connectivity, not centroids — a long settlement strung along a road stays one base.
            int         n      = beds.Count;
            int[]       parent = new int[n];
            for (int i = 0; i < n; i++)
            {
                parent[i] = i;
            }
            int Root(int i)
            {
                while (parent[i] != i)
                {
                    // Path halving: each step points a node at its grandparent, so later Root
                    // calls on the same chain take fewer steps.
                    parent[i] = parent[parent[i]];
                    i = parent[i];
                }
                return i;
            }
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    // Only horizontal distance counts, so beds stacked on different floors of one
                    // house are always within merge of each other.
                    if (Utils.DistanceXZ(beds[i].pos, beds[j].pos) <= merge)
                    {
                        // Linking roots rather than the beds themselves is what lets chains merge.
                        // With merge 10 and beds at x=0, 8 and 16, the first and last are 16 apart
                        // but still end up in one base through the middle bed.
                        parent[Root(i)] = Root(j);
                    }
                }
            }

            Dictionary<int, Base> clusters = new Dictionary<int, Base>();
            int                  today    = EncounterWorld.Day;

            // Online players are resolved from the live player list, not last-seen.
            HashSet<long>        online   = new HashSet<long>();
            foreach ((Vector3 _, long id) in EncounterWorld.Players())
            {
                online.Add(id);
            }

            for (int i = 0; i < n; i++)
            {
                int root = Root(i);
                if (!clusters.TryGetValue(root, out Base c))
                {
                    c      = new Base { Id = beds[i].uid };
                    clusters[root] = c;
                }
                c.Center += beds[i].pos;
                c.Beds++;
                c.Owners.Add(beds[i].owner);
                // Ordinal comparison gives the same Id on every machine and culture, so the
                // screen's saved prefs stay attached to the base.
                if (string.CompareOrdinal(beds[i].uid, c.Id) < 0)
                {
                    c.Id = beds[i].uid;   // lowest bed UID: stable even if the base keeps growing
                }
            }

            List<Base> result = new List<Base>(clusters.Values);
            foreach (Base c in result)
            {
                // Beds is never zero here because each cluster is created together with its first
                // bed. Example: beds at x=0 and x=10 give a summed Center of 10, divided by 2
                // gives x=5.
                c.Center /= c.Beds;
                foreach (long o in c.Owners)
                {
                    if (online.Contains(o))
                    {
                        c.Online = true;
                        c.Active = true;
                    }
                    // An owner never seen has LastSeen of -999. On day 20 that gives a gap of
                    // 1019, so the owner only counts as active if activeDays is at least that
                    // large.
                    if (today - LastSeen(o) <= activeDays)
                    {
                        c.Active = true;
                    }
                }
            }
            // Dictionary order is not stable, so the list is sorted by Id to keep the same order
            // on every scan.
            result.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            return result;
        }

        public static List<(Vector3 pos, float radius)> Wards()
        {
            Prefabs();
            List<(Vector3, float)> list = new List<(Vector3, float)>();
            foreach (ZDO z in All(wardPrefabs))
            {
                // Wards that are switched off are not listed.
                if (z.GetBool(ZDOVars.s_enabled, false))
                {
                    PrivateArea pa = EncounterWorld.PrefabOf(z)?.GetComponent<PrivateArea>();
                    // A radius of 32 is used when the prefab cannot be resolved or has no
                    // PrivateArea component.
                    list.Add((z.GetPosition(), pa != null ? pa.m_radius : 32f));
                }
            }
            return list;
        }
    }
}
