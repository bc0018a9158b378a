/*
 * Passes a fixed list of id pairs, one pair per call, to Tree.Connect from seven private static
 * methods, Links28 through Links34, of the partial class CleanTree. The methods take no arguments,
 * return nothing and touch no state of their own, so all they do is make these calls in the order
 * written. Most ids come in runs of six consecutive numbers, and each member links to the id six,
 * or a multiple of six, above it, so each run forms parallel strands. Some later runs use five and
 * a stride of five. Method boundaries fall inside such runs, so a strand begun in one method is
 * finished in the next, and all seven methods must run before any run is complete.
 */
namespace PassiveTree;
public static partial class CleanTree {

	/// <summary>
	/// Builds two six-strand branches. Ids 12285–12290 each link to +6 and +12 (12285 → 12291 and
	/// 12297). Each of those twelve ids then takes one more +12 step, for example 12291 → 12303 and
	/// 12297 → 12309.
	/// </summary>
	private static void Links28() {
		Tree.Connect("own12285","own12291");
		Tree.Connect("own12285","own12297");
		Tree.Connect("own12286","own12292");
		Tree.Connect("own12286","own12298");
		Tree.Connect("own12287","own12293");
		Tree.Connect("own12287","own12299");
		Tree.Connect("own12288","own12294");
		Tree.Connect("own12288","own12300");
		Tree.Connect("own12289","own12295");
		Tree.Connect("own12289","own12301");
		Tree.Connect("own12290","own12296");
		Tree.Connect("own12290","own12302");
		Tree.Connect("own12291","own12303");
		Tree.Connect("own12292","own12304");
		Tree.Connect("own12293","own12305");
		Tree.Connect("own12294","own12306");
		Tree.Connect("own12295","own12307");
		Tree.Connect("own12296","own12308");
		Tree.Connect("own12297","own12309");
		Tree.Connect("own12298","own12310");
		Tree.Connect("own12299","own12311");
		Tree.Connect("own12300","own12312");
		Tree.Connect("own12301","own12313");
		Tree.Connect("own12302","own12314");
		// Ids 12315–12320 each link to one sp id, then to +6 and +24. The sp ids are not in
		// numeric order (12315 takes sp2_6, 12316 takes sp4_6, 12317 takes sp0_6), so this pairing
		// cannot be rebuilt from a counter and must be kept exactly as written.
		Tree.Connect("own12315","sp2_6");
		Tree.Connect("own12315","own12321");
		Tree.Connect("own12315","own12339");
		Tree.Connect("own12316","sp4_6");
		Tree.Connect("own12316","own12322");
		Tree.Connect("own12316","own12340");
		Tree.Connect("own12317","sp0_6");
		Tree.Connect("own12317","own12323");
		Tree.Connect("own12317","own12341");
		Tree.Connect("own12318","sp3_6");
		Tree.Connect("own12318","own12324");
		Tree.Connect("own12318","own12342");
		Tree.Connect("own12319","sp5_6");
		Tree.Connect("own12319","own12325");
		Tree.Connect("own12319","own12343");
		Tree.Connect("own12320","sp1_6");
		Tree.Connect("own12320","own12326");
		Tree.Connect("own12320","own12344");
		// The +6 side runs 12321 → 12327 → 12333 and then steps +12 to 12345. The +24 target 12339
		// steps +6 to the same 12345. So in each of the six strands the two branches rejoin at
		// 12345–12350.
		Tree.Connect("own12321","own12327");
		Tree.Connect("own12322","own12328");
		Tree.Connect("own12323","own12329");
		Tree.Connect("own12324","own12330");
		Tree.Connect("own12325","own12331");
		Tree.Connect("own12326","own12332");
		Tree.Connect("own12327","own12333");
		Tree.Connect("own12328","own12334");
		Tree.Connect("own12329","own12335");
		Tree.Connect("own12330","own12336");
		Tree.Connect("own12331","own12337");
		Tree.Connect("own12332","own12338");
		Tree.Connect("own12333","own12345");
		Tree.Connect("own12334","own12346");
		Tree.Connect("own12335","own12347");
		Tree.Connect("own12336","own12348");
		Tree.Connect("own12337","own12349");
		Tree.Connect("own12338","own12350");
		Tree.Connect("own12339","own12345");
		Tree.Connect("own12340","own12346");
		Tree.Connect("own12341","own12347");
		Tree.Connect("own12342","own12348");
		Tree.Connect("own12343","own12349");
		Tree.Connect("own12344","own12350");
		// Two plain groups of six strands follow, with stride 6 and three links per strand in
		// total, for example 12351 → 12357 → 12363 → 12369.
		Tree.Connect("own12351","own12357");
		Tree.Connect("own12352","own12358");
		Tree.Connect("own12353","own12359");
		Tree.Connect("own12354","own12360");
		Tree.Connect("own12355","own12361");
		Tree.Connect("own12356","own12362");
		Tree.Connect("own12357","own12363");
		Tree.Connect("own12358","own12364");
		Tree.Connect("own12359","own12365");
		Tree.Connect("own12360","own12366");
		Tree.Connect("own12361","own12367");
		Tree.Connect("own12362","own12368");
		Tree.Connect("own12363","own12369");
		Tree.Connect("own12364","own12370");
		Tree.Connect("own12365","own12371");
		Tree.Connect("own12366","own12372");
		Tree.Connect("own12367","own12373");
		Tree.Connect("own12368","own12374");
		// Ids 12375–12380 step +6 to 12381–12386, and each of those fans out to five ids at +6,
		// +12, +24, +36 and +48. Only the fan-out for 12381 is here; those for 12382–12386 open
		// Links29.
		Tree.Connect("own12375","own12381");
		Tree.Connect("own12376","own12382");
		Tree.Connect("own12377","own12383");
		Tree.Connect("own12378","own12384");
		Tree.Connect("own12379","own12385");
		Tree.Connect("own12380","own12386");
		Tree.Connect("own12381","own12387");
		Tree.Connect("own12381","own12393");
		Tree.Connect("own12381","own12405");
		Tree.Connect("own12381","own12417");
		Tree.Connect("own12381","own12429");
	}

