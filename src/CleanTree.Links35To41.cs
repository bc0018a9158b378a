/*
 * Passes a fixed list of identifier pairs to Tree.Connect, one call per pair, spread over the
 * private static methods Links35 to Links41 of the partial class CleanTree. Each method is a
 * straight run of calls with no branching, loops or return value, so its whole effect is the calls
 * it lists, made in source order. Identifiers are string literals, mostly "own" followed by a
 * number, plus a few "sp" names in Links41, and many identifiers appear in more than one call,
 * which is how the listed links branch and rejoin. Some runs of related calls begin at the end of
 * one method and finish at the start of the next, so such a group is only complete once both
 * methods have run.
 */
namespace PassiveTree
{
    public static partial class CleanTree
    {
        /// <summary>
        /// Makes its calls in listed order and returns nothing. Its last calls belong to chains
        /// that Links36 continues, so this method alone leaves those chains partial.
        /// </summary>
        private static void Links35()
        {
            // Five parallel chains, each step adding 5 to the number: for example own12998 links
            // to own13003, own13003 to own13008 and own13008 to own13013, giving four ids per
            // chain for starts own12998 to own13002.
            Tree.Connect("own12998", "own13003");
            Tree.Connect("own12999", "own13004");
            Tree.Connect("own13000", "own13005");
            Tree.Connect("own13001", "own13006");
            Tree.Connect("own13002", "own13007");
            Tree.Connect("own13003", "own13008");
            Tree.Connect("own13004", "own13009");
            Tree.Connect("own13005", "own13010");
            Tree.Connect("own13006", "own13011");
            Tree.Connect("own13007", "own13012");
            Tree.Connect("own13008", "own13013");
            Tree.Connect("own13009", "own13014");
            Tree.Connect("own13010", "own13015");
            Tree.Connect("own13011", "own13016");
            Tree.Connect("own13012", "own13017");
            // Each of own13018 to own13022 splits in two and rejoins: own13018 links to own13028
            // and own13023, both of those link to own13033, and own13033 then links on to own13038
            // in the calls further down.
            Tree.Connect("own13018", "own13028");
            Tree.Connect("own13018", "own13023");
            Tree.Connect("own13019", "own13029");
            Tree.Connect("own13019", "own13024");
            Tree.Connect("own13020", "own13030");
            Tree.Connect("own13020", "own13025");
            Tree.Connect("own13021", "own13031");
            Tree.Connect("own13021", "own13026");
            Tree.Connect("own13022", "own13032");
            Tree.Connect("own13022", "own13027");
            // These two blocks close each split: own13023 (start plus 5) and own13028 (start plus
            // 10) both reach own13033 (start plus 15), so own13033 has two listed links coming
            // from the same split.
            Tree.Connect("own13023", "own13033");
            Tree.Connect("own13024", "own13034");
            Tree.Connect("own13025", "own13035");
            Tree.Connect("own13026", "own13036");
            Tree.Connect("own13027", "own13037");
            Tree.Connect("own13028", "own13033");
            Tree.Connect("own13029", "own13034");
            Tree.Connect("own13030", "own13035");
            Tree.Connect("own13031", "own13036");
            Tree.Connect("own13032", "own13037");
            // Tail of each split group, one step of 5 past the joining id, such as own13033 to
            // own13038.
            Tree.Connect("own13033", "own13038");
            Tree.Connect("own13034", "own13039");
            Tree.Connect("own13035", "own13040");
            Tree.Connect("own13036", "own13041");
            Tree.Connect("own13037", "own13042");
            // Five more chains with steps of 5 and three ids each, for example own13043 to
            // own13048 to own13053.
            Tree.Connect("own13043", "own13048");
            Tree.Connect("own13044", "own13049");
            Tree.Connect("own13045", "own13050");
            Tree.Connect("own13046", "own13051");
            Tree.Connect("own13047", "own13052");
            Tree.Connect("own13048", "own13053");
            Tree.Connect("own13049", "own13054");
            Tree.Connect("own13050", "own13055");
            Tree.Connect("own13051", "own13056");
            Tree.Connect("own13052", "own13057");
            // Only even numbers take part from here on in this method. Each start steps by 12
            // twice and then fans out: own13058 links to own13070, own13070 to own13082, and
            // own13082 then links to own13094, own13118 and own13142.
            Tree.Connect("own13058", "own13070");
            Tree.Connect("own13060", "own13072");
            Tree.Connect("own13062", "own13074");
            Tree.Connect("own13070", "own13082");
            Tree.Connect("own13072", "own13084");
            Tree.Connect("own13074", "own13086");
            // Fan-out: each of own13082, own13084 and own13086 links to three ids at offsets 12,
            // 36 and 60, such as own13082 to own13094, own13118 and own13142.
            Tree.Connect("own13082", "own13094");
            Tree.Connect("own13082", "own13118");
            Tree.Connect("own13082", "own13142");
            Tree.Connect("own13084", "own13096");
            Tree.Connect("own13084", "own13120");
            Tree.Connect("own13084", "own13144");
            Tree.Connect("own13086", "own13098");
            Tree.Connect("own13086", "own13122");
            Tree.Connect("own13086", "own13146");
            // Every fan-out branch gets one more step of 12, such as own13094 to own13106,
            // own13118 to own13130 and own13142 to own13154, in three blocks of three calls.
            Tree.Connect("own13094", "own13106");
            Tree.Connect("own13096", "own13108");
            Tree.Connect("own13098", "own13110");
            Tree.Connect("own13118", "own13130");
            Tree.Connect("own13120", "own13132");
            Tree.Connect("own13122", "own13134");
            Tree.Connect("own13142", "own13154");
            Tree.Connect("own13144", "own13156");
            Tree.Connect("own13146", "own13158");
            // An offset of 72 for starts own13166, own13168 and own13170, for example own13166 to
            // own13238; the next step of 12 for these ids is listed in Links36.
            Tree.Connect("own13166", "own13238");
            Tree.Connect("own13168", "own13240");
            Tree.Connect("own13170", "own13242");
            // Three chains stepping by 12 for starts own13178, own13180 and own13182, such as
            // own13178 to own13190, own13202, own13214 and own13226; only the first chain ends
            // here and the other two end at the top of Links36.
            Tree.Connect("own13178", "own13190");
            Tree.Connect("own13180", "own13192");
            Tree.Connect("own13182", "own13194");
            Tree.Connect("own13190", "own13202");
            Tree.Connect("own13192", "own13204");
            Tree.Connect("own13194", "own13206");
            Tree.Connect("own13202", "own13214");
            Tree.Connect("own13204", "own13216");
            Tree.Connect("own13206", "own13218");
            Tree.Connect("own13214", "own13226");
        }
        /// <summary>
        /// Continues groups left partial at the end of Links35, then adds a second set of fan-out
        /// groups on starts own13262 and own13064, and leaves its last group to be finished in
        /// Links37.
        /// </summary>
        private static void Links36()
        {
            // Final steps of the chains from own13180 and own13182 begun in Links35: own13216 to
            // own13228 and own13218 to own13230.
            Tree.Connect("own13216", "own13228");
            Tree.Connect("own13218", "own13230");
            // Second step of the offset-72 pairs from Links35, for example own13238 to own13250,
            // so own13166 leads to own13238 and then to own13250.
            Tree.Connect("own13238", "own13250");
            Tree.Connect("own13240", "own13252");
            Tree.Connect("own13242", "own13254");
            // Same fan-out shape as the own13082 group in Links35: own13262, own13264 and own13266
            // each link to three ids at offsets 12, 36 and 60, and each of those ids takes one
            // further step of 12, as in own13274 to own13286.
            Tree.Connect("own13262", "own13274");
            Tree.Connect("own13262", "own13298");
            Tree.Connect("own13262", "own13322");
            Tree.Connect("own13264", "own13276");
            Tree.Connect("own13264", "own13300");
            Tree.Connect("own13264", "own13324");
            Tree.Connect("own13266", "own13278");
            Tree.Connect("own13266", "own13302");
            Tree.Connect("own13266", "own13326");
            Tree.Connect("own13274", "own13286");
            Tree.Connect("own13276", "own13288");
            Tree.Connect("own13278", "own13290");
            Tree.Connect("own13298", "own13310");
            Tree.Connect("own13300", "own13312");
            Tree.Connect("own13302", "own13314");
            Tree.Connect("own13322", "own13334");
            Tree.Connect("own13324", "own13336");
            Tree.Connect("own13326", "own13338");
            // Fan-out groups on own13064, own13066 and own13068: two steps of 12 reach own13088,
            // own13090 and own13092, each of which links to three ids at offsets 12, 36 and 60
            // that then step 12 once more, such as own13100 to own13112.
            Tree.Connect("own13064", "own13076");
            Tree.Connect("own13066", "own13078");
            Tree.Connect("own13068", "own13080");
            Tree.Connect("own13076", "own13088");
            Tree.Connect("own13078", "own13090");
            Tree.Connect("own13080", "own13092");
            Tree.Connect("own13088", "own13100");
            Tree.Connect("own13088", "own13124");
            Tree.Connect("own13088", "own13148");
            Tree.Connect("own13090", "own13102");
            Tree.Connect("own13090", "own13126");
            Tree.Connect("own13090", "own13150");
            Tree.Connect("own13092", "own13104");
            Tree.Connect("own13092", "own13128");
            Tree.Connect("own13092", "own13152");
            Tree.Connect("own13100", "own13112");
            Tree.Connect("own13102", "own13114");
            Tree.Connect("own13104", "own13116");
            Tree.Connect("own13124", "own13136");
            Tree.Connect("own13126", "own13138");
            Tree.Connect("own13128", "own13140");
            Tree.Connect("own13148", "own13160");
            Tree.Connect("own13150", "own13162");
            Tree.Connect("own13152", "own13164");
            // Offset-72 pairs for own13172, own13174 and own13176, each followed further down by
            // one step of 12, for example own13172 to own13244 to own13256.
            Tree.Connect("own13172", "own13244");
            Tree.Connect("own13174", "own13246");
            Tree.Connect("own13176", "own13248");
            // Three four-step chains moving by 12, for example own13184 to own13196, own13208,
            // own13220 and own13232.
            Tree.Connect("own13184", "own13196");
            Tree.Connect("own13186", "own13198");
            Tree.Connect("own13188", "own13200");
            Tree.Connect("own13196", "own13208");
            Tree.Connect("own13198", "own13210");
            Tree.Connect("own13200", "own13212");
            Tree.Connect("own13208", "own13220");
            Tree.Connect("own13210", "own13222");
            Tree.Connect("own13212", "own13224");
            Tree.Connect("own13220", "own13232");
            Tree.Connect("own13222", "own13234");
            Tree.Connect("own13224", "own13236");
            Tree.Connect("own13244", "own13256");
            Tree.Connect("own13246", "own13258");
            Tree.Connect("own13248", "own13260");
            // Fan-out groups on own13268, own13270 and own13272 using the offsets 12, 36 and 60
            // seen above; the branch from own13332 gets its final step only at the start of
            // Links37.
            Tree.Connect("own13268", "own13280");
            Tree.Connect("own13268", "own13304");
            Tree.Connect("own13268", "own13328");
            Tree.Connect("own13270", "own13282");
            Tree.Connect("own13270", "own13306");
            Tree.Connect("own13270", "own13330");
            Tree.Connect("own13272", "own13284");
            Tree.Connect("own13272", "own13308");
            Tree.Connect("own13272", "own13332");
            Tree.Connect("own13280", "own13292");
            Tree.Connect("own13282", "own13294");
            Tree.Connect("own13284", "own13296");
            Tree.Connect("own13304", "own13316");
            Tree.Connect("own13306", "own13318");
            Tree.Connect("own13308", "own13320");
            // Last steps of the own13268 and own13270 groups, such as own13328 to own13340; the
            // matching step own13332 to own13344 is the first call in Links37.
            Tree.Connect("own13328", "own13340");
            Tree.Connect("own13330", "own13342");
        }
        /// <summary>
        /// After one call that finishes a Links36 group, switches to groups of six consecutive
        /// numbers whose links step by 6, and ends partway through a group that Links38 completes.
        /// </summary>
        private static void Links37()
        {
            // Closes the own13272 fan-out group left open at the end of Links36.
            Tree.Connect("own13332", "own13344");
            // Six chains of four ids stepping by 6, one per start from own13346 to own13351, for
            // example own13346 to own13352, own13358 and own13364.
            Tree.Connect("own13346", "own13352");
            Tree.Connect("own13347", "own13353");
            Tree.Connect("own13348", "own13354");
            Tree.Connect("own13349", "own13355");
            Tree.Connect("own13350", "own13356");
            Tree.Connect("own13351", "own13357");
            Tree.Connect("own13352", "own13358");
            Tree.Connect("own13353", "own13359");
            Tree.Connect("own13354", "own13360");
            Tree.Connect("own13355", "own13361");
            Tree.Connect("own13356", "own13362");
            Tree.Connect("own13357", "own13363");
            Tree.Connect("own13358", "own13364");
            Tree.Connect("own13359", "own13365");
            Tree.Connect("own13360", "own13366");
            Tree.Connect("own13361", "own13367");
            Tree.Connect("own13362", "own13368");
            Tree.Connect("own13363", "own13369");
            // Each of own13370 to own13375 links to its number plus 6 and plus 12; for own13370
            // that is own13376 and own13382.
            Tree.Connect("own13370", "own13376");
            Tree.Connect("own13370", "own13382");
            Tree.Connect("own13371", "own13377");
            Tree.Connect("own13371", "own13383");
            Tree.Connect("own13372", "own13378");
            Tree.Connect("own13372", "own13384");
            Tree.Connect("own13373", "own13379");
            Tree.Connect("own13373", "own13385");
            Tree.Connect("own13374", "own13380");
            Tree.Connect("own13374", "own13386");
            Tree.Connect("own13375", "own13381");
            Tree.Connect("own13375", "own13387");
            // The plus-6 branch takes a single jump of 30, as in own13376 to own13406, and gets no
            // further links in this file.
            Tree.Connect("own13376", "own13406");
            Tree.Connect("own13377", "own13407");
            Tree.Connect("own13378", "own13408");
            Tree.Connect("own13379", "own13409");
            Tree.Connect("own13380", "own13410");
            Tree.Connect("own13381", "own13411");
            // The plus-12 branch splits again: own13382 links both to own13388 and, by 36,
            // directly to own13418.
            Tree.Connect("own13382", "own13388");
            Tree.Connect("own13382", "own13418");
            Tree.Connect("own13383", "own13389");
            Tree.Connect("own13383", "own13419");
            Tree.Connect("own13384", "own13390");
            Tree.Connect("own13384", "own13420");
            Tree.Connect("own13385", "own13391");
            Tree.Connect("own13385", "own13421");
            Tree.Connect("own13386", "own13392");
            Tree.Connect("own13386", "own13422");
            Tree.Connect("own13387", "own13393");
            Tree.Connect("own13387", "own13423");
            // From own13388 the path steps by 6 to own13394 and own13400; own13400 then links to
            // own13412 and own13424.
            Tree.Connect("own13388", "own13394");
            Tree.Connect("own13389", "own13395");
            Tree.Connect("own13390", "own13396");
            Tree.Connect("own13391", "own13397");
            Tree.Connect("own13392", "own13398");
            Tree.Connect("own13393", "own13399");
            Tree.Connect("own13394", "own13400");
            Tree.Connect("own13395", "own13401");
            Tree.Connect("own13396", "own13402");
            Tree.Connect("own13397", "own13403");
            Tree.Connect("own13398", "own13404");
            Tree.Connect("own13399", "own13405");
            Tree.Connect("own13400", "own13412");
            Tree.Connect("own13400", "own13424");
            Tree.Connect("own13401", "own13413");
            Tree.Connect("own13401", "own13425");
            Tree.Connect("own13402", "own13414");
            Tree.Connect("own13402", "own13426");
            Tree.Connect("own13403", "own13415");
            Tree.Connect("own13403", "own13427");
            Tree.Connect("own13404", "own13416");
            Tree.Connect("own13404", "own13428");
            Tree.Connect("own13405", "own13417");
            Tree.Connect("own13405", "own13429");
            // Closes a loop: own13412 links to own13418, which own13382 already reached directly,
            // so own13382, own13388, own13394, own13400, own13412 and own13418 form a ring.
            Tree.Connect("own13412", "own13418");
            Tree.Connect("own13413", "own13419");
            Tree.Connect("own13414", "own13420");
            Tree.Connect("own13415", "own13421");
            Tree.Connect("own13416", "own13422");
            Tree.Connect("own13417", "own13423");
            // Tail leaving each ring, such as own13400 to own13424 to own13430.
            Tree.Connect("own13424", "own13430");
            Tree.Connect("own13425", "own13431");
            Tree.Connect("own13426", "own13432");
            Tree.Connect("own13427", "own13433");
            Tree.Connect("own13428", "own13434");
            Tree.Connect("own13429", "own13435");
            // First half of six merge groups: own13436 to own13441 step by 12, for example
            // own13436 to own13448; the matching links from own13442 to own13447 open Links38.
            Tree.Connect("own13436", "own13448");
            Tree.Connect("own13437", "own13449");
            Tree.Connect("own13438", "own13450");
            Tree.Connect("own13439", "own13451");
            Tree.Connect("own13440", "own13452");
            Tree.Connect("own13441", "own13453");
        }
        /// <summary>
        /// Finishes the merge groups begun at the end of Links37, builds six groups in which three
        /// paths meet at one id, and ends partway through a group whose remaining calls are not in
        /// this method.
        /// </summary>
        private static void Links38()
        {
            // Second branch of each merge group: own13442 to own13447 step by 12, such as own13442
            // to own13454.
            Tree.Connect("own13442", "own13454");
            Tree.Connect("own13443", "own13455");
            Tree.Connect("own13444", "own13456");
            Tree.Connect("own13445", "own13457");
            Tree.Connect("own13446", "own13458");
            Tree.Connect("own13447", "own13459");
            // The branch from own13448 jumps 18 to own13466, while the branch from own13454 steps
            // 6 to own13460.
            Tree.Connect("own13448", "own13466");
            Tree.Connect("own13449", "own13467");
            Tree.Connect("own13450", "own13468");
            Tree.Connect("own13451", "own13469");
            Tree.Connect("own13452", "own13470");
            Tree.Connect("own13453", "own13471");
            Tree.Connect("own13454", "own13460");
            Tree.Connect("own13455", "own13461");
            Tree.Connect("own13456", "own13462");
            Tree.Connect("own13457", "own13463");
            Tree.Connect("own13458", "own13464");
            Tree.Connect("own13459", "own13465");
            // Both branches meet: own13460 and own13466 each link to own13472, so own13436 and
            // own13442 reach the same id along separate paths.
            Tree.Connect("own13460", "own13472");
            Tree.Connect("own13461", "own13473");
            Tree.Connect("own13462", "own13474");
            Tree.Connect("own13463", "own13475");
            Tree.Connect("own13464", "own13476");
            Tree.Connect("own13465", "own13477");
            Tree.Connect("own13466", "own13472");
            Tree.Connect("own13467", "own13473");
            Tree.Connect("own13468", "own13474");
            Tree.Connect("own13469", "own13475");
            Tree.Connect("own13470", "own13476");
            Tree.Connect("own13471", "own13477");
            // Six groups from own13478 to own13483 stepping by 6 twice, for example own13478 to
            // own13484 to own13490.
            Tree.Connect("own13478", "own13484");
            Tree.Connect("own13479", "own13485");
            Tree.Connect("own13480", "own13486");
            Tree.Connect("own13481", "own13487");
            Tree.Connect("own13482", "own13488");
            Tree.Connect("own13483", "own13489");
            Tree.Connect("own13484", "own13490");
            Tree.Connect("own13485", "own13491");
            Tree.Connect("own13486", "own13492");
            Tree.Connect("own13487", "own13493");
            Tree.Connect("own13488", "own13494");
            Tree.Connect("own13489", "own13495");
            // Each own13490-style id links to its number plus 6 and plus 42, for example own13490
            // to own13496 and own13532.
            Tree.Connect("own13490", "own13496");
            Tree.Connect("own13490", "own13532");
            Tree.Connect("own13491", "own13497");
            Tree.Connect("own13491", "own13533");
            Tree.Connect("own13492", "own13498");
            Tree.Connect("own13492", "own13534");
            Tree.Connect("own13493", "own13499");
            Tree.Connect("own13493", "own13535");
            Tree.Connect("own13494", "own13500");
            Tree.Connect("own13494", "own13536");
            Tree.Connect("own13495", "own13501");
            Tree.Connect("own13495", "own13537");
            // own13496 repeats the pattern, linking to own13502 and to the same own13532 that
            // own13490 links to.
            Tree.Connect("own13496", "own13502");
            Tree.Connect("own13496", "own13532");
            Tree.Connect("own13497", "own13503");
            Tree.Connect("own13497", "own13533");
            Tree.Connect("own13498", "own13504");
            Tree.Connect("own13498", "own13534");
            Tree.Connect("own13499", "own13505");
            Tree.Connect("own13499", "own13535");
            Tree.Connect("own13500", "own13506");
            Tree.Connect("own13500", "own13536");
            Tree.Connect("own13501", "own13507");
            Tree.Connect("own13501", "own13537");
            // Two more steps of 6, such as own13502 to own13508 and own13508 to own13514.
            Tree.Connect("own13502", "own13508");
            Tree.Connect("own13503", "own13509");
            Tree.Connect("own13504", "own13510");
            Tree.Connect("own13505", "own13511");
            Tree.Connect("own13506", "own13512");
            Tree.Connect("own13507", "own13513");
            Tree.Connect("own13508", "own13514");
            Tree.Connect("own13509", "own13515");
            Tree.Connect("own13510", "own13516");
            Tree.Connect("own13511", "own13517");
            Tree.Connect("own13512", "own13518");
            Tree.Connect("own13513", "own13519");
            // Third link into each meeting id: own13514 links to own13532, so own13532 now has
            // listed links from own13490, own13496 and own13514.
            Tree.Connect("own13514", "own13532");
            Tree.Connect("own13515", "own13533");
            Tree.Connect("own13516", "own13534");
            Tree.Connect("own13517", "own13535");
            Tree.Connect("own13518", "own13536");
            Tree.Connect("own13519", "own13537");
            // own13520 to own13524 each link to their number plus 6 and plus 18, for example
            // own13520 to own13526 and own13538; own13525 gets only its plus-6 link here.
            Tree.Connect("own13520", "own13526");
            Tree.Connect("own13520", "own13538");
            Tree.Connect("own13521", "own13527");
            Tree.Connect("own13521", "own13539");
            Tree.Connect("own13522", "own13528");
            Tree.Connect("own13522", "own13540");
            Tree.Connect("own13523", "own13529");
            Tree.Connect("own13523", "own13541");
            Tree.Connect("own13524", "own13530");
            Tree.Connect("own13524", "own13542");
            Tree.Connect("own13525", "own13531");
        }
        /// <summary>
        /// Builds diamond and ring shapes over six consecutive starts, with steps of 6, and ends
        /// with the first call of a group that Links40 continues.
        /// </summary>
        private static void Links39()
        {
            // Chains stepping by 6: own13544, own13546 and own13548 each begin a chain of five
            // ids, such as own13544 to own13550, own13556, own13562 and own13568, while own13547,
            // own13549, own13565 and own13567 each get a single link to the id 6 above.
            Tree.Connect("own13544", "own13550");
            Tree.Connect("own13546", "own13552");
            Tree.Connect("own13547", "own13553");
            Tree.Connect("own13548", "own13554");
            Tree.Connect("own13549", "own13555");
            Tree.Connect("own13550", "own13556");
            Tree.Connect("own13552", "own13558");
            Tree.Connect("own13554", "own13560");
            Tree.Connect("own13556", "own13562");
            Tree.Connect("own13558", "own13564");
            Tree.Connect("own13560", "own13566");
            Tree.Connect("own13562", "own13568");
            Tree.Connect("own13564", "own13570");
            Tree.Connect("own13565", "own13571");
            Tree.Connect("own13566", "own13572");
            Tree.Connect("own13567", "own13573");
            // Diamonds for own13574 to own13579: own13574 links to own13580 and own13586, and both
            // link to own13592 further down.
            Tree.Connect("own13574", "own13580");
            Tree.Connect("own13574", "own13586");
            Tree.Connect("own13575", "own13581");
            Tree.Connect("own13575", "own13587");
            Tree.Connect("own13576", "own13582");
            Tree.Connect("own13576", "own13588");
            Tree.Connect("own13577", "own13583");
            Tree.Connect("own13577", "own13589");
            Tree.Connect("own13578", "own13584");
            Tree.Connect("own13578", "own13590");
            Tree.Connect("own13579", "own13585");
            Tree.Connect("own13579", "own13591");
            Tree.Connect("own13580", "own13592");
            Tree.Connect("own13581", "own13593");
            Tree.Connect("own13582", "own13594");
            Tree.Connect("own13583", "own13595");
            Tree.Connect("own13584", "own13596");
            Tree.Connect("own13585", "own13597");
            Tree.Connect("own13586", "own13592");
            Tree.Connect("own13587", "own13593");
            Tree.Connect("own13588", "own13594");
            Tree.Connect("own13589", "own13595");
            Tree.Connect("own13590", "own13596");
            Tree.Connect("own13591", "own13597");
            // Rings for own13598 to own13603: each start links to its number plus 6 and plus 12,
            // for example own13598 to own13604 and own13610.
            Tree.Connect("own13598", "own13604");
            Tree.Connect("own13598", "own13610");
            Tree.Connect("own13599", "own13605");
            Tree.Connect("own13599", "own13611");
            Tree.Connect("own13600", "own13606");
            Tree.Connect("own13600", "own13612");
            Tree.Connect("own13601", "own13607");
            Tree.Connect("own13601", "own13613");
            Tree.Connect("own13602", "own13608");
            Tree.Connect("own13602", "own13614");
            Tree.Connect("own13603", "own13609");
            Tree.Connect("own13603", "own13615");
            // Upper branch of each ring: own13604 jumps 18 to own13622 and then steps 6 to
            // own13628.
            Tree.Connect("own13604", "own13622");
            Tree.Connect("own13605", "own13623");
            Tree.Connect("own13606", "own13624");
            Tree.Connect("own13607", "own13625");
            Tree.Connect("own13608", "own13626");
            Tree.Connect("own13609", "own13627");
            // Lower branch: own13610 steps 6 to own13616 and then jumps 18 to own13634.
            Tree.Connect("own13610", "own13616");
            Tree.Connect("own13611", "own13617");
            Tree.Connect("own13612", "own13618");
            Tree.Connect("own13613", "own13619");
            Tree.Connect("own13614", "own13620");
            Tree.Connect("own13615", "own13621");
            Tree.Connect("own13616", "own13634");
            Tree.Connect("own13617", "own13635");
            Tree.Connect("own13618", "own13636");
            Tree.Connect("own13619", "own13637");
            Tree.Connect("own13620", "own13638");
            Tree.Connect("own13621", "own13639");
            Tree.Connect("own13622", "own13628");
            Tree.Connect("own13623", "own13629");
            Tree.Connect("own13624", "own13630");
            Tree.Connect("own13625", "own13631");
            Tree.Connect("own13626", "own13632");
            Tree.Connect("own13627", "own13633");
            // Both branches end at the same id: own13628 and own13634 each link to own13640,
            // closing a ring of seven ids started at own13598.
            Tree.Connect("own13628", "own13640");
            Tree.Connect("own13629", "own13641");
            Tree.Connect("own13630", "own13642");
            Tree.Connect("own13631", "own13643");
            Tree.Connect("own13632", "own13644");
            Tree.Connect("own13633", "own13645");
            Tree.Connect("own13634", "own13640");
            Tree.Connect("own13635", "own13641");
            Tree.Connect("own13636", "own13642");
            Tree.Connect("own13637", "own13643");
            Tree.Connect("own13638", "own13644");
            Tree.Connect("own13639", "own13645");
            // First call of six chains stepping by 6 that continue at the top of Links40.
            Tree.Connect("own13646", "own13652");
        }
        /// <summary>
        /// Continues the chains opened at the end of Links39, links a block of ids to much
        /// lower-numbered ones, and adds two sets of six short chains.
        /// </summary>
        private static void Links40()
        {
            // Chains from own13646 to own13651 step by 6 twice, for example own13646 to own13652
            // to own13658.
            Tree.Connect("own13647", "own13653");
            Tree.Connect("own13648", "own13654");
            Tree.Connect("own13649", "own13655");
            Tree.Connect("own13650", "own13656");
            Tree.Connect("own13651", "own13657");
            Tree.Connect("own13652", "own13658");
            Tree.Connect("own13653", "own13659");
            Tree.Connect("own13654", "own13660");
            // The chain from own13649 does not step by 6 on its second link: own13655 links to
            // own13718.
            Tree.Connect("own13655", "own13718");
            Tree.Connect("own13656", "own13662");
            Tree.Connect("own13657", "own13663");
            // The second id in each of these calls is numbered far below the rest of this file,
            // and own9442 is linked from both own13664 and own13712; own13713 to own13717 link to
            // own9444, own9446, own9436, own9438 and own9440.
            Tree.Connect("own13664", "own9442");
            Tree.Connect("own13712", "own9442");
            Tree.Connect("own13713", "own9444");
            Tree.Connect("own13714", "own9446");
            Tree.Connect("own13715", "own9436");
            Tree.Connect("own13716", "own9438");
            Tree.Connect("own13717", "own9440");
            // Six chains of three ids stepping by 6 for starts own13720 to own13725, for example
            // own13720 to own13726 to own13732.
            Tree.Connect("own13720", "own13726");
            Tree.Connect("own13721", "own13727");
            Tree.Connect("own13722", "own13728");
            Tree.Connect("own13723", "own13729");
            Tree.Connect("own13724", "own13730");
            Tree.Connect("own13725", "own13731");
            Tree.Connect("own13726", "own13732");
            Tree.Connect("own13727", "own13733");
            Tree.Connect("own13728", "own13734");
            Tree.Connect("own13729", "own13735");
            Tree.Connect("own13730", "own13736");
            Tree.Connect("own13731", "own13737");
            // Six more chains of the same shape for starts own13738 to own13743, for example
            // own13738 to own13744 to own13750.
            Tree.Connect("own13738", "own13744");
            Tree.Connect("own13739", "own13745");
            Tree.Connect("own13740", "own13746");
            Tree.Connect("own13741", "own13747");
            Tree.Connect("own13742", "own13748");
            Tree.Connect("own13743", "own13749");
            Tree.Connect("own13744", "own13750");
            Tree.Connect("own13745", "own13751");
            Tree.Connect("own13746", "own13752");
            Tree.Connect("own13747", "own13753");
            Tree.Connect("own13748", "own13754");
            Tree.Connect("own13749", "own13755");
        }
        /// <summary>
        /// Links six start ids to "sp" identifiers and builds a diamond on each, all within this
        /// one method.
        /// </summary>
        private static void Links41()
        {
            // Each of own13756 to own13761 links once to an "sp" id and to its own number plus 6
            // and plus 12. The "sp" numbers do not follow the "own" numbers in order: the starts
            // map to sp1_6, sp3_6, sp5_6, sp0_6, sp2_6 and sp4_6 in turn.
            Tree.Connect("own13756", "sp1_6");
            Tree.Connect("own13756", "own13762");
            Tree.Connect("own13756", "own13768");
            Tree.Connect("own13757", "sp3_6");
            Tree.Connect("own13757", "own13763");
            Tree.Connect("own13757", "own13769");
            Tree.Connect("own13758", "sp5_6");
            Tree.Connect("own13758", "own13764");
            Tree.Connect("own13758", "own13770");
            Tree.Connect("own13759", "sp0_6");
            Tree.Connect("own13759", "own13765");
            Tree.Connect("own13759", "own13771");
            Tree.Connect("own13760", "sp2_6");
            Tree.Connect("own13760", "own13766");
            Tree.Connect("own13760", "own13772");
            Tree.Connect("own13761", "sp4_6");
            Tree.Connect("own13761", "own13767");
            Tree.Connect("own13761", "own13773");
            // Plus-6 branches step 12 onward, for example own13762 to own13774.
            Tree.Connect("own13762", "own13774");
            Tree.Connect("own13763", "own13775");
            Tree.Connect("own13764", "own13776");
            Tree.Connect("own13765", "own13777");
            Tree.Connect("own13766", "own13778");
            Tree.Connect("own13767", "own13779");
            // Plus-12 branches step 6 to the same ids, such as own13768 to own13774, so own13756
            // reaches own13774 along two paths and each start closes one diamond.
            Tree.Connect("own13768", "own13774");
            Tree.Connect("own13769", "own13775");
            Tree.Connect("own13770", "own13776");
            Tree.Connect("own13771", "own13777");
            Tree.Connect("own13772", "own13778");
            Tree.Connect("own13773", "own13779");
        }
    }
}
