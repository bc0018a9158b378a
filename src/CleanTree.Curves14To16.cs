/*
 * Calls Tree.Curve with literal arguments only (a source id string, a target id string and a
 * Vector2), split over three private static methods of the partial CleanTree class. Nothing is
 * computed, read or stored here, so the only order these methods set is the sequence of their own
 * calls. Most calls sit in blocks of six consecutive source ids whose targets are often six or
 * twelve ids higher. A block's targets are often the sources of a later block, so ids chain from
 * block to block and sometimes across methods, as own12507 does from Curves14 into Curves15.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Valheim.UI;
using Jotunn.GUI;
using PassiveTree;
using BepInEx.Configuration;

namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Reads no input and returns nothing. Its last calls, own12489..own12494 to
        /// own12507..own12512, are picked up by Curves15, which sends own12507..own12512 on to
        /// own12549..own12554, so the path from own12489 onward continues only in Curves15.
        /// </summary>
        private static void Curves14() {
            // A four-entry block rather than six. own12341 and own12343 differ only in the sign of
            // x (11.121 vs -11.121), and every vector here has length 18, for example √(11.121² +
            // 14.154²) = √(123.68 + 200.34) = √324 = 18.
            Tree.Curve("own12341", "own12347", new Vector2(11.121f, 14.154f));
            Tree.Curve("own12342", "own12348", new Vector2(17.819f, 2.546f));
            Tree.Curve("own12343", "own12349", new Vector2(-11.121f, 14.154f));
            Tree.Curve("own12344", "own12350", new Vector2(-6.597f, -16.747f));
            // Targets are the sources plus six. Entries two and six (own12322, own12326) and three
            // and five (own12323, own12325) differ only in the sign of x, while own12321 and
            // own12324 do not. All six vectors still have length 18, e.g. √(17.307² + 4.945²) ≈
            // √(299.5 + 24.5) = 18.
            Tree.Curve("own12321", "own12327", new Vector2(17.124f, -5.547f));
            Tree.Curve("own12322", "own12328", new Vector2(-12.975f, 12.476f));
            Tree.Curve("own12323", "own12329", new Vector2(-4.483f, -17.433f));
            Tree.Curve("own12324", "own12330", new Vector2(-17.307f, 4.945f));
            Tree.Curve("own12325", "own12331", new Vector2(4.483f, -17.433f));
            Tree.Curve("own12326", "own12332", new Vector2(12.975f, 12.476f));

            // Targets here are sp ids rather than own ids, taken in the digit order 2, 4, 0, 3, 5,
            // 1, the same order later used for the c3_*_5 sources in Curves15. Each vector has
            // length 38, e.g. √(30.34² + 22.879²) ≈ √(920.5 + 523.4) ≈ 38.
            Tree.Curve("own12315", "sp2_6", new Vector2(-30.34f, -22.879f));
            Tree.Curve("own12316", "sp4_6", new Vector2(25.058f, -28.567f));
            Tree.Curve("own12317", "sp0_6", new Vector2(12.416f, 35.914f));
            Tree.Curve("own12318", "sp3_6", new Vector2(37.26f, -7.463f));
            Tree.Curve("own12319", "sp5_6", new Vector2(-12.416f, 35.914f));
            Tree.Curve("own12320", "sp1_6", new Vector2(-25.059f, -28.567f));
            // In this block each of the first three vectors is the previous one turned about 120°,
            // all of length 30: (10.534, 28.09) lies at about 69.4°, (-29.592, -4.932) at about
            // 189.5° and (18.997, -23.219) at about 309.3°. The last three entries repeat these
            // with x negated, pairing entries one and four, two and six, and three and five.
            Tree.Curve("own12363", "own12369", new Vector2(10.534f, 28.09f));
            Tree.Curve("own12364", "own12370", new Vector2(-29.592f, -4.932f));
            Tree.Curve("own12365", "own12371", new Vector2(18.997f, -23.219f));
            Tree.Curve("own12366", "own12372", new Vector2(-10.534f, 28.09f));
            Tree.Curve("own12367", "own12373", new Vector2(-18.997f, -23.219f));
            Tree.Curve("own12368", "own12374", new Vector2(29.592f, -4.932f));
            Tree.Curve("own12357", "own12363", new Vector2(28.622f, -14.311f));
            Tree.Curve("own12358", "own12364", new Vector2(-2.129f, 31.929f));
            Tree.Curve("own12359", "own12365", new Vector2(-26.515f, -17.915f));
            Tree.Curve("own12360", "own12366", new Vector2(-28.622f, -14.311f));
            Tree.Curve("own12361", "own12367", new Vector2(26.515f, -17.915f));
            Tree.Curve("own12362", "own12368", new Vector2(2.129f, 31.929f));
            // Together with the two blocks above, these calls link own12351 → own12357 → own12363
            // → own12369 in reverse order of appearance: the final link is written first and the
            // first link last, so a path is traced by reading the blocks upward. Step lengths are
            // 30 here, √(10.534² + 28.09²) ≈ 30, then 32 for own12357 onward, √(28.622² + 14.311²)
            // ≈ √1024, then 30 again.
            Tree.Curve("own12351", "own12357", new Vector2(-10.534f, -28.09f));
            Tree.Curve("own12352", "own12358", new Vector2(29.592f, 4.932f));
            Tree.Curve("own12353", "own12359", new Vector2(-18.997f, 23.219f));
            Tree.Curve("own12354", "own12360", new Vector2(10.534f, -28.09f));
            Tree.Curve("own12355", "own12361", new Vector2(18.997f, 23.219f));
            Tree.Curve("own12356", "own12362", new Vector2(-29.592f, 4.932f));

            // own12471 is the target of two calls, from own12465 here and from own12459 in the
            // next block, and the same holds for each of own12471..own12476.
            Tree.Curve("own12465", "own12471", new Vector2(-15.205f, -30.411f));
            Tree.Curve("own12466", "own12472", new Vector2(33.924f, 2.278f));
            Tree.Curve("own12467", "own12473", new Vector2(-18.86f, 28.29f));
            Tree.Curve("own12468", "own12474", new Vector2(15.205f, -30.411f));
            Tree.Curve("own12469", "own12475", new Vector2(18.86f, 28.29f));
            Tree.Curve("own12470", "own12476", new Vector2(-33.924f, 2.278f));
            Tree.Curve("own12459", "own12471", new Vector2(7.645f, -33.129f));
            Tree.Curve("own12460", "own12472", new Vector2(24.915f, 23.135f));
            Tree.Curve("own12461", "own12473", new Vector2(-32.524f, 9.91f));
            Tree.Curve("own12462", "own12474", new Vector2(-7.645f, -33.129f));
            Tree.Curve("own12463", "own12475", new Vector2(32.524f, 9.91f));
            Tree.Curve("own12464", "own12476", new Vector2(-24.915f, 23.135f));
            Tree.Curve("own12447", "own12459", new Vector2(13.987f, -7.77f));
            Tree.Curve("own12448", "own12460", new Vector2(-0.311f, 15.997f));
            Tree.Curve("own12449", "own12461", new Vector2(-13.706f, -8.255f));
            Tree.Curve("own12450", "own12462", new Vector2(-13.987f, -7.77f));
            Tree.Curve("own12451", "own12463", new Vector2(13.706f, -8.255f));
            Tree.Curve("own12452", "own12464", new Vector2(0.311f, 15.997f));
            Tree.Curve("own12453", "own12465", new Vector2(-15.742f, -2.862f));
            Tree.Curve("own12454", "own12466", new Vector2(10.424f, -12.138f));
            Tree.Curve("own12455", "own12467", new Vector2(5.318f, 15.09f));
            Tree.Curve("own12456", "own12468", new Vector2(15.742f, -2.862f));
            Tree.Curve("own12457", "own12469", new Vector2(-5.318f, 15.09f));
            Tree.Curve("own12458", "own12470", new Vector2(-10.424f, -12.138f));
            // own12441..own12446 each start two paths: here to the id twelve higher, and in the
            // next block to the id six higher. For own12441 they run own12441 → own12453 →
            // own12465 → own12471 and own12441 → own12447 → own12459 → own12471, so the two
            // branches rejoin. Both first steps have length 36: √(2 × 25.456²) ≈ 36 and √(20.645²
            // + 29.492²) ≈ √1296 = 36; the middle steps have length 16.
            Tree.Curve("own12441", "own12453", new Vector2(25.456f, 25.456f));
            Tree.Curve("own12442", "own12454", new Vector2(-34.79f, 9.256f));
            Tree.Curve("own12443", "own12455", new Vector2(9.256f, -34.79f));
            Tree.Curve("own12444", "own12456", new Vector2(-25.456f, 25.456f));
            Tree.Curve("own12445", "own12457", new Vector2(-9.256f, -34.79f));
            Tree.Curve("own12446", "own12458", new Vector2(34.79f, 9.256f));
            Tree.Curve("own12441", "own12447", new Vector2(-20.645f, 29.492f));
            Tree.Curve("own12442", "own12448", new Vector2(-15.272f, -32.6f));
            Tree.Curve("own12443", "own12449", new Vector2(35.855f, 3.233f));
            Tree.Curve("own12444", "own12450", new Vector2(20.645f, 29.492f));
            Tree.Curve("own12445", "own12451", new Vector2(-35.855f, 3.233f));
            Tree.Curve("own12446", "own12452", new Vector2(15.272f, -32.6f));

            // own12477 starts two branches that rejoin at own12549 in Curves15: own12477 →
            // own12489 → own12507 → own12549 and own12477 → own12537 → own12543 → own12549. The
            // first step here has length 26: √(7.336² + 24.944²) ≈ √(53.8 + 622.2) = 26.
            Tree.Curve("own12477", "own12489", new Vector2(-7.336f, -24.944f));
            Tree.Curve("own12478", "own12490", new Vector2(25.258f, 6.168f));
            Tree.Curve("own12479", "own12491", new Vector2(-17.938f, 18.821f));
            Tree.Curve("own12480", "own12492", new Vector2(7.336f, -24.944f));
            Tree.Curve("own12481", "own12493", new Vector2(17.938f, 18.821f));
            Tree.Curve("own12482", "own12494", new Vector2(-25.258f, 6.168f));
            // Each vector has length 20: (14.142, 14.142) gives √(2 × 200) = 20.
            // own12483..own12488 are also targets of the g*_r_5 calls below and sources of the
            // own12513 block in Curves15.
            Tree.Curve("own12483", "own12495", new Vector2(14.142f, 14.142f));
            Tree.Curve("own12484", "own12496", new Vector2(-19.283f, 5.307f));
            Tree.Curve("own12485", "own12497", new Vector2(5.099f, -19.339f));
            Tree.Curve("own12486", "own12498", new Vector2(-14.142f, 14.142f));
            Tree.Curve("own12487", "own12499", new Vector2(-5.099f, -19.339f));
            Tree.Curve("own12488", "own12500", new Vector2(19.283f, 5.307f));
            // The longest step in this method, with length 48: √(24.186² + 41.461²) ≈ √(585 +
            // 1719) = 48. own12501..own12506 continue to own12531..own12536 in Curves15.
            Tree.Curve("own12495", "own12501", new Vector2(-24.186f, 41.461f));
            Tree.Curve("own12496", "own12502", new Vector2(-23.778f, -41.697f));
            Tree.Curve("own12497", "own12503", new Vector2(47.999f, 0.345f));
            Tree.Curve("own12498", "own12504", new Vector2(24.186f, 41.461f));
            Tree.Curve("own12499", "own12505", new Vector2(-47.999f, 0.345f));
            Tree.Curve("own12500", "own12506", new Vector2(23.778f, -41.697f));
            // Three sources each serve two targets. g3_r_5 reaches own12483 with (17.21, 40.495)
            // and own12486 with (-17.21, 40.495), an x-mirrored pair. For g5_r_5 and g1_r_5, the
            // mirror of each vector belongs to the other source, e.g. g5_r_5 → own12484 with
            // (-43.657, -5.485) against g1_r_5 → own12488 with (43.657, -5.485).
            Tree.Curve("g3_r_5", "own12483", new Vector2(17.21f, 40.495f));
            Tree.Curve("g5_r_5", "own12484", new Vector2(-43.657f, -5.485f));
            Tree.Curve("g1_r_5", "own12485", new Vector2(26.552f, -35.086f));
            Tree.Curve("g3_r_5", "own12486", new Vector2(-17.21f, 40.495f));
            Tree.Curve("g5_r_5", "own12487", new Vector2(-26.552f, -35.086f));
            Tree.Curve("g1_r_5", "own12488", new Vector2(43.657f, -5.485f));
            // Length 22: √(21.91² + 1.992²) ≈ √(480 + 4) = 22. The targets own12507..own12512 are
            // taken further only in Curves15.
            Tree.Curve("own12489", "own12507", new Vector2(21.91f, 1.992f));
            Tree.Curve("own12490", "own12508", new Vector2(-12.616f, 18.023f));
            Tree.Curve("own12491", "own12509", new Vector2(-9.358f, -19.911f));
            Tree.Curve("own12492", "own12510", new Vector2(-21.91f, 1.992f));
            Tree.Curve("own12493", "own12511", new Vector2(9.358f, -19.911f));
            Tree.Curve("own12494", "own12512", new Vector2(12.616f, 18.023f));
        }

        /// <summary>
        /// Continues Curves14's ids (own12483, own12477, own12501, own12507) and adds the c3-linked
        /// own12597..own12614 paths and a separate own12567 chain. Its final four calls start the
        /// own12633 block, whose other two calls open Curves16, so running Curves15 alone leaves
        /// that block with four of its six pairs.
        /// </summary>
        private static void Curves15() {
            // Length 50: √(13.156² + 48.238²) ≈ √(173 + 2327) = 50. The sources own12513..own12518
            // get their incoming pairs from own12483..own12488 further down this method, and
            // own12519..own12524 go on to own12525..own12530.
            Tree.Curve("own12513", "own12519", new Vector2(13.156f, -48.238f));
            Tree.Curve("own12514", "own12520", new Vector2(35.135f, 35.574f));
            Tree.Curve("own12515", "own12521", new Vector2(-48.348f, 12.746f));
            Tree.Curve("own12516", "own12522", new Vector2(-13.156f, -48.238f));
            Tree.Curve("own12517", "own12523", new Vector2(48.348f, 12.746f));
            Tree.Curve("own12518", "own12524", new Vector2(-35.135f, 35.574f));
            Tree.Curve("own12519", "own12525", new Vector2(-37.768f, -4.196f));
            Tree.Curve("own12520", "own12526", new Vector2(22.599f, -30.55f));
            Tree.Curve("own12521", "own12527", new Vector2(15.121f, 34.862f));
            Tree.Curve("own12522", "own12528", new Vector2(37.768f, -4.196f));
            Tree.Curve("own12523", "own12529", new Vector2(-15.121f, 34.862f));
            Tree.Curve("own12524", "own12530", new Vector2(-22.599f, -30.55f));
            Tree.Curve("own12483", "own12513", new Vector2(19.403f, 4.851f));
            Tree.Curve("own12484", "own12514", new Vector2(-13.896f, 14.384f));
            Tree.Curve("own12485", "own12515", new Vector2(-5.591f, -19.203f));
            Tree.Curve("own12486", "own12516", new Vector2(-19.403f, 4.851f));
            Tree.Curve("own12487", "own12517", new Vector2(5.591f, -19.203f));
            Tree.Curve("own12488", "own12518", new Vector2(13.896f, 14.384f));
            // Length 20: √(19.918² + 1.811²) ≈ √(396.7 + 3.3) = 20.
            Tree.Curve("own12501", "own12531", new Vector2(-19.918f, -1.811f));
            Tree.Curve("own12502", "own12532", new Vector2(11.59f, -16.299f));
            Tree.Curve("own12503", "own12533", new Vector2(8.358f, 18.17f));
            Tree.Curve("own12504", "own12534", new Vector2(19.918f, -1.811f));
            Tree.Curve("own12505", "own12535", new Vector2(-8.358f, 18.17f));
            Tree.Curve("own12506", "own12536", new Vector2(-11.59f, -16.299f));
            // Sources own12477..own12482 also lead to own12489..own12494 in Curves14. Here each
            // takes the vector that the entry three places on, wrapping round, used there:
            // own12477 gets own12480's (7.336, -24.944) and own12480 gets own12477's (-7.336,
            // -24.944). These vectors are therefore the Curves14 row shifted by three positions.
            Tree.Curve("own12477", "own12537", new Vector2(7.336f, -24.944f));
            Tree.Curve("own12478", "own12538", new Vector2(17.938f, 18.821f));
            Tree.Curve("own12479", "own12539", new Vector2(-25.258f, 6.168f));
            Tree.Curve("own12480", "own12540", new Vector2(-7.336f, -24.944f));
            Tree.Curve("own12481", "own12541", new Vector2(25.258f, 6.168f));
            Tree.Curve("own12482", "own12542", new Vector2(-17.938f, 18.821f));
            Tree.Curve("own12537", "own12543", new Vector2(-21.91f, 1.992f));
            Tree.Curve("own12538", "own12544", new Vector2(9.194f, -19.987f));
            Tree.Curve("own12539", "own12545", new Vector2(12.75f, 17.929f));
            Tree.Curve("own12540", "own12546", new Vector2(21.91f, 1.992f));
            Tree.Curve("own12541", "own12547", new Vector2(-12.75f, 17.929f));
            Tree.Curve("own12542", "own12548", new Vector2(-9.194f, -19.987f));
            // own12549 is reached twice, from own12543 with (-7.74, 41.281) and from own12507 with
            // (7.74, 41.281), which closes the two branches that start at own12477. own12552
            // receives the same x-mirrored pair from own12546 and own12510.
            Tree.Curve("own12543", "own12549", new Vector2(-7.74f, 41.281f));
            Tree.Curve("own12544", "own12550", new Vector2(-31.816f, -27.418f));
            Tree.Curve("own12545", "own12551", new Vector2(39.606f, -13.978f));
            Tree.Curve("own12546", "own12552", new Vector2(7.74f, 41.281f));
            Tree.Curve("own12547", "own12553", new Vector2(-39.606f, -13.978f));
            Tree.Curve("own12548", "own12554", new Vector2(31.816f, -27.418f));
            Tree.Curve("own12507", "own12549", new Vector2(7.74f, 41.281f));
            Tree.Curve("own12508", "own12550", new Vector2(-39.634f, -13.898f));
            Tree.Curve("own12509", "own12551", new Vector2(31.925f, -27.291f));
            Tree.Curve("own12510", "own12552", new Vector2(-7.74f, 41.281f));
            Tree.Curve("own12511", "own12553", new Vector2(-31.925f, -27.291f));
            Tree.Curve("own12512", "own12554", new Vector2(39.634f, -13.898f));
            // The c3 sources lead to own12597..own12602, with length 76: √(71.073² + 26.918²) ≈
            // √(5051 + 725) = 76. The path then runs own12597 → own12603 → own12609, and own12609
            // is also the target of a c3 call at the end of this group. Each chain therefore ties
            // two c3 ids together, e.g. c3_2_5 → own12597 → own12603 → own12609 ← c3_2_6.
            Tree.Curve("c3_2_5", "own12597", new Vector2(-71.073f, -26.918f));
            Tree.Curve("c3_4_5", "own12598", new Vector2(58.843f, -48.098f));
            Tree.Curve("c3_0_5", "own12599", new Vector2(12.097f, 75.031f));
            Tree.Curve("c3_3_5", "own12600", new Vector2(71.073f, -26.918f));
            Tree.Curve("c3_5_5", "own12601", new Vector2(-12.097f, 75.031f));
            Tree.Curve("c3_1_5", "own12602", new Vector2(-58.844f, -48.098f));
            Tree.Curve("own12597", "own12603", new Vector2(-17.6f, -38.134f));
            Tree.Curve("own12598", "own12604", new Vector2(41.825f, 3.829f));
            Tree.Curve("own12599", "own12605", new Vector2(-24.105f, 34.394f));
            Tree.Curve("own12600", "own12606", new Vector2(17.6f, -38.134f));
            Tree.Curve("own12601", "own12607", new Vector2(24.105f, 34.394f));
            Tree.Curve("own12602", "own12608", new Vector2(-41.825f, 3.829f));
            Tree.Curve("own12603", "own12609", new Vector2(13.453f, -37.67f));
            Tree.Curve("own12604", "own12610", new Vector2(25.765f, 30.596f));
            Tree.Curve("own12605", "own12611", new Vector2(-39.38f, 7.013f));
            Tree.Curve("own12606", "own12612", new Vector2(-13.453f, -37.67f));
            Tree.Curve("own12607", "own12613", new Vector2(39.38f, 7.013f));
            Tree.Curve("own12608", "own12614", new Vector2(-25.765f, 30.596f));
            // Unlike the _5 suffix used for all six sources above, these calls use _6 for the
            // first three sources (c3_2_6, c3_4_6, c3_0_6) and _4 for the last three (c3_3_4,
            // c3_5_4, c3_1_4). The vectors again have length 76, e.g. √(51.244² + 56.125²) ≈
            // √(2626 + 3150) = 76.
            Tree.Curve("c3_2_6", "own12609", new Vector2(51.244f, -56.125f));
            Tree.Curve("c3_4_6", "own12610", new Vector2(23.207f, 72.37f));
            Tree.Curve("c3_0_6", "own12611", new Vector2(-74.268f, -16.132f));
            Tree.Curve("c3_3_4", "own12612", new Vector2(-51.244f, -56.125f));
            Tree.Curve("c3_5_4", "own12613", new Vector2(74.268f, -16.132f));
            Tree.Curve("c3_1_4", "own12614", new Vector2(-23.207f, 72.37f));

            // A chain of four stages, own12567 → own12573 → own12579 → own12585 → own12591, and
            // likewise for the other five starts. Step lengths change: 18 here, √(2 × 12.728²) ≈
            // 18; then 8, e.g. √(2.872² + 7.467²) ≈ √64; then 8 again; then 16, √(3.881² +
            // 15.522²) ≈ √256.
            Tree.Curve("own12567", "own12573", new Vector2(-12.728f, -12.728f));
            Tree.Curve("own12568", "own12574", new Vector2(17.355f, -4.777f));
            Tree.Curve("own12569", "own12575", new Vector2(-4.589f, 17.405f));
            Tree.Curve("own12570", "own12576", new Vector2(12.728f, -12.728f));
            Tree.Curve("own12571", "own12577", new Vector2(4.589f, 17.405f));
            Tree.Curve("own12572", "own12578", new Vector2(-17.355f, -4.777f));
            Tree.Curve("own12573", "own12579", new Vector2(-2.872f, -7.467f));
            Tree.Curve("own12574", "own12580", new Vector2(7.9f, 1.259f));
            Tree.Curve("own12575", "own12581", new Vector2(-5.053f, 6.202f));
            Tree.Curve("own12576", "own12582", new Vector2(2.872f, -7.467f));
            Tree.Curve("own12577", "own12583", new Vector2(5.053f, 6.202f));
            Tree.Curve("own12578", "own12584", new Vector2(-7.9f, 1.259f));
            Tree.Curve("own12579", "own12585", new Vector2(0.614f, -7.976f));
            Tree.Curve("own12580", "own12586", new Vector2(6.58f, 4.55f));
            Tree.Curve("own12581", "own12587", new Vector2(-7.216f, 3.454f));
            Tree.Curve("own12582", "own12588", new Vector2(-0.614f, -7.976f));
            Tree.Curve("own12583", "own12589", new Vector2(7.216f, 3.454f));
            Tree.Curve("own12584", "own12590", new Vector2(-6.58f, 4.55f));
            Tree.Curve("own12585", "own12591", new Vector2(3.881f, -15.522f));
            Tree.Curve("own12586", "own12592", new Vector2(11.506f, 11.118f));
            Tree.Curve("own12587", "own12593", new Vector2(-15.384f, 4.396f));
            Tree.Curve("own12588", "own12594", new Vector2(-3.881f, -15.522f));
            Tree.Curve("own12589", "own12595", new Vector2(15.384f, 4.396f));
            Tree.Curve("own12590", "own12596", new Vector2(-11.506f, 11.118f));

            // The first four calls of the own12633..own12638 block; own12637 and own12638 follow
            // at the start of Curves16. Length 22: √(19.231² + 10.684²) ≈ √(369.8 + 114.2) = 22.
            Tree.Curve("own12633", "own12639", new Vector2(19.231f, -10.684f));
            Tree.Curve("own12634", "own12640", new Vector2(-0.431f, 21.996f));
            Tree.Curve("own12635", "own12641", new Vector2(-18.94f, -11.192f));
            Tree.Curve("own12636", "own12642", new Vector2(-19.231f, -10.684f));
        }

        /// <summary>
        /// Completes the own12633 block and adds the own12615 chain that ends in it. It then adds
        /// the own12657..own12698 and own12713..own12736 chains, a single own12706..own12711 path,
        /// and the first three own12737 pairs.
        /// </summary>
        private static void Curves16() {
            Tree.Curve("own12637", "own12643", new Vector2(18.94f, -11.192f));
            Tree.Curve("own12638", "own12644", new Vector2(0.431f, 21.996f));
            // With the own12597 call further down, this makes own12597 → own12615 → own12621 →
            // own12627 → own12633 → own12639. Since own12597 → own12603 → own12609 runs in
            // Curves15 and own12609 → own12639 is added below, own12639 is reached by two routes
            // from own12597.
            Tree.Curve("own12615", "own12621", new Vector2(-18.305f, -12.203f));
            Tree.Curve("own12616", "own12622", new Vector2(19.718f, -9.757f));
            Tree.Curve("own12617", "own12623", new Vector2(-1.423f, 21.954f));
            Tree.Curve("own12618", "own12624", new Vector2(18.305f, -12.203f));
            Tree.Curve("own12619", "own12625", new Vector2(1.423f, 21.954f));
            Tree.Curve("own12620", "own12626", new Vector2(-19.718f, -9.757f));
            Tree.Curve("own12621", "own12627", new Vector2(-5.06f, -15.179f));
            Tree.Curve("own12622", "own12628", new Vector2(15.676f, 3.203f));
            Tree.Curve("own12623", "own12629", new Vector2(-10.619f, 11.968f));
            Tree.Curve("own12624", "own12630", new Vector2(5.06f, -15.179f));
            Tree.Curve("own12625", "own12631", new Vector2(10.619f, 11.968f));
            Tree.Curve("own12626", "own12632", new Vector2(-15.676f, 3.203f));
            Tree.Curve("own12627", "own12633", new Vector2(3.471f, -15.619f));
            Tree.Curve("own12628", "own12634", new Vector2(11.737f, 10.874f));
            Tree.Curve("own12629", "own12635", new Vector2(-15.296f, 4.693f));
            Tree.Curve("own12630", "own12636", new Vector2(-3.471f, -15.619f));
            Tree.Curve("own12631", "own12637", new Vector2(15.296f, 4.693f));
            Tree.Curve("own12632", "own12638", new Vector2(-11.737f, 10.874f));
            // Both incoming vectors at own12639 have length 22: (22, 0) here and (19.231, -10.684)
            // from own12633. The -0f in the own12612 call compares equal to 0f.
            Tree.Curve("own12609", "own12639", new Vector2(22f, 0f));
            Tree.Curve("own12610", "own12640", new Vector2(-10.936f, 19.089f));
            Tree.Curve("own12611", "own12641", new Vector2(-10.936f, -19.089f));
            Tree.Curve("own12612", "own12642", new Vector2(-22f, -0f));
            Tree.Curve("own12613", "own12643", new Vector2(10.936f, -19.089f));
            Tree.Curve("own12614", "own12644", new Vector2(10.936f, 19.089f));
            Tree.Curve("own12597", "own12615", new Vector2(-21.645f, 3.935f));
            Tree.Curve("own12598", "own12616", new Vector2(7.312f, -20.749f));
            Tree.Curve("own12599", "own12617", new Vector2(14.334f, 16.69f));
            Tree.Curve("own12600", "own12618", new Vector2(21.645f, 3.935f));
            Tree.Curve("own12601", "own12619", new Vector2(-14.334f, 16.69f));
            Tree.Curve("own12602", "own12620", new Vector2(-7.312f, -20.749f));

            // Length 78: √(41.876² + 65.806²) ≈ √(1753.6 + 4330.4) = √6084 = 78.
            // own12687..own12692 continue to own12693..own12698 with length 50, e.g. √(26.5² +
            // 42.4²) = √2500.
            Tree.Curve("own12681", "own12687", new Vector2(41.876f, -65.806f));
            Tree.Curve("own12682", "own12688", new Vector2(36.08f, 69.154f));
            Tree.Curve("own12683", "own12689", new Vector2(-77.942f, -2.998f));
            Tree.Curve("own12684", "own12690", new Vector2(-41.876f, -65.806f));
            Tree.Curve("own12685", "own12691", new Vector2(77.942f, -2.998f));
            Tree.Curve("own12686", "own12692", new Vector2(-36.08f, 69.154f));
            Tree.Curve("own12687", "own12693", new Vector2(26.5f, 42.4f));
            Tree.Curve("own12688", "own12694", new Vector2(-49.975f, 1.595f));
            Tree.Curve("own12689", "own12695", new Vector2(23.419f, -44.176f));
            Tree.Curve("own12690", "own12696", new Vector2(-26.5f, 42.4f));
            Tree.Curve("own12691", "own12697", new Vector2(-23.419f, -44.176f));
            Tree.Curve("own12692", "own12698", new Vector2(49.975f, 1.595f));
            // Builds the chain own12657 → own12663 → own12669 → own12675 → own12681 → own12687 →
            // own12693, whose last two links appear in the block above. The first step has length
            // 24: √(15.804² + 18.062²) ≈ √576.
            Tree.Curve("own12657", "own12663", new Vector2(15.804f, 18.062f));
            Tree.Curve("own12658", "own12664", new Vector2(-23.525f, 4.75f));
            Tree.Curve("own12659", "own12665", new Vector2(7.657f, -22.746f));
            Tree.Curve("own12660", "own12666", new Vector2(-15.804f, 18.062f));
            Tree.Curve("own12661", "own12667", new Vector2(-7.657f, -22.746f));
            Tree.Curve("own12662", "own12668", new Vector2(23.525f, 4.75f));
            Tree.Curve("own12663", "own12669", new Vector2(-7.761f, 31.045f));
            Tree.Curve("own12664", "own12670", new Vector2(-23.012f, -22.236f));
            Tree.Curve("own12665", "own12671", new Vector2(30.769f, -8.791f));
            Tree.Curve("own12666", "own12672", new Vector2(7.761f, 31.045f));
            Tree.Curve("own12667", "own12673", new Vector2(-30.769f, -8.791f));
            Tree.Curve("own12668", "own12674", new Vector2(23.012f, -22.236f));
            Tree.Curve("own12669", "own12675", new Vector2(-24.903f, 7.471f));
            Tree.Curve("own12670", "own12676", new Vector2(5.955f, -25.309f));
            Tree.Curve("own12671", "own12677", new Vector2(18.875f, 17.881f));
            Tree.Curve("own12672", "own12678", new Vector2(24.903f, 7.471f));
            Tree.Curve("own12673", "own12679", new Vector2(-18.875f, 17.881f));
            Tree.Curve("own12674", "own12680", new Vector2(-5.955f, -25.309f));
            Tree.Curve("own12675", "own12681", new Vector2(-25.259f, -19.646f));
            Tree.Curve("own12676", "own12682", new Vector2(29.75f, -11.788f));
            Tree.Curve("own12677", "own12683", new Vector2(-4.525f, 31.678f));
            Tree.Curve("own12678", "own12684", new Vector2(25.259f, -19.646f));
            Tree.Curve("own12679", "own12685", new Vector2(4.525f, 31.678f));
            Tree.Curve("own12680", "own12686", new Vector2(-29.75f, -11.788f));

            // A single path, not a block of six. Each call reuses the vector of one link in the
            // own12660 chain, in order: own12660 → own12666, own12666 → own12672, own12672 →
            // own12678, own12678 → own12684 and own12684 → own12690. own12706..own12711 thus
            // repeat the shape of that chain from a different start.
            Tree.Curve("own12706", "own12707", new Vector2(-15.804f, 18.062f));
            Tree.Curve("own12707", "own12708", new Vector2(7.761f, 31.045f));
            Tree.Curve("own12708", "own12709", new Vector2(24.903f, 7.471f));
            Tree.Curve("own12709", "own12710", new Vector2(25.259f, -19.646f));
            Tree.Curve("own12710", "own12711", new Vector2(-41.876f, -65.806f));
            // Builds the chain own12651 → own12713 → own12719 → own12725 → own12731 with step
            // lengths 18, 16, 14 and 16: √(9.54² + 15.264²) ≈ √324, √(12.8² + 9.6²) = 16,
            // √(13.931² + 1.393²) ≈ √196 and √(13.568² + 8.48²) ≈ √256.
            Tree.Curve("own12651", "own12713", new Vector2(9.54f, 15.264f));
            Tree.Curve("own12652", "own12714", new Vector2(-17.991f, 0.574f));
            Tree.Curve("own12653", "own12715", new Vector2(8.431f, -15.904f));
            Tree.Curve("own12654", "own12716", new Vector2(-9.54f, 15.264f));
            Tree.Curve("own12655", "own12717", new Vector2(-8.431f, -15.904f));
            Tree.Curve("own12656", "own12718", new Vector2(17.991f, 0.574f));
            Tree.Curve("own12713", "own12719", new Vector2(12.8f, 9.6f));
            Tree.Curve("own12714", "own12720", new Vector2(-14.673f, 6.38f));
            Tree.Curve("own12715", "own12721", new Vector2(1.906f, -15.886f));
            Tree.Curve("own12716", "own12722", new Vector2(-12.8f, 9.6f));
            Tree.Curve("own12717", "own12723", new Vector2(-1.906f, -15.886f));
            Tree.Curve("own12718", "own12724", new Vector2(14.673f, 6.38f));
            Tree.Curve("own12719", "own12725", new Vector2(13.931f, 1.393f));
            Tree.Curve("own12720", "own12726", new Vector2(-8.243f, 11.316f));
            Tree.Curve("own12721", "own12727", new Vector2(-5.751f, -12.764f));
            Tree.Curve("own12722", "own12728", new Vector2(-13.931f, 1.393f));
            Tree.Curve("own12723", "own12729", new Vector2(5.751f, -12.764f));
            Tree.Curve("own12724", "own12730", new Vector2(8.243f, 11.316f));
            Tree.Curve("own12725", "own12731", new Vector2(13.568f, -8.48f));
            Tree.Curve("own12726", "own12732", new Vector2(0.505f, 15.992f));
            Tree.Curve("own12727", "own12733", new Vector2(-14.066f, -7.626f));
            Tree.Curve("own12728", "own12734", new Vector2(-13.568f, -8.48f));
            Tree.Curve("own12729", "own12735", new Vector2(14.066f, -7.626f));
            Tree.Curve("own12730", "own12736", new Vector2(-0.505f, 15.992f));
            // Same directions as the own12713 → own12719 row, scaled by 22/16 = 1.375: 12.8 ×
            // 1.375 = 17.6 and 9.6 × 1.375 = 13.2. Likewise (-14.673, 6.38) × 1.375 ≈ (-20.176,
            // 8.772) and (1.906, -15.886) × 1.375 ≈ (2.621, -21.843).
            Tree.Curve("own12737", "own12743", new Vector2(17.6f, 13.2f));
            Tree.Curve("own12738", "own12744", new Vector2(-20.176f, 8.772f));
            Tree.Curve("own12739", "own12745", new Vector2(2.621f, -21.843f));
        }
    }
}