	/// <summary>
	/// Finishes the five-way fan-outs of 12382–12386 and extends four of the five branches by one
	/// +6 step. It then builds a split-and-rejoin group and begins a three-way group whose last
	/// entries spill into Links30.
	/// </summary>
	private static void Links29() {
		Tree.Connect("own12382","own12388");
		Tree.Connect("own12382","own12394");
		Tree.Connect("own12382","own12406");
		Tree.Connect("own12382","own12418");
		Tree.Connect("own12382","own12430");
		Tree.Connect("own12383","own12389");
		Tree.Connect("own12383","own12395");
		Tree.Connect("own12383","own12407");
		Tree.Connect("own12383","own12419");
		Tree.Connect("own12383","own12431");
		Tree.Connect("own12384","own12390");
		Tree.Connect("own12384","own12396");
		Tree.Connect("own12384","own12408");
		Tree.Connect("own12384","own12420");
		Tree.Connect("own12384","own12432");
		Tree.Connect("own12385","own12391");
		Tree.Connect("own12385","own12397");
		Tree.Connect("own12385","own12409");
		Tree.Connect("own12385","own12421");
		Tree.Connect("own12385","own12433");
		Tree.Connect("own12386","own12392");
		Tree.Connect("own12386","own12398");
		Tree.Connect("own12386","own12410");
		Tree.Connect("own12386","own12422");
		Tree.Connect("own12386","own12434");
		// Only the +12, +24, +36 and +48 branches get a further +6 link (12393 → 12399, 12405 →
		// 12411, 12417 → 12423, 12429 → 12435). The +6 targets 12387–12392 get no further link
		// here.
		Tree.Connect("own12393","own12399");
		Tree.Connect("own12394","own12400");
		Tree.Connect("own12395","own12401");
		Tree.Connect("own12396","own12402");
		Tree.Connect("own12397","own12403");
		Tree.Connect("own12398","own12404");
		Tree.Connect("own12405","own12411");
		Tree.Connect("own12406","own12412");
		Tree.Connect("own12407","own12413");
		Tree.Connect("own12408","own12414");
		Tree.Connect("own12409","own12415");
		Tree.Connect("own12410","own12416");
		Tree.Connect("own12417","own12423");
		Tree.Connect("own12418","own12424");
		Tree.Connect("own12419","own12425");
		Tree.Connect("own12420","own12426");
		Tree.Connect("own12421","own12427");
		Tree.Connect("own12422","own12428");
		Tree.Connect("own12429","own12435");
		Tree.Connect("own12430","own12436");
		Tree.Connect("own12431","own12437");
		Tree.Connect("own12432","own12438");
		Tree.Connect("own12433","own12439");
		Tree.Connect("own12434","own12440");
		// Ids 12441–12446 split to +6 and +12. The +6 side takes two +12 steps (12447 → 12459 →
		// 12471). The +12 side takes +12 and then +6 (12453 → 12465 → 12471). Both sides meet at
		// 12471–12476.
		Tree.Connect("own12441","own12447");
		Tree.Connect("own12441","own12453");
		Tree.Connect("own12442","own12448");
		Tree.Connect("own12442","own12454");
		Tree.Connect("own12443","own12449");
		Tree.Connect("own12443","own12455");
		Tree.Connect("own12444","own12450");
		Tree.Connect("own12444","own12456");
		Tree.Connect("own12445","own12451");
		Tree.Connect("own12445","own12457");
		Tree.Connect("own12446","own12452");
		Tree.Connect("own12446","own12458");
		Tree.Connect("own12447","own12459");
		Tree.Connect("own12448","own12460");
		Tree.Connect("own12449","own12461");
		Tree.Connect("own12450","own12462");
		Tree.Connect("own12451","own12463");
		Tree.Connect("own12452","own12464");
		Tree.Connect("own12453","own12465");
		Tree.Connect("own12454","own12466");
		Tree.Connect("own12455","own12467");
		Tree.Connect("own12456","own12468");
		Tree.Connect("own12457","own12469");
		Tree.Connect("own12458","own12470");
		Tree.Connect("own12459","own12471");
		Tree.Connect("own12460","own12472");
		Tree.Connect("own12461","own12473");
		Tree.Connect("own12462","own12474");
		Tree.Connect("own12463","own12475");
		Tree.Connect("own12464","own12476");
		Tree.Connect("own12465","own12471");
		Tree.Connect("own12466","own12472");
		Tree.Connect("own12467","own12473");
		Tree.Connect("own12468","own12474");
		Tree.Connect("own12469","own12475");
		Tree.Connect("own12470","own12476");
		// Ids 12477–12482 each link to +12, +60 and +72 (12477 → 12489, 12537, 12549). The +12 and
		// +60 paths later rejoin the +72 target, so 12549–12554 each end up with three paths
		// leading in. The entries for 12482 are at the start of Links30.
		Tree.Connect("own12477","own12489");
		Tree.Connect("own12477","own12537");
		Tree.Connect("own12477","own12549");
		Tree.Connect("own12478","own12490");
		Tree.Connect("own12478","own12538");
		Tree.Connect("own12478","own12550");
		Tree.Connect("own12479","own12491");
		Tree.Connect("own12479","own12539");
		Tree.Connect("own12479","own12551");
		Tree.Connect("own12480","own12492");
		Tree.Connect("own12480","own12540");
		Tree.Connect("own12480","own12552");
		Tree.Connect("own12481","own12493");
		Tree.Connect("own12481","own12541");
		Tree.Connect("own12481","own12553");
	}

