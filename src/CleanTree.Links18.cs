/*
 * Adds the next block of literal Tree.Connect pairs, and also links own ids to a lower own range
 * and to ids written like sp4_3. Most of it is one layout laid down twice: the calls from own11268
 * to own11305 recur from own11324 on with every own id at or above own11268 raised by 56. Between
 * the two copies it closes the groups Links17 began around own11306 to own11323.
 */
using HarmonyLib;
using UnityEngine;
using Config = BepInEx.Configuration.ConfigFile;
namespace PassiveTree
{
    public static partial class CleanTree
    {
        private static void Links18()
        {
            // own11268 and own11269 each make three links into the lower range and sp ids, and
            // own11270 also links sp3_3, so sp3_3 is reached twice here.
            Tree.Connect("own11268", "own9719");
            Tree.Connect("own11268", "sp4_3");
            Tree.Connect("own11268", "own9338");
            Tree.Connect("own11269", "own9725");
            Tree.Connect("own11269", "own9331");
            Tree.Connect("own11269", "sp3_3");
            Tree.Connect("own11270", "sp3_3");
            // own11271 branches into a four-step chain to own9994 and a single step via own11276
            // to own9958.
            Tree.Connect("own11271", "own11276");
            Tree.Connect("own11271", "own11272");
            Tree.Connect("own11272", "own11273");
            Tree.Connect("own11273", "own11274");
            Tree.Connect("own11274", "own11275");
            Tree.Connect("own11275", "own9994");
            Tree.Connect("own11276", "own9958");
            Tree.Connect("own11277", "own11278");
            Tree.Connect("own11279", "own11280");
            Tree.Connect("own11280", "own9425");
            // own11281–own11282–own11283–own11285–own11286–own11284–own11290–own11289–own11281 is
            // an eight-link loop, with own11287 and own11288 as spurs.
            Tree.Connect("own11281", "own11288");
            Tree.Connect("own11281", "own11289");
            Tree.Connect("own11281", "own11282");
            Tree.Connect("own11282", "own11283");
            Tree.Connect("own11283", "own11285");
            Tree.Connect("own11284", "own11290");
            Tree.Connect("own11284", "own11286");
            Tree.Connect("own11285", "own11286");
            Tree.Connect("own11286", "own11287");
            Tree.Connect("own11289", "own11290");
            Tree.Connect("own11291", "own11292");
            Tree.Connect("own11292", "own11293");
            Tree.Connect("own11293", "own11294");
            // The own11115 cluster from Links16 with every id raised by 180: own11295 links three
            // ids and the paths rejoin at own11304 and own11305.
            Tree.Connect("own11295", "own11296");
            Tree.Connect("own11295", "own11299");
            Tree.Connect("own11295", "own11302");
            Tree.Connect("own11296", "own11297");
            Tree.Connect("own11297", "own11301");
            Tree.Connect("own11298", "own11303");
            Tree.Connect("own11298", "own11302");
            Tree.Connect("own11299", "own11300");
            Tree.Connect("own11300", "own11305");
            Tree.Connect("own11301", "own11304");
            Tree.Connect("own11303", "own11304");
            Tree.Connect("own11304", "own11305");

            // Closes the Links17 group:
            // own11222–own11306–own11308–own11309–own11310–own11307–own11222 becomes a loop, which
            // own11225 and own11228 also reach.
            Tree.Connect("own11306", "own11308");
            Tree.Connect("own11307", "own11310");

            Tree.Connect("own11308", "own11309");
            Tree.Connect("own11309", "own11310");
            // A diamond from own11311 rejoining at own11314, the id own11254 linked in Links17.
            Tree.Connect("own11311", "own11312");
            Tree.Connect("own11311", "own11313");
            Tree.Connect("own11312", "own11314");
            Tree.Connect("own11313", "own11314");
            // Chain own11317–own11315–own11316–own11318–own11319, whose two ends own11262 linked
            // in Links17.
            Tree.Connect("own11315", "own11317");
            Tree.Connect("own11315", "own11316");
            Tree.Connect("own11316", "own11318");
            Tree.Connect("own11318", "own11319");
            Tree.Connect("own11320", "own11321");
            Tree.Connect("own11321", "own11323");
            Tree.Connect("own11322", "own11323");
            // The second copy starts here; ids outside the raised range do not follow the +56
            // step, e.g. own9719 becomes own9721 and sp4_3 becomes sp0_3, so each such id has to
            // be kept as its own literal.
            Tree.Connect("own11324", "own9721");
            Tree.Connect("own11324", "sp0_3");
            Tree.Connect("own11324", "own9340");
            Tree.Connect("own11325", "own9727");
            Tree.Connect("own11325", "own9333");
            Tree.Connect("own11325", "sp5_3");
            Tree.Connect("own11326", "sp5_3");
            Tree.Connect("own11327", "own11332");
            Tree.Connect("own11327", "own11328");
            Tree.Connect("own11328", "own11329");
            Tree.Connect("own11329", "own11330");
            Tree.Connect("own11330", "own11331");
            Tree.Connect("own11331", "own9995");
            Tree.Connect("own11332", "own9959");
            Tree.Connect("own11333", "own11334");
            Tree.Connect("own11335", "own11336");
            Tree.Connect("own11336", "own9427");
            Tree.Connect("own11337", "own11344");
            Tree.Connect("own11337", "own11345");
            Tree.Connect("own11337", "own11338");
            Tree.Connect("own11338", "own11339");
            Tree.Connect("own11339", "own11341");
            Tree.Connect("own11340", "own11346");
            Tree.Connect("own11340", "own11342");
            Tree.Connect("own11341", "own11342");
            Tree.Connect("own11342", "own11343");
            Tree.Connect("own11345", "own11346");
            Tree.Connect("own11347", "own11348");
            Tree.Connect("own11348", "own11349");
            Tree.Connect("own11349", "own11350");
            Tree.Connect("own11351", "own11352");
            Tree.Connect("own11351", "own11355");
            Tree.Connect("own11351", "own11358");
            Tree.Connect("own11352", "own11353");
            Tree.Connect("own11353", "own11357");
            Tree.Connect("own11354", "own11359");
            Tree.Connect("own11354", "own11358");
            Tree.Connect("own11355", "own11356");
            Tree.Connect("own11356", "own11361");
            Tree.Connect("own11357", "own11360");
            Tree.Connect("own11359", "own11360");
            Tree.Connect("own11360", "own11361");
            // Raised copy of the own11306 loop, closing the links own11223, own11226 and own11229
            // made in Links17.
            Tree.Connect("own11362", "own11364");
            Tree.Connect("own11363", "own11366");
            Tree.Connect("own11364", "own11365");
            Tree.Connect("own11365", "own11366");
        }
    }
}
