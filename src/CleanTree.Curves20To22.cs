/*
 * Three private static methods of CleanTree each pass a fixed sequence of string id pairs and
 * Vector2 literals to Tree.Curve. Nothing is returned, read back or branched on, so the only
 * effect is whatever those calls do, in source order. Being private, the methods can be reached
 * only from inside CleanTree, and none of them calls another. Calls mostly come in runs of six
 * whose id suffixes rise by one on both sides; within such a run the vectors share one length and
 * pair up as x-mirrors or repeats. Many ids appear as the second argument of one call and the
 * first of a later one, which links the calls into chains.
 */
using PassiveTree;
using UnityEngine;

namespace PassiveTree
{
  public static partial class CleanTree
  {
    /// <summary>
    /// Makes 100 calls with constant arguments and has no parameters, locals or conditions, so
    /// every call runs on each invocation; with no try block, a call that throws stops the ones
    /// after it.
    /// </summary>
    private static void Curves20()
    {
      // These two vectors both have length 32 (28.692² + 14.169² ≈ 1024), while the six calls
      // after them all have length 30.
      Tree.Curve("own13356", "own13362", new Vector2(28.692f, -14.169f));
      Tree.Curve("own13357", "own13363", new Vector2(-2.129f, 31.929f));
      // A run of six in which own13358 to own13363 each go to the id six higher. Vectors pair as
      // x-mirrors from the outside in, first with sixth, second with fifth and third with fourth,
      // e.g. (29.592, -4.932) and (-29.592, -4.932). Each has length 30, since 29.592² + 4.932² ≈
      // 875.69 + 24.32 = 900, so editing one member alone breaks both the mirror and the shared
      // length.
      Tree.Curve("own13358", "own13364", new Vector2(29.592f, -4.932f));
      Tree.Curve("own13359", "own13365", new Vector2(-10.534f, 28.09f));
      Tree.Curve("own13360", "own13366", new Vector2(-18.997f, -23.219f));
      Tree.Curve("own13361", "own13367", new Vector2(18.997f, -23.219f));
      Tree.Curve("own13362", "own13368", new Vector2(10.534f, 28.09f));
      Tree.Curve("own13363", "own13369", new Vector2(-29.592f, -4.932f));
      // Same outside-in mirroring at length 18: 9.985² + 14.977² ≈ 99.7 + 224.3 = 324.
      Tree.Curve("own13382", "own13388", new Vector2(-9.985f, 14.977f));
      Tree.Curve("own13383", "own13389", new Vector2(-7.983f, -16.133f));
      Tree.Curve("own13384", "own13390", new Vector2(17.962f, 1.164f));
      Tree.Curve("own13385", "own13391", new Vector2(-17.962f, 1.164f));
      Tree.Curve("own13386", "own13392", new Vector2(7.983f, -16.133f));
      Tree.Curve("own13387", "own13393", new Vector2(9.985f, 14.977f));
      // The second ids of the run above, own13388 to own13393, are first ids here, so each chain
      // takes another step of six, for example own13382 to own13388 to own13394, this time at
      // length 30.
      Tree.Curve("own13388", "own13394", new Vector2(10.252f, 28.194f));
      Tree.Curve("own13389", "own13395", new Vector2(-29.512f, -5.389f));
      Tree.Curve("own13390", "own13396", new Vector2(19.332f, -22.941f));
      Tree.Curve("own13391", "own13397", new Vector2(-19.332f, -22.941f));
      Tree.Curve("own13392", "own13398", new Vector2(29.512f, -5.389f));
      Tree.Curve("own13393", "own13399", new Vector2(-10.252f, 28.194f));
      // Carries the same chains on to own13400 and beyond with length-26 vectors (25.91² + 2.159²
      // ≈ 676).
      Tree.Curve("own13394", "own13400", new Vector2(25.91f, 2.159f));
      Tree.Curve("own13395", "own13401", new Vector2(-14.867f, 21.33f));
      Tree.Curve("own13396", "own13402", new Vector2(-11.019f, -23.55f));
      Tree.Curve("own13397", "own13403", new Vector2(11.019f, -23.55f));
      Tree.Curve("own13398", "own13404", new Vector2(14.867f, 21.33f));
      Tree.Curve("own13399", "own13405", new Vector2(-25.91f, 2.159f));
      // Here the id step is 30, not 6 (own13376 to own13406), and the length is 28 (6.074² +
      // 27.333² ≈ 784). own13376 to own13381 are second ids in the run just below, so these calls
      // extend chains that start at own13370.
      Tree.Curve("own13376", "own13406", new Vector2(-6.074f, -27.333f));
      Tree.Curve("own13377", "own13407", new Vector2(26.654f, 8.578f));
      Tree.Curve("own13378", "own13408", new Vector2(-20.551f, 19.017f));
      Tree.Curve("own13379", "own13409", new Vector2(20.551f, 19.017f));
      Tree.Curve("own13380", "own13410", new Vector2(-26.654f, 8.578f));
      Tree.Curve("own13381", "own13411", new Vector2(6.074f, -27.333f));
      // Length 16 (14.046² + 7.662² ≈ 256). own13370 to own13375 are first ids both here and in
      // the next run, so each has two outgoing calls: one to the id six higher and one to the id
      // twelve higher.
      Tree.Curve("own13370", "own13376", new Vector2(-14.046f, 7.662f));
      Tree.Curve("own13371", "own13377", new Vector2(0.384f, -15.995f));
      Tree.Curve("own13372", "own13378", new Vector2(13.675f, 8.307f));
      Tree.Curve("own13373", "own13379", new Vector2(-13.675f, 8.307f));
      Tree.Curve("own13374", "own13380", new Vector2(-0.384f, -15.995f));
      Tree.Curve("own13375", "own13381", new Vector2(14.046f, 7.662f));
      // Length 18 again: (0, 18) gives 324, as does (-15.578, -9.019). The -0f in the last call of
      // the run compares equal to 0f under float ==.
      Tree.Curve("own13370", "own13382", new Vector2(0f, 18f));
      Tree.Curve("own13371", "own13383", new Vector2(-15.578f, -9.019f));
      Tree.Curve("own13372", "own13384", new Vector2(15.578f, -9.019f));
      Tree.Curve("own13373", "own13385", new Vector2(-15.578f, -9.019f));
      Tree.Curve("own13374", "own13386", new Vector2(15.578f, -9.019f));
      Tree.Curve("own13375", "own13387", new Vector2(-0f, 18f));
      // own13400 to own13405 were second ids two runs up, and these length-18 calls (9.261² +
      // 15.435² ≈ 324) carry those chains on to own13412 and above.
      Tree.Curve("own13400", "own13412", new Vector2(9.261f, -15.435f));
      Tree.Curve("own13401", "own13413", new Vector2(8.781f, 15.713f));
      Tree.Curve("own13402", "own13414", new Vector2(-17.997f, -0.308f));
      Tree.Curve("own13403", "own13415", new Vector2(17.997f, -0.308f));
      Tree.Curve("own13404", "own13416", new Vector2(-8.781f, 15.713f));
      Tree.Curve("own13405", "own13417", new Vector2(-9.261f, -15.435f));
      // Length 20 (7.428² + 18.57² ≈ 400). With the run below, each of own13418 to own13423 ends
      // two chains: one arriving here through own13412 and its neighbours, and one arriving
      // directly from own13382 and its neighbours.
      Tree.Curve("own13412", "own13418", new Vector2(-7.428f, -18.57f));
      Tree.Curve("own13413", "own13419", new Vector2(19.78f, 2.958f));
      Tree.Curve("own13414", "own13420", new Vector2(-12.471f, 15.636f));
      Tree.Curve("own13415", "own13421", new Vector2(12.471f, 15.636f));
      Tree.Curve("own13416", "own13422", new Vector2(-19.78f, 2.958f));
      Tree.Curve("own13417", "own13423", new Vector2(7.428f, -18.57f));
      // This is the second time own13382 to own13387 appear as first ids, since each already went
      // six higher; these vectors have length 18.
      Tree.Curve("own13382", "own13418", new Vector2(-17.938f, -1.495f));
      Tree.Curve("own13383", "own13419", new Vector2(10.191f, -14.837f));
      Tree.Curve("own13384", "own13420", new Vector2(7.75f, 16.246f));
      Tree.Curve("own13385", "own13421", new Vector2(-7.75f, 16.246f));
      Tree.Curve("own13386", "own13422", new Vector2(-10.191f, -14.837f));
      Tree.Curve("own13387", "own13423", new Vector2(17.938f, -1.495f));
      // This run repeats vectors instead of mirroring them. The first and sixth are both (0, -26),
      // the second equals the fourth, and the third equals the fifth, all at length 26 (22.494² +
      // 13.04² ≈ 676).
      Tree.Curve("own13460", "own13472", new Vector2(-0f, -26f));
      Tree.Curve("own13461", "own13473", new Vector2(22.494f, 13.04f));
      Tree.Curve("own13462", "own13474", new Vector2(-22.494f, 13.04f));
      Tree.Curve("own13463", "own13475", new Vector2(22.494f, 13.04f));
      Tree.Curve("own13464", "own13476", new Vector2(-22.494f, 13.04f));
      Tree.Curve("own13465", "own13477", new Vector2(0f, -26f));
      // A second set of sources, own13466 to own13471, ends on the same own13472 to own13477 as
      // the run above, so each of those ids is the second id of two calls. These vectors also have
      // length 26.
      Tree.Curve("own13466", "own13472", new Vector2(15.112f, -21.157f));
      Tree.Curve("own13467", "own13473", new Vector2(10.896f, 23.607f));
      Tree.Curve("own13468", "own13474", new Vector2(-25.888f, -2.408f));
      Tree.Curve("own13469", "own13475", new Vector2(25.888f, -2.408f));
      Tree.Curve("own13470", "own13476", new Vector2(-10.896f, 23.607f));
      Tree.Curve("own13471", "own13477", new Vector2(-15.112f, -21.157f));
      // Mirroring here pairs first with fifth, second with fourth and third with sixth, e.g.
      // (-13.96, -7.818) against (13.96, -7.818), all at length 16, so the outside-in pairing seen
      // earlier does not hold for every run.
      Tree.Curve("own13478", "own13484", new Vector2(-0.186f, 15.999f));
      Tree.Curve("own13479", "own13485", new Vector2(-13.753f, -8.177f));
      Tree.Curve("own13480", "own13486", new Vector2(13.96f, -7.818f));
      Tree.Curve("own13481", "own13487", new Vector2(13.753f, -8.177f));
      Tree.Curve("own13482", "own13488", new Vector2(0.186f, 15.999f));
      Tree.Curve("own13483", "own13489", new Vector2(-13.96f, -7.818f));
      // The following runs step the same chains on by six ids. Their lengths are 16 here, then 18,
      // then 28 (17.086² + 22.182² ≈ 784), then 30, and each keeps the first-fifth, second-fourth,
      // third-sixth mirror pairing.
      Tree.Curve("own13484", "own13490", new Vector2(-6.058f, 14.809f));
      Tree.Curve("own13485", "own13491", new Vector2(-9.777f, -12.665f));
      Tree.Curve("own13486", "own13492", new Vector2(15.873f, -2.012f));
      Tree.Curve("own13487", "own13493", new Vector2(9.777f, -12.665f));
      Tree.Curve("own13488", "own13494", new Vector2(6.058f, 14.809f));
      Tree.Curve("own13489", "own13495", new Vector2(-15.873f, -2.012f));
      Tree.Curve("own13490", "own13496", new Vector2(-4.523f, 17.422f));
      Tree.Curve("own13491", "own13497", new Vector2(-12.812f, -12.643f));
      Tree.Curve("own13492", "own13498", new Vector2(17.326f, -4.878f));
      Tree.Curve("own13493", "own13499", new Vector2(12.812f, -12.643f));
      Tree.Curve("own13494", "own13500", new Vector2(4.523f, 17.422f));
      Tree.Curve("own13495", "own13501", new Vector2(-17.326f, -4.878f));
      Tree.Curve("own13496", "own13502", new Vector2(-17.086f, 22.182f));
      Tree.Curve("own13497", "own13503", new Vector2(-10.706f, -25.872f));
      Tree.Curve("own13498", "own13504", new Vector2(27.73f, 3.876f));
      Tree.Curve("own13499", "own13505", new Vector2(10.706f, -25.872f));
      Tree.Curve("own13500", "own13506", new Vector2(17.086f, 22.182f));
      Tree.Curve("own13501", "own13507", new Vector2(-27.73f, 3.876f));
      // These two calls and the first four of Curves21 form one run: own13502 to own13507, each
      // going six higher at length 30 (29.806² + 3.406² ≈ 900). Keeping its mirror pairs intact
      // therefore means editing both methods.
      Tree.Curve("own13502", "own13508", new Vector2(-29.806f, -3.406f));
      Tree.Curve("own13503", "own13509", new Vector2(17.864f, -24.102f));
    }

