/*
 * Registers a fixed set of links between string identifiers by calling Tree.Connect once per pair,
 * spread over six private static methods, Links22 to Links27, that take no input and return
 * nothing. The identifiers come in blocks of six consecutive numbers, and most calls link each
 * member of a block to the member at the same position in another block a fixed distance away, so
 * each shape appears six times in a row. Several identifiers, such as own9442, own12093 and the
 * sp0 to sp5 families, are passed to Tree.Connect from more than one method, so all six methods
 * build up the same Tree. Four six-way blocks begin in one method and end in the next, so the
 * methods read as consecutive slices of one list rather than independent groups.
 */
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Links ids from own11680 to own11769 among themselves, to six own93xx ids and to the sp
        /// ids with suffix _4. Within each six-way block, position k of one block is linked to
        /// position k of another, so a change at one position usually needs the same change at the
        /// other five to keep the sixfold pattern.
        /// </summary>
        private static void Links22()
        {
            // Each of own11680 to own11685 is linked to the id six above it, for example own11680
            // with own11686 and own11685 with own11691.
            Tree.Connect("own11680", "own11686");
            Tree.Connect("own11681", "own11687");
            Tree.Connect("own11682", "own11688");
            Tree.Connect("own11683", "own11689");
            Tree.Connect("own11684", "own11690");
            Tree.Connect("own11685", "own11691");
            // Each of own11692 to own11697 gets three links: one into the own93xx range, one to
            // the id six above and one to the id 24 above. For position 0 that is own9373,
            // own11698 and own11716. The own93xx targets do not follow block order: positions 0 to
            // 5 go to own9373, own9375, own9371, own9366, own9368 and own9370, so keep that
            // mapping when editing.
            Tree.Connect("own11692", "own9373");
            Tree.Connect("own11692", "own11698");
            Tree.Connect("own11692", "own11716");
            Tree.Connect("own11693", "own9375");
            Tree.Connect("own11693", "own11699");
            Tree.Connect("own11693", "own11717");
            Tree.Connect("own11694", "own9371");
            Tree.Connect("own11694", "own11700");
            Tree.Connect("own11694", "own11718");
            Tree.Connect("own11695", "own9366");
            Tree.Connect("own11695", "own11701");
            Tree.Connect("own11695", "own11719");
            Tree.Connect("own11696", "own9368");
            Tree.Connect("own11696", "own11702");
            Tree.Connect("own11696", "own11720");
            Tree.Connect("own11697", "own9370");
            Tree.Connect("own11697", "own11703");
            Tree.Connect("own11697", "own11721");
            // These continue the first branch from the block above in steps of six; for position
            // 0, own11692 leads to own11698, then own11704, then own11710.
            Tree.Connect("own11698", "own11704");
            Tree.Connect("own11699", "own11705");
            Tree.Connect("own11700", "own11706");
            Tree.Connect("own11701", "own11707");
            Tree.Connect("own11702", "own11708");
            Tree.Connect("own11703", "own11709");
            Tree.Connect("own11704", "own11710");
            Tree.Connect("own11705", "own11711");
            Tree.Connect("own11706", "own11712");
            Tree.Connect("own11707", "own11713");
            Tree.Connect("own11708", "own11714");
            Tree.Connect("own11709", "own11715");
            // The other branch for position 0 runs own11716, own11722, own11728, again in steps of
            // six, giving each member of the own11692 block two separate three-step chains.
            Tree.Connect("own11716", "own11722");
            Tree.Connect("own11717", "own11723");
            Tree.Connect("own11718", "own11724");
            Tree.Connect("own11719", "own11725");
            Tree.Connect("own11720", "own11726");
            Tree.Connect("own11721", "own11727");
            Tree.Connect("own11722", "own11728");
            Tree.Connect("own11723", "own11729");
            Tree.Connect("own11724", "own11730");
            Tree.Connect("own11725", "own11731");
            Tree.Connect("own11726", "own11732");
            Tree.Connect("own11727", "own11733");
            // Each of own11734 to own11739 is linked to one sp id with suffix _4, to the id six
            // above and to the id twelve above. The sp index follows the order 2, 4, 0, 3, 5, 1
            // across positions 0 to 5; the same order reappears with suffixes _5 and _6 in Links26
            // and Links27, so a block position pairs with the same sp index each time.
            Tree.Connect("own11734", "sp2_4");
            Tree.Connect("own11734", "own11740");
            Tree.Connect("own11734", "own11746");
            Tree.Connect("own11735", "sp4_4");
            Tree.Connect("own11735", "own11741");
            Tree.Connect("own11735", "own11747");
            Tree.Connect("own11736", "sp0_4");
            Tree.Connect("own11736", "own11742");
            Tree.Connect("own11736", "own11748");
            Tree.Connect("own11737", "sp3_4");
            Tree.Connect("own11737", "own11743");
            Tree.Connect("own11737", "own11749");
            Tree.Connect("own11738", "sp5_4");
            Tree.Connect("own11738", "own11744");
            Tree.Connect("own11738", "own11750");
            Tree.Connect("own11739", "sp1_4");
            Tree.Connect("own11739", "own11745");
            Tree.Connect("own11739", "own11751");
            // own11740 to own11745 step up by 18 to own11758 to own11763, while the next group
            // steps own11746 to own11751 up by only six, so the two branches from the own11734
            // block differ in length before they meet.
            Tree.Connect("own11740", "own11758");
            Tree.Connect("own11741", "own11759");
            Tree.Connect("own11742", "own11760");
            Tree.Connect("own11743", "own11761");
            Tree.Connect("own11744", "own11762");
            Tree.Connect("own11745", "own11763");
            Tree.Connect("own11746", "own11752");
            Tree.Connect("own11747", "own11753");
            Tree.Connect("own11748", "own11754");
            Tree.Connect("own11749", "own11755");
            Tree.Connect("own11750", "own11756");
            Tree.Connect("own11751", "own11757");
            // Both branches end at own11764 to own11769. Traced for position 0, the links form a
            // closed loop of six ids: own11734, own11740, own11758, own11764, own11752, own11746
            // and back to own11734.
            Tree.Connect("own11752", "own11764");
            Tree.Connect("own11753", "own11765");
            Tree.Connect("own11754", "own11766");
            Tree.Connect("own11755", "own11767");
            Tree.Connect("own11756", "own11768");
            Tree.Connect("own11757", "own11769");
            // These close each loop from the own11758 side; position 5 gives own11739, own11745,
            // own11763, own11769, own11757, own11751.
            Tree.Connect("own11758", "own11764");
            Tree.Connect("own11759", "own11765");
            Tree.Connect("own11760", "own11766");
            Tree.Connect("own11761", "own11767");
            Tree.Connect("own11762", "own11768");
            Tree.Connect("own11763", "own11769");
        }
        /// <summary>
        /// Continues the pattern for ids up to own11887 and ties many of them to a shared set of
        /// even-numbered own94xx ids, so several blocks here hang off the same endpoints.
        /// </summary>
        private static void Links23()
        {
            // Each of own11770 to own11775 starts two branches, six and twelve above; position 0
            // reaches own11776 and own11782.
            Tree.Connect("own11770", "own11776");
            Tree.Connect("own11770", "own11782");
            Tree.Connect("own11771", "own11777");
            Tree.Connect("own11771", "own11783");
            Tree.Connect("own11772", "own11778");
            Tree.Connect("own11772", "own11784");
            Tree.Connect("own11773", "own11779");
            Tree.Connect("own11773", "own11785");
            Tree.Connect("own11774", "own11780");
            Tree.Connect("own11774", "own11786");
            Tree.Connect("own11775", "own11781");
            Tree.Connect("own11775", "own11787");
            // Each branch then steps twelve more, not the six used in most chains, so position 0
            // ends at own11788 and own11794.
            Tree.Connect("own11776", "own11788");
            Tree.Connect("own11777", "own11789");
            Tree.Connect("own11778", "own11790");
            Tree.Connect("own11779", "own11791");
            Tree.Connect("own11780", "own11792");
            Tree.Connect("own11781", "own11793");
            Tree.Connect("own11782", "own11794");
            Tree.Connect("own11783", "own11795");
            Tree.Connect("own11784", "own11796");
            Tree.Connect("own11785", "own11797");
            Tree.Connect("own11786", "own11798");
            Tree.Connect("own11787", "own11799");
            // Unlike the surrounding blocks, this is a single chain of five ids, own11800 to
            // own11804 in order, with own11800 tied to own9430 and own11804 tied to own9442,
            // linking those two endpoints through the chain.
            Tree.Connect("own11800", "own11801");
            Tree.Connect("own11800", "own9430");
            Tree.Connect("own11801", "own11802");
            Tree.Connect("own11802", "own11803");
            Tree.Connect("own11803", "own11804");
            Tree.Connect("own11804", "own9442");
            // Two triples share the same three endpoints: own11805 and own11808 both link to
            // own9418, own11806 and own11809 to own9420, own11807 and own11810 to own9422. Each of
            // the six also links to the id 18 above, for example own11805 with own11823.
            Tree.Connect("own11805", "own9418");
            Tree.Connect("own11805", "own11823");
            Tree.Connect("own11806", "own9420");
            Tree.Connect("own11806", "own11824");
            Tree.Connect("own11807", "own9422");
            Tree.Connect("own11807", "own11825");
            Tree.Connect("own11808", "own11826");
            Tree.Connect("own11808", "own9418");
            Tree.Connect("own11809", "own11827");
            Tree.Connect("own11809", "own9420");
            Tree.Connect("own11810", "own11828");
            Tree.Connect("own11810", "own9422");
            // The ids reached from those triples step up six more, so own11805 leads to own11823
            // and then own11829.
            Tree.Connect("own11823", "own11829");
            Tree.Connect("own11824", "own11830");
            Tree.Connect("own11825", "own11831");
            Tree.Connect("own11826", "own11832");
            Tree.Connect("own11827", "own11833");
            Tree.Connect("own11828", "own11834");
            // own11835 to own11840 link straight to own11997 to own12002, 162 above. Links25 links
            // own11991 to own11996 to the same six targets, so a change to those targets touches
            // both methods.
            Tree.Connect("own11835", "own11997");
            Tree.Connect("own11836", "own11998");
            Tree.Connect("own11837", "own11999");
            Tree.Connect("own11838", "own12000");
            Tree.Connect("own11839", "own12001");
            Tree.Connect("own11840", "own12002");
            // Each of own11841 to own11846 branches to the ids six and twelve above, for example
            // own11841 to own11847 and own11853.
            Tree.Connect("own11841", "own11847");
            Tree.Connect("own11841", "own11853");
            Tree.Connect("own11842", "own11848");
            Tree.Connect("own11842", "own11854");
            Tree.Connect("own11843", "own11849");
            Tree.Connect("own11843", "own11855");
            Tree.Connect("own11844", "own11850");
            Tree.Connect("own11844", "own11856");
            Tree.Connect("own11845", "own11851");
            Tree.Connect("own11845", "own11857");
            Tree.Connect("own11846", "own11852");
            Tree.Connect("own11846", "own11858");
            // The first branch wraps over three endpoints: positions 0 to 5 go to own9418,
            // own9420, own9422, then own9418, own9420, own9422 again, so each endpoint is reached
            // twice from this block on top of the links from own11805 to own11810.
            Tree.Connect("own11847", "own9418");
            Tree.Connect("own11848", "own9420");
            Tree.Connect("own11849", "own9422");
            Tree.Connect("own11850", "own9418");
            Tree.Connect("own11851", "own9420");
            Tree.Connect("own11852", "own9422");
            // The second branch spreads over six endpoints in steps of two, own9424 for position 0
            // up to own9434 for position 5.
            Tree.Connect("own11853", "own9424");
            Tree.Connect("own11854", "own9426");
            Tree.Connect("own11855", "own9428");
            Tree.Connect("own11856", "own9430");
            Tree.Connect("own11857", "own9432");
            Tree.Connect("own11858", "own9434");
            // Plain chains: own11859 to own11864 step up by six twice, so position 0 runs
            // own11859, own11865, own11871.
            Tree.Connect("own11859", "own11865");
            Tree.Connect("own11860", "own11866");
            Tree.Connect("own11861", "own11867");
            Tree.Connect("own11862", "own11868");
            Tree.Connect("own11863", "own11869");
            Tree.Connect("own11864", "own11870");
            Tree.Connect("own11865", "own11871");
            Tree.Connect("own11866", "own11872");
            Tree.Connect("own11867", "own11873");
            Tree.Connect("own11868", "own11874");
            Tree.Connect("own11869", "own11875");
            Tree.Connect("own11870", "own11876");
            // own11877 to own11882 reach the same six endpoints as own11853 to own11858, rotated
            // by three: own11877 goes to own9430 and own11880 to own9424. The last member,
            // own11882, is linked at the start of Links24, so this block spans the method
            // boundary.
            Tree.Connect("own11877", "own9430");
            Tree.Connect("own11877", "own11883");
            Tree.Connect("own11878", "own9432");
            Tree.Connect("own11878", "own11884");
            Tree.Connect("own11879", "own9434");
            Tree.Connect("own11879", "own11885");
            Tree.Connect("own11880", "own9424");
            Tree.Connect("own11880", "own11886");
            Tree.Connect("own11881", "own9426");
            Tree.Connect("own11881", "own11887");
        }
        /// <summary>
        /// Continues from Links23 with the rest of the own11877 block, then the long chains from it
        /// and a second set of links into own12093 to own12098, which Links26 also reaches.
        /// </summary>
        private static void Links24()
        {
            // Completes the own11877 block: position 5 goes to own9428, matching the rotated
            // mapping, and to own11888.
            Tree.Connect("own11882", "own9428");
            Tree.Connect("own11882", "own11888");
            // From own11883 to own11888 the chains step by six four more times; position 0 runs
            // own11877, own11883, own11889, own11895, own11901, own11907.
            Tree.Connect("own11883", "own11889");
            Tree.Connect("own11884", "own11890");
            Tree.Connect("own11885", "own11891");
            Tree.Connect("own11886", "own11892");
            Tree.Connect("own11887", "own11893");
            Tree.Connect("own11888", "own11894");
            Tree.Connect("own11889", "own11895");
            Tree.Connect("own11890", "own11896");
            Tree.Connect("own11891", "own11897");
            Tree.Connect("own11892", "own11898");
            Tree.Connect("own11893", "own11899");
            Tree.Connect("own11894", "own11900");
            Tree.Connect("own11895", "own11901");
            Tree.Connect("own11896", "own11902");
            Tree.Connect("own11897", "own11903");
            Tree.Connect("own11898", "own11904");
            Tree.Connect("own11899", "own11905");
            Tree.Connect("own11900", "own11906");
            Tree.Connect("own11901", "own11907");
            Tree.Connect("own11902", "own11908");
            Tree.Connect("own11903", "own11909");
            Tree.Connect("own11904", "own11910");
            Tree.Connect("own11905", "own11911");
            Tree.Connect("own11906", "own11912");
            // own11913 to own11918 begin with a step of twelve, not six, to own11925 to own11930;
            // the chain then steps by six.
            Tree.Connect("own11913", "own11925");
            Tree.Connect("own11914", "own11926");
            Tree.Connect("own11915", "own11927");
            Tree.Connect("own11916", "own11928");
            Tree.Connect("own11917", "own11929");
            Tree.Connect("own11918", "own11930");
            // Each of own11919 to own11924 links to one own94xx endpoint and to the id 30 above.
            // The endpoints go own9442, own9444, own9446, own9436, own9438, own9440 across
            // positions 0 to 5; Links26 uses that same order for own12123 to own12128.
            Tree.Connect("own11919", "own9442");
            Tree.Connect("own11919", "own11949");
            Tree.Connect("own11920", "own9444");
            Tree.Connect("own11920", "own11950");
            Tree.Connect("own11921", "own9446");
            Tree.Connect("own11921", "own11951");
            Tree.Connect("own11922", "own9436");
            Tree.Connect("own11922", "own11952");
            Tree.Connect("own11923", "own9438");
            Tree.Connect("own11923", "own11953");
            Tree.Connect("own11924", "own9440");
            Tree.Connect("own11924", "own11954");
            // The chain from own11913 continues: own11925, own11931, own11937 for position 0.
            Tree.Connect("own11925", "own11931");
            Tree.Connect("own11926", "own11932");
            Tree.Connect("own11927", "own11933");
            Tree.Connect("own11928", "own11934");
            Tree.Connect("own11929", "own11935");
            Tree.Connect("own11930", "own11936");
            Tree.Connect("own11931", "own11937");
            Tree.Connect("own11932", "own11938");
            Tree.Connect("own11933", "own11939");
            Tree.Connect("own11934", "own11940");
            Tree.Connect("own11935", "own11941");
            Tree.Connect("own11936", "own11942");
            // At own11937 to own11942 the chain forks: one link six above, one 156 above to
            // own12093 to own12098, the ids that Links26 also reaches from own12087 to own12092.
            Tree.Connect("own11937", "own11943");
            Tree.Connect("own11937", "own12093");
            Tree.Connect("own11938", "own11944");
            Tree.Connect("own11938", "own12094");
            Tree.Connect("own11939", "own11945");
            Tree.Connect("own11939", "own12095");
            Tree.Connect("own11940", "own11946");
            Tree.Connect("own11940", "own12096");
            Tree.Connect("own11941", "own11947");
            Tree.Connect("own11941", "own12097");
            Tree.Connect("own11942", "own11948");
            Tree.Connect("own11942", "own12098");
            // The forked branch ends at own11949 to own11954, the same ids own11919 to own11924
            // reach directly, so for position 0 own11913 meets own11919 through own11925,
            // own11931, own11937, own11943 and own11949.
            Tree.Connect("own11943", "own11949");
            Tree.Connect("own11944", "own11950");
            Tree.Connect("own11945", "own11951");
            Tree.Connect("own11946", "own11952");
            Tree.Connect("own11947", "own11953");
            Tree.Connect("own11948", "own11954");
            // A plain chain in steps of six: own11955 through own11961 to own11967 for position 0.
            Tree.Connect("own11955", "own11961");
            Tree.Connect("own11956", "own11962");
            Tree.Connect("own11957", "own11963");
            Tree.Connect("own11958", "own11964");
            Tree.Connect("own11959", "own11965");
            Tree.Connect("own11960", "own11966");
            Tree.Connect("own11961", "own11967");
            Tree.Connect("own11962", "own11968");
            Tree.Connect("own11963", "own11969");
            Tree.Connect("own11964", "own11970");
            Tree.Connect("own11965", "own11971");
            Tree.Connect("own11966", "own11972");
            // own11973 to own11978 step by six twice; only the first three of the second step,
            // own11979 to own11981, appear here, and the other three open Links25.
            Tree.Connect("own11973", "own11979");
            Tree.Connect("own11974", "own11980");
            Tree.Connect("own11975", "own11981");
            Tree.Connect("own11976", "own11982");
            Tree.Connect("own11977", "own11983");
            Tree.Connect("own11978", "own11984");
            Tree.Connect("own11979", "own11985");
            Tree.Connect("own11980", "own11986");
            Tree.Connect("own11981", "own11987");
        }
        /// <summary>
        /// Finishes the own11973 chains, then builds the densest section: a six-id mesh repeated
        /// six times, followed by a branching tree from own12039 to own12081.
        /// </summary>
        private static void Links25()
        {
            // Completes the split step: own11982 to own11984 link to own11988 to own11990,
            // positions 3 to 5 of the block whose first half ends Links24.
            Tree.Connect("own11982", "own11988");
            Tree.Connect("own11983", "own11989");
            Tree.Connect("own11984", "own11990");
            // own11991 to own11996 link to own11997 to own12002 six above; Links23 also links
            // those targets from own11835 to own11840.
            Tree.Connect("own11991", "own11997");
            Tree.Connect("own11992", "own11998");
            Tree.Connect("own11993", "own11999");
            Tree.Connect("own11994", "own12000");
            Tree.Connect("own11995", "own12001");
            Tree.Connect("own11996", "own12002");
            // Each of own12003 to own12008 gets four links, at offsets 6, 12, 24 and 30. Together
            // with the calls up to the end of this mesh, each position k links six ids,
            // own12003+k, own12009+k, own12015+k, own12021+k, own12027+k and own12033+k, with nine
            // calls, 54 in all.
            Tree.Connect("own12003", "own12009");
            Tree.Connect("own12003", "own12015");
            Tree.Connect("own12003", "own12027");
            Tree.Connect("own12003", "own12033");
            Tree.Connect("own12004", "own12010");
            Tree.Connect("own12004", "own12016");
            Tree.Connect("own12004", "own12028");
            Tree.Connect("own12004", "own12034");
            Tree.Connect("own12005", "own12011");
            Tree.Connect("own12005", "own12017");
            Tree.Connect("own12005", "own12029");
            Tree.Connect("own12005", "own12035");
            Tree.Connect("own12006", "own12012");
            Tree.Connect("own12006", "own12018");
            Tree.Connect("own12006", "own12030");
            Tree.Connect("own12006", "own12036");
            Tree.Connect("own12007", "own12013");
            Tree.Connect("own12007", "own12019");
            Tree.Connect("own12007", "own12031");
            Tree.Connect("own12007", "own12037");
            Tree.Connect("own12008", "own12014");
            Tree.Connect("own12008", "own12020");
            Tree.Connect("own12008", "own12032");
            Tree.Connect("own12008", "own12038");
            // Offsets of 18 from the own12009 and own12015 blocks; for position 0, own12009 with
            // own12027 and own12015 with own12033.
            Tree.Connect("own12009", "own12027");
            Tree.Connect("own12010", "own12028");
            Tree.Connect("own12011", "own12029");
            Tree.Connect("own12012", "own12030");
            Tree.Connect("own12013", "own12031");
            Tree.Connect("own12014", "own12032");
            Tree.Connect("own12015", "own12033");
            Tree.Connect("own12016", "own12034");
            Tree.Connect("own12017", "own12035");
            Tree.Connect("own12018", "own12036");
            Tree.Connect("own12019", "own12037");
            Tree.Connect("own12020", "own12038");
            // own12021 to own12026 join both of the last two target blocks, six and twelve above,
            // for example own12021 with own12027 and own12033.
            Tree.Connect("own12021", "own12027");
            Tree.Connect("own12021", "own12033");
            Tree.Connect("own12022", "own12028");
            Tree.Connect("own12022", "own12034");
            Tree.Connect("own12023", "own12029");
            Tree.Connect("own12023", "own12035");
            Tree.Connect("own12024", "own12030");
            Tree.Connect("own12024", "own12036");
            Tree.Connect("own12025", "own12031");
            Tree.Connect("own12025", "own12037");
            Tree.Connect("own12026", "own12032");
            Tree.Connect("own12026", "own12038");
            // The final step links the two most-connected blocks to each other; for position 0,
            // own12027 ends with links to own12003, own12009, own12021 and own12033, and own12033
            // with links to own12003, own12015, own12021 and own12027.
            Tree.Connect("own12027", "own12033");
            Tree.Connect("own12028", "own12034");
            Tree.Connect("own12029", "own12035");
            Tree.Connect("own12030", "own12036");
            Tree.Connect("own12031", "own12037");
            Tree.Connect("own12032", "own12038");
            // own12039 to own12044 lead to own12045 to own12050, which fork to six and twelve
            // above; position 0 reaches own12051 and own12057.
            Tree.Connect("own12039", "own12045");
            Tree.Connect("own12040", "own12046");
            Tree.Connect("own12041", "own12047");
            Tree.Connect("own12042", "own12048");
            Tree.Connect("own12043", "own12049");
            Tree.Connect("own12044", "own12050");
            Tree.Connect("own12045", "own12051");
            Tree.Connect("own12045", "own12057");
            Tree.Connect("own12046", "own12052");
            Tree.Connect("own12046", "own12058");
            Tree.Connect("own12047", "own12053");
            Tree.Connect("own12047", "own12059");
            Tree.Connect("own12048", "own12054");
            Tree.Connect("own12048", "own12060");
            Tree.Connect("own12049", "own12055");
            Tree.Connect("own12049", "own12061");
            Tree.Connect("own12050", "own12056");
            Tree.Connect("own12050", "own12062");
            // own12051 to own12056 fork again, at 24 and 30 above. The own12075 branch gets no
            // further link in these methods, while the own12081 branch continues.
            Tree.Connect("own12051", "own12075");
            Tree.Connect("own12051", "own12081");
            Tree.Connect("own12052", "own12076");
            Tree.Connect("own12052", "own12082");
            Tree.Connect("own12053", "own12077");
            Tree.Connect("own12053", "own12083");
            Tree.Connect("own12054", "own12078");
            Tree.Connect("own12054", "own12084");
            Tree.Connect("own12055", "own12079");
            Tree.Connect("own12055", "own12085");
            Tree.Connect("own12056", "own12080");
            Tree.Connect("own12056", "own12086");
            // The own12057 branch steps by six twice, so position 0 runs own12057, own12063,
            // own12069.
            Tree.Connect("own12057", "own12063");
            Tree.Connect("own12058", "own12064");
            Tree.Connect("own12059", "own12065");
            Tree.Connect("own12060", "own12066");
            Tree.Connect("own12061", "own12067");
            Tree.Connect("own12062", "own12068");
            Tree.Connect("own12063", "own12069");
            Tree.Connect("own12064", "own12070");
            Tree.Connect("own12065", "own12071");
            Tree.Connect("own12066", "own12072");
            Tree.Connect("own12067", "own12073");
            Tree.Connect("own12068", "own12074");
            // Only position 0 of the own12081 step is here; own12082 to own12086 continue at the
            // start of Links26.
            Tree.Connect("own12081", "own12087");
        }
        /// <summary>
        /// Finishes the own12081 chains, then links blocks of six to the sp ids with suffix _5,
        /// using the same 2, 4, 0, 3, 5, 1 order as Links22.
        /// </summary>
        private static void Links26()
        {
            // Positions 1 to 5 of the step begun at the end of Links25: own12082 to own12086 link
            // to own12088 to own12092.
            Tree.Connect("own12082", "own12088");
            Tree.Connect("own12083", "own12089");
            Tree.Connect("own12084", "own12090");
            Tree.Connect("own12085", "own12091");
            Tree.Connect("own12086", "own12092");
            // own12087 to own12092 reach own12093 to own12098, which Links24 also links from
            // own11937 to own11942, so the trees grown from own12039 and own11913 meet here.
            // Position 0 then runs on in steps of six to own12099, own12105 and own12111.
            Tree.Connect("own12087", "own12093");
            Tree.Connect("own12088", "own12094");
            Tree.Connect("own12089", "own12095");
            Tree.Connect("own12090", "own12096");
            Tree.Connect("own12091", "own12097");
            Tree.Connect("own12092", "own12098");
            Tree.Connect("own12093", "own12099");
            Tree.Connect("own12094", "own12100");
            Tree.Connect("own12095", "own12101");
            Tree.Connect("own12096", "own12102");
            Tree.Connect("own12097", "own12103");
            Tree.Connect("own12098", "own12104");
            Tree.Connect("own12099", "own12105");
            Tree.Connect("own12100", "own12106");
            Tree.Connect("own12101", "own12107");
            Tree.Connect("own12102", "own12108");
            Tree.Connect("own12103", "own12109");
            Tree.Connect("own12104", "own12110");
            Tree.Connect("own12105", "own12111");
            Tree.Connect("own12106", "own12112");
            Tree.Connect("own12107", "own12113");
            Tree.Connect("own12108", "own12114");
            Tree.Connect("own12109", "own12115");
            Tree.Connect("own12110", "own12116");
            // Each of own12117 to own12122 gets four links: an sp _5 id, and the ids 12, 18 and 6
            // above. For position 0 that is sp2_5, own12129, own12135 and own12123.
            Tree.Connect("own12117", "sp2_5");
            Tree.Connect("own12117", "own12129");
            Tree.Connect("own12117", "own12135");
            Tree.Connect("own12117", "own12123");
            Tree.Connect("own12118", "sp4_5");
            Tree.Connect("own12118", "own12130");
            Tree.Connect("own12118", "own12136");
            Tree.Connect("own12118", "own12124");
            Tree.Connect("own12119", "sp0_5");
            Tree.Connect("own12119", "own12131");
            Tree.Connect("own12119", "own12137");
            Tree.Connect("own12119", "own12125");
            Tree.Connect("own12120", "sp3_5");
            Tree.Connect("own12120", "own12132");
            Tree.Connect("own12120", "own12138");
            Tree.Connect("own12120", "own12126");
            Tree.Connect("own12121", "sp5_5");
            Tree.Connect("own12121", "own12133");
            Tree.Connect("own12121", "own12139");
            Tree.Connect("own12121", "own12127");
            Tree.Connect("own12122", "sp1_5");
            Tree.Connect("own12122", "own12134");
            Tree.Connect("own12122", "own12140");
            Tree.Connect("own12122", "own12128");
            // Each of own12123 to own12128 links to the id six above, to an own94xx endpoint in
            // the order used by own11919 to own11924 in Links24, and to the id twelve above.
            // Traced for position 0, own12117, own12123 and own12129 are all linked to one
            // another, and so are own12117, own12123 and own12135.
            Tree.Connect("own12123", "own12129");
            Tree.Connect("own12123", "own9442");
            Tree.Connect("own12123", "own12135");
            Tree.Connect("own12124", "own12130");
            Tree.Connect("own12124", "own9444");
            Tree.Connect("own12124", "own12136");
            Tree.Connect("own12125", "own12131");
            Tree.Connect("own12125", "own9446");
            Tree.Connect("own12125", "own12137");
            Tree.Connect("own12126", "own12132");
            Tree.Connect("own12126", "own9436");
            Tree.Connect("own12126", "own12138");
            Tree.Connect("own12127", "own12133");
            Tree.Connect("own12127", "own9438");
            Tree.Connect("own12127", "own12139");
            Tree.Connect("own12128", "own12134");
            Tree.Connect("own12128", "own9440");
            Tree.Connect("own12128", "own12140");
            // own12129 to own12134 step up 18 and own12135 to own12140 step up six; for position
            // 0, own12147 and own12141.
            Tree.Connect("own12129", "own12147");
            Tree.Connect("own12130", "own12148");
            Tree.Connect("own12131", "own12149");
            Tree.Connect("own12132", "own12150");
            Tree.Connect("own12133", "own12151");
            Tree.Connect("own12134", "own12152");
            Tree.Connect("own12135", "own12141");
            Tree.Connect("own12136", "own12142");
            Tree.Connect("own12137", "own12143");
            Tree.Connect("own12138", "own12144");
            Tree.Connect("own12139", "own12145");
            Tree.Connect("own12140", "own12146");
            // own12153 to own12158 link to the same sp _5 ids as the own12117 block, plus the ids
            // six and 30 above; position 0 gives sp2_5, own12159 and own12183.
            Tree.Connect("own12153", "sp2_5");
            Tree.Connect("own12153", "own12159");
            Tree.Connect("own12153", "own12183");
            Tree.Connect("own12154", "sp4_5");
            Tree.Connect("own12154", "own12160");
            Tree.Connect("own12154", "own12184");
            Tree.Connect("own12155", "sp0_5");
            Tree.Connect("own12155", "own12161");
            Tree.Connect("own12155", "own12185");
            Tree.Connect("own12156", "sp3_5");
            Tree.Connect("own12156", "own12162");
            Tree.Connect("own12156", "own12186");
            Tree.Connect("own12157", "sp5_5");
            Tree.Connect("own12157", "own12163");
            Tree.Connect("own12157", "own12187");
            Tree.Connect("own12158", "sp1_5");
            Tree.Connect("own12158", "own12164");
            Tree.Connect("own12158", "own12188");
            // A chain in steps of six from own12159 reaches own12183, so position 0 forms a loop
            // of six ids: own12153, own12159, own12165, own12171, own12177, own12183, back to
            // own12153.
            Tree.Connect("own12159", "own12165");
            Tree.Connect("own12160", "own12166");
            Tree.Connect("own12161", "own12167");
            Tree.Connect("own12162", "own12168");
            Tree.Connect("own12163", "own12169");
            Tree.Connect("own12164", "own12170");
            Tree.Connect("own12165", "own12171");
            Tree.Connect("own12166", "own12172");
            Tree.Connect("own12167", "own12173");
            Tree.Connect("own12168", "own12174");
            Tree.Connect("own12169", "own12175");
            Tree.Connect("own12170", "own12176");
            Tree.Connect("own12171", "own12177");
            Tree.Connect("own12172", "own12178");
            Tree.Connect("own12173", "own12179");
            Tree.Connect("own12174", "own12180");
            Tree.Connect("own12175", "own12181");
            Tree.Connect("own12176", "own12182");
            // Last step of each loop; the step for position 5, own12182 to own12188, is linked at
            // the start of Links27.
            Tree.Connect("own12177", "own12183");
            Tree.Connect("own12178", "own12184");
            Tree.Connect("own12179", "own12185");
            Tree.Connect("own12180", "own12186");
            Tree.Connect("own12181", "own12187");
        }
        /// <summary>
        /// Closes the last loop from Links26, adds a third block on the sp _5 ids, then a block
        /// with five links per member on the sp _6 ids.
        /// </summary>
        private static void Links27()
        {
            // Closes the loop for position 5: own12158, own12164, own12170, own12176, own12182,
            // own12188.
            Tree.Connect("own12182", "own12188");
            // own12189 to own12194 are the third block linked to the sp _5 ids, so sp2_5 ends up
            // linked from own12117, own12153 and own12189. Each also links to the id six above.
            Tree.Connect("own12189", "sp2_5");
            Tree.Connect("own12189", "own12195");
            Tree.Connect("own12190", "sp4_5");
            Tree.Connect("own12190", "own12196");
            Tree.Connect("own12191", "sp0_5");
            Tree.Connect("own12191", "own12197");
            Tree.Connect("own12192", "sp3_5");
            Tree.Connect("own12192", "own12198");
            Tree.Connect("own12193", "sp5_5");
            Tree.Connect("own12193", "own12199");
            Tree.Connect("own12194", "sp1_5");
            Tree.Connect("own12194", "own12200");
            // own12195 to own12200 fork six and twelve above, and each fork steps twelve more, so
            // position 0 reaches own12201 then own12213, and own12207 then own12219.
            Tree.Connect("own12195", "own12201");
            Tree.Connect("own12195", "own12207");
            Tree.Connect("own12196", "own12202");
            Tree.Connect("own12196", "own12208");
            Tree.Connect("own12197", "own12203");
            Tree.Connect("own12197", "own12209");
            Tree.Connect("own12198", "own12204");
            Tree.Connect("own12198", "own12210");
            Tree.Connect("own12199", "own12205");
            Tree.Connect("own12199", "own12211");
            Tree.Connect("own12200", "own12206");
            Tree.Connect("own12200", "own12212");
            Tree.Connect("own12201", "own12213");
            Tree.Connect("own12202", "own12214");
            Tree.Connect("own12203", "own12215");
            Tree.Connect("own12204", "own12216");
            Tree.Connect("own12205", "own12217");
            Tree.Connect("own12206", "own12218");
            Tree.Connect("own12207", "own12219");
            Tree.Connect("own12208", "own12220");
            Tree.Connect("own12209", "own12221");
            Tree.Connect("own12210", "own12222");
            Tree.Connect("own12211", "own12223");
            Tree.Connect("own12212", "own12224");
            // Each of own12225 to own12230 gets five links: an sp id with suffix _6 in the usual
            // 2, 4, 0, 3, 5, 1 order, and the ids 6, 24, 42 and 126 above. For position 0: sp2_6,
            // own12231, own12249, own12267 and own12351. The own12351 to own12356 targets get no
            // further link in these methods.
            Tree.Connect("own12225", "sp2_6");
            Tree.Connect("own12225", "own12231");
            Tree.Connect("own12225", "own12249");
            Tree.Connect("own12225", "own12267");
            Tree.Connect("own12225", "own12351");
            Tree.Connect("own12226", "sp4_6");
            Tree.Connect("own12226", "own12232");
            Tree.Connect("own12226", "own12250");
            Tree.Connect("own12226", "own12268");
            Tree.Connect("own12226", "own12352");
            Tree.Connect("own12227", "sp0_6");
            Tree.Connect("own12227", "own12233");
            Tree.Connect("own12227", "own12251");
            Tree.Connect("own12227", "own12269");
            Tree.Connect("own12227", "own12353");
            Tree.Connect("own12228", "sp3_6");
            Tree.Connect("own12228", "own12234");
            Tree.Connect("own12228", "own12252");
            Tree.Connect("own12228", "own12270");
            Tree.Connect("own12228", "own12354");
            Tree.Connect("own12229", "sp5_6");
            Tree.Connect("own12229", "own12235");
            Tree.Connect("own12229", "own12253");
            Tree.Connect("own12229", "own12271");
            Tree.Connect("own12229", "own12355");
            Tree.Connect("own12230", "sp1_6");
            Tree.Connect("own12230", "own12236");
            Tree.Connect("own12230", "own12254");
            Tree.Connect("own12230", "own12272");
            Tree.Connect("own12230", "own12356");
            // First of three branches from the own12225 block, each stepping by six twice:
            // own12231 to own12237 to own12243 for position 0.
            Tree.Connect("own12231", "own12237");
            Tree.Connect("own12232", "own12238");
            Tree.Connect("own12233", "own12239");
            Tree.Connect("own12234", "own12240");
            Tree.Connect("own12235", "own12241");
            Tree.Connect("own12236", "own12242");
            Tree.Connect("own12237", "own12243");
            Tree.Connect("own12238", "own12244");
            Tree.Connect("own12239", "own12245");
            Tree.Connect("own12240", "own12246");
            Tree.Connect("own12241", "own12247");
            Tree.Connect("own12242", "own12248");
            // Second branch: own12249 to own12255 to own12261 for position 0.
            Tree.Connect("own12249", "own12255");
            Tree.Connect("own12250", "own12256");
            Tree.Connect("own12251", "own12257");
            Tree.Connect("own12252", "own12258");
            Tree.Connect("own12253", "own12259");
            Tree.Connect("own12254", "own12260");
            Tree.Connect("own12255", "own12261");
            Tree.Connect("own12256", "own12262");
            Tree.Connect("own12257", "own12263");
            Tree.Connect("own12258", "own12264");
            Tree.Connect("own12259", "own12265");
            Tree.Connect("own12260", "own12266");
            // Third branch: own12267 to own12273 to own12279 for position 0, with position 5
            // ending at own12284.
            Tree.Connect("own12267", "own12273");
            Tree.Connect("own12268", "own12274");
            Tree.Connect("own12269", "own12275");
            Tree.Connect("own12270", "own12276");
            Tree.Connect("own12271", "own12277");
            Tree.Connect("own12272", "own12278");
            Tree.Connect("own12273", "own12279");
            Tree.Connect("own12274", "own12280");
            Tree.Connect("own12275", "own12281");
            Tree.Connect("own12276", "own12282");
            Tree.Connect("own12277", "own12283");
            Tree.Connect("own12278", "own12284");
        }
    }
}
