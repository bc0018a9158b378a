/*
 * Reads a multi-room hall's rooms, doors, levers, checkpoints and traps from a layout's markers
 * and caches the result per Layout instance until Forget clears it. Each public accessor goes
 * through Of, which builds every list in one pass. Rooms are built first, because each door finds
 * the rooms on either side by sampling the room boxes. Room numbers are 1-based, and 0 means
 * outside every room. Shut then combines doors with a caller-supplied door state to decide which
 * room numbers are closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// Чертоги из нескольких комнат. Комнаты, двери, рычаги, точки сохранения
    /// и ловушки читаются из маркеров разметки. Результат кэшируется для
    /// каждой разметки.
    /// </summary>
    public static class HallsSuite
    {
        public static bool IsSuiteTrial(Trial t) { return t == Trial.Embers || t == Trial.Altars || t == Trial.Relic || t == Trial.Hunt || t == Trial.Blight; }

        /// <summary>
        /// The tunable acts as a switch: any value of 0.5 or more turns suites on.
        /// </summary>
        public static bool On { get { return Tunables.Of("halls.suites") >= 0.5f; } }

        /// <summary>
        /// Of has no other way to invalidate the cache, so a changed layout keeps its old result
        /// until this is called.
        /// </summary>
        public static void Forget() { cache.Clear(); }

        /// <summary>
        /// Ящик комнаты в локальных координатах вставки: центр, полный размер
        /// по осям и поворот вокруг вертикальной оси.
        /// </summary>
        public struct Box
        {
            public Vector3 Centre;
            public Vector3 Size;
            public float Yaw;

            Quaternion Q => Quaternion.Euler(0f, Yaw, 0f);
            public Vector3 Forward => Q * Vector3.forward;
            public Vector3 Right => Q * Vector3.right;

            /// <summary>
            /// The point is turned into the box's frame by the inverse yaw. Horizontally it must
            /// lie within half the size plus margin. Vertically it runs from 3 m below Centre to
            /// Size.y above it, so Centre sits at floor height. Example: a 20 x 6 x 20 box with no
            /// margin accepts x = 9 and rejects x = 11, and margin 1 still rejects 11.5.
            /// </summary>
            public bool Contains(Vector3 local, float margin = 0f)
            {
                Vector3 l = Quaternion.Inverse(Q) * (local - Centre);
                return Mathf.Abs(l.x) <= Size.x / 2f + margin && Mathf.Abs(l.z) <= Size.z / 2f + margin &&
                    l.y > -3f - margin && l.y < Size.y + margin;
            }

            /// <summary>Точка над полом комнаты: across - поперёк, along - вдоль.</summary>
            public Vector3 At(float across, float along, float up = 0f)
            {
                return Centre + Right * across + Forward * along + Vector3.up * up;
            }
        }

        /// <summary>Дверь: точка над порогом, размер прорези, поворот и
        ///                 номера комнат по обе стороны.</summary>
        public sealed class Gate
        {
            public int N;
            public Vector3 Pos;
            public Vector3 Size;      // прорезь: x - ширина, y - высота, z - толщина
            public float Yaw;
            public Vector3 Forward => Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward;
            public int From;
            public int To;
            /// <summary>
            /// -1 means the door has no "clear" tag. Any tagged value is at least 1.
            /// </summary>
            public int Clear = -1;
            public bool Boss;
        }

        public sealed class Lever
        {
            public int Idx;
            public int Gate;
            public Vector3 Pos;
            public float Yaw;
            public bool Hidden;
        }

        public sealed class Trap
        {
            public string Kind;
            public int Idx;

            public Vector3 Pos;
            public Vector3 Size;
            public float Yaw;

            public Vector3 Forward { get { return Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward; } }
            public Vector3 Right { get { return Quaternion.Euler(0f, Yaw, 0f) * Vector3.right; } }
        }

        sealed class Read
        {
            public List<Box> Chambers;
            public List<Gate> Gates;
            public List<Lever> Levers;
            public List<Vector3> Checkpoints;
            public List<Trap> Traps;
        }

        static readonly Dictionary<Layout, Read> cache = new Dictionary<Layout, Read>();

        /// <summary>
        /// A layout counts as a suite only while the switch is on and it has at least one "chamber"
        /// marker.
        /// </summary>
        public static bool IsSuite(Layout l) { return On && l != null && l.AnchorsOf("chamber").Count > 0; }

        /// <summary>
        /// Only this accessor checks On. The other accessors return data whatever the switch says.
        /// </summary>
        public static List<Box> Chambers(Layout l) { return On ? Of(l).Chambers : new List<Box>(); }
        public static List<Gate> Gates(Layout l) { return Of(l).Gates; }
        public static List<Lever> Levers(Layout l) { return Of(l).Levers; }
        public static List<Vector3> Checkpoints(Layout l) { return Of(l).Checkpoints; }
        public static List<Trap> Traps(Layout l) { return Of(l).Traps; }

        static Read Of(Layout l)
        {
            // A null layout gets fresh empty lists that are not cached.
            if (l == null) return new Read { Chambers = new List<Box>(), Gates = new List<Gate>(), Levers = new List<Lever>(), Checkpoints = new List<Vector3>(), Traps = new List<Trap>() };
            Read r;
            if (cache.TryGetValue(l, out r)) return r;

            r = new Read { Chambers = new List<Box>(), Gates = new List<Gate>(), Levers = new List<Lever>(), Checkpoints = l.AnchorsOf("checkpoint").ToList(), Traps = new List<Trap>() };
            // Маркер комнаты без размера получает ящик 20 x 6 x 20.

            var ch = l.AnchorsOf("chamber");
            for (int i = 0; i < ch.Count; i++)
            {
                Vector3 s = l.SizeOf("chamber", i);
                if (s.x < 1f) s = new Vector3(20f, 6f, 20f);
                r.Chambers.Add(new Box { Centre = ch[i], Size = new Vector3(s.x, s.y, s.z), Yaw = l.RotOf("chamber", i).y });
            }

            var gs = l.AnchorsOf("gate");
            for (int i = 0; i < gs.Count; i++)
            {
                Vector3 s = l.SizeOf("gate", i);
                // A door marker whose width is under 0.5 gets a 3 x 3.5 x 1 slot.
                if (s.x < 0.5f) s = new Vector3(3f, 3.5f, 1f);
                var g = new Gate { N = i, Pos = gs[i], Size = s, Yaw = l.RotOf("gate", i).y };
                if (l.HasTag("gate", i, "clear")) g.Clear = Mathf.Max(1, l.TagNum("gate", i, 'c'));
                g.Boss = l.HasTag("gate", i, "boss");
                // The rooms are sampled 3 m behind and 3 m ahead of the door along its yaw, so the
                // door's forward direction points into To.
                g.From = ChamberAt(r.Chambers, g.Pos - g.Forward * 3f);
                g.To = ChamberAt(r.Chambers, g.Pos + g.Forward * 3f);
                // A "clear" door with nothing behind it takes its From room from the 'c' tag.
                if (g.Clear > 0 && g.From == 0) g.From = g.Clear;
                r.Gates.Add(g);
            }

            var ls = l.AnchorsOf("lever");
            // Если хоть один рычаг помечен 'g' 0, номера считаются с нуля,
            // иначе - с единицы. Рычаг без 'g' берёт свой порядковый номер.
            bool gatesOnly = Enumerable.Range(0, ls.Count).Any(i => l.TagNum("lever", i, 'g') == 0);
            for (int i = 0; i < ls.Count; i++)
            {
                int g = l.TagNum("lever", i, 'g');
                // Example: levers tagged g=1 and g=2 with no lever tagged 0 map to doors 0 and 1,
                // and an untagged lever at position 3 maps to door 3. The clamp keeps the result
                // within the existing doors, or at 0 when there are none.
                g = g < 0 ? i : (gatesOnly ? g : g - 1);
                r.Levers.Add(new Lever { Idx = i, Gate = Mathf.Clamp(g, 0, Mathf.Max(0, r.Gates.Count - 1)),
                    Pos = ls[i], Yaw = l.RotOf("lever", i).y, Hidden = l.HasTag("lever", i, "hidden") });
            }

            // Each trap kind's own markers come first, with Idx as the position among that kind's
            // markers.
            foreach (var k in TrapKinds)
            {
                var a = l.AnchorsOf(k);
                for (int i = 0; i < a.Count; i++)
                    r.Traps.Add(new Trap { Kind = k, Idx = i, Pos = a[i], Size = l.SizeOf(k, i), Yaw = l.RotOf(k, i).y });
            }
            // Маркер "trap" с тегом вида ловушки добавляет ловушку этого вида.
            var bs = l.AnchorsOf("trap");
            for (int i = 0; i < bs.Count; i++)
                foreach (var k in TrapKinds)
                    if (l.HasTag("trap", i, k))
                        r.Traps.Add(new Trap { Kind = k, Idx = r.Traps.Count(t => t.Kind == k), Pos = bs[i], Size = l.SizeOf("trap", i), Yaw = l.RotOf("trap", i).y });

            return cache[l] = r;
        }

        /// <summary>
        /// Returns the 1-based index of the first box that contains the point.
        /// </summary>
        static int ChamberAt(List<Box> ch, Vector3 local)
        {
            for (int i = 0; i < ch.Count; i++) if (ch[i].Contains(local)) return i + 1;
            // Точка вне всех ящиков относится к ближайшей комнате, если до её
            // края меньше 12 м.
            int best = 0; float bd = 1e9f;
            for (int i = 0; i < ch.Count; i++)
            {
                // The distance is measured flat from the centre, minus half the larger side.
                // Example: for a 20 m box, a point 20 m away gives 10 and is assigned to that
                // room, while a point 25 m away gives 15 and yields 0. With no rooms the result is
                // 0.
                float d = HallsRooms.Flat(ch[i].Centre, local) - Mathf.Max(ch[i].Size.x, ch[i].Size.z) / 2f;
                if (d < bd) { bd = d; best = i + 1; }
            }
            return bd < 12f ? best : 0;
        }

        public static int ChamberOf(Layout l, Vector3 local) { return ChamberAt(Of(l).Chambers, local); }

        /// <summary>Комната маркера: тег 'c', иначе по положению; 0 - вне комнат.</summary>
        public static int ChamberOf(Layout l, string key, int i)
        {
            int c = l.TagNum(key, i, 'c');
            if (c > 0) return c;
            var pts = l.AnchorsOf(key);
            return i < pts.Count ? ChamberOf(l, pts[i]) : 0;
        }

        public static readonly string[] TrapKinds = new[] { "flame", "spikes", "pit", "darts", "pendulum", "tiles", "vent" };

        /// <summary>
        /// The first pass shuts, for every closed door, each room numbered from its To up to the
        /// last, except its From. This relies on rooms being numbered in order of progress.
        /// </summary>
        public static HashSet<int> Shut(Layout l, Func<int, bool> gateOpen)
        {
            var shut = new HashSet<int>();
            var r = Of(l);
            foreach (var g in r.Gates)
                if (!gateOpen(g.N) && g.To > 0)
                    for (int c = g.To; c <= r.Chambers.Count; c++)
                        if (c != g.From) shut.Add(c);

            // The second pass reopens the room behind an open door when its From is not shut and
            // no closed door leads into a room numbered above From and at most To.
            foreach (var g in r.Gates)
            {
                if (!gateOpen(g.N) || g.To == 0 || shut.Contains(g.From)) continue;
                if (!r.Gates.Any(o => !gateOpen(o.N) && o.To > 0 && o.To <= g.To && o.To > g.From)) shut.Remove(g.To);
            }
            return shut;
        }
    }
}