	/// <summary>
	/// Completes the 12477–12482 group and adds a two-way group from 12483–12488 whose sides do not
	/// rejoin. It then starts six stride-6 strands at 12567 that Links31 finishes.
	/// </summary>
	private static void Links30() {
		Tree.Connect("own12482","own12494");
		Tree.Connect("own12482","own12542");
		Tree.Connect("own12482","own12554");
		// Ids 12483–12488 link to +12 and +30. The +12 side goes +6 and then +30 (12495 → 12501 →
		// 12531). The +30 side goes +6 twice (12513 → 12519 → 12525). The two sides end at
		// different ids.
		Tree.Connect("own12483","own12495");
		Tree.Connect("own12483","own12513");
		Tree.Connect("own12484","own12496");
		Tree.Connect("own12484","own12514");
		Tree.Connect("own12485","own12497");
		Tree.Connect("own12485","own12515");
		Tree.Connect("own12486","own12498");
		Tree.Connect("own12486","own12516");
		Tree.Connect("own12487","own12499");
		Tree.Connect("own12487","own12517");
		Tree.Connect("own12488","own12500");
		Tree.Connect("own12488","own12518");
		// Second leg of the 12477 group: 12489 steps +18 to 12507 and then +42 to 12549, the same
		// id that 12477 links to directly.
		Tree.Connect("own12489","own12507");
		Tree.Connect("own12490","own12508");
		Tree.Connect("own12491","own12509");
		Tree.Connect("own12492","own12510");
		Tree.Connect("own12493","own12511");
		Tree.Connect("own12494","own12512");
		Tree.Connect("own12495","own12501");
		Tree.Connect("own12496","own12502");
		Tree.Connect("own12497","own12503");
		Tree.Connect("own12498","own12504");
		Tree.Connect("own12499","own12505");
		Tree.Connect("own12500","own12506");
		Tree.Connect("own12501","own12531");
		Tree.Connect("own12502","own12532");
		Tree.Connect("own12503","own12533");
		Tree.Connect("own12504","own12534");
		Tree.Connect("own12505","own12535");
		Tree.Connect("own12506","own12536");
		Tree.Connect("own12507","own12549");
		Tree.Connect("own12508","own12550");
		Tree.Connect("own12509","own12551");
		Tree.Connect("own12510","own12552");
		Tree.Connect("own12511","own12553");
		Tree.Connect("own12512","own12554");
		Tree.Connect("own12513","own12519");
		Tree.Connect("own12514","own12520");
		Tree.Connect("own12515","own12521");
		Tree.Connect("own12516","own12522");
		Tree.Connect("own12517","own12523");
		Tree.Connect("own12518","own12524");
		Tree.Connect("own12519","own12525");
		Tree.Connect("own12520","own12526");
		Tree.Connect("own12521","own12527");
		Tree.Connect("own12522","own12528");
		Tree.Connect("own12523","own12529");
		Tree.Connect("own12524","own12530");
		// Third leg of the 12477 group: 12537 → 12543 → 12549. The shared ids then continue two
		// more +6 steps, 12549 → 12555 → 12561.
		Tree.Connect("own12537","own12543");
		Tree.Connect("own12538","own12544");
		Tree.Connect("own12539","own12545");
		Tree.Connect("own12540","own12546");
		Tree.Connect("own12541","own12547");
		Tree.Connect("own12542","own12548");
		Tree.Connect("own12543","own12549");
		Tree.Connect("own12544","own12550");
		Tree.Connect("own12545","own12551");
		Tree.Connect("own12546","own12552");
		Tree.Connect("own12547","own12553");
		Tree.Connect("own12548","own12554");
		Tree.Connect("own12549","own12555");
		Tree.Connect("own12550","own12556");
		Tree.Connect("own12551","own12557");
		Tree.Connect("own12552","own12558");
		Tree.Connect("own12553","own12559");
		Tree.Connect("own12554","own12560");
		Tree.Connect("own12555","own12561");
		Tree.Connect("own12556","own12562");
		Tree.Connect("own12557","own12563");
		Tree.Connect("own12558","own12564");
		Tree.Connect("own12559","own12565");
		Tree.Connect("own12560","own12566");
		// Six strands of stride 6 begin here, and each gets four links, for example 12567 → 12573
		// → 12579 → 12585 → 12591. The last steps of several strands are made in Links31.
		Tree.Connect("own12567","own12573");
		Tree.Connect("own12568","own12574");
		Tree.Connect("own12569","own12575");
		Tree.Connect("own12570","own12576");
		Tree.Connect("own12571","own12577");
		Tree.Connect("own12572","own12578");
		Tree.Connect("own12573","own12579");
		Tree.Connect("own12574","own12580");
		Tree.Connect("own12575","own12581");
		Tree.Connect("own12576","own12582");
		Tree.Connect("own12577","own12583");
		Tree.Connect("own12578","own12584");
		Tree.Connect("own12579","own12585");
		Tree.Connect("own12580","own12586");
		Tree.Connect("own12581","own12587");
	}