    /// <summary>
    /// Makes 100 more calls with constant arguments, in the same straight-line way as Curves20.
    /// </summary>
    private static void Curves21()
    {
      // Completes the run begun at the end of Curves20; (11.92, 27.53) mirrors (-11.92, 27.53),
      // and both have length 30.
      Tree.Curve("own13504", "own13510", new Vector2(11.92f, 27.53f));
      Tree.Curve("own13505", "own13511", new Vector2(-17.864f, -24.102f));
      Tree.Curve("own13506", "own13512", new Vector2(29.806f, -3.406f));
      Tree.Curve("own13507", "own13513", new Vector2(-11.92f, 27.53f));
      // Length 42 (5.167² + 41.681² ≈ 1764), which takes the chains from own13508 onward one step
      // further.
      Tree.Curve("own13508", "own13514", new Vector2(5.167f, -41.681f));
      Tree.Curve("own13509", "own13515", new Vector2(33.392f, 25.475f));
      Tree.Curve("own13510", "own13516", new Vector2(-38.728f, 16.252f));
      Tree.Curve("own13511", "own13517", new Vector2(-33.392f, 25.475f));
      Tree.Curve("own13512", "own13518", new Vector2(-5.167f, -41.681f));
      Tree.Curve("own13513", "own13519", new Vector2(38.728f, 16.252f));
      // own13520 and its neighbours appear twice as first ids: here they go six higher at length
      // 20, and further down they go eighteen higher at length 26 (1.05² + 25.979² ≈ 676).
      Tree.Curve("own13520", "own13526", new Vector2(-12.767f, 15.395f));
      Tree.Curve("own13521", "own13527", new Vector2(-6.94f, -18.757f));
      Tree.Curve("own13522", "own13528", new Vector2(19.712f, 3.379f));
      Tree.Curve("own13523", "own13529", new Vector2(6.94f, -18.757f));
      Tree.Curve("own13524", "own13530", new Vector2(12.767f, 15.395f));
      Tree.Curve("own13525", "own13531", new Vector2(-19.712f, 3.379f));
      // Three runs, starting from own13496, own13514 and own13490 and their neighbours, all end on
      // own13532 to own13537, so each of those ids is the second id of three calls. The lengths
      // differ per run: 48 here (26.825² + 39.805² ≈ 2304), then 20, then 18.
      Tree.Curve("own13496", "own13532", new Vector2(26.825f, 39.805f));
      Tree.Curve("own13497", "own13533", new Vector2(-47.874f, 3.482f));
      Tree.Curve("own13498", "own13534", new Vector2(20.771f, -43.273f));
      Tree.Curve("own13499", "own13535", new Vector2(47.874f, 3.482f));
      Tree.Curve("own13500", "own13536", new Vector2(-26.825f, 39.805f));
      Tree.Curve("own13501", "own13537", new Vector2(-20.771f, -43.273f));
      Tree.Curve("own13514", "own13532", new Vector2(18.644f, -7.238f));
      Tree.Curve("own13515", "own13533", new Vector2(-3.074f, 19.762f));
      Tree.Curve("own13516", "own13534", new Vector2(-15.596f, -12.521f));
      Tree.Curve("own13517", "own13535", new Vector2(3.074f, 19.762f));
      Tree.Curve("own13518", "own13536", new Vector2(-18.644f, -7.238f));
      Tree.Curve("own13519", "own13537", new Vector2(15.596f, -12.521f));
      Tree.Curve("own13490", "own13532", new Vector2(17.839f, -2.405f));
      Tree.Curve("own13491", "own13533", new Vector2(-6.823f, 16.657f));
      Tree.Curve("own13492", "own13534", new Vector2(-11.023f, -14.23f));
      Tree.Curve("own13493", "own13535", new Vector2(6.823f, 16.657f));
      Tree.Curve("own13494", "own13536", new Vector2(-17.839f, -2.405f));
      Tree.Curve("own13495", "own13537", new Vector2(11.023f, -14.23f));
      Tree.Curve("own13520", "own13538", new Vector2(1.05f, 25.979f));
      Tree.Curve("own13521", "own13539", new Vector2(-23.042f, -12.045f));
      Tree.Curve("own13522", "own13540", new Vector2(21.989f, -13.874f));
      Tree.Curve("own13523", "own13541", new Vector2(23.042f, -12.045f));
      Tree.Curve("own13524", "own13542", new Vector2(-1.05f, 25.979f));
      // First ids with the c3_ prefix lead into own13526 to own13531, which are the second ids of
      // the length-20 run above. These vectors are short, with length 4 (3.485² + 1.963² ≈ 16).
      Tree.Curve("c3_1_6", "own13526", new Vector2(-3.485f, 1.963f));
      Tree.Curve("c3_3_6", "own13527", new Vector2(0.068f, -3.999f));
      Tree.Curve("c3_5_6", "own13528", new Vector2(3.439f, 2.043f));
      Tree.Curve("c3_2_4", "own13529", new Vector2(-0.068f, -3.999f));
      Tree.Curve("c3_4_4", "own13530", new Vector2(3.485f, 1.963f));
      Tree.Curve("c3_0_4", "own13531", new Vector2(-3.439f, 2.043f));
      // Length 14 (7.152² + 12.036² ≈ 196). The c3_ calls just below feed these first ids, giving
      // chains such as c3_1_7 to own13544 to own13550.
      Tree.Curve("own13544", "own13550", new Vector2(-7.152f, 12.036f));
      Tree.Curve("own13546", "own13552", new Vector2(13.999f, 0.173f));
      Tree.Curve("own13547", "own13553", new Vector2(6.946f, -12.155f));
      Tree.Curve("own13548", "own13554", new Vector2(7.152f, 12.036f));
      Tree.Curve("own13549", "own13555", new Vector2(-13.999f, 0.173f));
      // Each of these five c3_ ids is a first id again further down, going to own13568 through
      // own13573 at length 18 (14.491² + 10.678² ≈ 324), so each has two outgoing calls.
      Tree.Curve("c3_1_7", "own13544", new Vector2(-2.91f, 19.787f));
      Tree.Curve("c3_5_7", "own13546", new Vector2(18.57f, -7.428f));
      Tree.Curve("c3_2_3", "own13547", new Vector2(15.617f, -12.494f));
      Tree.Curve("c3_4_3", "own13548", new Vector2(2.91f, 19.787f));
      Tree.Curve("c3_0_3", "own13549", new Vector2(-18.57f, -7.428f));
      // Length 34 (32.929² + 8.467² ≈ 1156). These chains continue in steps of six to own13562 and
      // beyond, and then shorten to length-14 steps (9.803² + 9.995² ≈ 196).
      Tree.Curve("own13550", "own13556", new Vector2(-32.929f, 8.467f));
      Tree.Curve("own13552", "own13558", new Vector2(23.566f, 24.508f));
      Tree.Curve("own13554", "own13560", new Vector2(32.929f, 8.467f));
      Tree.Curve("own13556", "own13562", new Vector2(-0.42f, -33.997f));
      Tree.Curve("own13558", "own13564", new Vector2(-29.229f, 17.368f));
      Tree.Curve("own13560", "own13566", new Vector2(0.42f, -33.997f));
      Tree.Curve("own13562", "own13568", new Vector2(9.803f, -9.995f));
      Tree.Curve("own13564", "own13570", new Vector2(-13.571f, -3.44f));
      Tree.Curve("own13565", "own13571", new Vector2(-3.846f, 13.461f));
      Tree.Curve("own13566", "own13572", new Vector2(-9.803f, -9.995f));
      Tree.Curve("own13567", "own13573", new Vector2(13.571f, -3.44f));
      Tree.Curve("c3_1_7", "own13568", new Vector2(14.491f, -10.678f));
      Tree.Curve("c3_5_7", "own13570", new Vector2(-16.464f, -7.275f));
      Tree.Curve("c3_2_3", "own13571", new Vector2(-1.904f, 17.899f));
      Tree.Curve("c3_4_3", "own13572", new Vector2(-14.491f, -10.678f));
      Tree.Curve("c3_0_3", "own13573", new Vector2(16.464f, -7.275f));
      // Long vectors of length 82 (80.884² + 13.481² ≈ 6724), mirrored in x first with fourth,
      // second with sixth and third with fifth. c3_2_8 and c3_1_2 are first ids again in Curves22.
      Tree.Curve("c3_3_2", "own12378", new Vector2(-80.884f, 13.481f));
      Tree.Curve("c3_5_2", "own12379", new Vector2(28.899f, -76.739f));
      Tree.Curve("c3_1_2", "own12380", new Vector2(52.032f, 63.377f));
      Tree.Curve("c3_2_8", "own12375", new Vector2(80.884f, 13.481f));
      Tree.Curve("c3_4_8", "own12376", new Vector2(-52.032f, 63.377f));
      Tree.Curve("c3_0_8", "own12377", new Vector2(-28.899f, -76.739f));
      // own13598 to own13603 each have two outgoing calls of length 38: here to the id six higher,
      // and in the next run to the id twelve higher (34.725² + 15.433² ≈ 1444).
      Tree.Curve("own13598", "own13604", new Vector2(-7.452f, -37.262f));
      Tree.Curve("own13599", "own13605", new Vector2(36.05f, 12.017f));
      Tree.Curve("own13600", "own13606", new Vector2(-28.319f, 25.338f));
      Tree.Curve("own13601", "own13607", new Vector2(7.452f, -37.262f));
      Tree.Curve("own13602", "own13608", new Vector2(28.319f, 25.338f));
      Tree.Curve("own13603", "own13609", new Vector2(-36.05f, 12.017f));
      Tree.Curve("own13598", "own13610", new Vector2(34.725f, -15.433f));
      Tree.Curve("own13599", "own13611", new Vector2(-3.858f, 37.804f));
      Tree.Curve("own13600", "own13612", new Vector2(-30.765f, -22.305f));
      Tree.Curve("own13601", "own13613", new Vector2(-34.725f, -15.433f));
      Tree.Curve("own13602", "own13614", new Vector2(30.765f, -22.305f));
      Tree.Curve("own13603", "own13615", new Vector2(3.858f, 37.804f));
      // Length 32 (28.622² + 14.311² ≈ 1024). The run after it steps on from the twelve-higher
      // ids, own13610 upward, also at length 32.
      Tree.Curve("own13604", "own13622", new Vector2(28.622f, 14.311f));
      Tree.Curve("own13605", "own13623", new Vector2(-26.789f, 17.502f));
      Tree.Curve("own13606", "own13624", new Vector2(-1.795f, -31.95f));
      Tree.Curve("own13607", "own13625", new Vector2(-28.622f, 14.311f));
      Tree.Curve("own13608", "own13626", new Vector2(1.795f, -31.95f));
      Tree.Curve("own13609", "own13627", new Vector2(26.789f, 17.502f));
      Tree.Curve("own13610", "own13616", new Vector2(-27.784f, -15.876f));
      Tree.Curve("own13611", "own13617", new Vector2(27.612f, -16.173f));
      // (-0f, 32f) and (0f, 32f) compare equal, so these two calls pass the same vector.
      Tree.Curve("own13612", "own13618", new Vector2(-0f, 32f));
      Tree.Curve("own13613", "own13619", new Vector2(27.784f, -15.876f));
      Tree.Curve("own13614", "own13620", new Vector2(0f, 32f));
    }

