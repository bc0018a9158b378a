/*
 * Catalogues the kinds of secret room and their tuning knobs, expands each kind into room defs per
 * biome, and rolls a new board's secrets. NewBoard makes one Random from the secret seed and
 * passes it through every later choice. The first draw picks between a whole secret dungeon and an
 * ordinary board, and then LayDungeon or Scatter keep drawing from that same stream. Defs is
 * filled from Kinds once, when the class initialises, so it must stay declared after Kinds.
 * Weights, by contrast, are read from the knobs on every draw, and board shape comes from the
 * separate board seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    // Secret rooms: rooms off the ordinary route that a board may hold, or a whole floor made of them.
    // Secrets are kinds, not rooms. A kind is the job a room does - the pot of gold, the boar encounter
    // - and the THEME is where it was found. So a secret knows which jobs it does, the scatter rolls
    // the job and the board's theme picks the room it becomes (DefOf). A kind with its own Biome is a
    // single room in that biome only.
    public static class HallMapSecrets
    {
        // kind ids
        public const string Trader = "trader";
        /// <summary>
        /// Each id is also a key stem: Kind.Knob builds "hmap.secret." + Id + "." + what and
        /// NameText builds "enc.hmap.secret." + Id, so renaming an id means renaming its entries in
        /// Knobs too.
        /// </summary>
        public const string Hoard = "hoard";
        public const string Anvil = "anvil";
        public const string Throne = "throne";
        public const string Boars = "boars";
        public const string Goblins = "goblins";
        /// <summary>
        /// The gate's id is "rainbowgate", so its knob is "hmap.secret.rainbowgate.weight", not one
        /// spelled after the constant's name.
        /// </summary>
        public const string Gate = "rainbowgate";
        public const string Meadow = "rainbowmeadow";
        public const string Lode = "lode";
        public const string Azurite = "azurite";

        // spawn tags
        public const string GoblinTag = "goblin";
        public const string RainbowTag = "rainbow";


        /// <summary>
        /// Order matters: Draw walks the pool in this order and Build files defs in it, so
        /// reordering kinds makes the same seed pick different kinds and a rebuild no longer
        /// reproduces earlier secrets.
        /// </summary>
        public static readonly Kind[] Kinds =
        {
            new Kind { Id = Trader, Look = RoomType.Treasury, Centre = Trader,
                Name = "Hidden Trading Post", Flavor = "Someone set up shop where no map shows a door." },
            new Kind { Id = Hoard, Look = RoomType.Treasury, Centre = Hoard,
                Name = "Forgotten Hoard", Flavor = "One chest, one treasure, and nobody left to claim it." },
            new Kind { Id = Anvil, Look = RoomType.Forge, Centre = Anvil,
                Name = "The Endless Anvil", Flavor = "Its stock never runs dry. Its smith only rests after so many strikes." },
            new Kind { Id = Throne, Look = RoomType.BossRoom, Fight = true, Centre = Throne,
                Name = "Throne of the Nameless", Flavor = "A guardian no map names, keeping a treasure no map lists." },
            new Kind { Id = Boars, Look = RoomType.Armory, Fight = true, Roster = new[] { "Boar" },
                Name = "Boar Pen", Flavor = "Someone fed them well. Someone fed them gold." },
            new Kind { Id = Goblins, Look = RoomType.Treasury, Fight = true, Roster = new[] { "Goblin" },
                Tag = GoblinTag, Name = "Den of Loot Goblins",
                Flavor = "They do not fight. They run, and they carry everything." },
            new Kind { Id = Lode, Look = RoomType.OreHall, Centre = "veins",
                Name = "The Hidden Lode", Flavor = "No guard, no lock. Only stone that sings when struck." },

            // Azurite for the rune chisel, packed in the way Lode is packed with ore.
            new Kind { Id = Azurite, Look = RoomType.OreHall, Centre = "veins",
                Veins = new[] { "PT_AzuriteVein" }, Name = "Azurite Grotto",
                Flavor = "Blue light seeps through every wall. Bring a chisel." },
            // A gate is not a chest and not a fight; it leads to the Rainbow Meadow (Leads), a floor
            // that only this gate shows.
            new Kind { Id = Gate, Look = RoomType.Burial, Centre = "portal",
                Leads = Meadow, Name = "Shimmering Portal", Flavor = "Beyond the portal lies a meadow that should not exist." },
            new Kind { Id = Meadow, Look = RoomType.Armory, Fight = true, Roster = new[] { "Boar" },
                Tag = RainbowTag, Rolled = false, Biome = Theme.Meadows, Layout = "halls-cell-meadows",
                Name = "Rainbow Meadow",
                Flavor = "There is no Rainbow Meadow." },
        };

        /// <summary>
        /// Keys must equal what Kind.Knob builds: Boars with "count" gives
        /// "hmap.secret.boars.count", default 30. Rainbow Meadow has count and loot knobs but no
        /// weight knob, and because its Rolled is false, Weight never looks for one.
        /// </summary>
        public static readonly Tunables.Knob[] Knobs =
        {
            new Tunables.Knob("hmap.secret.chance", Stat.ItemQuantityPct,
                "Halls secret rooms: chance that a new board holds a secret room", 0.35f, true, ""),
            new Tunables.Knob("hmap.secret.more", Stat.ItemQuantityPct,
                "Halls secret rooms: chance of each further secret room on a board that has one", 0.25f, true, ""),
            new Tunables.Knob("hmap.secret.max", Stat.ItemQuantityPct,
                "Halls secret rooms: secret rooms on one board at most", 3f, false, ""),
            new Tunables.Knob("hmap.secret.dungeon", Stat.ItemQuantityPct,
                "Halls secret rooms: chance that a new board is a whole secret dungeon (all rooms secret, nothing placed)", 0.03f, true, ""),
            new Tunables.Knob("hmap.secret.dungeon-rooms", Stat.ItemQuantityPct,
                "Halls secret rooms: rooms of a secret dungeon at most, at any level", 5f, false, ""),
            new Tunables.Knob("hmap.secret.trader.weight", Stat.ItemQuantityPct,
                "Halls secret rooms: weight of the Hidden Trading Post (a trader)", 1f, false, ""),
            new Tunables.Knob("hmap.secret.hoard.weight", Stat.ItemQuantityPct,
                "Halls secret rooms: weight of the Forgotten Hoard (a chest with one random unique)", 0.6f, false, ""),
            new Tunables.Knob("hmap.secret.anvil.weight", Stat.ItemQuantityPct,
                "Halls secret rooms: weight of the Endless Anvil (free runic crafting)", 0.5f, false, ""),
            new Tunables.Knob("hmap.secret.anvil.actions", Stat.ItemQuantityPct,
                "Halls secret rooms: runic actions the Endless Anvil allows (alloys, glyphs and dust free and endless)", 30f, false, ""),
            new Tunables.Knob("hmap.secret.throne.weight", Stat.ItemQuantityPct,
                "Halls secret rooms: weight of the Throne of the Nameless (a special boss)", 0.5f, false, ""),
            new Tunables.Knob("hmap.secret.throne.stars", Stat.ItemQuantityPct,
                "Halls secret rooms: stars added to the Nameless boss", 2f, false, ""),
            new Tunables.Knob("hmap.secret.boars.weight", Stat.ItemQuantityPct,
                "Halls secret rooms: weight of the Boar Pen", 1f, false, ""),
            new Tunables.Knob("hmap.secret.boars.count", Stat.ItemQuantityPct,
                "Halls secret rooms: boars in the Boar Pen for one player (party scaling on top)", 30f, false, ""),
            new Tunables.Knob("hmap.secret.boars.loot", Stat.ItemQuantityPct,
                "Halls secret rooms: more items from kills in the Boar Pen", 1f, true, ""),
            new Tunables.Knob("hmap.secret.goblins.weight", Stat.ItemQuantityPct,
                "Halls secret rooms: weight of the Den of Loot Goblins", 0.7f, false, ""),
            new Tunables.Knob("hmap.secret.goblins.count", Stat.ItemQuantityPct,
                "Halls secret rooms: loot goblins in their den for one player (party scaling on top)", 8f, false, ""),
            new Tunables.Knob("hmap.secret.goblins.loot", Stat.ItemQuantityPct,
                "Halls secret rooms: more items from a loot goblin", 3f, true, ""),
            new Tunables.Knob("hmap.secret.goblins.gold", Stat.ItemQuantityPct,
                "Halls secret rooms: a loot goblin's coins (times a treasury chest's)", 3f, false, "x"),
            new Tunables.Knob("hmap.secret.goblins.escape", Stat.ItemQuantityPct,
                "Halls secret rooms: seconds before a loot goblin escapes with its loot", 45f, false, "s"),
            new Tunables.Knob("hmap.secret.lode.weight", Stat.ItemQuantityPct,
                "Halls secret rooms: weight of the Hidden Lode (no fight, a room full of unusual ore veins)", 0.6f, false, ""),
            new Tunables.Knob("hmap.secret.lode.count", Stat.ItemQuantityPct,
                "Halls secret rooms: unusual ore veins in the Hidden Lode", 14f, false, ""),
            new Tunables.Knob("hmap.secret.azurite.weight", Stat.ItemQuantityPct,
                "Halls secret rooms: weight of the Azurite Grotto (no fight, a room packed with azurite veins for the rune chisel)", 0.5f, false, ""),
            new Tunables.Knob("hmap.secret.azurite.count", Stat.ItemQuantityPct,
                "Halls secret rooms: azurite veins in the Azurite Grotto", 20f, false, ""),
            new Tunables.Knob("hmap.secret.rainbowgate.weight", Stat.ItemQuantityPct,
                "Halls secret rooms: weight of the Shimmering Portal (to the Rainbow Meadow)", 0.25f, false, ""),
            new Tunables.Knob("hmap.secret.rainbowmeadow.count", Stat.ItemQuantityPct,
                "Halls secret rooms: rainbow boars on the Rainbow Meadow for one player (party scaling on top)", 40f, false, ""),
            new Tunables.Knob("hmap.secret.rainbowmeadow.loot", Stat.ItemQuantityPct,
                "Halls secret rooms: more items from kills on the Rainbow Meadow", 1.5f, true, ""),
        };

        /// <summary>
        /// A linear search that returns null for an id no kind has; LayDungeon finds the Throne
        /// this way.
        /// </summary>
        public static Kind Find(string id) =>
            Kinds.FirstOrDefault(k => k.Id == id);

        // One def per kind per biome (Defs): the room a secret resolves to depends on where it was
        // found, so Prefix is a stem and the builder files each def under it.
        public const string Prefix = "PT_HallRoomS_";

        // Every runtime (built) def for a secret: one per kind per biome, or a single one for a kind
        // that has its own Biome.
        public static readonly List<RoomDef> Defs = Build();

        /// <summary>
        /// Ids are Prefix + Id for a biome-bound kind, e.g. "PT_HallRoomS_rainbowmeadow", and
        /// otherwise Prefix + Id + "_" + the biome's enum name, one per entry of
        /// HallMapDefs.Biomes, so n biomes give n defs for each unbound kind.
        /// </summary>
        static List<RoomDef> Build()
        {
            var v = new List<RoomDef>();
            foreach (var k in Kinds) {
                if (k.Biome.HasValue) { v.Add(Def(k, k.Biome.Value, Prefix + k.Id)); continue; }
                foreach (var t in HallMapDefs.Biomes) v.Add(Def(k, t, Prefix + k.Id + "_" + t));
            }
            return v;
        }

        /// <summary>
        /// Secret points back at the kind, which is how Of turns a room id into its kind. Layout
        /// stays null unless the kind sets one, as Rainbow Meadow does.
        /// </summary>
        static RoomDef Def(Kind k, Theme b, string id) => new RoomDef {
            Id = id, Type = k.Look, Biome = b, Fight = k.Fight,
            Weight = 0f, // scatter picks secrets deliberately
            Secret = k,
            Layout = k.Layout
        };

        // The runtime def a kind resolves to on this board's biome.
        public static RoomDef DefOf(Kind k, Theme b) =>
            Defs.FirstOrDefault(d => d.Secret == k && (k.Biome != null || d.Biome == b));

        /// <summary>
        /// If HallMapDefs.Get gives null, ?. also gives null, so Of is null both for ordinary rooms
        /// and for unknown ids; Is is true only for a def built here.
        /// </summary>
        public static Kind Of(string roomId) => HallMapDefs.Get(roomId)?.Secret;
        public static bool Is(string roomId) => Of(roomId) != null;

        // The secret roll's own seed: gate, owner and the builds already made there, so a rebuild
        // reproduces the same roll.
        public static int SeedOf(string gate, long owner, int made) =>
            HallMapServer.Seed($"{gate}:{owner}:secret:{made}");

        // ---- a board's secrets ----------------------------------------------
        // Rolls once per board whether this one holds a secret room, then how many more (a geometric
        // tail, capped).

        // Some boards are a whole dungeon, with nothing placed anywhere: an Open start, a bossroom exit,
        // and between them as many secret rooms as the level can hold. Checked first, so the ordinary
        // chance below stays what it is; a dungeon is never offered alongside scattered extras.
        public static HallMap NewBoard(int boardSeed, int secretSeed, int level, out bool fallback)
        {
            // One stream serves the whole secret roll, so adding, removing or reordering any
            // NextDouble or Next below changes the secrets of every rebuilt board.
            var rng = new System.Random(secretSeed);
            // This chance is compared with the knob as it stands, whereas Scatter first passes its
            // chance through PreviewBuild.Chance.
            if (rng.NextDouble() < HallMapKnobs.K("hmap.secret.dungeon")) {
                // The room count is the smaller of the knob and RoomsFor(level), held to 2..12.
                // With the knob at 5 and RoomsFor giving 8 it is 5, and RoomsFor giving 1 still
                // yields 2.
                int rooms = Mathf.Clamp(Mathf.Min(Mathf.RoundToInt(HallMapKnobs.K("hmap.secret.dungeon-rooms")),
                    HallMapKnobs.RoomsFor(level)), 2, 12);
                HallMapKnobs.SizeFor(rooms, out var dw, out var dh);
                // Attempts are held to 1..200, and the board is shaped from boardSeed for exactly
                // `rooms` without touching rng.
                var d = HallMapBoard.NewBoard(boardSeed, dw, dh,
                    Mathf.Clamp(Mathf.RoundToInt(HallMapKnobs.K("halls.map.attempts")), 1, 200),
                    HallMapKnobs.K("halls.map.open"), out fallback, rooms);
                // LayDungeon rewrites the board's mask and cells, so any cells HallMapBoard placed
                // are replaced.
                LayDungeon(d, rooms, rng);
                return d;
            }
            var b = HallMapBoard.NewBoard(boardSeed, level, out fallback);
            Scatter(b, rng);
            return b;
        }

        // A kind drawn by weight from the one stream; weight 0 is drawn from by neither the dungeon nor
        // the scatter. `ok` leaves kinds out of the pool (a dungeon's extra throne).
        static Kind Draw(System.Random rng, Func<Kind, bool> ok = null)
        {
            // A kind with Rolled false, or with a weight knob at or below 0 (Weight clamps
            // negatives to 0), never enters the pool.
            var pool = Kinds.Where(k => k.Weight > 0f && (ok == null || ok(k))).ToList();
            if (pool.Count == 0) return null;
            // r is uniform in [0, total), and weights are subtracted in Kinds order until r
            // reaches 0 or below. At the default weights the total is 5.65, and r = 1.3 passes
            // Trader (0.3 left) and stops at Hoard (-0.3).
            double r = rng.NextDouble() * pool.Sum(k => k.Weight);
            foreach (var k in pool) { r -= k.Weight; if (r <= 0) return k; }
            // Reached only if floating rounding leaves r a hair above 0 after the last weight, in
            // which case the last kind takes it.
            return pool[pool.Count - 1];
        }

        // Secret rooms laid on Open cells below the top row, one drawn kind each.
        internal static void Scatter(HallMap b, System.Random rng)
        {
            int extra = 0;
            // The first roll decides whether there is any secret, and each further one needs its
            // own "more" roll until the cap. With cap 3 and "more" at 0.25, a board with secrets
            // has one 75% of the time, two 18.75% and three 6.25%.
            if (rng.NextDouble() < PreviewBuild.Chance(HallMapKnobs.K("hmap.secret.chance"))) {
                extra = 1;
                // The cap never drops below 1, so a max knob of 0 still allows the first secret.
                int cap = Mathf.Max(1, Mathf.RoundToInt(HallMapKnobs.K("hmap.secret.max")));
                while (extra < cap && rng.NextDouble() < HallMapKnobs.K("hmap.secret.more")) extra++;
            }
            var open = new List<(int, int)>();
            // r stops before H - 1, keeping the top row out, and only cells HallMapBoard calls
            // Open qualify.
            for (int r = 0; r < b.H - 1; r++)
            for (int c = 0; c < b.W; c++)
                if (HallMapBoard.KindOf(b, c, r) == HallMapBoard.CellKind.Open) open.Add((c, r));
            // Stops early when Open cells run out, so extra is only an upper bound.
            for (int n = 0; n < extra && open.Count > 0; n++) {
                // Removing the chosen cell keeps two secrets off one cell. The cell is drawn
                // before the kind, and that order of draws is part of what a rebuild reproduces.
                int at = rng.Next(open.Count);
                var (c, r) = open[at];
                open.RemoveAt(at);
                var kind = Draw(rng);
                var d = kind == null ? null : DefOf(kind, b.Biome);
                // A null kind or def leaves the cell empty, yet the cell still counts toward extra
                // and is not offered again.
                if (d != null) b.Cells.Add(new MapCell { C = c, R = r, Room = d.Id });
            }
        }

        // The whole floor is secret rooms: Open start in the bottom row, the bossroom in the top row,
        // `rooms` of any kind drawn from the weighted pool in between. `halls.map.open` still chooses
        // how open the board's cells are.
        internal static void LayDungeon(HallMap m, int rooms, System.Random rng)
        {
            // The open route's cells first, then the rest breadth-first from the entry.
            var take = new List<(int c, int r)>();
            // A null route is treated as empty. Route cells come first, in route order, skipping
            // the entry and stopping at `rooms`.
            foreach ((int c, int r) o in HallMapBoard.OpenRoute(m) ?? new List<(int, int)>())
                if (!m.IsEntry(o.c, o.r) && take.Count < rooms) take.Add(o);

            // Stops at `rooms`, or when nothing is left to reach.
            var front = new Queue<(int c, int r)>(new[] { (m.EntryC, 0) }.Concat(take));
            // placed starts with the queued cells, so none of them is taken a second time.
            var placed = new HashSet<(int c, int r)>(front);
            while (front.Count > 0 && take.Count < rooms) {
                var (c, r) = front.Dequeue();
                foreach (var s in HallMapBoard.Sides) {
                    var (dc, dr) = HallMap.Delta(s);
                    (int c, int r) to = (c + dc, r + dr);
                    // A neighbour is skipped if it was already seen, lies on the top row kept for
                    // the bossroom, is not Open on this board, or is the entry. Because placed.Add
                    // runs first, a rejected neighbour is never examined again, and its reasons
                    // for rejection do not change.
                    if (!placed.Add(to) || to.r >= m.H - 1 || !m.Open(to.c, to.r) || m.IsEntry(to.c, to.r)) continue;
                    if (take.Count >= rooms) break;
                    take.Add(to);
                    front.Enqueue(to);
                }
            }

            // A cell's bit index is r * W + c. The entry sits on row 0, so its bit is EntryC, and
            // the boss sits on row H - 1: on a board 4 wide and 5 high with BossC 2, that is bit
            // 18. Every index must stay below 64 to fit the ulong.
            ulong mask = (1UL << m.EntryC) | (1UL << ((m.H - 1) * m.W + m.BossC));
            foreach (var (c, r) in take) mask |= 1UL << (r * m.W + c);
            // Clearing Cells drops everything already placed, so the floor holds only the rooms
            // laid below.
            m.Mask = mask; m.Cells.Clear(); m.Secret = true;

            // The deepest cell - the furthest from the start along the floor just built - holds the
            // Throne; every other cell draws from the pool without it.
            var deepest = take.OrderByDescending(x => Steps(m, take, x)).FirstOrDefault();
            var throne = Find(Throne);
            // Cells draw in take order. Draw leaves the throne out, so only the deepest cell holds
            // it, unless nothing else has weight, in which case ?? falls back to the throne.
            foreach (var t in take) {
                var kind = t == deepest
                    ? throne
                    : (Draw(rng, kk => kk != throne) ?? throne);
                m.Cells.Add(new MapCell { C = t.c, R = t.r, Room = DefOf(kind, m.Biome).Id });
            }
        }

        // The distance from the start to `to` along the given cells. -1 when the floor has no
        // path from the start to `to`, which cannot happen on a floor laid out around it.
        static int Steps(HallMap m, List<(int c, int r)> cells, (int c, int r) to)
        {
            // Distances start at the entry, which is not among `cells` but serves as the start.
            var dist = new Dictionary<(int, int), int> { [(m.EntryC, 0)] = 0 };
            var front = new Queue<(int c, int r)>();
            front.Enqueue((m.EntryC, 0));
            var open = new HashSet<(int c, int r)>(cells.Select(x => (x.c, x.r)));
            while (front.Count > 0) {
                var at = front.Dequeue();
                // Returns as soon as `to` is dequeued, which in breadth-first order is its
                // shortest distance: the entry, a cell above it, then one beside that gives 2.
                if (at == to) return dist[at];
                foreach (var s in HallMapBoard.Sides) {
                    var (dc, dr) = HallMap.Delta(s);
                    var nx = (at.c + dc, at.r + dr);
                    // Only listed cells are walked, and each gets a distance once, the first time
                    // it is reached.
                    if (!open.Contains(nx) || dist.ContainsKey(nx)) continue;
                    dist[nx] = dist[at] + 1; front.Enqueue(nx);
                }
            }
            // A -1 sorts an unreachable cell last when the deepest cell is picked.
            return -1;
        }

        /// <summary>
        /// Build copies Look, Fight and Layout into every def made from a kind and keeps the kind
        /// itself as the def's Secret.
        /// </summary>
        public sealed class Kind
        {
            /// <summary>
            /// Id is the stem of the kind's knob and localization keys, and Name and Flavor are the
            /// texts passed alongside those keys.
            /// </summary>
            public string Id, Name, Flavor;
            public RoomType Look;
            public bool Fight;
            public string[] Roster;
            public string Centre;
            public string Tag, Layout;

            // A secret can LEAD somewhere instead of offering something: the Shimmering Portal is
            // reached like any other secret, but stepping through it opens the kind it names.
            public string Leads;

            // Veins: which ore veins a whole-room secret (Azurite) packs the hall with.
            public string[] Veins;

            // Biome: where this kind is a room at all - a meadow-only kind, like Rainbow Meadow - and its
            // OWN build's biome, overriding the board's.
            public Theme? Biome;

            /// <summary>
            /// Boars.Knob("count") gives "hmap.secret.boars.count", and K reads that knob's current
            /// value through HallMapKnobs.
            /// </summary>
            public string Knob(string what) => "hmap.secret." + Id + "." + what;
            public float K(string what) => HallMapKnobs.K(Knob(what));

            // Rolled = false keeps a kind out of every draw; otherwise its weight knob as set.
            public bool Rolled = true;
            /// <summary>
            /// Rolled is checked first, so a kind kept out never reads a weight knob, and a
            /// negative knob counts as 0.
            /// </summary>
            public float Weight => Rolled ? Mathf.Max(0f, K("weight")) : 0f;

            /// <summary>
            /// Each text passes a key built from Id, with Name or Flavor beside it.
            /// </summary>
            public string NameText => L.Id("enc.hmap.secret." + Id, Name);
            public string FlavorText => L.Id("enc.hmap.secret." + Id + ".flavor", Flavor);
        }
    }
}