	/// <summary>
	/// Finishes the stride-6 strands from Links30 and builds a split-and-rejoin group from
	/// 12597–12602. It also starts a three-way fan-out from 12651–12656 and another six-strand
	/// group at 12657.
	/// </summary>
	private static void Links31() {
		Tree.Connect("own12582","own12588");
		Tree.Connect("own12583","own12589");
		Tree.Connect("own12584","own12590");
		Tree.Connect("own12585","own12591");
		Tree.Connect("own12586","own12592");
		Tree.Connect("own12587","own12593");
		Tree.Connect("own12588","own12594");
		Tree.Connect("own12589","own12595");
		Tree.Connect("own12590","own12596");
		// Ids 12597–12602 split to +6 and +18. The +6 side splits again (12603 → 12609 and 12645),
		// and 12609 jumps +30 to 12639. The +18 side takes four +6 steps, 12615 → 12621 → 12627 →
		// 12633 → 12639. Both sides therefore reach 12639–12644.
		Tree.Connect("own12597","own12603");
		Tree.Connect("own12597","own12615");
		Tree.Connect("own12598","own12604");
		Tree.Connect("own12598","own12616");
		Tree.Connect("own12599","own12605");
		Tree.Connect("own12599","own12617");
		Tree.Connect("own12600","own12606");
		Tree.Connect("own12600","own12618");
		Tree.Connect("own12601","own12607");
		Tree.Connect("own12601","own12619");
		Tree.Connect("own12602","own12608");
		Tree.Connect("own12602","own12620");
		Tree.Connect("own12603","own12609");
		Tree.Connect("own12603","own12645");
		Tree.Connect("own12604","own12610");
		Tree.Connect("own12604","own12646");
		Tree.Connect("own12605","own12611");
		Tree.Connect("own12605","own12647");
		Tree.Connect("own12606","own12612");
		Tree.Connect("own12606","own12648");
		Tree.Connect("own12607","own12613");
		Tree.Connect("own12607","own12649");
		Tree.Connect("own12608","own12614");
		Tree.Connect("own12608","own12650");
		Tree.Connect("own12609","own12639");
		Tree.Connect("own12610","own12640");
		Tree.Connect("own12611","own12641");
		Tree.Connect("own12612","own12642");
		Tree.Connect("own12613","own12643");
		Tree.Connect("own12614","own12644");
		Tree.Connect("own12615","own12621");
		Tree.Connect("own12616","own12622");
		Tree.Connect("own12617","own12623");
		Tree.Connect("own12618","own12624");
		Tree.Connect("own12619","own12625");
		Tree.Connect("own12620","own12626");
		Tree.Connect("own12621","own12627");
		Tree.Connect("own12622","own12628");
		Tree.Connect("own12623","own12629");
		Tree.Connect("own12624","own12630");
		Tree.Connect("own12625","own12631");
		Tree.Connect("own12626","own12632");
		Tree.Connect("own12627","own12633");
		Tree.Connect("own12628","own12634");
		Tree.Connect("own12629","own12635");
		Tree.Connect("own12630","own12636");
		Tree.Connect("own12631","own12637");
		Tree.Connect("own12632","own12638");
		Tree.Connect("own12633","own12639");
		Tree.Connect("own12634","own12640");
		Tree.Connect("own12635","own12641");
		Tree.Connect("own12636","own12642");
		Tree.Connect("own12637","own12643");
		Tree.Connect("own12638","own12644");
		// Ids 12651–12656 link to +62, +86 and +110 (12651 → 12713, 12737, 12761). Each of those
		// targets heads a stride-6 strand that Links32 extends.
		Tree.Connect("own12651","own12713");
		Tree.Connect("own12651","own12737");
		Tree.Connect("own12651","own12761");
		Tree.Connect("own12652","own12714");
		Tree.Connect("own12652","own12738");
		Tree.Connect("own12652","own12762");
		Tree.Connect("own12653","own12715");
		Tree.Connect("own12653","own12739");
		Tree.Connect("own12653","own12763");
		Tree.Connect("own12654","own12716");
		Tree.Connect("own12654","own12740");
		Tree.Connect("own12654","own12764");
		Tree.Connect("own12655","own12717");
		Tree.Connect("own12655","own12741");
		Tree.Connect("own12655","own12765");
		Tree.Connect("own12656","own12718");
		Tree.Connect("own12656","own12742");
		Tree.Connect("own12656","own12766");
		// Strands from 12657–12662 step +6 six times each, for example 12657 → 12663 → … → 12693.
		// The steps from 12682 onward are made in Links32.
		Tree.Connect("own12657","own12663");
		Tree.Connect("own12658","own12664");
		Tree.Connect("own12659","own12665");
		Tree.Connect("own12660","own12666");
		Tree.Connect("own12661","own12667");
		Tree.Connect("own12662","own12668");
		Tree.Connect("own12663","own12669");
		Tree.Connect("own12664","own12670");
		Tree.Connect("own12665","own12671");
		Tree.Connect("own12666","own12672");
		Tree.Connect("own12667","own12673");
		Tree.Connect("own12668","own12674");
		Tree.Connect("own12669","own12675");
		Tree.Connect("own12670","own12676");
		Tree.Connect("own12671","own12677");
		Tree.Connect("own12672","own12678");
		Tree.Connect("own12673","own12679");
		Tree.Connect("own12674","own12680");
		Tree.Connect("own12675","own12681");
		Tree.Connect("own12676","own12682");
		Tree.Connect("own12677","own12683");
		Tree.Connect("own12678","own12684");
		Tree.Connect("own12679","own12685");
		Tree.Connect("own12680","own12686");
		Tree.Connect("own12681","own12687");
	}

