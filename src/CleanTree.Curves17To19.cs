/*
 * Registers a batch of links between named nodes by calling Tree.Curve with a start id, an end id
 * and a Vector2, spread over three private static methods of the partial CleanTree class. Most
 * calls form chains in which one call's end id is the next call's start id. Some chains close back
 * on the c3_ node they started from, and some nodes start two links that later meet again at one
 * shared node. One loop (own12893 to own12901) and one such pair (from own13020) are split across
 * method boundaries, so those shapes are only whole once both methods involved have run.
 */
using UnityEngine;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Adds links for six parallel chain groups, then six closed loops that each start and end
        /// on a c3_ node.
        /// </summary>
        private static void Curves17()
        {
            // Each Vector2 here has a whole-number length, worked out as sqrt(x² + y²). For
            // example, (-17.6, 13.2) gives sqrt(309.76 + 174.24) = 22. Following own12740 to
            // own12746 to own12752, the lengths run 22, 18 and 16.
            Tree.Curve("own12740", "own12746", new Vector2(-17.6f, 13.2f));
            Tree.Curve("own12741", "own12747", new Vector2(-2.621f, -21.843f));
            Tree.Curve("own12742", "own12748", new Vector2(20.176f, 8.772f));
            Tree.Curve("own12743", "own12749", new Vector2(16.854f, -6.32f));
            Tree.Curve("own12744", "own12750", new Vector2(-2.959f, 17.755f));
            Tree.Curve("own12745", "own12751", new Vector2(-13.931f, -11.398f));
            Tree.Curve("own12746", "own12752", new Vector2(-16.854f, -6.32f));
            Tree.Curve("own12747", "own12753", new Vector2(13.931f, -11.398f));
            Tree.Curve("own12748", "own12754", new Vector2(2.959f, 17.755f));
            Tree.Curve("own12749", "own12755", new Vector2(11.314f, -11.314f));
            Tree.Curve("own12750", "own12756", new Vector2(4.032f, 15.484f));
            Tree.Curve("own12751", "own12757", new Vector2(-15.432f, -4.224f));
            Tree.Curve("own12752", "own12758", new Vector2(-11.314f, -11.314f));
            Tree.Curve("own12753", "own12759", new Vector2(15.432f, -4.224f));
            Tree.Curve("own12754", "own12760", new Vector2(-4.032f, 15.484f));
            // These six links start on own12651 to own12656 and feed the chains continued below.
            // Their vectors come in pairs with x negated: (-38.651, 34.786) is mirrored by
            // (38.651, 34.786), and (-10.79, -50.868) by (10.79, -50.868).
            Tree.Curve("own12651", "own12761", new Vector2(-38.651f, 34.786f));
            Tree.Curve("own12652", "own12762", new Vector2(-10.79f, -50.868f));
            Tree.Curve("own12653", "own12763", new Vector2(49.408f, 16.212f));
            Tree.Curve("own12654", "own12764", new Vector2(38.651f, 34.786f));
            Tree.Curve("own12655", "own12765", new Vector2(-49.408f, 16.212f));
            Tree.Curve("own12656", "own12766", new Vector2(10.79f, -50.868f));
            // Each own1276x id that ends a call above is the start of one of these calls, which
            // extends every chain by one step.
            Tree.Curve("own12761", "own12767", new Vector2(16.921f, 19.741f));
            Tree.Curve("own12762", "own12768", new Vector2(-25.558f, 4.775f));
            Tree.Curve("own12763", "own12769", new Vector2(8.727f, -24.492f));
            Tree.Curve("own12764", "own12770", new Vector2(-16.921f, 19.741f));
            Tree.Curve("own12765", "own12771", new Vector2(-8.727f, -24.492f));
            Tree.Curve("own12766", "own12772", new Vector2(25.558f, 4.775f));
            Tree.Curve("own12767", "own12773", new Vector2(28.598f, -25.023f));
            Tree.Curve("own12768", "own12774", new Vector2(7.521f, 37.248f));
            Tree.Curve("own12769", "own12775", new Vector2(-36.014f, -12.124f));
            Tree.Curve("own12770", "own12776", new Vector2(-28.598f, -25.023f));
            Tree.Curve("own12771", "own12777", new Vector2(36.014f, -12.124f));
            Tree.Curve("own12772", "own12778", new Vector2(-7.521f, 37.248f));
            Tree.Curve("own12773", "own12779", new Vector2(-26.87f, -26.87f));
            Tree.Curve("own12774", "own12780", new Vector2(36.652f, -10.031f));
            Tree.Curve("own12775", "own12781", new Vector2(-9.576f, 36.774f));
            Tree.Curve("own12776", "own12782", new Vector2(26.87f, -26.87f));
            Tree.Curve("own12777", "own12783", new Vector2(9.576f, 36.774f));
            Tree.Curve("own12778", "own12784", new Vector2(-36.652f, -10.031f));
            // Each of the six c3_ ids starts two links: this one and a second one further down.
            // c3_2_9 and c3_3_1 use the same vector with x negated, (14.835, 18.866) against
            // (-14.835, 18.866). The pairs c3_4_9/c3_1_1 and c3_0_9/c3_5_1 mirror each other in
            // the same way.
            Tree.Curve("c3_2_9", "own12839", new Vector2(14.835f, 18.866f));
            Tree.Curve("c3_4_9", "own12840", new Vector2(-23.759f, 3.394f));
            Tree.Curve("c3_0_9", "own12841", new Vector2(8.886f, -22.295f));
            Tree.Curve("c3_3_1", "own12842", new Vector2(-14.835f, 18.866f));
            Tree.Curve("c3_5_1", "own12843", new Vector2(-8.886f, -22.295f));
            Tree.Curve("c3_1_1", "own12844", new Vector2(23.759f, 3.394f));
            // From here on, each row of six calls advances all six chains by one node. The id
            // offsets stay fixed across rows: own12839 leads to own12845, then own12851, and so on
            // in steps of 6.
            Tree.Curve("own12839", "own12845", new Vector2(15.179f, 5.06f));
            Tree.Curve("own12840", "own12846", new Vector2(-12.049f, 10.527f));
            Tree.Curve("own12841", "own12847", new Vector2(-3.187f, -15.679f));
            Tree.Curve("own12842", "own12848", new Vector2(-15.179f, 5.06f));
            Tree.Curve("own12843", "own12849", new Vector2(3.187f, -15.679f));
            Tree.Curve("own12844", "own12850", new Vector2(12.049f, 10.527f));
            Tree.Curve("own12845", "own12851", new Vector2(19.728f, -3.288f));
            Tree.Curve("own12846", "own12852", new Vector2(-7.058f, 18.713f));
            Tree.Curve("own12847", "own12853", new Vector2(-12.674f, -15.472f));
            Tree.Curve("own12848", "own12854", new Vector2(-19.728f, -3.288f));
            Tree.Curve("own12849", "own12855", new Vector2(12.674f, -15.472f));
            Tree.Curve("own12850", "own12856", new Vector2(7.058f, 18.713f));
            Tree.Curve("own12851", "own12857", new Vector2(15.548f, -9.07f));
            Tree.Curve("own12852", "own12858", new Vector2(0.129f, 18f));
            Tree.Curve("own12853", "own12859", new Vector2(-15.636f, -8.917f));
            Tree.Curve("own12854", "own12860", new Vector2(-15.548f, -9.07f));
            Tree.Curve("own12855", "own12861", new Vector2(15.636f, -8.917f));
            Tree.Curve("own12856", "own12862", new Vector2(-0.129f, 18f));
            Tree.Curve("own12857", "own12863", new Vector2(6.705f, -14.527f));
            Tree.Curve("own12858", "own12864", new Vector2(9.258f, 13.05f));
            Tree.Curve("own12859", "own12865", new Vector2(-15.934f, 1.449f));
            Tree.Curve("own12860", "own12866", new Vector2(-6.705f, -14.527f));
            Tree.Curve("own12861", "own12867", new Vector2(15.934f, 1.449f));
            Tree.Curve("own12862", "own12868", new Vector2(-9.258f, 13.05f));
            Tree.Curve("own12863", "own12869", new Vector2(19.023f, -14.633f));
            Tree.Curve("own12864", "own12870", new Vector2(3.23f, 23.782f));
            Tree.Curve("own12865", "own12871", new Vector2(-22.222f, -9.064f));
            Tree.Curve("own12866", "own12872", new Vector2(-19.023f, -14.633f));
            Tree.Curve("own12867", "own12873", new Vector2(22.222f, -9.064f));
            Tree.Curve("own12868", "own12874", new Vector2(-3.23f, 23.782f));
            Tree.Curve("own12869", "own12875", new Vector2(15.179f, -5.06f));
            Tree.Curve("own12870", "own12876", new Vector2(-3.162f, 15.684f));
            Tree.Curve("own12871", "own12877", new Vector2(-11.986f, -10.598f));
            Tree.Curve("own12872", "own12878", new Vector2(-15.179f, -5.06f));
            Tree.Curve("own12873", "own12879", new Vector2(11.986f, -10.598f));
            Tree.Curve("own12874", "own12880", new Vector2(3.162f, 15.684f));
            // The -0f component compares equal to 0f in C#. This step is (16, 0), a length of 16,
            // and matches the length-16 vector (12.8, 9.6) in the next row, since 163.84 + 92.16 =
            // 256.
            Tree.Curve("own12875", "own12881", new Vector2(16f, -0f));
            Tree.Curve("own12876", "own12882", new Vector2(-7.973f, 13.872f));
            Tree.Curve("own12877", "own12883", new Vector2(-7.973f, -13.872f));
            Tree.Curve("own12878", "own12884", new Vector2(-16f, 0f));
            Tree.Curve("own12879", "own12885", new Vector2(7.973f, -13.872f));
            Tree.Curve("own12880", "own12886", new Vector2(7.973f, 13.872f));
            Tree.Curve("own12881", "own12887", new Vector2(12.8f, 9.6f));
            Tree.Curve("own12882", "own12888", new Vector2(-14.731f, 6.245f));
            Tree.Curve("own12883", "own12889", new Vector2(1.925f, -15.884f));
            Tree.Curve("own12884", "own12890", new Vector2(-12.8f, 9.6f));
            Tree.Curve("own12885", "own12891", new Vector2(-1.925f, -15.884f));
            Tree.Curve("own12886", "own12892", new Vector2(14.731f, 6.245f));
            // These calls link each c3_ node to the last node of its own chain. For example,
            // c3_2_9 reaches own12839 and walks through own12845 up to own12887, which this call
            // ties back to c3_2_9, closing the loop.
            Tree.Curve("c3_2_9", "own12887", new Vector2(-17.625f, -3.654f));
            Tree.Curve("c3_4_9", "own12888", new Vector2(12.065f, -13.358f));
            Tree.Curve("c3_0_9", "own12889", new Vector2(5.627f, 17.098f));
            Tree.Curve("c3_3_1", "own12890", new Vector2(17.625f, -3.654f));
            Tree.Curve("c3_5_1", "own12891", new Vector2(-5.627f, 17.098f));
            Tree.Curve("c3_1_1", "own12892", new Vector2(-12.065f, -13.358f));
            // This link starts the own12893 chain, which continues in Curves18 and closes on
            // c3_2_7 there.
            Tree.Curve("own12893", "own12894", new Vector2(-15.179f, 5.06f));
        }

        /// <summary>
        /// Finishes the own12893 loop, then adds a closed four-node shape, a short three-node path,
        /// five parallel chains that end in long steps, five more loops on c3_ nodes, and the first
        /// links of the own13018 to own13020 split pairs.
        /// </summary>
        private static void Curves18()
        {
            // These links carry on from own12894, which ends the last call in Curves17, and run on
            // to own12901.
            Tree.Curve("own12894", "own12895", new Vector2(-19.728f, -3.288f));
            Tree.Curve("own12895", "own12896", new Vector2(-15.548f, -9.07f));
            Tree.Curve("own12896", "own12897", new Vector2(-6.705f, -14.527f));
            Tree.Curve("own12897", "own12898", new Vector2(-19.023f, -14.633f));
            Tree.Curve("own12898", "own12899", new Vector2(-15.179f, -5.06f));
            Tree.Curve("own12899", "own12900", new Vector2(-16f, 0f));
            Tree.Curve("own12900", "own12901", new Vector2(-12.8f, 9.6f));
            // Both ends of the own12893 to own12901 chain attach to c3_2_7, which turns it into a
            // loop. The end link is added here, and the start link on the next line.
            Tree.Curve("c3_2_7", "own12901", new Vector2(16.835f, -6.37f));
            Tree.Curve("c3_2_7", "own12893", new Vector2(-13.168f, 20.065f));
            // own12902 starts two links, to own12903 and own12904. Both of these then link to
            // own12905, which makes a closed four-node shape. Both legs from own12902 have length
            // 34; for (32.857, -8.742), 1079.6 + 76.4 = 1156 = 34².
            Tree.Curve("own12902", "own12903", new Vector2(32.857f, -8.742f));
            Tree.Curve("own12902", "own12904", new Vector2(-8.246f, -32.985f));
            Tree.Curve("own12904", "own12905", new Vector2(-34.283f, 10.984f));
            Tree.Curve("own12903", "own12905", new Vector2(6.73f, 33.327f));
            // A plain path own12907 to own12908 to own12909, with no branch.
            Tree.Curve("own12907", "own12908", new Vector2(37.016f, 15.159f));
            Tree.Curve("own12908", "own12909", new Vector2(-22.278f, 33.222f));
            // Five parallel chains start on own12935 to own12939 and move by 5 per step: own12935
            // leads to own12940, then own12945, and so on. The first step (-7.858, -22.677) has
            // length 24.
            Tree.Curve("own12935", "own12940", new Vector2(-7.858f, -22.677f));
            Tree.Curve("own12936", "own12941", new Vector2(23.534f, 4.707f));
            Tree.Curve("own12937", "own12942", new Vector2(15.804f, 18.062f));
            Tree.Curve("own12938", "own12943", new Vector2(-23.534f, 4.707f));
            Tree.Curve("own12939", "own12944", new Vector2(7.858f, -22.677f));
            Tree.Curve("own12940", "own12945", new Vector2(-30.769f, -8.791f));
            Tree.Curve("own12941", "own12946", new Vector2(23.012f, -22.236f));
            Tree.Curve("own12942", "own12947", new Vector2(-7.761f, 31.045f));
            Tree.Curve("own12943", "own12948", new Vector2(-23.012f, -22.236f));
            Tree.Curve("own12944", "own12949", new Vector2(30.769f, -8.791f));
            Tree.Curve("own12945", "own12950", new Vector2(-18.875f, 17.881f));
            Tree.Curve("own12946", "own12951", new Vector2(-5.955f, -25.309f));
            Tree.Curve("own12947", "own12952", new Vector2(-24.903f, 7.471f));
            Tree.Curve("own12948", "own12953", new Vector2(5.955f, -25.309f));
            Tree.Curve("own12949", "own12954", new Vector2(18.875f, 17.881f));
            Tree.Curve("own12950", "own12955", new Vector2(4.486f, 31.684f));
            Tree.Curve("own12951", "own12956", new Vector2(-29.653f, -12.029f));
            Tree.Curve("own12952", "own12957", new Vector2(-25.259f, -19.646f));
            Tree.Curve("own12953", "own12958", new Vector2(29.653f, -12.029f));
            Tree.Curve("own12954", "own12959", new Vector2(-4.486f, 31.684f));
            // The steps grow larger here. (77.917, -3.596) has length 78, since 6071.1 + 12.9 =
            // 6084. The step after it, (28.201, -41.288), has length 50.
            Tree.Curve("own12955", "own12960", new Vector2(77.917f, -3.596f));
            Tree.Curve("own12956", "own12961", new Vector2(-35.835f, 69.281f));
            Tree.Curve("own12957", "own12962", new Vector2(41.876f, -65.806f));
            Tree.Curve("own12958", "own12963", new Vector2(35.835f, 69.281f));
            Tree.Curve("own12959", "own12964", new Vector2(-77.917f, -3.596f));
            Tree.Curve("own12960", "own12965", new Vector2(28.201f, -41.288f));
            Tree.Curve("own12961", "own12966", new Vector2(21.619f, 45.085f));
            Tree.Curve("own12962", "own12967", new Vector2(26.5f, 42.4f));
            Tree.Curve("own12963", "own12968", new Vector2(-49.975f, 1.595f));
            // Each of these five c3_ nodes starts two links, like the six in Curves17. The chain
            // from c3_4_7 runs own12973, own12978 and onward, and is closed by the c3_4_7 to
            // own13013 call further down.
            Tree.Curve("c3_4_7", "own12973", new Vector2(-10.796f, -21.435f));
            Tree.Curve("own12973", "own12978", new Vector2(3.162f, -15.684f));
            Tree.Curve("c3_0_7", "own12974", new Vector2(23.959f, 1.409f));
            Tree.Curve("own12974", "own12979", new Vector2(11.986f, 10.598f));
            Tree.Curve("c3_3_3", "own12975", new Vector2(13.168f, 20.065f));
            Tree.Curve("own12975", "own12980", new Vector2(15.179f, 5.06f));
            Tree.Curve("c3_5_3", "own12976", new Vector2(-23.959f, 1.409f));
            Tree.Curve("own12976", "own12981", new Vector2(-11.986f, 10.598f));
            Tree.Curve("c3_1_3", "own12977", new Vector2(10.796f, -21.435f));
            Tree.Curve("own12977", "own12982", new Vector2(-3.162f, -15.684f));
            Tree.Curve("own12978", "own12983", new Vector2(12.771f, -15.391f));
            Tree.Curve("own12979", "own12984", new Vector2(6.914f, 18.767f));
            Tree.Curve("own12980", "own12985", new Vector2(19.728f, -3.288f));
            Tree.Curve("own12981", "own12986", new Vector2(-6.914f, 18.767f));
            Tree.Curve("own12982", "own12987", new Vector2(-12.771f, -15.391f));
            Tree.Curve("own12983", "own12988", new Vector2(15.604f, -8.972f));
            Tree.Curve("own12984", "own12989", new Vector2(0f, 18f));
            Tree.Curve("own12985", "own12990", new Vector2(15.548f, -9.07f));
            Tree.Curve("own12986", "own12991", new Vector2(-0f, 18f));
            Tree.Curve("own12987", "own12992", new Vector2(-15.604f, -8.972f));
            Tree.Curve("own12988", "own12993", new Vector2(15.934f, 1.449f));
            Tree.Curve("own12989", "own12994", new Vector2(-9.258f, 13.05f));
            Tree.Curve("own12990", "own12995", new Vector2(6.705f, -14.527f));
            Tree.Curve("own12991", "own12996", new Vector2(9.258f, 13.05f));
            Tree.Curve("own12992", "own12997", new Vector2(-15.934f, 1.449f));
            Tree.Curve("own12993", "own12998", new Vector2(22.171f, -9.189f));
            Tree.Curve("own12994", "own12999", new Vector2(-3.21f, 23.784f));
            Tree.Curve("own12995", "own13000", new Vector2(19.023f, -14.633f));
            Tree.Curve("own12996", "own13001", new Vector2(3.21f, 23.784f));
            Tree.Curve("own12997", "own13002", new Vector2(-22.171f, -9.189f));
            Tree.Curve("own12998", "own13003", new Vector2(11.93f, -10.661f));
            Tree.Curve("own12999", "own13004", new Vector2(3.283f, 15.659f));
            Tree.Curve("own13000", "own13005", new Vector2(15.179f, -5.06f));
            Tree.Curve("own13001", "own13006", new Vector2(-3.283f, 15.659f));
            Tree.Curve("own13002", "own13007", new Vector2(-11.93f, -10.661f));
            Tree.Curve("own13003", "own13008", new Vector2(8.042f, -13.832f));
            Tree.Curve("own13004", "own13009", new Vector2(8.042f, 13.832f));
            Tree.Curve("own13005", "own13010", new Vector2(16f, -0f));
            Tree.Curve("own13006", "own13011", new Vector2(-8.042f, 13.832f));
            Tree.Curve("own13007", "own13012", new Vector2(-8.042f, -13.832f));
            Tree.Curve("own13008", "own13013", new Vector2(-1.925f, -15.884f));
            Tree.Curve("own13009", "own13014", new Vector2(14.731f, 6.245f));
            Tree.Curve("own13010", "own13015", new Vector2(12.8f, 9.6f));
            Tree.Curve("own13011", "own13016", new Vector2(-14.731f, 6.245f));
            Tree.Curve("own13012", "own13017", new Vector2(1.925f, -15.884f));
            // These close the five loops opened above. Each call links a c3_ node to the final
            // node of its own chain: own13013, own13014, own13015, own13016 and own13017.
            Tree.Curve("c3_4_7", "own13013", new Vector2(-2.923f, 17.761f));
            Tree.Curve("c3_0_7", "own13014", new Vector2(-13.809f, -11.546f));
            Tree.Curve("c3_3_3", "own13015", new Vector2(-16.835f, -6.37f));
            Tree.Curve("c3_5_3", "own13016", new Vector2(13.809f, -11.546f));
            Tree.Curve("c3_1_3", "own13017", new Vector2(2.923f, 17.761f));
            // Each of own13018, own13019 and own13020 starts two links, and the two branches from
            // each later meet again at one node in Curves19. For example, own13018 leads to
            // own13028 and to own13023, and both of those link to own13033.
            Tree.Curve("own13018", "own13028", new Vector2(32.657f, 9.461f));
            Tree.Curve("own13018", "own13023", new Vector2(-9.022f, 32.781f));
            Tree.Curve("own13019", "own13029", new Vector2(-24.497f, 23.578f));
            Tree.Curve("own13019", "own13024", new Vector2(-23.89f, -24.192f));
            Tree.Curve("own13020", "own13030", new Vector2(8.246f, -32.985f));
            Tree.Curve("own13020", "own13025", new Vector2(-32.857f, -8.742f));
        }

        /// <summary>
        /// Finishes the split pairs from Curves18 and adds further branching chains. Most of the
        /// links here appear in sets of three, each with a partner set whose vectors mirror it with
        /// x negated.
        /// </summary>
        private static void Curves19()
        {
            // own13021 and own13022 open their own split pairs here, while own13020's two branches
            // were opened at the end of Curves18. own13020's branches reach own13030 and own13025,
            // and both then link to own13035 in this method.
            Tree.Curve("own13021", "own13031", new Vector2(24.497f, 23.578f));
            Tree.Curve("own13021", "own13026", new Vector2(23.89f, -24.192f));
            Tree.Curve("own13022", "own13032", new Vector2(-32.657f, 9.461f));
            Tree.Curve("own13022", "own13027", new Vector2(9.022f, 32.781f));
            // These are the rejoining links: own13023 and own13028 both end on own13033, and
            // own13024 and own13029 both end on own13034.
            Tree.Curve("own13023", "own13033", new Vector2(-32.19f, -10.945f));
            Tree.Curve("own13024", "own13034", new Vector2(25.447f, -22.548f));
            Tree.Curve("own13025", "own13035", new Vector2(-6.73f, 33.327f));
            Tree.Curve("own13026", "own13036", new Vector2(-25.447f, -22.548f));
            Tree.Curve("own13027", "own13037", new Vector2(32.19f, -10.945f));
            Tree.Curve("own13028", "own13033", new Vector2(7.634f, -35.181f));
            Tree.Curve("own13029", "own13034", new Vector2(26.593f, 24.266f));
            Tree.Curve("own13030", "own13035", new Vector2(34.283f, 10.984f));
            Tree.Curve("own13031", "own13036", new Vector2(-26.593f, 24.266f));
            Tree.Curve("own13032", "own13037", new Vector2(-7.634f, -35.181f));
            // Five parallel chains, own13043 to own13047, step by 5 per link. Their vectors mirror
            // in pairs with x negated, for example (-31.44, 24.728) and (31.44, 24.728).
            Tree.Curve("own13043", "own13048", new Vector2(-31.44f, 24.728f));
            Tree.Curve("own13044", "own13049", new Vector2(-5.608f, -39.605f));
            Tree.Curve("own13045", "own13050", new Vector2(-37.016f, 15.159f));
            Tree.Curve("own13046", "own13051", new Vector2(5.608f, -39.605f));
            Tree.Curve("own13047", "own13052", new Vector2(31.44f, 24.728f));
            Tree.Curve("own13048", "own13053", new Vector2(-17.575f, -35.932f));
            Tree.Curve("own13049", "own13054", new Vector2(39.906f, 2.739f));
            Tree.Curve("own13050", "own13055", new Vector2(22.278f, 33.222f));
            Tree.Curve("own13051", "own13056", new Vector2(-39.906f, 2.739f));
            Tree.Curve("own13052", "own13057", new Vector2(17.575f, -35.932f));
            // These three links have length 30; for (29.877, 2.716), 892.6 + 7.4 = 900. They start
            // on own13082, own13084 and own13086, whose incoming links are added only in the next
            // block, so the calls here are not in chain order.
            Tree.Curve("own13082", "own13094", new Vector2(29.877f, 2.716f));
            Tree.Curve("own13084", "own13096", new Vector2(-17.386f, 24.449f));
            Tree.Curve("own13086", "own13098", new Vector2(-12.537f, -27.255f));
            Tree.Curve("own13070", "own13082", new Vector2(-5.367f, 29.516f));
            Tree.Curve("own13072", "own13084", new Vector2(-22.891f, -19.39f));
            Tree.Curve("own13074", "own13086", new Vector2(28.209f, -10.209f));
            // own13082, own13084 and own13086 each start a second link. All three vectors have
            // length 30 and sit 120 degrees apart: (30, 0), (-15.031, 25.963) and (-15.031,
            // -25.963).
            Tree.Curve("own13082", "own13142", new Vector2(30f, 0f));
            Tree.Curve("own13084", "own13144", new Vector2(-15.031f, 25.963f));
            Tree.Curve("own13086", "own13146", new Vector2(-15.031f, -25.963f));
            // Three chains own13178 to own13190 to own13202 to own13214, and so on in steps of 12.
            // Each set of three runs one leg per chain, and each chain then ends on a c3_ node
            // further down.
            Tree.Curve("own13178", "own13190", new Vector2(-47.397f, 7.584f));
            Tree.Curve("own13180", "own13192", new Vector2(17.041f, -44.873f));
            Tree.Curve("own13182", "own13194", new Vector2(30.261f, 37.259f));
            Tree.Curve("own13190", "own13202", new Vector2(-32.506f, -26.596f));
            Tree.Curve("own13192", "own13204", new Vector2(39.314f, -14.78f));
            Tree.Curve("own13194", "own13206", new Vector2(-6.809f, 41.444f));
            Tree.Curve("own13202", "own13214", new Vector2(55.437f, -7.92f));
            Tree.Curve("own13204", "own13216", new Vector2(-20.843f, 51.976f));
            Tree.Curve("own13206", "own13218", new Vector2(-34.563f, -44.061f));
            // These links start at c3_2_2, c3_4_2 and c3_0_2 and end at own13226, own13228 and
            // own13230. The next three calls also end at those same three nodes, coming from the
            // ends of the chains above.
            Tree.Curve("c3_2_2", "own13226", new Vector2(11.944f, -13.466f));
            Tree.Curve("c3_4_2", "own13228", new Vector2(5.692f, 17.076f));
            Tree.Curve("c3_0_2", "own13230", new Vector2(-17.641f, -3.575f));
            Tree.Curve("own13214", "own13226", new Vector2(13.72f, -8.232f));
            Tree.Curve("own13216", "own13228", new Vector2(0.274f, 15.998f));
            Tree.Curve("own13218", "own13230", new Vector2(-13.987f, -7.77f));
            // The g*_r_4 ids start the own13178, own13180 and own13182 chains. (49.788, -4.601)
            // has length 50, since 2478.8 + 21.2 = 2500. Each g id links out a second time in the
            // mirrored block below.
            Tree.Curve("g2_r_4", "own13178", new Vector2(49.788f, -4.601f));
            Tree.Curve("g4_r_4", "own13180", new Vector2(-21.051f, 45.353f));
            Tree.Curve("g0_r_4", "own13182", new Vector2(-28.764f, -40.898f));
            // A three-link, two-step set of chains: own13166 to own13238 to own13250, and the same
            // for own13168 and own13170.
            Tree.Curve("own13166", "own13238", new Vector2(-16.8f, 22.4f));
            Tree.Curve("own13168", "own13240", new Vector2(-10.928f, -25.779f));
            Tree.Curve("own13170", "own13242", new Vector2(27.797f, 3.369f));
            Tree.Curve("own13238", "own13250", new Vector2(-11.094f, -16.641f));
            Tree.Curve("own13240", "own13252", new Vector2(19.952f, -1.386f));
            Tree.Curve("own13242", "own13254", new Vector2(-8.834f, 17.943f));
            // This half repeats the own13082 to own13260 layout with x negated or with entries
            // swapped. For example, (17.386, 24.449) here mirrors (-17.386, 24.449) used from
            // own13084.
            Tree.Curve("own13088", "own13100", new Vector2(17.386f, 24.449f));
            Tree.Curve("own13090", "own13102", new Vector2(-29.877f, 2.716f));
            Tree.Curve("own13092", "own13104", new Vector2(12.537f, -27.255f));
            Tree.Curve("own13076", "own13088", new Vector2(22.891f, -19.39f));
            Tree.Curve("own13078", "own13090", new Vector2(5.367f, 29.516f));
            Tree.Curve("own13080", "own13092", new Vector2(-28.209f, -10.209f));
            Tree.Curve("own13088", "own13148", new Vector2(15.031f, 25.963f));
            Tree.Curve("own13090", "own13150", new Vector2(-30f, -0f));
            Tree.Curve("own13092", "own13152", new Vector2(15.031f, -25.963f));
            Tree.Curve("own13184", "own13196", new Vector2(-17.041f, -44.873f));
            Tree.Curve("own13186", "own13198", new Vector2(47.397f, 7.584f));
            Tree.Curve("own13188", "own13200", new Vector2(-30.261f, 37.259f));
            Tree.Curve("own13196", "own13208", new Vector2(-39.314f, -14.78f));
            Tree.Curve("own13198", "own13210", new Vector2(32.506f, -26.596f));
            Tree.Curve("own13200", "own13212", new Vector2(6.809f, 41.444f));
            Tree.Curve("own13208", "own13220", new Vector2(20.843f, 51.976f));
            Tree.Curve("own13210", "own13222", new Vector2(-55.437f, -7.92f));
            Tree.Curve("own13212", "own13224", new Vector2(34.563f, -44.061f));
            Tree.Curve("c3_1_8", "own13232", new Vector2(-5.692f, 17.076f));
            Tree.Curve("c3_3_8", "own13234", new Vector2(-11.944f, -13.466f));
            Tree.Curve("c3_5_8", "own13236", new Vector2(17.641f, -3.575f));
            Tree.Curve("own13220", "own13232", new Vector2(-0.274f, 15.998f));
            Tree.Curve("own13222", "own13234", new Vector2(-13.72f, -8.232f));
            Tree.Curve("own13224", "own13236", new Vector2(13.987f, -7.77f));
            // These are the second links from g2_r_4, g4_r_4 and g0_r_4. (21.051, 45.353) mirrors
            // (-21.051, 45.353) used from g4_r_4 above.
            Tree.Curve("g2_r_4", "own13184", new Vector2(21.051f, 45.353f));
            Tree.Curve("g4_r_4", "own13186", new Vector2(-49.788f, -4.601f));
            Tree.Curve("g0_r_4", "own13188", new Vector2(28.764f, -40.898f));
            Tree.Curve("own13172", "own13244", new Vector2(10.928f, -25.779f));
            Tree.Curve("own13174", "own13246", new Vector2(16.8f, 22.4f));
            Tree.Curve("own13176", "own13248", new Vector2(-27.797f, 3.369f));
            Tree.Curve("own13244", "own13256", new Vector2(-19.952f, -1.386f));
            Tree.Curve("own13246", "own13258", new Vector2(11.094f, -16.641f));
            Tree.Curve("own13248", "own13260", new Vector2(8.834f, 17.943f));
            // Six starting nodes, own13346 to own13351, each link to the id six higher. Each of
            // the first four then extends one more step. The first step (-29.592, 4.932) has
            // length 30, since 875.7 + 24.3 = 900.
            Tree.Curve("own13346", "own13352", new Vector2(-29.592f, 4.932f));
            Tree.Curve("own13347", "own13353", new Vector2(10.534f, -28.09f));
            Tree.Curve("own13348", "own13354", new Vector2(18.997f, 23.219f));
            Tree.Curve("own13349", "own13355", new Vector2(-18.997f, 23.219f));
            Tree.Curve("own13350", "own13356", new Vector2(-10.534f, -28.09f));
            Tree.Curve("own13351", "own13357", new Vector2(29.592f, 4.932f));
            // Second steps for own13352 to own13355. (2.129, 31.929) has length 32, since 4.5 +
            // 1019.5 = 1024. No calls here continue own13356 or own13357.
            Tree.Curve("own13352", "own13358", new Vector2(2.129f, 31.929f));
            Tree.Curve("own13353", "own13359", new Vector2(-28.692f, -14.169f));
            Tree.Curve("own13354", "own13360", new Vector2(26.626f, -17.75f));
            Tree.Curve("own13355", "own13361", new Vector2(-26.626f, -17.75f));
        }
    }
}
