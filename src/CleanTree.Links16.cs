/*
 * Registers a fixed set of links between node ids, one Tree.Connect call per pair of literal
 * string ids, with no loops, branches or state. The pairs build small shapes: parallel ladders
 * whose ids rise by a constant step per rung, ladders whose last rung links back to the start, and
 * loops around a few shared ids. No id is checked here, so a mistyped id reaches Tree.Connect as
 * written.
 */
using HarmonyLib;
using UnityEngine;
using Config = BepInEx.Configuration.ConfigFile;
namespace PassiveTree {
    public static partial class CleanTree {
        private static void Links16()
        {
            // Six parallel links, each second id six above the first: own10976 to own10982 through
            // own10981 to own10987.
            Tree.Connect("own10976", "own10982");
            Tree.Connect("own10977", "own10983");
            Tree.Connect("own10978", "own10984");
            Tree.Connect("own10979", "own10985");
            Tree.Connect("own10980", "own10986");
            Tree.Connect("own10981", "own10987");

            // A second +6 rung for five of the strands, so own10976–own10982–own10988 is a chain;
            // own10987 is not extended.
            Tree.Connect("own10982", "own10988");
            Tree.Connect("own10983", "own10989");
            Tree.Connect("own10984", "own10990");
            Tree.Connect("own10985", "own10991");
            Tree.Connect("own10986", "own10992");

            // own10993 links three ids, and the next pairs close the loop
            // own10993–own10994–own10995–own10997–own10998–own10996–own11002–own11001–own10993,
            // with own10999 and own11000 left as spurs.
            Tree.Connect("own10993", "own11001");
            Tree.Connect("own10993", "own10994");
            Tree.Connect("own10993", "own11000");
            Tree.Connect("own10994", "own10995");
            Tree.Connect("own10995", "own10997");
            Tree.Connect("own10996", "own11002");
            Tree.Connect("own10996", "own10998");
            Tree.Connect("own10997", "own10998");
            Tree.Connect("own10998", "own10999");
            Tree.Connect("own11001", "own11002");

            Tree.Connect("own11003", "own11004");
            Tree.Connect("own11004", "own11005");

            Tree.Connect("own11005", "own11006");

            // Three ladders rising by 12 per rung, e.g. own11019, own11031, own11043 up to
            // own11103; each start also links its ladder's top directly (own11019 to own11103),
            // turning each ladder into a ring.
            Tree.Connect("own11019", "own11031");
            Tree.Connect("own11019", "own11103");
            Tree.Connect("own11021", "own11105");
            Tree.Connect("own11021", "own11033");
            Tree.Connect("own11023", "own11107");
            Tree.Connect("own11023", "own11035");
            Tree.Connect("own11031", "own11043");
            Tree.Connect("own11033", "own11045");
            Tree.Connect("own11035", "own11047");
            Tree.Connect("own11043", "own11055");
            Tree.Connect("own11045", "own11057");
            Tree.Connect("own11047", "own11059");
            Tree.Connect("own11055", "own11067");
            Tree.Connect("own11057", "own11069");
            Tree.Connect("own11059", "own11071");
            Tree.Connect("own11067", "own11079");
            Tree.Connect("own11069", "own11081");
            Tree.Connect("own11071", "own11083");
            Tree.Connect("own11079", "own11091");
            Tree.Connect("own11081", "own11093");
            Tree.Connect("own11083", "own11095");
            Tree.Connect("own11091", "own11103");
            Tree.Connect("own11093", "own11105");

            // Closes the third ring; without it own11023's ladder would stop at own11095.
            Tree.Connect("own11095", "own11107");

            // own11115 links three ids; paths through own11116–own11117–own11121, through
            // own11122–own11118–own11123, and through own11119–own11120 all rejoin at own11124 or
            // own11125.
            Tree.Connect("own11115", "own11116");
            Tree.Connect("own11115", "own11122");
            Tree.Connect("own11115", "own11119");
            Tree.Connect("own11116", "own11117");
            Tree.Connect("own11117", "own11121");
            Tree.Connect("own11118", "own11122");
            Tree.Connect("own11118", "own11123");
            Tree.Connect("own11119", "own11120");
            Tree.Connect("own11120", "own11125");
            Tree.Connect("own11121", "own11124");
            Tree.Connect("own11123", "own11124");
            Tree.Connect("own11124", "own11125");

            // Six starts own11132–own11137 step by 6 to own11138–own11143, and starts three apart
            // share a node: own11132 and own11135 both link own11156.
            Tree.Connect("own11132", "own11138");
            Tree.Connect("own11132", "own11156");
            Tree.Connect("own11133", "own11157");
            Tree.Connect("own11133", "own11139");
            Tree.Connect("own11134", "own11158");
            Tree.Connect("own11134", "own11140");
            Tree.Connect("own11135", "own11141");

            Tree.Connect("own11135", "own11156");

            Tree.Connect("own11136", "own11157");

            Tree.Connect("own11136", "own11142");
            Tree.Connect("own11137", "own11158");
            Tree.Connect("own11137", "own11143");
            // Columns also merge lower down: own11138–own11144–own11147 and own11141–own11147 join
            // the own11132 and own11135 columns at own11147.
            Tree.Connect("own11138", "own11144");
            Tree.Connect("own11139", "own11145");
            Tree.Connect("own11140", "own11146");
            Tree.Connect("own11141", "own11147");
            Tree.Connect("own11142", "own11148");
            Tree.Connect("own11143", "own11149");
            Tree.Connect("own11144", "own11147");
            Tree.Connect("own11145", "own11148");
            Tree.Connect("own11146", "own11149");

            Tree.Connect("own11146", "own11152");
            Tree.Connect("own11147", "own11153");
            Tree.Connect("own11148", "own11154");
            Tree.Connect("own11149", "own11155");
            // Three hubs own11159–own11161 each link three ids spaced by 3; these spokes continue
            // in Links17, where own11174 also links own11177 and own11180 to close loops.
            Tree.Connect("own11159", "own11162");
            Tree.Connect("own11159", "own11165");
            Tree.Connect("own11159", "own11168");
            Tree.Connect("own11160", "own11166");
            Tree.Connect("own11160", "own11163");
            Tree.Connect("own11160", "own11169");
            Tree.Connect("own11161", "own11167");
            Tree.Connect("own11161", "own11164");
            Tree.Connect("own11161", "own11170");
            Tree.Connect("own11162", "own11180");
            Tree.Connect("own11163", "own11181");
            Tree.Connect("own11164", "own11182");
            Tree.Connect("own11165", "own11177");
        }
    }
}