	/// <summary>
	/// Ends the 12657 strands and adds a single consecutive chain. It then extends the three
	/// fan-out targets from Links31 and begins a group in which ids with the same remainder mod 3
	/// share targets.
	/// </summary>
	private static void Links32() {
		Tree.Connect("own12682","own12688");
		Tree.Connect("own12683","own12689");
		Tree.Connect("own12684","own12690");
		Tree.Connect("own12685","own12691");
		Tree.Connect("own12686","own12692");
		Tree.Connect("own12687","own12693");
		Tree.Connect("own12688","own12694");
		Tree.Connect("own12689","own12695");
		Tree.Connect("own12690","own12696");
		Tree.Connect("own12691","own12697");
		Tree.Connect("own12692","own12698");
		// Stride-1 chain forming one strand: 12706 → 12707 → … → 12711.
		Tree.Connect("own12706","own12707");
		Tree.Connect("own12707","own12708");
		Tree.Connect("own12708","own12709");
		Tree.Connect("own12709","own12710");
		Tree.Connect("own12710","own12711");
		// Each fan-out target from Links31 gets three +6 steps: 12713 → 12719 → 12725 → 12731. The
		// same pattern follows below from 12737 and from 12761.
		Tree.Connect("own12713","own12719");
		Tree.Connect("own12714","own12720");
		Tree.Connect("own12715","own12721");
		Tree.Connect("own12716","own12722");
		Tree.Connect("own12717","own12723");
		Tree.Connect("own12718","own12724");
		Tree.Connect("own12719","own12725");
		Tree.Connect("own12720","own12726");
		Tree.Connect("own12721","own12727");
		Tree.Connect("own12722","own12728");
		Tree.Connect("own12723","own12729");
		Tree.Connect("own12724","own12730");
		Tree.Connect("own12725","own12731");
		Tree.Connect("own12726","own12732");
		Tree.Connect("own12727","own12733");
		Tree.Connect("own12728","own12734");
		Tree.Connect("own12729","own12735");
		Tree.Connect("own12730","own12736");
		Tree.Connect("own12737","own12743");
		Tree.Connect("own12738","own12744");
		Tree.Connect("own12739","own12745");
		Tree.Connect("own12740","own12746");
		Tree.Connect("own12741","own12747");
		Tree.Connect("own12742","own12748");
		Tree.Connect("own12743","own12749");
		Tree.Connect("own12744","own12750");
		Tree.Connect("own12745","own12751");
		Tree.Connect("own12746","own12752");
		Tree.Connect("own12747","own12753");
		Tree.Connect("own12748","own12754");
		Tree.Connect("own12749","own12755");
		Tree.Connect("own12750","own12756");
		Tree.Connect("own12751","own12757");
		Tree.Connect("own12752","own12758");
		Tree.Connect("own12753","own12759");
		Tree.Connect("own12754","own12760");
		Tree.Connect("own12761","own12767");
		Tree.Connect("own12762","own12768");
		Tree.Connect("own12763","own12769");
		Tree.Connect("own12764","own12770");
		Tree.Connect("own12765","own12771");
		Tree.Connect("own12766","own12772");
		Tree.Connect("own12767","own12773");
		Tree.Connect("own12768","own12774");
		Tree.Connect("own12769","own12775");
		Tree.Connect("own12770","own12776");
		Tree.Connect("own12771","own12777");
		Tree.Connect("own12772","own12778");
		Tree.Connect("own12773","own12779");
		Tree.Connect("own12774","own12780");
		Tree.Connect("own12775","own12781");
		Tree.Connect("own12776","own12782");
		Tree.Connect("own12777","own12783");
		Tree.Connect("own12778","own12784");
		// Ids 12791–12799 link by position mod 3. 12791, 12794 and 12797 all reach 12800, and the
		// first two also reach 12803. Likewise 12792, 12795 and 12798 reach 12801 (and 12804), and
		// 12793, 12796 and 12799 reach 12802 (and 12805). The calls for 12795 onward are in
		// Links33.
		Tree.Connect("own12791","own12800");
		Tree.Connect("own12791","own12803");
		Tree.Connect("own12792","own12801");
		Tree.Connect("own12792","own12804");
		Tree.Connect("own12793","own12802");
		Tree.Connect("own12793","own12805");
		Tree.Connect("own12794","own12800");
		Tree.Connect("own12794","own12803");
	}

