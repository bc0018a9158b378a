/*
 * Passes a fixed list of node-name pairs to Tree.Curve, one call per line, each with a Vector2
 * literal. Curves0 and Curves1 sit in two partial declarations of the static CleanTree class and
 * keep no state of their own. Names mostly come in groups of six, indexed 0 to 5 or numbered in
 * steps of two. Within a group the vectors repeat with mirrored or rotated signs, so editing one
 * entry usually means checking its siblings. Some groups start in Curves0 and finish in Curves1,
 * so the split between the two methods does not follow the groups.
 */
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Takes no input and returns nothing, so its whole effect is the sequence of Tree.Curve
        /// calls. They are grouped by name prefix: br chains, sd chains, c2 spokes, g hubs, then
        /// own-numbered nodes.
        /// </summary>
        private static void Curves0()
        {
            // The twelve br calls form six mirror pairs. The entry for index i matches index 5 - i
            // with x negated: br0_1 to br0_2 at (-19.029, -6.156) pairs with br5_8 to br5_9 at
            // (19.029, -6.156). Most pairs match exactly and some only to within about 0.02, as
            // with (7.967, 24.455) against (-7.961, 24.436).
            Tree.Curve("br0_1", "g0_x1", new Vector2(-17.211f, -19.086f));
            Tree.Curve("br0_1", "br0_2", new Vector2(-19.029f, -6.156f));
            Tree.Curve("br1_8", "br1_9", new Vector2(-4.244f, 19.545f));
            Tree.Curve("br1_9", "g2_x0", new Vector2(7.967f, 24.455f));
            Tree.Curve("br2_1", "g2_x1", new Vector2(25.149f, -5.294f));
            Tree.Curve("br2_1", "br2_2", new Vector2(14.799f, -13.453f));
            Tree.Curve("br3_8", "br3_9", new Vector2(-14.799f, -13.453f));
            Tree.Curve("br3_9", "g4_x0", new Vector2(-25.168f, -5.299f));
            Tree.Curve("br4_1", "g4_x1", new Vector2(-7.961f, 24.436f));
            Tree.Curve("br4_1", "br4_2", new Vector2(4.244f, 19.545f));
            Tree.Curve("br5_8", "br5_9", new Vector2(19.029f, -6.156f));
            Tree.Curve("br5_9", "g0_x0", new Vector2(17.224f, -19.101f));

            // Each sdN block builds two chains, a and b, that start at different nodes and meet at
            // spN_2. The first step of every chain is 30 long: sqrt(29.698² + 4.243²) =
            // sqrt(881.97 + 18.00) ≈ 30. Chain a of index i mirrors chain b of index 5 - i in x,
            // so sd0_a (-29.698, -4.243) pairs with sd5_b (29.698, -4.243).
            Tree.Curve("sd0_a_1", "sd0_a_2", new Vector2(-29.698f, -4.243f));
            Tree.Curve("sd0_a_2", "sp0_2", new Vector2(-24.346f, 17.529f));

            Tree.Curve("sd0_b_1", "sd0_b_2", new Vector2(18.503f, 23.614f));
            Tree.Curve("sd0_b_2", "sp0_2", new Vector2(-5.019f, 48.602f));

            Tree.Curve("sd1_a_1", "sd1_a_2", new Vector2(-11.111f, -27.866f));
            Tree.Curve("sd1_a_2", "sp1_2", new Vector2(-27.361f, -12.304f));

            Tree.Curve("sd1_b_1", "sd1_b_2", new Vector2(-11.111f, 27.866f));
            Tree.Curve("sd1_b_2", "sp1_2", new Vector2(-44.543f, 20.031f));

            Tree.Curve("sd2_a_1", "sd2_a_2", new Vector2(18.503f, -23.614f));
            Tree.Curve("sd2_a_2", "sp2_2", new Vector2(-3.081f, -29.841f));

            Tree.Curve("sd2_b_1", "sd2_b_2", new Vector2(-29.698f, 4.243f));
            Tree.Curve("sd2_b_2", "sp2_2", new Vector2(-39.652f, -28.549f));

            Tree.Curve("sd3_a_1", "sd3_a_2", new Vector2(29.698f, 4.243f));
            Tree.Curve("sd3_a_2", "sp3_2", new Vector2(24.346f, -17.529f));

            Tree.Curve("sd3_b_1", "sd3_b_2", new Vector2(-18.503f, -23.614f));
            Tree.Curve("sd3_b_2", "sp3_2", new Vector2(4.928f, -47.726f));

            Tree.Curve("sd4_a_1", "sd4_a_2", new Vector2(11.111f, 27.866f));
            Tree.Curve("sd4_a_2", "sp4_2", new Vector2(27.361f, 12.304f));

            Tree.Curve("sd4_b_1", "sd4_b_2", new Vector2(11.111f, -27.866f));
            Tree.Curve("sd4_b_2", "sp4_2", new Vector2(44.543f, -20.031f));

            Tree.Curve("sd5_a_1", "sd5_a_2", new Vector2(-18.503f, 23.614f));
            Tree.Curve("sd5_a_2", "sp5_2", new Vector2(5.019f, 48.602f));

            Tree.Curve("sd5_b_1", "sd5_b_2", new Vector2(29.698f, -4.243f));
            Tree.Curve("sd5_b_2", "sp5_2", new Vector2(24.346f, 17.529f));

            // All six c2 spokes are 2 long and point 60 degrees apart. (1.734, 0.997) is about 30
            // degrees and (0.004, 2) about 90. They are listed as indices 3, 4, 5, 0, 1, 2, which
            // follows the angles 30, 90, 150, 210, 270 and 330.
            Tree.Curve("c2_3_6", "sp3_5", new Vector2(1.734f, 0.997f));
            Tree.Curve("c2_4_6", "sp4_5", new Vector2(0.004f, 2f));
            Tree.Curve("c2_5_6", "sp5_5", new Vector2(-1.731f, 1.002f));
            Tree.Curve("c2_0_6", "sp0_5", new Vector2(-1.734f, -0.997f));
            Tree.Curve("c2_1_6", "sp1_5", new Vector2(-0.004f, -2f));
            Tree.Curve("c2_2_6", "sp2_5", new Vector2(1.734f, -0.997f));

            // Each gN links to its own gN_x0 and gN_x1 with vectors 22 long: sqrt(18.353² +
            // 12.132²) = sqrt(336.83 + 147.19) ≈ 22. g1 and g5 mirror each other in x with x0 and
            // x1 swapped, so g1_x0 (20.738, 7.345) matches g5_x1 (-20.738, 7.345).
            Tree.Curve("g0", "g0_x0", new Vector2(18.353f, -12.132f));
            Tree.Curve("g0", "g0_x1", new Vector2(-16.924f, -14.056f));

            Tree.Curve("g1", "g1_x0", new Vector2(20.738f, 7.345f));
            Tree.Curve("g1", "g1_x1", new Vector2(4.117f, -21.611f));

            Tree.Curve("g2", "g2_x0", new Vector2(3.45f, 21.728f));
            Tree.Curve("g2", "g2_x1", new Vector2(20.531f, -7.903f));

            Tree.Curve("g3", "g3_x0", new Vector2(-16.647f, 14.384f));
            Tree.Curve("g3", "g3_x1", new Vector2(16.647f, 14.384f));

            Tree.Curve("g4", "g4_x0", new Vector2(-20.426f, -8.171f));
            Tree.Curve("g4", "g4_x1", new Vector2(-5.039f, 21.415f));

            Tree.Curve("g5", "g5_x0", new Vector2(-4.117f, -21.611f));
            Tree.Curve("g5", "g5_x1", new Vector2(-20.738f, 7.345f));
            // These six are the only calls that pair an own-numbered name with an sd name, each
            // joining the first node of an sd chain. Every vector is 40 long: sqrt(20.097² +
            // 34.585²) = sqrt(403.89 + 1196.12) ≈ 40.
            Tree.Curve("own9324", "sd2_b_1", new Vector2(-20.097f, 34.585f));
            Tree.Curve("own9326", "sd4_b_1", new Vector2(-19.82f, -34.744f));
            Tree.Curve("own9328", "sd0_b_1", new Vector2(39.999f, 0.234f));
            Tree.Curve("own9317", "sd1_a_1", new Vector2(19.82f, -34.744f));
            Tree.Curve("own9319", "sd3_a_1", new Vector2(20.097f, 34.585f));
            Tree.Curve("own9321", "sd5_a_1", new Vector2(-39.999f, 0.234f));
            // own9353 to own9364 each appear here as the second name in at least two calls and
            // again as the first name in Curves1, so renaming one means editing both methods.
            // These vectors are 82 long, and the next six are 96 long.
            Tree.Curve("own9324", "own9353", new Vector2(-4.037f, -81.901f));
            Tree.Curve("own9326", "own9355", new Vector2(72.935f, 37.476f));
            Tree.Curve("own9328", "own9357", new Vector2(-68.93f, 44.415f));
            Tree.Curve("own9317", "own9360", new Vector2(-72.935f, 37.476f));
            Tree.Curve("own9319", "own9362", new Vector2(4.037f, -81.901f));
            Tree.Curve("own9321", "own9364", new Vector2(68.93f, 44.415f));
            Tree.Curve("own9336", "own9353", new Vector2(-94.938f, 14.241f));
            Tree.Curve("own9338", "own9355", new Vector2(35.311f, -89.27f));
            Tree.Curve("own9340", "own9357", new Vector2(59.922f, 75.002f));
            Tree.Curve("own9329", "own9360", new Vector2(-35.311f, -89.27f));
            Tree.Curve("own9331", "own9362", new Vector2(94.938f, 14.241f));
            Tree.Curve("own9333", "own9364", new Vector2(-59.922f, 75.002f));
            // g2_r_1 is the only name here outside the numbered groups of six. It joins own9353
            // and own9360, and both vectors are 50 long: sqrt(8.52² + 49.269²) ≈ 50.
            Tree.Curve("g2_r_1", "own9353", new Vector2(8.52f, 49.269f));
            Tree.Curve("g2_r_1", "own9360", new Vector2(47.305f, -16.193f));
            // own9483, own9485 and own9487 are each reached from two names, such as own9477 and
            // own9471 for own9483. All six vectors are 30 long: sqrt(1.664² + 29.954²) ≈ 30.
            Tree.Curve("own9477", "own9483", new Vector2(-1.664f, 29.954f));
            Tree.Curve("own9479", "own9485", new Vector2(-24.636f, -17.12f));
            Tree.Curve("own9481", "own9487", new Vector2(27.078f, -12.914f));
            Tree.Curve("own9471", "own9483", new Vector2(24.426f, -17.417f));
            Tree.Curve("own9473", "own9485", new Vector2(2.285f, 29.913f));
            Tree.Curve("own9475", "own9487", new Vector2(-27.078f, -12.914f));
            // The odd names own9459 to own9469 are each the first name in five calls across both
            // methods. In these short links own9459 to own9463 use length 10 and own9465 to
            // own9469 use length 12, e.g. sqrt(5.878² + 10.462²) = sqrt(34.55 + 109.45) = 12.
            Tree.Curve("own9465", "own9477", new Vector2(-5.878f, -10.462f));
            Tree.Curve("own9467", "own9479", new Vector2(12f, 0.099f));
            Tree.Curve("own9469", "own9481", new Vector2(-6.145f, 10.307f));
            Tree.Curve("own9459", "own9471", new Vector2(-9.999f, 0.165f));
            Tree.Curve("own9461", "own9473", new Vector2(4.899f, -8.718f));
            Tree.Curve("own9463", "own9475", new Vector2(5.157f, 8.568f));
            // This block and the next both use vectors 40 long: sqrt(4.361² + 39.762²) ≈ 40.
            Tree.Curve("own9459", "own9561", new Vector2(-4.361f, -39.762f));
            Tree.Curve("own9461", "own9563", new Vector2(36.605f, 16.127f));
            Tree.Curve("own9463", "own9565", new Vector2(-32.305f, 23.588f));
            Tree.Curve("own9465", "own9567", new Vector2(-36.605f, 16.127f));
            Tree.Curve("own9467", "own9569", new Vector2(4.333f, -39.765f));
            Tree.Curve("own9469", "own9571", new Vector2(32.183f, 23.754f));
            Tree.Curve("own9459", "own9573", new Vector2(13.67f, -37.592f));
            Tree.Curve("own9461", "own9575", new Vector2(25.699f, 30.653f));
            Tree.Curve("own9463", "own9577", new Vector2(-39.413f, 6.827f));
            Tree.Curve("own9465", "own9579", new Vector2(-25.699f, 30.653f));
            Tree.Curve("own9467", "own9581", new Vector2(-13.571f, -37.628f));
            Tree.Curve("own9469", "own9583", new Vector2(39.36f, 7.128f));
            // These two calls and the first four of Curves1 give six br-to-sd links, one per
            // index. The group straddles the two methods, so both must be checked when editing it.
            // Each link is 20 long: sqrt(4.317² + 19.529²) ≈ 20.
            Tree.Curve("br1_8", "sd1_a_1", new Vector2(4.317f, -19.529f));
            Tree.Curve("br3_8", "sd3_a_1", new Vector2(14.743f, 13.514f));
        }
    }
    
    public static partial class CleanTree
    {
        /// <summary>
        /// Continues the list from Curves0 in the same one-call-per-line form. Names such as
        /// own9353 and own9465 recur from Curves0, so the links of a single node are spread over
        /// both methods.
        /// </summary>
        private static void Curves1()
        {
            Tree.Curve("br5_8", "sd5_a_1", new Vector2(-19.093f, 5.954f));
            Tree.Curve("br2_2", "sd2_b_1", new Vector2(-14.743f, 13.514f));
            Tree.Curve("br4_2", "sd4_b_1", new Vector2(-4.317f, -19.529f));
            Tree.Curve("br0_2", "sd0_b_1", new Vector2(19.093f, 5.954f));
            // First of two 22-long steps, sqrt(2.429² + 21.865²) ≈ 22: own9585 to own9595 lead to
            // own9597 to own9607, which lead on to own9609 to own9619.
            Tree.Curve("own9585", "own9597", new Vector2(-2.429f, 21.865f));
            Tree.Curve("own9587", "own9599", new Vector2(-17.624f, -13.168f));
            Tree.Curve("own9589", "own9601", new Vector2(20.179f, -8.765f));
            Tree.Curve("own9591", "own9603", new Vector2(17.624f, -13.168f));
            Tree.Curve("own9593", "own9605", new Vector2(2.429f, 21.865f));
            Tree.Curve("own9595", "own9607", new Vector2(-20.179f, -8.765f));
            Tree.Curve("own9597", "own9609", new Vector2(-17.902f, 12.787f));
            Tree.Curve("own9599", "own9611", new Vector2(-2.147f, -21.895f));
            Tree.Curve("own9601", "own9613", new Vector2(20.086f, 8.975f));
            Tree.Curve("own9603", "own9615", new Vector2(2.147f, -21.895f));
            Tree.Curve("own9605", "own9617", new Vector2(17.902f, 12.787f));
            Tree.Curve("own9607", "own9619", new Vector2(-20.086f, 8.975f));
            // Ties each of own9459 to own9469 to one start of the chain above, at length 20:
            // sqrt(6.647² + 18.863²) ≈ 20. The six calls after these also use length 20.
            Tree.Curve("own9465", "own9585", new Vector2(6.647f, -18.863f));
            Tree.Curve("own9467", "own9587", new Vector2(13.119f, 15.096f));
            Tree.Curve("own9469", "own9589", new Vector2(-19.645f, 3.75f));
            Tree.Curve("own9459", "own9591", new Vector2(-13.031f, 15.173f));
            Tree.Curve("own9461", "own9593", new Vector2(-6.647f, -18.863f));
            Tree.Curve("own9463", "own9595", new Vector2(19.677f, 3.578f));
            Tree.Curve("own9465", "own9621", new Vector2(-17.243f, 10.133f));
            Tree.Curve("own9467", "own9623", new Vector2(-0.179f, -19.999f));
            Tree.Curve("own9469", "own9625", new Vector2(17.441f, 9.788f));
            Tree.Curve("own9459", "own9627", new Vector2(0.177f, -19.999f));
            Tree.Curve("own9461", "own9629", new Vector2(17.243f, 10.133f));
            Tree.Curve("own9463", "own9631", new Vector2(-17.365f, 9.923f));
            // A parallel chain runs own9621 to own9643 and then to own9645 to own9655, with both
            // steps 22 long: sqrt(4.772² + 21.476²) ≈ 22.
            Tree.Curve("own9621", "own9633", new Vector2(17.902f, -12.787f));
            Tree.Curve("own9623", "own9635", new Vector2(2.126f, 21.897f));
            Tree.Curve("own9625", "own9637", new Vector2(-20.006f, -9.152f));
            Tree.Curve("own9627", "own9639", new Vector2(-2.126f, 21.897f));
            Tree.Curve("own9629", "own9641", new Vector2(-17.902f, -12.787f));
            Tree.Curve("own9631", "own9643", new Vector2(20.006f, -9.152f));
            Tree.Curve("own9633", "own9645", new Vector2(4.772f, -21.476f));
            Tree.Curve("own9635", "own9647", new Vector2(16.234f, 14.848f));
            Tree.Curve("own9637", "own9649", new Vector2(-21.006f, 6.539f));
            Tree.Curve("own9639", "own9651", new Vector2(-16.234f, 14.848f));
            Tree.Curve("own9641", "own9653", new Vector2(-4.731f, -21.485f));
            Tree.Curve("own9643", "own9655", new Vector2(20.949f, 6.719f));
            // own9353 to own9364 link to the chain ends at length 12. (-10.377, -6.026) gives
            // sqrt(107.68 + 36.31) ≈ 12. -0f and 0f compare equal, so the two (0, 12) entries
            // match.
            Tree.Curve("own9353", "own9645", new Vector2(-0f, 12f));
            Tree.Curve("own9355", "own9647", new Vector2(-10.377f, -6.026f));
            Tree.Curve("own9357", "own9649", new Vector2(10.377f, -6.026f));
            Tree.Curve("own9360", "own9651", new Vector2(10.377f, -6.026f));
            Tree.Curve("own9362", "own9653", new Vector2(0f, 12f));
            Tree.Curve("own9364", "own9655", new Vector2(-10.426f, -5.942f));
            // Closes the own9585 chain at own9609 to own9619 with 20-long links: sqrt(15.364² +
            // 12.804²) = sqrt(236.05 + 163.94) ≈ 20.
            Tree.Curve("own9353", "own9609", new Vector2(15.364f, -12.804f));
            Tree.Curve("own9355", "own9611", new Vector2(3.391f, 19.71f));
            Tree.Curve("own9357", "own9613", new Vector2(-18.727f, -7.022f));
            Tree.Curve("own9360", "own9615", new Vector2(-3.391f, 19.71f));
            Tree.Curve("own9362", "own9617", new Vector2(-15.364f, -12.804f));
            Tree.Curve("own9364", "own9619", new Vector2(18.727f, -7.022f));
            // Each g index 0, 2 and 4 branches from both its x nodes to own95xx names, and all
            // twelve vectors are 38 long: sqrt(32.993² + 18.853²) ≈ 38.
            Tree.Curve("g2_x1", "own9519", new Vector2(32.993f, -18.853f));
            Tree.Curve("g4_x1", "own9521", new Vector2(-0.197f, 37.999f));
            Tree.Curve("g0_x1", "own9523", new Vector2(-32.859f, -19.086f));
            Tree.Curve("g2_x0", "own9513", new Vector2(0.197f, 37.999f));
            Tree.Curve("g4_x0", "own9515", new Vector2(-32.993f, -18.853f));
            Tree.Curve("g0_x0", "own9517", new Vector2(32.859f, -19.086f));
            Tree.Curve("g2_x1", "own9543", new Vector2(22.8f, -30.4f));
            Tree.Curve("g4_x1", "own9545", new Vector2(15.02f, 34.906f));
            Tree.Curve("g0_x1", "own9547", new Vector2(-37.741f, -4.428f));
            Tree.Curve("g2_x0", "own9537", new Vector2(-15.02f, 34.906f));
            Tree.Curve("g4_x0", "own9539", new Vector2(-22.8f, -30.4f));
            Tree.Curve("g0_x0", "own9541", new Vector2(37.741f, -4.428f));
            // Second steps of the g branches are 20 long for the own9537 set, e.g. sqrt(4.339² +
            // 19.524²) ≈ 20. They are 30 long for the own9513 set, such as (24, -18).
            Tree.Curve("own9543", "own9555", new Vector2(-4.339f, 19.524f));
            Tree.Curve("own9545", "own9557", new Vector2(-14.675f, -13.588f));
            Tree.Curve("own9547", "own9559", new Vector2(19.08f, -5.997f));
            Tree.Curve("own9537", "own9549", new Vector2(14.675f, -13.588f));
            Tree.Curve("own9539", "own9551", new Vector2(4.339f, 19.524f));
            Tree.Curve("own9541", "own9553", new Vector2(-19.08f, -5.997f));
            Tree.Curve("own9519", "own9531", new Vector2(24f, -18f));
            Tree.Curve("own9521", "own9533", new Vector2(3.752f, 29.764f));
            Tree.Curve("own9523", "own9535", new Vector2(-27.626f, -11.697f));
            Tree.Curve("own9513", "own9525", new Vector2(-3.752f, 29.764f));
            Tree.Curve("own9515", "own9527", new Vector2(-23.909f, -18.121f));
            Tree.Curve("own9517", "own9529", new Vector2(27.587f, -11.787f));
            // Joins the own9525 to own9535 ends to own9573 to own9583, which own9459 to own9469
            // also reach in Curves0, closing loops through those names. Each link is 32 long:
            // sqrt(5.724² + 31.484²) ≈ 32.
            Tree.Curve("own9531", "own9579", new Vector2(5.724f, -31.484f));
            Tree.Curve("own9533", "own9581", new Vector2(24.347f, 20.766f));
            Tree.Curve("own9535", "own9583", new Vector2(-30.136f, 10.763f));
            Tree.Curve("own9525", "own9573", new Vector2(-24.347f, 20.766f));
            Tree.Curve("own9527", "own9575", new Vector2(-5.955f, -31.441f));
            Tree.Curve("own9529", "own9577", new Vector2(30.163f, 10.688f));
            // Links the own9549 set to own9561 to own9571, which the same six names also reach
            // from Curves0. These are 20 long: sqrt(15.052² + 13.17²) ≈ 20.
            Tree.Curve("own9555", "own9567", new Vector2(-15.052f, 13.17f));
            Tree.Curve("own9557", "own9569", new Vector2(-3.922f, -19.612f));
            Tree.Curve("own9559", "own9571", new Vector2(18.942f, 6.418f));
            Tree.Curve("own9549", "own9561", new Vector2(3.922f, -19.612f));
            Tree.Curve("own9551", "own9563", new Vector2(15.052f, 13.17f));
            Tree.Curve("own9553", "own9565", new Vector2(-18.942f, 6.418f));
            // A two-step set whose names appear in no other call of either method. own9657 to
            // own9667 lead to own9669 to own9679 at length 28: sqrt(25.736² + 11.03²) =
            // sqrt(662.34 + 121.66) = 28.
            Tree.Curve("own9657", "own9669", new Vector2(-25.736f, 11.03f));
            Tree.Curve("own9659", "own9671", new Vector2(3.36f, -27.798f));
            Tree.Curve("own9661", "own9673", new Vector2(22.363f, 16.849f));
            Tree.Curve("own9663", "own9675", new Vector2(-3.36f, -27.798f));
            Tree.Curve("own9665", "own9677", new Vector2(25.736f, 11.03f));
            Tree.Curve("own9667", "own9679", new Vector2(-22.363f, 16.849f));
            // The second step to own9681 to own9691 is also 28 long: sqrt(9.831² + 26.217²) ≈ 28.
            Tree.Curve("own9669", "own9681", new Vector2(9.831f, 26.217f));
            Tree.Curve("own9671", "own9683", new Vector2(-27.619f, -4.603f));
            Tree.Curve("own9673", "own9685", new Vector2(17.952f, -21.488f));
            Tree.Curve("own9675", "own9687", new Vector2(27.619f, -4.603f));
            Tree.Curve("own9677", "own9689", new Vector2(-9.831f, 26.217f));
            Tree.Curve("own9679", "own9691", new Vector2(-17.952f, -21.488f));
        }
    }
}
