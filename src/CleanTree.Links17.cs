/*
 * Continues the list of literal Tree.Connect pairs, first finishing the three hubs begun at the
 * end of Links16 and then adding separate groups: ring-shaped clusters, chains stepping by 3 and
 * diamonds. Several ids linked here, such as own11306, own11307, own11362 and own11363, are linked
 * onward in Links18, so one cluster can span two methods and is complete only once both have run.
 */
using HarmonyLib;
using UnityEngine;
using Config = BepInEx.Configuration.ConfigFile;
namespace PassiveTree {
    public static partial class CleanTree {
        private static void Links17()
        {
            // Last spokes of hubs own11160 and own11161 from Links16.
            Tree.Connect("own11166", "own11178");
            Tree.Connect("own11167", "own11179");
            // Each hub's third spoke runs two +3 steps, own11168–own11171–own11174 for own11159.
            Tree.Connect("own11168", "own11171");
            Tree.Connect("own11169", "own11172");
            Tree.Connect("own11170", "own11173");
            Tree.Connect("own11171", "own11174");
            Tree.Connect("own11172", "own11175");
            Tree.Connect("own11173", "own11176");
            // own11174 reaches own11177 and own11180, the ends of own11159's other spokes, so
            // own11159 sits on two loops, e.g.
            // own11159–own11168–own11171–own11174–own11177–own11165–own11159; own11175 and
            // own11176 do the same for the other hubs.
            Tree.Connect("own11174", "own11177");

            Tree.Connect("own11174", "own11180");
            Tree.Connect("own11175", "own11178");
            Tree.Connect("own11175", "own11181");
            Tree.Connect("own11176", "own11179");
            Tree.Connect("own11176", "own11182");
            // Three hubs own11183–own11185 each link two ids, and those pairs rejoin: own11186 and
            // own11189 both link own11210, closing a four-link loop with own11183.
            Tree.Connect("own11183", "own11186");
            Tree.Connect("own11183", "own11189");
            Tree.Connect("own11184", "own11190");
            Tree.Connect("own11184", "own11187");
            Tree.Connect("own11185", "own11191");
            Tree.Connect("own11185", "own11188");
            Tree.Connect("own11186", "own11195");
            Tree.Connect("own11186", "own11210");
            Tree.Connect("own11187", "own11196");
            Tree.Connect("own11187", "own11211");
            Tree.Connect("own11188", "own11197");
            Tree.Connect("own11188", "own11212");
            Tree.Connect("own11189", "own11192");
            Tree.Connect("own11189", "own11210");
            Tree.Connect("own11190", "own11211");
            Tree.Connect("own11190", "own11193");
            Tree.Connect("own11191", "own11212");
            Tree.Connect("own11191", "own11194");
            // Tails hang off each loop, e.g. own11192–own11204–own11207 (+12, then +3) and
            // own11195–own11198–own11201 (+3, +3).
            Tree.Connect("own11192", "own11204");
            Tree.Connect("own11193", "own11205");
            Tree.Connect("own11194", "own11206");
            Tree.Connect("own11195", "own11198");
            Tree.Connect("own11196", "own11199");
            Tree.Connect("own11197", "own11200");
            Tree.Connect("own11198", "own11201");
            Tree.Connect("own11199", "own11202");
            Tree.Connect("own11200", "own11203");
            Tree.Connect("own11204", "own11207");
            Tree.Connect("own11205", "own11208");
            Tree.Connect("own11206", "own11209");
            Tree.Connect("own11210", "own11213");
            Tree.Connect("own11211", "own11214");
            Tree.Connect("own11212", "own11215");

            // own11216–own11218–own11219–own11220–own11217–own11221–own11216 is a six-link loop,
            // with own11224 and own11227 as branches.
            Tree.Connect("own11216", "own11218");
            Tree.Connect("own11216", "own11221");
            Tree.Connect("own11217", "own11220");
            Tree.Connect("own11217", "own11221");
            Tree.Connect("own11217", "own11227");
            Tree.Connect("own11218", "own11219");
            Tree.Connect("own11219", "own11220");
            Tree.Connect("own11219", "own11224");
            // Links into the groups that Links18 closes; sources pair up on shared targets, so
            // own11222 and own11228 both reach own11307, and own11223 and own11229 both reach
            // own11363.
            Tree.Connect("own11222", "own11306");
            Tree.Connect("own11222", "own11307");
            Tree.Connect("own11223", "own11362");
            Tree.Connect("own11223", "own11363");
            Tree.Connect("own11224", "own11230");
            Tree.Connect("own11225", "own11309");
            Tree.Connect("own11225", "own11231");
            Tree.Connect("own11226", "own11365");
            Tree.Connect("own11226", "own11232");
            Tree.Connect("own11227", "own11233");
            Tree.Connect("own11228", "own11307");
            Tree.Connect("own11228", "own11234");
            Tree.Connect("own11229", "own11363");
            Tree.Connect("own11229", "own11235");

            // Three parallel chains stepping by 3, e.g. own11236–own11239–own11242–own11245.
            Tree.Connect("own11236", "own11239");
            Tree.Connect("own11237", "own11240");
            Tree.Connect("own11238", "own11241");
            Tree.Connect("own11239", "own11242");
            Tree.Connect("own11240", "own11243");
            Tree.Connect("own11241", "own11244");
            Tree.Connect("own11242", "own11245");
            Tree.Connect("own11243", "own11246");
            Tree.Connect("own11244", "own11247");
            // A diamond rejoining at own11251 before continuing to own11253.
            Tree.Connect("own11248", "own11249");
            Tree.Connect("own11248", "own11250");
            Tree.Connect("own11249", "own11251");
            Tree.Connect("own11250", "own11251");
            Tree.Connect("own11251", "own11253");
            // Single links into the diamonds that Links18 rejoins at own11314 and Links19 at
            // own11370.
            Tree.Connect("own11254", "own11314");
            Tree.Connect("own11255", "own11370");
            // Six links over own11256–own11261 that form one closed ring.
            Tree.Connect("own11256", "own11257");
            Tree.Connect("own11256", "own11258");
            Tree.Connect("own11257", "own11259");
            Tree.Connect("own11258", "own11261");
            Tree.Connect("own11259", "own11260");
            Tree.Connect("own11260", "own11261");
            // Each of these ids links both ends of a chain laid in Links18 or Links19, e.g.
            // own11317 and own11319, so own11262 closes that chain into a ring.
            Tree.Connect("own11262", "own11319");
            Tree.Connect("own11262", "own11317");
            Tree.Connect("own11263", "own11375");
            Tree.Connect("own11263", "own11373");
            Tree.Connect("own11264", "own11265");
            Tree.Connect("own11265", "own11267");
            Tree.Connect("own11266", "own11267");
        }
    }
}