	/// <summary>
	/// Finishes the mod-3 group and fans three of its targets out into three strands each. It then
	/// builds a long six-strand group and starts a consecutive chain that Links34 completes.
	/// </summary>
	private static void Links33() {
		Tree.Connect("own12795","own12801");
		Tree.Connect("own12795","own12804");
		Tree.Connect("own12796","own12802");
		Tree.Connect("own12796","own12805");
		Tree.Connect("own12797","own12800");
		Tree.Connect("own12798","own12801");
		Tree.Connect("own12799","own12802");
		// 12800–12802 jump to 12970–12972, well outside this group's range. Those targets appear
		// in no other call here.
		Tree.Connect("own12800","own12970");
		Tree.Connect("own12801","own12971");
		Tree.Connect("own12802","own12972");
		Tree.Connect("own12803","own12806");
		Tree.Connect("own12804","own12807");
		Tree.Connect("own12805","own12808");
		// 12806–12808 each fan out to +3, +15 and +27 (12806 → 12809, 12821, 12833). The +3 branch
		// then steps +3 three times (12809 → 12812 → 12815 → 12818), and the +15 branch does the
		// same, reaching 12830. The +27 targets get no further link.
		Tree.Connect("own12806","own12809");
		Tree.Connect("own12806","own12821");
		Tree.Connect("own12806","own12833");
		Tree.Connect("own12807","own12810");
		Tree.Connect("own12807","own12822");
		Tree.Connect("own12807","own12834");
		Tree.Connect("own12808","own12811");
		Tree.Connect("own12808","own12823");
		Tree.Connect("own12808","own12835");
		Tree.Connect("own12809","own12812");
		Tree.Connect("own12810","own12813");
		Tree.Connect("own12811","own12814");
		Tree.Connect("own12812","own12815");
		Tree.Connect("own12813","own12816");
		Tree.Connect("own12814","own12817");
		Tree.Connect("own12815","own12818");
		Tree.Connect("own12816","own12819");
		Tree.Connect("own12817","own12820");
		Tree.Connect("own12821","own12824");
		Tree.Connect("own12822","own12825");
		Tree.Connect("own12823","own12826");
		Tree.Connect("own12824","own12827");
		Tree.Connect("own12825","own12828");
		Tree.Connect("own12826","own12829");
		Tree.Connect("own12827","own12830");
		Tree.Connect("own12828","own12831");
		Tree.Connect("own12829","own12832");
		// Six strands of stride 6 from 12839–12844, eight links each: 12839 → 12845 → … → 12887
		// and 12844 → … → 12892.
		Tree.Connect("own12839","own12845");
		Tree.Connect("own12840","own12846");
		Tree.Connect("own12841","own12847");
		Tree.Connect("own12842","own12848");
		Tree.Connect("own12843","own12849");
		Tree.Connect("own12844","own12850");
		Tree.Connect("own12845","own12851");
		Tree.Connect("own12846","own12852");
		Tree.Connect("own12847","own12853");
		Tree.Connect("own12848","own12854");
		Tree.Connect("own12849","own12855");
		Tree.Connect("own12850","own12856");
		Tree.Connect("own12851","own12857");
		Tree.Connect("own12852","own12858");
		Tree.Connect("own12853","own12859");
		Tree.Connect("own12854","own12860");
		Tree.Connect("own12855","own12861");
		Tree.Connect("own12856","own12862");
		Tree.Connect("own12857","own12863");
		Tree.Connect("own12858","own12864");
		Tree.Connect("own12859","own12865");
		Tree.Connect("own12860","own12866");
		Tree.Connect("own12861","own12867");
		Tree.Connect("own12862","own12868");
		Tree.Connect("own12863","own12869");
		Tree.Connect("own12864","own12870");
		Tree.Connect("own12865","own12871");
		Tree.Connect("own12866","own12872");
		Tree.Connect("own12867","own12873");
		Tree.Connect("own12868","own12874");
		Tree.Connect("own12869","own12875");
		Tree.Connect("own12870","own12876");
		Tree.Connect("own12871","own12877");
		Tree.Connect("own12872","own12878");
		Tree.Connect("own12873","own12879");
		Tree.Connect("own12874","own12880");
		Tree.Connect("own12875","own12881");
		Tree.Connect("own12876","own12882");
		Tree.Connect("own12877","own12883");
		Tree.Connect("own12878","own12884");
		Tree.Connect("own12879","own12885");
		Tree.Connect("own12880","own12886");
		Tree.Connect("own12881","own12887");
		Tree.Connect("own12882","own12888");
		Tree.Connect("own12883","own12889");
		Tree.Connect("own12884","own12890");
		Tree.Connect("own12885","own12891");
		Tree.Connect("own12886","own12892");
		// Stride-1 chain 12893 → … → 12898, which Links34 continues up to 12901. The id 12898
		// appears in both methods and joins the two halves.
		Tree.Connect("own12893","own12894");
		Tree.Connect("own12894","own12895");
		Tree.Connect("own12895","own12896");
		Tree.Connect("own12896","own12897");
		Tree.Connect("own12897","own12898");
	}

