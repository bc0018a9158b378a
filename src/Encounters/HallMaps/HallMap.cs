/*
 * Holds one dungeon map: a grid whose open cells are bits in Mask, an entry on the bottom row, a
 * boss chamber on the top row, the rooms placed on cells, and the rolled affixes. Query methods
 * decide which squares hold a room and which neighbours share a door, with the boss chamber
 * reachable only from the room below it. Encode writes the map as one semicolon-separated string,
 * and Decode reads it back and upgrades affix tiers from older schemas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public sealed class HallMap
    {
        /// <summary>
        /// Written by Encode; Decode compares the version it read against this value.
        /// </summary>
        public const int Schema = 3;
        /// <summary>
        /// Maps built in code count as current. Decode starts at 1, so a string without a v field
        /// is treated as the oldest schema.
        /// </summary>
        public int SchemaRead = Schema;

        public string Id = "";
        public string Gate = "";        // where the player is standing while choosing
        public Theme Biome;             // the default theme (the entry room overrides it when it is tied to one)
        public int Level = 1;
        public int Seed;
        public int W = 8, H = 8;        // grid (up to 8 x 8 at most)
        /// <summary>
        /// Example: on an 8-wide grid, column 2 of row 1 is bit 10; the 64 bits of a ulong hold 8 x
        /// 8 cells.
        /// </summary>
        public ulong Mask;              // open cells, bit r*W+c
        public int EntryC;              // the entry column on row 0
        public string Boss = "";        // kept for old maps
        public int BossC;               // the boss column on the top row
        public readonly List<MapCell> Cells = new List<MapCell>();
        public readonly List<MapAffix> Affixes = new List<MapAffix>();
        public int State;
        public bool Secret;
        public string ArenaLook = "";

        /// <summary>
        /// The bounds test runs first, so the shift only uses a bit index inside the grid.
        /// </summary>
        public bool Open(int c, int r) => c >= 0 && r >= 0 && c < W && r < H && (Mask >> (r * W + c) & 1) == 1UL;

        /// <summary>
        /// Scans Cells in order and returns the first room on that square, or null if none.
        /// </summary>
        public string RoomAt(int c, int r)
        {
            foreach (var p in Cells) if (p.C == c && p.R == r) return p.Room;
            return null;
        }

        public bool IsEntry(int c, int r) => r == 0 && c == EntryC;
        public bool IsBoss(int c, int r) => r == H - 1 && c == BossC;

        // The room on the top row (blueprint of the boss chamber)
        public string TopRoom => RoomAt(BossC, H - 1);

        /// <summary>
        /// Schema 2 and later decide by whether a room sits on the boss square; older maps decide
        /// by the Boss string.
        /// </summary>
        public bool HasBoss => SchemaRead >= 2 ? TopRoom != null : !string.IsNullOrEmpty(Boss);

        // The look of the boss chamber: the look kept on the map first, then the blueprint it sits on, then the biome of the map

        public Theme BossBiome
        {
            get
            {
                // ArenaLook is parsed ignoring case. An empty or unknown name falls through to the
                // blueprint, and a top room that HallMapDefs does not know leaves the map biome.
                if (ArenaLook.Length > 0 && Enum.TryParse(ArenaLook, true, out Theme t)) return t;
                var d = HallMapDefs.Get(TopRoom);
                return d == null ? Biome : d.Biome;
            }
        }

        /// <summary>
        /// The entry always counts as filled. The boss square counts only when the map has a boss,
        /// and any other square counts when a cell places a room on it.
        /// </summary>
        public bool Filled(int c, int r) => IsEntry(c, r) || (IsBoss(c, r) && HasBoss) || RoomAt(c, r) != null;

        // Are these two neighbouring squares joined by a door?
        public bool Connected(int c, int r, Side s)
        {
            // Both squares must be filled before any door is considered.
            if (!Filled(c, r)) return false;
            var (dc, dr) = Delta(s);
            int nc = c + dc, nr = r + dr;
            if (!Filled(nc, nr)) return false;

            // The arena door: the boss chamber's only door is the one into the last room
            if (IsBoss(c, r)) return s == Side.S;
            // Seen from the other square, a room touches the boss chamber only through its north
            // wall. Example: with the boss at (3, H-1), the room at (3, H-2) connects going N,
            // while a room at (2, H-1) going E gets false.
            return !IsBoss(nc, nr) || s == Side.N;
        }

        /// <summary>
        /// Rows count up toward the boss: N adds one to the row and S subtracts one. E adds one to
        /// the column, and every other side, W included, subtracts one.
        /// </summary>
        public static (int dc, int dr) Delta(Side s)
        {
            switch (s)
            {
                case Side.S: return (0, -1);
                case Side.E: return (1, 0);
                case Side.N: return (0, 1);
                default: return (-1, 0);
            }
        }

        // --------------------------------------------------------
        // Codec (the map as a single string)
        // --------------------------------------------------------
        static string F(float f) => f.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Cells are written as c,r,room and affixes as id,tier,roll, each list joined by '|'. The
        /// mask is written in hex and the biome as its number. The sec field appears only for
        /// secret maps, since Decode leaves Secret false without it. Rolls keep at most four
        /// decimals: 0.123456 is written as 0.1235.
        /// </summary>
        public string Encode()
        {
            var b = new StringBuilder();
            b.Append("v=").Append(Schema)
             .Append(";id=").Append(Id)
             .Append(";gate=").Append(Gate)
             .Append(";biome=").Append((int)Biome)
             .Append(";lvl=").Append(Level)
             .Append(";seed=").Append(Seed)
             .Append(";w=").Append(W).Append(";h=").Append(H)
             .Append(";mask=").Append(Mask.ToString("x", CultureInfo.InvariantCulture))
             .Append(";entry=").Append(EntryC)
             .Append(";bossc=").Append(BossC)
             .Append(";boss=").Append(Boss)
             .Append(";state=").Append(State)
             .Append(";arena=").Append(ArenaLook);
            if (Secret) b.Append(";sec=1");
            b.Append(";cells=")
             .Append(string.Join("|", Cells.Select(x => $"{x.C},{x.R},{x.Room}")))
             .Append(";aff=")
             .Append(string.Join("|", Affixes.Select(a => $"{a.Id},{a.Tier},{F(a.Roll)}")));
            return b.ToString();
        }

        /// <summary>
        /// Fields may come in any order. Unknown keys and pieces with nothing before '=' are
        /// skipped, and only the first '=' splits a field. Returns null for a null or empty string.
        /// </summary>
        public static HallMap Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var m = new HallMap { SchemaRead = 1 };
            try
            {
                foreach (var field in s.Split(';'))
                {
                    int eq = field.IndexOf('=');
                    if (eq <= 0) continue;
                    var k = field.Substring(0, eq);
                    var v = field.Substring(eq + 1);
                    switch (k)
                    {
                        case "v": m.SchemaRead = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "id": m.Id = v; break;
                        case "gate": m.Gate = v; break;
                        case "biome": m.Biome = (Theme)int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "lvl": m.Level = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "seed": m.Seed = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "w": m.W = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "h": m.H = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "mask": m.Mask = ulong.Parse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture); break;
                        case "entry": m.EntryC = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "bossc": m.BossC = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "boss": m.Boss = v; break;
                        case "arena": m.ArenaLook = v; break;
                        case "sec": m.Secret = v == "1"; break;
                        case "state": m.State = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "cells":
                            foreach (var part in v.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                var p = part.Split(',');
                                // Entries with fewer than three comma-separated parts are dropped;
                                // extra parts are ignored.
                                if (p.Length >= 3)
                                    m.Cells.Add(new MapCell
                                    {
                                        C = int.Parse(p[0], CultureInfo.InvariantCulture),
                                        R = int.Parse(p[1], CultureInfo.InvariantCulture),
                                        Room = p[2],
                                    });
                            }
                            break;
                        case "aff":
                            foreach (var part in v.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                var p = part.Split(',');
                                if (p.Length >= 3)
                                    m.Affixes.Add(new MapAffix
                                    {
                                        Id = p[0],
                                        Tier = int.Parse(p[1], CultureInfo.InvariantCulture),
                                        Roll = float.Parse(p[2], CultureInfo.InvariantCulture),
                                    });
                            }
                            break;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any parse failure discards the whole map instead of returning a partial one.
                Plugin.Log?.LogWarning("[Halls/maps] map cannot be read: " + e.Message);
                return null;
            }

            // Maps saved with an older schema have their affix tiers flipped onto the current order
            if (m.SchemaRead < Schema)
            {
                // Applies to schemas 1 and 2. Tiers are clamped to 1..5 and then mirrored: tier 1
                // becomes 5, 4 becomes 2, and 0 clamps to 1 and becomes 5.
                for (int k = 0; k < m.Affixes.Count; k++)
                {
                    var af = m.Affixes[k];
                    af.Tier = 6 - Mathf.Clamp(af.Tier, 1, 5);
                    m.Affixes[k] = af;
                }
            }

            return m;
        }
    }
}
