/*
 * Records a fixed set of links between pairs of string ids by calling Tree.Curve with a source id,
 * a target id and a UnityEngine.Vector2. The calls are split across three private static methods
 * of the partial class CleanTree. Every id and coordinate is a literal, and these methods keep no
 * state of their own. Calls mostly come in blocks of six with consecutive ids on each side, and
 * two blocks run across a method boundary. Many ids occur in more than one call, so the branches
 * and merges between ids come only from repeated literals.
 */
namespace PassiveTree;

public static partial class CleanTree
{
    /// <summary>
    /// The last block here, for sources own9861 to own9864, is completed by the first two calls of
    /// Curves3 (own9865 and own9866). The two methods together hold that block.
    /// </summary>
    private static void Curves2()
    {
        // All six vectors have length 30 and use three directions 120° apart plus their mirror
        // images. (28.460, 9.487) points at about 18.4°, (-22.378, 19.980) at about 138.2° and
        // (-6.340, -29.322) at about 257.8°. The 5th, 4th and 6th calls negate the x of the 1st,
        // 2nd and 3rd. Each target id is its source id plus 12.
        Tree.Curve("own9681", "own9693", new UnityEngine.Vector2(-22.378f, 19.980f));
        Tree.Curve("own9683", "own9695", new UnityEngine.Vector2(-6.340f, -29.322f));
        Tree.Curve("own9685", "own9697", new UnityEngine.Vector2(28.460f, 9.487f));
        Tree.Curve("own9687", "own9699", new UnityEngine.Vector2(6.340f, -29.322f));
        Tree.Curve("own9689", "own9701", new UnityEngine.Vector2(22.378f, 19.980f));
        Tree.Curve("own9691", "own9703", new UnityEngine.Vector2(-28.460f, 9.487f));
        // Same mirrored layout at length 40: 33.920² + 21.200² = 1150.6 + 449.4 = 1600. The
        // targets own9729 to own9739 are sources in the next block, giving chains such as own9717
        // → own9729 → own9741.
        Tree.Curve("own9717", "own9729", new UnityEngine.Vector2(-33.920f, -21.200f));
        Tree.Curve("own9719", "own9731", new UnityEngine.Vector2(35.343f, -18.732f));
        Tree.Curve("own9721", "own9733", new UnityEngine.Vector2(-1.415f, 39.975f));
        Tree.Curve("own9723", "own9735", new UnityEngine.Vector2(-35.343f, -18.732f));
        Tree.Curve("own9725", "own9737", new UnityEngine.Vector2(33.920f, -21.200f));
        Tree.Curve("own9727", "own9739", new UnityEngine.Vector2(1.415f, 39.975f));
        // Continues those chains at length 40, for example 14.045² + 37.453² ≈ 197.3 + 1402.7 =
        // 1600.
        Tree.Curve("own9729", "own9741", new UnityEngine.Vector2(-14.045f, 37.453f));
        Tree.Curve("own9731", "own9743", new UnityEngine.Vector2(-25.415f, -30.888f));
        Tree.Curve("own9733", "own9745", new UnityEngine.Vector2(39.445f, -6.639f));
        Tree.Curve("own9735", "own9747", new UnityEngine.Vector2(25.415f, -30.888f));
        Tree.Curve("own9737", "own9749", new UnityEngine.Vector2(14.045f, 37.453f));
        Tree.Curve("own9739", "own9751", new UnityEngine.Vector2(-39.445f, -6.639f));
        // Much longer vectors of length 140: 11.626² + 139.516² ≈ 135.2 + 19464.7 = 19600. The
        // source ids are not ascending (own9336, own9338, own9340, then own9329, own9331,
        // own9333), and the gap to the target id varies. The pairing rests only on these literals.
        Tree.Curve("own9336", "own9657", new UnityEngine.Vector2(-11.626f, 139.516f));
        Tree.Curve("own9338", "own9659", new UnityEngine.Vector2(-115.124f, -79.664f));
        Tree.Curve("own9340", "own9661", new UnityEngine.Vector2(126.454f, -60.078f));
        Tree.Curve("own9329", "own9663", new UnityEngine.Vector2(115.124f, -79.664f));
        Tree.Curve("own9331", "own9665", new UnityEngine.Vector2(11.626f, 139.516f));
        Tree.Curve("own9333", "own9667", new UnityEngine.Vector2(-126.454f, -60.078f));
        // This block and the next three form merges. own9765 leads to own9771 and also to own9777,
        // and both of those lead to own9783. So own9783 to own9788 are each the target of two
        // calls. Length 40: 10.989² + 38.461² ≈ 120.8 + 1479.2 = 1600.
        Tree.Curve("own9771", "own9783", new UnityEngine.Vector2(-10.989f, 38.461f));
        Tree.Curve("own9772", "own9784", new UnityEngine.Vector2(-28.008f, -28.558f));
        Tree.Curve("own9773", "own9785", new UnityEngine.Vector2(38.773f, -9.830f));
        Tree.Curve("own9774", "own9786", new UnityEngine.Vector2(28.008f, -28.558f));
        Tree.Curve("own9775", "own9787", new UnityEngine.Vector2(10.989f, 38.461f));
        Tree.Curve("own9776", "own9788", new UnityEngine.Vector2(-38.773f, -9.830f));
        // These are the second incoming calls for own9783 to own9788. The source ids here are 6
        // below the targets, not 12. Length 40: 1.713² + 39.963² ≈ 2.9 + 1597.0 = 1600.
        Tree.Curve("own9777", "own9783", new UnityEngine.Vector2(-1.713f, 39.963f));
        Tree.Curve("own9778", "own9784", new UnityEngine.Vector2(-33.629f, -21.659f));
        Tree.Curve("own9779", "own9785", new UnityEngine.Vector2(35.545f, -18.346f));
        Tree.Curve("own9780", "own9786", new UnityEngine.Vector2(33.629f, -21.659f));
        Tree.Curve("own9781", "own9787", new UnityEngine.Vector2(1.713f, 39.963f));
        Tree.Curve("own9782", "own9788", new UnityEngine.Vector2(-35.545f, -18.346f));
        // Sources own9765 to own9770 are each passed twice: here toward own9777 and up, and in the
        // next block toward own9771 and up. Length 40: 23.362² + 32.469² ≈ 545.8 + 1054.2 = 1600.
        Tree.Curve("own9765", "own9777", new UnityEngine.Vector2(-23.362f, -32.469f));
        Tree.Curve("own9766", "own9778", new UnityEngine.Vector2(39.805f, -3.941f));
        Tree.Curve("own9767", "own9779", new UnityEngine.Vector2(-16.612f, 36.388f));
        Tree.Curve("own9768", "own9780", new UnityEngine.Vector2(-39.805f, -3.941f));
        Tree.Curve("own9769", "own9781", new UnityEngine.Vector2(23.362f, -32.469f));
        Tree.Curve("own9770", "own9782", new UnityEngine.Vector2(16.612f, 36.388f));
        // The second outgoing call for each of own9765 to own9770. Length 40: 32.657² + 23.099² ≈
        // 1066.5 + 533.6 = 1600.
        Tree.Curve("own9765", "own9771", new UnityEngine.Vector2(32.657f, -23.099f));
        Tree.Curve("own9766", "own9772", new UnityEngine.Vector2(3.586f, 39.839f));
        Tree.Curve("own9767", "own9773", new UnityEngine.Vector2(-36.318f, -16.762f));
        Tree.Curve("own9768", "own9774", new UnityEngine.Vector2(-3.586f, 39.839f));
        Tree.Curve("own9769", "own9775", new UnityEngine.Vector2(-32.657f, -23.099f));
        Tree.Curve("own9770", "own9776", new UnityEngine.Vector2(36.318f, -16.762f));
        // Length 30, but the six vectors take only three values: (25.940, -15.070) at about -30°,
        // (0, 30) at 90° and (-25.940, -15.070) at about 210°. The first and fifth entries are
        // equal here, not x-negated as in the mirrored blocks. The literal -0.000f compares equal
        // to 0.000f as a float.
        Tree.Curve("own9825", "own9837", new UnityEngine.Vector2(25.940f, -15.070f));
        Tree.Curve("own9826", "own9838", new UnityEngine.Vector2(-0.000f, 30.000f));
        Tree.Curve("own9827", "own9839", new UnityEngine.Vector2(-25.940f, -15.070f));
        Tree.Curve("own9828", "own9840", new UnityEngine.Vector2(-25.940f, -15.070f));
        Tree.Curve("own9829", "own9841", new UnityEngine.Vector2(25.940f, -15.070f));
        Tree.Curve("own9830", "own9842", new UnityEngine.Vector2(0.000f, 30.000f));
        // own9825 to own9830 branch a second time, toward own9831 and up. Length 30: 13.416² +
        // 26.833² ≈ 180 + 720 = 900.
        Tree.Curve("own9825", "own9831", new UnityEngine.Vector2(13.416f, 26.833f));
        Tree.Curve("own9826", "own9832", new UnityEngine.Vector2(-29.939f, -1.916f));
        Tree.Curve("own9827", "own9833", new UnityEngine.Vector2(16.585f, -24.998f));
        Tree.Curve("own9828", "own9834", new UnityEngine.Vector2(-13.416f, 26.833f));
        Tree.Curve("own9829", "own9835", new UnityEngine.Vector2(-16.585f, -24.998f));
        Tree.Curve("own9830", "own9836", new UnityEngine.Vector2(29.939f, -1.916f));
        // Length 60: 58.048² + 15.182² ≈ 3369.6 + 230.5 = 3600. The targets own9879 to own9884 get
        // a second incoming call each from g0_r_2, g2_r_2 or g4_r_2 in Curves4.
        Tree.Curve("own9873", "own9879", new UnityEngine.Vector2(58.048f, -15.182f));
        Tree.Curve("own9874", "own9880", new UnityEngine.Vector2(-15.598f, 57.937f));
        Tree.Curve("own9875", "own9881", new UnityEngine.Vector2(-42.204f, -42.648f));
        Tree.Curve("own9876", "own9882", new UnityEngine.Vector2(15.598f, 57.937f));
        Tree.Curve("own9877", "own9883", new UnityEngine.Vector2(-58.048f, -15.182f));
        Tree.Curve("own9878", "own9884", new UnityEngine.Vector2(42.204f, -42.648f));
        // Vectors of length about 58, for example 57.730² + 5.587² ≈ 3332.8 + 31.2 = 3364 = 58².
        // own9855 to own9860 also branch toward own9885 and up in the next block.
        Tree.Curve("own9855", "own9861", new UnityEngine.Vector2(-57.730f, 5.587f));
        Tree.Curve("own9856", "own9862", new UnityEngine.Vector2(24.070f, -52.770f));
        Tree.Curve("own9857", "own9863", new UnityEngine.Vector2(33.448f, 47.384f));
        Tree.Curve("own9858", "own9864", new UnityEngine.Vector2(-24.070f, -52.770f));
        Tree.Curve("own9859", "own9865", new UnityEngine.Vector2(57.735f, 5.543f));
        Tree.Curve("own9860", "own9866", new UnityEngine.Vector2(-33.756f, 47.165f));
        // The second branch from own9855 to own9860, at length 24: 23.115² + 6.459² ≈ 534.3 + 41.7
        // = 576.
        Tree.Curve("own9855", "own9885", new UnityEngine.Vector2(-23.115f, 6.459f));
        Tree.Curve("own9856", "own9886", new UnityEngine.Vector2(5.982f, -23.243f));
        Tree.Curve("own9857", "own9887", new UnityEngine.Vector2(17.224f, 16.713f));
        Tree.Curve("own9858", "own9888", new UnityEngine.Vector2(-5.982f, -23.243f));
        Tree.Curve("own9859", "own9889", new UnityEngine.Vector2(23.102f, 6.503f));
        Tree.Curve("own9860", "own9890", new UnityEngine.Vector2(-17.141f, 16.798f));
        // Continues from own9879 to own9891 at length 24 (23.534² + 4.707² ≈ 553.9 + 22.2 = 576).
        // The next block takes own9891 on to own9897.
        Tree.Curve("own9879", "own9891", new UnityEngine.Vector2(23.534f, -4.707f));
        Tree.Curve("own9880", "own9892", new UnityEngine.Vector2(-7.807f, 22.695f));
        Tree.Curve("own9881", "own9893", new UnityEngine.Vector2(-15.843f, -18.028f));
        Tree.Curve("own9882", "own9894", new UnityEngine.Vector2(7.807f, 22.695f));
        Tree.Curve("own9883", "own9895", new UnityEngine.Vector2(-23.534f, -4.707f));
        Tree.Curve("own9884", "own9896", new UnityEngine.Vector2(15.843f, -18.028f));
        // Length 26: 7.471² + 24.903² ≈ 55.8 + 620.2 = 676. own9897 to own9902 are also targets of
        // the next block, so each is reached from two sources.
        Tree.Curve("own9891", "own9897", new UnityEngine.Vector2(-7.471f, 24.903f));
        Tree.Curve("own9892", "own9898", new UnityEngine.Vector2(-17.881f, -18.875f));
        Tree.Curve("own9893", "own9899", new UnityEngine.Vector2(25.309f, -5.955f));
        Tree.Curve("own9894", "own9900", new UnityEngine.Vector2(17.881f, -18.875f));
        Tree.Curve("own9895", "own9901", new UnityEngine.Vector2(7.471f, 24.903f));
        Tree.Curve("own9896", "own9902", new UnityEngine.Vector2(-25.309f, -5.955f));
        // The second route into own9897 to own9902, from own9885 and up. Length 26: 15.600² +
        // 20.800² = 243.36 + 432.64 = 676.
        Tree.Curve("own9885", "own9897", new UnityEngine.Vector2(15.600f, 20.800f));
        Tree.Curve("own9886", "own9898", new UnityEngine.Vector2(-25.811f, 3.129f));
        Tree.Curve("own9887", "own9899", new UnityEngine.Vector2(10.148f, -23.938f));
        Tree.Curve("own9888", "own9900", new UnityEngine.Vector2(25.811f, 3.129f));
        Tree.Curve("own9889", "own9901", new UnityEngine.Vector2(-15.600f, 20.800f));
        Tree.Curve("own9890", "own9902", new UnityEngine.Vector2(-10.148f, -23.938f));
        // First four calls of a block of six at length 26 (10.759² + 23.670² ≈ 115.8 + 560.3 =
        // 676). own9865 and own9866 follow at the start of Curves3.
        Tree.Curve("own9861", "own9867", new UnityEngine.Vector2(10.759f, -23.670f));
        Tree.Curve("own9862", "own9868", new UnityEngine.Vector2(15.112f, 21.157f));
        Tree.Curve("own9863", "own9869", new UnityEngine.Vector2(-25.871f, 2.587f));
        Tree.Curve("own9864", "own9870", new UnityEngine.Vector2(-15.112f, 21.157f));
    }

