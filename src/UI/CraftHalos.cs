/*
 * Maps a branch key to the data for its halo: a u,v centre and two colours held as "#RRGGBB" hex
 * strings, glow first and accent second. Most centres sit at or close to the middle of the square,
 * 0.5,0.5. The rest move by at most about 0.1 on one or both axes; for example, "cook" sits at v
 * 0.40415, which is 0.096 below the middle. Several keys share a colour pair: "smelting",
 * "salvage" and "quality" all reuse the pair listed for "smith".
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.UI
{
    // Per-branch halos: the halo centre in u,v and its cool and warm tints.
    public static class CraftHalos
    {
        /// <summary>
        /// The dictionary uses the default string comparer, so lookups are ordinal and
        /// case-sensitive, and "Smith" finds nothing. The indexer throws KeyNotFoundException for a
        /// key that is not listed, while TryGetValue returns false, so a caller that wants a
        /// fallback should use TryGetValue. readonly only stops the field being reassigned; entries
        /// can still be added, removed or replaced at run time. The colours stay strings and must
        /// be parsed before use: for example, "#C44835" gives red 0xC4, green 0x48 and blue 0x35.
        /// </summary>
        public static readonly Dictionary<string, (Vector2 Center, string glow, string accent)> Of =
            new Dictionary<string, (Vector2, string, string)>
        {
            { "smith", (new Vector2(0.50000f, 0.50000f), "#C44835", "#FFD28A") },
            { "miner", (new Vector2(0.50000f, 0.50000f), "#B97443", "#FFBC61") },
            { "woodcutter", (new Vector2(0.50000f, 0.45093f), "#51815B", "#DCA966") },
            { "builder", (new Vector2(0.50000f, 0.47881f), "#BCA16B", "#E7D5AD") },
            { "shipwright", (new Vector2(0.50000f, 0.46969f), "#38AAA0", "#D99B59") },
            { "hunter", (new Vector2(0.50000f, 0.50000f), "#8C963E", "#CF744B") },
            { "armorer", (new Vector2(0.50000f, 0.50000f), "#B8814E", "#E6BD86") },
            { "herder", (new Vector2(0.50000f, 0.47375f), "#8FA985", "#F0DFC0") },
            { "farmer", (new Vector2(0.50000f, 0.52401f), "#87B747", "#EAC769") },
            { "cook", (new Vector2(0.50000f, 0.40415f), "#DD7845", "#FFE0A0") },
            { "fisher", (new Vector2(0.51076f, 0.50000f), "#55A7CA", "#D8ECED") },
            { "forager", (new Vector2(0.51428f, 0.50000f), "#789652", "#D85D8C") },
            { "beekeeper", (new Vector2(0.50000f, 0.50000f), "#E8B52E", "#FFF0AE") },
            { "brewer", (new Vector2(0.50000f, 0.47649f), "#C78937", "#F6CD79") },
            { "pathfinder", (new Vector2(0.50909f, 0.46411f), "#729AB6", "#D7E9EE") },
            { "delver", (new Vector2(0.50000f, 0.50000f), "#9B8150", "#F1C779") },
            { "runecarver", (new Vector2(0.50000f, 0.51703f), "#A16CE0", "#E4C5FF") },
            { "road3", (new Vector2(0.50000f, 0.51092f), "#B9475A", "#E5D7BC") },
            { "core", (new Vector2(0.50000f, 0.45087f), "#B59861", "#EAD4A0") },
            { "smelting", (new Vector2(0.50000f, 0.40156f), "#C44835", "#FFD28A") },
            { "spinning", (new Vector2(0.50000f, 0.50000f), "#B8814E", "#E6BD86") },
            { "fletching", (new Vector2(0.50000f, 0.51459f), "#8C963E", "#CF744B") },
            { "repair", (new Vector2(0.52324f, 0.44896f), "#BCA16B", "#E7D5AD") },
            { "salvage", (new Vector2(0.50000f, 0.48663f), "#C44835", "#FFD28A") },
            { "quality", (new Vector2(0.50000f, 0.41539f), "#C44835", "#FFD28A") },
            { "durability", (new Vector2(0.50000f, 0.50000f), "#B8814E", "#E6BD86") },
            { "cargo", (new Vector2(0.50000f, 0.48734f), "#B59861", "#EAD4A0") },
            { "logistics", (new Vector2(0.50000f, 0.50000f), "#B59861", "#EAD4A0") },
            { "map", (new Vector2(0.50000f, 0.50000f), "#729AB6", "#D7E9EE") },
            { "portal", (new Vector2(0.50000f, 0.52180f), "#729AB6", "#D7E9EE") },
            { "swimming", (new Vector2(0.52344f, 0.50000f), "#729AB6", "#D7E9EE") },
            { "climbing", (new Vector2(0.51054f, 0.51379f), "#729AB6", "#D7E9EE") },
            { "stealth", (new Vector2(0.50000f, 0.48507f), "#8C963E", "#CF744B") },
            { "lighting", (new Vector2(0.50000f, 0.47387f), "#9B8150", "#F1C779") },
            { "comfort", (new Vector2(0.50000f, 0.50000f), "#BCA16B", "#E7D5AD") },
            { "structure", (new Vector2(0.50000f, 0.54564f), "#BCA16B", "#E7D5AD") },
            { "weatherproof", (new Vector2(0.50000f, 0.50000f), "#BCA16B", "#E7D5AD") },
            { "cultivation", (new Vector2(0.50000f, 0.45590f), "#87B747", "#EAC769") },
            { "seeds", (new Vector2(0.50000f, 0.50000f), "#87B747", "#EAC769") },
            { "nutrition", (new Vector2(0.50000f, 0.50000f), "#DD7845", "#FFE0A0") },
            { "oils", (new Vector2(0.50000f, 0.44985f), "#C78937", "#F6CD79") },
            { "taming", (new Vector2(0.50000f, 0.50000f), "#8FA985", "#F0DFC0") },
            { "breeding", (new Vector2(0.50000f, 0.42329f), "#8FA985", "#F0DFC0") },
            { "weakspots", (new Vector2(0.50000f, 0.47451f), "#B97443", "#FFBC61") },
            { "shatter", (new Vector2(0.50000f, 0.48969f), "#B97443", "#FFBC61") },
            { "woodfall", (new Vector2(0.50000f, 0.48321f), "#51815B", "#DCA966") },
            { "loot", (new Vector2(0.50000f, 0.51498f), "#9B8150", "#F1C779") },
        };
    }
}