    /// <summary>
    /// Makes 97 calls with constant arguments. Its first call finishes the own13610 run started in
    /// Curves21, and later calls use further id prefixes as first ids.
    /// </summary>
    private static void Curves22()
    {
      Tree.Curve("own13615", "own13621", new Vector2(-27.612f, -16.173f));
      // With the runs below, own13598 reaches own13640 by two four-step chains: one through
      // own13604, own13622 and own13628, the other through own13610, own13616 and own13634. This
      // run (31.238² + 6.942² ≈ 1024, length 32) and the length-30 run after it are the third
      // steps of those chains.
      Tree.Curve("own13622", "own13628", new Vector2(-31.238f, -6.942f));
      Tree.Curve("own13623", "own13629", new Vector2(21.56f, -23.647f));
      Tree.Curve("own13624", "own13630", new Vector2(9.703f, 30.494f));
      Tree.Curve("own13625", "own13631", new Vector2(31.238f, -6.942f));
      Tree.Curve("own13626", "own13632", new Vector2(-9.703f, 30.494f));
      Tree.Curve("own13627", "own13633", new Vector2(-21.56f, -23.647f));
      Tree.Curve("own13616", "own13634", new Vector2(22.778f, 19.524f));
      Tree.Curve("own13617", "own13635", new Vector2(-28.26f, 10.07f));
      Tree.Curve("own13618", "own13636", new Vector2(5.509f, -29.49f));
      Tree.Curve("own13619", "own13637", new Vector2(-22.778f, 19.524f));
      Tree.Curve("own13620", "own13638", new Vector2(-5.509f, -29.49f));
      Tree.Curve("own13621", "own13639", new Vector2(28.26f, 10.07f));
      Tree.Curve("own13628", "own13640", new Vector2(12.522f, 25.044f));
      Tree.Curve("own13629", "own13641", new Vector2(-27.956f, -1.571f));
      Tree.Curve("own13630", "own13642", new Vector2(15.315f, -23.441f));
      Tree.Curve("own13631", "own13643", new Vector2(-12.522f, 25.044f));
      Tree.Curve("own13632", "own13644", new Vector2(-15.315f, -23.441f));
      Tree.Curve("own13633", "own13645", new Vector2(27.956f, -1.571f));
      // Length 28 (27.164² + 6.791² ≈ 784). These calls close the second chain on the same
      // own13640 to own13645 that the run just above reaches.
      Tree.Curve("own13634", "own13640", new Vector2(-27.164f, 6.791f));
      Tree.Curve("own13635", "own13641", new Vector2(7.737f, -26.91f));
      Tree.Curve("own13636", "own13642", new Vector2(19.285f, 20.3f));
      Tree.Curve("own13637", "own13643", new Vector2(27.164f, 6.791f));
      Tree.Curve("own13638", "own13644", new Vector2(-19.285f, 20.3f));
      Tree.Curve("own13639", "own13645", new Vector2(-7.737f, -26.91f));
      // Five single calls whose lengths vary widely: 50, then 200 (40.853² + 195.783² ≈ 40000),
      // then 16, then about 4, then 180. c3_2_8 and c3_1_2 were already first ids in Curves21, so
      // each now has two outgoing calls.
      Tree.Curve("c3_0_1", "own10617", new Vector2(-48.341f, -12.774f));
      Tree.Curve("g2_r_6", "own11150", new Vector2(-40.853f, 195.783f));
      Tree.Curve("c3_2_8", "own12712", new Vector2(10.792f, -11.813f));
      Tree.Curve("g4_r_6", "own11151", new Vector2(4f, 0.036f));
      Tree.Curve("c3_1_2", "own12969", new Vector2(-177.835f, -27.835f));
      // own11805 to own11810 start two-step chains, first to own11823 through own11828 and then to
      // own11829 through own11834, at length 32 per step. Within each run the sources are listed
      // as 11808 to 11810 before 11805 to 11807.
      Tree.Curve("own11808", "own11826", new Vector2(12.605f, 29.413f));
      Tree.Curve("own11809", "own11827", new Vector2(-31.778f, -3.763f));
      Tree.Curve("own11810", "own11828", new Vector2(19.267f, -25.55f));
      Tree.Curve("own11805", "own11823", new Vector2(-12.605f, 29.413f));
      Tree.Curve("own11806", "own11824", new Vector2(-19.267f, -25.55f));
      Tree.Curve("own11807", "own11825", new Vector2(31.778f, -3.763f));
      Tree.Curve("own11826", "own11832", new Vector2(26.626f, -17.75f));
      Tree.Curve("own11827", "own11833", new Vector2(2.217f, 31.923f));
      Tree.Curve("own11828", "own11834", new Vector2(-28.709f, -14.134f));
      Tree.Curve("own11823", "own11829", new Vector2(-26.626f, -17.75f));
      Tree.Curve("own11824", "own11830", new Vector2(28.709f, -14.134f));
      Tree.Curve("own11825", "own11831", new Vector2(-2.217f, 31.923f));
      // Two source sets end on the same own11997 to own12002: own11835 to own11840 at length 32,
      // and own11991 to own11996 below it at length 30 (29.698² + 4.243² ≈ 900).
      Tree.Curve("own11838", "own12000", new Vector2(-14.311f, 28.622f));
      Tree.Curve("own11839", "own12001", new Vector2(-17.64f, -26.699f));
      Tree.Curve("own11840", "own12002", new Vector2(31.943f, -1.907f));
      Tree.Curve("own11835", "own11997", new Vector2(14.311f, 28.622f));
      Tree.Curve("own11836", "own11998", new Vector2(-31.943f, -1.907f));
      Tree.Curve("own11837", "own11999", new Vector2(17.64f, -26.699f));
      Tree.Curve("own11994", "own12000", new Vector2(29.698f, 4.243f));
      Tree.Curve("own11995", "own12001", new Vector2(-18.271f, 23.795f));
      Tree.Curve("own11996", "own12002", new Vector2(-11.359f, -27.766f));
      Tree.Curve("own11991", "own11997", new Vector2(-29.698f, 4.243f));
      Tree.Curve("own11992", "own11998", new Vector2(11.359f, -27.766f));
      Tree.Curve("own11993", "own11999", new Vector2(18.271f, 23.795f));
      // A single call of length 52 (30.522² + 42.1² ≈ 2704).
      Tree.Curve("own9974", "own9980", new Vector2(-30.522f, -42.1f));
      // c2_ ids lead into own13738 to own13743 at length 20 (17.928² + 8.865² ≈ 400). The second
      // ids do not follow c2_ suffix order: c2_2_6 goes to own13742 and c2_0_6 goes to own13741.
      Tree.Curve("c2_1_6", "own13738", new Vector2(-17.928f, -8.865f));
      Tree.Curve("c2_3_6", "own13739", new Vector2(16.701f, -11.003f));
      Tree.Curve("c2_5_6", "own13740", new Vector2(1.186f, 19.965f));
      Tree.Curve("c2_2_6", "own13742", new Vector2(-16.701f, -11.003f));
      Tree.Curve("c2_4_6", "own13743", new Vector2(17.848f, -9.024f));
      Tree.Curve("c2_0_6", "own13741", new Vector2(-0.999f, 19.975f));
      // Length 30 (21.213² + 21.213² ≈ 900). The run below feeds these first ids at length 32,
      // giving chains such as c2_1_6 to own13738 to own13744 to own13750.
      Tree.Curve("own13744", "own13750", new Vector2(-21.213f, 21.213f));
      Tree.Curve("own13745", "own13751", new Vector2(-8.073f, -28.893f));
      Tree.Curve("own13746", "own13752", new Vector2(29.029f, 7.573f));
      Tree.Curve("own13747", "own13753", new Vector2(-29.029f, 7.573f));
      Tree.Curve("own13748", "own13754", new Vector2(8.073f, -28.893f));
      Tree.Curve("own13749", "own13755", new Vector2(21.213f, 21.213f));
      Tree.Curve("own13738", "own13744", new Vector2(31.753f, 3.969f));
      Tree.Curve("own13739", "own13745", new Vector2(-19.2f, 25.6f));
      Tree.Curve("own13740", "own13746", new Vector2(-12.701f, -29.371f));
      Tree.Curve("own13741", "own13747", new Vector2(12.701f, -29.371f));
      Tree.Curve("own13742", "own13748", new Vector2(19.2f, 25.6f));
      Tree.Curve("own13743", "own13749", new Vector2(-31.753f, 3.969f));
      // Every vector from here to the end has length 24 (12.037² + 20.763² ≈ 576). own13756
      // reaches own13774 by two paths: (-24, 0) to own13762 and then (-13.313, 19.969), or
      // (13.313, -19.969) to own13768 and then (24, 0).
      Tree.Curve("own13768", "own13774", new Vector2(24f, -0f));
      Tree.Curve("own13769", "own13775", new Vector2(-12.037f, 20.763f));
      Tree.Curve("own13770", "own13776", new Vector2(-12.037f, -20.763f));
      Tree.Curve("own13771", "own13777", new Vector2(12.037f, -20.763f));
      Tree.Curve("own13772", "own13778", new Vector2(12.037f, 20.763f));
      Tree.Curve("own13773", "own13779", new Vector2(-24f, 0f));
      Tree.Curve("own13762", "own13774", new Vector2(-13.313f, 19.969f));
      Tree.Curve("own13763", "own13775", new Vector2(-10.331f, -21.662f));
      Tree.Curve("own13764", "own13776", new Vector2(23.941f, 1.686f));
      Tree.Curve("own13765", "own13777", new Vector2(-23.941f, 1.686f));
      Tree.Curve("own13766", "own13778", new Vector2(10.331f, -21.662f));
      Tree.Curve("own13767", "own13779", new Vector2(13.313f, 19.969f));
      // This run negates the own13768 run above element by element, so (24, 0) becomes (-24, 0)
      // and (-12.037, 20.763) becomes (12.037, -20.763). Changing one run without the other breaks
      // that correspondence.
      Tree.Curve("own13756", "own13762", new Vector2(-24f, 0f));
      Tree.Curve("own13757", "own13763", new Vector2(12.037f, -20.763f));
      Tree.Curve("own13758", "own13764", new Vector2(12.037f, 20.763f));
      Tree.Curve("own13759", "own13765", new Vector2(-12.037f, 20.763f));
      Tree.Curve("own13760", "own13766", new Vector2(-12.037f, -20.763f));
      Tree.Curve("own13761", "own13767", new Vector2(24f, -0f));
      // This run likewise negates the own13762 run element by element: for example (-13.313,
      // 19.969) becomes (13.313, -19.969). As a result, the two paths from own13756 sum to
      // opposite vectors.
      Tree.Curve("own13756", "own13768", new Vector2(13.313f, -19.969f));
      Tree.Curve("own13757", "own13769", new Vector2(10.331f, 21.662f));
      Tree.Curve("own13758", "own13770", new Vector2(-23.941f, -1.686f));
      Tree.Curve("own13759", "own13771", new Vector2(23.941f, -1.686f));
      Tree.Curve("own13760", "own13772", new Vector2(-10.331f, 21.662f));
      Tree.Curve("own13761", "own13773", new Vector2(-13.313f, -19.969f));
    }
  }
}