    /// <summary>
    /// Opens by finishing the block begun at the end of Curves2. Closes with the first two calls of
    /// a block that Curves4 completes.
    /// </summary>
    private static void Curves3()
    {
        Tree.Curve("own9865", "own9871", new UnityEngine.Vector2(-10.759f, -23.670f));
        Tree.Curve("own9866", "own9872", new UnityEngine.Vector2(25.871f, 2.587f));
        // (-18.385, -18.385) has length 26 (338 + 338 = 676) and points at 225°. These calls link
        // own9867 and up to own9873 and up, which Curves2 links on to own9879 and up. Following
        // that chain means reading both methods.
        Tree.Curve("own9867", "own9873", new UnityEngine.Vector2(-18.385f, -18.385f));
        Tree.Curve("own9868", "own9874", new UnityEngine.Vector2(25.141f, -6.628f));
        Tree.Curve("own9869", "own9875", new UnityEngine.Vector2(-6.899f, 25.068f));
        Tree.Curve("own9870", "own9876", new UnityEngine.Vector2(-25.141f, -6.628f));
        Tree.Curve("own9871", "own9877", new UnityEngine.Vector2(18.385f, -18.385f));
        Tree.Curve("own9872", "own9878", new UnityEngine.Vector2(6.899f, 25.068f));
        // own9867 to own9872 branch a second time, toward own9939 and up. Length 56: 14.252² +
        // 54.156² ≈ 203.1 + 2932.9 = 3136.
        Tree.Curve("own9867", "own9939", new UnityEngine.Vector2(-14.252f, -54.156f));
        Tree.Curve("own9868", "own9940", new UnityEngine.Vector2(54.014f, 14.783f));
        Tree.Curve("own9869", "own9941", new UnityEngine.Vector2(-39.882f, 39.312f));
        Tree.Curve("own9870", "own9942", new UnityEngine.Vector2(-54.014f, 14.783f));
        Tree.Curve("own9871", "own9943", new UnityEngine.Vector2(14.252f, -54.156f));
        Tree.Curve("own9872", "own9944", new UnityEngine.Vector2(39.882f, 39.312f));
        // Here each source id (own10005 to own10010) is higher than its target (own9933 to
        // own9938). The ids are passed in the order written, and nothing here reorders them.
        // Length 74: 15.814² + 72.291² ≈ 250.1 + 5226.0 = 5476.
        Tree.Curve("own10005", "own9933", new UnityEngine.Vector2(-15.814f, -72.291f));
        Tree.Curve("own10006", "own9934", new UnityEngine.Vector2(70.534f, 22.381f));
        Tree.Curve("own10007", "own9935", new UnityEngine.Vector2(-54.643f, 49.901f));
        Tree.Curve("own10008", "own9936", new UnityEngine.Vector2(-70.534f, 22.381f));
        Tree.Curve("own10009", "own9937", new UnityEngine.Vector2(15.814f, -72.291f));
        Tree.Curve("own10010", "own9938", new UnityEngine.Vector2(54.643f, 49.901f));
        // Start of a merge: own10059 → own10065 → own10083 meets own10071 → own10077 → own10083
        // two blocks below. Length 28: 3.960² + 27.719² ≈ 15.7 + 768.3 = 784.
        Tree.Curve("own10059", "own10065", new UnityEngine.Vector2(-3.960f, -27.719f));
        Tree.Curve("own10060", "own10066", new UnityEngine.Vector2(25.997f, 10.399f));
        Tree.Curve("own10061", "own10067", new UnityEngine.Vector2(-21.864f, 17.491f));
        Tree.Curve("own10062", "own10068", new UnityEngine.Vector2(-25.997f, 10.399f));
        Tree.Curve("own10063", "own10069", new UnityEngine.Vector2(3.960f, -27.719f));
        Tree.Curve("own10064", "own10070", new UnityEngine.Vector2(21.864f, 17.491f));
        // Length 28: 11.030² + 25.736² ≈ 121.7 + 662.3 = 784.
        Tree.Curve("own10065", "own10083", new UnityEngine.Vector2(-11.030f, 25.736f));
        Tree.Curve("own10066", "own10084", new UnityEngine.Vector2(-16.859f, -22.356f));
        Tree.Curve("own10067", "own10085", new UnityEngine.Vector2(27.806f, -3.293f));
        Tree.Curve("own10068", "own10086", new UnityEngine.Vector2(16.859f, -22.356f));
        Tree.Curve("own10069", "own10087", new UnityEngine.Vector2(11.030f, 25.736f));
        Tree.Curve("own10070", "own10088", new UnityEngine.Vector2(-27.806f, -3.293f));
        // The second incoming call for each of own10083 to own10088. The first vector, (25.736,
        // 11.030), is (-11.030, 25.736) from the block above rotated by -90°, since (x, y) becomes
        // (y, -x).
        Tree.Curve("own10077", "own10083", new UnityEngine.Vector2(25.736f, 11.030f));
        Tree.Curve("own10078", "own10084", new UnityEngine.Vector2(-22.532f, 16.622f));
        Tree.Curve("own10079", "own10085", new UnityEngine.Vector2(-3.336f, -27.801f));
        Tree.Curve("own10080", "own10086", new UnityEngine.Vector2(22.532f, 16.622f));
        Tree.Curve("own10081", "own10087", new UnityEngine.Vector2(-25.736f, 11.030f));
        Tree.Curve("own10082", "own10088", new UnityEngine.Vector2(3.336f, -27.801f));
        // Length 28: (0, -28) points at 270°, and 24.286² + 13.935² ≈ 589.8 + 194.2 = 784. These
        // calls feed own10077 and up, which the block above carries on to own10083 and up.
        Tree.Curve("own10071", "own10077", new UnityEngine.Vector2(-0.000f, -28.000f));
        Tree.Curve("own10072", "own10078", new UnityEngine.Vector2(24.286f, 13.935f));
        Tree.Curve("own10073", "own10079", new UnityEngine.Vector2(-24.286f, 13.935f));
        Tree.Curve("own10074", "own10080", new UnityEngine.Vector2(-24.286f, 13.935f));
        Tree.Curve("own10075", "own10081", new UnityEngine.Vector2(0.000f, -28.000f));
        Tree.Curve("own10076", "own10082", new UnityEngine.Vector2(24.114f, 14.231f));
        // Length 30: 3.721² + 29.768² ≈ 13.8 + 886.1 = 900. The next block leads into these
        // sources, giving own10095 → own10101 → own10107.
        Tree.Curve("own10101", "own10107", new UnityEngine.Vector2(-3.721f, 29.768f));
        Tree.Curve("own10102", "own10108", new UnityEngine.Vector2(-23.820f, -18.237f));
        Tree.Curve("own10103", "own10109", new UnityEngine.Vector2(27.670f, -11.592f));
        Tree.Curve("own10104", "own10110", new UnityEngine.Vector2(23.820f, -18.237f));
        Tree.Curve("own10105", "own10111", new UnityEngine.Vector2(3.721f, 29.768f));
        Tree.Curve("own10106", "own10112", new UnityEngine.Vector2(-27.670f, -11.592f));
        // Length 32: 29.413² + 12.605² ≈ 865.1 + 158.9 = 1024.
        Tree.Curve("own10095", "own10101", new UnityEngine.Vector2(29.413f, -12.605f));
        Tree.Curve("own10096", "own10102", new UnityEngine.Vector2(-3.763f, 31.778f));
        Tree.Curve("own10097", "own10103", new UnityEngine.Vector2(-25.550f, -19.267f));
        Tree.Curve("own10098", "own10104", new UnityEngine.Vector2(3.763f, 31.778f));
        Tree.Curve("own10099", "own10105", new UnityEngine.Vector2(-29.413f, -12.605f));
        Tree.Curve("own10100", "own10106", new UnityEngine.Vector2(25.550f, -19.267f));
        // Length 20: 11.094² + 16.641² ≈ 123.1 + 276.9 = 400. own10149 to own10154 are reached
        // both from own10137 and up here and from own10143 and up in the next block.
        Tree.Curve("own10137", "own10149", new UnityEngine.Vector2(11.094f, -16.641f));
        Tree.Curve("own10138", "own10150", new UnityEngine.Vector2(8.834f, 17.943f));
        Tree.Curve("own10139", "own10151", new UnityEngine.Vector2(-19.952f, -1.386f));
        Tree.Curve("own10140", "own10152", new UnityEngine.Vector2(-8.834f, 17.943f));
        Tree.Curve("own10141", "own10153", new UnityEngine.Vector2(-11.094f, -16.641f));
        Tree.Curve("own10142", "own10154", new UnityEngine.Vector2(19.952f, -1.386f));
        // Uses the same six vector values as the block above, in a different order. So each
        // target's two incoming calls carry different vectors, for example own10149 gets (11.094,
        // -16.641) and (-11.094, -16.641).
        Tree.Curve("own10143", "own10149", new UnityEngine.Vector2(-11.094f, -16.641f));
        Tree.Curve("own10144", "own10150", new UnityEngine.Vector2(19.952f, -1.386f));
        Tree.Curve("own10145", "own10151", new UnityEngine.Vector2(-8.834f, 17.943f));
        Tree.Curve("own10146", "own10152", new UnityEngine.Vector2(-19.952f, -1.386f));
        Tree.Curve("own10147", "own10153", new UnityEngine.Vector2(11.094f, -16.641f));
        Tree.Curve("own10148", "own10154", new UnityEngine.Vector2(8.834f, 17.943f));
        // own10131 to own10136 branch twice, to own10137 and up here and to own10143 and up below.
        // Every vector has length 26: 21.633² + 14.422² ≈ 468.0 + 208.0 = 676.
        Tree.Curve("own10131", "own10137", new UnityEngine.Vector2(-21.633f, -14.422f));
        Tree.Curve("own10132", "own10138", new UnityEngine.Vector2(23.398f, -11.337f));
        Tree.Curve("own10133", "own10139", new UnityEngine.Vector2(-1.697f, 25.945f));
        Tree.Curve("own10134", "own10140", new UnityEngine.Vector2(-23.398f, -11.337f));
        Tree.Curve("own10135", "own10141", new UnityEngine.Vector2(21.633f, -14.422f));
        Tree.Curve("own10136", "own10142", new UnityEngine.Vector2(1.697f, 25.945f));
        Tree.Curve("own10131", "own10143", new UnityEngine.Vector2(21.633f, -14.422f));
        Tree.Curve("own10132", "own10144", new UnityEngine.Vector2(1.697f, 25.945f));
        Tree.Curve("own10133", "own10145", new UnityEngine.Vector2(-23.398f, -11.337f));
        Tree.Curve("own10134", "own10146", new UnityEngine.Vector2(-1.697f, 25.945f));
        Tree.Curve("own10135", "own10147", new UnityEngine.Vector2(-21.633f, -14.422f));
        Tree.Curve("own10136", "own10148", new UnityEngine.Vector2(23.398f, -11.337f));
        // Length 16: 2.630² + 15.782² ≈ 6.9 + 249.1 = 256. own10167 and up also branch toward
        // own10179 and up in the next block.
        Tree.Curve("own10167", "own10173", new UnityEngine.Vector2(2.630f, -15.782f));
        Tree.Curve("own10168", "own10174", new UnityEngine.Vector2(12.313f, 10.217f));
        Tree.Curve("own10169", "own10175", new UnityEngine.Vector2(-15.013f, 5.531f));
        Tree.Curve("own10170", "own10176", new UnityEngine.Vector2(-12.313f, 10.217f));
        Tree.Curve("own10171", "own10177", new UnityEngine.Vector2(-2.630f, -15.782f));
        Tree.Curve("own10172", "own10178", new UnityEngine.Vector2(15.013f, 5.531f));
        // Second branch at length 16: 5.060² + 15.179² ≈ 25.6 + 230.4 = 256.
        Tree.Curve("own10167", "own10179", new UnityEngine.Vector2(-5.060f, -15.179f));
        Tree.Curve("own10168", "own10180", new UnityEngine.Vector2(15.659f, 3.283f));
        Tree.Curve("own10169", "own10181", new UnityEngine.Vector2(-10.661f, 11.930f));
        Tree.Curve("own10170", "own10182", new UnityEngine.Vector2(-15.659f, 3.283f));
        Tree.Curve("own10171", "own10183", new UnityEngine.Vector2(4.985f, -15.204f));
        Tree.Curve("own10172", "own10184", new UnityEngine.Vector2(10.536f, 12.041f));
        // Continues from own10173 to own10185 at length 16: 15.384² + 4.396² ≈ 236.7 + 19.3 = 256.
        Tree.Curve("own10173", "own10185", new UnityEngine.Vector2(15.384f, -4.396f));
        Tree.Curve("own10174", "own10186", new UnityEngine.Vector2(-3.776f, 15.548f));
        Tree.Curve("own10175", "own10187", new UnityEngine.Vector2(-11.638f, -10.980f));
        Tree.Curve("own10176", "own10188", new UnityEngine.Vector2(3.776f, 15.548f));
        Tree.Curve("own10177", "own10189", new UnityEngine.Vector2(-15.384f, -4.396f));
        Tree.Curve("own10178", "own10190", new UnityEngine.Vector2(11.638f, -10.980f));
        // Continues from own10179 to own10191. These are only the first two calls of this block,
        // and own10181 to own10184 follow at the start of Curves4. (-16, 0) has length 16.
        Tree.Curve("own10179", "own10191", new UnityEngine.Vector2(-16.000f, 0.000f));
        Tree.Curve("own10180", "own10192", new UnityEngine.Vector2(7.963f, -13.878f));
    }

