using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// What a chamber, a seam, an arena and a hall say they are, read from the layout library with
    /// the same anchor language.
    ///
    /// When the library lacks the file for one case, the room is taken from the stand-in factory
    /// instead. Every producer and every caller goes through here.
    ///
    /// Config key <c>hmap.standins</c> forces the stand-ins even when the library has a room, so a
    /// broken shipped file can be bypassed without a rebuild.
    /// </summary>
    public static class HallMapLayouts
    {
        /// <summary>Layouts by name.</summary>
        private static readonly Dictionary<string, Layout> cache = new Dictionary<string, Layout>();

        public static void Forget() => cache.Clear();

        /// <summary>Does the library provide this room? Looks under pov-layouts in the config folder,
        /// then in the assembly's resources -- a room both lack is a stand-in, not a failure.</summary>
        public static bool Exists(string name)
        {
            try
            {
                // A config file wins over an embedded resource of the same name. Any failure
                // reading the path is treated as not found in config.
                if (File.Exists(Path.Combine(Paths.ConfigPath, "pov-layouts", name + ".txt"))) return true;
            }
            catch { }
            return typeof(Layout).Assembly
                .GetManifestResourceInfo("PassiveTree.encounter.layout." + name + ".txt") != null;
        }

        /// <summary>
        /// A room by its name, from the library when it has it and from the stand-in only when it does
        /// not. Each room falls back on its own, not the set.
        /// </summary>
        private static Layout Of(string name, System.Func<Layout> standIn)
        {
            if (cache.TryGetValue(name, out var hit) && hit != null) return hit;
            Layout l = null;
            if (HallMapRun.K("hmap.standins") < 0.5f && Exists(name))
            {
                l = Layout.Get(name);
                // A shipped file with no body is a slot that has not been filled yet, not a room.
                if (l != null && l.Parts.Count == 0) l = null;
            }
            if (l == null)
            {
                l = standIn();
                l.Meta["standin"] = "1";
            }
            return cache[name] = l;
        }

        public static bool IsStandIn(Layout l) => l != null && l.Meta.ContainsKey("standin");

        /// <summary>
        /// A plain chamber of a biome. A library file named <c>halls-cell-&lt;key&gt;</c> takes the
        /// place of the stand-in.
        /// </summary>
        public static Layout Cell(Theme b) => Of("halls-cell-" + HallsDefs.ThemeKey(b), () => HallMapStandIn.Cell(b));

        /// <summary>
        /// A room's own layout, named by its variant, when the library has it; otherwise the plain
        /// chamber of the cell's biome.
        /// </summary>
        public static Layout CellOf(PlacedCell c)
        {
            if (c?.Room != null && HallMapRun.K("hmap.standins") < 0.5f)
            {
                var name = c.Room.VariantName;
                if (cache.TryGetValue(name, out var hit) && hit != null) return hit;
                if (Exists(name))
                {
                    var l = Layout.Get(name);
                    if (l != null && l.Parts.Count > 0) { cache[name] = l; return l; }
                }
            }
            // A null cell falls back to the meadows chamber.
            return Cell(c != null ? c.Biome : Theme.Meadows);
        }

        /// <summary>True when a room's cell uses a layout of its own rather than its biome's.</summary>
        public static bool IsVariant(PlacedCell c) => c?.Room != null && CellOf(c) != Cell(c.Biome);

        /// <summary>
        /// A seam between two themes, or within one: <c>halls-seam-&lt;Key&gt;</c> for a same-theme
        /// seam the library has, <c>halls-seam</c> otherwise.
        /// </summary>
        public static Layout Seam(Theme a, Theme b)
        {
            if (a == b)
            {
                var key = "halls-seam-" + HallsDefs.ThemeKey(a);
                // The themed seam is used only when the file exists; otherwise both themed and
                // mixed seams share the single halls-seam entry.
                if (Exists(key) && HallMapRun.K("hmap.standins") < 0.5f) return Of(key, () => HallMapStandIn.Seam());
            }
            return Of("halls-seam", () => HallMapStandIn.Seam());
        }

        /// <summary>
        /// Per-theme arena and hall, each with a stand-in.
        /// </summary>
        public static Layout Arena(Theme core) => Of("halls-arena-" + HallsDefs.ThemeKey(core), () => HallMapStandIn.Arena(core));
        public static Layout Hall(Theme core) => Of("halls-hall-" + HallsDefs.ThemeKey(core), () => HallMapStandIn.Hall(core));

        /// <summary>The gate the arena stands against, in the arena's own space: the anchor and its size.
        /// Null when the layout has none.</summary>
        public static (Vector3 at, Vector3 size)? Gate(Layout l)
        {
            if (l == null || !l.Anchors.ContainsKey("gate")) return null;
            // Callers get the gate's position and size only when a gate anchor is present.
            return (l.Anchor("gate"), l.SizeOf("gate"));
        }

        /// <summary>The room's ATMO line, field by field onto what the biome says. What the room does
        /// not name is the biome's own.</summary>
        public static CellAtmo Atmo(Layout l, Theme b)
        {
            string meta;
            return CellAtmo.Parse(l != null && l.Meta.TryGetValue("atmo", out meta) ? meta : null, HallMapStandIn.Atmo(b));
        }

        /// <summary>The first number of the layout's ceiling line, or <paramref name="fallback"/> when
        /// there is none or it does not parse.</summary>
        public static float Ceiling(Layout l, float fallback)
        {
            string meta;
            float top;
            // Only the first space-separated token is read; the rest of the line is ignored.
            return l != null && l.Meta.TryGetValue("ceiling", out meta)
                && float.TryParse(meta.Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out top)
                ? top : fallback;
        }
    }
}
