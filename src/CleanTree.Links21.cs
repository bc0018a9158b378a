/*
 * Finishes the six +6 chains left open at the end of Links20 and sends each one by a +54 jump into
 * own11626..11631. It then builds a two-sided fan from own11578..11583 whose +6 side reaches those
 * same six nodes by another route, while its +18 side stops short. Last, two groups of six nodes
 * join the "_3" sp ids, and the second group feeds chains that split into twelve tips. Each line
 * is one Tree.Connect call on a pair of string ids, and the method returns nothing.
 */
using HarmonyLib;
using UnityEngine;
using Config = BepInEx.Configuration.ConfigFile;
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// This continues the chains started at the end of Links20.
        /// </summary>
        private static void Links21()
        {
            // These two lines give the chains from own11564 and own11565 their second +6 step,
            // which Links20 made only for the other four chains. After them, all six chains end at
            // own11572..11577, ready for the jump below.
            Tree.Connect("own11570", "own11576");
            Tree.Connect("own11571", "own11577");
            // These chains jump by 54 into own11626..11631. Those nodes are also reached through
            // the own11614..11625 path, which closes loops.
            Tree.Connect("own11572", "own11626");
            Tree.Connect("own11573", "own11627");
            Tree.Connect("own11574", "own11628");
            Tree.Connect("own11575", "own11629");
            Tree.Connect("own11576", "own11630");
            Tree.Connect("own11577", "own11631");
            // own11578..11583 each start two chains, at +6 and +18, of different lengths. The +6
            // side runs through own11614 into own11626, while the +18 side stops at
            // own11608..11613.
            Tree.Connect("own11578", "own11584");
            Tree.Connect("own11578", "own11596");
            Tree.Connect("own11579", "own11585");
            Tree.Connect("own11579", "own11597");
            Tree.Connect("own11580", "own11586");
            Tree.Connect("own11580", "own11598");
            Tree.Connect("own11581", "own11587");
            Tree.Connect("own11581", "own11599");
            Tree.Connect("own11582", "own11588");
            Tree.Connect("own11582", "own11600");
            Tree.Connect("own11583", "own11589");
            Tree.Connect("own11583", "own11601");
            // Worked path for the +6 side: own11578 to own11584 to own11590, then a +24 step to
            // own11614, then own11620 and own11626.
            Tree.Connect("own11584", "own11590");
            Tree.Connect("own11585", "own11591");
            Tree.Connect("own11586", "own11592");
            Tree.Connect("own11587", "own11593");
            Tree.Connect("own11588", "own11594");
            Tree.Connect("own11589", "own11595");
            // The step is +24 here rather than +6. The skipped ids, own11596..11613, belong to the
            // +18 side.
            Tree.Connect("own11590", "own11614");
            Tree.Connect("own11591", "own11615");
            Tree.Connect("own11592", "own11616");
            Tree.Connect("own11593", "own11617");
            Tree.Connect("own11594", "own11618");
            Tree.Connect("own11595", "own11619");
            // Worked path for the +18 side: own11578 to own11596 to own11602 to own11608. Nothing
            // in this method links own11608..11613 further.
            Tree.Connect("own11596", "own11602");
            Tree.Connect("own11597", "own11603");
            Tree.Connect("own11598", "own11604");
            Tree.Connect("own11599", "own11605");
            Tree.Connect("own11600", "own11606");
            Tree.Connect("own11601", "own11607");
            Tree.Connect("own11602", "own11608");
            Tree.Connect("own11603", "own11609");
            Tree.Connect("own11604", "own11610");
            Tree.Connect("own11605", "own11611");
            Tree.Connect("own11606", "own11612");
            Tree.Connect("own11607", "own11613");
            Tree.Connect("own11614", "own11620");
            Tree.Connect("own11615", "own11621");
            Tree.Connect("own11616", "own11622");
            Tree.Connect("own11617", "own11623");
            Tree.Connect("own11618", "own11624");
            Tree.Connect("own11619", "own11625");
            // These land on the same targets as the +54 jumps above. For example, own11620 and
            // own11572 both reach own11626, so the chain from own11560 and the +6 side from
            // own11578 meet there.
            Tree.Connect("own11620", "own11626");
            Tree.Connect("own11621", "own11627");
            Tree.Connect("own11622", "own11628");
            Tree.Connect("own11623", "own11629");
            Tree.Connect("own11624", "own11630");
            Tree.Connect("own11625", "own11631");
            // Two groups of six attach to the "_3" sp ids in the order 2, 4, 0, 3, 5, 1. Each sp
            // id gets two links here, besides those made in Links18.
            Tree.Connect("own11632", "sp2_3");
            // The first group pairs each sp id with a +48 node, own11680..11685. The second group
            // pairs the same sp ids with +6 nodes, own11644..11649, which start the chains split
            // below.
            Tree.Connect("own11632", "own11680");
            Tree.Connect("own11633", "sp4_3");
            Tree.Connect("own11633", "own11681");
            Tree.Connect("own11634", "sp0_3");
            Tree.Connect("own11634", "own11682");
            Tree.Connect("own11635", "sp3_3");
            Tree.Connect("own11635", "own11683");
            Tree.Connect("own11636", "sp5_3");
            Tree.Connect("own11636", "own11684");
            Tree.Connect("own11637", "sp1_3");
            Tree.Connect("own11637", "own11685");
            Tree.Connect("own11638", "sp2_3");
            Tree.Connect("own11638", "own11644");
            Tree.Connect("own11639", "sp4_3");
            Tree.Connect("own11639", "own11645");
            Tree.Connect("own11640", "sp0_3");
            Tree.Connect("own11640", "own11646");
            Tree.Connect("own11641", "sp3_3");
            Tree.Connect("own11641", "own11647");
            Tree.Connect("own11642", "sp5_3");
            Tree.Connect("own11642", "own11648");
            Tree.Connect("own11643", "sp1_3");
            Tree.Connect("own11643", "own11649");
            // Each chain here splits at +6 and +12, and every branch ends after one more step at
            // own11668..11679.
            Tree.Connect("own11644", "own11650");
            Tree.Connect("own11645", "own11651");
            Tree.Connect("own11646", "own11652");
            Tree.Connect("own11647", "own11653");
            Tree.Connect("own11648", "own11654");
            Tree.Connect("own11649", "own11655");
            // Worked path for one chain: own11638 to own11644 to own11650, which forks to own11656
            // and own11662.
            Tree.Connect("own11650", "own11656");
            Tree.Connect("own11650", "own11662");
            Tree.Connect("own11651", "own11657");
            Tree.Connect("own11651", "own11663");
            Tree.Connect("own11652", "own11658");
            Tree.Connect("own11652", "own11664");
            Tree.Connect("own11653", "own11659");
            Tree.Connect("own11653", "own11665");
            Tree.Connect("own11654", "own11660");
            Tree.Connect("own11654", "own11666");
            Tree.Connect("own11655", "own11661");
            Tree.Connect("own11655", "own11667");
            // The +6 branches own11656..11661 end at own11668..11673, and the +12 branches
            // own11662..11667 end at own11674..11679. The last step is +12 on both sides, so
            // own11656 reaches own11668 and own11662 reaches own11674.
            Tree.Connect("own11656", "own11668");
            Tree.Connect("own11657", "own11669");
            Tree.Connect("own11658", "own11670");
            Tree.Connect("own11659", "own11671");
            Tree.Connect("own11660", "own11672");
            Tree.Connect("own11661", "own11673");
            Tree.Connect("own11662", "own11674");
            Tree.Connect("own11663", "own11675");
            Tree.Connect("own11664", "own11676");
            Tree.Connect("own11665", "own11677");
            Tree.Connect("own11666", "own11678");
            Tree.Connect("own11667", "own11679");
        }
    }
}
