/*
 * Makes a fixed series of Tree.Curve calls, each passing two string ids and a UnityEngine.Vector2.
 * Curves5, Curves6 and Curves7 take no input, keep no state of their own and make exactly 100
 * calls each, so what the calls do is decided entirely by Tree.Curve. Most calls come in runs of
 * six whose ids count up by one and whose vectors all have the same length. Within a run, the
 * first and fifth vectors are mirror images in x, as are the second and fourth and the third and
 * sixth, at least approximately. A run can straddle two methods, so running only one of them
 * leaves that run partial, and near the end the runs shrink to three.
 */
namespace PassiveTree {

  public static partial class CleanTree {

    /// <summary>
    /// Makes 100 calls in a fixed order. Its last run (own10645–own10648 to own10675–own10678) has
    /// only four of its six members here; the other two are the first calls of Curves6.
    /// </summary>
    private static void Curves5() {
      // Ids own10359–own10364 go to own10365–own10370, so the second id is the first + 6. Vectors
      // have length 18: 4.366² + 17.463² ≈ 324 = 18². This call and the fifth differ only in the
      // sign of x, as do the second and fourth and the third and sixth.
      Tree.Curve("own10359", "own10365", new UnityEngine.Vector2(4.366f, -17.463f));
      Tree.Curve("own10360", "own10366", new UnityEngine.Vector2(12.945f, 12.507f));
      Tree.Curve("own10361", "own10367", new UnityEngine.Vector2(-17.282f, 5.032f));
      Tree.Curve("own10362", "own10368", new UnityEngine.Vector2(-12.945f, 12.507f));
      Tree.Curve("own10363", "own10369", new UnityEngine.Vector2(-4.366f, -17.463f));
      Tree.Curve("own10364", "own10370", new UnityEngine.Vector2(17.282f, 5.032f));
      // own10353–own10358 lead into own10359–own10364, the first ids of the run above, so this
      // chain is listed from its later step back. Each vector has length 12, e.g. 4.727² + 11.030²
      // ≈ 144.
      Tree.Curve("own10353", "own10359", new UnityEngine.Vector2(-4.727f, -11.030f));
      Tree.Curve("own10354", "own10360", new UnityEngine.Vector2(11.917f, 1.411f));
      Tree.Curve("own10355", "own10361", new UnityEngine.Vector2(-7.225f, 9.581f));
      Tree.Curve("own10356", "own10362", new UnityEngine.Vector2(-11.917f, 1.411f));
      Tree.Curve("own10357", "own10363", new UnityEngine.Vector2(4.727f, -11.030f));
      Tree.Curve("own10358", "own10364", new UnityEngine.Vector2(7.225f, 9.581f));
      // The same six first ids as the run above appear again, now paired with own9423–own9433 in
      // steps of two and with vectors of length 20 (0.328² + 19.997² ≈ 400). One first id can
      // therefore take part in several calls with different vectors.
      Tree.Curve("own10353", "own9423", new UnityEngine.Vector2(0.328f, 19.997f));
      Tree.Curve("own10354", "own9425", new UnityEngine.Vector2(-17.405f, -9.852f));
      Tree.Curve("own10355", "own9427", new UnityEngine.Vector2(17.179f, -10.241f));
      Tree.Curve("own10356", "own9429", new UnityEngine.Vector2(17.405f, -9.852f));
      Tree.Curve("own10357", "own9431", new UnityEngine.Vector2(-0.328f, 19.997f));
      Tree.Curve("own10358", "own9433", new UnityEngine.Vector2(-17.179f, -10.241f));
      // First ids here use the c2_x_3 and c2_x_9 names as given rather than ownNNNNN. Vectors have
      // length 60: 8.229² + 59.433² ≈ 3600. The second ids own10423–own10428 are also reached by
      // the run starting at own10417 below.
      Tree.Curve("c2_2_3", "own10423", new UnityEngine.Vector2(8.229f, 59.433f));
      Tree.Curve("c2_4_3", "own10424", new UnityEngine.Vector2(-55.566f, -22.638f));
      Tree.Curve("c2_0_3", "own10425", new UnityEngine.Vector2(47.361f, -36.836f));
      Tree.Curve("c2_1_9", "own10426", new UnityEngine.Vector2(55.566f, -22.638f));
      Tree.Curve("c2_3_9", "own10427", new UnityEngine.Vector2(-8.229f, 59.433f));
      Tree.Curve("c2_5_9", "own10428", new UnityEngine.Vector2(-47.361f, -36.836f));
      // Each of g2_r_3, g4_r_3 and g0_r_3 is the first id twice in this run, each time with a
      // different second id and vector. Pairs here mirror only approximately: the first is
      // (56.295, -20.757) and the fifth is (-56.265, -20.838).
      Tree.Curve("g2_r_3", "own10411", new UnityEngine.Vector2(56.295f, -20.757f));
      Tree.Curve("g4_r_3", "own10412", new UnityEngine.Vector2(-10.085f, 59.146f));
      Tree.Curve("g0_r_3", "own10413", new UnityEngine.Vector2(-46.215f, -38.264f));
      Tree.Curve("g2_r_3", "own10414", new UnityEngine.Vector2(10.085f, 59.146f));
      Tree.Curve("g4_r_3", "own10415", new UnityEngine.Vector2(-56.265f, -20.838f));
      Tree.Curve("g0_r_3", "own10416", new UnityEngine.Vector2(46.114f, -38.387f));
      // own10411–own10416, the second ids of the run above, carry on to own10417–own10422 with
      // vectors of length 36, e.g. 35.821² + 3.582² ≈ 1296.
      Tree.Curve("own10411", "own10417", new UnityEngine.Vector2(-35.821f, -3.582f));
      Tree.Curve("own10412", "own10418", new UnityEngine.Vector2(21.026f, -29.222f));
      Tree.Curve("own10413", "own10419", new UnityEngine.Vector2(14.654f, 32.882f));
      Tree.Curve("own10414", "own10420", new UnityEngine.Vector2(-21.026f, -29.222f));
      Tree.Curve("own10415", "own10421", new UnityEngine.Vector2(35.823f, -3.564f));
      Tree.Curve("own10416", "own10422", new UnityEngine.Vector2(-14.803f, 32.816f));
      // Ends the chain that starts at the g…_r_3 ids on own10423–own10428. These are the same
      // second ids the c2_… run reaches, so each of those six ids is a second id twice. Length is
      // 36: 13.370² + 33.425² ≈ 1296.
      Tree.Curve("own10417", "own10423", new UnityEngine.Vector2(-13.370f, -33.425f));
      Tree.Curve("own10418", "own10424", new UnityEngine.Vector2(35.625f, 5.185f));
      Tree.Curve("own10419", "own10425", new UnityEngine.Vector2(-22.264f, 28.290f));
      Tree.Curve("own10420", "own10426", new UnityEngine.Vector2(-35.625f, 5.185f));
      Tree.Curve("own10421", "own10427", new UnityEngine.Vector2(13.370f, -33.425f));
      Tree.Curve("own10422", "own10428", new UnityEngine.Vector2(22.264f, 28.290f));
      // Vectors have length 40 (34.563² + 20.134² ≈ 1600), and the first three point about 120
      // degrees apart. -0.000f is negative zero in C#, which compares equal to 0.000f under ==, so
      // the first and fifth vectors are equal.
      Tree.Curve("own10531", "own10537", new UnityEngine.Vector2(-0.000f, -40.000f));
      Tree.Curve("own10532", "own10538", new UnityEngine.Vector2(34.563f, 20.134f));
      Tree.Curve("own10533", "own10539", new UnityEngine.Vector2(-34.563f, 20.134f));
      Tree.Curve("own10534", "own10540", new UnityEngine.Vector2(-34.563f, 20.134f));
      Tree.Curve("own10535", "own10541", new UnityEngine.Vector2(0.000f, -40.000f));
      Tree.Curve("own10536", "own10542", new UnityEngine.Vector2(34.563f, 20.134f));
      // own10525–own10530 lead into own10531–own10536, the first ids of the run above. Length is
      // again 40: 35.116² + 19.154² ≈ 1600.
      Tree.Curve("own10525", "own10531", new UnityEngine.Vector2(35.116f, -19.154f));
      Tree.Curve("own10526", "own10532", new UnityEngine.Vector2(-0.960f, 39.988f));
      Tree.Curve("own10527", "own10533", new UnityEngine.Vector2(-34.186f, -20.767f));
      Tree.Curve("own10528", "own10534", new UnityEngine.Vector2(0.960f, 39.988f));
      Tree.Curve("own10529", "own10535", new UnityEngine.Vector2(-35.116f, -19.154f));
      Tree.Curve("own10530", "own10536", new UnityEngine.Vector2(34.186f, -20.767f));
      // Length is 22: 19.101² + 10.915² ≈ 484. The second vector, (-0.137, 22.000), gets almost
      // all of its length from y.
      Tree.Curve("own10579", "own10585", new UnityEngine.Vector2(19.101f, -10.915f));
      Tree.Curve("own10580", "own10586", new UnityEngine.Vector2(-0.137f, 22.000f));
      Tree.Curve("own10581", "own10587", new UnityEngine.Vector2(-19.008f, -11.077f));
      Tree.Curve("own10582", "own10588", new UnityEngine.Vector2(0.137f, 22.000f));
      Tree.Curve("own10583", "own10589", new UnityEngine.Vector2(-19.101f, -10.915f));
      Tree.Curve("own10584", "own10590", new UnityEngine.Vector2(19.008f, -11.077f));
      // First ids use the c3_x_2 and c3_x_8 names as given. The second ids own10585–own10590 are
      // also the targets of the run above, so each appears twice as a second id. Length is 18:
      // 14.128² + 11.154² ≈ 324.
      Tree.Curve("c3_2_2", "own10585", new UnityEngine.Vector2(14.128f, -11.154f));
      Tree.Curve("c3_4_2", "own10586", new UnityEngine.Vector2(2.598f, 17.812f));
      Tree.Curve("c3_0_2", "own10587", new UnityEngine.Vector2(-16.713f, -6.685f));
      Tree.Curve("c3_1_8", "own10588", new UnityEngine.Vector2(-2.598f, 17.812f));
      Tree.Curve("c3_3_8", "own10589", new UnityEngine.Vector2(-14.128f, -11.154f));
      Tree.Curve("c3_5_8", "own10590", new UnityEngine.Vector2(16.713f, -6.685f));
      // The second id is the first + 6, and vectors have length 28 (27.333² + 6.074² ≈ 784).
      Tree.Curve("own10597", "own10603", new UnityEngine.Vector2(-27.333f, -6.074f));
      Tree.Curve("own10598", "own10604", new UnityEngine.Vector2(19.029f, -20.540f));
      Tree.Curve("own10599", "own10605", new UnityEngine.Vector2(8.213f, 26.768f));
      Tree.Curve("own10600", "own10606", new UnityEngine.Vector2(-19.029f, -20.540f));
      Tree.Curve("own10601", "own10607", new UnityEngine.Vector2(27.268f, -6.362f));
      Tree.Curve("own10602", "own10608", new UnityEngine.Vector2(-8.129f, 26.794f));
      // Continues the chain from own10603–own10608 to own10609–own10614 with length 32: 18.600² +
      // 26.039² ≈ 1024.
      Tree.Curve("own10603", "own10609", new UnityEngine.Vector2(-18.600f, 26.039f));
      Tree.Curve("own10604", "own10610", new UnityEngine.Vector2(-13.410f, -29.055f));
      Tree.Curve("own10605", "own10611", new UnityEngine.Vector2(31.862f, 2.964f));
      Tree.Curve("own10606", "own10612", new UnityEngine.Vector2(13.410f, -29.055f));
      Tree.Curve("own10607", "own10613", new UnityEngine.Vector2(18.600f, 26.039f));
      Tree.Curve("own10608", "own10614", new UnityEngine.Vector2(-31.862f, 2.964f));
      // Here the second id is the first + 18 (own10651 → own10669), and length is 28: 26.455² +
      // 9.174² ≈ 784.
      Tree.Curve("own10651", "own10669", new UnityEngine.Vector2(26.455f, 9.174f));
      Tree.Curve("own10652", "own10670", new UnityEngine.Vector2(-21.138f, 18.362f));
      Tree.Curve("own10653", "own10671", new UnityEngine.Vector2(-5.327f, -27.489f));
      Tree.Curve("own10654", "own10672", new UnityEngine.Vector2(21.138f, 18.362f));
      Tree.Curve("own10655", "own10673", new UnityEngine.Vector2(-26.455f, 9.174f));
      Tree.Curve("own10656", "own10674", new UnityEngine.Vector2(5.327f, -27.489f));
      // own10669–own10674 each get a second call, this time from own10663–own10668 (first + 6),
      // with length 24: 21.197² + 11.255² ≈ 576.
      Tree.Curve("own10663", "own10669", new UnityEngine.Vector2(21.197f, -11.255f));
      Tree.Curve("own10664", "own10670", new UnityEngine.Vector2(-0.937f, 23.982f));
      Tree.Curve("own10665", "own10671", new UnityEngine.Vector2(-20.310f, -12.788f));
      Tree.Curve("own10666", "own10672", new UnityEngine.Vector2(0.937f, 23.982f));
      Tree.Curve("own10667", "own10673", new UnityEngine.Vector2(-21.197f, -11.255f));
      Tree.Curve("own10668", "own10674", new UnityEngine.Vector2(20.310f, -12.788f));
      // own10657–own10662 lead into own10663–own10668, the first ids of the run above, with length
      // 28: 8.340² + 26.729² ≈ 784.
      Tree.Curve("own10657", "own10663", new UnityEngine.Vector2(8.340f, -26.729f));
      Tree.Curve("own10658", "own10664", new UnityEngine.Vector2(19.036f, 20.533f));
      Tree.Curve("own10659", "own10665", new UnityEngine.Vector2(-27.308f, 6.187f));
      Tree.Curve("own10660", "own10666", new UnityEngine.Vector2(-19.036f, 20.533f));
      Tree.Curve("own10661", "own10667", new UnityEngine.Vector2(-8.340f, -26.729f));
      Tree.Curve("own10662", "own10668", new UnityEngine.Vector2(27.308f, 6.187f));
      // In this run the second id is the first + 30 (own10645 → own10675), and length is 28:
      // 27.994² + 0.564² ≈ 784. Only four members are here; the fifth and sixth open Curves6.
      Tree.Curve("own10645", "own10675", new UnityEngine.Vector2(-27.994f, -0.564f));
      Tree.Curve("own10646", "own10676", new UnityEngine.Vector2(14.433f, -23.993f));
      Tree.Curve("own10647", "own10677", new UnityEngine.Vector2(13.487f, 24.538f));
      Tree.Curve("own10648", "own10678", new UnityEngine.Vector2(-14.433f, -23.993f));
    }
    /// <summary>
    /// Makes the next 100 calls. It opens by finishing the run left open at the end of Curves5 and
    /// ends with the first two calls of a run that Curves7 completes.
    /// </summary>
    private static void Curves6() {
      // These are the fifth and sixth members of the own10645 run. (27.994, -0.564) mirrors the
      // first member's (-27.994, -0.564).
      Tree.Curve("own10649", "own10679", new UnityEngine.Vector2(27.994f, -0.564f));
      Tree.Curve("own10650", "own10680", new UnityEngine.Vector2(-13.487f, 24.538f));
      // own10675–own10680 continue to own10681–own10686 (+6) with length 28: 24.543² + 13.478² ≈
      // 784.
      Tree.Curve("own10675", "own10681", new UnityEngine.Vector2(-24.543f, 13.478f));
      Tree.Curve("own10676", "own10682", new UnityEngine.Vector2(0.604f, -27.993f));
      Tree.Curve("own10677", "own10683", new UnityEngine.Vector2(23.956f, 14.495f));
      Tree.Curve("own10678", "own10684", new UnityEngine.Vector2(-0.604f, -27.993f));
      Tree.Curve("own10679", "own10685", new UnityEngine.Vector2(24.543f, 13.478f));
      Tree.Curve("own10680", "own10686", new UnityEngine.Vector2(-23.956f, 14.495f));
      // The last step of this chain, own10681–own10686 to own10687–own10692, still has length 28:
      // 6.635² + 27.203² ≈ 784.
      Tree.Curve("own10681", "own10687", new UnityEngine.Vector2(-6.635f, 27.203f));
      Tree.Curve("own10682", "own10688", new UnityEngine.Vector2(-20.128f, -19.464f));
      Tree.Curve("own10683", "own10689", new UnityEngine.Vector2(26.897f, -7.780f));
      Tree.Curve("own10684", "own10690", new UnityEngine.Vector2(20.128f, -19.464f));
      Tree.Curve("own10685", "own10691", new UnityEngine.Vector2(6.635f, 27.203f));
      Tree.Curve("own10686", "own10692", new UnityEngine.Vector2(-26.897f, -7.780f));
      // The second id is the first + 30, with length 24: 17.759² + 16.144² ≈ 576.
      // own10459–own10464 are used as first ids again further down.
      Tree.Curve("own10459", "own10489", new UnityEngine.Vector2(-17.759f, 16.144f));
      Tree.Curve("own10460", "own10490", new UnityEngine.Vector2(-5.172f, -23.436f));
      Tree.Curve("own10461", "own10491", new UnityEngine.Vector2(22.879f, 7.250f));
      Tree.Curve("own10462", "own10492", new UnityEngine.Vector2(5.172f, -23.436f));
      Tree.Curve("own10463", "own10493", new UnityEngine.Vector2(17.759f, 16.144f));
      Tree.Curve("own10464", "own10494", new UnityEngine.Vector2(-22.879f, 7.250f));
      // Vectors here are shorter, with length 16: 15.965² + 1.064² ≈ 256.
      Tree.Curve("own10489", "own10495", new UnityEngine.Vector2(-15.965f, 1.064f));
      Tree.Curve("own10490", "own10496", new UnityEngine.Vector2(7.027f, -14.374f));
      Tree.Curve("own10491", "own10497", new UnityEngine.Vector2(8.924f, 13.280f));
      Tree.Curve("own10492", "own10498", new UnityEngine.Vector2(-7.027f, -14.374f));
      Tree.Curve("own10493", "own10499", new UnityEngine.Vector2(15.965f, 1.064f));
      Tree.Curve("own10494", "own10500", new UnityEngine.Vector2(-8.924f, 13.280f));
      // own10477–own10482 reach own10495–own10500 (first + 18), the same second ids as the run
      // above. Length is 24: 19.969² + 13.313² ≈ 576.
      Tree.Curve("own10477", "own10495", new UnityEngine.Vector2(-19.969f, -13.313f));
      Tree.Curve("own10478", "own10496", new UnityEngine.Vector2(21.532f, -10.600f));
      Tree.Curve("own10479", "own10497", new UnityEngine.Vector2(-1.663f, 23.942f));
      Tree.Curve("own10480", "own10498", new UnityEngine.Vector2(-21.532f, -10.600f));
      Tree.Curve("own10481", "own10499", new UnityEngine.Vector2(19.969f, -13.313f));
      Tree.Curve("own10482", "own10500", new UnityEngine.Vector2(1.663f, 23.942f));
      // This is the second use of own10459–own10464 as first ids, now with +6 and length 24:
      // 23.613² + 4.293² ≈ 576.
      Tree.Curve("own10459", "own10465", new UnityEngine.Vector2(-23.613f, 4.293f));
      Tree.Curve("own10460", "own10466", new UnityEngine.Vector2(7.976f, -22.636f));
      Tree.Curve("own10461", "own10467", new UnityEngine.Vector2(15.637f, 18.207f));
      Tree.Curve("own10462", "own10468", new UnityEngine.Vector2(-7.976f, -22.636f));
      Tree.Curve("own10463", "own10469", new UnityEngine.Vector2(23.613f, 4.293f));
      Tree.Curve("own10464", "own10470", new UnityEngine.Vector2(-15.637f, 18.207f));
      // Length is 16: 15.814² + 2.433² ≈ 256.
      Tree.Curve("own10465", "own10471", new UnityEngine.Vector2(-15.814f, -2.433f));
      Tree.Curve("own10466", "own10472", new UnityEngine.Vector2(10.039f, -12.458f));
      Tree.Curve("own10467", "own10473", new UnityEngine.Vector2(5.711f, 14.946f));
      Tree.Curve("own10468", "own10474", new UnityEngine.Vector2(-10.039f, -12.458f));
      Tree.Curve("own10469", "own10475", new UnityEngine.Vector2(15.817f, -2.415f));
      Tree.Curve("own10470", "own10476", new UnityEngine.Vector2(-5.817f, 14.905f));
      // The second id is the first + 12 here (own10471 → own10483), with length 24: 13.661² +
      // 19.733² ≈ 576.
      Tree.Curve("own10471", "own10483", new UnityEngine.Vector2(-13.661f, -19.733f));
      Tree.Curve("own10472", "own10484", new UnityEngine.Vector2(23.918f, -1.980f));
      Tree.Curve("own10473", "own10485", new UnityEngine.Vector2(-10.183f, 21.733f));
      Tree.Curve("own10474", "own10486", new UnityEngine.Vector2(-23.918f, -1.980f));
      Tree.Curve("own10475", "own10487", new UnityEngine.Vector2(13.558f, -19.804f));
      Tree.Curve("own10476", "own10488", new UnityEngine.Vector2(10.307f, 21.674f));
      // The second id is the first + 24, with length 48: 46.153² + 13.187² ≈ 2304.
      Tree.Curve("own10735", "own10759", new UnityEngine.Vector2(-46.153f, -13.187f));
      Tree.Curve("own10736", "own10760", new UnityEngine.Vector2(34.594f, -33.276f));
      Tree.Curve("own10737", "own10761", new UnityEngine.Vector2(11.564f, 46.586f));
      Tree.Curve("own10738", "own10762", new UnityEngine.Vector2(-34.594f, -33.276f));
      Tree.Curve("own10739", "own10763", new UnityEngine.Vector2(46.153f, -13.187f));
      Tree.Curve("own10740", "own10764", new UnityEngine.Vector2(-11.564f, 46.586f));
      // own10729–own10734 lead into the first ids of the run above, with length 50: 17.949² +
      // 46.667² ≈ 2500.
      Tree.Curve("own10729", "own10735", new UnityEngine.Vector2(-17.949f, -46.667f));
      Tree.Curve("own10730", "own10736", new UnityEngine.Vector2(49.376f, 7.872f));
      Tree.Curve("own10731", "own10737", new UnityEngine.Vector2(-31.584f, 38.762f));
      Tree.Curve("own10732", "own10738", new UnityEngine.Vector2(-49.376f, 7.872f));
      Tree.Curve("own10733", "own10739", new UnityEngine.Vector2(17.949f, -46.667f));
      Tree.Curve("own10734", "own10740", new UnityEngine.Vector2(31.584f, 38.762f));
      // This step has length 16 (8.232² + 13.720² ≈ 256). Working further back, own10717 →
      // own10723 and own10711 → own10717 follow in the next two runs, each with length 14 (12.522²
      // + 6.261² ≈ 196).
      Tree.Curve("own10723", "own10729", new UnityEngine.Vector2(-8.232f, 13.720f));
      Tree.Curve("own10724", "own10730", new UnityEngine.Vector2(-7.700f, -14.025f));
      Tree.Curve("own10725", "own10731", new UnityEngine.Vector2(15.998f, 0.276f));
      Tree.Curve("own10726", "own10732", new UnityEngine.Vector2(7.700f, -14.025f));
      Tree.Curve("own10727", "own10733", new UnityEngine.Vector2(8.232f, 13.720f));
      Tree.Curve("own10728", "own10734", new UnityEngine.Vector2(-15.998f, 0.276f));
      Tree.Curve("own10717", "own10723", new UnityEngine.Vector2(-12.522f, 6.261f));
      Tree.Curve("own10718", "own10724", new UnityEngine.Vector2(0.881f, -13.972f));
      Tree.Curve("own10719", "own10725", new UnityEngine.Vector2(11.706f, 7.678f));
      Tree.Curve("own10720", "own10726", new UnityEngine.Vector2(-0.881f, -13.972f));
      Tree.Curve("own10721", "own10727", new UnityEngine.Vector2(12.572f, 6.160f));
      Tree.Curve("own10722", "own10728", new UnityEngine.Vector2(-11.649f, 7.766f));
      Tree.Curve("own10711", "own10717", new UnityEngine.Vector2(-12.923f, 5.385f));
      Tree.Curve("own10712", "own10718", new UnityEngine.Vector2(1.723f, -13.894f));
      Tree.Curve("own10713", "own10719", new UnityEngine.Vector2(11.148f, 8.468f));
      Tree.Curve("own10714", "own10720", new UnityEngine.Vector2(-1.723f, -13.894f));
      Tree.Curve("own10715", "own10721", new UnityEngine.Vector2(12.885f, 5.476f));
      Tree.Curve("own10716", "own10722", new UnityEngine.Vector2(-11.200f, 8.400f));
      // own10711–own10716, already first ids above, are used again with the second id at first +
      // 36. Length is 18 (15.603² + 8.975² ≈ 324). Because the first three vectors sit 120 degrees
      // apart, the mirrored pairs coincide: the second equals the sixth and the third equals the
      // fourth.
      Tree.Curve("own10711", "own10747", new UnityEngine.Vector2(0.000f, -18.000f));
      Tree.Curve("own10712", "own10748", new UnityEngine.Vector2(15.603f, 8.975f));
      Tree.Curve("own10713", "own10749", new UnityEngine.Vector2(-15.603f, 8.975f));
      Tree.Curve("own10714", "own10750", new UnityEngine.Vector2(-15.603f, 8.975f));
      Tree.Curve("own10715", "own10751", new UnityEngine.Vector2(-0.000f, -18.000f));
      Tree.Curve("own10716", "own10752", new UnityEngine.Vector2(15.603f, 8.975f));
      // Two more +6 steps end at own10759–own10764, so both branches from own10711 finish on the
      // same six ids. Vectors have length 16: 1.227² + 15.953² ≈ 256.
      Tree.Curve("own10747", "own10753", new UnityEngine.Vector2(1.227f, -15.953f));
      Tree.Curve("own10748", "own10754", new UnityEngine.Vector2(13.217f, 9.017f));
      Tree.Curve("own10749", "own10755", new UnityEngine.Vector2(-14.384f, 7.008f));
      Tree.Curve("own10750", "own10756", new UnityEngine.Vector2(-13.217f, 9.017f));
      Tree.Curve("own10751", "own10757", new UnityEngine.Vector2(-1.237f, -15.952f));
      Tree.Curve("own10752", "own10758", new UnityEngine.Vector2(14.432f, 6.908f));
      Tree.Curve("own10753", "own10759", new UnityEngine.Vector2(9.411f, -12.940f));
      Tree.Curve("own10754", "own10760", new UnityEngine.Vector2(6.542f, 14.602f));
      Tree.Curve("own10755", "own10761", new UnityEngine.Vector2(-15.904f, -1.754f));
      Tree.Curve("own10756", "own10762", new UnityEngine.Vector2(-6.542f, 14.602f));
      Tree.Curve("own10757", "own10763", new UnityEngine.Vector2(-9.355f, -12.980f));
      Tree.Curve("own10758", "own10764", new UnityEngine.Vector2(15.916f, -1.638f));
      // These are the first two members of a length-44 run (22.115² + 38.038² ≈ 1936). Curves7
      // supplies the other four.
      Tree.Curve("own10831", "own10837", new UnityEngine.Vector2(44.000f, 0.000f));
      Tree.Curve("own10832", "own10838", new UnityEngine.Vector2(-22.115f, 38.038f));
    }
    /// <summary>
    /// Makes the last 100 calls. It starts with the four remaining members of the run opened at the
    /// end of Curves6 and ends with runs of three.
    /// </summary>
    private static void Curves7() {
      // Together with the two calls ending Curves6, the first, second and third vectors point at
      // 0, 120 and 240 degrees. The fifth is the negation of the first, and the fourth and sixth
      // mirror the second and third in x.
      Tree.Curve("own10833", "own10839", new UnityEngine.Vector2(-22.115f, -38.038f));
      Tree.Curve("own10834", "own10840", new UnityEngine.Vector2(22.115f, 38.038f));
      Tree.Curve("own10835", "own10841", new UnityEngine.Vector2(-44.000f, -0.000f));
      Tree.Curve("own10836", "own10842", new UnityEngine.Vector2(22.115f, -38.038f));
      // The second id is the first + 6, with length 30: 10.534² + 28.090² ≈ 900.
      Tree.Curve("own10837", "own10843", new UnityEngine.Vector2(10.534f, 28.090f));
      Tree.Curve("own10838", "own10844", new UnityEngine.Vector2(-29.592f, -4.932f));
      Tree.Curve("own10839", "own10845", new UnityEngine.Vector2(18.997f, -23.219f));
      Tree.Curve("own10840", "own10846", new UnityEngine.Vector2(29.592f, -4.932f));
      Tree.Curve("own10841", "own10847", new UnityEngine.Vector2(-10.534f, 28.090f));
      Tree.Curve("own10842", "own10848", new UnityEngine.Vector2(-18.997f, -23.219f));
      // own10831–own10836 also pair with own9435–own9445 in steps of two, with length 36 (2.761² +
      // 35.894² ≈ 1296). Each of those six targets gets another call from own10849–own10854 just
      // below.
      Tree.Curve("own10831", "own9435", new UnityEngine.Vector2(2.761f, 35.894f));
      Tree.Curve("own10832", "own9437", new UnityEngine.Vector2(-32.364f, -15.767f));
      Tree.Curve("own10833", "own9439", new UnityEngine.Vector2(29.738f, -20.289f));
      Tree.Curve("own10834", "own9441", new UnityEngine.Vector2(32.364f, -15.767f));
      Tree.Curve("own10835", "own9443", new UnityEngine.Vector2(-2.486f, 35.914f));
      Tree.Curve("own10836", "own9445", new UnityEngine.Vector2(-29.826f, -20.160f));
      // Length is 22: 20.426² + 8.171² ≈ 484.
      Tree.Curve("own10849", "own9435", new UnityEngine.Vector2(20.426f, 8.171f));
      Tree.Curve("own10850", "own9437", new UnityEngine.Vector2(-17.278f, 13.619f));
      Tree.Curve("own10851", "own9439", new UnityEngine.Vector2(-3.054f, -21.787f));
      Tree.Curve("own10852", "own9441", new UnityEngine.Vector2(17.278f, 13.619f));
      Tree.Curve("own10853", "own9443", new UnityEngine.Vector2(-20.454f, 8.101f));
      Tree.Curve("own10854", "own9445", new UnityEngine.Vector2(3.254f, -21.758f));
      // own10849–own10854 are reused as first ids with +6 and length 12: 11.642² + 2.910² ≈ 144.
      Tree.Curve("own10849", "own10855", new UnityEngine.Vector2(11.642f, -2.910f));
      Tree.Curve("own10850", "own10856", new UnityEngine.Vector2(-3.354f, 11.522f));
      Tree.Curve("own10851", "own10857", new UnityEngine.Vector2(-8.338f, -8.630f));
      Tree.Curve("own10852", "own10858", new UnityEngine.Vector2(3.354f, 11.522f));
      Tree.Curve("own10853", "own10859", new UnityEngine.Vector2(-11.642f, -2.910f));
      Tree.Curve("own10854", "own10860", new UnityEngine.Vector2(8.338f, -8.630f));
      // own10855–own10860 branch twice: to own10873–own10878 (+18) here and to own10861–own10866
      // (+6) in the next run. Both branches use length 20, e.g. 18.383² + 7.878² ≈ 400.
      Tree.Curve("own10855", "own10873", new UnityEngine.Vector2(18.383f, 7.878f));
      Tree.Curve("own10856", "own10874", new UnityEngine.Vector2(-15.969f, 12.042f));
      Tree.Curve("own10857", "own10875", new UnityEngine.Vector2(-2.352f, -19.861f));
      Tree.Curve("own10858", "own10876", new UnityEngine.Vector2(15.969f, 12.042f));
      Tree.Curve("own10859", "own10877", new UnityEngine.Vector2(-18.383f, 7.878f));
      Tree.Curve("own10860", "own10878", new UnityEngine.Vector2(2.352f, -19.861f));
      Tree.Curve("own10855", "own10861", new UnityEngine.Vector2(16.275f, -11.625f));
      Tree.Curve("own10856", "own10862", new UnityEngine.Vector2(2.082f, 19.891f));
      Tree.Curve("own10857", "own10863", new UnityEngine.Vector2(-18.199f, -8.293f));
      Tree.Curve("own10858", "own10864", new UnityEngine.Vector2(-2.082f, 19.891f));
      Tree.Curve("own10859", "own10865", new UnityEngine.Vector2(-16.275f, -11.625f));
      Tree.Curve("own10860", "own10866", new UnityEngine.Vector2(18.199f, -8.293f));
      // The +6 branch continues to own10867–own10872 with length 20: 15.364² + 12.804² ≈ 400.
      Tree.Curve("own10861", "own10867", new UnityEngine.Vector2(15.364f, -12.804f));
      Tree.Curve("own10862", "own10868", new UnityEngine.Vector2(3.330f, 19.721f));
      Tree.Curve("own10863", "own10869", new UnityEngine.Vector2(-18.758f, -6.938f));
      Tree.Curve("own10864", "own10870", new UnityEngine.Vector2(-3.330f, 19.721f));
      Tree.Curve("own10865", "own10871", new UnityEngine.Vector2(-15.364f, -12.804f));
      Tree.Curve("own10866", "own10872", new UnityEngine.Vector2(18.758f, -6.938f));
      // own10873–own10878 step on by 6 with length 20. (-0.000, 20.000) and (0.000, 20.000)
      // compare equal.
      Tree.Curve("own10873", "own10879", new UnityEngine.Vector2(17.365f, -9.923f));
      Tree.Curve("own10874", "own10880", new UnityEngine.Vector2(-0.000f, 20.000f));
      Tree.Curve("own10875", "own10881", new UnityEngine.Vector2(-17.258f, -10.108f));
      Tree.Curve("own10876", "own10882", new UnityEngine.Vector2(0.000f, 20.000f));
      Tree.Curve("own10877", "own10883", new UnityEngine.Vector2(-17.365f, -9.923f));
      Tree.Curve("own10878", "own10884", new UnityEngine.Vector2(17.258f, -10.108f));
      // Length is 32: 29.242² + 12.996² ≈ 1024.
      Tree.Curve("own10885", "own10891", new UnityEngine.Vector2(29.242f, -12.996f));
      Tree.Curve("own10886", "own10892", new UnityEngine.Vector2(-3.569f, 31.800f));
      Tree.Curve("own10887", "own10893", new UnityEngine.Vector2(-25.795f, -18.938f));
      Tree.Curve("own10888", "own10894", new UnityEngine.Vector2(3.569f, 31.800f));
      Tree.Curve("own10889", "own10895", new UnityEngine.Vector2(-29.413f, -12.605f));
      Tree.Curve("own10890", "own10896", new UnityEngine.Vector2(25.754f, -18.993f));
      // The first vector is the first of the run above turned a quarter turn, (29.242, -12.996) to
      // (12.996, 29.242), so it keeps length 32. The second id is the first + 18.
      Tree.Curve("own10891", "own10909", new UnityEngine.Vector2(12.996f, 29.242f));
      Tree.Curve("own10892", "own10910", new UnityEngine.Vector2(-31.800f, -3.569f));
      Tree.Curve("own10893", "own10911", new UnityEngine.Vector2(18.938f, -25.795f));
      Tree.Curve("own10894", "own10912", new UnityEngine.Vector2(31.800f, -3.569f));
      Tree.Curve("own10895", "own10913", new UnityEngine.Vector2(-12.723f, 29.362f));
      Tree.Curve("own10896", "own10914", new UnityEngine.Vector2(-19.148f, -25.639f));
      // own10909–own10914 also get calls from own10903–own10908, with length 16: 13.313² + 8.875²
      // ≈ 256.
      Tree.Curve("own10903", "own10909", new UnityEngine.Vector2(-13.313f, 8.875f));
      Tree.Curve("own10904", "own10910", new UnityEngine.Vector2(-0.888f, -15.975f));
      Tree.Curve("own10905", "own10911", new UnityEngine.Vector2(14.311f, 7.155f));
      Tree.Curve("own10906", "own10912", new UnityEngine.Vector2(0.888f, -15.975f));
      Tree.Curve("own10907", "own10913", new UnityEngine.Vector2(13.313f, 8.875f));
      Tree.Curve("own10908", "own10914", new UnityEngine.Vector2(-14.311f, 7.155f));
      // own10885–own10890 branch a second time, with +12 and length 16: 2.263² + 15.839² ≈ 256.
      Tree.Curve("own10885", "own10897", new UnityEngine.Vector2(-2.263f, -15.839f));
      Tree.Curve("own10886", "own10898", new UnityEngine.Vector2(14.809f, 6.058f));
      Tree.Curve("own10887", "own10899", new UnityEngine.Vector2(-12.690f, 9.744f));
      Tree.Curve("own10888", "own10900", new UnityEngine.Vector2(-14.809f, 6.058f));
      Tree.Curve("own10889", "own10901", new UnityEngine.Vector2(2.231f, -15.844f));
      Tree.Curve("own10890", "own10902", new UnityEngine.Vector2(12.581f, 9.885f));
      // Joins that branch to own10903–own10908, the first ids two runs up, with length 16: 15.179²
      // + 5.060² ≈ 256.
      Tree.Curve("own10897", "own10903", new UnityEngine.Vector2(-15.179f, -5.060f));
      Tree.Curve("own10898", "own10904", new UnityEngine.Vector2(11.930f, -10.661f));
      Tree.Curve("own10899", "own10905", new UnityEngine.Vector2(3.283f, 15.659f));
      Tree.Curve("own10900", "own10906", new UnityEngine.Vector2(-11.930f, -10.661f));
      Tree.Curve("own10901", "own10907", new UnityEngine.Vector2(15.179f, -5.060f));
      Tree.Curve("own10902", "own10908", new UnityEngine.Vector2(-3.283f, 15.659f));
      // Forms one chain, own11003 → own11004 → own11005 → own11006, with every step of length 30
      // (16.569² + 25.009² ≈ 900). Its three vectors are not mirror pairs.
      Tree.Curve("own11003", "own11004", new UnityEngine.Vector2(16.569f, 25.009f));
      Tree.Curve("own11004", "own11005", new UnityEngine.Vector2(-16.966f, 24.742f));
      Tree.Curve("own11005", "own11006", new UnityEngine.Vector2(-13.852f, -26.611f));
      // From here on, runs have three members and the first ids step by 2 (own11019, own11021,
      // own11023). In this run the second id is the first + 84, with length 26: 10.061² + 23.975²
      // ≈ 676.
      Tree.Curve("own11019", "own11103", new UnityEngine.Vector2(10.061f, 23.975f));
      Tree.Curve("own11021", "own11105", new UnityEngine.Vector2(-25.776f, -3.408f));
      Tree.Curve("own11023", "own11107", new UnityEngine.Vector2(15.873f, -20.592f));
      // The second id is the first + 12 for every call to the end, and this run has length 24:
      // 9.231² + 22.154² ≈ 576.
      Tree.Curve("own11031", "own11043", new UnityEngine.Vector2(9.231f, -22.154f));
      Tree.Curve("own11033", "own11045", new UnityEngine.Vector2(14.569f, 19.072f));
      Tree.Curve("own11035", "own11047", new UnityEngine.Vector2(-23.789f, 3.172f));
      // own11019–own11023 branch again here, now to own11031–own11035, with length 18: 16.974² +
      // 5.991² ≈ 324.
      Tree.Curve("own11019", "own11031", new UnityEngine.Vector2(16.974f, -5.991f));
      Tree.Curve("own11021", "own11033", new UnityEngine.Vector2(-3.185f, 17.716f));
      Tree.Curve("own11023", "own11035", new UnityEngine.Vector2(-13.681f, -11.698f));
      // Continues own11043–own11047 to own11055–own11059 with length 24: 7.648² + 22.749² ≈ 576.
      Tree.Curve("own11043", "own11055", new UnityEngine.Vector2(-7.648f, -22.749f));
      Tree.Curve("own11045", "own11057", new UnityEngine.Vector2(23.534f, 4.707f));
      Tree.Curve("own11047", "own11059", new UnityEngine.Vector2(-15.859f, 18.013f));
      // The last step of the three chains, with length 16: 12.148² + 10.413² ≈ 256.
      Tree.Curve("own11055", "own11067", new UnityEngine.Vector2(-12.148f, -10.413f));
      Tree.Curve("own11057", "own11069", new UnityEngine.Vector2(15.084f, -5.337f));
      Tree.Curve("own11059", "own11071", new UnityEngine.Vector2(-2.893f, 15.736f));
    }
  }
}