	/// <summary>
	/// Finishes the consecutive chain and adds a small diamond and a short chain. It then builds
	/// three five-strand groups of stride 5; in the first, both ends of each strand also link to
	/// ids in the 9424–9446 range.
	/// </summary>
	private static void Links34() {
		Tree.Connect("own12898","own12899");
		Tree.Connect("own12899","own12900");
		Tree.Connect("own12900","own12901");
		// Diamond: 12902 links to 12903 and 12904, both of those link to 12905, and 12905 then
		// links to 12906.
		Tree.Connect("own12902","own12903");
		Tree.Connect("own12902","own12904");
		Tree.Connect("own12903","own12905");
		Tree.Connect("own12904","own12905");
		Tree.Connect("own12905","own12906");
		Tree.Connect("own12907","own12908");
		Tree.Connect("own12908","own12909");
		// Ids 12910–12914 start five strands of stride 5, and each start also links to a much
		// lower id. Those ids do not rise with the start id (12910 → 9432 but 12912 → 9424), so
		// the pairs must stay as written.
		Tree.Connect("own12910","own12915");
		Tree.Connect("own12910","own9432");
		Tree.Connect("own12911","own12916");
		Tree.Connect("own12911","own9434");
		Tree.Connect("own12912","own12917");
		Tree.Connect("own12912","own9424");
		Tree.Connect("own12913","own12918");
		Tree.Connect("own12913","own9426");
		Tree.Connect("own12914","own12919");
		Tree.Connect("own12914","own9428");
		// Each strand takes four +5 steps (12910 → 12915 → 12920 → 12925 → 12930). Its end then
		// links to another lower id, for example 12930 → 9444.
		Tree.Connect("own12915","own12920");
		Tree.Connect("own12916","own12921");
		Tree.Connect("own12917","own12922");
		Tree.Connect("own12918","own12923");
		Tree.Connect("own12919","own12924");
		Tree.Connect("own12920","own12925");
		Tree.Connect("own12921","own12926");
		Tree.Connect("own12922","own12927");
		Tree.Connect("own12923","own12928");
		Tree.Connect("own12924","own12929");
		Tree.Connect("own12925","own12930");
		Tree.Connect("own12926","own12931");
		Tree.Connect("own12927","own12932");
		Tree.Connect("own12928","own12933");
		Tree.Connect("own12929","own12934");
		Tree.Connect("own12930","own9444");
		Tree.Connect("own12931","own9446");
		Tree.Connect("own12932","own9436");
		Tree.Connect("own12933","own9438");
		Tree.Connect("own12934","own9440");
		// Five strands of stride 5 from 12935–12939. The first four take six steps each (12935 → …
		// → 12965), while the strand from 12939 takes five and ends at 12964.
		Tree.Connect("own12935","own12940");
		Tree.Connect("own12936","own12941");
		Tree.Connect("own12937","own12942");
		Tree.Connect("own12938","own12943");
		Tree.Connect("own12939","own12944");
		Tree.Connect("own12940","own12945");
		Tree.Connect("own12941","own12946");
		Tree.Connect("own12942","own12947");
		Tree.Connect("own12943","own12948");
		Tree.Connect("own12944","own12949");
		Tree.Connect("own12945","own12950");
		Tree.Connect("own12946","own12951");
		Tree.Connect("own12947","own12952");
		Tree.Connect("own12948","own12953");
		Tree.Connect("own12949","own12954");
		Tree.Connect("own12950","own12955");
		Tree.Connect("own12951","own12956");
		Tree.Connect("own12952","own12957");
		Tree.Connect("own12953","own12958");
		Tree.Connect("own12954","own12959");
		Tree.Connect("own12955","own12960");
		Tree.Connect("own12956","own12961");
		Tree.Connect("own12957","own12962");
		Tree.Connect("own12958","own12963");
		Tree.Connect("own12959","own12964");
		Tree.Connect("own12960","own12965");
		Tree.Connect("own12961","own12966");
		Tree.Connect("own12962","own12967");
		Tree.Connect("own12963","own12968");
		// Five strands of stride 5 from 12973–12977, five steps each, for example 12973 → 12978 →
		// … → 12998 and 12977 → … → 13002.
		Tree.Connect("own12973","own12978");
		Tree.Connect("own12974","own12979");
		Tree.Connect("own12975","own12980");
		Tree.Connect("own12976","own12981");
		Tree.Connect("own12977","own12982");
		Tree.Connect("own12978","own12983");
		Tree.Connect("own12979","own12984");
		Tree.Connect("own12980","own12985");
		Tree.Connect("own12981","own12986");
		Tree.Connect("own12982","own12987");
		Tree.Connect("own12983","own12988");
		Tree.Connect("own12984","own12989");
		Tree.Connect("own12985","own12990");
		Tree.Connect("own12986","own12991");
		Tree.Connect("own12987","own12992");
		Tree.Connect("own12988","own12993");
		Tree.Connect("own12989","own12994");
		Tree.Connect("own12990","own12995");
		Tree.Connect("own12991","own12996");
		Tree.Connect("own12992","own12997");
		Tree.Connect("own12993","own12998");
		Tree.Connect("own12994","own12999");
		Tree.Connect("own12995","own13000");
		Tree.Connect("own12996","own13001");
		Tree.Connect("own12997","own13002");
	}

}