    /// <summary>
    /// Last batch. It finishes the block begun at the end of Curves3 and then adds the links from
    /// the g0_r_2, g2_r_2 and g4_r_2 ids.
    /// </summary>
    private static void Curves4()
    {
        // Completes own10181 to own10184 → own10193 to own10196 at length 16: 7.963² + 13.878² ≈
        // 63.4 + 192.6 = 256.
        Tree.Curve("own10181", "own10193", new UnityEngine.Vector2(7.963f, 13.878f));
        Tree.Curve("own10182", "own10194", new UnityEngine.Vector2(-7.963f, -13.878f));
        Tree.Curve("own10183", "own10195", new UnityEngine.Vector2(15.998f, 0.229f));
        Tree.Curve("own10184", "own10196", new UnityEngine.Vector2(-8.062f, 13.820f));
        // Three ids outside the ownNNNN numbering are each passed twice. g2_r_2 goes to own9879
        // and own9882, g4_r_2 to own9880 and own9883, and g0_r_2 to own9881 and own9884. Each of
        // these targets is also reached from Curves2. Length 60: 40.360² + 44.396² ≈ 1628.9 +
        // 1971.1 = 3600.
        Tree.Curve("g2_r_2", "own9879", new UnityEngine.Vector2(40.360f, 44.396f));
        Tree.Curve("g4_r_2", "own9880", new UnityEngine.Vector2(-58.634f, 12.732f));
        Tree.Curve("g0_r_2", "own9881", new UnityEngine.Vector2(18.469f, -57.087f));
        Tree.Curve("g2_r_2", "own9882", new UnityEngine.Vector2(58.767f, 12.099f));
        Tree.Curve("g4_r_2", "own9883", new UnityEngine.Vector2(-39.926f, 44.787f));
        Tree.Curve("g0_r_2", "own9884", new UnityEngine.Vector2(-19.078f, -56.886f));
        // own10221 to own10226 are reached both from own10209 and up here and from own10215 and up
        // in the next block. Length 16: 14.046² + 7.662² ≈ 197.3 + 58.7 = 256.
        Tree.Curve("own10209", "own10221", new UnityEngine.Vector2(14.046f, 7.662f));
        Tree.Curve("own10210", "own10222", new UnityEngine.Vector2(-13.675f, 8.307f));
        Tree.Curve("own10211", "own10223", new UnityEngine.Vector2(-0.384f, -15.995f));
        Tree.Curve("own10212", "own10224", new UnityEngine.Vector2(13.675f, 8.307f));
        Tree.Curve("own10213", "own10225", new UnityEngine.Vector2(-14.046f, 7.662f));
        Tree.Curve("own10214", "own10226", new UnityEngine.Vector2(0.384f, -15.995f));
        Tree.Curve("own10215", "own10221", new UnityEngine.Vector2(-14.046f, 7.662f));
        Tree.Curve("own10216", "own10222", new UnityEngine.Vector2(0.384f, -15.995f));
        Tree.Curve("own10217", "own10223", new UnityEngine.Vector2(13.675f, 8.307f));
        Tree.Curve("own10218", "own10224", new UnityEngine.Vector2(-0.384f, -15.995f));
        Tree.Curve("own10219", "own10225", new UnityEngine.Vector2(14.046f, 7.662f));
        Tree.Curve("own10220", "own10226", new UnityEngine.Vector2(-13.675f, 8.307f));
        // Length 78: 74.710² + 22.413² ≈ 5581.6 + 502.3 = 6084. The first three vectors point at
        // about 16.7°, 136.7° and 256.7°. The rest x-negate them in the usual 5th/4th/6th order.
        Tree.Curve("own10251", "own10263", new UnityEngine.Vector2(74.710f, 22.413f));
        Tree.Curve("own10252", "own10264", new UnityEngine.Vector2(-56.811f, 53.447f));
        Tree.Curve("own10253", "own10265", new UnityEngine.Vector2(-17.948f, -75.907f));
        Tree.Curve("own10254", "own10266", new UnityEngine.Vector2(56.811f, 53.447f));
        Tree.Curve("own10255", "own10267", new UnityEngine.Vector2(-74.710f, 22.413f));
        Tree.Curve("own10256", "own10268", new UnityEngine.Vector2(17.948f, -75.907f));
        // The second incoming call for own10263 to own10268, from own10257 and up. Length 78:
        // 7.395² + 77.649² ≈ 54.7 + 6029.3 = 6084.
        Tree.Curve("own10257", "own10263", new UnityEngine.Vector2(7.395f, 77.649f));
        Tree.Curve("own10258", "own10264", new UnityEngine.Vector2(-71.047f, -32.193f));
        Tree.Curve("own10259", "own10265", new UnityEngine.Vector2(63.446f, -45.371f));
        Tree.Curve("own10260", "own10266", new UnityEngine.Vector2(71.047f, -32.193f));
        Tree.Curve("own10261", "own10267", new UnityEngine.Vector2(-7.395f, 77.649f));
        Tree.Curve("own10262", "own10268", new UnityEngine.Vector2(-63.446f, -45.371f));
        // These calls come before the ones that lead into them. The chains start at own10269 two
        // blocks below and run own10269 → own10275 → own10287 and own10269 → own10281 → own10287.
        // Length 36: 35.452² + 6.256² ≈ 1256.8 + 39.1 = 1296.
        Tree.Curve("own10281", "own10287", new UnityEngine.Vector2(35.452f, -6.256f));
        Tree.Curve("own10282", "own10288", new UnityEngine.Vector2(-12.320f, 33.826f));
        Tree.Curve("own10283", "own10289", new UnityEngine.Vector2(-23.170f, -27.553f));
        Tree.Curve("own10284", "own10290", new UnityEngine.Vector2(12.320f, 33.826f));
        Tree.Curve("own10285", "own10291", new UnityEngine.Vector2(-35.452f, -6.256f));
        Tree.Curve("own10286", "own10292", new UnityEngine.Vector2(23.170f, -27.553f));
        Tree.Curve("own10275", "own10287", new UnityEngine.Vector2(-14.429f, 32.982f));
        Tree.Curve("own10276", "own10288", new UnityEngine.Vector2(-21.334f, -28.998f));
        Tree.Curve("own10277", "own10289", new UnityEngine.Vector2(35.762f, -4.134f));
        Tree.Curve("own10278", "own10290", new UnityEngine.Vector2(21.334f, -28.998f));
        Tree.Curve("own10279", "own10291", new UnityEngine.Vector2(14.429f, 32.982f));
        Tree.Curve("own10280", "own10292", new UnityEngine.Vector2(-35.762f, -4.134f));
        // Roots of those chains at length 36: 3.259² + 35.852² ≈ 10.6 + 1285.4 = 1296.
        Tree.Curve("own10269", "own10275", new UnityEngine.Vector2(-3.259f, 35.852f));
        Tree.Curve("own10270", "own10276", new UnityEngine.Vector2(-29.492f, -20.645f));
        Tree.Curve("own10271", "own10277", new UnityEngine.Vector2(32.581f, -15.313f));
        Tree.Curve("own10272", "own10278", new UnityEngine.Vector2(29.492f, -20.645f));
        Tree.Curve("own10273", "own10279", new UnityEngine.Vector2(3.259f, 35.852f));
        Tree.Curve("own10274", "own10280", new UnityEngine.Vector2(-32.581f, -15.313f));
        Tree.Curve("own10269", "own10281", new UnityEngine.Vector2(35.419f, 6.440f));
        Tree.Curve("own10270", "own10282", new UnityEngine.Vector2(-23.268f, 27.470f));
        Tree.Curve("own10271", "own10283", new UnityEngine.Vector2(-12.251f, -33.851f));
        Tree.Curve("own10272", "own10284", new UnityEngine.Vector2(23.268f, 27.470f));
        Tree.Curve("own10273", "own10285", new UnityEngine.Vector2(-35.419f, 6.440f));
        Tree.Curve("own10274", "own10286", new UnityEngine.Vector2(12.251f, -33.851f));
        // Length 40: 30.729² + 25.607² ≈ 944.3 + 655.7 = 1600. Their sources own10305 and up are
        // fed from own10299 and up further down.
        Tree.Curve("own10305", "own10311", new UnityEngine.Vector2(30.729f, -25.607f));
        Tree.Curve("own10306", "own10312", new UnityEngine.Vector2(7.155f, 39.355f));
        Tree.Curve("own10307", "own10313", new UnityEngine.Vector2(-37.577f, -13.710f));
        Tree.Curve("own10308", "own10314", new UnityEngine.Vector2(-7.155f, 39.355f));
        Tree.Curve("own10309", "own10315", new UnityEngine.Vector2(-30.729f, -25.607f));
        Tree.Curve("own10310", "own10316", new UnityEngine.Vector2(37.577f, -13.710f));
        // A parallel length-40 block fed from the same own10299 and up: 33.282² + 22.188² ≈ 1107.7
        // + 492.3 = 1600.
        Tree.Curve("own10317", "own10323", new UnityEngine.Vector2(-33.282f, 22.188f));
        Tree.Curve("own10318", "own10324", new UnityEngine.Vector2(-2.771f, -39.904f));
        Tree.Curve("own10319", "own10325", new UnityEngine.Vector2(35.887f, 17.667f));
        Tree.Curve("own10320", "own10326", new UnityEngine.Vector2(2.771f, -39.904f));
        Tree.Curve("own10321", "own10327", new UnityEngine.Vector2(33.282f, 22.188f));
        Tree.Curve("own10322", "own10328", new UnityEngine.Vector2(-35.887f, 17.667f));
        // Short length-8 links: 2.809² + 7.491² ≈ 7.9 + 56.1 = 64. own10299 feeds both own10305
        // here and own10317 in the next block.
        Tree.Curve("own10299", "own10305", new UnityEngine.Vector2(-2.809f, -7.491f));
        Tree.Curve("own10300", "own10306", new UnityEngine.Vector2(7.891f, 1.315f));
        Tree.Curve("own10301", "own10307", new UnityEngine.Vector2(-5.066f, 6.192f));
        Tree.Curve("own10302", "own10308", new UnityEngine.Vector2(-7.891f, 1.315f));
        Tree.Curve("own10303", "own10309", new UnityEngine.Vector2(2.809f, -7.491f));
        Tree.Curve("own10304", "own10310", new UnityEngine.Vector2(5.066f, 6.192f));
        // The second branch at length 8: 6.510² + 4.650² ≈ 42.4 + 21.6 = 64.
        Tree.Curve("own10299", "own10317", new UnityEngine.Vector2(-6.510f, -4.650f));
        Tree.Curve("own10300", "own10318", new UnityEngine.Vector2(7.299f, -3.275f));
        Tree.Curve("own10301", "own10319", new UnityEngine.Vector2(-0.750f, 7.965f));
        Tree.Curve("own10302", "own10320", new UnityEngine.Vector2(-7.299f, -3.275f));
        Tree.Curve("own10303", "own10321", new UnityEngine.Vector2(6.510f, -4.650f));
        Tree.Curve("own10304", "own10322", new UnityEngine.Vector2(0.750f, 7.965f));
        // Length 22: 3.111² + 21.779² ≈ 9.7 + 474.3 = 484. The next block feeds these sources,
        // giving own10335 → own10341 → own10347.
        Tree.Curve("own10341", "own10347", new UnityEngine.Vector2(-3.111f, 21.779f));
        Tree.Curve("own10342", "own10348", new UnityEngine.Vector2(-17.179f, -13.743f));
        Tree.Curve("own10343", "own10349", new UnityEngine.Vector2(20.426f, -8.171f));
        Tree.Curve("own10344", "own10350", new UnityEngine.Vector2(17.179f, -13.743f));
        Tree.Curve("own10345", "own10351", new UnityEngine.Vector2(3.111f, 21.779f));
        Tree.Curve("own10346", "own10352", new UnityEngine.Vector2(-20.426f, -8.171f));
        // Length 24: 23.077² + 6.593² ≈ 532.5 + 43.5 = 576.
        Tree.Curve("own10335", "own10341", new UnityEngine.Vector2(-23.077f, 6.593f));
        Tree.Curve("own10336", "own10342", new UnityEngine.Vector2(5.977f, -23.244f));
        Tree.Curve("own10337", "own10343", new UnityEngine.Vector2(17.300f, 16.635f));
        Tree.Curve("own10338", "own10344", new UnityEngine.Vector2(-5.977f, -23.244f));
        Tree.Curve("own10339", "own10345", new UnityEngine.Vector2(23.162f, 6.287f));
        Tree.Curve("own10340", "own10346", new UnityEngine.Vector2(-17.135f, 16.805f));
        // Final block, at length 30: 26.225² + 14.569² ≈ 687.7 + 212.3 = 900. The 5th, 4th and 6th
        // vectors x-negate the 1st, 2nd and 3rd, as in the first block of Curves2.
        Tree.Curve("own10365", "own10371", new UnityEngine.Vector2(26.225f, -14.569f));
        Tree.Curve("own10366", "own10372", new UnityEngine.Vector2(-0.291f, 29.999f));
        Tree.Curve("own10367", "own10373", new UnityEngine.Vector2(-25.776f, -15.350f));
        Tree.Curve("own10368", "own10374", new UnityEngine.Vector2(0.291f, 29.999f));
        Tree.Curve("own10369", "own10375", new UnityEngine.Vector2(-26.225f, -14.569f));
        Tree.Curve("own10370", "own10376", new UnityEngine.Vector2(25.776f, -15.350f));
    }
}
