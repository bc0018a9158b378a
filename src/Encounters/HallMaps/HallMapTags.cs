/*
 * Matches level pieces to hall-map cells by tag. A cell context keeps a 4-bit open mask, one bit
 * per Side, plus entry and room flags, and ShapeOf classifies the mask by how many sides are open
 * and how they are arranged. Tag strings are parts split on '#', each part made of keys joined by
 * '+'. Part checks one part strictly, Anchor checks only known keys across all parts, and DoorSide
 * and Group read a side letter or a gN number.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree.Encounters.HallMaps
{
    // Cell context and tag matching for pieces: a door side (#N/#E/#S/#W),
    // anchor tags (#oS+cW...), shape keys and group ids.
    public struct CellCtx { public int Open; public bool Entry, Room;
        public CellShape Shape => HallMapTags.ShapeOf(Open); public bool IsOpen(Side s) => (Open & (1 << (int)s)) != 0; }
    public static class HallMapTags
    {
        /// <summary>
        /// "inert" and "colonly" count as known keys but fall to Key's default true, so they never
        /// block a match; Inert and ColOnly read them separately.
        /// </summary>
        static readonly HashSet<string> Keys = new HashSet<string>
        {
            "oN", "oE", "oS", "oW", "cN", "cE", "cS", "cW",
            "kEnd", "kLine", "kCorner", "kTee", "kCross", "entry", "room",
            "inert", "colonly",
        };
        public static bool ColOnly(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return false;
            // Only a whole '+' part matches, so "xcolonly" does not set the flag.
            foreach (var p in tag.Split('+')) if (p == "colonly") return true;
            return false;
        }
        public static bool Inert(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return false;
            foreach (var p in tag.Split('+')) if (p == "inert") return true;
            return false;
        }
        public static bool IsKey(string t) => t != null && Keys.Contains(t);
        public static CellShape ShapeOf(int open)
        {
            int n = 0;
            // Only the low four bits are counted; higher bits are ignored.
            for (int i = 0; i < 4; i++) if ((open & (1 << i)) != 0) n++;
            if (n == 0) return CellShape.None;
            if (n == 1) return CellShape.End;
            if (n == 3) return CellShape.Tee;
            if (n == 4) return CellShape.Cross;
            // With two open sides, opposite sides give Line and adjacent sides give Corner.
            return open == ((1 << (int)Side.N) | (1 << (int)Side.S))
                || open == ((1 << (int)Side.E) | (1 << (int)Side.W)) ? CellShape.Line : CellShape.Corner;
        }
        static bool Key(string k, CellCtx c)
        {
            switch (k)
            {
                case "oN": return c.IsOpen(Side.N); case "oE": return c.IsOpen(Side.E);
                case "oS": return c.IsOpen(Side.S); case "oW": return c.IsOpen(Side.W);
                case "cN": return !c.IsOpen(Side.N); case "cE": return !c.IsOpen(Side.E);
                case "cS": return !c.IsOpen(Side.S); case "cW": return !c.IsOpen(Side.W);
                case "kEnd": return c.Shape == CellShape.End; case "kLine": return c.Shape == CellShape.Line;
                case "kCorner": return c.Shape == CellShape.Corner; case "kTee": return c.Shape == CellShape.Tee;
                case "kCross": return c.Shape == CellShape.Cross; case "entry": return c.Entry; case "room": return c.Room;
                default: return true;
            }
        }
        // Part tag (no '#') against a cell: null unknown, all-keys must hold.
        public static bool? Part(string tag, CellCtx c)
        {
            if (string.IsNullOrEmpty(tag)) return true;
            var parts = tag.Split('+');
            bool all = false;
            // One unknown key makes the whole part null rather than false. For example, "oN+foo"
            // gives null, while "oN+kEnd" on a cell open only to the north gives true.
            foreach (var t in parts) { if (!IsKey(t)) return null; all = true; }
            if (!all) return null;
            foreach (var t in parts) if (!Key(t, c)) return false;
            return true;
        }
        public static bool Anchor(string tags, CellCtx c)
        {
            if (string.IsNullOrEmpty(tags)) return true;
            // RemoveEmptyEntries drops the empty piece before a leading '#'. Unknown keys are
            // skipped, so "#N#oS+cW" checks only oS and cW.
            foreach (var p in tags.Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries))
                foreach (var t in p.Split('+'))
                    if (IsKey(t) && !Key(t, c)) return false;
            return true;
        }
        /// <summary>
        /// Only a part that is exactly N, E, S or W counts, and the first one wins; "#oN" gives
        /// null.
        /// </summary>
        public static Side? DoorSide(string tags)
        {
            if (string.IsNullOrEmpty(tags)) return null;
            foreach (var p in tags.Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries))
                switch (p) { case "N": return Side.N; case "E": return Side.E; case "S": return Side.S; case "W": return Side.W; }
            return null;
        }
        // Group: the number of the 'gN' tag, -1 when the piece has none.
        public static int Group(string tags)
        {
            if (string.IsNullOrEmpty(tags)) return -1;
            foreach (var p in tags.Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries))
                if (p.Length > 1 && p[0] == 'g' && int.TryParse(p.Substring(1), out int g)) return g;
            return -1;
        }
    }
}
