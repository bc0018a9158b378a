/*
 * Resolves the layout (parts plus named anchor points) used for each kind of hall in a run. A
 * floor-aware lookup first tries biome, floor-set and legacy names, then the theme name, and
 * finally a layout built in code and cached per key. A name counts as found when a text file
 * exists in the config folder or an embedded resource exists, and Layout.Get returns a layout with
 * at least one part. Composed room and boss layouts get missing trap, shelter and chest anchors
 * added once. The composed, absent, completed, floors and roomArea caches hold until Forget clears
 * them. The same layouts feed footprint sizes, a slot overlap check, door corridors that hide
 * mudpiles, and trap-point selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree.Encounters.Halls
{
    public static class HallsRooms
    {
        /// <summary>
        /// NameOf gives only Entrance a variant suffix, and GetRaw skips floor names for Entrance.
        /// </summary>
        public enum Kind { Lobby, Room, Boss, Treasury, Entrance }

        /// <summary>
        /// Generated layouts, keyed by kind, plus trial for rooms and theme for entrances. Forget
        /// does not clear this cache.
        /// </summary>
        private static readonly Dictionary<string, Layout> fallback = new Dictionary<string, Layout>();

        /// <summary>
        /// Names already seen to load with parts, so later lookups skip the Exists check.
        /// </summary>
        private static readonly HashSet<string> composed = new HashSet<string>();

        /// <summary>
        /// Names found missing or empty. Every later lookup skips them until Forget.
        /// </summary>
        private static readonly HashSet<string> absent = new HashSet<string>();

        /// <summary>
        /// Floor numbers are clamped to 1..7 before they index BiomeKey or FloorSet.
        /// </summary>
        public const int BiomeFloors = 7;

        /// <summary>
        /// Indexed by floor after clamping to 1..7, so BiomeName does not read entry 0.
        /// </summary>
        public static readonly string[] BiomeKey = { "", "forest", "swamp", "mountain", "plains", "mist", "ash", "north" };

        /// <summary>
        /// Maps a floor to its floor-set number. For example, floors 2 and 4 both use set 2, and
        /// floors 3 and 7 both use set 4.
        /// </summary>
        private static readonly int[] FloorSet = { 0, 1, 2, 4, 2, 3, 5, 4 };

        /// <summary>
        /// Builds the theme-level layout name. Only entrances use the variant, and only plain rooms
        /// use the trial key. Boss, lobby and treasury names use the theme alone.
        /// </summary>
        public static string NameOf(Kind k, Theme th, Trial t = Trial.Watch, char variant = 'a')
        {
            string theme = HallsDefs.ThemeKey(th);
            switch (k)
            {
                case Kind.Lobby: return "halls-lobby-" + theme;
                case Kind.Boss: return "halls-room-boss-" + theme;
                case Kind.Treasury: return "halls-treasury-" + theme;
                case Kind.Entrance: return "halls-entrance-" + theme + "-" + variant;
                default: return "halls-room-" + HallsDefs.TrialKey(t) + "-" + theme;
            }
        }

        /// <summary>
        /// Builds the same names with "floor" and a number in place of the theme. Entrance has no
        /// case of its own and falls to the room pattern.
        /// </summary>
        public static string FloorName(Kind k, int floor, Trial t)
        {
            string fl = "floor" + floor;
            switch (k)
            {
                case Kind.Lobby: return "halls-lobby-" + fl;
                case Kind.Boss: return "halls-room-boss-" + fl;
                case Kind.Treasury: return "halls-treasury-" + fl;
                default: return "halls-room-" + HallsDefs.TrialKey(t) + "-" + fl;
            }
        }

        /// <summary>
        /// Floor 0 clamps to 1 and gives set 1. Floor 9 clamps to 7 and gives set 4.
        /// </summary>
        public static int SetOf(int floor) => FloorSet[Mathf.Clamp(floor, 1, BiomeFloors)];

        /// <summary>
        /// Floor 3 gives "mountain", so a lobby resolves to "halls-lobby-mountain".
        /// </summary>
        public static string BiomeName(Kind k, int floor, Trial t)
        {
            string biome = BiomeKey[Mathf.Clamp(floor, 1, BiomeFloors)];
            switch (k)
            {
                case Kind.Lobby: return "halls-lobby-" + biome;
                case Kind.Boss: return "halls-room-boss-" + biome;
                case Kind.Treasury: return "halls-treasury-" + biome;
                default: return "halls-room-" + HallsDefs.TrialKey(t) + "-" + biome;
            }
        }

        /// <summary>How many biome rungs exist. 7 once any floor layout is shipped; 0 while
        /// there is none.</summary>
        private static int floors = -1;

        /// <summary>
        /// Computed lazily: -1 means not yet known.
        /// </summary>
        public static int Floors
        {
            get
            {
                if (floors >= 0) return floors;
                floors = 0;
                // The check uses raw floor numbers 1 to 9, not set numbers. A single boss, lobby
                // or treasury hit fixes the value at 7. Later hits set the same value.
                for (int f = 1; f <= BiomeFloors + 2; f++)
                    if (Exists(FloorName(Kind.Boss, f, Trial.Boss)) || Exists(FloorName(Kind.Lobby, f, Trial.Watch))
                        || Exists(FloorName(Kind.Treasury, f, Trial.Treasury))) floors = BiomeFloors;
                return floors;
            }
        }

        /// <summary>
        /// Floor-aware entry point. A floor of 0 or below goes straight to the theme lookup.
        /// </summary>
        public static Layout Get(Kind k, Theme th, Trial t, int floor) => GetRaw(k, th, t, floor);

        private static Layout GetRaw(Kind k, Theme th, Trial t, int floor)
        {
            // Each candidate from FloorNames is tried in order, and the first that loads with
            // parts wins.
            if (floor > 0 && k != Kind.Entrance)
                foreach (string name in FloorNames(k, floor, t))
                {
                    // A name already marked absent costs no file or resource check.
                    if (absent.Contains(name)) continue;
                    if (composed.Contains(name) || Exists(name))
                    {
                        Layout l = Layout.Get(name);
                        // A name can be composed but still load null or empty here. It then drops
                        // to absent on the next line.
                        if (l != null && l.Parts.Count > 0) { composed.Add(name); return Complete(l, k); }
                    }
                    // The name is recorded as absent, so repeated calls for the same floor skip
                    // it.
                    absent.Add(name);
                }
            // No floor name resolved, so the lookup uses the theme name and then the generated
            // fallback.
            return GetBiome(k, th, t);
        }

        /// <summary>The biome name (while <c>halls.biome-sets</c> is on), then the floor set's
        /// name, then for rooms the legacy floor name.</summary>
        private static IEnumerable<string> FloorNames(Kind k, int floor, Trial t)
        {
            // The tunable is read as a switch, with 0.5 or above counting as on.
            if (Tunables.Of("halls.biome-sets") >= 0.5f) yield return BiomeName(k, floor, t);
            int set = SetOf(floor);
            // Uses the set number, not the floor. For example, floor 4 asks for "...-floor2".
            yield return FloorName(k, set, t);
            // Offered only when LegacyKey returns a string. The name also uses the set number.
            if (k == Kind.Room && HallsDefs.LegacyKey(t) is string legacy) yield return "halls-room-" + legacy + "-floor" + set;
        }

        /// <summary>Layouts already stocked by <see cref="Complete"/>, so each is filled once.</summary>
        private static readonly HashSet<Layout> completed = new HashSet<Layout>();

        /// <summary>
        /// Only Room and Boss layouts are filled. completed.Add returns false for a layout already
        /// handled, so a second call returns it unchanged.
        /// </summary>
        private static Layout Complete(Layout l, Kind k)
        {
            if (l == null || (k != Kind.Room && k != Kind.Boss) || !completed.Add(l)) return l;
            Vector3 sz = Size(k, l);
            // Traps go on a 5 m grid, 3 m in from each side wall, from z 6.5 to 4 m short of the
            // far end. With a 28 by 30 footprint, x runs -11, -6, -1, 4, 9 and z runs 6.5 to 21.5,
            // which gives 20 anchors.
            if (l.AnchorsOf("trap").Count == 0)
                for (float x = -sz.x / 2 + 3; x <= sz.x / 2 - 3; x += 5)
                    for (float z = 6.5f; z <= sz.z - 4; z += 5) A(l, "trap", new Vector3(x, 0, z));
            // Four shelters sit on a circle about mid-depth. The radius is 0.36 of the smaller
            // side, with a 0.4 rad phase.
            if (l.AnchorsOf("shelter").Count == 0) Ring(l, "shelter", 4, new Vector3(0, 0, sz.z * 0.5f), Mathf.Min(sz.x, sz.z) * 0.36f, 0.4f);
            if (k == Kind.Boss && l.AnchorsOf("chest").Count == 0)
            {
                // The chests are placed off the boss anchor. If the layout has none, the default
                // passed to Anchor (60% of the depth) is used.
                Vector3 b = l.Anchor("boss", new Vector3(0, 0, sz.z * 0.6f));
                A(l, "chest", b + new Vector3(-3, 0, 2.5f));
                // The two chests sit 3 m either side of the boss point and 2.5 m further in.
                A(l, "chest", b + new Vector3(3, 0, 2.5f));
            }
            return l;
        }

        /// <summary>
        /// Theme-level lookup that ignores floors. The variant matters only for entrances.
        /// </summary>
        public static Layout Get(Kind k, Theme th, Trial t = Trial.Watch, char variant = 'a') => GetBiome(k, th, t, variant);

        /// <summary>The composed layout named for the theme (and trial, and variant for an
        /// entrance), or a cached fallback build when there is none.</summary>
        private static Layout GetBiome(Kind k, Theme th, Trial t = Trial.Watch, char variant = 'a')
        {
            // The name is built with the given variant.
            string name = NameOf(k, th, t, variant);
            if (!absent.Contains(name))
            {
                if (composed.Contains(name) || Exists(name))
                {
                    Layout l = Layout.Get(name);
                    if (l != null && l.Parts.Count > 0) { composed.Add(name); return Complete(l, k); }
                }
                absent.Add(name);
            }
            // Key examples: "Room:Hunt:", "Boss::", "Entrance::Forest". Rooms share one fallback
            // per trial across themes, and entrances differ by theme but not by variant.
            string key = k + ":" + (k == Kind.Room ? t.ToString() : "") + ":" + (k == Kind.Entrance ? th.ToString() : "");
            // Each fallback is built once per key. Complete is not applied to fallbacks.
            if (!fallback.TryGetValue(key, out Layout f)) fallback[key] = f = Fallback(k, t, th);
            return f;
        }

        /// <summary>Whether the layout resolves to a composed one rather than a fallback build:
        /// the theme's composed 'a', or, for <paramref name="floor"/> above 0, any composed
        /// floor name.</summary>
        public static bool IsComposed(Kind k, Theme th, Trial t = Trial.Watch, int floor = 0)
        {
            // The floor-aware result is the one being tested.
            Layout a = Get(k, th, t, floor);
            if (a == null) return false;
            // The cast to object makes this a reference comparison against the theme-level result.
            if (!composed.Contains(NameOf(k, th, t, 'a')) || (object)a != GetBiome(k, th, t))
            {
                // Any floor candidate counts. The Get call above has just added every one that
                // loaded to composed.
                if (floor > 0) return FloorNames(k, floor, t).Any(composed.Contains);
                return false;
            }
            return true;
        }

        /// <summary>The user's <c>config/pov-layouts/</c> overrides the embedded copy.</summary>
        internal static bool Exists(string name)
        {
            // The config path is checked first, as <config>/pov-layouts/<name>.txt.
            if (File.Exists(Path.Combine(Paths.ConfigPath, "pov-layouts", name + ".txt"))) return true;
            // Otherwise the name looks for an embedded resource in the assembly that defines
            // Layout. This checks existence only, not whether the content parses.
            return typeof(Layout).Assembly.GetManifestResourceInfo("PassiveTree.encounter.layout." + name + ".txt") != null;
        }

        /// <summary>Places every layout a run can hold at its slot, logs the sets' bounds and
        /// reports any that overlap or reach too far from the slot.</summary>
        public static string CheckSlot()
        {
            // Runs at least one pass even when there are no floor layouts.
            int n = Mathf.Max(1, Floors);
            var rooms = new List<Layout>(); var lobbies = new List<Layout>(); var treasuries = new List<Layout>();
            for (int f = 1; f <= n; f++)
            {
                // With no floor layouts, floor 0 is passed, so each lookup resolves by theme name.
                // Every lookup uses the Forest theme.
                int fl = Floors > 0 ? f : 0;
                foreach (Trial t in HallsDefs.Trials) rooms.Add(Get(Kind.Room, Theme.Forest, t, fl));
                rooms.Add(Get(Kind.Boss, Theme.Forest, Trial.Boss, fl));
                lobbies.Add(Get(Kind.Lobby, Theme.Forest, Trial.Watch, fl));
                treasuries.Add(Get(Kind.Treasury, Theme.Forest, Trial.Treasury, fl));
            }
            // The first hall and the keeper's hall use the same lobby layouts, each placed at its
            // own origin.
            var sets = new[]
            {
                ("first hall", BoundsOf(lobbies, HallsRun.StartAt)),
                ("keeper's hall", BoundsOf(lobbies, HallsRun.LobbyAt)),
                ("rooms", BoundsOf(rooms, HallsRun.RoomAt)),
                ("treasury", BoundsOf(treasuries, HallsRun.TreasuryAt)),
            };
            var problems = new List<string>();
            for (int i = 0; i < sets.Length; i++)
                for (int j = i + 1; j < sets.Length; j++)
                {
                    var (a, b) = (sets[i].Item2, sets[j].Item2);
                    // This is a strict rectangle overlap on x and z, with Item1 as the low corner
                    // and Item2 as the high corner. Boxes that only touch are not reported.
                    if (a.Item1.x < b.Item2.x && b.Item1.x < a.Item2.x && a.Item1.z < b.Item2.z && b.Item1.z < a.Item2.z)
                        problems.Add(sets[i].Item1 + " x " + sets[j].Item1);
                }
            // The reach is the largest absolute x or z of any set's corners, measured from the
            // slot's zero point.
            float reach = sets.Max(s => Mathf.Max(Mathf.Max(Mathf.Abs(s.Item2.Item1.x), Mathf.Abs(s.Item2.Item2.x)),
                Mathf.Max(Mathf.Abs(s.Item2.Item1.z), Mathf.Abs(s.Item2.Item2.z))));
            // A reach above 125 m is reported against the run area.
            if (reach > 125f) problems.Add($"a set reaches {reach:0} m from the slot (run area {125f:0} m)");
            // The slot width is twice the reach plus 20 m. For example, a reach of 195 m gives 410
            // m, which exceeds 400.
            if (reach * 2 + 20 > 400) problems.Add($"slot {reach * 2:0} m wide against the 400 m grid");
            Plugin.Log?.LogInfo("[Чертоги] слот: " + string.Join("; ", sets.Select(s =>
                $"{s.Item1} x {s.Item2.Item1.x:0}..{s.Item2.Item2.x:0} z {s.Item2.Item1.z:0}..{s.Item2.Item2.z:0}")) + (problems.Count == 0 ? " - без пересечений" : " - ПЕРЕСЕЧЕНИЯ: " + string.Join(", ", problems)));
            // Returns null when nothing overlaps or reaches too far. Otherwise it returns the
            // problems joined with commas.
            return problems.Count == 0 ? null : string.Join(", ", problems);
        }

        private static bool slotChecked;
        /// <summary>
        /// Runs CheckSlot at most once per process, because Forget does not reset slotChecked.
        /// </summary>
        public static void CheckSlotOnce()
        {
            if (slotChecked) return; slotChecked = true;
            // An exception is logged as a warning so the caller carries on.
            try { CheckSlot(); }
            catch (Exception e) { Plugin.Log?.LogWarning("[Чертоги] проверка слота: " + e.Message); }
        }

        /// <summary>Bounds of the layouts' parts and anchors placed at <paramref name="origin"/>,
        /// with a 3 m margin.</summary>
        internal static (Vector3, Vector3) BoundsOf(IEnumerable<Layout> ls, Vector3 origin)
        {
            // The bounds start at ±1e6, so the first point sets them. With no parts or anchors,
            // the returned low corner ends up above the high corner.
            Vector3 lo = new Vector3(1e6f, 0, 1e6f), hi = new Vector3(-1e6f, 0, -1e6f);
            foreach (Layout l in ls)
            {
                foreach (Layout.Part p in l.Parts) { lo = Vector3.Min(lo, p.Pos); hi = Vector3.Max(hi, p.Pos); }
                foreach (List<Vector3> v in l.Anchors.Values) foreach (Vector3 a in v) { lo = Vector3.Min(lo, a); hi = Vector3.Max(hi, a); }
            }
            // The 3 m margin is added on x and z only.
            return (origin + lo - new Vector3(3, 0, 3), origin + hi + new Vector3(3, 0, 3));
        }

        /// <summary>
        /// Afterwards, lookups hit Exists and Layout.Get again, and Floors and room areas are
        /// recomputed. The fallback cache and slotChecked are kept.
        /// </summary>
        public static void Forget()
        {
            composed.Clear(); absent.Clear(); floors = -1; completed.Clear(); roomArea.Clear();
            HallsSuite.Forget();
        }

        /// <summary>
        /// Per-theme cache for RoomArea. Forget clears it.
        /// </summary>
        private static readonly Dictionary<Theme, Vector3> roomArea = new Dictionary<Theme, Vector3>();

        /// <summary>The envelope the <see cref="HallsRun"/> rooms must fit inside: the whole
        /// pool of the theme (every floor, every trial, the boss chamber).</summary>
        public static Vector3 RoomArea(Theme th)
        {
            if (roomArea.TryGetValue(th, out Vector3 v)) return v;
            // Starts from the boss kit (44 by 8 by 44), so the result is never smaller than that.
            v = Size(Kind.Boss);
            // With no floor layouts, the loop runs once at floor 0 using the theme lookup.
            // Otherwise it runs from floor 1 to Floors.
            for (int f = Floors > 0 ? 1 : 0; f <= Floors; f++)
            {
                // The maximum is taken per component, so x can come from one layout and z from
                // another.
                foreach (Trial t in HallsDefs.Trials) v = Vector3.Max(v, Size(Kind.Room, Get(Kind.Room, th, t, f)));
                v = Vector3.Max(v, Size(Kind.Boss, Get(Kind.Boss, th, Trial.Boss, f)));
            }
            return roomArea[th] = v;
        }

        /// <summary>The fewest chests, racks, veins and breakables any floor's layout for
        /// <paramref name="t"/> holds.</summary>
        public static HallsDefs.Sources Capacity(Trial t, Theme th)
        {
            // Each trial maps to the kind whose layouts hold its sources.
            Kind room = t == Trial.Treasury ? Kind.Treasury : t == Trial.Boss ? Kind.Boss : Kind.Room;
            // With floor layouts, one layout per floor from 1 to Floors is used. Otherwise only
            // the theme layout is used.
            var boss = Floors <= 0 ? new List<Layout> { Get(room, th, t) }
                : Enumerable.Range(1, Floors).Select(f => Get(room, th, t, f)).ToList();
            // Each count is the minimum across those layouts. If floor 1 has 4 chest anchors and
            // floor 2 has 2, Chests is 2.
            return new HallsDefs.Sources
            {
                Chests = boss.Min(l => l.AnchorsOf("chest").Count),
                Racks = boss.Min(l => l.AnchorsOf("rack").Count),
                Veins = boss.Min(l => l.AnchorsOf("vein").Count),
                Breakables = boss.Min(l => l.AnchorsOf("breakable").Count),
            };
        }

        /// <summary>Bounding box of the floor plus whatever the layout keeps beyond it, so the ring
        /// sits clear of chests and spawns well outside the arch instead of on top of it.</summary>
        public static Vector3 Size(Kind k, Layout l)
        {
            Vector3 kit = Size(k);
            // A layout with no anchors keeps the kit size for its kind.
            if (l == null || l.Anchors.Count == 0) return kit;
            // Depth starts at the exit anchor's z, or at the kit depth when there is no exit.
            float half = l.Anchor("exit", new Vector3(0, 0, kit.z)).z;
            float side = 0, height = 0;
            // Width is measured as the largest |x| of any anchor. Depth is the largest z of any
            // anchor.
            void Extend(Vector3 p) { side = Mathf.Max(side, Mathf.Abs(p.x)); half = Mathf.Max(half, p.z); }
            foreach (var v in l.Anchors.Values) foreach (Vector3 p in v) Extend(p);
            height = kit.y;
            // A suite's chambers stretch the footprint as well.
            foreach (HallsSuite.Box b in HallsSuite.Chambers(l))
            {
                // r and rz are the half-extents of the rotated chamber along x and z. At yaw 90, a
                // 10 by 20 box gives r = 10 and rz = 5.
                float r = Mathf.Abs(Mathf.Cos(b.Yaw * Mathf.Deg2Rad)) * b.Size.x / 2 + Mathf.Abs(Mathf.Sin(b.Yaw * Mathf.Deg2Rad)) * b.Size.z / 2, rz = Mathf.Abs(Mathf.Sin(b.Yaw * Mathf.Deg2Rad)) * b.Size.x / 2 + Mathf.Abs(Mathf.Cos(b.Yaw * Mathf.Deg2Rad)) * b.Size.z / 2;
                side = Mathf.Max(side, Mathf.Abs(b.Centre.x) + r);
                half = Mathf.Max(half, b.Centre.z + rz);
                // Height adds the full size.y to the centre.
                height = Mathf.Max(height, b.Centre.y + b.Size.y);
            }
            // A suite gets a tight box: 1 m extra across and 0.5 m beyond the deepest point.
            if (HallsSuite.IsSuite(l)) return new Vector3(side * 2 + 1, height, half + 0.5f);
            // Other layouts get 3 m of side margin and at least 10 m of width and depth, or the
            // kit size for a lobby. Height stays at the kit value. For example, anchors out to x
            // ±11 with depth 28.8 give 25 by 29.3.
            return new Vector3(Mathf.Max(side * 2 + 3, k == Kind.Lobby ? kit.x : 10), kit.y, Mathf.Max(half + 0.5f, k == Kind.Lobby ? kit.z : 10));
        }

        /// <summary>Per-size-class footprint of a room; other kinds keep their own.</summary>
        public static Vector3 Size(Kind k, Trial t)
        {
            if (k != Kind.Room) return Size(k);
            // Only rooms vary by the trial's size class. Other classes use the 28 by 30 default.
            switch (HallsDefs.SizeOf(t))
            {
                case SizeClass.Large: return new Vector3(40, 7, 40);
                case SizeClass.Long: return new Vector3(16, 6, 72);
                default: return Size(k);
            }
        }

        /// <summary>
        /// Entrance has no case and gets the room default.
        /// </summary>
        public static Vector3 Size(Kind k)
        {
            switch (k)
            {
                case Kind.Treasury: return new Vector3(20, 6, 20);
                case Kind.Boss: return new Vector3(44, 8, 44);
                case Kind.Lobby: return new Vector3(16, 6, 16);
                default: return new Vector3(28, 6, 30);
            }
        }

        // ------------------------------------------------------------------
        // Fallback build, used only when no composed layout is found.
        // ------------------------------------------------------------------

        private static void P(Layout l, string prefab, Vector3 pos, float yaw = 0f, Vector3? scale = null)
        {
            // Only yaw is set. The scale defaults to one.
            l.Parts.Add(new Layout.Part { Prefab = prefab, Pos = pos, Rot = new Vector3(0, yaw, 0), Scale = scale ?? Vector3.one });
        }

        private static void A(Layout l, string key, Vector3 at)
        {
            // The anchor list is created on first use. Points are appended, so insertion order is
            // kept and duplicates remain.
            if (!l.Anchors.TryGetValue(key, out List<Vector3> v)) l.Anchors[key] = v = new List<Vector3>();
            v.Add(at);
        }

        /// <summary>Stone floor, walls and wall torches around the floor.</summary>
        private static void Shell(Layout l, float w, float d, float h)
        {
            // 2 by 2 tiles scaled to 4 m are laid every 4 m. The last row is clamped to d - 2 so
            // it stays inside the back wall. With d = 30, the row at 30 moves to 28.
            for (float x = -w / 2 + 2; x < w / 2; x += 4)
                for (float z = 2; z < d + 2; z += 4)
                    P(l, "stone_floor_2x2", new Vector3(x, -0.5f, Mathf.Min(z, d - 2)), scale: new Vector3(2, 1, 2));
            // Walls are stacked in 2 m courses. A height of 6 gives 3 courses at y 1, 3 and 5, and
            // a height of 7 gives 4 courses.
            int courses = Mathf.CeilToInt(h / 2);
            for (int c = 0; c < courses; c++)
            {
                float y = 1f + c * 2;
                for (float x = -w / 2 + 2; x < w / 2; x += 4)
                {
                    // Front and back walls sit half a metre outside the floor edges.
                    P(l, "stone_wall_4x2", new Vector3(x, y, -0.5f));
                    P(l, "stone_wall_4x2", new Vector3(x, y, d + 0.5f));
                }
                for (float z = 2; z < d + 2; z += 4)
                {
                    // Side walls turn 90° and use the same z clamp as the floor.
                    P(l, "stone_wall_4x2", new Vector3(-w / 2 - 0.5f, y, Mathf.Min(z, d - 2)), 90f);
                    P(l, "stone_wall_4x2", new Vector3(w / 2 + 0.5f, y, Mathf.Min(z, d - 2)), 90f);
                }
            }
            // Torches go every 8 m from z 4 on both side walls, turned to face inward.
            for (float z = 4; z < d; z += 8)
            {
                P(l, "piece_walltorch", new Vector3(-w / 2 + 0.2f, 2.2f, z), 90f);
                P(l, "piece_walltorch", new Vector3(w / 2 - 0.2f, 2.2f, z), -90f);
            }
        }

        /// <summary>
        /// Places n points evenly on a circle, with the angle measured from +z and the phase in
        /// radians. With n = 4 and phase 0, the offsets are (0, r), (r, 0), (0, -r) and (-r, 0).
        /// </summary>
        private static void Ring(Layout l, string key, int n, Vector3 centre, float r, float phase = 0)
        {
            for (int i = 0; i < n; i++)
            {
                float a = phase + i * Mathf.PI * 2 / n;
                A(l, key, centre + new Vector3(Mathf.Sin(a) * r, 0, Mathf.Cos(a) * r));
            }
        }

        /// <summary>Fallback rooms are built at 28x30; map them onto the real envelope.</summary>
        private static void Stretch(Layout l, float sx, float sz, string[] keep)
        {
            // Every anchor outside keep is scaled on x and z. The y value is left as it is.
            foreach (var kv in l.Anchors)
                if (Array.IndexOf(keep, kv.Key) < 0)
                    for (int i = 0; i < kv.Value.Count; i++)
                    {
                        Vector3 a = kv.Value[i];
                        kv.Value[i] = new Vector3(a.x * sx, a.y, a.z * sz);
                    }
            for (int i = 0; i < l.Parts.Count; i++)
            {
                Layout.Part p = l.Parts[i];
                // Only pillars and the bonfire move. Shell and Hunt walls were already built at
                // the real size.
                if (p.Prefab == "stone_pillar" || p.Prefab == "bonfire")
                {
                    p.Pos = new Vector3(p.Pos.x * sx, p.Pos.y, p.Pos.z * sz);
                    l.Parts[i] = p;
                }
            }
        }

        private static Layout Fallback(Kind k, Trial t, Theme th)
        {
            Layout l = new Layout();
            // A room's size comes from its trial's size class, so a fallback room uses the real
            // envelope.
            Vector3 sz = Size(k, t); float w = sz.x, d = sz.z;

            // An entrance gets an arch with no shell. It has gate and mark anchors only.
            if (k == Kind.Entrance)
            {
                P(l, "stone_arch", new Vector3(0, 0, 0));
                P(l, "stone_pillar", new Vector3(-2.6f, 0, 0.6f));
                P(l, "stone_pillar", new Vector3(2.6f, 0, 0.6f));
                P(l, "Vegvisir_placeofmystery", new Vector3(-3.6f, 0, -1.5f), 150f);
                A(l, "gate", new Vector3(0, 1.4f, 0));
                A(l, "mark", new Vector3(0, 0, -3));
                return l;
            }

            Shell(l, w, d, sz.y);
            // These depend on the real d, which is why Stretch leaves them alone.
            A(l, "entry", new Vector3(0, 0, 1.6f));
            A(l, "exit", new Vector3(0, 0, d - 1.2f));
            A(l, "safe", new Vector3(0, 0, 2.6f));

            switch (k)
            {
                case Kind.Lobby:
                    A(l, "spawn-player", new Vector3(0, 0, 2.4f));
                    A(l, "book", new Vector3(0, 0, 7.5f));
                    A(l, "keeper", new Vector3(-4.5f, 0, 10));
                    A(l, "portal", new Vector3(6, 0, 3.5f));
                    // Three doors at x -5, 0 and 5, just inside the back wall.
                    for (int i = 0; i < 3; i++) A(l, "door", new Vector3(-5 + i * 5, 0, d - 0.9f));
                    A(l, "grave", new Vector3(5.5f, 0.6f, 8));
                    P(l, "Brazier", new Vector3(-6, 0, 3.5f));
                    P(l, "Brazier", new Vector3(6.5f, 0, 12.5f));
                    break;
                case Kind.Room:
                    // Two rows of four spawns, at x -9, -3, 3 and 9, with z 12 and 20.
                    for (int i = 0; i < 8; i++) A(l, "spawn", new Vector3(-9 + (i % 4) * 6, 0, 12 + (i / 4) * 8));
                    A(l, "chest", new Vector3(-11.5f, 0, 22)); A(l, "chest", new Vector3(11.5f, 0, 22));
                    A(l, "chest", new Vector3(-11.5f, 0, 9)); A(l, "chest", new Vector3(11.5f, 0, 9));
                    // Racks alternate sides at x ±12.5, with z 6, 14 and 22.
                    for (int i = 0; i < 6; i++) A(l, "rack", new Vector3(-12.5f + (i % 2) * 25, 0, 6 + (i / 2) * 8));
                    // Twenty breakables alternate walls at x ±12.8, running from z 3.5 to 26.
                    for (int i = 0; i < 20; i++) A(l, "breakable", new Vector3(i % 2 == 0 ? -12.8f : 12.8f, 0, 3.5f + (i / 2) * 2.5f));
                    A(l, "vein", new Vector3(-11, 0, 27)); A(l, "vein", new Vector3(11, 0, 27));
                    A(l, "vein", new Vector3(-11, 0, 4)); A(l, "vein", new Vector3(11, 0, 4));
                    Ring(l, "pillar", 3, new Vector3(0, 0, 16), 7, 0.6f);
                    Ring(l, "bowl", 3, new Vector3(0, 0, 16), 7.5f, 0f);
                    Ring(l, "brazier", 3, new Vector3(0, 0, 16), 8, 1f);
                    Ring(l, "shelter", 3, new Vector3(0, 0, 16), 9, 0.3f);
                    A(l, "fire", new Vector3(0, 0, 15));
                    A(l, "relic-niche", new Vector3(-11.5f, 0, 26.5f));
                    A(l, "relic-pedestal", new Vector3(0, 0, 9));
                    A(l, "hunter", new Vector3(-7, 0, 6)); A(l, "hunter", new Vector3(7, 0, 15)); A(l, "hunter", new Vector3(-6, 0, 25));
                    // A 5 by 5 trap grid covers x -10 to 10 and z 6.5 to 24.9 before stretching.
                    for (int x = 0; x < 5; x++) for (int z = 0; z < 5; z++)
                        A(l, "trap", new Vector3(-10 + x * 5, 0, 6.5f + z * 4.6f));
                    if (t == Trial.Hunt)
                    {
                        // Two partial walls, each two courses high: one on the left at z 10.5
                        // stopping before x -2, and one on the right from x 4 at z 20.5.
                        for (float x = -w / 2 + 2; x < -2; x += 4)
                        { P(l, "stone_wall_4x2", new Vector3(x, 1, 10.5f)); P(l, "stone_wall_4x2", new Vector3(x, 3, 10.5f)); }
                        for (float x = 4; x < w / 2; x += 4)
                        { P(l, "stone_wall_4x2", new Vector3(x, 1, 20.5f)); P(l, "stone_wall_4x2", new Vector3(x, 3, 20.5f)); }
                    }
                    // The bonfire sits on the fire anchor's spot, and Stretch moves both by the
                    // same factors.
                    if (t == Trial.Watch) P(l, "bonfire", new Vector3(0, 0, 15));
                    for (int i = 0; i < 3; i++) P(l, "stone_pillar", new Vector3(-10 + i * 10, 0, 16 + (i == 1 ? 8 : 0)));
                    // Coordinates written for 28 by 30 are scaled to the real size. With a 40 by
                    // 40 Large room, a chest at (-11.5, 22) moves to about (-16.4, 29.3).
                    Stretch(l, w / 28f, d / 30f, new[] { "entry", "exit", "safe" });
                    if (t == Trial.Embers)
                    {
                        // Added after Stretch, so these use the real d directly. With d = 30, the
                        // lanes run from z 9 to 23 in 2.8 m steps.
                        for (int i = 0; i < 6; i++) A(l, "lane", new Vector3(0, 0, 9 + i * (d - 16) / 5f));
                        A(l, "finish", new Vector3(0, 0, d - 3));
                    }
                    if (t == Trial.Altars)
                    {
                        A(l, "altar", new Vector3(-w * 0.38f, 0, d * 0.2f));
                        A(l, "altar", new Vector3(w * 0.40f, 0, d * 0.35f));
                        A(l, "altar", new Vector3(-w * 0.30f, 0, d * 0.75f));
                        A(l, "altar", new Vector3(w * 0.33f, 0, d * 0.85f));
                        A(l, "altar", new Vector3(0, 0, d * 0.55f));
                    }
                    if (t == Trial.Monolith) A(l, "monolith", new Vector3(0, 0, d * 0.55f));
                    if (t == Trial.Blight) Ring(l, "mist", 3, new Vector3(0, 0, d * 0.55f), Mathf.Min(w, d) * 0.3f, 0.5f);
                    break;
                case Kind.Boss:
                    // Boss positions come straight from w and d, with no Stretch. At 44 m depth,
                    // the boss sits at z 27.28.
                    A(l, "boss", new Vector3(0, 0, d * 0.62f));
                    Ring(l, "spawn", 6, new Vector3(0, 0, d * 0.53f), d * 0.32f, 0f);
                    for (float x = -w / 2 + 4; x <= w / 2 - 4; x += 5)
                        for (float z = 7; z <= d - 5; z += 5) A(l, "trap", new Vector3(x, 0, z));
                    Ring(l, "shelter", 4, new Vector3(0, 0, d * 0.53f), d * 0.38f, 0.4f);
                    for (int i = 0; i < 8; i++) A(l, "breakable", new Vector3(i % 2 == 0 ? -w / 2 + 1.2f : w / 2 - 1.2f, 0, 5 + (i / 2) * 6));
                    A(l, "chest", new Vector3(-4, 0, d - 4)); A(l, "chest", new Vector3(4, 0, d - 4));
                    break;
                case Kind.Treasury:
                    // Treasury anchors are fixed for its 20 by 20 kit. Five chests run across z
                    // 16.5.
                    for (int i = 0; i < 5; i++) A(l, "chest", new Vector3(-6 + i * 3, 0, 16.5f));
                    for (int i = 0; i < 8; i++) A(l, "rack", new Vector3(i % 2 == 0 ? -8.5f : 8.5f, 0, 5 + (i / 2) * 3.2f));
                    // Two rows of ten breakables, at z 2.2 and z 12.
                    for (int i = 0; i < 20; i++) A(l, "breakable", new Vector3(-8.8f + (i % 10) * 1.95f, 0, i < 10 ? 2.2f : 12f));
                    A(l, "vein", new Vector3(-8, 0, 18)); A(l, "vein", new Vector3(8, 0, 18));
                    A(l, "vein", new Vector3(-8, 0, 9)); A(l, "vein", new Vector3(8, 0, 9));
                    A(l, "portal", new Vector3(0, 0, 10));
                    break;
            }
            return l;
        }

        // ------------------------------------------------------------------
        // Corridors: the open approach in front of each door of a layout,
        // derived from the anchors and suite gates it already carries.
        // ------------------------------------------------------------------

        /// <summary>One door's approach, in the level's own (local) coordinates: a box around
        /// <paramref name="Centre"/> with half-extents <paramref name="Half"/> (lateral, up, depth),
        /// depth along <paramref name="In"/>.</summary>
        public struct Corridor { public Vector3 Centre, Half, In; public string Door; }

        /// <summary>Every corridor a floor of <paramref name="k"/> built from <paramref name="l"/>
        /// carries: entries, exits, a lobby's doors and both sides of each suite gate.</summary>
        public static List<Corridor> Corridors(Layout l, Kind k)
        {
            var list = new List<Corridor>();
            void add(string door, Vector3 at, Vector3 inward)
            {
                // The box centre is 1.25 m inward and 1.1 m up. With the half-extents below, it
                // spans from 0.5 m behind the door point to 3 m inside, and from the floor up to
                // 2.2 m.
                Vector3 inP = at + inward * 1.25f + Vector3.up * 1.1f;
                list.Add(new Corridor { Centre = inP, Half = new Vector3(0.6f, 1.1f, 1.75f), In = inward, Door = door });
            }
            void each(string key, Vector3 inward)
            {
                List<Vector3> a = l.AnchorsOf(key);
                // The inward direction is turned by each anchor's own yaw from RotOf.
                for (int i = 0; i < a.Count; i++) add(key, a[i], Quaternion.Euler(0, l.RotOf(key, i).y, 0) * inward);
            }
            // Entries face into the room along +z, and exits face back along -z.
            each("entry", Vector3.forward);
            each("exit", Vector3.back);
            if (k == Kind.Lobby) each("door", Vector3.back);
            // Each gate gets a corridor on both sides, offset 0.5 m along its forward direction
            // and labelled with its number plus one.
            foreach (HallsSuite.Gate g in HallsSuite.Gates(l))
            {
                add("gate " + (g.N + 1), g.Pos + g.Forward * 0.5f, g.Forward);
                add("gate " + (g.N + 1), g.Pos - g.Forward * 0.5f, -g.Forward);
            }
            return list;
        }

        /// <summary>Deactivates every 'mudpile' root in <paramref name="set"/> whose collider
        /// bounds reach into a corridor (see <see cref="Corridors"/>), and returns how many.</summary>
        public static int ClearMuck(Transform set, Layout l, Kind k)
        {
            int n = 0;
            // A null set or layout clears nothing.
            if (set == null || l == null) return 0;
            foreach (Transform t in set.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || !t.name.StartsWith("mudpile")) continue;
                // Skips mudpiles nested under another mudpile, so each pile is judged once, as a
                // whole.
                if (t.parent != null && t.parent.name.StartsWith("mudpile")) continue;  // roots only
                Collider[] cols = t.GetComponentsInChildren<Collider>(true);
                if (cols.Length == 0) continue;
                // Unions the world-space bounds of all the pile's colliders.
                Bounds b = cols[0].bounds;
                foreach (var c in cols) b.Encapsulate(c.bounds);
                bool aff = false;
                // Probes 18 points: a 3 by 3 grid over the bounds' footprint at 25% and 60% of its
                // height. Each point is converted into the set's local space to match the
                // corridors. The break leaves only the innermost loop, and the remaining probes
                // cannot clear aff.
                foreach (float fx in new[] { -1f, 0f, 1f })
                    foreach (float fz in new[] { -1f, 0f, 1f })
                        foreach (float fy in new[] { .25f, .6f })
                        {
                            Vector3 probe = new Vector3(b.center.x + fx * b.extents.x, b.min.y + fy * b.size.y, b.center.z + fz * b.extents.z);
                            if (InCorridor(l, k, set.InverseTransformPoint(probe))) { aff = true; break; }
                        }
                // The pile is deactivated, not destroyed.
                if (aff) { t.gameObject.SetActive(false); n++; }
            }
            return n;
        }

        /// <summary>Inside any door's approach (see <see cref="Corridors"/>).</summary>
        public static bool InCorridor(Layout l, Kind k, Vector3 local)
        {
            // Corridors are rebuilt on each call, so ClearMuck rebuilds them for every probe.
            foreach (Corridor cw in Corridors(l, k))
            {
                // Tests the point in the box's own frame: right is the lateral axis from up
                // crossed with inward.
                Vector3 d = local - cw.Centre, inward = cw.In, right = Vector3.Cross(Vector3.up, inward);
                if (Mathf.Abs(Vector3.Dot(d, right)) <= cw.Half.x && Mathf.Abs(d.y) <= cw.Half.y && Mathf.Abs(Vector3.Dot(d, inward)) <= cw.Half.z) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Trap geometry
        // ------------------------------------------------------------------

        /// <summary>Chosen well apart: a swing must not land on the entry, the exit, the safe
        /// spot or a shelter.</summary>
        public static List<Vector3> TrapPoints(Layout l, int count, System.Random rng)
        {
            var keep = new List<Vector3>();
            keep.AddRange(l.AnchorsOf("entry"));
            keep.AddRange(l.AnchorsOf("exit"));
            keep.AddRange(l.AnchorsOf("safe"));
            List<Vector3> shelters = l.AnchorsOf("shelter");
            List<Vector3> all = l.AnchorsOf("trap");
            // Tagged trap anchors are skipped. The rest must be at least 4 m (flat) from the
            // entry, exit and safe spots and 3.5 m from shelters. They are shuffled with rng and
            // the first count are taken, so the result is shorter when too few qualify.
            return all.Select((p, i) => new { p, i, keyed = l.TagsOf("trap", i).Length > 0 })
                .Where(x => !x.keyed && keep.All(k => Flat(k, x.p) >= 4f) && shelters.All(s => Flat(s, x.p) >= 3.5f))
                .Select(x => x.p).OrderBy(_ => rng.Next()).Take(count).ToList();
        }

        /// <summary>Whether a swing at <paramref name="p"/> keeps the same clearances
        /// <see cref="TrapPoints"/> applies.</summary>
        public static bool ValidTrap(Layout l, Vector3 p)
        {
            // Unlike TrapPoints, this ignores anchor tags.
            foreach (Vector3 k in l.AnchorsOf("entry").Concat(l.AnchorsOf("exit")).Concat(l.AnchorsOf("safe")))
                if (Flat(k, p) < 4f) return false;
            foreach (Vector3 s in l.AnchorsOf("shelter"))
                if (Flat(s, p) < 3.5f) return false;
            return true;
        }

        /// <summary>
        /// Distance on the ground plane only. For example, (0, 5, 0) and (3, 0, 4) are 5 m apart.
        /// </summary>
        public static float Flat(Vector3 a, Vector3 b) { a.y = 0; b.y = 0; return Vector3.Distance(a, b); }
    }
}
