using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // Which generated places appear on a treasure map, and where they stand on
    // its paper. Only the server has the generated world, so a client asks it
    // for the places of a map and keeps the answer.
    public static class TreasureMapMarks
    {
        private static readonly Dictionary<string, Kind> known = new Dictionary<string, Kind>();
        // Remembered from the answer to each map.
        private static readonly Dictionary<string, List<Mark>> have = new Dictionary<string, List<Mark>>();
        private static readonly Dictionary<string, float> asked = new Dictionary<string, float>();
        private const string AskRpc = "PoV_TMapMarksAsk";
        private const string TellRpc = "PoV_TMapMarksTell";
        private const float Patience = 2.5f;   // a client not answered by then draws without these marks
        private const float Retry = 30f;       // and asks again this often, or a reply that never arrived would leave them out for good
        internal static bool ForceNet;

        public const int Half = 8;      // half the size of a drawn mark, in pixels
        public const int Apart = 18;    // and it stands clear of one already drawn that far away
        public const int Edge = 22;     // no nearer than this to any edge of the paper
        public const float Clear = 26f;  // nothing nearer than this to the cross

        public enum Kind : byte { None, Boss, Vendor, Dungeon, Camp, Circle, Tower, House, Stone, Cave, Portal, CultFire, SunkenCrypt, BogWitch, Dvergr, Town, Fort }

        private static string Key(TreasureMaps.Record r)
        {
            // Moved is part of the key, so once a map is moved its old answer no longer matches
            // and its places are asked for or collected anew.
            return r.Id + ":" + r.Moved.ToString();
        }

        public static List<Mark> Of(TreasureMaps.Record r)
        {
            if (r == null) return null;
            string k = Key(r);
            List<Mark> have;
            if (TreasureMapMarks.have.TryGetValue(k, out have)) return have;
            // Only the server can compute the places, so it collects and keeps them itself; a
            // client gets null here until the server's answer has been stored.
            return IsServer ? (TreasureMapMarks.have[k] = Collect(r.Min, r.Size)) : null;
        }

        // Whether the answer is here yet, asking for it once when it is not.
        public static bool Ready(TreasureMaps.Record r)
        {
            if (Of(r) != null) return true;
            string k = Key(r);
            float now = Time.unscaledTime, t;
            // Within Retry of the last ask, a map with no answer yet reports ready once Patience
            // has passed, so it is drawn without marks instead of waiting forever. After Retry has
            // passed, the code below asks again.
            if (asked.TryGetValue(k, out t) && now - t < Retry) return now - t >= Patience;
            asked[k] = now;
            TreasureMaps.Register();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Without routed RPC nothing can be asked, so the map is drawn at once.
            if (rpc == null) return true;
            ZPackage pkg = new ZPackage();
            pkg.Write(r.Id);
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), AskRpc, new object[] { pkg });
            // This checks again in case the answer was already stored during the call.
            return Of(r) != null;
        }

        public static void Forget(string id)
        {
            // Keys are gathered first and removed afterwards because a dictionary cannot change
            // while it is being enumerated.
            List<string> dead = new List<string>();
            // The trailing ":" keeps an id from also matching longer ids that start with it.
            foreach (var k in have.Keys)
                if (k.StartsWith(id + ":", StringComparison.Ordinal)) dead.Add(k);
            foreach (var k in dead)
            {
                have.Remove(k);
            }
            dead.Clear();
            foreach (var k in asked.Keys)
                if (k.StartsWith(id + ":", StringComparison.Ordinal)) dead.Add(k);
            foreach (var k in dead)
            {
                asked.Remove(k);
            }
        }

        // The server side of the pair, and the client side that keeps its answer.
        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(AskRpc, delegate (long sender, ZPackage pkg)
            {
                // Only the server answers, because a client has no location instances to collect
                // from.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                try
                {
                    var r = TreasureMaps.Get(pkg.ReadString());
                    // An unknown map gets no reply, and the asking client then falls back on
                    // Patience.
                    if (r == null) return;
                    var marks = Collect(r.Min, r.Size);
                    ZPackage b = new ZPackage();
                    b.Write(r.Id);
                    b.Write(r.Moved);
                    b.Write(marks.Count);
                    // The order and widths written here (byte kind, short X, short Z) must match
                    // what the Tell handler reads.
                    foreach (var m in marks) { b.Write((byte)m.Kind); b.Write(m.X); b.Write(m.Z); }
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, TellRpc, new object[] { b });
                }
                catch (Exception ex) { LogOnce.Say("[Карты]", "места карты: " + ex.Message, true); }
            });
            rpc.Register<ZPackage>(TellRpc, delegate (long sender, ZPackage pkg)
            {
                try
                {
                    var id = pkg.ReadString();
                    var moved = pkg.ReadInt();
                    var n = pkg.ReadInt();
                    var marks = new List<Mark>();
                    for (int i = 0; i < n; i++)
                        marks.Add(new Mark { Kind = (Kind)pkg.ReadByte(), X = pkg.ReadShort(), Z = pkg.ReadShort() });
                    // This key must be built the same way as Key, or Of will never find the stored
                    // answer.
                    have[id + ":" + moved.ToString()] = marks;
                }
                catch (Exception ex) { LogOnce.Say("[Карты]", "места карты, ответ: " + ex.Message, true); }
            });
        }

        static string NameOf(ZoneSystem.ZoneLocation loc)
        {
            // A location without a prefab name falls back to the name of its prefab reference.
            return string.IsNullOrEmpty(loc.m_prefabName) ? loc.m_prefab.Name : loc.m_prefabName;
        }

        public struct Mark { public Kind Kind; public short X, Z; }

        public static Kind Classify(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return Kind.None;
            Kind cached;
            if (known.TryGetValue(prefab, out cached)) return cached;
            string p = prefab.ToLowerInvariant();
            cached = Kind.None;
            // The first prefix that matches in Table order wins, and prefixes are compared against
            // the lower-cased name.
            foreach (var entry in Table)
                if (p.StartsWith(entry.Item1, StringComparison.Ordinal)) { cached = entry.Item2; break; }
            if (cached == Kind.None && MapSight.DungeonIconId(prefab) != null) cached = Kind.Dungeon;
            // The result is cached under the name as given, including None, so each name is
            // matched against Table only once.
            return known[prefab] = cached;
        }

        // The generated locations whose point falls inside the square, at least
        // `margin` in from its edges.
        public static List<Mark> Collect(Vector2 min, float size, float margin = 0f)
        {
            var marks = new List<Mark>();
            var zs = ZoneSystem.instance;
            if (zs == null || zs.m_locationInstances == null) return marks;
            Vector2s lo = ZoneSystem.GetZone(new Vector3(min.x, 0f, min.y));
            Vector2s hi = ZoneSystem.GetZone(new Vector3(min.x + size, 0f, min.y + size));
            for (int zy = lo.y; zy <= hi.y; zy++)
                for (int zx = lo.x; zx <= hi.x; zx++)
                {
                    ZoneSystem.LocationInstance li;
                    // Each zone holds at most one location instance, so every zone that overlaps
                    // the square is checked exactly once.
                    if (!zs.m_locationInstances.TryGetValue(new Vector2s((short)zx, (short)zy), out li)) continue;
                    if (li.m_location == null) continue;
                    Vector3 p = li.m_position;
                    // Points lying exactly on the inner bounds still count as inside.
                    if (p.x < min.x + margin || p.z < min.y + margin || p.x > min.x + size - margin || p.z > min.y + size - margin) continue;
                    // A unique location that has not been placed yet is left off the map.
                    if (li.m_location.m_unique && !li.m_placed) continue;
                    Kind k = Classify(NameOf(li.m_location));
                    if (k == Kind.None) continue;
                    marks.Add(new Mark { Kind = k, X = (short)Mathf.RoundToInt(p.x), Z = (short)Mathf.RoundToInt(p.z) });
                }
            return marks;
        }

        private static bool IsServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer() && !ForceNet; }
        }

        // One mark laid out on the paper: its pixel position and its world point.
        public struct Drawn { public Kind Kind; public Vector2 Px; public Vector3 World; }

        // The marks as drawn on the paper, in one sorted order so every call lays
        // the same map out the same way. A mark too near the cross is pushed out
        // to Clear; one too near an edge, over the north mark, or within Apart of
        // one already kept is left out.
        public static List<Drawn> Layout(TreasureMaps.Record r, List<Mark> marks)
        {
            var drawn = new List<Drawn>();
            if (marks == null || marks.Count == 0) return drawn;
            var sorted = new List<Mark>(marks);
            // Marks are sorted by kind first, then X, then Z. When two marks crowd each other, the
            // one whose kind comes earlier in the enum (Boss before Vendor, and so on) is kept.
            // The same input therefore always gives the same layout.
            sorted.Sort(delegate (Mark a, Mark b)
            {
                if (a.Kind != b.Kind) return ((byte)a.Kind).CompareTo((byte)b.Kind);
                if (a.X != b.X) return a.X.CompareTo(b.X);
                return a.Z.CompareTo(b.Z);
            });
            Vector2 cross = TreasureMapPaper.CrossPixel(r);
            foreach (var m in sorted)
            {
                Vector3 world = new Vector3(m.X, 0f, m.Z);
                Vector2 px = TreasureMapPaper.WorldToPaper(r, world) * 384f;
                Vector2 off = px - cross;
                // Distance is measured on the larger axis, so Clear and Apart keep marks out of
                // squares, not circles.
                float dist = Mathf.Max(Mathf.Abs(off.x), Mathf.Abs(off.y));
                if (dist < Clear)
                {
                    // A mark lying on the cross has no direction to push along, and dividing by
                    // zero would give NaN, so it is pushed to the right.
                    if (dist < 0.01f) off = Vector2.right;
                    // This scales the offset so its larger axis becomes exactly Clear. For
                    // example, an offset of (10, 5) has a distance of 10 and becomes (26, 13).
                    px = cross + off * (Clear / Mathf.Max(Mathf.Abs(off.x), Mathf.Abs(off.y)));
                }
                // The paper is 384 pixels wide, so a kept mark lies between 22 and 362 on both
                // axes.
                if (px.x < Edge || px.y < Edge || px.x > 384f - Edge || px.y > 384f - Edge) continue;
                if (TreasureMapPaper.OverNorth(px, Half)) continue;
                bool crowded = false;
                foreach (var d in drawn)
                    if (Mathf.Max(Mathf.Abs(d.Px.x - px.x), Mathf.Abs(d.Px.y - px.y)) < Apart) { crowded = true; break; }
                if (!crowded) drawn.Add(new Drawn { Kind = m.Kind, Px = px, World = world });
            }
            return drawn;
        }

        static readonly System.ValueTuple<string, Kind>[] Table = {
            ("eikthyrnir",  Kind.Boss), ("gdking", Kind.Boss), ("bonemass", Kind.Boss), ("dragonqueen", Kind.Boss),
            ("goblinking", Kind.Boss), ("mistlands_dvergrbossentrance", Kind.Boss), ("faderlocation", Kind.Boss), ("dn_bossroom", Kind.Boss),
            ("vendor_", Kind.Vendor), ("hildir_camp", Kind.Vendor), ("bogwitch", Kind.Vendor),
            ("goblincamp", Kind.Camp), ("goblinhut", Kind.Camp), ("greydwarf_camp", Kind.Camp),
            ("stonecircle", Kind.Circle), ("stonehenge", Kind.Circle), ("dolmen", Kind.Circle),
            ("starttemple", Kind.Circle), ("shipsetting", Kind.Circle), ("northmemorialplace", Kind.Circle),
            ("stonetower", Kind.Tower), ("ruin", Kind.Tower), ("swampruin", Kind.Tower), ("combatruin", Kind.Tower),
            ("charredruins", Kind.Tower), ("charredtowerruins", Kind.Tower), ("ashlandruins", Kind.Tower),
            ("fortressruins", Kind.Tower), ("mistlands_guardtower", Kind.Tower), ("mistlands_lighthouse", Kind.Tower),
            ("mistlands_harbour", Kind.Tower), ("mistlands_viaduct", Kind.Tower), ("hildir_plainsfortress", Kind.Tower),
            ("woodhouse", Kind.House), ("woodfarm", Kind.House), ("woodvillage", Kind.House), ("swamphut", Kind.House),
            ("stonehouse", Kind.House), ("abandonedlogcabin", Kind.House), ("lumbercamp", Kind.House), ("northvillage", Kind.House),
            ("dn_hut", Kind.House),
            ("runestone_", Kind.Stone), ("mountaingrave", Kind.Stone), ("waymarker", Kind.Stone), ("drakelorestone", Kind.Stone),
            ("sulfurarch", Kind.Stone), ("mistlands_statue", Kind.Stone), ("mistlands_swords", Kind.Stone),
            ("mistlands_giant", Kind.Stone), ("mistlands_rockspire", Kind.Stone),
            ("halfburried", Kind.Dungeon), ("thedarkesthole", Kind.Dungeon)
        };

    }
}
