
/*
 * Builds part of a link graph by hand: the private methods Links3 through Links8 of the static
 * partial class CleanTree hold only Tree.Connect calls, each passing two identifier strings,
 * mostly "own" plus a number, with "sd" or "sp" ids at the edges of some blocks. Most blocks start
 * from six or twelve consecutive or odd ids and link each one to the id 6 or 12 higher, then on
 * again, so they form parallel runs. Two runs of a block often land on the same id and close a
 * loop. Several methods reuse ids from other methods, so some runs begun in one method are only
 * completed or joined by another. The methods keep no state of their own; everything they do goes
 * through Tree.
 */
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Links twelve starting ids, own9459 through own9470, to six targets each, then lays the
        /// short runs that lead into those targets. Most targets can be checked by adding a fixed
        /// offset to the source number.
        /// </summary>
        private static void Links3()
        {

            // Each of the first six starting ids, own9459 to own9464, gets one sd..._a_1 id and
            // five own ids at offsets +12, +102, +114, +132 and +168 from its own number; for
            // own9459 these are own9471, own9561, own9573, own9591 and own9627.
            Tree.Connect("own9459", "sd1_a_1");
            Tree.Connect("own9459", "own9471");
            Tree.Connect("own9459", "own9573");
            Tree.Connect("own9459", "own9561");
            Tree.Connect("own9459", "own9591");
            Tree.Connect("own9459", "own9627");
            // The sd digit rises by one per starting id (sd1 for own9459, sd2 here) and wraps to
            // sd0 at own9464, so each of sd0 to sd5 gets exactly one _a_1 link in this group.
            Tree.Connect("own9460", "sd2_a_1");
            Tree.Connect("own9460", "own9472");
            Tree.Connect("own9460", "own9574");
            Tree.Connect("own9460", "own9562");
            Tree.Connect("own9460", "own9592");
            Tree.Connect("own9460", "own9628");
            // own9461 lists its targets in another order and puts its sd link last, but the
            // offsets match the group, e.g. own9593 = 9461 + 132.
            Tree.Connect("own9461", "own9593");
            Tree.Connect("own9461", "own9563");
            Tree.Connect("own9461", "own9575");
            Tree.Connect("own9461", "own9473");
            Tree.Connect("own9461", "own9629");
            Tree.Connect("own9461", "sd3_a_1");
            Tree.Connect("own9462", "sd4_a_1");
            Tree.Connect("own9462", "own9474");
            Tree.Connect("own9462", "own9576");
            Tree.Connect("own9462", "own9564");
            Tree.Connect("own9462", "own9594");
            Tree.Connect("own9462", "own9630");
            Tree.Connect("own9463", "own9595");
            Tree.Connect("own9463", "own9565");
            Tree.Connect("own9463", "own9577");
            Tree.Connect("own9463", "own9475");
            Tree.Connect("own9463", "own9631");
            Tree.Connect("own9463", "sd5_a_1");
            Tree.Connect("own9464", "sd0_a_1");
            Tree.Connect("own9464", "own9476");
            Tree.Connect("own9464", "own9578");
            Tree.Connect("own9464", "own9566");
            Tree.Connect("own9464", "own9596");
            Tree.Connect("own9464", "own9632");
            // The second group, own9465 to own9470, uses sd..._b_1 ids, starting at sd2 and
            // wrapping to sd1 at own9470. It swaps the +132 and +168 offsets for +120 and +156, so
            // own9465 reaches own9585 and own9621. The shared +12, +102 and +114 offsets make the
            // two groups fill the ranges own9471–own9482, own9561–own9572 and own9573–own9584
            // between them.
            Tree.Connect("own9465", "sd2_b_1");
            Tree.Connect("own9465", "own9477");
            Tree.Connect("own9465", "own9579");
            Tree.Connect("own9465", "own9567");
            Tree.Connect("own9465", "own9585");
            Tree.Connect("own9465", "own9621");
            Tree.Connect("own9466", "sd3_b_1");
            Tree.Connect("own9466", "own9478");
            Tree.Connect("own9466", "own9580");
            Tree.Connect("own9466", "own9568");
            Tree.Connect("own9466", "own9586");
            Tree.Connect("own9466", "own9622");
            // own9467 lists own9623 (9467 + 156) first and sd4_b_1 last; the set of offsets is the
            // same as for own9465.
            Tree.Connect("own9467", "own9623");
            Tree.Connect("own9467", "own9569");
            Tree.Connect("own9467", "own9587");
            Tree.Connect("own9467", "own9581");
            Tree.Connect("own9467", "own9479");
            Tree.Connect("own9467", "sd4_b_1");
            Tree.Connect("own9468", "sd5_b_1");
            Tree.Connect("own9468", "own9480");
            Tree.Connect("own9468", "own9582");
            Tree.Connect("own9468", "own9570");
            Tree.Connect("own9468", "own9588");
            Tree.Connect("own9468", "own9624");
            Tree.Connect("own9469", "own9625");
            Tree.Connect("own9469", "own9571");
            Tree.Connect("own9469", "own9589");
            Tree.Connect("own9469", "own9583");
            Tree.Connect("own9469", "own9481");
            Tree.Connect("own9469", "sd0_b_1");
            Tree.Connect("own9470", "sd1_b_1");
            Tree.Connect("own9470", "own9482");
            Tree.Connect("own9470", "own9584");
            Tree.Connect("own9470", "own9572");
            Tree.Connect("own9470", "own9590");
            Tree.Connect("own9470", "own9626");
            // Each +12 target of the first group steps another 12 (own9471 to own9483), while each
            // +12 target of the second group steps only 6 (own9477 to own9483). own9459 and
            // own9465 therefore meet at own9483 after two links each, and the same holds for every
            // pair up to own9470 and own9482 meeting at own9488.
            Tree.Connect("own9471", "own9483");
            Tree.Connect("own9472", "own9484");
            Tree.Connect("own9473", "own9485");
            Tree.Connect("own9474", "own9486");
            Tree.Connect("own9475", "own9487");
            Tree.Connect("own9476", "own9488");
            Tree.Connect("own9477", "own9483");
            Tree.Connect("own9478", "own9484");
            Tree.Connect("own9479", "own9485");
            Tree.Connect("own9480", "own9486");
            Tree.Connect("own9481", "own9487");
            Tree.Connect("own9482", "own9488");
            // Six odd starting ids, own9513 to own9523, each step 12 to an odd id in
            // own9525–own9535.
            Tree.Connect("own9513", "own9525");
            Tree.Connect("own9515", "own9527");
            Tree.Connect("own9517", "own9529");
            Tree.Connect("own9519", "own9531");
            Tree.Connect("own9521", "own9533");
            Tree.Connect("own9523", "own9535");
            // Odd ids own9525–own9535 take one link, +48, into the +114 targets of the starting
            // groups. Even ids own9526–own9536 take that +48 link and a second +12 link. Example:
            // own9525 + 48 = own9573, which own9459 also links to, so the run from own9513 joins
            // the first starting id there.
            Tree.Connect("own9525", "own9573");
            Tree.Connect("own9526", "own9574");
            // own9526 + 12 = own9538 opens the run own9538 → own9550 → own9562 that the next
            // blocks complete.
            Tree.Connect("own9526", "own9538");
            Tree.Connect("own9527", "own9575");
            Tree.Connect("own9528", "own9576");
            Tree.Connect("own9528", "own9540");
            Tree.Connect("own9529", "own9577");
            Tree.Connect("own9530", "own9578");
            Tree.Connect("own9530", "own9542");
            Tree.Connect("own9531", "own9579");
            Tree.Connect("own9532", "own9580");
            Tree.Connect("own9532", "own9544");
            Tree.Connect("own9533", "own9581");
            Tree.Connect("own9534", "own9582");
            Tree.Connect("own9534", "own9546");
            Tree.Connect("own9535", "own9583");
            Tree.Connect("own9536", "own9584");
            Tree.Connect("own9536", "own9548");
            // own9537 to own9548 each step 12 into own9549–own9560; only the even ids of this
            // range are reached from the +12 links above.
            Tree.Connect("own9537", "own9549");
            Tree.Connect("own9538", "own9550");
            Tree.Connect("own9539", "own9551");
            Tree.Connect("own9540", "own9552");
            Tree.Connect("own9541", "own9553");
            Tree.Connect("own9542", "own9554");
            Tree.Connect("own9543", "own9555");
            Tree.Connect("own9544", "own9556");
            Tree.Connect("own9545", "own9557");
            Tree.Connect("own9546", "own9558");
            Tree.Connect("own9547", "own9559");
            Tree.Connect("own9548", "own9560");
            // A second 12-step carries own9549–own9560 into own9561–own9572, the +102 targets of
            // the starting groups, so own9537 → own9549 → own9561 ends on own9459's target.
            Tree.Connect("own9549", "own9561");
            Tree.Connect("own9550", "own9562");
            // own9550 also links 6 up to own9556, which own9544 reaches by its own 12-step; it is
            // the only 6-step in this block.
            Tree.Connect("own9550", "own9556");
            Tree.Connect("own9551", "own9563");
            Tree.Connect("own9552", "own9564");
            Tree.Connect("own9553", "own9565");
            Tree.Connect("own9554", "own9566");
            Tree.Connect("own9555", "own9567");
            Tree.Connect("own9556", "own9568");
            Tree.Connect("own9557", "own9569");
            Tree.Connect("own9558", "own9570");
            Tree.Connect("own9559", "own9571");
            Tree.Connect("own9560", "own9572");
        }

        /// <summary>
        /// Extends the +120, +132, +156 and +168 targets from Links3 by two 12-steps each, then
        /// builds six odd-numbered runs that end on sd..._2 ids.
        /// </summary>
        private static void Links4()
        {
            // own9585 to own9596 cover the +120 targets of own9465–own9470 and the +132 targets of
            // own9459–own9464 as one range of twelve, and each steps 12.
            Tree.Connect("own9585", "own9597");
            Tree.Connect("own9586", "own9598");
            Tree.Connect("own9587", "own9599");
            Tree.Connect("own9588", "own9600");
            Tree.Connect("own9589", "own9601");
            Tree.Connect("own9590", "own9602");
            Tree.Connect("own9591", "own9603");
            Tree.Connect("own9592", "own9604");
            Tree.Connect("own9593", "own9605");
            Tree.Connect("own9594", "own9606");
            Tree.Connect("own9595", "own9607");
            Tree.Connect("own9596", "own9608");
            // Second 12-step of the same twelve runs, ending at own9609–own9620; own9591 → own9603
            // → own9615 continues own9459's +132 link.
            Tree.Connect("own9597", "own9609");
            Tree.Connect("own9598", "own9610");
            Tree.Connect("own9599", "own9611");
            Tree.Connect("own9600", "own9612");
            Tree.Connect("own9601", "own9613");
            Tree.Connect("own9602", "own9614");
            Tree.Connect("own9603", "own9615");
            Tree.Connect("own9604", "own9616");
            Tree.Connect("own9605", "own9617");
            Tree.Connect("own9606", "own9618");
            Tree.Connect("own9607", "own9619");
            Tree.Connect("own9608", "own9620");
            // The same two 12-steps follow the +156 and +168 targets own9621–own9632, for example
            // own9627 → own9639 → own9651.
            Tree.Connect("own9621", "own9633");
            Tree.Connect("own9622", "own9634");
            Tree.Connect("own9623", "own9635");
            Tree.Connect("own9624", "own9636");
            Tree.Connect("own9625", "own9637");
            Tree.Connect("own9626", "own9638");
            Tree.Connect("own9627", "own9639");
            Tree.Connect("own9628", "own9640");
            Tree.Connect("own9629", "own9641");
            Tree.Connect("own9630", "own9642");
            Tree.Connect("own9631", "own9643");
            Tree.Connect("own9632", "own9644");

            Tree.Connect("own9633", "own9645");
            Tree.Connect("own9634", "own9646");
            Tree.Connect("own9635", "own9647");
            Tree.Connect("own9636", "own9648");
            Tree.Connect("own9637", "own9649");
            Tree.Connect("own9638", "own9650");
            Tree.Connect("own9639", "own9651");
            Tree.Connect("own9640", "own9652");
            Tree.Connect("own9641", "own9653");
            Tree.Connect("own9642", "own9654");
            Tree.Connect("own9643", "own9655");
            Tree.Connect("own9644", "own9656");
            // Six odd ids, own9657 to own9667, step 12 twice and reach own9681–own9691.
            Tree.Connect("own9657", "own9669");
            Tree.Connect("own9659", "own9671");
            Tree.Connect("own9661", "own9673");
            Tree.Connect("own9663", "own9675");
            Tree.Connect("own9665", "own9677");
            Tree.Connect("own9667", "own9679");
            Tree.Connect("own9669", "own9681");
            Tree.Connect("own9671", "own9683");
            Tree.Connect("own9673", "own9685");
            Tree.Connect("own9675", "own9687");
            Tree.Connect("own9677", "own9689");
            Tree.Connect("own9679", "own9691");
            // Each end of the odd runs gets one sd..._2 link and a further 12-step, in varying
            // order: own9681 takes sd2_b_2 and own9693, own9687 takes sd1_a_2 and own9699. These
            // six cover _b_2 of sd2, sd4 and sd0 and _a_2 of sd1, sd3 and sd5; Links5 links the
            // other six sd..._2 ids.
            Tree.Connect("own9681", "sd2_b_2");
            Tree.Connect("own9681", "own9693");
            Tree.Connect("own9683", "own9695");
            Tree.Connect("own9683", "sd4_b_2");
            Tree.Connect("own9685", "own9697");
            Tree.Connect("own9685", "sd0_b_2");
            Tree.Connect("own9687", "sd1_a_2");
            Tree.Connect("own9687", "own9699");
            Tree.Connect("own9689", "own9701");
            Tree.Connect("own9689", "sd3_a_2");
            Tree.Connect("own9691", "own9703");
            Tree.Connect("own9691", "sd5_a_2");
        }

        /// <summary>
        /// Builds plain 12-step runs, six-id groups that fan out to an sp..._3 or sd..._2 id plus
        /// two own ids and close into loops, and a branching run from own9855 whose last steps
        /// Links6 finishes.
        /// </summary>
        private static void Links5()
        {
            // Odd ids own9717–own9727 step 12 twice, to own9741–own9751.
            Tree.Connect("own9717", "own9729");
            Tree.Connect("own9719", "own9731");
            Tree.Connect("own9721", "own9733");
            Tree.Connect("own9723", "own9735");
            Tree.Connect("own9725", "own9737");
            Tree.Connect("own9727", "own9739");
            Tree.Connect("own9729", "own9741");
            Tree.Connect("own9731", "own9743");
            Tree.Connect("own9733", "own9745");
            Tree.Connect("own9735", "own9747");
            Tree.Connect("own9737", "own9749");
            Tree.Connect("own9739", "own9751");
            // Each of own9765–own9770 links one sp..._3 id, its id + 6 and its id + 12. The sp
            // digits run 2, 4, 0, 1, 3, 5, so each of the six is used once in this group.
            Tree.Connect("own9765", "sp2_3");
            Tree.Connect("own9765", "own9771");
            Tree.Connect("own9765", "own9777");
            Tree.Connect("own9766", "own9772");
            Tree.Connect("own9766", "sp4_3");
            Tree.Connect("own9766", "own9778");
            Tree.Connect("own9767", "own9773");
            Tree.Connect("own9767", "sp0_3");
            Tree.Connect("own9767", "own9779");
            Tree.Connect("own9768", "sp1_3");
            Tree.Connect("own9768", "own9774");
            Tree.Connect("own9768", "own9780");
            Tree.Connect("own9769", "sp3_3");
            Tree.Connect("own9769", "own9775");
            Tree.Connect("own9769", "own9781");
            Tree.Connect("own9770", "sp5_3");
            Tree.Connect("own9770", "own9776");
            Tree.Connect("own9770", "own9782");
            // The +6 branch steps 12 and the +12 branch steps 6, so both land on one id: own9765 →
            // own9771 → own9783 and own9765 → own9777 → own9783 form a closed loop of four links.
            Tree.Connect("own9771", "own9783");
            Tree.Connect("own9772", "own9784");
            Tree.Connect("own9773", "own9785");
            Tree.Connect("own9774", "own9786");
            Tree.Connect("own9775", "own9787");
            Tree.Connect("own9776", "own9788");
            Tree.Connect("own9777", "own9783");
            Tree.Connect("own9778", "own9784");
            Tree.Connect("own9779", "own9785");
            Tree.Connect("own9780", "own9786");
            Tree.Connect("own9781", "own9787");
            Tree.Connect("own9782", "own9788");
            // Same fan-out and loop shape, but the outer ids are _a_2 of sd2, sd4, sd0 and _b_2 of
            // sd3, sd5, sd1. Together with the six in Links4, all twelve sd..._2 ids get one link
            // each.
            Tree.Connect("own9825", "sd2_a_2");
            Tree.Connect("own9825", "own9831");
            Tree.Connect("own9825", "own9837");
            Tree.Connect("own9826", "sd4_a_2");
            Tree.Connect("own9826", "own9832");
            Tree.Connect("own9826", "own9838");
            Tree.Connect("own9827", "sd0_a_2");
            Tree.Connect("own9827", "own9833");
            Tree.Connect("own9827", "own9839");
            Tree.Connect("own9828", "sd3_b_2");
            Tree.Connect("own9828", "own9834");
            Tree.Connect("own9828", "own9840");
            Tree.Connect("own9829", "sd5_b_2");
            Tree.Connect("own9829", "own9835");
            Tree.Connect("own9829", "own9841");
            Tree.Connect("own9830", "sd1_b_2");
            Tree.Connect("own9830", "own9836");
            Tree.Connect("own9830", "own9842");
            // Loops close on own9843–own9848, e.g. own9825 → own9831 → own9843 and own9825 →
            // own9837 → own9843.
            Tree.Connect("own9831", "own9843");
            Tree.Connect("own9832", "own9844");
            Tree.Connect("own9833", "own9845");
            Tree.Connect("own9834", "own9846");
            Tree.Connect("own9835", "own9847");
            Tree.Connect("own9836", "own9848");
            Tree.Connect("own9837", "own9843");
            Tree.Connect("own9838", "own9844");
            Tree.Connect("own9839", "own9845");
            Tree.Connect("own9840", "own9846");
            Tree.Connect("own9841", "own9847");
            Tree.Connect("own9842", "own9848");
            // Each of own9855–own9860 splits into a +6 branch (own9861–own9866) and a +30 branch
            // (own9885–own9890). Links6 brings the two branches together again at own9897–own9902.
            Tree.Connect("own9855", "own9861");
            Tree.Connect("own9855", "own9885");
            Tree.Connect("own9856", "own9886");
            Tree.Connect("own9856", "own9862");
            Tree.Connect("own9857", "own9887");
            Tree.Connect("own9857", "own9863");
            Tree.Connect("own9858", "own9864");
            Tree.Connect("own9858", "own9888");
            Tree.Connect("own9859", "own9889");
            Tree.Connect("own9859", "own9865");
            Tree.Connect("own9860", "own9890");
            Tree.Connect("own9860", "own9866");
            Tree.Connect("own9861", "own9867");
            Tree.Connect("own9862", "own9868");
            Tree.Connect("own9863", "own9869");
            Tree.Connect("own9864", "own9870");
            Tree.Connect("own9865", "own9871");
            Tree.Connect("own9866", "own9872");
            // own9867–own9872 branch three ways: +6 continues the run, +42 reaches
            // own9909–own9914, and +72 reaches own9939–own9944. The own9933–own9938 group in
            // Links6 also links to own9939–own9944, by a 6-step.
            Tree.Connect("own9867", "own9873");
            Tree.Connect("own9867", "own9909");
            Tree.Connect("own9867", "own9939");
            Tree.Connect("own9868", "own9910");
            Tree.Connect("own9868", "own9874");
            Tree.Connect("own9868", "own9940");
            Tree.Connect("own9869", "own9911");
            Tree.Connect("own9869", "own9875");
            Tree.Connect("own9869", "own9941");
            Tree.Connect("own9870", "own9876");
            Tree.Connect("own9870", "own9912");
            Tree.Connect("own9870", "own9942");
            Tree.Connect("own9871", "own9877");
            Tree.Connect("own9871", "own9913");
            Tree.Connect("own9871", "own9943");
            Tree.Connect("own9872", "own9878");
            Tree.Connect("own9872", "own9914");
            Tree.Connect("own9872", "own9944");
            // The +6 branch takes one more 6-step, then a 12-step: own9867 → own9873 → own9879 →
            // own9891.
            Tree.Connect("own9873", "own9879");
            Tree.Connect("own9874", "own9880");
            Tree.Connect("own9875", "own9881");
            Tree.Connect("own9876", "own9882");
            Tree.Connect("own9877", "own9883");
            Tree.Connect("own9878", "own9884");
            Tree.Connect("own9879", "own9891");
            Tree.Connect("own9880", "own9892");
            Tree.Connect("own9881", "own9893");
            Tree.Connect("own9882", "own9894");
            Tree.Connect("own9883", "own9895");
            Tree.Connect("own9884", "own9896");
            // own9885–own9888 step 12 here. own9889 and own9890 take their 12-step at the start of
            // Links6, so the +30 branches of own9859 and own9860 are only complete once both
            // methods have run.
            Tree.Connect("own9885", "own9897");
            Tree.Connect("own9886", "own9898");
            Tree.Connect("own9887", "own9899");
            Tree.Connect("own9888", "own9900");
        }

        /// <summary>
        /// Finishes the own9855 branching run and adds a converging loop block that fans into
        /// own9939–own9950. It also links six ids to sp..._3 and sp..._4 pairs and ties four 6-step
        /// chains back to those six ids.
        /// </summary>
        private static void Links6()
        {
            // These two calls complete the +30 branch for own9859 and own9860 that Links5 stops at
            // own9888.
            Tree.Connect("own9889", "own9901");
            Tree.Connect("own9890", "own9902");
            // The long branch steps 6 here and lands on the same ids as the +30 branch. For
            // own9855, 9855 + 30 + 12 = 9897, and 9855 + 6 + 6 + 6 + 6 + 12 + 6 = 9897.
            Tree.Connect("own9891", "own9897");
            Tree.Connect("own9892", "own9898");
            Tree.Connect("own9893", "own9899");
            Tree.Connect("own9894", "own9900");
            Tree.Connect("own9895", "own9901");
            Tree.Connect("own9896", "own9902");
            // One last 6-step past the meeting point, ending at own9903–own9908.
            Tree.Connect("own9897", "own9903");
            Tree.Connect("own9898", "own9904");
            Tree.Connect("own9899", "own9905");
            Tree.Connect("own9900", "own9906");
            Tree.Connect("own9901", "own9907");
            Tree.Connect("own9902", "own9908");
            // Two groups of six, own9921–own9926 by 12 and own9927–own9932 by 6, meet on
            // own9933–own9938. Links7's own10005–own10010 also link to these six ids.
            Tree.Connect("own9921", "own9933");
            Tree.Connect("own9922", "own9934");
            Tree.Connect("own9923", "own9935");
            Tree.Connect("own9924", "own9936");
            Tree.Connect("own9925", "own9937");
            Tree.Connect("own9926", "own9938");
            Tree.Connect("own9927", "own9933");
            Tree.Connect("own9928", "own9934");
            Tree.Connect("own9929", "own9935");
            Tree.Connect("own9930", "own9936");
            Tree.Connect("own9931", "own9937");
            Tree.Connect("own9932", "own9938");
            // From each meeting id, +6 leads to own9939–own9944, the ids that Links5's three-way
            // fan also reaches. +12 starts a run own9945 → own9957; the order of the two calls
            // alternates between lines.
            Tree.Connect("own9933", "own9939");
            Tree.Connect("own9933", "own9945");
            Tree.Connect("own9934", "own9946");
            Tree.Connect("own9934", "own9940");
            Tree.Connect("own9935", "own9947");
            Tree.Connect("own9935", "own9941");
            Tree.Connect("own9936", "own9942");
            Tree.Connect("own9936", "own9948");
            Tree.Connect("own9937", "own9949");
            Tree.Connect("own9937", "own9943");
            Tree.Connect("own9938", "own9950");
            Tree.Connect("own9938", "own9944");
            // own9945–own9950 step 12 to own9957–own9962; of these, only own9960 to own9962
            // continue below.
            Tree.Connect("own9945", "own9957");
            Tree.Connect("own9946", "own9958");
            Tree.Connect("own9947", "own9959");
            Tree.Connect("own9948", "own9960");
            Tree.Connect("own9949", "own9961");
            Tree.Connect("own9950", "own9962");
            // Each of own9951–own9956 links the _3 and _4 sp ids with the same digit, e.g. own9952
            // with sp3_3 and sp3_4. own9951 alone takes a third link, to own9999, where the chain
            // from own9963 ends.
            Tree.Connect("own9951", "sp2_3");
            Tree.Connect("own9951", "sp2_4");
            Tree.Connect("own9951", "own9999");
            Tree.Connect("own9952", "sp3_3");
            Tree.Connect("own9952", "sp3_4");
            Tree.Connect("own9953", "sp4_3");
            Tree.Connect("own9953", "sp4_4");
            Tree.Connect("own9954", "sp5_3");
            Tree.Connect("own9954", "sp5_4");
            Tree.Connect("own9955", "sp0_3");
            Tree.Connect("own9955", "sp0_4");
            Tree.Connect("own9956", "sp1_3");
            Tree.Connect("own9956", "sp1_4");
            // Four chains start here, own9960–own9962 from the run above and own9963, which has no
            // earlier link. Each steps 6 six times: own9960 → 9966 → 9972 → 9978 → 9984 → 9990 →
            // 9996.
            Tree.Connect("own9960", "own9966");
            Tree.Connect("own9961", "own9967");
            Tree.Connect("own9962", "own9968");
            Tree.Connect("own9963", "own9969");
            Tree.Connect("own9966", "own9972");
            Tree.Connect("own9967", "own9973");
            Tree.Connect("own9968", "own9974");
            Tree.Connect("own9969", "own9975");
            Tree.Connect("own9972", "own9978");
            Tree.Connect("own9973", "own9979");
            Tree.Connect("own9974", "own9980");
            Tree.Connect("own9975", "own9981");
            Tree.Connect("own9978", "own9984");
            Tree.Connect("own9979", "own9985");
            Tree.Connect("own9980", "own9986");
            Tree.Connect("own9981", "own9987");
            Tree.Connect("own9984", "own9990");
            Tree.Connect("own9985", "own9991");
            Tree.Connect("own9986", "own9992");
            Tree.Connect("own9987", "own9993");
            Tree.Connect("own9990", "own9996");
            Tree.Connect("own9991", "own9997");
            Tree.Connect("own9992", "own9998");
            Tree.Connect("own9993", "own9999");
            // own10000–own10004 each link one own id in own9994–own9998 and one of the sp-linked
            // ids. own10002 joins own9996, the end of the own9960 chain, to own9956; own10003 and
            // own10004 do the same for own9997 and own9998.
            Tree.Connect("own10000", "own9953");
            Tree.Connect("own10000", "own9994");
            Tree.Connect("own10001", "own9955");
            Tree.Connect("own10001", "own9995");
            Tree.Connect("own10002", "own9996");
            Tree.Connect("own10002", "own9956");
            Tree.Connect("own10003", "own9997");
            Tree.Connect("own10003", "own9952");
            Tree.Connect("own10004", "own9998");
            Tree.Connect("own10004", "own9954");
        }

        /// <summary>
        /// Adds a loop group hung on own9933–own9938, a four-way fan that merges with six ids tied
        /// to own9329–own9340, an sp..._3 group that meets an 18-step run, and six links from new
        /// ids to own9951–own9956.
        /// </summary>
        private static void Links7()
        {
            // own10005–own10010 each link one of own9933–own9938 in id order and fan out by +6 and
            // +12. The branches meet at own10023–own10028 after a second step of 12 or 6.
            Tree.Connect("own10005", "own9933");
            Tree.Connect("own10005", "own10011");
            Tree.Connect("own10005", "own10017");
            Tree.Connect("own10006", "own9934");
            Tree.Connect("own10006", "own10018");
            Tree.Connect("own10006", "own10012");
            Tree.Connect("own10007", "own9935");
            Tree.Connect("own10007", "own10019");
            Tree.Connect("own10007", "own10013");
            Tree.Connect("own10008", "own9936");
            Tree.Connect("own10008", "own10014");
            Tree.Connect("own10008", "own10020");
            Tree.Connect("own10009", "own10015");
            Tree.Connect("own10009", "own10021");
            Tree.Connect("own10009", "own9937");
            Tree.Connect("own10010", "own10016");
            Tree.Connect("own10010", "own10022");
            Tree.Connect("own10010", "own9938");
            Tree.Connect("own10011", "own10023");
            Tree.Connect("own10012", "own10024");
            Tree.Connect("own10013", "own10025");
            Tree.Connect("own10014", "own10026");
            Tree.Connect("own10015", "own10027");
            Tree.Connect("own10016", "own10028");
            Tree.Connect("own10017", "own10023");
            Tree.Connect("own10018", "own10024");
            Tree.Connect("own10019", "own10025");
            Tree.Connect("own10020", "own10026");
            Tree.Connect("own10021", "own10027");
            Tree.Connect("own10022", "own10028");
            // Each meeting id fans out four ways, by +12, +18, +24 and +30: own10023 reaches
            // own10035, own10041, own10047 and own10053.
            Tree.Connect("own10023", "own10035");
            Tree.Connect("own10023", "own10041");
            Tree.Connect("own10023", "own10047");
            Tree.Connect("own10023", "own10053");
            Tree.Connect("own10024", "own10048");
            Tree.Connect("own10024", "own10042");
            Tree.Connect("own10024", "own10054");
            Tree.Connect("own10024", "own10036");
            Tree.Connect("own10025", "own10049");
            Tree.Connect("own10025", "own10043");
            Tree.Connect("own10025", "own10055");
            Tree.Connect("own10025", "own10037");
            Tree.Connect("own10026", "own10038");
            Tree.Connect("own10026", "own10044");
            Tree.Connect("own10026", "own10050");
            Tree.Connect("own10026", "own10056");
            Tree.Connect("own10027", "own10045");
            Tree.Connect("own10027", "own10039");
            Tree.Connect("own10027", "own10057");
            Tree.Connect("own10027", "own10051");
            Tree.Connect("own10028", "own10046");
            Tree.Connect("own10028", "own10040");
            Tree.Connect("own10028", "own10058");
            Tree.Connect("own10028", "own10052");
            // own10029–own10034 link the +12 and +18 targets of the id six below them, so own10029
            // shares own10035 and own10041 with own10023. Each also links one lower id: own9336,
            // own9338 and own9340 for own10029–own10031, and own9329, own9331 and own9333 for
            // own10032–own10034.
            Tree.Connect("own10029", "own9336");
            Tree.Connect("own10029", "own10035");
            Tree.Connect("own10029", "own10041");
            Tree.Connect("own10030", "own10036");
            Tree.Connect("own10030", "own9338");
            Tree.Connect("own10030", "own10042");
            Tree.Connect("own10031", "own10037");
            Tree.Connect("own10031", "own9340");
            Tree.Connect("own10031", "own10043");
            Tree.Connect("own10032", "own9329");
            Tree.Connect("own10032", "own10038");
            Tree.Connect("own10032", "own10044");
            Tree.Connect("own10033", "own10045");
            Tree.Connect("own10033", "own9331");
            Tree.Connect("own10033", "own10039");
            Tree.Connect("own10034", "own10046");
            Tree.Connect("own10034", "own9333");
            Tree.Connect("own10034", "own10040");
            // The +24 branch steps 12 and the +30 branch steps 6, so own10047 and own10053 both
            // end at own10059. A 6-step and then an 18-step carry each run on to
            // own10083–own10088.
            Tree.Connect("own10047", "own10059");
            Tree.Connect("own10048", "own10060");
            Tree.Connect("own10049", "own10061");
            Tree.Connect("own10050", "own10062");
            Tree.Connect("own10051", "own10063");
            Tree.Connect("own10052", "own10064");
            Tree.Connect("own10053", "own10059");
            Tree.Connect("own10054", "own10060");
            Tree.Connect("own10055", "own10061");
            Tree.Connect("own10056", "own10062");
            Tree.Connect("own10057", "own10063");
            Tree.Connect("own10058", "own10064");
            Tree.Connect("own10059", "own10065");
            Tree.Connect("own10060", "own10066");
            Tree.Connect("own10061", "own10067");
            Tree.Connect("own10062", "own10068");
            Tree.Connect("own10063", "own10069");
            Tree.Connect("own10064", "own10070");
            Tree.Connect("own10065", "own10083");
            Tree.Connect("own10066", "own10084");
            Tree.Connect("own10067", "own10085");
            Tree.Connect("own10068", "own10086");
            Tree.Connect("own10069", "own10087");
            Tree.Connect("own10070", "own10088");
            // own10071–own10076 each link an sp..._3 id, with digits 2, 4, 0, 1, 3, 5, and their
            // id + 6. The next 6-step lands on own10083–own10088, the same ends as the 18-step
            // run: own10071 → own10077 → own10083 and own10065 → own10083.
            Tree.Connect("own10071", "sp2_3");
            Tree.Connect("own10071", "own10077");
            Tree.Connect("own10072", "sp4_3");
            Tree.Connect("own10072", "own10078");
            Tree.Connect("own10073", "sp0_3");
            Tree.Connect("own10073", "own10079");
            Tree.Connect("own10074", "sp1_3");
            Tree.Connect("own10074", "own10080");
            Tree.Connect("own10075", "own10081");
            Tree.Connect("own10075", "sp3_3");
            Tree.Connect("own10076", "own10082");
            Tree.Connect("own10076", "sp5_3");
            Tree.Connect("own10077", "own10083");
            Tree.Connect("own10078", "own10084");
            Tree.Connect("own10079", "own10085");
            Tree.Connect("own10080", "own10086");
            Tree.Connect("own10081", "own10087");
            Tree.Connect("own10082", "own10088");
            // own10095–own10100 link a +6 run to the sp-linked ids from Links6, in the order
            // own9951, own9953, own9955, own9956, own9952, own9954. Each run then takes one more
            // 6-step, to own10107–own10112.
            Tree.Connect("own10095", "own9951");
            Tree.Connect("own10095", "own10101");
            Tree.Connect("own10096", "own10102");
            Tree.Connect("own10096", "own9953");
            Tree.Connect("own10097", "own10103");
            Tree.Connect("own10097", "own9955");
            Tree.Connect("own10098", "own10104");
            Tree.Connect("own10098", "own9956");
            Tree.Connect("own10099", "own10105");
            Tree.Connect("own10099", "own9952");
            Tree.Connect("own10100", "own10106");
            Tree.Connect("own10100", "own9954");
            Tree.Connect("own10101", "own10107");
            Tree.Connect("own10102", "own10108");
            Tree.Connect("own10103", "own10109");
            Tree.Connect("own10104", "own10110");
            Tree.Connect("own10105", "own10111");
            Tree.Connect("own10106", "own10112");
        }

        /// <summary>
        /// Adds six short runs that start at own9417, own9419 or own9421, one converging loop
        /// block, a run that forks into two branches that stay apart, and a loop block on the
        /// sp..._4 ids.
        /// </summary>
        private static void Links8()
        {
            // Each of own9417, own9419 and own9421 is linked from two of own10113–own10118 that
            // lie three ids apart; own10113 and own10116 both link own9417. Each of the six then
            // starts a +6 run two steps long, ending at own10125–own10130.
            Tree.Connect("own10113", "own9417");
            Tree.Connect("own10113", "own10119");
            Tree.Connect("own10114", "own10120");
            Tree.Connect("own10114", "own9419");
            Tree.Connect("own10115", "own10121");
            Tree.Connect("own10115", "own9421");
            Tree.Connect("own10116", "own9417");
            Tree.Connect("own10116", "own10122");
            Tree.Connect("own10117", "own9419");
            Tree.Connect("own10117", "own10123");
            Tree.Connect("own10118", "own9421");
            Tree.Connect("own10118", "own10124");
            Tree.Connect("own10119", "own10125");
            Tree.Connect("own10120", "own10126");
            Tree.Connect("own10121", "own10127");
            Tree.Connect("own10122", "own10128");
            Tree.Connect("own10123", "own10129");
            Tree.Connect("own10124", "own10130");
            // own10131–own10136 fan out by +6 and +12, and the branches meet on own10149–own10154,
            // the same loop shape as in Links5.
            Tree.Connect("own10131", "own10137");
            Tree.Connect("own10131", "own10143");
            Tree.Connect("own10132", "own10144");
            Tree.Connect("own10132", "own10138");
            Tree.Connect("own10133", "own10145");
            Tree.Connect("own10133", "own10139");
            Tree.Connect("own10134", "own10140");
            Tree.Connect("own10134", "own10146");
            Tree.Connect("own10135", "own10141");
            Tree.Connect("own10135", "own10147");
            Tree.Connect("own10136", "own10142");
            Tree.Connect("own10136", "own10148");
            Tree.Connect("own10137", "own10149");
            Tree.Connect("own10138", "own10150");
            Tree.Connect("own10139", "own10151");
            Tree.Connect("own10140", "own10152");
            Tree.Connect("own10141", "own10153");
            Tree.Connect("own10142", "own10154");
            Tree.Connect("own10143", "own10149");
            Tree.Connect("own10144", "own10150");
            Tree.Connect("own10145", "own10151");
            Tree.Connect("own10146", "own10152");
            Tree.Connect("own10147", "own10153");
            Tree.Connect("own10148", "own10154");
            // own10155–own10160 step 6 twice to own10167–own10172. These fork into +6 and +12
            // branches that each take one 12-step and do not meet again: own10167 ends at both
            // own10185 and own10191.
            Tree.Connect("own10155", "own10161");
            Tree.Connect("own10156", "own10162");
            Tree.Connect("own10157", "own10163");
            Tree.Connect("own10158", "own10164");
            Tree.Connect("own10159", "own10165");
            Tree.Connect("own10160", "own10166");
            Tree.Connect("own10161", "own10167");
            Tree.Connect("own10162", "own10168");
            Tree.Connect("own10163", "own10169");
            Tree.Connect("own10164", "own10170");
            Tree.Connect("own10165", "own10171");
            Tree.Connect("own10166", "own10172");
            Tree.Connect("own10167", "own10173");
            Tree.Connect("own10167", "own10179");
            Tree.Connect("own10168", "own10174");
            Tree.Connect("own10168", "own10180");
            Tree.Connect("own10169", "own10175");
            Tree.Connect("own10169", "own10181");
            Tree.Connect("own10170", "own10176");
            Tree.Connect("own10170", "own10182");
            Tree.Connect("own10171", "own10177");
            Tree.Connect("own10171", "own10183");
            Tree.Connect("own10172", "own10178");
            Tree.Connect("own10172", "own10184");
            Tree.Connect("own10173", "own10185");
            Tree.Connect("own10174", "own10186");
            Tree.Connect("own10175", "own10187");
            Tree.Connect("own10176", "own10188");
            Tree.Connect("own10177", "own10189");
            Tree.Connect("own10178", "own10190");
            Tree.Connect("own10179", "own10191");
            Tree.Connect("own10180", "own10192");
            Tree.Connect("own10181", "own10193");
            Tree.Connect("own10182", "own10194");
            Tree.Connect("own10183", "own10195");
            Tree.Connect("own10184", "own10196");
            // Each of own10203–own10208 links one sp..._4 id, with digits 2, 4, 0, 1, 3, 5, and
            // fans out by +6 and +12.
            Tree.Connect("own10203", "sp2_4");
            Tree.Connect("own10203", "own10209");
            Tree.Connect("own10203", "own10215");
            Tree.Connect("own10204", "own10216");
            Tree.Connect("own10204", "sp4_4");
            Tree.Connect("own10204", "own10210");
            Tree.Connect("own10205", "own10217");
            Tree.Connect("own10205", "sp0_4");
            Tree.Connect("own10205", "own10211");
            Tree.Connect("own10206", "sp1_4");
            Tree.Connect("own10206", "own10212");
            Tree.Connect("own10206", "own10218");
            Tree.Connect("own10207", "own10219");
            Tree.Connect("own10207", "sp3_4");
            Tree.Connect("own10207", "own10213");
            Tree.Connect("own10208", "own10220");
            Tree.Connect("own10208", "sp5_4");
            Tree.Connect("own10208", "own10214");
            // The +6 branches step 12 to own10221–own10226. own10215 and own10216 step 6 to
            // own10221 and own10222, which closes the loops for own10203 and own10204.
            Tree.Connect("own10209", "own10221");
            Tree.Connect("own10210", "own10222");
            Tree.Connect("own10211", "own10223");
            Tree.Connect("own10212", "own10224");
            Tree.Connect("own10213", "own10225");
            Tree.Connect("own10214", "own10226");
            Tree.Connect("own10215", "own10221");
            Tree.Connect("own10216", "own10222");
        }
    }
}
