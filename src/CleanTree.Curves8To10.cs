/*
 * Registers a fixed set of links by calling Tree.Curve once for each pair of string ids, passing
 * one UnityEngine.Vector2 literal per call. Curves8, Curves9 and Curves10 hold no state, compute
 * nothing and return nothing, so all of the content is in the literals. Because the methods are
 * private, only code inside CleanTree can call them. The ids follow numeric patterns: chains where
 * each step adds 6 or 12 to the id, rings of ids that close on themselves, and runs of six calls
 * whose vectors are mirror images or 120-degree turns of one another. One six-call run begins at
 * the end of Curves9 and finishes at the start of Curves10.
 */
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Every statement is a Tree.Curve call with two ids and one vector, and no result is read
        /// or checked. Whatever Tree.Curve does with an id seen before therefore decides the
        /// outcome, and many ids here do recur. For example, own11132 is the first id of two calls,
        /// one with own11156 and one with own11138, and own11217 appears in three calls.
        /// </summary>
        private static void Curves8()
        {
            // Three parallel chains, each step adding 12 to the id: own11067 to own11079 to
            // own11091 to own11103, and the same from own11069 and own11071. The calls interleave
            // the chains one step at a time. The last step's vectors are about 10 long, for
            // example (-2.48, -9.688), while the first step's are about 20 long.
            Tree.Curve("own11067", "own11079", new UnityEngine.Vector2(-3.949f, -19.606f));
            Tree.Curve("own11069", "own11081", new UnityEngine.Vector2(18.959f, 6.367f));
            Tree.Curve("own11071", "own11083", new UnityEngine.Vector2(-14.964f, 13.27f));
            Tree.Curve("own11079", "own11091", new UnityEngine.Vector2(-28.185f, -19.016f));
            Tree.Curve("own11081", "own11093", new UnityEngine.Vector2(30.545f, -14.933f));
            Tree.Curve("own11083", "own11095", new UnityEngine.Vector2(-2.374f, 33.917f));
            Tree.Curve("own11091", "own11103", new UnityEngine.Vector2(-2.48f, -9.688f));
            Tree.Curve("own11093", "own11105", new UnityEngine.Vector2(9.644f, 2.644f));
            Tree.Curve("own11095", "own11107", new UnityEngine.Vector2(-7.11f, 7.032f));
            // Each of own11132 to own11137 links to one of own11156, own11157 or own11158, so
            // every target is named twice. For example, own11132 and own11135 both reach own11156.
            // All six vectors are 28 long: 6.849² + 27.15² = 46.9 + 737.1 = 784, which is 28².
            Tree.Curve("own11132", "own11156", new UnityEngine.Vector2(6.849f, 27.15f));
            Tree.Curve("own11133", "own11157", new UnityEngine.Vector2(-26.95f, -7.595f));
            Tree.Curve("own11134", "own11158", new UnityEngine.Vector2(20.042f, -19.553f));
            Tree.Curve("own11135", "own11156", new UnityEngine.Vector2(27.445f, -5.547f));
            Tree.Curve("own11136", "own11157", new UnityEngine.Vector2(-8.767f, 26.592f));
            Tree.Curve("own11137", "own11158", new UnityEngine.Vector2(-18.602f, -20.927f));
            // Each of own11132 to own11137 then steps +6 to own11138 to own11143. The next six
            // calls step +6 again to own11144 to own11149, giving six chains of two links each.
            Tree.Curve("own11132", "own11138", new UnityEngine.Vector2(-8.783f, 22.335f));
            Tree.Curve("own11133", "own11139", new UnityEngine.Vector2(-14.993f, -18.741f));
            Tree.Curve("own11134", "own11140", new UnityEngine.Vector2(23.744f, -3.499f));
            Tree.Curve("own11135", "own11141", new UnityEngine.Vector2(17.471f, -16.455f));
            Tree.Curve("own11136", "own11142", new UnityEngine.Vector2(5.486f, 23.365f));
            Tree.Curve("own11137", "own11143", new UnityEngine.Vector2(-22.982f, -6.915f));
            // In this run the vectors pair as mirror images, with the sign of x flipped and y
            // kept. (-26.682, 8.49) for own11138 matches (26.682, 8.49) for own11142, and (6.074,
            // -27.333) matches (-6.074, -27.333). The same pairing (first with fourth, second with
            // sixth, third with fifth) recurs in most six-call runs of this file.
            Tree.Curve("own11138", "own11144", new UnityEngine.Vector2(-26.682f, 8.49f));
            Tree.Curve("own11139", "own11145", new UnityEngine.Vector2(6.074f, -27.333f));
            Tree.Curve("own11140", "own11146", new UnityEngine.Vector2(20.691f, 18.865f));
            Tree.Curve("own11141", "own11147", new UnityEngine.Vector2(-6.074f, -27.333f));
            Tree.Curve("own11142", "own11148", new UnityEngine.Vector2(26.682f, 8.49f));
            Tree.Curve("own11143", "own11149", new UnityEngine.Vector2(-20.691f, 18.865f));
            // These three calls join the chain ends own11144 to own11146 to own11147 to own11149,
            // so each of the last three ids is reached twice. All three vectors are 30 long
            // (25.899² + 15.141² ≈ 900) and spaced about 120 degrees apart, with (0, 30) pointing
            // straight along y.
            Tree.Curve("own11144", "own11147", new UnityEngine.Vector2(-25.899f, -15.141f));
            Tree.Curve("own11145", "own11148", new UnityEngine.Vector2(25.899f, -15.141f));
            Tree.Curve("own11146", "own11149", new UnityEngine.Vector2(0f, 30f));
            // These six calls form one closed ring of six ids. Following the pairs gives own11216,
            // own11218, own11219, own11220, own11217, own11221 and back to own11216, and within
            // these six calls each id appears exactly twice.
            Tree.Curve("own11219", "own11220", new UnityEngine.Vector2(-10.073f, -26.126f));
            Tree.Curve("own11217", "own11220", new UnityEngine.Vector2(-25.998f, -0.289f));
            Tree.Curve("own11216", "own11221", new UnityEngine.Vector2(10.419f, 28.132f));
            Tree.Curve("own11216", "own11218", new UnityEngine.Vector2(31.671f, 4.575f));
            Tree.Curve("own11218", "own11219", new UnityEngine.Vector2(17.44f, -26.83f));
            Tree.Curve("own11217", "own11221", new UnityEngine.Vector2(-18.6f, 26.039f));
            // From that ring, own11219 branches to own11224 and own11217 to own11227. The
            // following six calls then step each of own11224 to own11229 up by 6, to own11230 to
            // own11235.
            Tree.Curve("own11219", "own11224", new UnityEngine.Vector2(-28.993f, 7.707f));
            Tree.Curve("own11217", "own11227", new UnityEngine.Vector2(5.941f, -29.406f));
            Tree.Curve("own11224", "own11230", new UnityEngine.Vector2(-10.486f, -12.085f));
            Tree.Curve("own11225", "own11231", new UnityEngine.Vector2(15.71f, -3.035f));
            Tree.Curve("own11226", "own11232", new UnityEngine.Vector2(-5.166f, 15.143f));
            Tree.Curve("own11227", "own11233", new UnityEngine.Vector2(-13.02f, -9.3f));
            Tree.Curve("own11228", "own11234", new UnityEngine.Vector2(14.527f, -6.705f));
            Tree.Curve("own11229", "own11235", new UnityEngine.Vector2(-1.482f, 15.931f));
            // Four calls close a four-id loop: own11248, own11250, own11251, own11249 and back to
            // own11248. (-24.042, 24.042) has equal magnitude in both components, so it points at
            // 45 degrees.
            Tree.Curve("own11248", "own11250", new UnityEngine.Vector2(23.735f, 24.344f));
            Tree.Curve("own11248", "own11249", new UnityEngine.Vector2(-24.042f, 24.042f));
            Tree.Curve("own11249", "own11251", new UnityEngine.Vector2(-22.389f, -25.588f));
            Tree.Curve("own11250", "own11251", new UnityEngine.Vector2(24.083f, -26.759f));
            // Six calls close a ring of six ids: own11256, own11258, own11261, own11260, own11259,
            // own11257 and back to own11256. The first two vectors are one turned 90 degrees
            // anticlockwise into the other: (31.869, 2.897) becomes (-2.897, 31.869).
            Tree.Curve("own11260", "own11261", new UnityEngine.Vector2(31.869f, 2.897f));
            Tree.Curve("own11259", "own11260", new UnityEngine.Vector2(-2.897f, 31.869f));
            Tree.Curve("own11257", "own11259", new UnityEngine.Vector2(-20.156f, 19.436f));
            Tree.Curve("own11258", "own11261", new UnityEngine.Vector2(23.681f, -18.418f));
            Tree.Curve("own11256", "own11258", new UnityEngine.Vector2(23.881f, 2.388f));
            Tree.Curve("own11256", "own11257", new UnityEngine.Vector2(-1.452f, 23.956f));
            // This block of 23 calls ties own11306 to own11319 and own11291 to own11294 to the
            // earlier ids own11222, own11225, own11228, own11262, and to g4_r_1. The next block of
            // 23 calls repeats it call for call and in the same order. In that block, ids from
            // own11291 to own11319 are raised by 56, the four earlier ids are raised by 1, g4_r_1
            // becomes g0_r_1, and the two own93xx targets are raised by 2.
            Tree.Curve("own11309", "own11310", new UnityEngine.Vector2(27.685f, 4.185f));
            Tree.Curve("own11312", "own11314", new UnityEngine.Vector2(33.34f, -6.668f));
            Tree.Curve("own11318", "own11319", new UnityEngine.Vector2(-26.215f, -18.351f));
            Tree.Curve("own11262", "own11319", new UnityEngine.Vector2(-18.545f, 26.079f));
            Tree.Curve("own11306", "own11308", new UnityEngine.Vector2(-19.646f, 25.259f));
            Tree.Curve("own11316", "own11318", new UnityEngine.Vector2(-6.734f, -27.178f));
            Tree.Curve("own11315", "own11317", new UnityEngine.Vector2(-14.017f, 19.481f));
            Tree.Curve("own11225", "own11309", new UnityEngine.Vector2(7.707f, -28.993f));
            Tree.Curve("own11311", "own11312", new UnityEngine.Vector2(-9.022f, -32.781f));
            Tree.Curve("own11222", "own11306", new UnityEngine.Vector2(-29.554f, -5.155f));
            Tree.Curve("own11311", "own11313", new UnityEngine.Vector2(-32.985f, 8.246f));
            Tree.Curve("own11262", "own11317", new UnityEngine.Vector2(4.206f, 29.704f));
            Tree.Curve("own11228", "own11307", new UnityEngine.Vector2(22.504f, 19.839f));
            Tree.Curve("own11222", "own11307", new UnityEngine.Vector2(-13.101f, -29.195f));
            Tree.Curve("own11292", "own11293", new UnityEngine.Vector2(6.358f, -29.318f));
            Tree.Curve("own11291", "own11292", new UnityEngine.Vector2(-24.518f, -17.288f));
            // g4_r_1 links here to own9362 and, a few calls later, to own9355. Both vectors are 50
            // long: 8.52² + 49.269² = 72.6 + 2427.4 = 2500, and 47.305² + 16.193² = 2237.8 + 262.2
            // = 2500.
            Tree.Curve("g4_r_1", "own9362", new UnityEngine.Vector2(-8.52f, 49.269f));
            Tree.Curve("own11308", "own11309", new UnityEngine.Vector2(14.445f, 28.554f));
            Tree.Curve("own11313", "own11314", new UnityEngine.Vector2(10.984f, 34.283f));
            Tree.Curve("g4_r_1", "own9355", new UnityEngine.Vector2(-47.305f, -16.193f));
            Tree.Curve("own11293", "own11294", new UnityEngine.Vector2(22.622f, 19.703f));
            Tree.Curve("own11307", "own11310", new UnityEngine.Vector2(13.754f, -22.064f));
            Tree.Curve("own11315", "own11316", new UnityEngine.Vector2(-20.006f, -13.257f));
            // The parallel block begins here. own11309/own11310 becomes own11365/own11366, and
            // own11262/own11319 becomes own11263/own11375, matching the mapping of ids described
            // for the previous block. The vectors are not copied and differ call by call.
            Tree.Curve("own11365", "own11366", new UnityEngine.Vector2(-17.608f, 21.77f));
            Tree.Curve("own11368", "own11370", new UnityEngine.Vector2(-11.133f, 32.126f));
            Tree.Curve("own11374", "own11375", new UnityEngine.Vector2(28.961f, -13.612f));
            Tree.Curve("own11263", "own11375", new UnityEngine.Vector2(-13.373f, -29.072f));
            Tree.Curve("own11362", "own11364", new UnityEngine.Vector2(-11.885f, -29.711f));
            Tree.Curve("own11372", "own11374", new UnityEngine.Vector2(26.923f, 7.692f));
            Tree.Curve("own11371", "own11373", new UnityEngine.Vector2(-9.769f, -21.922f));
            Tree.Curve("own11226", "own11365", new UnityEngine.Vector2(21.213f, 21.213f));
            Tree.Curve("own11367", "own11368", new UnityEngine.Vector2(32.877f, 8.667f));
            Tree.Curve("own11223", "own11362", new UnityEngine.Vector2(19.409f, -22.875f));
            Tree.Curve("own11367", "own11369", new UnityEngine.Vector2(9.179f, -32.738f));
            Tree.Curve("own11263", "own11373", new UnityEngine.Vector2(-27.8f, -11.277f));
            Tree.Curve("own11229", "own11363", new UnityEngine.Vector2(-28.46f, 9.487f));
            Tree.Curve("own11223", "own11363", new UnityEngine.Vector2(31.859f, 2.999f));
            Tree.Curve("own11348", "own11349", new UnityEngine.Vector2(-28.204f, -10.224f));
            Tree.Curve("own11347", "own11348", new UnityEngine.Vector2(-20.571f, 21.837f));
            // g0_r_1 pairs with own9364 and own9357, each two above the own9362 and own9355 used
            // for g4_r_1. Both vectors are again 50 long: 38.365² + 32.064² = 1471.9 + 1028.1 =
            // 2500.
            Tree.Curve("g0_r_1", "own9364", new UnityEngine.Vector2(-38.365f, -32.064f));
            Tree.Curve("own11364", "own11365", new UnityEngine.Vector2(-31.956f, -1.682f));
            Tree.Curve("own11369", "own11370", new UnityEngine.Vector2(-35.166f, -7.703f));
            Tree.Curve("g0_r_1", "own9357", new UnityEngine.Vector2(37.64f, -32.912f));
            Tree.Curve("own11349", "own11350", new UnityEngine.Vector2(22.13f, -20.255f));
            Tree.Curve("own11363", "own11366", new UnityEngine.Vector2(12.31f, 22.901f));
            Tree.Curve("own11371", "own11372", new UnityEngine.Vector2(21.514f, -10.636f));
        }

        /// <summary>
        /// Like Curves8, this method consists only of Tree.Curve calls. Most of them come in runs
        /// of six, where the first id steps by one or two across the run and the second id sits a
        /// fixed distance above the first. In the final run, the last two calls are the opening
        /// statements of Curves10.
        /// </summary>
        private static void Curves9()
        {
            // These six vectors are about 2 long (1.94² + 0.485² ≈ 4), the shortest in the file.
            // The ids step by 2, each second id is 12 above its first, and the run lists own9640,
            // own9642, own9644 before own9634, own9636, own9638. The mirror pairing still holds:
            // (1.94, 0.485) for own9640 matches (-1.94, 0.485) for own9634.
            Tree.Curve("own9640", "own9652", new UnityEngine.Vector2(1.94f, 0.485f));
            Tree.Curve("own9642", "own9654", new UnityEngine.Vector2(-1.377f, 1.45f));
            Tree.Curve("own9644", "own9656", new UnityEngine.Vector2(-0.553f, -1.922f));
            Tree.Curve("own9634", "own9646", new UnityEngine.Vector2(-1.94f, 0.485f));
            Tree.Curve("own9636", "own9648", new UnityEngine.Vector2(0.553f, -1.922f));
            Tree.Curve("own9638", "own9650", new UnityEngine.Vector2(1.377f, 1.45f));
            // The first three vectors of this run are 120-degree turns of one another. Rotating
            // (-7.322, -20.746) by 120 degrees gives x = 0.5·7.322 + 0.866·20.746 ≈ 21.627 and y =
            // -0.866·7.322 + 0.5·20.746 ≈ 4.032, which is the next call's vector. The last three
            // are the first three mirrored in x.
            Tree.Curve("own11470", "own11476", new UnityEngine.Vector2(-7.322f, -20.746f));
            Tree.Curve("own11471", "own11477", new UnityEngine.Vector2(21.627f, 4.032f));
            Tree.Curve("own11472", "own11478", new UnityEngine.Vector2(-14.287f, 16.729f));
            Tree.Curve("own11473", "own11479", new UnityEngine.Vector2(7.322f, -20.746f));
            Tree.Curve("own11474", "own11480", new UnityEngine.Vector2(14.287f, 16.729f));
            Tree.Curve("own11475", "own11481", new UnityEngine.Vector2(-21.627f, 4.032f));
            // Each chain continues in +6 steps, from own11476 to own11481 to own11482 to own11487.
            // The next six calls take it on to own11488 to own11493, the same mirror pairing
            // holding in both runs.
            Tree.Curve("own11476", "own11482", new UnityEngine.Vector2(8.171f, -20.426f));
            Tree.Curve("own11477", "own11483", new UnityEngine.Vector2(13.61f, 17.285f));
            Tree.Curve("own11478", "own11484", new UnityEngine.Vector2(-21.776f, 3.13f));
            Tree.Curve("own11479", "own11485", new UnityEngine.Vector2(-8.171f, -20.426f));
            Tree.Curve("own11480", "own11486", new UnityEngine.Vector2(21.776f, 3.13f));
            Tree.Curve("own11481", "own11487", new UnityEngine.Vector2(-13.61f, 17.285f));
            Tree.Curve("own11482", "own11488", new UnityEngine.Vector2(-26.246f, 21.614f));
            Tree.Curve("own11483", "own11489", new UnityEngine.Vector2(-5.564f, -33.542f));
            Tree.Curve("own11484", "own11490", new UnityEngine.Vector2(31.848f, 11.904f));
            Tree.Curve("own11485", "own11491", new UnityEngine.Vector2(26.246f, 21.614f));
            Tree.Curve("own11486", "own11492", new UnityEngine.Vector2(-31.848f, 11.904f));
            Tree.Curve("own11487", "own11493", new UnityEngine.Vector2(5.564f, -33.542f));
            // These calls tie each start id, own11470 to own11475, straight to the end id of its
            // own chain, own11488 to own11493. Each chain of three links thereby becomes a loop of
            // four ids, for example own11470, own11476, own11482, own11488.
            Tree.Curve("own11470", "own11488", new UnityEngine.Vector2(23.345f, 24.718f));
            Tree.Curve("own11471", "own11489", new UnityEngine.Vector2(-33.087f, 7.826f));
            Tree.Curve("own11472", "own11490", new UnityEngine.Vector2(9.757f, -32.57f));
            Tree.Curve("own11473", "own11491", new UnityEngine.Vector2(-23.345f, 24.718f));
            Tree.Curve("own11474", "own11492", new UnityEngine.Vector2(-9.757f, -32.57f));
            Tree.Curve("own11475", "own11493", new UnityEngine.Vector2(33.087f, 7.826f));
            // Each of own9843 to own9848 is reached twice. Here the source is own9831 to own9836,
            // 12 below; in the next six calls it is own9837 to own9842, 6 below. The vectors of
            // this run are about 18 long, and those of the next are about 16.
            Tree.Curve("own9831", "own9843", new UnityEngine.Vector2(16.012f, 8.222f));
            Tree.Curve("own9832", "own9844", new UnityEngine.Vector2(-15.141f, 9.734f));
            Tree.Curve("own9833", "own9845", new UnityEngine.Vector2(-0.866f, -17.979f));
            Tree.Curve("own9834", "own9846", new UnityEngine.Vector2(-16.012f, 8.222f));
            Tree.Curve("own9835", "own9847", new UnityEngine.Vector2(0.866f, -17.979f));
            Tree.Curve("own9836", "own9848", new UnityEngine.Vector2(15.141f, 9.734f));
            Tree.Curve("own9837", "own9843", new UnityEngine.Vector2(15.824f, 2.365f));
            Tree.Curve("own9838", "own9844", new UnityEngine.Vector2(-9.973f, 12.512f));
            Tree.Curve("own9839", "own9845", new UnityEngine.Vector2(-5.817f, -14.905f));
            Tree.Curve("own9840", "own9846", new UnityEngine.Vector2(-15.824f, 2.365f));
            Tree.Curve("own9841", "own9847", new UnityEngine.Vector2(5.817f, -14.905f));
            Tree.Curve("own9842", "own9848", new UnityEngine.Vector2(9.973f, 12.512f));
            // g3_r_2, g5_r_2 and g1_r_2 take turns, each appearing twice per run, first reaching
            // own11512 to own11517. Each of own11524 to own11529 is then reached twice: from
            // own11512 to own11517 (12 below) and from own11518 to own11523 (6 below).
            Tree.Curve("g3_r_2", "own11512", new UnityEngine.Vector2(-12.787f, 17.902f));
            Tree.Curve("g5_r_2", "own11513", new UnityEngine.Vector2(-9.147f, -20.008f));
            Tree.Curve("g1_r_2", "own11514", new UnityEngine.Vector2(21.91f, 1.992f));
            Tree.Curve("g3_r_2", "own11515", new UnityEngine.Vector2(13.632f, 17.267f));
            Tree.Curve("g5_r_2", "own11516", new UnityEngine.Vector2(-21.791f, 3.027f));
            Tree.Curve("g1_r_2", "own11517", new UnityEngine.Vector2(8.223f, -20.405f));
            Tree.Curve("own11512", "own11524", new UnityEngine.Vector2(28.635f, -33.407f));
            Tree.Curve("own11513", "own11525", new UnityEngine.Vector2(14.769f, 41.447f));
            Tree.Curve("own11514", "own11526", new UnityEngine.Vector2(-43.252f, -8.08f));
            Tree.Curve("own11515", "own11527", new UnityEngine.Vector2(-28.635f, -33.407f));
            Tree.Curve("own11516", "own11528", new UnityEngine.Vector2(43.252f, -8.08f));
            Tree.Curve("own11517", "own11529", new UnityEngine.Vector2(-14.769f, 41.447f));
            Tree.Curve("own11518", "own11524", new UnityEngine.Vector2(21.766f, 26.12f));
            Tree.Curve("own11519", "own11525", new UnityEngine.Vector2(-33.526f, 5.66f));
            Tree.Curve("own11520", "own11526", new UnityEngine.Vector2(11.794f, -31.889f));
            Tree.Curve("own11521", "own11527", new UnityEngine.Vector2(-21.766f, 26.12f));
            Tree.Curve("own11522", "own11528", new UnityEngine.Vector2(-11.794f, -31.889f));
            Tree.Curve("own11523", "own11529", new UnityEngine.Vector2(33.526f, 5.66f));
            // A long chain starts here. The same three g ids reach own11560 to own11565, which
            // step +6 twice to own11572 to own11577, then jump to own11626 to own11631. After
            // that, each run names smaller first ids that reach the previous run's first ids:
            // own11620 into own11626, own11614 into own11620, and own11590 into own11614.
            Tree.Curve("g3_r_2", "own11560", new UnityEngine.Vector2(13.731f, -41.803f));
            Tree.Curve("g5_r_2", "own11561", new UnityEngine.Vector2(29.232f, 32.886f));
            Tree.Curve("g1_r_2", "own11562", new UnityEngine.Vector2(-43.098f, 8.864f));
            Tree.Curve("g3_r_2", "own11563", new UnityEngine.Vector2(-13.208f, -41.971f));
            Tree.Curve("g5_r_2", "own11564", new UnityEngine.Vector2(42.98f, 9.42f));
            Tree.Curve("g1_r_2", "own11565", new UnityEngine.Vector2(-29.612f, 32.544f));
            Tree.Curve("own11560", "own11566", new UnityEngine.Vector2(7.31f, 16.449f));
            Tree.Curve("own11561", "own11567", new UnityEngine.Vector2(-17.907f, -1.827f));
            Tree.Curve("own11562", "own11568", new UnityEngine.Vector2(10.565f, -14.573f));
            Tree.Curve("own11563", "own11569", new UnityEngine.Vector2(-7.31f, 16.449f));
            Tree.Curve("own11564", "own11570", new UnityEngine.Vector2(-10.565f, -14.573f));
            Tree.Curve("own11565", "own11571", new UnityEngine.Vector2(17.907f, -1.827f));
            Tree.Curve("own11566", "own11572", new UnityEngine.Vector2(-12.72f, 20.352f));
            Tree.Curve("own11567", "own11573", new UnityEngine.Vector2(-11.136f, -21.26f));
            Tree.Curve("own11568", "own11574", new UnityEngine.Vector2(23.978f, 1.02f));
            Tree.Curve("own11569", "own11575", new UnityEngine.Vector2(12.72f, 20.352f));
            Tree.Curve("own11570", "own11576", new UnityEngine.Vector2(-23.978f, 1.02f));
            Tree.Curve("own11571", "own11577", new UnityEngine.Vector2(11.136f, -21.26f));
            // The jump vectors here are about 40 long (22.938² + 32.769² ≈ 1600) and pair as
            // mirror images: (22.938, -32.769) for own11572 against (-22.938, -32.769) for
            // own11575.
            Tree.Curve("own11572", "own11626", new UnityEngine.Vector2(22.938f, -32.769f));
            Tree.Curve("own11573", "own11627", new UnityEngine.Vector2(17.095f, 36.163f));
            Tree.Curve("own11574", "own11628", new UnityEngine.Vector2(-39.866f, -3.268f));
            Tree.Curve("own11575", "own11629", new UnityEngine.Vector2(-22.938f, -32.769f));
            Tree.Curve("own11576", "own11630", new UnityEngine.Vector2(39.866f, -3.268f));
            Tree.Curve("own11577", "own11631", new UnityEngine.Vector2(-17.095f, 36.163f));
            Tree.Curve("own11620", "own11626", new UnityEngine.Vector2(-2.354f, -25.893f));
            Tree.Curve("own11621", "own11627", new UnityEngine.Vector2(23.531f, 11.059f));
            Tree.Curve("own11622", "own11628", new UnityEngine.Vector2(-21.3f, 14.91f));
            Tree.Curve("own11623", "own11629", new UnityEngine.Vector2(2.354f, -25.893f));
            Tree.Curve("own11624", "own11630", new UnityEngine.Vector2(21.3f, 14.91f));
            Tree.Curve("own11625", "own11631", new UnityEngine.Vector2(-23.531f, 11.059f));
            Tree.Curve("own11614", "own11620", new UnityEngine.Vector2(-19.035f, 41.877f));
            Tree.Curve("own11615", "own11621", new UnityEngine.Vector2(-26.988f, -37.251f));
            Tree.Curve("own11616", "own11622", new UnityEngine.Vector2(45.775f, -4.54f));
            Tree.Curve("own11617", "own11623", new UnityEngine.Vector2(19.035f, 41.877f));
            Tree.Curve("own11618", "own11624", new UnityEngine.Vector2(-45.775f, -4.54f));
            Tree.Curve("own11619", "own11625", new UnityEngine.Vector2(26.988f, -37.251f));
            // Only four calls of this six-call run come before Curves9 ends. The calls for
            // own11594 and own11595 open Curves10, and their vectors, (39.988, 0.96) and (-20.767,
            // 34.186), mirror those for own11592 and own11591 here. Keeping this run consistent
            // means editing both methods.
            Tree.Curve("own11590", "own11614", new UnityEngine.Vector2(19.154f, -35.116f));
            Tree.Curve("own11591", "own11615", new UnityEngine.Vector2(20.767f, 34.186f));
            Tree.Curve("own11592", "own11616", new UnityEngine.Vector2(-39.988f, 0.96f));
            Tree.Curve("own11593", "own11617", new UnityEngine.Vector2(-19.154f, -35.116f));
        }

        /// <summary>
        /// Curves10 first closes the run left open by Curves9. It then carries the backward chain
        /// down to own11578 to own11583. Those ids also branch upward to own11596 to own11601,
        /// which step +6 twice more to own11608 to own11613.
        /// </summary>
        private static void Curves10()
        {
            Tree.Curve("own11594", "own11618", new UnityEngine.Vector2(39.988f, 0.96f));
            Tree.Curve("own11595", "own11619", new UnityEngine.Vector2(-20.767f, 34.186f));
            // own11584 to own11589 reach own11590 to own11595, one step further back in the chain
            // that ends at own11626 to own11631.
            Tree.Curve("own11584", "own11590", new UnityEngine.Vector2(-4.274f, 25.646f));
            Tree.Curve("own11585", "own11591", new UnityEngine.Vector2(-20.113f, -16.476f));
            Tree.Curve("own11586", "own11592", new UnityEngine.Vector2(24.327f, -9.176f));
            Tree.Curve("own11587", "own11593", new UnityEngine.Vector2(4.274f, 25.646f));
            Tree.Curve("own11588", "own11594", new UnityEngine.Vector2(-24.327f, -9.176f));
            Tree.Curve("own11589", "own11595", new UnityEngine.Vector2(20.113f, -16.476f));
            // Each of own11578 to own11583 appears as a first id twice: here, reaching own11584 to
            // own11589, and in the next six calls, reaching own11596 to own11601, which makes them
            // the branch point of two chains.
            Tree.Curve("own11578", "own11584", new UnityEngine.Vector2(5.172f, -17.241f));
            Tree.Curve("own11579", "own11585", new UnityEngine.Vector2(12.288f, 13.153f));
            Tree.Curve("own11580", "own11586", new UnityEngine.Vector2(-17.512f, 4.161f));
            Tree.Curve("own11581", "own11587", new UnityEngine.Vector2(-5.172f, -17.241f));
            Tree.Curve("own11582", "own11588", new UnityEngine.Vector2(17.512f, 4.161f));
            Tree.Curve("own11583", "own11589", new UnityEngine.Vector2(-12.288f, 13.153f));
            Tree.Curve("own11578", "own11596", new UnityEngine.Vector2(27.846f, -25.857f));
            Tree.Curve("own11579", "own11597", new UnityEngine.Vector2(8.37f, 37.067f));
            Tree.Curve("own11580", "own11598", new UnityEngine.Vector2(-36.32f, -11.175f));
            Tree.Curve("own11581", "own11599", new UnityEngine.Vector2(-27.846f, -25.857f));
            Tree.Curve("own11582", "own11600", new UnityEngine.Vector2(36.32f, -11.175f));
            Tree.Curve("own11583", "own11601", new UnityEngine.Vector2(-8.37f, 37.067f));
            // These vectors are all 36 long: 17.938² + 31.213² = 321.8 + 974.3 ≈ 1296, which is
            // 36². The fourth call's -0f compares equal to 0f under == in C#, although its sign
            // bit is set.
            Tree.Curve("own11596", "own11602", new UnityEngine.Vector2(-36f, 0f));
            Tree.Curve("own11597", "own11603", new UnityEngine.Vector2(17.938f, -31.213f));
            Tree.Curve("own11598", "own11604", new UnityEngine.Vector2(17.938f, 31.213f));
            Tree.Curve("own11599", "own11605", new UnityEngine.Vector2(36f, -0f));
            Tree.Curve("own11600", "own11606", new UnityEngine.Vector2(-17.938f, 31.213f));
            Tree.Curve("own11601", "own11607", new UnityEngine.Vector2(-17.938f, -31.213f));
            Tree.Curve("own11602", "own11608", new UnityEngine.Vector2(-16.8f, 22.4f));
            Tree.Curve("own11603", "own11609", new UnityEngine.Vector2(-10.928f, -25.779f));
            Tree.Curve("own11604", "own11610", new UnityEngine.Vector2(27.797f, 3.369f));
            Tree.Curve("own11605", "own11611", new UnityEngine.Vector2(16.8f, 22.4f));
            Tree.Curve("own11606", "own11612", new UnityEngine.Vector2(-27.797f, 3.369f));
            Tree.Curve("own11607", "own11613", new UnityEngine.Vector2(10.928f, -25.779f));
            // own11632 to own11637 step 48 up to own11680 to own11685, and then step +6 to
            // own11686 to own11691. The first vectors are 24 long (20.788² + 11.993² ≈ 576), with
            // (-0, 24) and (0, 24) pointing straight along y.
            Tree.Curve("own11632", "own11680", new UnityEngine.Vector2(-0f, 24f));
            Tree.Curve("own11633", "own11681", new UnityEngine.Vector2(-20.788f, -11.993f));
            Tree.Curve("own11634", "own11682", new UnityEngine.Vector2(20.788f, -11.993f));
            Tree.Curve("own11635", "own11683", new UnityEngine.Vector2(0f, 24f));
            Tree.Curve("own11636", "own11684", new UnityEngine.Vector2(-20.788f, -11.993f));
            Tree.Curve("own11637", "own11685", new UnityEngine.Vector2(20.788f, -11.993f));
            Tree.Curve("own11680", "own11686", new UnityEngine.Vector2(22.785f, 16.275f));
            Tree.Curve("own11681", "own11687", new UnityEngine.Vector2(-25.423f, 11.734f));
            Tree.Curve("own11682", "own11688", new UnityEngine.Vector2(2.593f, -27.88f));
            Tree.Curve("own11683", "own11689", new UnityEngine.Vector2(-22.785f, 16.275f));
            Tree.Curve("own11684", "own11690", new UnityEngine.Vector2(-2.593f, -27.88f));
            Tree.Curve("own11685", "own11691", new UnityEngine.Vector2(25.423f, 11.734f));
            // own11734 to own11739 branch twice, toward own11746 to own11751 and toward own11740
            // to own11745. The branches rejoin at own11764 to own11769, forming six-id loops such
            // as own11734, own11746, own11752, own11764, own11758, own11740.
            Tree.Curve("own11734", "own11746", new UnityEngine.Vector2(-15.765f, 2.733f));
            Tree.Curve("own11735", "own11747", new UnityEngine.Vector2(5.434f, -15.049f));
            Tree.Curve("own11736", "own11748", new UnityEngine.Vector2(10.222f, 12.309f));
            Tree.Curve("own11737", "own11749", new UnityEngine.Vector2(15.765f, 2.733f));
            Tree.Curve("own11738", "own11750", new UnityEngine.Vector2(-10.222f, 12.309f));
            Tree.Curve("own11739", "own11751", new UnityEngine.Vector2(-5.434f, -15.049f));
            Tree.Curve("own11734", "own11740", new UnityEngine.Vector2(-15.844f, -2.231f));
            Tree.Curve("own11735", "own11741", new UnityEngine.Vector2(9.885f, -12.581f));
            Tree.Curve("own11736", "own11742", new UnityEngine.Vector2(6.058f, 14.809f));
            Tree.Curve("own11737", "own11743", new UnityEngine.Vector2(15.844f, -2.231f));
            Tree.Curve("own11738", "own11744", new UnityEngine.Vector2(-6.058f, 14.809f));
            Tree.Curve("own11739", "own11745", new UnityEngine.Vector2(-9.885f, -12.581f));
            // One branch steps +6, from own11746 to own11752. Its partner, a few calls below,
            // steps +18, from own11740 to own11758.
            Tree.Curve("own11746", "own11752", new UnityEngine.Vector2(3.804f, 17.593f));
            Tree.Curve("own11747", "own11753", new UnityEngine.Vector2(-17.146f, -5.477f));
            Tree.Curve("own11748", "own11754", new UnityEngine.Vector2(13.308f, -12.12f));
            Tree.Curve("own11749", "own11755", new UnityEngine.Vector2(-3.804f, 17.593f));
            Tree.Curve("own11750", "own11756", new UnityEngine.Vector2(-13.308f, -12.12f));
            Tree.Curve("own11751", "own11757", new UnityEngine.Vector2(17.146f, -5.477f));
            Tree.Curve("own11740", "own11758", new UnityEngine.Vector2(3.482f, -17.66f));
            Tree.Curve("own11741", "own11759", new UnityEngine.Vector2(13.684f, 11.694f));
            Tree.Curve("own11742", "own11760", new UnityEngine.Vector2(-17.001f, 5.913f));
            Tree.Curve("own11743", "own11761", new UnityEngine.Vector2(-3.482f, -17.66f));
            Tree.Curve("own11744", "own11762", new UnityEngine.Vector2(17.001f, 5.913f));
            Tree.Curve("own11745", "own11763", new UnityEngine.Vector2(-13.684f, 11.694f));
            // These twelve calls close the loops. Both own11758 to own11763 and own11752 to
            // own11757 reach own11764 to own11769, so each of those end ids is named twice.
            Tree.Curve("own11758", "own11764", new UnityEngine.Vector2(-20.109f, 22.263f));
            Tree.Curve("own11759", "own11765", new UnityEngine.Vector2(-9.273f, -28.531f));
            Tree.Curve("own11760", "own11766", new UnityEngine.Vector2(29.302f, 6.432f));
            Tree.Curve("own11761", "own11767", new UnityEngine.Vector2(20.109f, 22.263f));
            Tree.Curve("own11762", "own11768", new UnityEngine.Vector2(-29.302f, 6.432f));
            Tree.Curve("own11763", "own11769", new UnityEngine.Vector2(9.273f, -28.531f));
            Tree.Curve("own11752", "own11764", new UnityEngine.Vector2(-21.932f, -20.47f));
            Tree.Curve("own11753", "own11765", new UnityEngine.Vector2(28.705f, -8.72f));
            Tree.Curve("own11754", "own11766", new UnityEngine.Vector2(-6.932f, 29.188f));
            Tree.Curve("own11755", "own11767", new UnityEngine.Vector2(21.932f, -20.47f));
            Tree.Curve("own11756", "own11768", new UnityEngine.Vector2(6.932f, 29.188f));
            Tree.Curve("own11757", "own11769", new UnityEngine.Vector2(-28.705f, -8.72f));
            // own9418, own9420 and own9422 are each reached twice. From own11847 to own11849 the
            // vectors are 48 long (8.243² + 47.287² ≈ 2304). From own11850 to own11852 they are 16
            // long (2.699² + 15.771² ≈ 256).
            Tree.Curve("own11847", "own9418", new UnityEngine.Vector2(-8.243f, 47.287f));
            Tree.Curve("own11848", "own9420", new UnityEngine.Vector2(-36.839f, -30.771f));
            Tree.Curve("own11849", "own9422", new UnityEngine.Vector2(45.085f, -16.473f));
            Tree.Curve("own11850", "own9418", new UnityEngine.Vector2(2.699f, 15.771f));
            Tree.Curve("own11851", "own9420", new UnityEngine.Vector2(-14.999f, -5.571f));
            Tree.Curve("own11852", "own9422", new UnityEngine.Vector2(12.268f, -10.271f));
            // own11841 to own11846 step 12 up to own11853 to own11858. The next six calls send
            // these on to the even ids own9424 to own9434, listing own11856 to own11858 before
            // own11853 to own11855.
            Tree.Curve("own11841", "own11853", new UnityEngine.Vector2(-23.607f, -10.896f));
            Tree.Curve("own11842", "own11854", new UnityEngine.Vector2(21.145f, -15.129f));
            Tree.Curve("own11843", "own11855", new UnityEngine.Vector2(2.533f, 25.876f));
            Tree.Curve("own11844", "own11856", new UnityEngine.Vector2(23.607f, -10.896f));
            Tree.Curve("own11845", "own11857", new UnityEngine.Vector2(-2.533f, 25.876f));
            Tree.Curve("own11846", "own11858", new UnityEngine.Vector2(-21.145f, -15.129f));
            Tree.Curve("own11856", "own9430", new UnityEngine.Vector2(12.941f, -29.267f));
            Tree.Curve("own11857", "own9432", new UnityEngine.Vector2(18.881f, 25.837f));
            Tree.Curve("own11858", "own9434", new UnityEngine.Vector2(-31.821f, 3.381f));
            Tree.Curve("own11853", "own9424", new UnityEngine.Vector2(-12.941f, -29.267f));
            Tree.Curve("own11854", "own9426", new UnityEngine.Vector2(31.821f, 3.381f));
            Tree.Curve("own11855", "own9428", new UnityEngine.Vector2(-18.881f, 25.837f));
            // The last two calls link own11844 to own11850 and own11845 to own11851. These join
            // the +12 chains to ids that also reach own9418 and own9420.
            Tree.Curve("own11844", "own11850", new UnityEngine.Vector2(-16.869f, 29.52f));
            Tree.Curve("own11845", "own11851", new UnityEngine.Vector2(-17.275f, -29.284f));
        }
    }
}
