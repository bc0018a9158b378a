/*
 * Makes a fixed, hard-coded sequence of Tree.Curve calls split across three private static methods
 * of the partial CleanTree class. Each call passes two string identifiers and a literal Vector2
 * from UnityEngine. The methods have no parameters, branches or locals, so every run makes the
 * same calls in the same order. Most calls come in runs of six whose identifiers rise by one in
 * step. The six vectors in a run are related: the first three are roughly 120-degree rotations of
 * one another, and the last three are their left-right mirrors. Identifiers often recur across
 * runs and across the three methods, so the calls link into chains.
 */
using UnityEngine;

namespace PassiveTree
{
  public static partial class CleanTree
  {
    /// <summary>
    /// Because it is private, only code inside CleanTree can call it. It passes only literals, so
    /// moving, adding or deleting a line changes exactly one Tree.Curve call and nothing else here.
    /// </summary>
    private static void Curves11()
    {
      // This run has four calls instead of six. The first and third vectors, (33.999, -0.21) and
      // (-33.999, -0.21), differ only in the sign of x.
      Tree.Curve("own11846", "own11852", new Vector2(33.999f, -0.21f));
      Tree.Curve("own11841", "own11847", new Vector2(16.869f, 29.52f));
      Tree.Curve("own11842", "own11848", new Vector2(-33.999f, -0.21f));
      Tree.Curve("own11843", "own11849", new Vector2(17.275f, -29.284f));
      // A typical run of six: sources own11877 to own11882 pair with own9430, own9432, own9434,
      // own9424, own9426 and own9428. Rotating (15.114, -13.099) by 120 degrees gives x =
      // -0.5*15.114 + 0.866*13.099, about 3.79, and y = 0.866*15.114 + 0.5*13.099, about 19.64.
      // That matches the next line. The fourth vector (-15.114, -13.099) mirrors the first, the
      // sixth mirrors the second, and the fifth mirrors the third.
      Tree.Curve("own11877", "own9430", new Vector2(15.114f, -13.099f));
      Tree.Curve("own11878", "own9432", new Vector2(3.793f, 19.637f));
      Tree.Curve("own11879", "own9434", new Vector2(-18.882f, -6.592f));
      Tree.Curve("own11880", "own9424", new Vector2(-15.114f, -13.099f));
      Tree.Curve("own11881", "own9426", new Vector2(18.882f, -6.592f));
      Tree.Curve("own11882", "own9428", new Vector2(-3.793f, 19.637f));
      // The same six sources as the run above appear again with new targets, each 6 above its
      // source, so one identifier can appear in several calls. The vectors keep the
      // rotate-and-mirror pattern, e.g. (17.65, -3.53) here and (-17.65, -3.53) three lines down.
      Tree.Curve("own11877", "own11883", new Vector2(17.65f, -3.53f));
      Tree.Curve("own11878", "own11884", new Vector2(-5.851f, 17.022f));
      Tree.Curve("own11879", "own11885", new Vector2(-11.903f, -13.502f));
      Tree.Curve("own11880", "own11886", new Vector2(-17.65f, -3.53f));
      Tree.Curve("own11881", "own11887", new Vector2(11.903f, -13.502f));
      Tree.Curve("own11882", "own11888", new Vector2(5.851f, 17.022f));
      // Targets of the previous run become the sources here (own11883 onward). This chains the
      // identifiers forward in steps of 6 through own11912 by the end of the next three runs.
      Tree.Curve("own11883", "own11889", new Vector2(11.523f, 13.828f));
      Tree.Curve("own11884", "own11890", new Vector2(-17.71f, 3.22f));
      Tree.Curve("own11885", "own11891", new Vector2(6.17f, -16.91f));
      Tree.Curve("own11886", "own11892", new Vector2(-11.523f, 13.828f));
      Tree.Curve("own11887", "own11893", new Vector2(-6.17f, -16.91f));
      Tree.Curve("own11888", "own11894", new Vector2(17.71f, 3.22f));
      Tree.Curve("own11889", "own11895", new Vector2(-2.729f, 21.83f));
      Tree.Curve("own11890", "own11896", new Vector2(-17.468f, -13.374f));
      Tree.Curve("own11891", "own11897", new Vector2(20.291f, -8.5f));
      Tree.Curve("own11892", "own11898", new Vector2(2.729f, 21.83f));
      Tree.Curve("own11893", "own11899", new Vector2(-20.291f, -8.5f));
      Tree.Curve("own11894", "own11900", new Vector2(17.468f, -13.374f));
      Tree.Curve("own11895", "own11901", new Vector2(-21.154f, 6.044f));
      Tree.Curve("own11896", "own11902", new Vector2(5.123f, -21.395f));
      Tree.Curve("own11897", "own11903", new Vector2(15.853f, 15.254f));
      Tree.Curve("own11898", "own11904", new Vector2(21.154f, 6.044f));
      Tree.Curve("own11899", "own11905", new Vector2(-15.853f, 15.254f));
      Tree.Curve("own11900", "own11906", new Vector2(-5.123f, -21.395f));
      Tree.Curve("own11901", "own11907", new Vector2(-13.313f, -19.969f));
      Tree.Curve("own11902", "own11908", new Vector2(23.963f, -1.331f));
      Tree.Curve("own11903", "own11909", new Vector2(-10.733f, 21.466f));
      Tree.Curve("own11904", "own11910", new Vector2(13.313f, -19.969f));
      Tree.Curve("own11905", "own11911", new Vector2(10.733f, 21.466f));
      Tree.Curve("own11906", "own11912", new Vector2(-23.963f, -1.331f));
      // The vector lengths here are larger, about 36 for (35.228, -7.416). To keep the symmetry, a
      // changed length or angle has to be applied to all six lines of a run.
      Tree.Curve("own11931", "own11937", new Vector2(35.228f, -7.416f));
      Tree.Curve("own11932", "own11938", new Vector2(-11.328f, 34.171f));
      Tree.Curve("own11933", "own11939", new Vector2(-24.021f, -26.814f));
      Tree.Curve("own11934", "own11940", new Vector2(-35.228f, -7.416f));
      Tree.Curve("own11935", "own11941", new Vector2(24.021f, -26.814f));
      Tree.Curve("own11936", "own11942", new Vector2(11.328f, 34.171f));
      Tree.Curve("own11937", "own11943", new Vector2(39.391f, 6.951f));
      Tree.Curve("own11938", "own11944", new Vector2(-25.744f, 30.614f));
      Tree.Curve("own11939", "own11945", new Vector2(-13.688f, -37.585f));
      Tree.Curve("own11940", "own11946", new Vector2(-39.391f, 6.951f));
      Tree.Curve("own11941", "own11947", new Vector2(13.688f, -37.585f));
      Tree.Curve("own11942", "own11948", new Vector2(25.744f, 30.614f));
      // own11949 to own11954 are targets here and again in the run below from own11919 onward.
      // Each of these identifiers is therefore the second argument of two calls.
      Tree.Curve("own11943", "own11949", new Vector2(-36.643f, 31.005f));
      Tree.Curve("own11944", "own11950", new Vector2(-8.71f, -47.203f));
      Tree.Curve("own11945", "own11951", new Vector2(45.159f, 16.268f));
      Tree.Curve("own11946", "own11952", new Vector2(36.643f, 31.005f));
      Tree.Curve("own11947", "own11953", new Vector2(-45.159f, 16.268f));
      Tree.Curve("own11948", "own11954", new Vector2(8.71f, -47.203f));
      Tree.Curve("own11919", "own11949", new Vector2(50.618f, -11.91f));
      Tree.Curve("own11920", "own11950", new Vector2(-15.188f, 49.733f));
      Tree.Curve("own11921", "own11951", new Vector2(-35.555f, -37.945f));
      Tree.Curve("own11922", "own11952", new Vector2(-50.618f, -11.91f));
      Tree.Curve("own11923", "own11953", new Vector2(35.555f, -37.945f));
      Tree.Curve("own11924", "own11954", new Vector2(15.188f, 49.733f));
      // own11919 to own11924 were sources in the run just above and are sources again here with
      // own94xx targets. These targets do not follow the plus-6 step.
      Tree.Curve("own11919", "own9442", new Vector2(-40.707f, 16.7f));
      Tree.Curve("own11920", "own9444", new Vector2(5.747f, -43.623f));
      Tree.Curve("own11921", "own9446", new Vector2(34.885f, 26.815f));
      Tree.Curve("own11922", "own9436", new Vector2(40.707f, 16.7f));
      Tree.Curve("own11923", "own9438", new Vector2(-34.885f, 26.815f));
      Tree.Curve("own11924", "own9440", new Vector2(-5.747f, -43.623f));
      Tree.Curve("own11925", "own11931", new Vector2(-19.677f, 9.839f));
      Tree.Curve("own11926", "own11932", new Vector2(1.259f, -21.964f));
      Tree.Curve("own11927", "own11933", new Vector2(18.327f, 12.171f));
      Tree.Curve("own11928", "own11934", new Vector2(19.677f, 9.839f));
      Tree.Curve("own11929", "own11935", new Vector2(-18.327f, 12.171f));
      Tree.Curve("own11930", "own11936", new Vector2(-1.259f, -21.964f));
      // Together with the run above, this links own11913 to own11925 and then own11925 to
      // own11931. That ties this chain to the own11931 run near the top of the method.
      Tree.Curve("own11913", "own11925", new Vector2(25.574f, -35.804f));
      Tree.Curve("own11914", "own11926", new Vector2(18.227f, 40.047f));
      Tree.Curve("own11915", "own11927", new Vector2(-43.809f, -4.099f));
      Tree.Curve("own11916", "own11928", new Vector2(-25.574f, -35.804f));
      Tree.Curve("own11917", "own11929", new Vector2(43.809f, -4.099f));
      Tree.Curve("own11918", "own11930", new Vector2(-18.227f, 40.047f));
      // The first arguments use a different naming scheme, and the last part of the name differs
      // between the halves of the run (_6 for the first three, _4 for the last three). The vectors
      // still follow the mirror pairing, e.g. (-44.398, 30.737) and (44.398, 30.737).
      Tree.Curve("c3_2_6", "own11913", new Vector2(-44.398f, 30.737f));
      Tree.Curve("c3_4_6", "own11914", new Vector2(-4.384f, -53.822f));
      Tree.Curve("c3_0_6", "own11915", new Vector2(48.777f, 23.169f));
      Tree.Curve("c3_3_4", "own11916", new Vector2(44.398f, 30.737f));
      Tree.Curve("c3_5_4", "own11917", new Vector2(-48.777f, 23.169f));
      Tree.Curve("c3_1_4", "own11918", new Vector2(4.384f, -53.822f));
      // Each first identifier appears twice, at positions one and four, two and five, and three
      // and six. Each pair of vectors is an x-mirror, so one source is paired with two targets in
      // opposite horizontal directions.
      Tree.Curve("g3_r_4", "own11985", new Vector2(27.272f, 6.342f));
      Tree.Curve("g5_r_4", "own11986", new Vector2(-19.115f, 20.46f));
      Tree.Curve("g1_r_4", "own11987", new Vector2(-8.131f, -26.793f));
      Tree.Curve("g3_r_4", "own11988", new Vector2(-27.272f, 6.342f));
      Tree.Curve("g5_r_4", "own11989", new Vector2(8.131f, -26.793f));
      Tree.Curve("g1_r_4", "own11990", new Vector2(19.115f, 20.46f));
      // These vectors are the longest in the method, about 82 for (-22.727, -78.788). The same
      // mirror pairing applies.
      Tree.Curve("c2_2_9", "own11973", new Vector2(-22.727f, -78.788f));
      Tree.Curve("c2_4_9", "own11974", new Vector2(79.601f, 19.69f));
      Tree.Curve("c2_0_9", "own11975", new Vector2(-56.879f, 59.066f));
      Tree.Curve("c2_3_3", "own11976", new Vector2(22.727f, -78.788f));
      Tree.Curve("c2_5_3", "own11977", new Vector2(56.879f, 59.066f));
      Tree.Curve("c2_1_3", "own11978", new Vector2(-79.601f, 19.69f));
    }
    /// <summary>
    /// It continues the same kind of call list. Several identifiers here, such as own11937, also
    /// appear in Curves11, so the two methods share identifiers.
    /// </summary>
    private static void Curves12()
    {
      // Short vectors of about 10, e.g. (7.285, 6.85), with the usual first/fourth mirror (-7.285,
      // 6.85).
      Tree.Curve("own11979", "own11985", new Vector2(7.285f, 6.85f));
      Tree.Curve("own11980", "own11986", new Vector2(-9.59f, 2.833f));
      Tree.Curve("own11981", "own11987", new Vector2(2.296f, -9.733f));
      Tree.Curve("own11982", "own11988", new Vector2(-7.285f, 6.85f));
      Tree.Curve("own11983", "own11989", new Vector2(-2.296f, -9.733f));
      Tree.Curve("own11984", "own11990", new Vector2(9.59f, 2.833f));
      // own11973 to own11978 were targets of the c2 run at the end of Curves11, own11979 onward
      // were sources just above, and own11985 onward were targets in Curves11. Together they form
      // a loop of identifiers across both methods.
      Tree.Curve("own11973", "own11979", new Vector2(4.876f, 8.731f));
      Tree.Curve("own11974", "own11980", new Vector2(-9.999f, -0.114f));
      Tree.Curve("own11975", "own11981", new Vector2(5.095f, -8.605f));
      Tree.Curve("own11976", "own11982", new Vector2(-4.876f, 8.731f));
      Tree.Curve("own11977", "own11983", new Vector2(-5.095f, -8.605f));
      Tree.Curve("own11978", "own11984", new Vector2(9.999f, -0.114f));
      // own12003 to own12008 are the sources of four separate runs in a row, with targets offset
      // by 6, 12, 24 and 30. Each of these six identifiers therefore appears in four calls.
      Tree.Curve("own12003", "own12009", new Vector2(-11.741f, -27.607f));
      Tree.Curve("own12004", "own12010", new Vector2(29.776f, 3.662f));
      Tree.Curve("own12005", "own12011", new Vector2(-17.975f, 24.019f));
      Tree.Curve("own12006", "own12012", new Vector2(11.741f, -27.607f));
      Tree.Curve("own12007", "own12013", new Vector2(17.975f, 24.019f));
      Tree.Curve("own12008", "own12014", new Vector2(-29.776f, 3.662f));
      // The direction is close to the run above but the length differs. (-11.741, -27.607) has
      // length sqrt(137.85 + 762.15) = 30. (-10.852, -25.811) gives sqrt(117.77 + 666.21), about
      // 28.
      Tree.Curve("own12003", "own12015", new Vector2(-10.852f, -25.811f));
      Tree.Curve("own12004", "own12016", new Vector2(27.779f, 3.509f));
      Tree.Curve("own12005", "own12017", new Vector2(-16.987f, 22.259f));
      Tree.Curve("own12006", "own12018", new Vector2(10.852f, -25.811f));
      Tree.Curve("own12007", "own12019", new Vector2(16.987f, 22.259f));
      Tree.Curve("own12008", "own12020", new Vector2(-27.779f, 3.509f));
      Tree.Curve("own12003", "own12027", new Vector2(39.76f, 4.374f));
      Tree.Curve("own12004", "own12028", new Vector2(-23.362f, 32.469f));
      Tree.Curve("own12005", "own12029", new Vector2(-16.136f, -36.601f));
      Tree.Curve("own12006", "own12030", new Vector2(-39.76f, 4.374f));
      Tree.Curve("own12007", "own12031", new Vector2(16.136f, -36.601f));
      Tree.Curve("own12008", "own12032", new Vector2(23.362f, 32.469f));
      // All six vectors here have length about 40, e.g. (-19.76, 34.778) and (40, 0).
      Tree.Curve("own12003", "own12033", new Vector2(-19.76f, 34.778f));
      Tree.Curve("own12004", "own12034", new Vector2(-20.057f, -34.608f));
      // Written as -0f so it is the exact x-mirror of the (-40, 0) line two below. Negative zero
      // compares equal to 0f under float ==, so both are the zero x component.
      Tree.Curve("own12005", "own12035", new Vector2(40f, -0f));
      Tree.Curve("own12006", "own12036", new Vector2(19.76f, 34.778f));
      Tree.Curve("own12007", "own12037", new Vector2(-40f, 0f));
      Tree.Curve("own12008", "own12038", new Vector2(20.057f, -34.608f));
      // This links the targets of two earlier runs of own12003 (own12027 onward and own12033
      // onward) to each other.
      Tree.Curve("own12027", "own12033", new Vector2(-18.033f, -35.705f));
      Tree.Curve("own12028", "own12034", new Vector2(39.941f, 2.179f));
      Tree.Curve("own12029", "own12035", new Vector2(-21.685f, 33.612f));
      Tree.Curve("own12030", "own12036", new Vector2(18.033f, -35.705f));
      Tree.Curve("own12031", "own12037", new Vector2(21.685f, 33.612f));
      Tree.Curve("own12032", "own12038", new Vector2(-39.941f, 2.179f));
      Tree.Curve("own12021", "own12027", new Vector2(-21.122f, 21.304f));
      Tree.Curve("own12022", "own12028", new Vector2(-7.878f, -28.947f));
      Tree.Curve("own12023", "own12029", new Vector2(29.05f, 7.491f));
      Tree.Curve("own12024", "own12030", new Vector2(21.122f, 21.304f));
      Tree.Curve("own12025", "own12031", new Vector2(-29.05f, 7.491f));
      Tree.Curve("own12026", "own12032", new Vector2(7.878f, -28.947f));
      // own12027 to own12032 already appear above, so this run adds more calls that end at
      // identifiers used before.
      Tree.Curve("own12009", "own12027", new Vector2(-4.726f, 29.625f));
      Tree.Curve("own12010", "own12028", new Vector2(-23.194f, -19.027f));
      Tree.Curve("own12011", "own12029", new Vector2(28.075f, -10.574f));
      Tree.Curve("own12012", "own12030", new Vector2(4.726f, 29.625f));
      Tree.Curve("own12013", "own12031", new Vector2(-28.075f, -10.574f));
      Tree.Curve("own12014", "own12032", new Vector2(23.194f, -19.027f));
      Tree.Curve("own12015", "own12033", new Vector2(24.465f, 17.362f));
      Tree.Curve("own12016", "own12034", new Vector2(-27.25f, 12.547f));
      Tree.Curve("own12017", "own12035", new Vector2(2.946f, -29.855f));
      Tree.Curve("own12018", "own12036", new Vector2(-24.465f, 17.362f));
      Tree.Curve("own12019", "own12037", new Vector2(-2.946f, -29.855f));
      Tree.Curve("own12020", "own12038", new Vector2(27.25f, 12.547f));
      Tree.Curve("own12021", "own12033", new Vector2(29.825f, -3.234f));
      Tree.Curve("own12022", "own12034", new Vector2(-12.1f, 27.451f));
      Tree.Curve("own12023", "own12035", new Vector2(-17.827f, -24.129f));
      Tree.Curve("own12024", "own12036", new Vector2(-29.825f, -3.234f));
      Tree.Curve("own12025", "own12037", new Vector2(17.827f, -24.129f));
      Tree.Curve("own12026", "own12038", new Vector2(12.1f, 27.451f));
      // Sources own11937 to own11942 come from Curves11. This is where the Curves11 identifiers
      // link into the own12093 chain.
      Tree.Curve("own11937", "own12093", new Vector2(18.353f, -44.353f));
      Tree.Curve("own11938", "own12094", new Vector2(29.31f, 38.012f));
      Tree.Curve("own11939", "own12095", new Vector2(-47.591f, 6.254f));
      Tree.Curve("own11940", "own12096", new Vector2(-18.353f, -44.353f));
      Tree.Curve("own11941", "own12097", new Vector2(47.591f, 6.254f));
      Tree.Curve("own11942", "own12098", new Vector2(-29.31f, 38.012f));
      Tree.Curve("own12087", "own12093", new Vector2(-21.458f, 31.362f));
      Tree.Curve("own12088", "own12094", new Vector2(-16.331f, -34.312f));
      Tree.Curve("own12089", "own12095", new Vector2(37.883f, 2.978f));
      Tree.Curve("own12090", "own12096", new Vector2(21.458f, 31.362f));
      Tree.Curve("own12091", "own12097", new Vector2(-37.883f, 2.978f));
      Tree.Curve("own12092", "own12098", new Vector2(16.331f, -34.312f));
      // The second, third, fifth and sixth vectors come from rotations of (0, 28) by 120 degrees:
      // x = 0.866*28, about 24.25, and y = -0.5*28 = -14. The fourth line's -0f mirrors the first
      // line's 0f.
      Tree.Curve("own12081", "own12087", new Vector2(0f, 28f));
      Tree.Curve("own12082", "own12088", new Vector2(-24.242f, -14.012f));
      Tree.Curve("own12083", "own12089", new Vector2(24.242f, -14.012f));
      Tree.Curve("own12084", "own12090", new Vector2(-0f, 28f));
      Tree.Curve("own12085", "own12091", new Vector2(-24.242f, -14.012f));
      Tree.Curve("own12086", "own12092", new Vector2(24.242f, -14.012f));
      // The targets are 30 above their sources, not the usual 6.
      Tree.Curve("own12051", "own12081", new Vector2(-12.045f, -38.143f));
      Tree.Curve("own12052", "own12082", new Vector2(39.062f, 8.614f));
      Tree.Curve("own12053", "own12083", new Vector2(-27.056f, 29.461f));
      Tree.Curve("own12054", "own12084", new Vector2(12.045f, -38.143f));
      Tree.Curve("own12055", "own12085", new Vector2(27.056f, 29.461f));
      Tree.Curve("own12056", "own12086", new Vector2(-39.062f, 8.614f));
      // The chain continues from own12093 to own12099 and then own12105. That last step is split
      // between this method and the next.
      Tree.Curve("own12093", "own12099", new Vector2(-5.883f, 29.417f));
      Tree.Curve("own12094", "own12100", new Vector2(-22.495f, -19.849f));
      Tree.Curve("own12095", "own12101", new Vector2(28.431f, -9.575f));
      Tree.Curve("own12096", "own12102", new Vector2(5.883f, 29.417f));
      Tree.Curve("own12097", "own12103", new Vector2(-28.431f, -9.575f));
      Tree.Curve("own12098", "own12104", new Vector2(22.495f, -19.849f));
      // Only four of this six-call run are here. The remaining two, for own12103 and own12104,
      // open Curves13, so editing this run means changing both methods.
      Tree.Curve("own12099", "own12105", new Vector2(7.725f, 20.599f));
      Tree.Curve("own12100", "own12106", new Vector2(-21.701f, -3.617f));
      Tree.Curve("own12101", "own12107", new Vector2(13.931f, -17.027f));
      Tree.Curve("own12102", "own12108", new Vector2(-7.725f, 20.599f));
    }
    /// <summary>
    /// Its first two lines finish a run begun at the end of Curves12. The rest repeats the six-call
    /// pattern for new identifier ranges.
    /// </summary>
    private static void Curves13()
    {
      // (-13.931, -17.027) mirrors (13.931, -17.027) from the own12101 line at the end of
      // Curves12, following the third/fifth pairing.
      Tree.Curve("own12103", "own12109", new Vector2(-13.931f, -17.027f));
      Tree.Curve("own12104", "own12110", new Vector2(21.701f, -3.617f));
      Tree.Curve("own12105", "own12111", new Vector2(19.733f, 13.661f));
      Tree.Curve("own12106", "own12112", new Vector2(-21.674f, 10.307f));
      Tree.Curve("own12107", "own12113", new Vector2(1.968f, -23.919f));
      Tree.Curve("own12108", "own12114", new Vector2(-19.733f, 13.661f));
      Tree.Curve("own12109", "own12115", new Vector2(-1.968f, -23.919f));
      Tree.Curve("own12110", "own12116", new Vector2(21.674f, 10.307f));
      // Lengths are about 48 here, e.g. (47.828, -4.058), with the usual mirror pairs.
      Tree.Curve("own12117", "own12123", new Vector2(-20.299f, 43.497f));
      Tree.Curve("own12118", "own12124", new Vector2(-27.487f, -39.35f));
      Tree.Curve("own12119", "own12125", new Vector2(47.828f, -4.058f));
      Tree.Curve("own12120", "own12126", new Vector2(20.299f, 43.497f));
      Tree.Curve("own12121", "own12127", new Vector2(-47.828f, -4.058f));
      Tree.Curve("own12122", "own12128", new Vector2(27.487f, -39.35f));
      // The same rotated set as the own12081 run in Curves12, but the rotated components are
      // 24.206 and -14.073 instead of 24.242 and -14.012. The two runs are written separately and
      // cannot be assumed identical.
      Tree.Curve("own12153", "own12159", new Vector2(-0f, 28f));
      Tree.Curve("own12154", "own12160", new Vector2(-24.206f, -14.073f));
      Tree.Curve("own12155", "own12161", new Vector2(24.206f, -14.073f));
      Tree.Curve("own12156", "own12162", new Vector2(0f, 28f));
      Tree.Curve("own12157", "own12163", new Vector2(-24.206f, -14.073f));
      Tree.Curve("own12158", "own12164", new Vector2(24.206f, -14.073f));
      Tree.Curve("own12159", "own12165", new Vector2(24.262f, 17.645f));
      Tree.Curve("own12160", "own12166", new Vector2(-27.423f, 12.164f));
      Tree.Curve("own12161", "own12167", new Vector2(3.095f, -29.84f));
      Tree.Curve("own12162", "own12168", new Vector2(-24.262f, 17.645f));
      Tree.Curve("own12163", "own12169", new Vector2(-3.095f, -29.84f));
      Tree.Curve("own12164", "own12170", new Vector2(27.423f, 12.164f));
      Tree.Curve("own12165", "own12171", new Vector2(8.42f, 30.872f));
      Tree.Curve("own12166", "own12172", new Vector2(-30.943f, -8.158f));
      Tree.Curve("own12167", "own12173", new Vector2(22.486f, -22.768f));
      Tree.Curve("own12168", "own12174", new Vector2(-8.42f, 30.872f));
      Tree.Curve("own12169", "own12175", new Vector2(-22.486f, -22.768f));
      Tree.Curve("own12170", "own12176", new Vector2(30.943f, -8.158f));
      Tree.Curve("own12171", "own12177", new Vector2(-37.844f, -3.44f));
      Tree.Curve("own12172", "own12178", new Vector2(21.86f, -31.083f));
      Tree.Curve("own12173", "own12179", new Vector2(15.75f, 34.582f));
      Tree.Curve("own12174", "own12180", new Vector2(37.844f, -3.44f));
      Tree.Curve("own12175", "own12181", new Vector2(-15.75f, 34.582f));
      Tree.Curve("own12176", "own12182", new Vector2(-21.86f, -31.083f));
      // own12153 to own12158 are sources again, now with targets 30 above them instead of 6.
      Tree.Curve("own12153", "own12183", new Vector2(-27.861f, 2.786f));
      Tree.Curve("own12154", "own12184", new Vector2(11.398f, -25.575f));
      Tree.Curve("own12155", "own12185", new Vector2(16.353f, 22.728f));
      Tree.Curve("own12156", "own12186", new Vector2(27.861f, 2.786f));
      Tree.Curve("own12157", "own12187", new Vector2(-16.353f, 22.728f));
      Tree.Curve("own12158", "own12188", new Vector2(-11.398f, -25.575f));
      // The first vector has both components equal, so its length is 21.213 * sqrt(2), about 30.
      // Rotating it by 120 degrees gives about (28.98, -7.76), which matches the next line.
      Tree.Curve("own12177", "own12183", new Vector2(-21.213f, -21.213f));
      Tree.Curve("own12178", "own12184", new Vector2(28.975f, -7.774f));
      Tree.Curve("own12179", "own12185", new Vector2(-7.774f, 28.975f));
      Tree.Curve("own12180", "own12186", new Vector2(21.213f, -21.213f));
      Tree.Curve("own12181", "own12187", new Vector2(7.774f, 28.975f));
      Tree.Curve("own12182", "own12188", new Vector2(-28.975f, -7.774f));
      // The targets are 12 above their sources. Like the two runs after it, this run links
      // identifiers two steps of six apart.
      Tree.Curve("own12207", "own12219", new Vector2(14.647f, -10.462f));
      Tree.Curve("own12208", "own12220", new Vector2(1.687f, 17.921f));
      Tree.Curve("own12209", "own12221", new Vector2(-16.422f, -7.369f));
      Tree.Curve("own12210", "own12222", new Vector2(-14.647f, -10.462f));
      Tree.Curve("own12211", "own12223", new Vector2(16.422f, -7.369f));
      Tree.Curve("own12212", "own12224", new Vector2(-1.687f, 17.921f));
      // Components of 11.314 on both axes give a length of about 16, half the length of the run at
      // 260 with the same pattern of directions.
      Tree.Curve("own12201", "own12213", new Vector2(-11.314f, -11.314f));
      Tree.Curve("own12202", "own12214", new Vector2(15.453f, -4.146f));
      Tree.Curve("own12203", "own12215", new Vector2(-4.146f, 15.453f));
      Tree.Curve("own12204", "own12216", new Vector2(11.314f, -11.314f));
      Tree.Curve("own12205", "own12217", new Vector2(4.146f, 15.453f));
      Tree.Curve("own12206", "own12218", new Vector2(-15.453f, -4.146f));
      Tree.Curve("own12195", "own12207", new Vector2(20.599f, -7.725f));
      Tree.Curve("own12196", "own12208", new Vector2(-3.575f, 21.708f));
      Tree.Curve("own12197", "own12209", new Vector2(-16.901f, -14.084f));
      Tree.Curve("own12198", "own12210", new Vector2(-20.599f, -7.725f));
      Tree.Curve("own12199", "own12211", new Vector2(16.901f, -14.084f));
      Tree.Curve("own12200", "own12212", new Vector2(3.575f, 21.708f));
      // own12195 to own12200 are also sources in the run above, with targets 12 above. Here the
      // targets are 6 above.
      Tree.Curve("own12195", "own12201", new Vector2(-19.101f, -10.915f));
      Tree.Curve("own12196", "own12202", new Vector2(18.983f, -11.119f));
      Tree.Curve("own12197", "own12203", new Vector2(0f, 22f));
      Tree.Curve("own12198", "own12204", new Vector2(19.101f, -10.915f));
      Tree.Curve("own12199", "own12205", new Vector2(-0f, 22f));
      Tree.Curve("own12200", "own12206", new Vector2(-18.983f, -11.119f));
      // The second and sixth, and third and fifth, vectors are mirrors as usual. The fourth vector
      // (8.828, -13.344) is written out separately and is not the mirror of the first, so it
      // cannot be derived from the first when editing.
      Tree.Curve("own12333", "own12345", new Vector2(-11.012f, -11.607f));
      Tree.Curve("own12334", "own12346", new Vector2(15.967f, -1.024f));
      Tree.Curve("own12335", "own12347", new Vector2(-7.155f, 14.311f));
      Tree.Curve("own12336", "own12348", new Vector2(8.828f, -13.344f));
      Tree.Curve("own12337", "own12349", new Vector2(7.155f, 14.311f));
      Tree.Curve("own12338", "own12350", new Vector2(-15.967f, -1.024f));
      // In this run the first and fourth vectors, (10.681, -11.913) and (-11.102, -11.521), are
      // also given separately rather than as exact mirrors.
      Tree.Curve("own12327", "own12333", new Vector2(10.681f, -11.913f));
      Tree.Curve("own12328", "own12334", new Vector2(4.368f, 15.392f));
      Tree.Curve("own12329", "own12335", new Vector2(-15.497f, -3.979f));
      Tree.Curve("own12330", "own12336", new Vector2(-11.102f, -11.521f));
      Tree.Curve("own12331", "own12337", new Vector2(15.497f, -3.979f));
      Tree.Curve("own12332", "own12338", new Vector2(-4.368f, 15.392f));
      // The targets are 24 above their sources.
      Tree.Curve("own12315", "own12339", new Vector2(-10.372f, 17.1f));
      Tree.Curve("own12316", "own12340", new Vector2(-1.109f, -19.969f));
      Tree.Curve("own12317", "own12341", new Vector2(17.889f, 8.944f));
      Tree.Curve("own12318", "own12342", new Vector2(16.641f, 11.094f));
      Tree.Curve("own12319", "own12343", new Vector2(-17.889f, 8.944f));
      Tree.Curve("own12320", "own12344", new Vector2(1.109f, -19.969f));
      // The same sources as the run above, with targets 6 above. (19.157, 5.747) and (-19.282,
      // 5.31) have lengths of about 20.
      Tree.Curve("own12315", "own12321", new Vector2(19.157f, 5.747f));
      Tree.Curve("own12316", "own12322", new Vector2(-19.282f, 5.31f));
      Tree.Curve("own12317", "own12323", new Vector2(5.31f, -19.282f));
      Tree.Curve("own12318", "own12324", new Vector2(-14.142f, 14.142f));
      Tree.Curve("own12319", "own12325", new Vector2(-5.31f, -19.282f));
      Tree.Curve("own12320", "own12326", new Vector2(19.282f, 5.31f));
      // Two calls ending at own12345 and own12346, which also appear as targets in the first two
      // lines of the own12333 run.
      Tree.Curve("own12339", "own12345", new Vector2(-13.667f, 11.714f));
      Tree.Curve("own12340", "own12346", new Vector2(6.597f, -16.747f));
    }
  }
}
